/*
 * Reads a BCF zip archive into topics, viewpoints, components and metadata, enforcing size, path
 * and count limits along the way. Load opens the file once and uses Entries and SafePath to build
 * a normalized, case-insensitive map of entries. It then checks bcf.version, reads the project
 * metadata and parses each markup.bcf, resolving viewpoint files relative to that markup's folder.
 * Last, it applies an optional component-to-model map. The path, length and timestamp captured by
 * Load are reused later by ReadSnapshot, which reopens the archive and refuses to read if the file
 * has changed. IfcIdentifier validates and builds 22-character compressed IFC identifiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace VALVINO.Resolver
{
    internal sealed class BcfPackage
    {
        /// <summary>
        /// XmlLimit caps each XML entry. TotalLimit caps both the file on disk and the sum of
        /// declared uncompressed entry sizes.
        /// </summary>
        const long XmlLimit = 16 * 1024 * 1024, TotalLimit = 512L * 1024 * 1024;
        public string Version = "", Project = "", Metadata = "";
        /// <summary>
        /// These three fields are set only by Load and are compared again in ReadSnapshot to detect
        /// a replaced or edited file.
        /// </summary>
        private string path;
        private long fileLength;
        private DateTime fileTime;
        public List<BcfTopic> Topics = new List<BcfTopic>();
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// When set, this overrides the on-disk file name returned by FileName.
        /// </summary>
        public string DisplayName;
        public string SourcePath { get { return path; } }
        public string FileName { get { return DisplayName ?? Path.GetFileName(path); } }
        /// <summary>
        /// These helpers match on local name only, so namespaced and unnamespaced BCF files are
        /// read alike. A null element yields "" or null rather than throwing, which lets chained
        /// lookups on optional nodes stay short.
        /// </summary>
        internal static string Attr(XElement e, string name) { return (e == null ? "" : e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value ?? "").Trim(); }
        internal static XElement Child(XElement e, string name) { return e == null ? null : e.Elements().FirstOrDefault(x => x.Name.LocalName == name); }
        internal static string Value(XElement e, string name) { return (Child(e, name)?.Value ?? "").Trim(); }
        static IEnumerable<XElement> Desc(XElement e, string name) { return e == null ? Enumerable.Empty<XElement>() : e.Descendants().Where(x => x.Name.LocalName == name); }
        /// <summary>
        /// Normalizes an archive path and rejects anything that could point outside the archive.
        /// For example, "a\\.\\b.xml" becomes "a/b.xml", while "C:/x", "\\x" and "a/../b" all
        /// throw. Empty and "." segments are dropped, so "a//b" and "a/b" produce the same key.
        /// </summary>
        internal static string SafePath(string name)
        {
            name = (name ?? "").Replace('\\', '/');
            if (name.StartsWith("/", StringComparison.Ordinal) || name.Contains(":") || name.IndexOf('\0') >= 0) throw new InvalidDataException("Percorso BCF non sicuro: " + name);
            var parts = name.Split('/');
            if (parts.Any(p => p == "..")) throw new InvalidDataException("Percorso BCF esterno all'archivio: " + name);
            return string.Join("/", parts.Where(p => p != "" && p != "."));
        }
        static Dictionary<string, ZipArchiveEntry> Entries(ZipArchive zip)
        {
            // Each file entry's declared uncompressed Length is summed. checked turns an overflow
            // into an exception instead of letting it wrap past the limit. Directory entries are
            // still passed through SafePath, so a hostile directory name rejects the whole
            // archive, but they are never added to the map.
            if (zip.Entries.Count > 40000) throw new InvalidDataException("Archivio troppo grande: oltre 40.000 file.");
            var map = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var entry in zip.Entries)
            {
                var safe = SafePath(entry.FullName);
                if (!entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    total = checked(total + entry.Length); if (total > TotalLimit) throw new InvalidDataException("Archivio oltre il limite di sicurezza di 512 MB decompressi.");
                    // Keys are normalized and case-insensitive, so "A/x.xml" and "a/./x.xml"
                    // collide here and the archive is rejected instead of one entry silently
                    // shadowing the other.
                    if (map.ContainsKey(safe)) throw new InvalidDataException("File duplicato nell'archivio: " + safe);
                    map.Add(safe, entry);
                }
            }
            return map;
        }
        static XDocument ReadXml(ZipArchiveEntry entry)
        {
            if (entry.Length > XmlLimit) throw new InvalidDataException("XML troppo grande: " + entry.FullName);
            // DTDs are prohibited and no resolver is set, so external entities are never fetched.
            // Entity expansion is capped at 1024 characters and document size at XmlLimit
            // characters.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = XmlLimit, MaxCharactersFromEntities = 1024 };
            using (var input = entry.Open()) using (var xml = XmlReader.Create(input, settings)) return XDocument.Load(xml);
        }
        public static BcfPackage Load(string path, System.Threading.CancellationToken cancellation)
        {
            var info = new FileInfo(path);
            // This checks the compressed file size before the zip is opened. The per-entry totals
            // are checked later in Entries.
            if (info.Length > TotalLimit) throw new InvalidDataException("File BCF oltre il limite di 512 MB.");
            var package = new BcfPackage { path = path, fileLength = info.Length, fileTime = info.LastWriteTimeUtc };
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                var files = Entries(zip);
                // A separate 64 MiB cap applies to the combined declared size of all XML-like
                // entries, since these are loaded fully into memory as XDocuments.
                if (files.Values.Where(e => new[] { ".bcf", ".bcfv", ".bcfp", ".xml", ".version" }.Contains(Path.GetExtension(e.FullName).ToLowerInvariant())).Sum(e => e.Length) > 64L * 1024 * 1024)
                    throw new InvalidDataException("Contenuti XML oltre il limite complessivo di 64 MB.");
                // The lookup key is the normalized root path, so bcf.version must sit at the
                // archive root, though its case may differ.
                ZipArchiveEntry versionEntry; if (!files.TryGetValue("bcf.version", out versionEntry)) throw new InvalidDataException("bcf.version non presente: selezionare un archivio BCF 2.0, 2.1 o 3.0.");
                package.Version = Attr(ReadXml(versionEntry).Root, "VersionId");
                if (package.Version != "2.0" && package.Version != "2.1" && package.Version != "3.0") throw new InvalidDataException("Versione BCF non supportata: " + package.Version + ". Supportate: 2.0, 2.1, 3.0.");
                foreach (var name in new[] { "project.bcfp", "documents.xml", "extensions.xml" })
                {
                    // Each optional file found is appended to Metadata as its name followed by its
                    // XML text. Only project.bcfp also sets Project, from the first Name element
                    // anywhere in it.
                    ZipArchiveEntry e; if (files.TryGetValue(name, out e)) { cancellation.ThrowIfCancellationRequested(); var doc = ReadXml(e); package.Metadata += name + Environment.NewLine + (doc == null ? null : doc.ToString()) + Environment.NewLine; if (name == "project.bcfp") package.Project = Desc(doc.Root, "Name").FirstOrDefault()?.Value ?? ""; }
                }
                // Duplicates are detected on the parsed GUID's canonical text, so the same GUID
                // written with different case or braces is still caught.
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in files.Values.Where(x => Path.GetFileName(x.FullName.Replace('\\', '/')).Equals("markup.bcf", StringComparison.OrdinalIgnoreCase)))
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The limit is checked before each markup is parsed, so the 10,001st markup
                    // file throws.
                    if (package.Topics.Count >= 10000) throw new InvalidDataException("Oltre 10.000 segnalazioni: suddividere il BCF.");
                    XElement root = ReadXml(e).Root, topicNode = Child(root, "Topic");
                    if (topicNode == null) throw new InvalidDataException("Topic assente: " + e.FullName);
                    var guid = Attr(topicNode, "Guid"); Guid g; if (!Guid.TryParse(guid, out g) || !ids.Add(g.ToString())) throw new InvalidDataException("GUID topic non valido o duplicato: " + guid);
                    var topic = new BcfTopic
                    {
                        Guid = guid, Title = Value(topicNode, "Title"), Status = Attr(topicNode, "TopicStatus"), Type = Attr(topicNode, "TopicType"), Priority = Value(topicNode, "Priority"), AssignedTo = Value(topicNode, "AssignedTo"), Description = Value(topicNode, "Description"),
                        CreationDate = Value(topicNode, "CreationDate"), Author = Value(topicNode, "CreationAuthor"), DueDate = Value(topicNode, "DueDate"), Stage = Value(topicNode, "Stage"), MarkupXml = root.ToString(),
                        ModifiedDate = Value(topicNode, "ModifiedDate"), ModifiedAuthor = Value(topicNode, "ModifiedAuthor"), ServerId = Attr(topicNode, "ServerAssignedId"), Index = Value(topicNode, "Index")
                    };
                    // Folder keeps the trailing slash so it can be prefixed directly to relative
                    // names. "T1/markup.bcf" gives "T1/", and a root-level markup gives "".
                    var markupPath = SafePath(e.FullName); int slash = markupPath.LastIndexOf('/'); topic.Folder = slash < 0 ? "" : markupPath.Substring(0, slash + 1);
                    topic.Labels = string.Join(", ", Desc(topicNode, "Label").Select(x => x.Value));
                    // The fallback covers files with Labels as leaf elements directly under Topic,
                    // used only when no nested Label elements exist.
                    if (topic.Labels == "") topic.Labels = string.Join(", ", topicNode.Elements().Where(x => x.Name.LocalName == "Labels" && !x.HasElements).Select(x => x.Value));
                    // Only Comment elements carrying a Guid attribute count as comment records.
                    // The inner Comment text element has no attributes, so it is excluded here.
                    var comments = Desc(root, "Comment").Where(x => x.HasAttributes && Attr(x, "Guid") != "");
                    // Each comment becomes "Date | Author", a newline, then the text. Optional
                    // "Modificato:" and "Viewpoint:" lines follow, and comments are separated by a
                    // blank line.
                    topic.Comments = string.Join(Environment.NewLine + Environment.NewLine, comments.Select(c => Value(c, "Date") + " | " + Value(c, "Author") + Environment.NewLine + Value(c, "Comment") + (Value(c, "ModifiedDate") == "" ? "" : Environment.NewLine + "Modificato: " + Value(c, "ModifiedDate") + " | " + Value(c, "ModifiedAuthor")) + (Child(c, "Viewpoint") == null ? "" : Environment.NewLine + "Viewpoint: " + Attr(Child(c, "Viewpoint"), "Guid"))));
                    topic.References = string.Join(Environment.NewLine + Environment.NewLine, root.Descendants().Where(x => new[] { "Header", "DocumentReference", "ReferenceLink", "RelatedTopic", "BimSnippet" }.Contains(x.Name.LocalName)).Select(DescribeReference));
                    topic.Models = Desc(Child(root, "Header"), "File").Select(f => new BcfModelReference { FileName = Value(f, "Filename"), IfcProject = Attr(f, "IfcProject"), Reference = Value(f, "Reference") }).ToList();
                    // For version 3.0, viewpoints are ViewPoint elements anywhere under Topic.
                    // Earlier versions use Viewpoints elements directly under the markup root.
                    var pointNodes = package.Version == "3.0" ? Desc(topicNode, "ViewPoint") : root.Elements().Where(x => x.Name.LocalName == "Viewpoints");
                    foreach (var v in pointNodes)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var view = new BcfViewpoint { Guid = Attr(v, "Guid"), File = Value(v, "Viewpoint"), Snapshot = Value(v, "Snapshot") };
                        // Both the relative name and the combined path are passed through
                        // SafePath, so ".." in the viewpoint name is rejected before it is joined
                        // to the folder. A missing file records a warning instead of failing the
                        // import.
                        if (view.File != "") { ZipArchiveEntry viewpointEntry; var viewpointPath = SafePath(topic.Folder + SafePath(view.File)); if (files.TryGetValue(viewpointPath, out viewpointEntry)) { var vdoc = ReadXml(viewpointEntry); view.Xml = vdoc.ToString(); view.Components = ParseComponents(vdoc.Root, package.Version); } else view.Warning = "Viewpoint non presente nell'archivio: " + view.File; }
                        if (view.Snapshot != "") { var snapshotPath = SafePath(topic.Folder + SafePath(view.Snapshot)); if (!files.ContainsKey(snapshotPath)) view.Warning = view.Warning + " Anteprima non presente: " + view.Snapshot; }
                        if (view.Warning != "") package.Warnings.Add(topic.Title + ": " + view.Warning);
                        topic.Viewpoints.Add(view);
                    }
                    package.Topics.Add(topic);
                }
                // An archive with a valid version but no markup.bcf files is rejected outright.
                if (package.Topics.Count == 0) throw new InvalidDataException("L'archivio non contiene segnalazioni markup.bcf.");
                ZipArchiveEntry map; if (files.TryGetValue("valvino/component-models.xml", out map))
                {
                    // Unlike the rest of the parser, this compares full XNames, so the map's root
                    // and Component elements must have no namespace.
                    var document = ReadXml(map); var root = document.Root; if (root == null || root.Name != "ComponentModels" || Attr(root, "Schema") != "1") throw new InvalidDataException("Mappa componenti/modelli VALVINO non supportata.");
                    // Declarations are grouped by IfcGuid. Distinct on the anonymous type compares
                    // file and project by value, so repeated identical declarations count as one.
                    var declarations = root.Elements("Component").GroupBy(x => Attr(x, "IfcGuid"), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Select(x => new { File = Attr(x, "FileName"), Project = Attr(x, "IfcProject") }).Distinct().ToList(), StringComparer.Ordinal);
                    foreach (var topic in package.Topics)
                        foreach (var component in topic.Components)
                        if (IfcIdentifier.IsValid(component.IfcGuid) && declarations.ContainsKey(component.IfcGuid))
                        {
                            var declared = declarations[component.IfcGuid];
                            // A model is assigned only when the GUID has exactly one distinct
                            // declaration with a file name, and that file and project pair also
                            // appears among the topic's Header models.
                            if (declared.Count == 1 && !string.IsNullOrWhiteSpace(declared[0].File) && topic.Models.Any(m => m.FileName == declared[0].File && m.IfcProject == declared[0].Project)) component.DeclaredModel = declared[0].File;
                        }
                }
            }
            return package;
        }
        static string DescribeReference(XElement e)
        {
            // A Header expands into one block per File element. RelatedTopic and ReferenceLink get
            // one-line labels. Any other element is shown as its name and Guid followed by one
            // "name: value" line per child.
            if (e.Name.LocalName == "Header") return string.Join(Environment.NewLine + Environment.NewLine, Desc(e, "File").Select(f => "Modello sorgente: " + Value(f, "Filename") + Environment.NewLine + "IFC Project: " + Attr(f, "IfcProject") + Environment.NewLine + "Data: " + Value(f, "Date") + Environment.NewLine + "Riferimento: " + Value(f, "Reference")));
            if (e.Name.LocalName == "RelatedTopic") return "Segnalazione correlata: " + Attr(e, "Guid");
            if (e.Name.LocalName == "ReferenceLink") return "Collegamento: " + e.Value;
            return e.Name.LocalName + ": " + Attr(e, "Guid") + Environment.NewLine + string.Join(Environment.NewLine, e.Elements().Select(c => c.Name.LocalName + ": " + c.Value));
        }
        static List<BcfComponent> ParseComponents(XElement root, string version)
        {
            var result = new List<BcfComponent>();
            var comps = Child(root, "Components"); if (comps == null) return result;
            foreach (var c in Desc(comps, "Component"))
            {
                string role;
                // BCF 2.0 marks selection with a Selected attribute ("true" or "1"). Later
                // versions express the role by placing the component under Selection or Coloring,
                // and anything else is treated as visibility.
                if (version == "2.0") role = Attr(c, "Selected") == "true" || Attr(c, "Selected") == "1" ? "Selezionato" : "Contesto";
                else if (c.Ancestors().Any(x => x.Name.LocalName == "Selection")) role = "Selezionato"; else if (c.Ancestors().Any(x => x.Name.LocalName == "Coloring")) role = "Colorato"; else role = "Visibilita";
                // In later versions the colour sits on the enclosing Color element rather than on
                // the component, so the nearest such ancestor's attribute is used. It yields ""
                // when there is none.
                result.Add(new BcfComponent { IfcGuid = Attr(c, "IfcGuid"), AuthoringToolId = Value(c, "AuthoringToolId"), OriginatingSystem = Value(c, "OriginatingSystem"), Role = role, Color = version == "2.0" ? Attr(c, "Color") : Attr(c.Ancestors().FirstOrDefault(x => x.Name.LocalName == "Color"), "Color") });
            }
            return result;
        }
        /// <summary>
        /// Returns null when the viewpoint has no snapshot or the entry is missing. The entry map
        /// is rebuilt from scratch because Load keeps no open archive.
        /// </summary>
        public byte[] ReadSnapshot(BcfTopic topic, BcfViewpoint view)
        {
            if (view.Snapshot == "") return null;
            var current = new FileInfo(path);
            if (!current.Exists || current.Length != fileLength || current.LastWriteTimeUtc != fileTime) throw new IOException("Il BCF e' stato modificato o spostato. Importarlo nuovamente.");
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                ZipArchiveEntry e; var map = Entries(zip);
                if (!map.TryGetValue(SafePath(topic.Folder + SafePath(view.Snapshot)), out e)) return null;
                // Snapshots are read fully into memory, so their declared size is capped at 12 MiB
                // first.
                if (e.Length > 12 * 1024 * 1024) throw new InvalidDataException("Anteprima oltre il limite di 12 MB.");
                using (var input = e.Open()) using (var ms = new MemoryStream()) { input.CopyTo(ms); return ms.ToArray(); }
            }
        }

    }

    internal static class IfcIdentifier
    {
        /// <summary>
        /// Each character's index in this 64-character alphabet is the 6-bit value it encodes.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        public static bool IsValid(string value)
        {
            // The first character carries only the top 2 bits of the first byte, so its value must
            // be 0 to 3.
            return value != null && value.Length == 22 && value[0] >= '0' && value[0] <= '3' && value.All(c => Alphabet.IndexOf(c) >= 0);
        }
        public static string Compress(Guid guid)
        {
            // Bytes are taken from the "N" hex text, so they follow the GUID's written order
            // rather than the ToByteArray order.
            var hex = guid.ToString("N"); var b = Enumerable.Range(0, 16).Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            var chars = new char[22];
            // The first byte is split into 2 bits and 6 bits, giving two characters. The remaining
            // 15 bytes fill the other 20.
            chars[0] = Alphabet[b[0] >> 6]; chars[1] = Alphabet[b[0] & 63];
            int p = 1, q = 2;
            // p takes the values 1, 4, 7, 10 and 13, so five groups of 3 bytes become 4 characters
            // each, ending with q at 22.
            while (p < 16)
            {
                uint n = ((uint)b[p] << 16) | ((uint)b[p + 1] << 8) | b[p + 2];
                chars[q] = Alphabet[(int)((n >> 18) & 63)]; chars[q + 1] = Alphabet[(int)((n >> 12) & 63)]; chars[q + 2] = Alphabet[(int)((n >> 6) & 63)]; chars[q + 3] = Alphabet[(int)(n & 63)];
                p += 3; q += 4;
            }
            return new string(chars);
        }

    }
}
