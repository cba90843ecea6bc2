// Part of the AutoCAD stand-in, not AutoCAD: the model-space lookup and the table column width that
// the survey-code files call.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace];
    }

    public partial class Table
    {
        public void SetColumnWidth(int column, double width) => Data.ColW[column] = width;
    }
}
