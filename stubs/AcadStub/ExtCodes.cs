// Part of the AutoCAD stand-in, not AutoCAD: the table entity and the model-space lookup that the
// survey-code files call.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace];
    }

    public partial class Cell
    {
        public string TextString { get; set; } = "";
    }

    public partial class CellRange
    {
        private readonly Table _table;
        internal CellRange(Table table) { _table = table; }
        public Cell this[int row, int column] => _table.CellAt(row, column);
    }

    /// <summary>A table: rows × columns of text cells; the top-left corner at Position, rows going down.</summary>
    public partial class Table : Entity
    {
        private Cell[,] _cells = new Cell[0, 0];
        private double[] _rowHeights = Array.Empty<double>();
        private double[] _colWidths = Array.Empty<double>();

        public Table() { Cells = new CellRange(this); }
        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }
        public CellRange Cells { get; }
        private int NumRows => _cells.GetLength(0);
        private int NumColumns => _cells.GetLength(1);

        public void SetSize(int rows, int columns)
        {
            var cells = new Cell[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    cells[r, c] = r < NumRows && c < NumColumns ? _cells[r, c] : new Cell();
            _cells = cells;
            Array.Resize(ref _rowHeights, rows);
            Array.Resize(ref _colWidths, columns);
            for (int r = 0; r < rows; r++) if (_rowHeights[r] <= 0) _rowHeights[r] = 1;
            for (int c = 0; c < columns; c++) if (_colWidths[c] <= 0) _colWidths[c] = 1;
        }

        public void SetRowHeight(double height) { for (int r = 0; r < _rowHeights.Length; r++) _rowHeights[r] = height; }
        public void SetColumnWidth(int column, double width) => _colWidths[column] = width;
        public void GenerateLayout() { }

        internal Cell CellAt(int row, int column)
        {
            if (row < 0 || row >= NumRows || column < 0 || column >= NumColumns) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return _cells[row, column];
        }

        internal override List<Point3d> KeyPoints()
        {
            double w = _colWidths.Sum(), h = _rowHeights.Sum();
            return new() { Position, Position + new Vector3d(w, 0, 0), Position + new Vector3d(w, -h, 0), Position + new Vector3d(0, -h, 0) };
        }

        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "ACAD_TABLE";
    }
}
