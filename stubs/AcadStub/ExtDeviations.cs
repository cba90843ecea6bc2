// Part of the AutoCAD stand-in (not AutoCAD): members the deviation, pile, facade and dimension
// commands call.
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Dimension
    {
        private double? _dimlfac;
        private char? _dimdsep;

        private DimStyleTableRecord Style => DimensionStyle.Obj as DimStyleTableRecord;

        /// <summary>Linear scale factor: the override, else the dimension style's DIMLFAC.</summary>
        public double Dimlfac
        {
            get => _dimlfac ?? (Style != null ? System.Convert.ToDouble(Style.Vars["DIMLFAC"], CultureInfo.InvariantCulture) : 1.0);
            set => _dimlfac = value;
        }

        /// <summary>Decimal separator: the override, else the dimension style's DIMDSEP.</summary>
        public char Dimdsep
        {
            get => _dimdsep ?? Style?.Dimdsep ?? '.';
            set => _dimdsep = value;
        }
    }
}

namespace Autodesk.AutoCAD.Hosting
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;

    public static partial class Host
    {
        /// <summary>
        /// A surveyed point as the point import leaves it: a POINT on the current layer with its
        /// number and code in the ZENROZO_PT XData. Prompts: point, number, code.
        /// </summary>
        [HostCommand("ТОЧКАКОД")]
        private static void CodedPointCmd()
        {
            var ed = Doc.Editor;
            var p = ed.GetPoint("Укажите точку: ");
            if (p.Status != PromptStatus.OK) return;
            var num = ed.GetString(new PromptStringOptions("Номер точки: "));
            if (num.Status != PromptStatus.OK) return;
            var code = ed.GetString(new PromptStringOptions("Код точки: "));
            if (code.Status != PromptStatus.OK) return;
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var reg = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!reg.Has("ZENROZO_PT"))
                {
                    reg.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = "ZENROZO_PT" };
                    reg.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                tr.Commit();
            }
            var pt = new DBPoint(p.Value);
            Append(pt);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var w = (DBPoint)tr.GetObject(pt.ObjectId, OpenMode.ForWrite);
                w.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, "ZENROZO_PT"),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, num.StringResult),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, code.StringResult));
                tr.Commit();
            }
        }

        /// <summary>
        /// A block reference on the current layer whose definition holds one circle at its origin
        /// (a design column or pile); the definition is made on first use. Prompts: block name,
        /// insertion point, radius.
        /// </summary>
        [HostCommand("БЛОККРУГ")]
        private static void CircleBlockCmd()
        {
            var ed = Doc.Editor;
            var name = ed.GetString(new PromptStringOptions("Имя блока: "));
            if (name.Status != PromptStatus.OK || name.StringResult.Length == 0) return;
            var p = ed.GetPoint("Точка вставки: ");
            if (p.Status != PromptStatus.OK) return;
            var r = ed.GetDouble(new PromptDoubleOptions("Радиус: ") { AllowZero = false, AllowNegative = false });
            if (r.Status != PromptStatus.OK) return;
            var db = Doc.Database;
            ObjectId defId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(name.StringResult)) defId = bt[name.StringResult];
                else
                {
                    bt.UpgradeOpen();
                    var def = new BlockTableRecord { Name = name.StringResult };
                    defId = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    var c = new Circle(Geometry.Point3d.Origin, Geometry.Vector3d.ZAxis, r.Value);
                    def.AppendEntity(c);
                    tr.AddNewlyCreatedDBObject(c, true);
                }
                tr.Commit();
            }
            Append(new BlockReference(p.Value, defId));
        }
    }
}
