// Part of the AutoCAD stand-in (not AutoCAD): members the GeoVol files call.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Draw order of a block table record: the order of its entity list.</summary>
    public partial class DrawOrderTable : DBObject
    {
        private BlockTableRecord Owner => (BlockTableRecord)OwnerIdValue.Obj;

        /// <summary>Puts the entities first in the owner's list, in their draw order.</summary>
        public void MoveToBottom(ObjectIdCollection ids)
        {
            AssertWrite();
            var btr = Owner;
            Db.TransactionManager.TopTransaction?.Snap(btr);
            var set = new HashSet<ObjectId>(ids.Cast<ObjectId>());
            var moved = btr.EntityIds.Where(set.Contains).ToList();
            btr.EntityIds = moved.Concat(btr.EntityIds.Where(i => !set.Contains(i))).ToList();
        }
    }

    public partial class BlockTableRecord
    {
        private ObjectId _drawOrderTableId;

        /// <summary>The record's draw order table, made on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrderTableId.IsNull || _drawOrderTableId.Obj?.Db == null)
                    _drawOrderTableId = Db.AddObject(new DrawOrderTable(), ObjectId);
                return _drawOrderTableId;
            }
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8,
        Snappable = 16, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, NoTitleBar = 32768,
    }

    [Flags]
    public enum DockSides { None = 0, Left = 4096, Right = 8192, Top = 16384, Bottom = 32768 }

    /// <summary>AutoCAD's dockable palette window: here it only keeps its settings; nothing is shown.</summary>
    public partial class PaletteSet : IDisposable
    {
        public PaletteSet(string name, Guid toolId) { _name = name; _id = toolId; }
        private readonly string _name;
        private readonly Guid _id;
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public System.Drawing.Point Location { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }
        private readonly List<(string Name, object Content)> _palettes = new();
        public void AddVisual(string name, System.Windows.Media.Visual control) => _palettes.Add((name, control));
        public void Dispose() { Visible = false; _palettes.Clear(); }
    }

    public partial class Window
    {
        public void Focus() { }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBObject
    {
        /// <summary>True while UNDO restores the object; the stand-in's UNDO only marks groups, so never.</summary>
        public bool IsUndoing => false;
    }

    public partial class Hatch
    {
        internal List<List<Point2d>> PointLoops = new();

        /// <summary>A loop given by its vertices (bulges are kept as straight segments).</summary>
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
        {
            AssertWrite();
            PointLoops.Add(vertices.Cast<Point2d>().ToList());
        }
    }

    public enum KnotParameterizationEnum { Chord = 0, SqrtChord = 1, Uniform = 2, Custom = 15 }

    public partial class Spline
    {
        /// <summary>A spline through the fit points; a periodic one is closed back to its first point.</summary>
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
            : this(fitPoints, degree, fitTolerance)
        {
            if (periodic && Fit.Count > 0) Fit.Add(Fit[0]);
        }
    }

    public enum CellAlignment
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
    }

    public partial class CellRange
    {
        internal int TopRow, LeftColumn, BottomRow, RightColumn;
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
            => new CellRange { TopRow = topRow, LeftColumn = leftColumn, BottomRow = bottomRow, RightColumn = rightColumn };
    }

    public partial class Cell
    {
        public string TextString { get; set; } = "";
        public double? TextHeight { get; set; }
        public ObjectId TextStyleId { get; set; }
        public CellAlignment? Alignment { get; set; }
    }

    public partial class Row
    {
        public string Style { get; set; } = "";
        public double Height { get; set; } = 1;
    }

    public partial class Column
    {
        public double Width { get; set; } = 1;
    }

    /// <summary>Cells of a table by [row, column].</summary>
    public partial class CellCollection
    {
        private readonly Table _t;
        internal CellCollection(Table t) { _t = t; }
        public Cell this[int row, int column] => _t.CellAt(row, column);
    }

    /// <summary>A table entity: rows, columns and cell texts at a position, rotated with the entity.</summary>
    public partial class Table : BlockReference
    {
        internal List<List<Cell>> Grid = new();
        internal List<Row> RowList = new();
        internal List<Column> ColumnList = new();
        internal Vector3d Dir = Vector3d.XAxis;

        public Table() : base(Point3d.Origin, ObjectId.Null) { }
        public ObjectId TableStyle { get; set; }
        internal int NumRows => RowList.Count;
        internal int NumColumns => ColumnList.Count;
        public IReadOnlyList<Row> Rows => RowList;
        public IReadOnlyList<Column> Columns => ColumnList;
        public CellCollection Cells => new CellCollection(this);

        internal Cell CellAt(int r, int c)
        {
            if (r < 0 || r >= RowList.Count || c < 0 || c >= ColumnList.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            return Grid[r][c];
        }

        public void SetSize(int rows, int columns)
        {
            RowList = Enumerable.Range(0, rows).Select(_ => new Row()).ToList();
            ColumnList = Enumerable.Range(0, columns).Select(_ => new Column()).ToList();
            Grid = Enumerable.Range(0, rows).Select(_ => Enumerable.Range(0, columns).Select(_ => new Cell()).ToList()).ToList();
        }

        public void UnmergeCells(CellRange range) { }
        public void SetRowHeight(double height) { foreach (var r in RowList) r.Height = height; }
        public void SetColumnWidth(double width) { foreach (var c in ColumnList) c.Width = width; }
        public void GenerateLayout() { }
        internal double Height => RowList.Sum(r => r.Height);
        internal double Width => ColumnList.Sum(c => c.Width);

        internal override List<Point3d> KeyPoints()
        {
            var down = Vector3d.ZAxis.CrossProduct(Dir).Negate();
            return new List<Point3d> { Position, Position + Dir * Width, Position + Dir * Width + down * Height, Position + down * Height };
        }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); Dir = Dir.TransformBy(m).GetNormal(); }
        internal override string DxfName => "ACAD_TABLE";
        internal string Describe() => $" {NumRows}x{NumColumns} в {Position}: " +
            string.Join(" | ", Grid.Select(r => string.Join(";", r.Select(c => c.TextString))));
    }
}

// Namespaces the GeoVol files import without taking members from them yet.
namespace Autodesk.AutoCAD.Internal { public static partial class Utils { } }
namespace Autodesk.AutoCAD.DatabaseServices.Filters { public partial class SpatialFilter { } }
namespace Autodesk.Windows { public static partial class ComponentManager { } }
