/*
 * Labels how far the Z of surveyed points lies from one design elevation. Run loads styles and
 * settings, selects points, and takes the elevation from the autorun state or from AskDesign. In
 * one transaction it prepares the layer and purges marks, then gives each DBPoint a signed label
 * at its XY and registers a mark for it. _lastElev carries the elevation from one run to the next,
 * where AskDesign offers it as the default.
 */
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

    /// <summary>
    /// Colour index passed to EnsureLayer for the label layer.
    /// </summary>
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

        // Both calls must come before the settings are read below.
        zenroZoStyles.EnsureAll(db);
        DeviationSettings.EnsureLoaded();

        List<ObjectId> points = DevptsCommands.SelectSet(ed, db, "Выберите точки исполнительной съёмки (POINT)", new[] { "POINT" });
        if (points == null || points.Count == 0)
        {
            ed.WriteMessage("\nТочки не выбраны. Выход.");
            return;
        }

        // Autorun skips the prompt only when AutoElev is set; with Auto on and AutoElev NaN the
        // user is still asked.
        double design;
        if (DeviationSettings.Auto && !double.IsNaN(DeviationSettings.AutoElev))
            design = DeviationSettings.AutoElev;
        else if (!AskDesign(ed, out design))
        {
            ed.WriteMessage("\nПроектная отметка не задана. Выход.");
            return;
        }
        // Stored even when it came from autorun, so the next prompt offers it.
        _lastElev = design;

        string layer = DeviationSettings.ElevLayer;
        double txtH = DeviationSettings.ElevTxtH;
        // Abs makes a tolerance stored as negative act as its magnitude; the lower bound is
        // applied as -down.
        double up = Math.Abs(DeviationSettings.ElevTolUpMm);
        double down = Math.Abs(DeviationSettings.ElevTolDownMm);
        ed.WriteMessage(
            $"\n[DEVELEV] Проект {design.ToString("0.000", CultureInfo.InvariantCulture)}; настройки: единицы {DeviationSettings.Units}, " +
            $"допуск вверх {up:0.###} мм, вниз {down:0.###} мм, высота текста {txtH:0.###}, слой {layer} (менять - кнопка \"Настройки\").");

        int above = 0, below = 0, inside = 0;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            DevptsCommands.EnsureLayer(tr, db, layer, LayerColorIndex);
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            ObjectId style = DevptsCommands.GetTextStyleId(tr, db, zenroZoStyles.TextStyleNameOblique);

            ProjectData.PurgeMarks(tr, db);

            foreach (ObjectId pid in points)
            {
                // Per-object picking may return other objects; only points count.
                if (!(tr.GetObject(pid, OpenMode.ForRead) is DBPoint dp)) continue;
                Point3d p = dp.Position;
                // Example: design 100.000 and Z 100.0105 give 10.5 mm; with up 10 this is above
                // tolerance and, in ММ, is labelled "+11".
                double devMm = (p.Z - design) * 1000.0;
                // The exact value is compared, not the rounded label.
                bool high = devMm > up;
                bool low = devMm < -down;
                // Each point lands in exactly one counter; a deviation exactly equal to a
                // tolerance counts as inside.
                if (high) above++; else if (low) below++; else inside++;
                bool exceed = high || low;

                // The label sits at the point's XY with Z 0. Colour 1 is red for out-of-tolerance
                // points; 256 is ByLayer.
                var text = new DBText
                {
                    Position = new Point3d(p.X, p.Y, 0.0),
                    Height = txtH,
                    TextString = Label(devMm),
                    ColorIndex = exceed ? (short)1 : (short)256,
                    Layer = layer
                };
                // If the oblique style is not found, the text keeps the database's default style.
                if (style != ObjectId.Null) text.TextStyleId = style;
                space.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);

                // Must follow AppendEntity, because the text only has its ObjectId once it is
                // appended.
                ProjectData.AddMark(tr, text.ObjectId, ProjectData.MarkKind.Height,
                    ProjectData.PointName(tr, db, p), new[] { devMm }, up, exceed, p.Z, down);
            }
            // Without the commit, no labels or marks are kept.
            tr.Commit();
        }
        // The total counts only DBPoints, so it can be less than the selection size.
        ed.WriteMessage($"\n[DEVELEV] Точек: {above + below + inside}; выше допуска: {above}, ниже допуска: {below}, в допуске: {inside}.");
    }

    /// <summary>
    /// Signed label in the set units: whole millimetres ("+12", "-8"), or centimetres to 0.1;
    /// a value that rounds to zero is "±0".
    /// </summary>
    internal static string Label(double devMm)
    {
        bool cm = DeviationSettings.Units == "СМ";
        // Example in СМ: 12.34 mm becomes 1.234 and rounds to 1.2, giving "+1.2". In ММ, 7.5 mm
        // rounds away from zero to 8.
        double v = Math.Round(devMm * DeviationSettings.UnitMult, cm ? 1 : 0, MidpointRounding.AwayFromZero);
        // Small values, including a rounded -0, print as "±0" rather than a signed zero.
        if (Math.Abs(v) < 1e-9) return "±0";
        return (v > 0 ? "+" : "-") + Math.Abs(v).ToString(cm ? "0.0" : "0", CultureInfo.InvariantCulture);
    }

    /// <summary>A number, or the keyword Точка and a picked point whose Z is taken.</summary>
    private static bool AskDesign(Editor ed, out double design)
    {
        design = double.NaN;
        // The bracketed default is shown only once an elevation has been set in this session.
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
        // Enter with nothing typed is allowed only when _lastElev exists, and reuses it.
        if (r.Status == PromptStatus.None && !double.IsNaN(_lastElev)) { design = _lastElev; return true; }
        // Cancel and any other status end without an elevation.
        if (r.Status != PromptStatus.Keyword) return false;

        PromptPointResult pr = ed.GetPoint(new PromptPointOptions("\nУкажите точку на объекте с проектной отметкой: "));
        if (pr.Status != PromptStatus.OK) return false;
        // The Z of the point GetPoint returns is taken as the design elevation.
        design = pr.Value.Z;
        ed.WriteMessage("\nПроектная отметка по объекту: " + design.ToString("0.000", CultureInfo.InvariantCulture));
        return true;
    }
}
