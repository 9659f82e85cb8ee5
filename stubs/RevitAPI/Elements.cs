// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Elements, categories and
// parameters, with Revit's own names and call forms, holding only what Scan2View, its example and
// its tests call. Members marked "host side" play the part of Revit's UI or a loaded family.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new(-1);

        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>
    /// There are only five values here, numbered from zero. Revit's built-in categories are
    /// negative numbers.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID,
        OST_Sheets,
        OST_ProjectInformation,
        OST_TitleBlocks,
        OST_RasterImages,
    }

    public enum BuiltInParameter { FAMILY_ELEM_SUBCATEGORY }

    public enum StorageType { Integer, Double, String, ElementId }

    public class Category
    {
        internal Category(ElementId id, string name, BuiltInCategory builtIn)
        {
            Id = id;
            Name = name;
            BuiltInCategory = builtIn;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.CategoryOf(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId) =>
            document.Categories.FirstOrDefault(c => c.Id == categoryId);

        // "OST_TitleBlocks" -> "Title Blocks"
        internal static string NameOf(BuiltInCategory c) => Regex.Replace(c.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " ");
    }

    public class Element
    {
        private readonly Dictionary<string, Parameter> _own = new();
        private readonly Dictionary<Guid, Parameter> _shared = new();
        private readonly Dictionary<Guid, Entity> _entities = new();
        private string _name = "";
        private bool _pinned;

        protected Element(Document document, BuiltInCategory category = BuiltInCategory.INVALID)
        {
            Document = document;
            if (category != BuiltInCategory.INVALID) Category = document.CategoryOf(category);
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// This is a fresh GUID string. Revit's UniqueId also carries the element id after the GUID
        /// part.
        /// </summary>
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public Category Category { get; internal set; }
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public virtual Location Location => null;
        public bool IsValidObject => Document.GetElement(Id) == this;

        public virtual string Name
        {
            get => _name;
            set { var old = _name; Document.Modify(this, () => _name = old); _name = value; }
        }

        public bool Pinned
        {
            get => _pinned;
            set { var old = _pinned; Document.Modify(this, () => _pinned = old); _pinned = value; }
        }

        internal void SetName(string name) => _name = name;

        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
        public virtual GeometryElement get_Geometry(Options options) => null;
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        public static ChangeType GetChangeTypeAny() => new(false);
        public static ChangeType GetChangeTypeElementAddition() => new(true);

        /// <summary>Host side: a parameter the element's family defines, with its value.</summary>
        public Parameter AddParameter(string name, object value)
        {
            var type = value switch
            {
                double => StorageType.Double,
                int => StorageType.Integer,
                ElementId => StorageType.ElementId,
                _ => StorageType.String,
            };
            return _own[name] = new Parameter(this, type, value);
        }

        internal void AddBuiltIn(BuiltInParameter id, object value) => AddParameter(id.ToString(), value).IsReadOnly = true;

        public Parameter LookupParameter(string name) =>
            _own.TryGetValue(name, out var p) ? p : Shared(d => d.Name == name);

        public Parameter get_Parameter(Guid guid) => Shared(d => d.GUID == guid);

        public Parameter get_Parameter(BuiltInParameter parameterId) => _own.GetValueOrDefault(parameterId.ToString());

        // A shared parameter shows on the element once it is bound to the element's category.
        private Parameter Shared(Func<ExternalDefinition, bool> match)
        {
            var def = Document.ParameterBindings.BoundTo(Category, match);
            if (def == null) return null;
            if (!_shared.TryGetValue(def.GUID, out var p))
                _shared[def.GUID] = p = new Parameter(this, StorageType.String, null);
            return p;
        }

        public Entity GetEntity(Schema schema) =>
            _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity) => PutEntity(entity.Schema.GUID, entity.Copy());

        public bool DeleteEntity(Schema schema) => _entities.ContainsKey(schema.GUID) && PutEntity(schema.GUID, null);

        private bool PutEntity(Guid guid, Entity entity)
        {
            var old = _entities.GetValueOrDefault(guid);
            Document.Modify(this, () => Store(guid, old));
            Store(guid, entity);
            return true;
        }

        private void Store(Guid guid, Entity entity)
        {
            if (entity == null) _entities.Remove(guid);
            else _entities[guid] = entity;
        }
    }

    public class ElementType : Element
    {
        protected ElementType(Document document, BuiltInCategory category = BuiltInCategory.INVALID) : base(document, category) { }

        public virtual string FamilyName => "";
    }

    public abstract class Definition
    {
        public abstract string Name { get; }
    }

    public class Parameter
    {
        private readonly Element _owner;
        private object _value;

        internal Parameter(Element owner, StorageType storageType, object value)
        {
            _owner = owner;
            StorageType = storageType;
            _value = value;
        }

        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }

        public string AsString() => _value as string;
        public double AsDouble() => _value is double d ? d : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType type, object value)
        {
            if (type != StorageType || IsReadOnly) return false;
            var old = _value;
            _owner.Document.Modify(_owner, () => _value = old);
            _value = value;
            return true;
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document, BuiltInCategory.OST_ProjectInformation) { }
    }

    /// <summary>
    /// Empty in this stub. Revit's ElementSet is a collection that can be inserted into, counted
    /// and enumerated.
    /// </summary>
    public class ElementSet { }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        private readonly Element _owner;
        private XYZ _point;
        private double _rotation;

        internal LocationPoint(Element owner, XYZ point)
        {
            _owner = owner;
            _point = point;
        }

        public XYZ Point
        {
            get => _point;
            set { var old = _point; _owner.Document.Modify(_owner, () => _point = old); _point = value; }
        }

        /// <summary>Radians about Z. The setter is host side: Revit rotates through ElementTransformUtils.</summary>
        public double Rotation
        {
            get => _rotation;
            set { var old = _rotation; _owner.Document.Modify(_owner, () => _rotation = old); _rotation = value; }
        }
    }

    public class View : Element
    {
        protected View(Document document, BuiltInCategory category) : base(document, category) { }

        /// <summary>
        /// Always false here, whereas Revit reports true for a view template.
        /// </summary>
        public bool IsTemplate => false;

        /// <summary>The extents of the title blocks the view owns, else an A3 landscape sheet.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                var boxes = Document.Elements
                    .Where(e => e.OwnerViewId == Id && e.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks)
                    .Select(e => e.get_BoundingBox(this)).Where(b => b != null).ToList();
                if (boxes.Count == 0) return new BoundingBoxUV(0, 0, 420 / 304.8, 297 / 304.8);
                return new BoundingBoxUV(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y),
                    boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y));
            }
        }
    }

    public class ViewSheet : View
    {
        private string _number;

        private ViewSheet(Document document) : base(document, BuiltInCategory.OST_Sheets) { }

        /// <summary>
        /// Always false here, whereas Revit reports true for a placeholder sheet.
        /// </summary>
        public bool IsPlaceholder => false;

        public string SheetNumber
        {
            get => _number;
            set { var old = _number; Document.Modify(this, () => _number = old); _number = value; }
        }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = new ViewSheet(document);
            document.Add(sheet);
            sheet._number = "A" + (100 + document.Elements.OfType<ViewSheet>().Count());
            sheet.SetName("Unnamed");
            if (titleBlockTypeId != ElementId.InvalidElementId)
                document.Add(new FamilyInstance((FamilySymbol)document.GetElement(titleBlockTypeId), sheet, XYZ.Zero));
            return sheet;
        }
    }

    public class Family : Element
    {
        /// <summary>Host side: a family of the category loaded into the document, with its own family document.</summary>
        public Family(Document document, string name, BuiltInCategory category) : base(document)
        {
            SetName(name);
            FamilyCategory = document.CategoryOf(category);
            FamilyDocument = new Document(document.Application, name + ".rfa", this);
            document.Add(this);
            document.Application.RaiseFamilyLoaded();
        }

        public Category FamilyCategory { get; }
        public bool IsEditable => true;
        internal Document FamilyDocument { get; }

        // Points of everything the family draws, in family coordinates.
        internal IEnumerable<XYZ> DrawnPoints() =>
            FamilyDocument.Elements.OfType<CurveElement>().SelectMany(c => c.GeometryCurve.Tessellate())
                .Concat(FamilyDocument.Elements.OfType<FilledRegion>()
                    .SelectMany(r => r.GetBoundaries().SelectMany(l => l).SelectMany(c => c.Tessellate())));
    }

    public class FamilySymbol : ElementType
    {
        /// <summary>Host side: a type of a loaded family.</summary>
        public FamilySymbol(Family family, string name) : base(family.Document)
        {
            Family = family;
            Category = family.FamilyCategory;
            SetName(name);
            family.Document.Add(this);
        }

        public Family Family { get; }
        public override string FamilyName => Family.Name;
    }

    public class FamilyInstance : Element
    {
        private readonly LocationPoint _location;

        internal FamilyInstance(FamilySymbol symbol, View ownerView, XYZ point) : base(symbol.Document)
        {
            Symbol = symbol;
            Category = symbol.Category;
            OwnerViewId = ownerView.Id;
            _location = new LocationPoint(this, point);
        }

        public FamilySymbol Symbol { get; }
        public override Location Location => _location;
        public override ElementId GetTypeId() => Symbol.Id;

        public Transform GetTransform()
        {
            // Only the rotation about Z and the location point are used here. Revit's GetTransform
            // also reflects a mirrored or flipped instance.
            var t = Transform.CreateRotation(XYZ.BasisZ, _location.Rotation);
            t.Origin = _location.Point;
            return t;
        }

        /// <summary>The lines the family draws, placed by the instance; null when it draws none.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var t = GetTransform();
            var lines = Symbol.Family.FamilyDocument.Elements.OfType<CurveElement>()
                .Select(c => (GeometryObject)new Line(t.OfPoint(c.GeometryCurve.GetEndPoint(0)), t.OfPoint(c.GeometryCurve.GetEndPoint(1)))
                {
                    GraphicsStyleId = Document.StyleFor(((GraphicsStyle)c.LineStyle).GraphicsStyleCategory.Name).Id
                }).ToList();
            return lines.Count == 0 ? null : new GeometryElement(lines);
        }

        /// <summary>
        /// The view argument is ignored and Z is always 0 here. Revit can return a box specific to
        /// the view it is given.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var t = GetTransform();
            var points = Symbol.Family.DrawnPoints().Select(t.OfPoint).ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), 0),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), 0),
            };
        }
    }

    public enum GraphicsStyleType { Projection }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle(Document document, Category category) : base(document)
        {
            GraphicsStyleCategory = category;
            SetName(category.Name);
        }

        public Category GraphicsStyleCategory { get; }
        /// <summary>
        /// Always Projection here, whereas Revit also has Cut graphics styles.
        /// </summary>
        public GraphicsStyleType GraphicsStyleType => GraphicsStyleType.Projection;
    }

    public class CurveElement : Element
    {
        /// <summary>Host side: a line the family draws on a subcategory (line style), in its family document.</summary>
        public CurveElement(Family family, Curve curve, string subcategory) : base(family.FamilyDocument)
        {
            GeometryCurve = curve;
            LineStyle = Document.StyleFor(subcategory);
            family.Document.StyleFor(subcategory);   // loaded into the project with the family
            Document.Add(this, host: true);
        }

        public Curve GeometryCurve { get; }
        public Element LineStyle { get; }
    }

    public class FilledRegion : Element
    {
        private readonly IList<CurveLoop> _loops;

        /// <summary>Host side: a filled region the family draws on a subcategory, in its family document.</summary>
        public FilledRegion(Family family, IList<CurveLoop> boundaries, string subcategory) : base(family.FamilyDocument)
        {
            _loops = boundaries;
            AddBuiltIn(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY, Document.StyleFor(subcategory).GraphicsStyleCategory.Id);
            Document.Add(this, host: true);
        }

        public IList<CurveLoop> GetBoundaries() => _loops;
    }

    public class SharedParameterElement : Element
    {
        internal SharedParameterElement(Document document, ExternalDefinition definition) : base(document)
        {
            GuidValue = definition.GUID;
            SetName(definition.Name);
        }

        public Guid GuidValue { get; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }
}
