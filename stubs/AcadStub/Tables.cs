// Stand-in for AutoCAD's symbol tables, dictionaries, Xrecords and result buffers (not AutoCAD).
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        /// <summary>
        /// Symbol tables and dictionaries keep case-insensitive name-to-ObjectId maps whose lookups
        /// and enumeration skip erased ids; Add and AppendEntity register the object with the
        /// Database through Db.AddObject before recording its id, SetAt does so only for an object
        /// not yet in a database, and renaming a record updates its table's map. Xrecord copies its
        /// TypedValue list on every read and write.
        /// </summary>
        internal Dictionary<string, ObjectId> Items = new(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => Items.TryGetValue(name ?? "", out var id) && !id.IsErased;
        public bool Has(ObjectId id) => Items.Values.Contains(id) && !id.IsErased;
        public ObjectId this[string name] => Has(name) ? Items[name] : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);
        public ObjectId Add(SymbolTableRecord record)
        {
            AssertWrite();
            if (string.IsNullOrEmpty(record.Name)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            if (Has(record.Name)) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateRecordName);
            var id = Db.AddObject(record, ObjectId);
            Items[record.Name] = id;
            return id;
        }
        internal void Rename(string oldName, string newName, ObjectId id)
        {
            if (oldName != null && Items.TryGetValue(oldName, out var cur) && cur == id) Items.Remove(oldName);
            Items[newName] = id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Items.Values.Where(i => !i.IsErased).OrderBy(i => i.Handle.Value).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns this same table, so erased records stay hidden when enumerated, unlike AutoCAD,
        /// where IncludingErased also lists erased records.
        /// </summary>
        public SymbolTable IncludingErased => this;
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (Db != null && OwnerIdValue.Obj is SymbolTable t) t.Rename(_name, value, ObjectId);
                _name = value;
            }
        }
    }

    public sealed partial class BlockTable : SymbolTable { }
    public sealed partial class LayerTable : SymbolTable { }
    public sealed partial class TextStyleTable : SymbolTable { }
    public sealed partial class LinetypeTable : SymbolTable { }
    public sealed partial class DimStyleTable : SymbolTable { }
    public sealed partial class RegAppTable : SymbolTable { }
    public sealed partial class UcsTable : SymbolTable { }

    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<ObjectId> EntityIds = new();

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            var id = Db.AddObject(entity, ObjectId);
            EntityIds.Add(id);
            entity.ApplyDefaults(Db);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => EntityIds.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns this, so erased entities are still skipped, unlike AutoCAD's IncludingErased
        /// view.
        /// </summary>
        public BlockTableRecord IncludingErased => this;
        public Point3d Origin { get; set; }
        public string Comments { get; set; } = "";
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// Always false in this stub, while AutoCAD reports true for a dynamic block definition.
        /// </summary>
        public bool IsDynamicBlock => false;
        public UnitsValue Units { get; set; } = UnitsValue.Undefined;
        public BlockScaling BlockScaling { get; set; } = BlockScaling.Any;
        public ObjectId LayoutId { get; set; }
        /// <summary>
        /// Both arguments are ignored: only references pointing straight at this record are listed,
        /// whereas AutoCAD with directOnly false also counts references nested inside other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var c = new ObjectIdCollection();
            foreach (var o in Db.AllObjects)
                if (o is BlockReference br && !br.ErasedFlag && br.BlockTableRecordValue == ObjectId) c.Add(o.ObjectId);
            return c;
        }
    }

    public enum BlockScaling { Any = 0, Uniform = 1 }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Transparency Transparency { get; set; }
        public string Description { get; set; } = "";
        public ObjectId PlotStyleNameId { get; set; }
        public string PlotStyleName { get; set; } = "";
    }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public FontDescriptor Font { get; set; } = new FontDescriptor("", false, false, 0, 0);
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public bool Annotative { get; set; }
    }

    public partial class LinetypeTableRecord : SymbolTableRecord
    {
        internal List<double> Dashes = new();
        public string AsciiDescription { get; set; } = "";
        public string Comments { get => AsciiDescription; set => AsciiDescription = value; }
    }

    public partial class RegAppTableRecord : SymbolTableRecord { }

    public partial class UcsTableRecord : SymbolTableRecord
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; } = Vector3d.XAxis;
        public Vector3d YAxis { get; set; } = Vector3d.YAxis;
    }

    public partial class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 10;
        public double Width { get; set; } = 10;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }
    public partial class ViewTableRecord : AbstractViewTableRecord { }

    public partial class DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
        public ObjectId m_value => Value;
    }

    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal Dictionary<string, ObjectId> Items = new(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string key) => key != null && Items.TryGetValue(key, out var id) && !id.IsErased;
        public bool Contains(ObjectId id) => Items.Values.Contains(id) && !id.IsErased;
        public ObjectId GetAt(string key) => Contains(key) ? Items[key] : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);
        public ObjectId SetAt(string key, DBObject value)
        {
            AssertWrite();
            if (string.IsNullOrEmpty(key)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            // "*" asks for an anonymous group: AutoCAD names it *A1, *A2, ...
            if (key == "*" && value is Group) { int n = 1; while (Items.ContainsKey("*A" + n)) n++; key = "*A" + n; }
            if (Items.TryGetValue(key, out var old) && !old.IsErased && old.Obj != value)
            {
                old.Obj.ErasedFlag = true;
            }
            var id = value.Db == null ? Db.AddObject(value, ObjectId) : value.ObjectId;
            value.OwnerIdValue = ObjectId;
            Items[key] = id;
            return id;
        }
        public ObjectId Remove(string key)
        {
            AssertWrite();
            if (!Items.TryGetValue(key, out var id)) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);
            Items.Remove(key);
            return id;
        }
        public void Remove(ObjectId id)
        {
            AssertWrite();
            foreach (var k in Items.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) Items.Remove(k);
        }
        public string NameAt(ObjectId id) => Items.FirstOrDefault(kv => kv.Value == id).Key;
        public int Count => Items.Count(kv => !kv.Value.IsErased);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            Items.Where(kv => !kv.Value.IsErased).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                 .Select(kv => new DBDictionaryEntry(kv.Key, kv.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns this, so erased entries are still skipped, unlike AutoCAD's IncludingErased
        /// view.
        /// </summary>
        public DBDictionary IncludingErased => this;
    }

    public partial class Xrecord : DBObject
    {
        private ResultBuffer _data;
        public ResultBuffer Data
        {
            get => _data == null ? null : new ResultBuffer(_data.AsArray());
            set => _data = value == null ? null : new ResultBuffer(value.AsArray());
        }
        public Xrecord() { }
    }

    public partial class Layout : DBObject
    {
        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public bool ModelType { get; set; }
        public bool TabSelected { get; set; }
        public Point2d PlotPaperSize { get; set; } = new Point2d(297, 210);
        public Extents2d Extents => new Extents2d(new Point2d(0, 0), PlotPaperSize);
        public PlotRotation PlotRotation { get; set; }
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where Initialize sets up the layout,
        /// including its default viewport.
        /// </summary>
        public void Initialize() { }
    }

    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    public partial struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double x0, double y0, double x1, double y1) : this(new Point2d(x0, y0), new Point2d(x1, y1)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public partial class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
    }

    public partial class Group : DBObject
    {
        internal List<ObjectId> Members = new();
        public Group() { }
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Name => (OwnerIdValue.Obj as DBDictionary)?.NameAt(ObjectId) ?? "";
        public string Description { get; set; } = "";
        public bool Selectable { get; set; } = true;
        public bool IsAnonymous => Name.StartsWith("*");
        public void Append(ObjectId id) { AssertWrite(); if (!Members.Contains(id)) Members.Add(id); }
        public void Append(ObjectIdCollection ids) { foreach (var i in ids) Append(i); }
        public void Remove(ObjectId id) { AssertWrite(); Members.Remove(id); }
        public void Clear() { AssertWrite(); Members.Clear(); }
        public bool Has(Entity e) => Members.Contains(e.ObjectId);
        public ObjectId[] GetAllEntityIds() => Members.Where(i => !i.IsErased).ToArray();
    }

    public enum DxfCode
    {
        Invalid = -9999, XDictionary = -6, PReactors = -5, Operator = -4, XDataStart = -3, FirstEntityId = -2, HeaderId = -2, End = -1,
        Start = 0, Text = 1, XRefPath = 1, ShapeName = 2, BlockName = 2, AttributeTag = 2, SymbolTableName = 2, MlineStyleName = 2, SymbolTableRecordName = 2,
        AttributePrompt = 3, DimStyleName = 3, LinetypeProse = 3, TextFontFile = 3, Description = 3, DimPostString = 3,
        TextBigFontFile = 4, DimensionAlternativePrefixSuffix = 4, CLShapeName = 4, SymbolTableRecordComments = 4,
        Handle = 5, DimensionBlock = 5, LinetypeName = 6, TextStyleName = 7, LayerName = 8, CLShapeText = 9,
        XCoordinate = 10, YCoordinate = 20, ZCoordinate = 30, Elevation = 38, Thickness = 39,
        Real = 40, TxtSize = 40, TxtStyleXScale = 41, ViewWidth = 41, LinetypeScale = 48, DashLength = 49, Angle = 50,
        Visibility = 60, LayerLinetype = 61, Color = 62, HasSubentities = 66, ViewportVisibility = 67, ViewportActive = 68, ViewportNumber = 69,
        Int16 = 70, Int32 = 90, ControlString = 102, SoftPointerId = 330, HardPointerId = 340, SoftOwnershipId = 350, HardOwnershipId = 360,
        LineWeight = 370, PlotStyleNameType = 380, PlotStyleNameId = 390, XTextString = 300, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001,
        ExtendedDataControlString = 1002, ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoordinate = 1011, ExtendedDataWorldXDisp = 1012, ExtendedDataWorldXDir = 1013,
        ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071,
        Subclass = 100, Comment = 999, Int8 = 280, Bool = 290, ExtendedDataXDisp = 1012
    }

    public partial struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) { TypeCode = (short)typeCode; Value = null; }
        public short TypeCode { get; }
        public object Value { get; }
        public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
        public override bool Equals(object obj) => obj is TypedValue t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public partial class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>, IEnumerable
    {
        private readonly List<TypedValue> _items = new();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) _items.AddRange(values); }
        public void Add(TypedValue v) => _items.Add(v);
        public void Add(object v) => _items.Add((TypedValue)v);
        public TypedValue[] AsArray() => _items.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily; }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}
