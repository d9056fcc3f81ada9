// Stand-in for Revit's API (not Revit's code): the document kept in memory, its transactions and
// the plain XML model file it is read from and saved to (see ModelFile.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly SortedDictionary<long, Element> Elements = new SortedDictionary<long, Element>();
        internal long NextId = 1000;
        internal Transaction ActiveTransaction;

        internal Document(Application application, string path)
        {
            Application = application;
            PathName = path ?? "";
            ParameterBindings.Modifying = CheckModifiable;
        }

        public Application Application { get; }
        public string PathName { get; internal set; }
        public string Title { get; internal set; } = "";
        /// <summary>
        /// Always false in this stub, whereas Revit reports true for a document opened read-only.
        /// </summary>
        public bool IsReadOnly => false;
        internal bool Closed;
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public ProjectInfo ProjectInformation => Elements.Values.OfType<ProjectInfo>().FirstOrDefault();

        internal void CheckModifiable()
        {
            if (ActiveTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }

        public Element GetElement(ElementId id) =>
            id != null && Elements.TryGetValue(id.Value, out Element e) ? e : null;
        public Element GetElement(string uniqueId) =>
            Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        internal T Add<T>(T element) where T : Element
        {
            CheckModifiable();
            Attach(element, NextId, Guid.NewGuid().ToString());
            return element;
        }

        internal void Attach(Element element, long id, string uniqueId)
        {
            element.Document = this;
            element.Id = new ElementId(id);
            element.UniqueId = uniqueId;
            Elements[id] = element;
            NextId = Math.Max(NextId, id + 1);
        }

        /// <summary>Deletes the element and what depends on it: viewports on a sheet or of a view,
        /// elements owned by a view, instances of a type, types of a family. A title block's
        /// revision schedule goes only with its sheet.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckModifiable();
            var deleted = new List<ElementId>();
            var queue = new Queue<Element>();
            Element first = GetElement(elementId);
            if (first == null) throw new ArgumentException("The element does not exist in the document.");
            if (first is ScheduleSheetInstance { IsTitleblockRevisionSchedule: true })
                throw new ArgumentException("A title block's revision schedule cannot be deleted.");
            queue.Enqueue(first);
            while (queue.Count > 0)
            {
                Element e = queue.Dequeue();
                if (!Elements.Remove(e.Id.Value)) continue;
                deleted.Add(e.Id);
                foreach (Element d in Elements.Values.Where(x => x.OwnerView == e.Id || x.TypeId == e.Id
                    || (x is Viewport vp && (vp.OwnerView == e.Id || vp.ViewId == e.Id))
                    || (x is FamilySymbol fs && fs.FamilyId == e.Id)).ToList())
                    queue.Enqueue(d);
            }
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var all = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
                if (GetElement(id) != null) all.AddRange(Delete(id));
            return all;
        }

        /// <summary>
        /// Empty in this stub, so derived values such as areas, volumes and boxes are never
        /// recomputed. Revit regenerates the model here.
        /// </summary>
        public void Regenerate() { }

        public void Save()
        {
            ModelFile.Write(this, PathName);
        }

        public bool Close(bool saveModified)
        {
            if (saveModified) Save();
            Closed = true;
            Application.OpenDocuments.Remove(this);
            return true;
        }

        internal XElement Snapshot() => ModelFile.ToXml(this);
        internal void Restore(XElement snapshot) => ModelFile.Load(this, snapshot);
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    /// <summary>Start keeps a copy of the model; RollBack (or Dispose without Commit) puts it back.</summary>
    public partial class Transaction : IDisposable
    {
        readonly Document document;
        XElement snapshot;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name)
        {
            this.document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (document.ActiveTransaction != null)
                throw new InvalidOperationException("A transaction is already open in this document.");
            snapshot = document.Snapshot();
            document.ActiveTransaction = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            document.ActiveTransaction = null;
            snapshot = null;
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            document.Restore(snapshot);
            document.ActiveTransaction = null;
            snapshot = null;
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
