/*
 * Loads a buildingSMART IDS XML document into a list of specifications. It rejects any element,
 * attribute, cardinality or literal it does not expect by throwing InvalidDataException. Every
 * loading path goes through one reader configuration that prohibits DTDs and caps the document
 * size. Parse checks the root and the info metadata, then checks each specification's attributes,
 * IFC versions and cardinality. It hands applicability and requirements to Facets, which builds
 * one facet per child element. The plain classes that follow carry per-element facts and check
 * results, and IdsValue validates and normalises literals against IFC type names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace VALVINO.Ids {
    internal sealed class IdsDocument {
        /// <summary>
        /// Every element lookup and CheckChildren compare against this namespace, so a correctly
        /// named element in any other namespace is rejected as unexpected.
        /// </summary>
        internal static readonly XNamespace Ns = "http://standards.buildingsmart.org/IDS";
        public string Title, Source;
        public List<IdsSpecification> Specifications = new List<IdsSpecification>();
        /// <summary>
        /// Same validation as LoadSnapshot; only the serialised XML is thrown away.
        /// </summary>
        public static IdsDocument Load(string path) { string ignored; return LoadSnapshot(path, out ignored); }
        /// <summary>
        /// Existence and byte size are checked before the file is opened. The out xml is produced
        /// only after Parse succeeds, and it is the tree written back without formatting, so the
        /// caller gets a copy of exactly what was validated.
        /// </summary>
        internal static IdsDocument LoadSnapshot(string path, out string xml) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("File IDS non trovato.", path); if (new FileInfo(path).Length > IdsSessionContent.MaximumBytes) throw new InvalidDataException("IDS oltre 16 MB."); using (var reader = XmlReader.Create(path, Secure())) { var tree = XDocument.Load(reader, LoadOptions.SetLineInfo); var document = Parse(tree, path); xml = tree.ToString(SaveOptions.DisableFormatting); return document; }
        }
        /// <summary>
        /// Parses a string with the same reader settings; no byte-size check applies here, only the
        /// character cap from Secure.
        /// </summary>
        internal static IdsDocument LoadText(string xml,string source) { using (var s=new StringReader(xml)) using (var r=XmlReader.Create(s,Secure())) return Parse(XDocument.Load(r,LoadOptions.SetLineInfo),source); }
        /// <summary>
        /// DTDs are prohibited and no resolver is set, so entities and external references cannot
        /// be expanded; 0x1000000 caps the document at 16,777,216 characters.
        /// </summary>
        static XmlReaderSettings Secure() => new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 0x1000000 };
        public static IdsDocument Parse(XDocument xml, string source="") {
            // The root must be ids in the IDS namespace, carry at most the two XML Schema location
            // attributes, and contain only info and specifications.
            if (xml.Root == null || xml.Root.Name != Ns + "ids") throw new InvalidDataException("Il documento non e un IDS buildingSMART valido."); CheckAttributes(xml.Root, "{http://www.w3.org/2001/XMLSchema-instance}schemaLocation", "{http://www.w3.org/2001/XMLSchema-instance}noNamespaceSchemaLocation"); CheckChildren(xml.Root, "info", "specifications");
            var info = Single(xml.Root, "info", true); CheckAttributes(info); CheckChildren(info, "title", "copyright", "version", "description", "author", "date", "purpose", "milestone");
            // Single with required false still throws on duplicates, so each metadata element may
            // appear at most once, with no attributes and no child elements.
            foreach(var metadata in info.Elements()) { Single(info,metadata.Name.LocalName,false); CheckAttributes(metadata); if(metadata.HasElements)throw new InvalidDataException("Metadati IDS non validi."); }
            var title = Single(info, "title", true); var specsNode = Single(xml.Root, "specifications", true); CheckChildren(specsNode, "specification"); CheckAttributes(specsNode);
            var document = new IdsDocument { Title = title.Value, Source = source };
            foreach (var specNode in specsNode.Elements(Ns + "specification")) {
                // The limit is checked before adding, so the 1001st specification throws.
                if (document.Specifications.Count >= 1000) throw new InvalidDataException("Oltre 1000 specifiche IDS."); CheckChildren(specNode, "applicability", "requirements"); CheckAttributes(specNode, "name", "ifcVersion", "identifier", "description", "instructions");
                if (specNode.Attribute("minOccurs") != null || specNode.Attribute("maxOccurs") != null) throw new InvalidDataException("IDS: minOccurs/maxOccurs devono essere in applicability, non in specification.");
                var spec = new IdsSpecification { Name = (string)specNode.Attribute("name") }; if (string.IsNullOrWhiteSpace(spec.Name)) throw new InvalidDataException("Specifica IDS senza nome.");
                // A null separator splits on any whitespace, and Distinct drops repeats, so "IFC4
                // IFC4 IFC2X3" becomes IFC4, IFC2X3; a missing attribute yields an empty list,
                // which the next check rejects.
                var ifc = ((string)specNode.Attribute("ifcVersion") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries); spec.IfcVersions = ifc.Distinct().ToList();
                if (spec.IfcVersions.Count == 0 || spec.IfcVersions.Any(v => v != "IFC2X3" && v != "IFC4" && v != "IFC4X3_ADD2")) throw new InvalidDataException("Versione IFC della specifica non valida: " + spec.Name);
                var applicability = Single(specNode, "applicability", true); CheckAttributes(applicability, "minOccurs", "maxOccurs"); spec.MinOccurs = Count((string)applicability.Attribute("minOccurs") ?? "1");
                // Both bounds default to 1 and "unbounded" becomes null. minOccurs 2 with
                // maxOccurs 1 throws, while maxOccurs 0 marks a prohibited specification.
                var max = (string)applicability.Attribute("maxOccurs") ?? "1"; spec.MaxOccurs = max == "unbounded" ? (int?)null : Count(max);
                if (spec.MaxOccurs.HasValue && spec.MaxOccurs.Value < spec.MinOccurs) throw new InvalidDataException("Cardinalita applicability incoerente."); spec.Applicability = Facets(applicability, false);
                // Requirements are optional; when absent, spec.Requirements is left untouched.
                var requirements = Single(specNode, "requirements", false); if (requirements != null) { CheckAttributes(requirements, "description"); spec.Requirements = Facets(requirements, true); }
                if (spec.MaxOccurs == 0 && requirements != null) throw new InvalidDataException("Una specifica vietata non deve contenere requirements.");
                document.Specifications.Add(spec);
            }
            if (document.Specifications.Count == 0) throw new InvalidDataException("IDS senza specifiche."); return document;
        }
        /// <summary>
        /// NumberStyles.None rejects signs and whitespace, so "-1", "+1" and " 1" throw, and values
        /// beyond int range fail TryParse and throw too.
        /// </summary>
        static int Count(string text) { if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var v) || v < 0) throw new InvalidDataException("Cardinalita IDS non valida."); return v; }
        /// <summary>
        /// A duplicate always throws, while a missing element throws only when required; otherwise
        /// it returns null, which the IdsConstraint.Parse calls receive.
        /// </summary>
        static XElement Single(XElement parent, string name, bool required) { var all=parent.Elements(Ns+name).ToList(); if(all.Count>1 || required&&all.Count!=1)throw new InvalidDataException("Elemento IDS mancante o duplicato: "+name); return all.FirstOrDefault(); }
        /// <summary>
        /// Only elements are checked, so text content between children passes.
        /// </summary>
        static void CheckChildren(XElement parent, params string[] names) { foreach(var child in parent.Elements()) { if(child.Name.Namespace!=Ns||!names.Contains(child.Name.LocalName))throw new InvalidDataException("Elemento IDS inatteso: "+child.Name); } }
        /// <summary>
        /// Names are compared in expanded form, so a namespaced attribute must be listed as
        /// {namespace}local; namespace declarations are skipped, and passing no names forbids every
        /// other attribute.
        /// </summary>
        internal static void CheckAttributes(XElement element, params string[] names) { foreach(var attribute in element.Attributes()) { if(!attribute.IsNamespaceDeclaration&&!names.Contains(attribute.Name.ToString()))throw new InvalidDataException("Attributo IDS inatteso: "+attribute.Name+" in "+element.Name.LocalName); } }
        static List<IdsFacet> Facets(XElement parent, bool requirements) {
            CheckChildren(parent, "entity", "property", "attribute", "classification", "material", "partOf"); var list = new List<IdsFacet>();
            foreach (var e in parent.Elements()) {
                // Allowed attributes depend on kind and side. dataType is allowed on property and
                // relation on partOf; requirements also allow instructions, cardinality on every
                // kind but entity, and uri on property, classification and material. cardinality
                // defaults to required; entity must stay required and partOf may not be optional.
                // A partOf wraps exactly one attribute-free entity, and its relation must equal
                // one listed string exactly. dataType is trimmed and must match ^IFC[A-Z]+$, so
                // "IfcLabel" is rejected.
                if(list.Count>=2000)throw new InvalidDataException("Troppi requisiti IDS nella specifica."); var kind = e.Name.LocalName; var allowed=new List<string>(); if(kind=="property")allowed.Add("dataType");if(kind=="partOf")allowed.Add("relation");if(requirements){allowed.Add("instructions");if(kind!="entity")allowed.Add("cardinality");if(kind=="property"||kind=="classification"||kind=="material")allowed.Add("uri");} CheckAttributes(e,allowed.ToArray());var f = new IdsFacet { Kind = kind, Instructions = (string)e.Attribute("instructions") ?? "" }; var card=(string)e.Attribute("cardinality")??"required"; if(!requirements&&e.Attribute("cardinality")!=null)throw new InvalidDataException("Cardinalita non ammessa in applicability."); if(e.Attribute("minOccurs")!=null||e.Attribute("maxOccurs")!=null)throw new InvalidDataException("Usare cardinality sulle facet IDS 1.0."); switch(card){case "required":f.Cardinality=IdsCardinality.Required;break;case "optional":f.Cardinality=IdsCardinality.Optional;break;case "prohibited":f.Cardinality=IdsCardinality.Prohibited;break;default:throw new InvalidDataException("Cardinality IDS non valida.");} if((kind=="entity"&&card!="required")||(kind=="partOf"&&card=="optional"))throw new InvalidDataException("Cardinalita non ammessa per "+kind); var content=e; if(kind=="partOf"){CheckChildren(e,"entity"); content=Single(e,"entity",true); f.Relation=(string)e.Attribute("relation")??""; CheckAttributes(content,new string[0]);string[] valid={"","IFCRELAGGREGATES","IFCRELASSIGNSTOGROUP","IFCRELCONTAINEDINSPATIALSTRUCTURE","IFCRELNESTS","IFCRELVOIDSELEMENT IFCRELFILLSELEMENT"};if(!valid.Contains(f.Relation))throw new InvalidDataException("Relazione partOf IDS non valida.");} if (kind == "entity" || kind == "partOf") {CheckChildren(content, "name", "predefinedType");f.Name = IdsConstraint.Parse(Single(content,"name",true),true); f.PredefinedType = IdsConstraint.Parse(Single(content,"predefinedType",false),false);} if (kind == "property") {CheckChildren(content, "propertySet", "baseName", "value");f.Set = IdsConstraint.Parse(Single(content,"propertySet",true),true); f.Name = IdsConstraint.Parse(Single(content,"baseName",true),true); f.Value = IdsConstraint.Parse(Single(content,"value",false),false); f.DataType=((string)e.Attribute("dataType")??"").Trim();if(f.DataType!=""&&!Regex.IsMatch(f.DataType,"^IFC[A-Z]+$"))throw new InvalidDataException("dataType IFC non valido.");} if (kind == "attribute") {CheckChildren(content, "name", "value");f.Name = IdsConstraint.Parse(Single(content,"name",true),true); f.Value = IdsConstraint.Parse(Single(content,"value",false),false);} if (kind == "classification") {CheckChildren(content, "system", "value");f.Set = IdsConstraint.Parse(Single(content,"system",true),true); f.Value = IdsConstraint.Parse(Single(content,"value",false),false);} if (kind == "material") {CheckChildren(content, "value");f.Value = IdsConstraint.Parse(Single(content,"value",false),false);}
                // In requirements, a prohibited property may carry neither value nor dataType, and
                // a value needs a dataType. A simple value is then checked more strictly than
                // ValidType alone. Under IFCINTEGER, "3.0" passes ValidType but fails the digit
                // pattern. Under IFCBOOLEAN, "TRUE" normalises to true but is not the literal
                // "true". Under numeric types, " 5" fails the trim check.
                if (kind=="property"&&requirements){if(f.Cardinality==IdsCardinality.Prohibited){if(f.Value!=null||f.DataType!="")throw new InvalidDataException("Una proprieta vietata non puo specificare valore o dataType.");}if(f.Value!=null&&f.DataType=="")throw new InvalidDataException("Specificare dataType per il valore della proprieta IDS.");} if(kind=="property"&&f.Value!=null&&f.Value.Simple!=null&&f.DataType!=""){string v=f.Value.Simple;bool ok=IdsValue.ValidType(v,f.DataType); if(f.DataType=="IFCINTEGER"||f.DataType=="IFCPOSITIVEINTEGER")ok&=Regex.IsMatch(v,"^[+-]?[0-9]+$"); if(f.DataType=="IFCBOOLEAN")ok&=(v=="true"||v=="false");if(f.DataType=="IFCLOGICAL")ok&=(v=="true"||v=="false"||v=="unknown");if(IdsValue.IsNumberType(f.DataType))ok&=(v==v.Trim());if(!ok)throw new InvalidDataException("Valore IDS non valido per "+f.DataType+": "+v);} list.Add(f);
            }
            // Applicability must hold at least one facet; an empty requirements element yields an
            // empty list.
            if (!requirements && list.Count == 0) throw new InvalidDataException("Applicability IDS vuota."); return list;
        }
        /// <summary>
        /// Evaluated lazily on each access, so it reflects later changes to Specifications.
        /// </summary>
        public IEnumerable<IdsFacet> Properties { get { return Specifications.SelectMany(s => s.Applicability.Concat(s.Requirements)).Where(f => f.Kind == "property"); } }
    }
    /// <summary>
    /// Exists is the only flag that starts true; every string starts empty rather than null.
    /// </summary>
    internal sealed class IdsProperty { public bool MappingAmbiguous,Present,BindingVerified,TypeVerified,NativeMeasure,ExportTypeConfirmed,IsNumeric,IsBoolean;public double? Number;public string Set="",Name="",ParameterName="",Identity="",Text="",DataType="",Uncertainty="",MappingIssue="";public bool Exists=true; }
    internal sealed class IdsFact { public string Name="",Value="",Category=""; }
    internal sealed class IdsParent { public string Relation="",Entity="",PredefinedType=""; }
    internal sealed class IdsElement { public bool PredefinedTypeKnown; public bool MaterialsKnown; public bool ClassificationsKnown; public bool RelationsKnown;
        /// <summary>
        /// Ordinal comparers make attribute keys case-sensitive.
        /// </summary>
        public string Key="", Entity="", PredefinedType=""; public List<IdsProperty> Properties=new List<IdsProperty>(); public Dictionary<string,string> Attributes=new Dictionary<string,string>(StringComparer.Ordinal);
        public HashSet<string> KnownAttributes=new HashSet<string>(StringComparer.Ordinal); public List<IdsFact> Materials=new List<IdsFact>(); public List<IdsFact> Classifications=new List<IdsFact>(); public List<IdsParent> Parents=new List<IdsParent>(); }
    /// <summary>
    /// Any outcome not listed, including any further enum member, is shown as "Non verificabile".
    /// </summary>
    internal sealed class IdsResult { public IdsOutcome Outcome; public string Status { get { switch (Outcome) { case IdsOutcome.Pass: return "Conforme"; case IdsOutcome.Fail: return "Non conforme"; case IdsOutcome.Ambiguous: return "Ambiguo"; case IdsOutcome.NotApplicable: return "Non applicabile"; default: return "Non verificabile"; } } }
        /// <summary>
        /// Only outcome, detail and value are set; the remaining fields keep their empty or false
        /// defaults.
        /// </summary>
        internal static IdsResult Make(IdsOutcome outcome, string detail, string value="") { return new IdsResult { Outcome = outcome, Detail = detail, Value = value }; }
        public string ElementKey="",Specification="",Request="",Parameter="",ParameterIdentity="",Value="",Detail="";public bool Missing,Summary,Prohibited,SummaryOnlyCheck;
    }
    internal static class IdsValue {
        internal static bool IsGenericNumber(string type) { return type=="IFCREAL"||type=="IFCNUMBER"||type=="IFCRATIOMEASURE"||type=="IFCPOSITIVERATIOMEASURE"||type=="IFCNORMALISEDRATIOMEASURE"; }
        /// <summary>
        /// Any name ending in MEASURE counts, for example IFCLENGTHMEASURE; a null type is treated
        /// as empty.
        /// </summary>
        internal static bool IsNumberType(string type) { return type=="IFCREAL"||type=="IFCNUMBER"||type=="IFCINTEGER"||type=="IFCPOSITIVEINTEGER"||type=="IFCCOUNTMEASURE"||(type??"").EndsWith("MEASURE",StringComparison.Ordinal); }
        /// <summary>
        /// Invariant culture with Float style accepts "1e3" and "-2.5" but rejects "1,5"; NaN and
        /// infinities are refused even when they parse.
        /// </summary>
        internal static bool TryNumber(string value, out double result) { return double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out result) && !double.IsNaN(result) && !double.IsInfinity(result); }
        internal static bool ValidType(string value, string type) {
            // An empty type accepts any value.
            if (type == "") return true; double n;
            // Integer types must be whole. POSITIVE types other than NONNEGATIVE require > 0, so
            // "0" fails IFCPOSITIVELENGTHMEASURE. NONNEGATIVE, normalised ratio and count types
            // require >= 0, and the normalised ratio must also be <= 1, so "1.2" fails.
            if (IsNumberType(type) || type == "IFCPOSITIVEINTEGER") { if (!TryNumber(value, out n)) return false; if(type=="IFCINTEGER"||type=="IFCPOSITIVEINTEGER"){if(n!=Math.Truncate(n))return false;} if ((type.Contains("POSITIVE")&&!type.Contains("NONNEGATIVE")&&n<=0)||((type.Contains("NONNEGATIVE")||type=="IFCNORMALISEDRATIOMEASURE"||type=="IFCCOUNTMEASURE")&&n<0)) return false; return type!="IFCNORMALISEDRATIOMEASURE"||n<=1; }
            // Booleans go through Boolean, so "1" or ".T." pass here. Labels and identifiers allow
            // up to 255 characters, and a GUID needs 22 characters led by 0-3. Date parses with
            // the exact yyyy-MM-dd format, date-time with round-trip parsing, time with three
            // fixed patterns, and duration through XmlConvert's XML duration syntax. Any other
            // type name is accepted.
            if (type == "IFCBOOLEAN") return Boolean(value)=="true"||Boolean(value)=="false";if(type=="IFCLOGICAL")return Boolean(value)!="";if(type=="IFCLABEL"||type=="IFCIDENTIFIER")return value!=null&&value.Length<=255;if(type=="IFCGLOBALLYUNIQUEID")return Regex.IsMatch(value??"","^[0-3][0-9A-Za-z_$]{21}$");DateTime dt;if(type=="IFCDATE")return DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out dt);if(type=="IFCDATETIME")return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out dt);if(type=="IFCTIME")return DateTime.TryParseExact(value,new[]{"HH:mm:ss","HH:mm:ss.FFFFFFF","HH:mm:ssK"},CultureInfo.InvariantCulture,DateTimeStyles.None,out dt);if(type=="IFCDURATION"){try{System.Xml.XmlConvert.ToTimeSpan(value);return true;}catch{return false;}}return true;
        }
        /// <summary>
        /// Trims and upper-cases first. TRUE, 1 and .T. give "true", FALSE, 0 and .F. give "false",
        /// and UNKNOWN and .U. give "unknown"; anything else, such as "yes" or null, gives "".
        /// </summary>
        internal static string Boolean(string value) { string s=(value??"").Trim().ToUpperInvariant(); if(s=="TRUE"||s=="1"||s==".T.")return "true"; if(s=="FALSE"||s=="0"||s==".F.")return "false"; if(s=="UNKNOWN"||s==".U.")return "unknown"; return ""; }
    }
}
