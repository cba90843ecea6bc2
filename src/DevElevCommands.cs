using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace zenroZo;

/// <summary>
/// Высота: отклонение отметок точек исполнительной съёмки от одной проектной отметки
/// (горизонтальная плоскость). Подпись со знаком в точку, стиль «ГОСТ (наклонный)», слой и
/// допуски вверх/вниз - из общих настроек исполнительных схем.
/// </summary>
public static class DevElevCommands
{
    public const string HelpDescription =
        "Высота: отклонения отметок точек съёмки от заданной проектной отметки (подписи со знаком, допуски вверх/вниз)";

    public const string HelpCommands = "DEVELEV";

    private const short LayerColorIndex = 7;

    /// <summary>Last design elevation of the session, offered as the default.</summary>
    private static double _lastElev = double.NaN;

    public static void PrintLoadMessage(Editor ed)
    {
        ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
    }

    [CommandMethod("DEVELEV")]
    public static void Run()
    {
        Document doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Database db = doc.Database;
        Editor ed = doc.Editor;

        zenroZoStyles.EnsureAll(db);
        DeviationSettings.EnsureLoaded();

        List<ObjectId> points = SelectPoints(ed, db);
        if (points == null || points.Count == 0)
        {
            ed.WriteMessage("\nТочки не выбраны. Выход.");
            return;
        }

        double design;
        if (DeviationSettings.Auto && !double.IsNaN(DeviationSettings.AutoElev))
            design = DeviationSettings.AutoElev;
        else if (!AskDesign(ed, out design))
        {
            ed.WriteMessage("\nПроектная отметка не задана. Выход.");
            return;
        }
        _lastElev = design;

        string layer = DeviationSettings.ElevLayer;
        double txtH = DeviationSettings.ElevTxtH;
        double up = Math.Abs(DeviationSettings.ElevTolUpMm);
        double down = Math.Abs(DeviationSettings.ElevTolDownMm);
        ed.WriteMessage(
            $"\n[DEVELEV] Проект {design.ToString("0.000", CultureInfo.InvariantCulture)}; настройки: единицы {DeviationSettings.Units}, " +
            $"допуск вверх {up:0.###} мм, вниз {down:0.###} мм, высота текста {txtH:0.###}, слой {layer} (менять - кнопка \"Настройки\").");

        int above = 0, below = 0, inside = 0;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            EnsureLayer(tr, db, layer, LayerColorIndex);
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            ObjectId style = ObjectId.Null;
            var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (tst.Has(zenroZoStyles.TextStyleNameOblique)) style = tst[zenroZoStyles.TextStyleNameOblique];

            ProjectData.PurgeMarks(tr, db);

            foreach (ObjectId pid in points)
            {
                // Per-object picking may return other objects; only points count.
                if (!(tr.GetObject(pid, OpenMode.ForRead) is DBPoint dp)) continue;
                Point3d p = dp.Position;
                double devMm = (p.Z - design) * 1000.0;
                // The exact value is compared, not the rounded label.
                bool high = devMm > up;
                bool low = devMm < -down;
                if (high) above++; else if (low) below++; else inside++;
                bool exceed = high || low;

                var text = new DBText
                {
                    Position = new Point3d(p.X, p.Y, 0.0),
                    Height = txtH,
                    TextString = Label(devMm),
                    ColorIndex = exceed ? (short)1 : (short)256,
                    Layer = layer
                };
                if (style != ObjectId.Null) text.TextStyleId = style;
                space.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);

                ProjectData.AddMark(tr, text.ObjectId, ProjectData.MarkKind.Height,
                    ProjectData.PointName(tr, db, p), new[] { devMm }, up, exceed, p.Z, down);
            }
            tr.Commit();
        }
        ed.WriteMessage($"\n[DEVELEV] Точек: {above + below + inside}; выше допуска: {above}, ниже допуска: {below}, в допуске: {inside}.");
    }

    /// <summary>
    /// Signed label in the set units: whole millimetres ("+12", "-8"), or centimetres to 0.1;
    /// a value that rounds to zero is "±0".
    /// </summary>
    internal static string Label(double devMm)
    {
        bool cm = DeviationSettings.Units == "СМ";
        double v = Math.Round(devMm * DeviationSettings.UnitMult, cm ? 1 : 0, MidpointRounding.AwayFromZero);
        if (Math.Abs(v) < 1e-9) return "±0";
        return (v > 0 ? "+" : "-") + Math.Abs(v).ToString(cm ? "0.0" : "0", CultureInfo.InvariantCulture);
    }

    private static List<ObjectId> SelectPoints(Editor ed, Database db)
    {
        var types = new[] { "POINT" };
        if (DeviationSettings.TryAutoSelect(ed, types, out List<ObjectId> autoIds))
            return autoIds;

        const string msg = "Выберите точки исполнительной съёмки (POINT)";
        var pko = new PromptKeywordOptions("\n" + msg + " [поСлою/наЭкране/поШтучно] <поСлою>: ");
        pko.Keywords.Add("поСлою");
        pko.Keywords.Add("наЭкране");
        pko.Keywords.Add("поШтучно");
        pko.Keywords.Default = "поСлою";
        pko.AllowNone = true;
        PromptResult kw = ed.GetKeywords(pko);
        if (kw.Status == PromptStatus.Cancel) return null;
        string mode = kw.Status == PromptStatus.OK && kw.StringResult != null ? kw.StringResult : "поСлою";

        if (mode == "поСлою")
        {
            List<string> layers = zenroZoDialogs.ChooseLayersDialog(db, null, "Выбор слоёв");
            if (layers == null || layers.Count == 0) return null;
            PromptSelectionResult all = ed.SelectAll(new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "POINT"),
                new TypedValue((int)DxfCode.LayerName, string.Join(",", layers))
            }));
            return all.Status == PromptStatus.OK ? all.Value.GetObjectIds().ToList() : null;
        }
        if (mode == "наЭкране")
        {
            var pso = new PromptSelectionOptions { MessageForAdding = "\n" + msg + ": " };
            PromptSelectionResult sel = ed.GetSelection(pso,
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") }));
            return sel.Status == PromptStatus.OK ? sel.Value.GetObjectIds().ToList() : null;
        }
        var picked = new List<ObjectId>();
        var peo = new PromptEntityOptions("\n" + msg + " (по одному, Enter - завершить): ");
        peo.SetRejectMessage("\nНужна точка (POINT).");
        peo.AddAllowedClass(typeof(DBPoint), true);
        while (true)
        {
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) break;
            picked.Add(per.ObjectId);
        }
        return picked.Count > 0 ? picked : null;
    }

    /// <summary>A number, or the keyword Точка and a picked point whose Z is taken.</summary>
    private static bool AskDesign(Editor ed, out double design)
    {
        design = double.NaN;
        string def = double.IsNaN(_lastElev) ? "" : " <" + _lastElev.ToString("0.000", CultureInfo.InvariantCulture) + ">";
        var pdo = new PromptDoubleOptions("\nПроектная отметка, м [Точка]" + def + ": ")
        {
            AllowNone = !double.IsNaN(_lastElev),
            AllowNegative = true,
            AllowZero = true
        };
        pdo.Keywords.Add("Точка");
        PromptDoubleResult r = ed.GetDouble(pdo);
        if (r.Status == PromptStatus.OK) { design = r.Value; return true; }
        if (r.Status == PromptStatus.None && !double.IsNaN(_lastElev)) { design = _lastElev; return true; }
        if (r.Status != PromptStatus.Keyword) return false;

        PromptPointResult pr = ed.GetPoint(new PromptPointOptions("\nУкажите точку на объекте с проектной отметкой: "));
        if (pr.Status != PromptStatus.OK) return false;
        design = pr.Value.Z;
        ed.WriteMessage("\nПроектная отметка по объекту: " + design.ToString("0.000", CultureInfo.InvariantCulture));
        return true;
    }

    private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return;
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
        };
        lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
    }
}
