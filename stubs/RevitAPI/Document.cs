// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. The document, its transactions
// (with undo on RollBack, and updaters run on Commit as Revit does), element collectors and filters,
// the application, and a plain PDF export that writes blank pages in place of Revit's renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Events;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new();
        private readonly List<Category> _categories = new();
        private readonly List<Action> _undo = new();
        private long _nextId = 1;
        private bool _closed;

        internal Transaction Active;
        internal readonly HashSet<ElementId> Added = new(), Modified = new();

        /// <summary>Host side: a project document, as Revit opens one from the path ("" when never saved).</summary>
        public Document(Autodesk.Revit.ApplicationServices.Application application, string pathName = "")
            : this(application, pathName, null)
        {
            ProjectInformation = new ProjectInfo(this);
            Add(ProjectInformation, host: true);
        }

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string pathName, Family owner)
        {
            Application = application;
            PathName = pathName;
            OwnerFamily = owner;
            ParameterBindings = new BindingMap(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string PathName { get; }
        public string Title => PathName == "" ? "Project1" : Path.GetFileNameWithoutExtension(PathName);
        public bool IsFamilyDocument => OwnerFamily != null;
        /// <summary>
        /// Always false in this stub, whereas Revit reports true for a document that was opened
        /// read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsModifiable => Active != null;
        public bool IsValidObject => !_closed;
        public ProjectInfo ProjectInformation { get; }
        public BindingMap ParameterBindings { get; }

        internal Family OwnerFamily { get; }
        internal IEnumerable<Element> Elements => _elements.Values;
        internal IEnumerable<Category> Categories => _categories;

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>Deletes the elements and what depends on them: what a deleted view owns, instances of a deleted type.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            var queue = new Queue<Element>(elementIds.Select(GetElement).Where(e => e != null));
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                if (!_elements.ContainsKey(e.Id.Value)) continue;
                Modify(null, () => _elements[e.Id.Value] = e);
                _elements.Remove(e.Id.Value);
                deleted.Add(e.Id);
                foreach (var d in Elements.Where(d => d.OwnerViewId == e.Id || d.GetTypeId() == e.Id)) queue.Enqueue(d);
            }
            return deleted;
        }

        public Document EditFamily(Family loadedFamily)
        {
            if (IsModifiable) throw new InvalidOperationException("EditFamily can't be called while a transaction is open.");
            // This hands back the loaded family's own document, so edits to it show in the project
            // at once. Revit's EditFamily instead returns a separate family document, and its
            // changes reach the project only after the family is loaded back.
            loadedFamily.FamilyDocument._closed = false;
            return loadedFamily.FamilyDocument;
        }

        /// <summary>
        /// This only marks the document closed and ignores saveModified. Revit's Close saves a
        /// modified document first when saveModified is true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            _closed = true;
            return true;
        }

        /// <summary>
        /// Stands in for Revit's PDF renderer: one blank page per view, in order, each the size of the
        /// sheet (1 ft = 864 pt), combined into FileName.pdf in the folder. Nothing is drawn.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            // Only combined export works here. Revit writes one PDF per view when Combine is
            // false.
            if (!options.Combine) throw new NotSupportedException("The stand-in exports combined PDFs only.");
            using var pdf = new PdfDocument();
            foreach (var id in viewIds)
            {
                var outline = ((View)GetElement(id)).Outline;
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint((outline.Max.U - outline.Min.U) * 864);
                page.Height = XUnit.FromPoint((outline.Max.V - outline.Min.V) * 864);
            }
            pdf.Save(Path.Combine(folder, options.FileName + ".pdf"));
            return true;
        }

        // Adds an element; outside a transaction only for the host's own set-up.
        internal void Add(Element e, bool host = false)
        {
            e.Id = new ElementId(_nextId++);
            if (!host) Modify(null, () => _elements.Remove(e.Id.Value));
            _elements[e.Id.Value] = e;
            if (!host) Added.Add(e.Id);
        }

        // Every change passes here: refused outside a transaction, as Revit does, and undone on RollBack.
        internal void Modify(Element e, Action undo)
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
            _undo.Add(undo);
            if (e != null && !Added.Contains(e.Id)) Modified.Add(e.Id);
        }

        internal void EndTransaction(bool undo)
        {
            if (undo)
                for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _undo.Clear();
            Added.Clear();
            Modified.Clear();
            Active = null;
        }

        internal Category CategoryOf(BuiltInCategory c)
        {
            var found = _categories.FirstOrDefault(x => x.BuiltInCategory == c);
            // Category ids here are -1000 minus the enum value. In Revit, a built-in category's id
            // equals its BuiltInCategory value.
            if (found == null) _categories.Add(found = new Category(new ElementId(-1000 - (int)c), Category.NameOf(c), c));
            return found;
        }

        // The line style of a subcategory, made with the subcategory the first time it is asked for.
        internal GraphicsStyle StyleFor(string subcategory)
        {
            var style = Elements.OfType<GraphicsStyle>().FirstOrDefault(s => s.GraphicsStyleCategory.Name == subcategory);
            if (style != null) return style;
            var category = new Category(new ElementId(_nextId++), subcategory, BuiltInCategory.INVALID);
            _categories.Add(category);
            style = new GraphicsStyle(this, category);
            Add(style, host: true);
            return style;
        }
    }

    public enum TransactionStatus { Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;

        /// <summary>
        /// The name is ignored in this stub. Revit shows a transaction's name in its Undo list.
        /// </summary>
        public Transaction(Document document, string name) { _doc = document; }

        public TransactionStatus Start()
        {
            if (_doc.Active != null) throw new InvalidOperationException("A transaction is already open.");
            _doc.Active = this;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            Own();
            UpdaterRegistry.Run(_doc, _doc.Added.ToList(), _doc.Modified.ToList());
            _doc.EndTransaction(undo: false);
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            Own();
            _doc.EndTransaction(undo: true);
            return TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_doc.Active == this) RollBack();
        }

        private void Own()
        {
            if (_doc.Active != this) throw new InvalidOperationException("The transaction has not been started.");
        }
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly ElementId _viewId;
        private readonly List<ElementFilter> _filters = new();

        public FilteredElementCollector(Document document) { _doc = document; }

        /// <summary>The elements the view owns.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document) { _viewId = viewId; }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));

        public Element FirstElement() => this.FirstOrDefault();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

        /// <summary>
        /// Revit throws when a collector with no filter applied is iterated. This stub instead
        /// yields every element of the document, or of the view, when no filter has been added.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _doc.Elements.Where(e => (_viewId == null || e.OwnerViewId == _viewId) && _filters.All(f => f.PassesFilter(e)))
                .ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = category; }
        public override bool PassesFilter(Element element) => element.Category?.BuiltInCategory == _category;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }
        public override bool PassesFilter(Element element) => element is ElementType != _inverted;
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _a = filter1; _b = filter2; }
        public override bool PassesFilter(Element element) => _a.PassesFilter(element) && _b.PassesFilter(element);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FamilyLoadedIntoDocumentEventArgs : EventArgs
    {
        internal FamilyLoadedIntoDocumentEventArgs() { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new();

        public event EventHandler<FamilyLoadedIntoDocumentEventArgs> FamilyLoadedIntoDocument;

        /// <summary>The file named by SharedParametersFilename, or null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? DefinitionFile.Open(SharedParametersFilename) : null;

        internal void RaiseFamilyLoaded() => FamilyLoadedIntoDocument?.Invoke(this, new FamilyLoadedIntoDocumentEventArgs());
    }

    public class ControlledApplication
    {
        private readonly Application _app;

        /// <summary>Host side.</summary>
        public ControlledApplication(Application application) { _app = application; }

        public event EventHandler<FamilyLoadedIntoDocumentEventArgs> FamilyLoadedIntoDocument
        {
            add => _app.FamilyLoadedIntoDocument += value;
            remove => _app.FamilyLoadedIntoDocument -= value;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
    }
}
