/*
 * Parses IDS constraint definitions from XML into small model objects and tests text values
 * against them. IdsConstraint.Parse turns one simpleValue or one XML Schema restriction into
 * either a literal or a compiled schema datatype, and Matches later checks values against
 * whichever was built. IdsFacet combines such constraints with a kind and cardinality into a
 * readable Italian label, and IdsSpecification collects applicability and requirement facets.
 * IdsNames compares names loosely by word tokens and derives variants without code or number
 * prefixes and suffixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace VALVINO.Ids;
internal static class IdsNames
{
    private static readonly HashSet<string> Codes=new(new[]{"PT","GE","PTGE","IFC","VALVINO","BIM","AN","ID"},StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both names become word tokens with the listed codes and pure numbers removed, so
    /// "PT_DiagonaleTrave" yields Diagonale, Trave and matches "diagonale trave". Blank input never
    /// matches, and names whose tokens all vanish match only when equal ignoring case.
    /// </summary>
    internal static bool Equivalent(string a,string b)
    {
        if(string.IsNullOrWhiteSpace(a)||string.IsNullOrWhiteSpace(b))return false;
        if(string.Equals(a,b,StringComparison.OrdinalIgnoreCase))return true;
        List<string> left=Tokens(a).ToList(),right=Tokens(b).ToList();
        return left.Count>0&&left.SequenceEqual(right,StringComparer.OrdinalIgnoreCase);
    }
    // Generate only prefix/suffix chains composed of numeric or configured tokens.
    // A diagonale/p_diagonale-style match changes a word and remains invalid.
    internal static IEnumerable<string> AutomaticNames(string name)
    {
        yield return name;
        const string token=@"(?:\d+|PT|GE|PTGE|IFC|VALVINO|BIM|AN|ID)";
        // Leading runs of a code or number followed by a space, underscore or hyphen are removed,
        // then trailing runs preceded by one, so "01_Diagonale_PT" becomes "Diagonale"; the
        // stripped form is yielded only if it differs and is non-empty.
        string stripped=Regex.Replace(name??"","^(?:"+token+@"[ _-]+)+","",RegexOptions.IgnoreCase);
        stripped=Regex.Replace(stripped,@"(?:[ _-]+"+token+")+$","",RegexOptions.IgnoreCase);
        if(stripped!=name&&stripped.Length>0)yield return stripped;
    }
    private static IEnumerable<string> Tokens(string name)
    {
        // Splits lowercase-to-uppercase boundaries and an uppercase run before a capitalised word,
        // so "IFCWall" becomes "IFC Wall"; tokens are then letter runs or digit runs, making
        // underscores and hyphens separators.
        string spaced=Regex.Replace(Regex.Replace(name??"",@"(\p{Ll})(\p{Lu})","$1 $2"),@"(\p{Lu})(\p{Lu}\p{Ll})","$1 $2");
        return Regex.Matches(spaced,@"\p{L}+|\p{Nd}+").Cast<Match>().Select(m=>m.Value).Where(t=>!Codes.Contains(t)&&!t.All(char.IsDigit));
    }
}
internal sealed class IdsConstraint
{
    public string Simple,Description;
    public bool IsNumeric;
    private XmlSchemaDatatype datatype;
    public static IdsConstraint Literal(string text)=>new(){Simple=text,Description=text};
    /// <summary>
    /// A missing parent yields null unless required. The restriction base prefix is resolved
    /// through the element's namespace scope, then dropped, so IsNumeric sees only the local name,
    /// e.g. "xs:integer" becomes "integer".
    /// </summary>
    public static IdsConstraint Parse(XElement parent,bool required)
    {
        if(parent==null){if(required)throw new InvalidDataException("Valore IDS obbligatorio mancante.");return null;}
        List<XElement> children=parent.Elements().ToList();
        if(children.Count!=1)throw new InvalidDataException("Un vincolo IDS deve contenere un solo simpleValue o restriction.");
        XElement child=children[0];IdsDocument.CheckAttributes(parent);
        if(child.Name==IdsDocument.Ns+"simpleValue")
        {
            IdsDocument.CheckAttributes(child);
            if(child.HasElements)throw new InvalidDataException("simpleValue IDS non valido.");
            return Literal(child.Value);
        }
        if(child.Name!=XNamespace.Get("http://www.w3.org/2001/XMLSchema")+"restriction")throw new InvalidDataException("Vincolo IDS non riconosciuto: "+child.Name);
        string baseType=(string)child.Attribute("base");if(string.IsNullOrWhiteSpace(baseType))throw new InvalidDataException("restriction senza tipo base.");
        int prefix=baseType.IndexOf(':');XNamespace schemaNs=prefix<0?child.GetDefaultNamespace():child.GetNamespaceOfPrefix(baseType[..prefix]);
        if(schemaNs!=XNamespace.Get("http://www.w3.org/2001/XMLSchema"))throw new InvalidDataException("Il tipo base di restriction deve appartenere a XML Schema.");
        IdsDocument.CheckAttributes(child,"base");baseType=baseType[(prefix+1)..];
        var restriction=new XmlSchemaSimpleTypeRestriction{BaseTypeName=new XmlQualifiedName(baseType,"http://www.w3.org/2001/XMLSchema")};
        List<string> descriptions=new();
        foreach(XElement f in child.Elements())
        {
            if(f.Name.NamespaceName!="http://www.w3.org/2001/XMLSchema")throw new InvalidDataException("Facet restriction non valido.");
            IdsDocument.CheckAttributes(f,"value","fixed");if(f.HasElements)throw new InvalidDataException("Facet restriction annidata non valida.");
            XmlSchemaFacet facet=f.Name.LocalName switch
            {
                "enumeration"=>new XmlSchemaEnumerationFacet(),"pattern"=>new XmlSchemaPatternFacet(),"minInclusive"=>new XmlSchemaMinInclusiveFacet(),"maxInclusive"=>new XmlSchemaMaxInclusiveFacet(),
                "minExclusive"=>new XmlSchemaMinExclusiveFacet(),"maxExclusive"=>new XmlSchemaMaxExclusiveFacet(),"length"=>new XmlSchemaLengthFacet(),"minLength"=>new XmlSchemaMinLengthFacet(),
                "maxLength"=>new XmlSchemaMaxLengthFacet(),"totalDigits"=>new XmlSchemaTotalDigitsFacet(),"fractionDigits"=>new XmlSchemaFractionDigitsFacet(),"whiteSpace"=>new XmlSchemaWhiteSpaceFacet(),
                _=>throw new InvalidDataException("Restriction IDS non supportata: "+f.Name.LocalName)
            };
            facet.Value=(string)f.Attribute("value");
            // The count check runs before adding, so the 513th facet is rejected.
            if(facet.Value==null||facet.Value.Length>2048||restriction.Facets.Count>=512)throw new InvalidDataException("Restriction IDS non valida o troppo estesa.");
            restriction.Facets.Add(facet);descriptions.Add(f.Name.LocalName+"="+facet.Value);
        }
        if(restriction.Facets.Count==0)throw new InvalidDataException("Restriction IDS vuota.");
        var type=new XmlSchemaSimpleType{Name="IdsValue",Content=restriction};
        var schema=new XmlSchema{TargetNamespace="urn:valvino:ids:restriction"};schema.Items.Add(type);
        // The facets are wrapped in a one-type schema compiled without a resolver, so an
        // inconsistent facet set fails here rather than in Matches.
        var set=new XmlSchemaSet{XmlResolver=null};set.Add(schema);set.Compile();
        var global=(XmlSchemaSimpleType)set.GlobalTypes[new XmlQualifiedName(type.Name,schema.TargetNamespace)];
        return new IdsConstraint{datatype=global.Datatype,Description=string.Join("; ",descriptions),IsNumeric=new[]{"decimal","double","float","integer","int","long","positiveInteger","nonNegativeInteger"}.Contains(baseType)};
    }
    public bool Matches(string value,string ifcType="")
    {
        // A compiled datatype accepts a value only if ParseValue, which applies the facets,
        // succeeds; otherwise the literal is compared according to the IFC type.
        if(value==null||value.Length>16384)return false;
        if(datatype!=null)try{datatype.ParseValue(value,new NameTable(),null);return true;}catch(XmlSchemaException){return false;}catch(FormatException){return false;}catch(OverflowException){return false;}
        // Relative tolerance 1e-9 with a 1e-9 floor: 1000 against 1000.0000005 differs by 5e-7,
        // within 1e-6, so it matches.
        if(IdsValue.IsNumberType(ifcType)){double l,r;return IdsValue.TryNumber(Simple,out l)&&IdsValue.TryNumber(value,out r)&&Math.Abs(l-r)<=Math.Max(1e-9,Math.Abs(l)*1e-9);}
        if(ifcType=="IFCBOOLEAN"||ifcType=="IFCLOGICAL"){string l=IdsValue.Boolean(Simple),r=IdsValue.Boolean(value);return l!=""&&l==r;}
        return string.Equals(Simple,value,StringComparison.Ordinal);
    }
    public override string ToString()=>Description??"";
}
internal sealed class IdsFacet
{
    public string Kind,DataType="",Relation="",Instructions="";
    public IdsCardinality Cardinality;
    public IdsConstraint Name,Set,Value,PredefinedType;
    /// <summary>
    /// Kinds not listed fall back to the attribute form; e.g. property Set "Pset_A", Name "B",
    /// Value "3", Optional gives "Pset_A.B = 3 (facoltativo)".
    /// </summary>
    public string Label{get{
        string label=Kind=="property"?Set+"."+Name:Kind=="entity"||Kind=="partOf"?Kind+": "+Name:Kind=="classification"?"Classificazione "+Set:Kind=="material"?"Materiale":"Attributo "+Name;
        if(Value!=null)label+=" = "+Value;if(PredefinedType!=null)label+=" / "+PredefinedType;
        return label+(Cardinality==IdsCardinality.Optional?" (facoltativo)":Cardinality==IdsCardinality.Prohibited?" (vietato)":"");}}
}
internal sealed class IdsSpecification
{
    public string Name;public int MinOccurs;public int? MaxOccurs;public List<string> IfcVersions=new();public List<IdsFacet> Applicability=new(),Requirements=new();
}
