/*
 * Turns a Revit document into IdsElement rows for IDS checking. Read loads a shared-parameter
 * catalog, collects modeled instances plus their distinct types, and passes each to ReadElement.
 * ReadElement fills the entity name, IFC attributes, shared-parameter properties, bound
 * properties, automatic issues, materials and classifications for one element. As a side effect,
 * Parameters and Elements become lookup tables keyed by parameter identity and by element id text,
 * so callers can map results back to Revit objects after Read. Values come from parameters found
 * by trying several localized names on the instance first, then on its type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using VALVINO.Ids;

namespace VALVINO;

internal sealed class RevitIdsDataSource
{
    private readonly Document document;
    private readonly IList<IdsParameterBinding> bindings;
    private readonly string version;
    private readonly IList<IdsAutomaticIssue> automaticIssues;
    private Dictionary<string,string>? catalog;
    public readonly Dictionary<string,Parameter> Parameters = new();
    public readonly Dictionary<string,Element> Elements = new();
    /// <summary>
    /// Category-to-entity fallback used by EntityName when no export-as parameter gives a valid
    /// name; several categories share one entity.
    /// </summary>
    private readonly Dictionary<string,string> classes = new(){{"OST_Walls","IFCWALL"},{"OST_Floors","IFCSLAB"},{"OST_Roofs","IFCROOF"},{"OST_Ceilings","IFCCOVERING"},{"OST_Doors","IFCDOOR"},{"OST_Windows","IFCWINDOW"},{"OST_StructuralFraming","IFCBEAM"},{"OST_StructuralColumns","IFCCOLUMN"},{"OST_Columns","IFCCOLUMN"},{"OST_StructuralFoundation","IFCFOOTING"},{"OST_PipeCurves","IFCPIPESEGMENT"},{"OST_FlexPipeCurves","IFCPIPESEGMENT"},{"OST_PipeFitting","IFCPIPEFITTING"},{"OST_DuctCurves","IFCDUCTSEGMENT"},{"OST_FlexDuctCurves","IFCDUCTSEGMENT"},{"OST_DuctFitting","IFCDUCTFITTING"},{"OST_CableTray","IFCCABLECARRIERSEGMENT"},{"OST_Conduit","IFCCABLECARRIERSEGMENT"},{"OST_CableTrayFitting","IFCCABLECARRIERFITTING"},{"OST_ConduitFitting","IFCCABLECARRIERFITTING"},{"OST_Stairs","IFCSTAIR"},{"OST_StairsRuns","IFCSTAIRFLIGHT"},{"OST_StairsLandings","IFCSLAB"},{"OST_Ramps","IFCRAMP"},{"OST_StairsRailing","IFCRAILING"},{"OST_Railings","IFCRAILING"},{"OST_CurtainWallPanels","IFCPLATE"},{"OST_CurtainWallMullions","IFCMEMBER"},{"OST_GenericModel","IFCBUILDINGELEMENTPROXY"},{"OST_Furniture","IFCFURNISHINGELEMENT"},{"OST_Rooms","IFCSPACE"},{"OST_MEPSpaces","IFCSPACE"},{"OST_ProjectInformation","IFCPROJECT"},{"OST_Parking","IFCBUILDINGELEMENTPROXY"},{"OST_Planting","IFCGEOGRAPHICELEMENT"},{"OST_Topography","IFCGEOGRAPHICELEMENT"},{"OST_Toposolid","IFCGEOGRAPHICELEMENT"}};
    /// <summary>
    /// A null issues list becomes empty, so ReadElement can iterate it unguarded.
    /// </summary>
    public RevitIdsDataSource(Document doc, IList<IdsParameterBinding> map, string ifcVersion, IList<IdsAutomaticIssue>? issues=null){document=doc;bindings=map;version=ifcVersion;automaticIssues=issues??new List<IdsAutomaticIssue>();}
    /// <summary>
    /// A null id maps to -1.
    /// </summary>
    internal static long Id(ElementId id)=>id==null?-1:id.Value;
    internal static string ParameterIdentity(Parameter p) => RevitCalculationParameters.Identity(p);
    /// <summary>
    /// Shared parameters keyed by GUID in "D" format, ignoring case; when several share a GUID the
    /// first name wins, so ToDictionary never sees duplicates.
    /// </summary>
    public static Dictionary<string,string> ParameterCatalog(Document doc)=>new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().GroupBy(p=>p.GuidValue.ToString("D"),StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First().Name,StringComparer.OrdinalIgnoreCase);
    public List<IdsElement> Read()
    {
        // Rebuilt on every Read; ReadElement dereferences it with a null-forgiving operator, so it
        // must be set first.
        catalog=ParameterCatalog(document);
        var model=new FilteredElementCollector(document).WhereElementIsNotElementType()
            .Where(SmartComplianceModelElements.IsModeledInstance).ToList();
        // Types of the collected instances, with unresolved ones dropped and duplicates collapsed
        // by id. Each shared type is therefore read once, after all instances.
        var types=model.Select(e=>document.GetElement(e.GetTypeId()) as ElementType).Where(t=>t!=null).GroupBy(t=>Id(t!.Id)).Select(g=>g.First()!).Cast<Element>().ToList();
        model.AddRange(types);
        var rows=new List<IdsElement>();
        foreach(var element in model)
        {
            // A failing element still yields a row holding only its key and stays registered in
            // Elements, so there is one row per collected element.
            try { rows.Add(ReadElement(element)); }
            catch { string key=Id(element.Id).ToString(CultureInfo.InvariantCulture); Elements[key]=element; rows.Add(new IdsElement{Key=key}); }
        }
        return rows;
    }
    private IdsElement ReadElement(Element element)
    {
        // The key is the id value as invariant digits, e.g. id 12345 gives "12345".
        string key=Id(element.Id).ToString(CultureInfo.InvariantCulture); Elements[key]=element;
        // When the element is itself a type, there is no separate type to consult.
        var row=new IdsElement{Key=key}; Element? type=element is ElementType?null:document.GetElement(element.GetTypeId());
        row.Entity=EntityName(element,type); var predefined=Find(element,type,"IfcExportType","IFC Predefined Type","Tipo predefinito IFC");
        // The text is trimmed and upper-cased, e.g. " userdefined " becomes "USERDEFINED".
        row.PredefinedTypeKnown=predefined!=null&&!string.IsNullOrWhiteSpace(Text(predefined));row.PredefinedType=Text(predefined).Trim().ToUpperInvariant();
        // USERDEFINED is replaced by the object type text when one is set; otherwise the literal
        // stays.
        if(row.PredefinedType=="USERDEFINED") {
            string objectType=Text(Find(element,type,"IfcObjectType","IfcElementType","IFC Object Type"));
            if (objectType!="") row.PredefinedType=objectType;
        }
        SetAttribute(row,"PredefinedType",row.PredefinedTypeKnown,row.PredefinedType);
        // Each attribute is recorded only when a parameter with non-blank text was found;
        // otherwise it stays out of KnownAttributes.
        SetAttribute(row,"GlobalId",Find(element,type,"IfcGUID","IFC GUID","IfcGuid"));
        SetAttribute(row,"Name",Find(element,type,"IfcName","IFC Name"));
        SetAttribute(row,"Description",Find(element,type,"IfcDescription","IFC Description"));
        SetAttribute(row,"ObjectType",Find(element,type,"IfcObjectType","IFC Object Type"));
        SetAttribute(row,"Tag",Find(element,type,"IfcTag","IFC Tag"));
        SetAttribute(row,"ElementType",Find(element,type,"IfcElementType"));
        var instanceParameters=SharedParameters(element); var typeParameters=type==null?new List<Parameter>():SharedParameters(type);
        // Instance parameters come first, so when instance and type share a GUID the instance
        // value is kept.
        var all=instanceParameters.Concat(typeParameters).GroupBy(p=>p.GUID).Select(g=>g.First()).ToList();
        foreach(var p in all)
        {
            // Only a name that yields a non-empty set counts as verified.
            IdsParameterBinding.SplitQualified(p.Definition.Name,out string set,out string name);
            var record=ReadProperty(p,set,name,""); record.BindingVerified=set!="";row.Properties.Add(record);
        }
        // Bindings override generic records: any record with the same set and name is removed
        // before the bound one is added. A binding whose GUID the element lacks still adds a
        // record with Present and Exists false; unparsable Guid text is skipped.
        foreach(var binding in bindings)
        {
            if(!Guid.TryParse(binding.Guid,out Guid guid)) continue;
            var parameter=all.FirstOrDefault(x=>x.GUID==guid);var record=parameter!=null?ReadProperty(parameter,binding.PropertySet,binding.PropertyName,binding.IfcType,binding.NumericUnits):new IdsProperty{Set=binding.PropertySet,Name=binding.PropertyName,Identity=binding.Guid,Present=false,Exists=false};
            // The lookup uses binding.Guid as written against "D"-format keys, supplying the name
            // that GUID has in the document.
            if(parameter==null && catalog!.TryGetValue(binding.Guid,out var actual)) record.ParameterName=actual;
            record.BindingVerified=true;
            row.Properties.RemoveAll(x=>x.Set==record.Set&&x.Name==record.Name);row.Properties.Add(record);
        }
        // Every automatic issue is appended to every row as a missing property carrying its detail
        // and ambiguity flag.
        foreach (var issue in automaticIssues) row.Properties.Add(new IdsProperty{Set=issue.Set,Name=issue.Name,Present=false,Exists=false,MappingIssue=issue.Detail,MappingAmbiguous=issue.Ambiguous});
        // Any exception from the material query leaves MaterialsKnown false; ids that do not
        // resolve to a Material are skipped.
        try { foreach(var id in element.GetMaterialIds(false)) if(document.GetElement(id) is Material m)row.Materials.Add(new IdsFact{Value=m.Name,Category=m.MaterialClass??""});row.MaterialsKnown=true; } catch { row.MaterialsKnown=false; }
        var classificationSystem=Find(element,type,"IfcClassificationName","ClassificationSystem");var classificationCode=Find(element,type,"IfcClassificationCode","ClassificationCode");
        // Known once both parameters are found; a fact is added only when both texts are
        // non-empty.
        if(classificationSystem!=null&&classificationCode!=null){row.ClassificationsKnown=true;if(Text(classificationSystem)!=""&&Text(classificationCode)!="")row.Classifications.Add(new IdsFact{Name=Text(classificationSystem),Value=Text(classificationCode)});}
        // Relations are never filled here.
        row.RelationsKnown=false;return row;
    }
    private IdsProperty ReadProperty(Parameter p,string set,string name,string declaredType,string numericUnits="")
    {
        // A later read with the same identity replaces the earlier entry in Parameters.
        var read = RevitIdsPropertyReader.Read(p, set, name, declaredType, numericUnits, document);
        Parameters[read.Identity]=p; return read;
    }
    private string EntityName(Element element,Element? type)
    {
        // Keeps only the text before the first '.' or ':', e.g. " ifcSlab:FLOOR" becomes
        // "IFCSLAB".
        string value=Text(Find(element,type,"IfcExportAs","IFC Export As","Export to IFC As","Esporta in formato IFC con nome")).Split('.',':')[0].Trim().ToUpperInvariant();
        // Values that do not start with IFC or that contain non-alphanumeric characters are
        // discarded.
        if(!value.StartsWith("IFC",StringComparison.Ordinal)||value.Any(c=>!char.IsLetterOrDigit(c))) value="";
        if(value=="")
        {
            if(SmartComplianceModelElements.IsProjectInformation(element)) value="IFCPROJECT";
            // The first matching category overrides the project-information result.
            if(element.Category!=null)foreach(var pair in classes)if(Enum.TryParse<BuiltInCategory>(pair.Key,out var c)&&element.Category.Id==new ElementId(c)){value=pair.Value;break;}
            var wall=element as Wall;
            // A curtain wall, whether found as the instance or as its WallType, overrides the
            // category mapping.
            WallType? wallType=wall!=null?document.GetElement(wall.GetTypeId()) as WallType:element as WallType;
            if(wallType is { Kind: WallKind.Curtain }) value="IFCCURTAINWALL";
        }
        // Type rows get a suffix unless the name already ends in TYPE or STYLE: IFCWALL becomes
        // IFCWALLTYPE, while under IFC2X3 IFCDOOR becomes IFCDOORSTYLE.
        if(element is ElementType && value!="" && !value.EndsWith("TYPE",StringComparison.Ordinal) && !value.EndsWith("STYLE",StringComparison.Ordinal))
        {
            if(version=="IFC2X3"&&(value=="IFCDOOR"||value=="IFCWINDOW")) value+="STYLE"; else value+="TYPE";
        }
        return value;
    }
    private static List<Parameter> SharedParameters(Element element)=>element.Parameters.Cast<Parameter>().Where(p=>p!=null&&p.IsShared&&p.Definition!=null).ToList();
    /// <summary>
    /// Tries every name on the instance before any name on the type, returning the first parameter
    /// with non-blank text; returns null when none has one.
    /// </summary>
    private static Parameter? Find(Element element,Element? type,params string[] names)
    {
        foreach(var owner in new[]{element,type}.Where(x=>x!=null))foreach(var name in names){var p=owner!.LookupParameter(name);if(p!=null&&p.HasValue&&!string.IsNullOrWhiteSpace(Text(p)))return p;}return null;
    }
    private static void SetAttribute(IdsElement row,string name,Parameter? p){if(p!=null)SetAttribute(row,name,true,Text(p));}
    private static void SetAttribute(IdsElement row,string name,bool known,string value)
    {if(known){row.KnownAttributes.Add(name);row.Attributes[name]=value;}}
    /// <summary>
    /// Strings come back as stored and integers as invariant digits; other storage types use
    /// AsValueString. A null or valueless parameter gives an empty string.
    /// </summary>
    internal static string Text(Parameter? p)
    {
        if(p==null||!p.HasValue)return"";if(p.StorageType==StorageType.String)return p.AsString()??"";
        if(p.StorageType==StorageType.Integer)return p.AsInteger().ToString(CultureInfo.InvariantCulture);return p.AsValueString()??"";
    }
}
