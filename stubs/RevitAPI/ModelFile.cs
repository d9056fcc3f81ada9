// Stand-in for Revit's API (not Revit's code): the plain XML model file. One <Model> holds the
// categories (built-in id, name shown, model or annotation), the elements (class, id, unique id,
// name, category, type, owner view and class values as attributes; parameters, location, box and
// extensible-storage entities as children) and the parameter bindings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit keeps projects in its own binary .rvt format, but this stub reads and writes a plain
    /// XML file, so a model's layout here says nothing about a real Revit document.
    /// </summary>
    static class ModelFile
    {
        static readonly string[] Reserved = { "class", "id", "uid", "name", "category", "type", "view" };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static Document Read(Application app, string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Model file not found.", path);
            var doc = new Document(app, Path.GetFullPath(path));
            Load(doc, XElement.Load(path));
            return doc;
        }

        internal static void Write(Document doc, string path) => ToXml(doc).Save(path);

        internal static XElement ToXml(Document doc) => new XElement("Model",
            new XAttribute("title", doc.Title),
            new XElement("Categories", doc.Settings.Categories.List.Select(c => new XElement("Category",
                new XAttribute("id", c.BuiltInCategory), new XAttribute("name", c.Name), new XAttribute("type", c.CategoryType)))),
            new XElement("Elements", doc.Elements.Values.Select(ElementToXml)),
            new XElement("Bindings", doc.ParameterBindings.Entries.Select(b => new XElement("Binding",
                new XAttribute("kind", b.Value is TypeBinding ? "Type" : "Instance"),
                DefinitionToXml(b.Key),
                ((ElementBinding)b.Value).Categories.List.Select(c => new XElement("Category", c.BuiltInCategory))))));

        /// <summary>Reads the model into the document; elements that are already there keep
        /// their objects and get their stored state back (a transaction's roll-back).</summary>
        internal static void Load(Document doc, XElement root)
        {
            doc.Title = (string)root.Attribute("title") ?? Path.GetFileNameWithoutExtension(doc.PathName);
            doc.Settings.Categories.List.Clear();
            foreach (XElement c in root.Element("Categories")?.Elements() ?? Enumerable.Empty<XElement>())
                doc.Settings.Categories.List.Add(new Category(Parse<BuiltInCategory>((string)c.Attribute("id")), (string)c.Attribute("name"),
                    Parse<CategoryType>((string)c.Attribute("type") ?? "Model")));
            var old = new Dictionary<long, Element>(doc.Elements);
            doc.Elements.Clear();
            foreach (XElement x in root.Element("Elements")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                long id = (long)x.Attribute("id");
                Element e = old.TryGetValue(id, out Element existing) && existing.GetType().Name == (string)x.Attribute("class")
                    ? Fill(existing, x) : CreateElement(x);
                // An element read without a uid gets a bare new GUID, whereas Revit's UniqueId
                // strings are a GUID followed by a hyphen and eight hex digits.
                doc.Attach(e, id, (string)x.Attribute("uid") ?? Guid.NewGuid().ToString());
            }
            doc.ParameterBindings.Entries.Clear();
            foreach (XElement b in root.Element("Bindings")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var cats = new CategorySet();
                foreach (XElement c in b.Elements("Category"))
                    cats.List.Add(doc.Settings.Categories.get_Item(Parse<BuiltInCategory>(c.Value)));
                Binding binding = (string)b.Attribute("kind") == "Type" ? new TypeBinding(cats) : (Binding)new InstanceBinding(cats);
                doc.ParameterBindings.Entries.Add(new KeyValuePair<Definition, Binding>(DefinitionFromXml(b), binding));
            }
        }

        internal static XElement ElementToXml(Element e)
        {
            var x = new XElement("Element",
                new XAttribute("class", e.GetType().Name), new XAttribute("id", e.Id.Value), new XAttribute("uid", e.UniqueId),
                new XAttribute("name", e.Name), new XAttribute("category", e.CategoryId),
                new XAttribute("type", e.TypeId.Value), new XAttribute("view", e.OwnerView.Value));
            foreach (var kv in e.Data) x.SetAttributeValue(kv.Key, kv.Value);
            foreach (Parameter p in e.Params) x.Add(ParameterToXml(p, false));
            if (e is FamilySymbol fs) foreach (Parameter p in fs.InstanceParameterTemplates) x.Add(ParameterToXml(p, true));
            if (e.Loc is LocationPoint lp)
                x.Add(new XElement("Point", new XAttribute("at", FormatXyz(lp.Point))));
            if (e.Loc is LocationCurve lc)
                x.Add(new XElement("Line", new XAttribute("start", FormatXyz(lc.Curve.GetEndPoint(0))), new XAttribute("end", FormatXyz(lc.Curve.GetEndPoint(1)))));
            if (e.Box != null)
                x.Add(new XElement("Box", new XAttribute("min", FormatXyz(e.Box.Min)), new XAttribute("max", FormatXyz(e.Box.Max))));
            foreach (Entity en in e.Entities.Values)
                x.Add(new XElement("Entity", new XAttribute("schema", en.Schema.GUID), new XAttribute("name", en.Schema.SchemaName),
                    en.Schema.Fields.Select(f => new XElement("Field", new XAttribute("name", f.FieldName), new XAttribute("type", f.ValueType.FullName),
                        en.Values.TryGetValue(f.FieldName, out object v) ? new XAttribute("value", Convert.ToString(v, Inv)) : null))));
            return x;
        }

        static XElement ParameterToXml(Parameter p, bool instance)
        {
            var x = new XElement("Param", DefinitionToXml(p.Definition));
            if (p.RawValue != null) x.SetAttributeValue("value", p.RawValue is double d ? d.ToString("R", Inv) : Convert.ToString(p.RawValue, Inv));
            if (p.IsReadOnly) x.SetAttributeValue("readonly", "1");
            if (p.FromBinding) x.SetAttributeValue("bound", "1");
            if (instance) x.SetAttributeValue("instance", "1");
            return x;
        }

        static IEnumerable<XAttribute> DefinitionToXml(Definition d)
        {
            yield return new XAttribute("name", d.Name);
            yield return new XAttribute("spec", d.Spec);
            if (d is InternalDefinition i && i.BuiltInParameter != BuiltInParameter.INVALID) yield return new XAttribute("builtin", i.BuiltInParameter);
            if (d is ExternalDefinition ex) yield return new XAttribute("guid", ex.GUID);
            if (d is ExternalDefinition { HideWhenNoValue: true }) yield return new XAttribute("hideWhenNoValue", "1");
        }

        static Definition DefinitionFromXml(XElement x)
        {
            string guid = (string)x.Attribute("guid");
            Definition d = guid != null ? new ExternalDefinition { GUID = Guid.Parse(guid), HideWhenNoValue = (string)x.Attribute("hideWhenNoValue") == "1" }
                : new InternalDefinition { BuiltInParameter = Parse<BuiltInParameter>((string)x.Attribute("builtin") ?? "INVALID") };
            d.Name = (string)x.Attribute("name");
            d.Spec = (string)x.Attribute("spec") ?? "TEXT";
            return d;
        }

        internal static Element CreateElement(XElement x)
        {
            string cls = (string)x.Attribute("class");
            Type t = typeof(Element).Assembly.GetTypes().FirstOrDefault(c => c.Name == cls && typeof(Element).IsAssignableFrom(c))
                ?? throw new InvalidDataException("Unknown element class: " + cls);
            return Fill((Element)Activator.CreateInstance(t, true), x);
        }

        static Element Fill(Element e, XElement x)
        {
            e.SetNameRaw((string)x.Attribute("name"));
            e.CategoryId = Parse<BuiltInCategory>((string)x.Attribute("category") ?? "INVALID");
            e.TypeId = new ElementId((long?)x.Attribute("type") ?? -1L);
            e.OwnerView = new ElementId((long?)x.Attribute("view") ?? -1L);
            e.Data = x.Attributes().Where(a => !Reserved.Contains(a.Name.LocalName)).ToDictionary(a => a.Name.LocalName, a => a.Value);
            e.Params = new List<Parameter>();
            if (e is FamilySymbol fs) fs.InstanceParameterTemplates = new List<Parameter>();
            foreach (XElement p in x.Elements("Param"))
            {
                Definition d = DefinitionFromXml(p);
                string v = (string)p.Attribute("value");
                var param = new Parameter(e, d, d.StorageType, v == null ? null : ParseValue(d.StorageType, v), (string)p.Attribute("readonly") == "1")
                    { FromBinding = (string)p.Attribute("bound") == "1" };
                if ((string)p.Attribute("instance") == "1" && e is FamilySymbol symbol) symbol.InstanceParameterTemplates.Add(param);
                else e.Params.Add(param);
            }
            XElement point = x.Element("Point"), line = x.Element("Line"), box = x.Element("Box");
            e.Loc = point != null ? new LocationPoint { Point = ParseXyz((string)point.Attribute("at")) }
                : line != null ? new LocationCurve { Curve = Line.CreateBound(ParseXyz((string)line.Attribute("start")), ParseXyz((string)line.Attribute("end"))) }
                : (Location)null;
            e.Box = box == null ? null : new BoundingBoxXYZ { Min = ParseXyz((string)box.Attribute("min")), Max = ParseXyz((string)box.Attribute("max")) };
            e.Entities = new Dictionary<Guid, Entity>();
            foreach (XElement en in x.Elements("Entity"))
            {
                Guid g = Guid.Parse((string)en.Attribute("schema"));
                Schema schema = Schema.Lookup(g);
                if (schema == null)
                {
                    // Fields are rebuilt only as simple fields. Revit's SchemaBuilder can also add
                    // array and map fields, and this file layout records neither.
                    var builder = new SchemaBuilder(g).SetSchemaName((string)en.Attribute("name"));
                    foreach (XElement f in en.Elements("Field"))
                        builder.AddSimpleField((string)f.Attribute("name"), Type.GetType((string)f.Attribute("type")));
                    schema = builder.Finish();
                }
                var entity = new Entity(schema);
                foreach (XElement f in en.Elements("Field"))
                    if (f.Attribute("value") != null && schema.GetField((string)f.Attribute("name")) is Field field)
                        entity.Values[field.FieldName] = Convert.ChangeType((string)f.Attribute("value"), field.ValueType, Inv);
                e.Entities[g] = entity;
            }
            return e;
        }

        static object ParseValue(StorageType storage, string v)
        {
            switch (storage)
            {
                case StorageType.Double: return double.Parse(v, Inv);
                case StorageType.Integer: return int.Parse(v, Inv);
                case StorageType.ElementId: return new ElementId(long.Parse(v, Inv));
                default: return v;
            }
        }

        static T Parse<T>(string s) where T : struct => (T)Enum.Parse(typeof(T), s);

        internal static XYZ ParseXyz(string s)
        {
            double[] v = s.Split(',').Select(p => double.Parse(p, Inv)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }

        internal static string FormatXyz(XYZ p) => string.Join(",", new[] { p.X, p.Y, p.Z }.Select(v => v.ToString("R", Inv)));
    }
}
