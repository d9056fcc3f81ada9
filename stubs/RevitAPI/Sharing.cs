// Stand-in for Revit's API (not Revit's code): the application, the shared-parameter text file
// (*META, *GROUP and *PARAM lines, tab-separated) and the category bindings of parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal readonly List<Document> OpenDocuments = new List<Document>();
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        public Document OpenDocumentFile(string modelPathName)
        {
            Document doc = ModelFile.Read(this, modelPathName);
            OpenDocuments.Add(doc);
            return doc;
        }

        /// <summary>Reads the file named by SharedParametersFilename; null when it is not set,
        /// missing or not in the shared-parameter format.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !File.Exists(SharedParametersFilename))
                return null;
            return DefinitionFile.Read(SharedParametersFilename);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data");
    }

    public partial class DefinitionFile
    {
        public string Filename { get; private set; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile { Filename = path };
            var groupsById = new Dictionary<string, DefinitionGroup>();
            string[] lines = File.ReadAllLines(path);
            foreach (string line in lines)
            {
                string[] f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                {
                    var g = new DefinitionGroup(f[2]);
                    groupsById[f[1]] = g;
                    file.Groups.List.Add(g);
                }
                else if (f[0] == "PARAM" && f.Length >= 6 && groupsById.TryGetValue(f[5], out DefinitionGroup group))
                {
                    group.Definitions.List.Add(new ExternalDefinition
                    {
                        GUID = Guid.Parse(f[1]),
                        Name = f[2],
                        Spec = f[3].ToUpperInvariant(),
                        HideWhenNoValue = f.Length > 9 && f[9] == "1"
                    });
                }
            }
            return lines.Any(l => l.StartsWith("*PARAM\t", StringComparison.Ordinal)) ? file : null;
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        internal readonly List<DefinitionGroup> List = new List<DefinitionGroup>();
        public IEnumerator<DefinitionGroup> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        internal readonly List<Definition> List = new List<Definition>();
        public IEnumerator<Definition> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CategorySet : IEnumerable
    {
        internal readonly List<Category> List = new List<Category>();
        internal bool IsEmpty => List.Count == 0;
        public bool Insert(Category category)
        {
            if (Contains(category)) return false;
            List.Add(category);
            return true;
        }
        public bool Contains(Category category) => List.Any(c => c.Id == category.Id);
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Definitions bound to categories, kept in the order they were inserted.</summary>
    public partial class BindingMap
    {
        internal readonly List<KeyValuePair<Definition, Binding>> Entries = new List<KeyValuePair<Definition, Binding>>();

        int IndexOf(Definition definition) => Entries.FindIndex(e => Same(e.Key, definition));
        static bool Same(Definition a, Definition b) =>
            a is ExternalDefinition ea && b is ExternalDefinition eb ? ea.GUID == eb.GUID : a.Name == b.Name;

        public Binding this[Definition key] => IndexOf(key) is int i && i >= 0 ? Entries[i].Value : null;
        bool Contains(Definition key) => IndexOf(key) >= 0;

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (Contains(key)) return false;
            return ReInsert(key, item, groupTypeId);
        }

        /// <summary>
        /// The groupTypeId argument is ignored here and by Insert, while Revit uses it as the group
        /// that shows the parameter. Only ExternalDefinition keys are accepted here, while Revit's
        /// ReInsert also accepts the InternalDefinition of a parameter already bound in the
        /// project.
        /// </summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (!(key is ExternalDefinition) || !(item is ElementBinding eb) || eb.Categories.IsEmpty) return false;
            if (Modifying != null) Modifying();
            int i = IndexOf(key);
            var entry = new KeyValuePair<Definition, Binding>(i >= 0 ? Entries[i].Key : key, item);
            if (i >= 0) Entries[i] = entry; else Entries.Add(entry);
            return true;
        }

        public bool Remove(Definition key)
        {
            int i = IndexOf(key);
            if (i < 0) return false;
            if (Modifying != null) Modifying();
            Entries.RemoveAt(i);
            return true;
        }

        internal Action Modifying;

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Entries.ToList());

        /// <summary>The bound definitions that apply to an element: instance bindings on instances,
        /// type bindings on types, of the element's category.</summary>
        internal IEnumerable<Definition> DefinitionsBoundTo(Element element)
        {
            Category cat = element.Category;
            if (cat == null) return Enumerable.Empty<Definition>();
            bool isType = element is ElementType;
            return Entries.Where(e => e.Value is ElementBinding b && b.Categories.Contains(cat)
                    && (isType ? e.Value is TypeBinding : e.Value is InstanceBinding))
                .Select(e => e.Key).ToList();
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<Definition, Binding>> entries;
        int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { this.entries = entries; }
        public void Reset() => index = -1;
        public bool MoveNext() => ++index < entries.Count;
        public Definition Key => entries[index].Key;
    }
}
