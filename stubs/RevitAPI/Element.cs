// Stand-in for Revit's API (not Revit's code): the element base class, element types and the
// project information. Class-specific values live in Data and are kept in the model file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        string name = "";
        internal BuiltInCategory CategoryId = BuiltInCategory.INVALID;
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal ElementId OwnerView = ElementId.InvalidElementId;
        internal List<Parameter> Params = new List<Parameter>();
        internal Dictionary<string, string> Data = new Dictionary<string, string>();
        internal Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();
        internal Location Loc;
        internal BoundingBoxXYZ Box;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";
        public virtual string Name
        {
            get => name;
            set { Document?.CheckModifiable(); name = value ?? ""; }
        }
        internal void SetNameRaw(string value) => name = value ?? "";
        public Category Category => Document?.Settings.Categories.get_Item(CategoryId);
        public ElementId GetTypeId() => TypeId;
        public Location Location => Loc;
        /// <summary>
        /// The view is ignored here, and a copy of the stored box comes back for every view. Revit
        /// can give a box that depends on the view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => Box == null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max };

        internal string Get(string key, string fallback = "") => Data.TryGetValue(key, out string v) ? v : fallback;
        internal double GetDouble(string key, string fallback = "0") => double.Parse(Get(key, fallback), CultureInfo.InvariantCulture);
        internal void SetData(string key, object value) => Data[key] = Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Own parameters, then the shared parameters bound to this element's category;
        /// a parameter whose binding was removed goes with its value.</summary>
        internal IEnumerable<Parameter> AllParameters()
        {
            if (Document != null)
            {
                List<Definition> bound = Document.ParameterBindings.DefinitionsBoundTo(this).ToList();
                Params.RemoveAll(p => p.FromBinding && !bound.Any(d => d.Name == p.Definition.Name));
                foreach (Definition def in bound)
                    if (!Params.Any(p => p.Definition.Name == def.Name))
                        Params.Add(new Parameter(this, def, def.StorageType, null, false) { FromBinding = true });
            }
            return Params.ToList();
        }

        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            AllParameters().FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        public Parameter get_Parameter(Guid guid) => AllParameters().FirstOrDefault(p => p.Definition is ExternalDefinition d && d.GUID == guid);
        public ParameterSet Parameters => new ParameterSet(AllParameters().ToList());

        /// <summary>Adds an own parameter (used when a model is read and when elements are made).</summary>
        internal Parameter AddParameter(string name, BuiltInParameter bip, string spec, object value, bool readOnly)
        {
            var def = new InternalDefinition { Name = name, BuiltInParameter = bip, Spec = spec };
            var p = new Parameter(this, def, def.StorageType, value, readOnly);
            Params.Add(p);
            return p;
        }

        internal virtual void ParameterChanged(Parameter parameter) { }

        public Entity GetEntity(Schema schema) =>
            Entities.TryGetValue(schema.GUID, out Entity e) ? e : new Entity();
        public void SetEntity(Entity entity)
        {
            Document?.CheckModifiable();
            Entities[entity.Schema.GUID] = entity.Copy();
        }
    }

    public partial class ElementType : Element { }

    public partial class ProjectInfo : Element { }
}
