// Stand-in for Revit's API (not Revit's code): ids, categories, parameter definitions and
// parameters. Only the members the add-in calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public ElementId(int value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public partial class Category
    {
        internal Category(BuiltInCategory bic, string name, CategoryType type)
        {
            BuiltInCategory = bic; Name = name; CategoryType = type; Id = new ElementId(bic);
        }
        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public bool IsTagCategory => BuiltInCategory.ToString().EndsWith("Tags", StringComparison.Ordinal);
        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.get_Item(category);
    }

    public partial class Categories : IEnumerable
    {
        internal readonly List<Category> List = new List<Category>();
        public Category get_Item(BuiltInCategory category) => List.FirstOrDefault(c => c.BuiltInCategory == category);
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public partial class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public partial class Definition
    {
        public string Name { get; internal set; }
        /// <summary>Kind of value: TEXT, LENGTH, AREA, VOLUME, NUMBER, INTEGER, YESNO or ELEMENTID.</summary>
        internal string Spec = "TEXT";
        internal StorageType StorageType => Spec == "TEXT" ? StorageType.String : Spec == "ELEMENTID" ? StorageType.ElementId
            : Spec == "INTEGER" || Spec == "YESNO" ? StorageType.Integer : StorageType.Double;
    }

    public partial class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
    }

    public partial class ExternalDefinition : Definition
    {
        public Guid GUID { get; internal set; }
        internal bool HideWhenNoValue;
    }

    public partial class Parameter
    {
        internal Element Owner;
        internal object RawValue;
        internal bool ReadOnlyFlag;
        internal StorageType Storage;
        internal bool FromBinding;
        internal Parameter(Element owner, Definition definition, StorageType storage, object value, bool readOnly)
        {
            Owner = owner; Definition = definition; Storage = storage; RawValue = value; ReadOnlyFlag = readOnly;
        }
        public Definition Definition { get; }
        public StorageType StorageType => Storage;
        public bool IsReadOnly => ReadOnlyFlag;
        public bool HasValue => RawValue != null;
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => Definition is ExternalDefinition e ? e.GUID : throw new InvalidOperationException("Not a shared parameter.");
        /// <summary>
        /// For a parameter that is not built in, this stub makes the id from the hash code of the
        /// name plus 1000000. In .NET Core string hash codes change from one process to the next,
        /// so this id does too. Revit instead returns the id of the parameter's element in the
        /// document.
        /// </summary>
        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
            ? new ElementId(d.BuiltInParameter) : new ElementId(Math.Abs((long)Definition.Name.GetHashCode()) + 1000000L);
        public Element Element => Owner;
        public string AsString() => Storage == StorageType.String ? (string)RawValue : null;
        public double AsDouble() => Storage == StorageType.Double && RawValue != null ? (double)RawValue : 0.0;
        public int AsInteger() => Storage == StorageType.Integer && RawValue != null ? (int)RawValue : 0;
        public ElementId AsElementId() => Storage == StorageType.ElementId && RawValue != null ? (ElementId)RawValue : ElementId.InvalidElementId;

        /// <summary>Lengths are kept in feet; shown in metres as the sample models' units.</summary>
        public string AsValueString()
        {
            if (RawValue == null) return null;
            // This stub formats text in fixed ways: doubles in metric with at most three decimals,
            // and yes/no values as Sì or No whatever the settings. Revit formats by the document's
            // units and the user's language.
            switch (Storage)
            {
                case StorageType.Double:
                    return UnitUtils.ConvertFromInternalUnits((double)RawValue, GetUnitTypeId()).ToString("0.###", CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return Definition.Spec == "YESNO" ? ((int)RawValue != 0 ? "Sì" : "No") : RawValue.ToString();
                case StorageType.ElementId:
                    Element e = Owner?.Document?.GetElement((ElementId)RawValue);
                    return e != null ? e.Name : "";
                default:
                    return (string)RawValue;
            }
        }

        /// <summary>The unit the value is shown in: the spec (LENGTH, AREA, VOLUME or another).</summary>
        public ForgeTypeId GetUnitTypeId() => new ForgeTypeId(Definition.Spec);

        bool Write(object value)
        {
            if (ReadOnlyFlag) throw new InvalidOperationException("The parameter is read-only.");
            Owner?.Document?.CheckModifiable();
            RawValue = value;
            Owner?.ParameterChanged(this);
            return true;
        }
        public bool Set(string value) => Storage == StorageType.String ? Write(value ?? "") : throw new InvalidOperationException("The parameter is not a text parameter.");
        public bool Set(double value) => Storage == StorageType.Double ? Write(value) : Storage == StorageType.Integer ? Write((int)Math.Round(value)) : throw new InvalidOperationException("The parameter is not numeric.");
        public bool Set(int value) => Storage == StorageType.Integer ? Write(value) : Storage == StorageType.Double ? Write((double)value) : throw new InvalidOperationException("The parameter is not numeric.");
        /// <summary>Empties the value; only a shared parameter hidden when it has no value can be emptied.</summary>
        public bool ClearValue()
        {
            if (ReadOnlyFlag || !(Definition is ExternalDefinition e) || !e.HideWhenNoValue)
                throw new InvalidOperationException("The parameter is read-only, not shared, or not hidden when it has no value.");
            return Write(null);
        }
        public bool Set(ElementId value) => Storage == StorageType.ElementId ? Write(value) : throw new InvalidOperationException("The parameter is not an id.");
    }

    /// <summary>Metres, square and cubic metres for the sample models' display units; feet inside.</summary>
    public static partial class UnitUtils
    {
        /// <summary>
        /// Factors are keyed by the spec name and fixed to metric. Any other id, such as NUMBER,
        /// gives 1.0, so nothing is converted. Revit converts to whatever unit id it is given.
        /// Example: 10 feet of LENGTH read out gives 3.048.
        /// </summary>
        static double Factor(ForgeTypeId unit) =>
            unit.TypeId == "LENGTH" ? 0.3048 : unit.TypeId == "AREA" ? 0.09290304 : unit.TypeId == "VOLUME" ? 0.028316846592 : 1.0;
        internal static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    }

    public partial class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> List;
        internal ParameterSet(List<Parameter> list) { List = list; }
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public partial class ElementSet { }
}
