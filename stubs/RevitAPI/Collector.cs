// Stand-in for Revit's API (not Revit's code): the element collector with the filters the add-in
// calls, and copying elements between open documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;

        public FilteredElementCollector(Document document)
        {
            items = document.Elements.Values.ToList();
        }

        /// <summary>The elements seen in a view: the model's elements placed in it (inside its
        /// crop box where it has one) and the elements the view owns, such as a sheet's
        /// viewports.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null) throw new ArgumentException("viewId is not a view.");
            items = document.Elements.Values.Where(e => e.OwnerView == viewId
                || (e.OwnerView == ElementId.InvalidElementId && !(e is ElementType) && !(e is View) && e.Box != null
                    && !(view is ViewSheet) && view.Shows(e))).ToList();
        }

        public FilteredElementCollector OfClass(Type type)
        {
            items = items.Where(e => type.IsInstanceOfType(e));
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            items = items.Where(e => e.CategoryId == category);
            return this;
        }

        public FilteredElementCollector WhereElementIsElementType()
        {
            items = items.Where(e => e is ElementType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            items = items.Where(e => !(e is ElementType));
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DuplicateTypeAction { UseDestinationTypes, Abort }

    public partial class DuplicateTypeNamesHandlerArgs { }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public partial class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Copies elements from one document into another. An element whose class and
        /// name already stand in the destination is a duplicate type name: with
        /// UseDestinationTypes the destination's element is kept and no copy is made; without a
        /// handler, or with Abort, the copy fails.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            destinationDocument.CheckModifiable();
            var copied = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                Element source = sourceDocument.GetElement(id);
                if (source == null) throw new ArgumentException("An element to copy is not in the source document.");
                Element existing = destinationDocument.Elements.Values.FirstOrDefault(e =>
                    e.GetType() == source.GetType() && e.CategoryId == source.CategoryId && e.Name == source.Name);
                if (existing != null)
                {
                    if (options?.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) != DuplicateTypeAction.UseDestinationTypes)
                        throw new InvalidOperationException("Duplicate type names: " + source.Name);
                    continue;
                }
                Element copy = ModelFile.CreateElement(ModelFile.ElementToXml(source));
                destinationDocument.Add(copy);
                foreach (Parameter p in copy.Params) p.Owner = copy;
                copied.Add(copy.Id);
            }
            return copied;
        }
    }

    public partial class Transform
    {
        public static Transform Identity { get; } = new Transform();
    }
}
