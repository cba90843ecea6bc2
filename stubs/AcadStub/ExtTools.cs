// Part of the AutoCAD stand-in, not AutoCAD: the table entity (ACAD_TABLE) with its cells, rows,
// columns and merged ranges, and the host command that moves a polyline vertex (a grip edit).
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public partial class RXObject
    {
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Vertex2dType { SimpleVertex = 0, CurveFitVertex = 1, SplineFitVertex = 8, SplineControlVertex = 9 }

    public partial class Vertex2d
    {
        public Vertex2dType VertexType { get; set; }
    }

    public abstract partial class DBObject
    {
        /// <summary>True while an undo replays this object's change; the stand-in has no undo replay.</summary>
        public bool IsUndoing => false;
    }

    public static partial class SymbolUtilityServices
    {
        /// <summary>Throws eInvalidInput for a name AutoCAD refuses as a table-record name.</summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name != name.Trim()
                || name.IndexOfAny("<>/\\\":;?*,=`".ToCharArray()) >= 0 || (!allowVerticalBar && name.Contains('|')))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
        }
    }

    public partial class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        /// <summary>The layout of that name in the working drawing's layout dictionary, or Null.</summary>
        public ObjectId GetLayoutId(string name)
        {
            var db = HostApplicationServices.WorkingDatabase;
            if (db == null || name == null) return ObjectId.Null;
            var d = (DBDictionary)db.LayoutDictionaryId.Obj;
            foreach (var e in d) if (string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase)) return e.Value;
            return ObjectId.Null;
        }
    }

    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public partial class Cell
    {
        internal Cell() { }
        public string TextString { get; set; } = "";
        public double? TextHeight { get; set; }
        public ObjectId? TextStyleId { get; set; }
        public CellAlignment? Alignment { get; set; }
        internal Cell Copy() => (Cell)MemberwiseClone();
    }

    public partial class Column
    {
        private readonly Table _t; private readonly int _i;
        internal Column(Table t, int i) { _t = t; _i = i; }
        public double Width { get => _t.Data.ColW[_i]; set => _t.Data.ColW[_i] = value; }
    }

    public partial class Row
    {
        private readonly Table _t; private readonly int _i;
        internal Row(Table t, int i) { _t = t; _i = i; }
        public double Height { get => _t.Data.RowH[_i]; set => _t.Data.RowH[_i] = value; }
        public string Style { get; set; } = "";
    }

    public partial class CellRange
    {
        private CellRange(int r0, int c0, int r1, int c1) { TopRow = r0; LeftColumn = c0; BottomRow = r1; RightColumn = c1; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            if (topRow < 0 || leftColumn < 0 || bottomRow >= table.Rows.Count || rightColumn >= table.Columns.Count || bottomRow < topRow || rightColumn < leftColumn)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            return new CellRange(topRow, leftColumn, bottomRow, rightColumn);
        }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        internal bool Contains(int r, int c) => r >= TopRow && r <= BottomRow && c >= LeftColumn && c <= RightColumn;
    }

    public partial class Table : Entity
    {
        /// <summary>Cells, sizes and merges, copied as a whole for undo snapshots.</summary>
        internal sealed class TableData : ICopyable
        {
            public Cell[,] Cells = new Cell[0, 0];
            public List<double> RowH = new(), ColW = new();
            public List<CellRange> Merged = new();
            public object Copy()
            {
                var c = new TableData { RowH = new(RowH), ColW = new(ColW), Merged = new(Merged), Cells = new Cell[Cells.GetLength(0), Cells.GetLength(1)] };
                for (int r = 0; r < Cells.GetLength(0); r++) for (int k = 0; k < Cells.GetLength(1); k++) c.Cells[r, k] = Cells[r, k].Copy();
                return c;
            }
        }
        internal TableData Data = new();

        // Cell margin of the standard table style, above and below the text.
        private const double CellMargin = 0.06;

        public Table() { }
        public Point3d Position { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public ObjectId TableStyle { get; set; }
        public CellIndexer Cells => new CellIndexer(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public RowsCollection Rows => new RowsCollection(this);
        public double Width => Data.ColW.Sum();
        public double Height => Data.RowH.Sum();

        public void SetSize(int rows, int columns)
        {
            var old = Data.Cells; var cells = new Cell[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    cells[r, c] = r < old.GetLength(0) && c < old.GetLength(1) ? old[r, c] : new Cell();
            Data.Cells = cells;
            double rh = Data.RowH.Count > 0 ? Data.RowH[^1] : 1, cw = Data.ColW.Count > 0 ? Data.ColW[^1] : 1;
            while (Data.RowH.Count < rows) Data.RowH.Add(rh);
            while (Data.ColW.Count < columns) Data.ColW.Add(cw);
            Data.RowH.RemoveRange(rows, Data.RowH.Count - rows); Data.ColW.RemoveRange(columns, Data.ColW.Count - columns);
            Data.Merged.RemoveAll(m => m.BottomRow >= rows || m.RightColumn >= columns);
        }
        public void SetRowHeight(double height) { for (int i = 0; i < Data.RowH.Count; i++) Data.RowH[i] = height; }
        public void SetColumnWidth(double width) { for (int i = 0; i < Data.ColW.Count; i++) Data.ColW[i] = width; }
        public void MergeCells(CellRange range)
        {
            Data.Merged.RemoveAll(m => !(m.BottomRow < range.TopRow || m.TopRow > range.BottomRow || m.RightColumn < range.LeftColumn || m.LeftColumn > range.RightColumn));
            Data.Merged.Add(range);
        }
        public void UnmergeCells(CellRange range) =>
            Data.Merged.RemoveAll(m => m.TopRow >= range.TopRow && m.BottomRow <= range.BottomRow && m.LeftColumn >= range.LeftColumn && m.RightColumn <= range.RightColumn);
        /// <summary>The merged range holding a cell, or null.</summary>
        internal CellRange MergeOf(int r, int c) => Data.Merged.FirstOrDefault(m => m.Contains(r, c));

        /// <summary>Grows every row to fit its texts: lines times the text height, plus the cell margins.</summary>
        public void GenerateLayout()
        {
            // AutoCAD's own GenerateLayout also wraps cell text to the column width, but this stub
            // does not. Here only explicit line breaks add lines, and column widths stay as they
            // were set.
            for (int r = 0; r < Data.RowH.Count; r++)
                for (int c = 0; c < Data.ColW.Count; c++)
                {
                    var m = MergeOf(r, c);
                    if (m != null && (m.TopRow != r || m.LeftColumn != c || m.BottomRow != r)) continue;
                    var cell = Data.Cells[r, c];
                    if (string.IsNullOrEmpty(cell.TextString)) continue;
                    double h = cell.TextHeight ?? 0.18;
                    int lines = MText.PlainText(cell.TextString).Split('\n').Length;
                    double need = h * lines + h * 2.0 / 3.0 * (lines - 1) + 2 * CellMargin;
                    if (Data.RowH[r] < need) Data.RowH[r] = need;
                }
        }

        internal override List<Point3d> KeyPoints()
        {
            double w = Width, h = Height; var x = Direction.GetNormal(); var y = Vector3d.ZAxis.CrossProduct(x);
            return new() { Position, Position + x * w, Position + x * w - y * h, Position - y * h };
        }
        public override void TransformBy(Matrix3d m)
        {
            Direction = Direction.TransformBy(m); double s = m.Scale; Position = Position.TransformBy(m);
            for (int i = 0; i < Data.RowH.Count; i++) Data.RowH[i] *= s;
            for (int i = 0; i < Data.ColW.Count; i++) Data.ColW[i] *= s;
        }
        internal override string DxfName => "ACAD_TABLE";

        /// <summary>What LIST prints: the size, then each row's texts (a merged range shows once).</summary>
        internal string Describe()
        {
            var inv = CultureInfo.InvariantCulture; var sb = new StringBuilder();
            sb.Append($" таблица {Data.RowH.Count}x{Data.ColW.Count} вставка=({Position.X.ToString("0.####", inv)},{Position.Y.ToString("0.####", inv)}) высота={Height.ToString("0.####", inv)}");
            for (int r = 0; r < Data.RowH.Count; r++)
            {
                var cells = new List<string>();
                for (int c = 0; c < Data.ColW.Count; c++)
                {
                    var m = MergeOf(r, c);
                    if (m != null && (m.TopRow != r || m.LeftColumn != c)) continue;
                    cells.Add(Data.Cells[r, c].TextString);
                }
                sb.Append(" [" + string.Join("|", cells) + "]");
            }
            return sb.ToString();
        }

        public partial class CellIndexer
        {
            private readonly Table _t;
            internal CellIndexer(Table t) { _t = t; }
            public Cell this[int row, int column]
            {
                get
                {
                    if (row < 0 || column < 0 || row >= _t.Data.Cells.GetLength(0) || column >= _t.Data.Cells.GetLength(1))
                        throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
                    return _t.Data.Cells[row, column];
                }
            }
        }
        public partial class ColumnsCollection
        {
            private readonly Table _t;
            internal ColumnsCollection(Table t) { _t = t; }
            public int Count => _t.Data.ColW.Count;
            public Column this[int i] => i >= 0 && i < Count ? new Column(_t, i) : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        }
        public partial class RowsCollection
        {
            private readonly Table _t;
            internal RowsCollection(Table t) { _t = t; }
            public int Count => _t.Data.RowH.Count;
            public Row this[int i] => i >= 0 && i < Count ? new Row(_t, i) : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        }
    }
}

namespace Autodesk.AutoCAD.Hosting
{
    public static partial class Host
    {
        /// <summary>A grip edit: moves the polyline vertex nearest the picked point to a new place,
        /// in a command of AutoCAD's grip-stretch name, so the drawing's events see it as AutoCAD sends them.</summary>
        [HostCommand("GRIP_STRETCH")]
        private static void GripStretchCmd()
        {
            var o = new PromptEntityOptions("Выберите полилинию: ");
            o.SetRejectMessage("Нужна полилиния."); o.AddAllowedClass(typeof(Polyline), true);
            var er = Ed.GetEntity(o); if (er.Status != PromptStatus.OK) return;
            var g = Ed.GetPoint("Ручка (точка у вершины): "); if (g.Status != PromptStatus.OK) return;
            var to = Ed.GetPoint("Новое положение: "); if (to.Status != PromptStatus.OK) return;
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var pl = (Polyline)tr.GetObject(er.ObjectId, OpenMode.ForWrite);
            int best = 0;
            for (int i = 1; i < pl.NumberOfVertices; i++)
                if (pl.GetPoint2dAt(i).GetDistanceTo(new Point2d(g.Value.X, g.Value.Y)) < pl.GetPoint2dAt(best).GetDistanceTo(new Point2d(g.Value.X, g.Value.Y))) best = i;
            pl.SetPointAt(best, new Point2d(to.Value.X, to.Value.Y));
            tr.Commit();
            Out.Write($"\n  -> вершина {best + 1} полилинии {pl.Handle} в {P(to.Value)}");
        }
    }
}
