/*
 * Reads road cross-section survey data from an XLSX workbook and draws design versus actual
 * cross-sections, deviations and a longitudinal profile into the active AutoCAD drawing. Both
 * command entry points only obtain a file path, either from a dialog or from a typed prompt, and
 * pass it to one shared routine. That routine reads the workbook, prints its warnings, asks for an
 * insertion point and three numbers, then draws. Drawing lays out every section, sizes one uniform
 * grid cell from the largest layout and derives a text height from it. It then creates all
 * entities in a single transaction. The text height lives in a static field that Draw sets before
 * any text is added.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Codes;
using Microsoft.Win32;

namespace zenroZo;

/// <summary>
/// Команды ИС_ДОРОГА / ИС_ДОРОГАФАЙЛ. Исходные данные — книга XLSX.
/// </summary>
public class RoadSectionsCommand
{
    /// <summary>
    /// Spacing in drawing units between neighbouring grid cells, horizontally and vertically; GapY
    /// also separates the grid from the profile below it.
    /// </summary>
    private const double GapX = 8.0;
    private const double GapY = 12.0;
    private const int Columns = 3; // схемы поперечников по столбцам

    /// <summary>
    /// Shared by AddText and by the label offsets in Draw; it is recomputed at the start of every
    /// Draw, so a previous run's value never carries over.
    /// </summary>
    private static double _textH = 0.3;

    [CommandMethod("ИС_ДОРОГА")]
    [CommandMethod("ROADSECTIONS")]
    [CommandMethod("ИСДОРОГА")]
    public void Run()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        Editor ed = doc.Editor;

        string? file = PickFile();
        if (string.IsNullOrEmpty(file)) return;
        RunWithFile(doc, ed, file);
    }

    [CommandMethod("ИСДОРОГАФАЙЛ")]
    [CommandMethod("ROADSECTIONSFILE")]
    public void RunFile()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        Editor ed = doc.Editor;

        // AllowSpaces keeps a path with spaces from ending the input early; whitespace is trimmed
        // first and quotes second, so a path pasted as quoted text followed by a space comes out
        // bare.
        PromptResult pr = ed.GetString(new PromptStringOptions("\nПуть к XLSX: ") { AllowSpaces = true });
        if (pr.Status != PromptStatus.OK) return;
        RunWithFile(doc, ed, pr.StringResult.Trim().Trim('"'));
    }

    private static void RunWithFile(Document doc, Editor ed, string file)
    {
        RoadSectionsData data;
        try
        {
            // Any read failure is reported and ends the command before the user is prompted for
            // anything.
            data = RoadSectionsReader.Read(file);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nНе удалось прочитать XLS: " + ex.Message);
            return;
        }
        // Warnings are printed even when the workbook turns out to have no sections.
        foreach (string w in data.Warnings)
            ed.WriteMessage("\n  ! " + w);
        // Draw calls Max over the layouts, which throws on an empty sequence, so this early return
        // is required.
        if (data.Sections.Count == 0)
        {
            ed.WriteMessage("\nВ файле нет листа с поперечниками.");
            return;
        }

        PromptPointResult ppr = ed.GetPoint("\nТочка вставки схемы: ");
        if (ppr.Status != PromptStatus.OK) return;

        double hScale = AskDouble(ed, "\nМасштаб по горизонтали (1 = 1 м в единице чертежа): ", 1.0);
        double vScale = AskDouble(ed, "\nВертикальное преувеличение (10 = 1:10): ", 10.0);
        double tol = AskDouble(ed, "\nДопуск по отметке, мм: ", 20.0);

        try
        {
            Draw(doc, data, ppr.Value, hScale, vScale, tol);
            // Invariant culture fixes the number format, and F0 rounds the maximum deviation to
            // whole millimetres.
            ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                "\nГотово: {0} поперечников, {1} точек, макс. отклонение {2:F0} мм.",
                data.Sections.Count, data.PointCount, data.MaxAbsDeviationMm));
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nОшибка рисования: " + ex.Message);
        }
    }

    private static string? PickFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "ИС дороги — исходные данные",
            Filter = "Книга Excel (*.xlsx)|*.xlsx|Все файлы (*.*)|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool here, so comparing with true treats both a cancelled
        // dialog and a null result as no file.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <summary>
    /// Pressing Enter accepts the default, and any other non-OK status, including cancel, also
    /// falls back to the default, so the command continues instead of aborting.
    /// </summary>
    private static double AskDouble(Editor ed, string prompt, double def)
    {
        var opt = new PromptDoubleOptions(prompt) { DefaultValue = def };
        opt.UseDefaultValue = true;
        opt.AllowNone = true;
        PromptDoubleResult pr = ed.GetDouble(opt);
        return pr.Status == PromptStatus.OK ? pr.Value : def;
    }

    private static void Draw(Document doc, RoadSectionsData data, Point3d basePt,
        double hScale, double vScale, double tol)
    {
        Database db = doc.Database;

        // Every section gets the same cell size, taken from the widest and tallest layouts plus
        // margins and floored at 20 by 10.
        var layouts = data.Sections.Select(s => RoadDrawing.LayoutSection(s, hScale, vScale, tol)).ToList();
        double cellW = Math.Max(20.0, layouts.Max(l => l.Width) + 4.0);
        double cellH = Math.Max(10.0, layouts.Max(l => l.Height) + 6.0);
        // The text height is the larger cell side divided by 50, clamped to 0.2–1.5; for example,
        // a 60-unit-wide cell gives 1.2, and a 100-unit-wide cell gives 2.0, which is clamped to
        // 1.5.
        _textH = Math.Max(0.2, Math.Min(1.5, Math.Max(cellW, cellH) / 50.0));

        var origins = RoadDrawing.GridOrigins(layouts.Count, Columns, cellW, cellH, GapX, GapY);
        // minDy is the lowest cell origin and is used later to place the profile under the grid;
        // it is 0 when there are no origins.
        double minDy = origins.Count == 0 ? 0 : origins.Min(o => o.Y);

        using Transaction tr = db.TransactionManager.StartTransaction();
        // CurrentSpaceId is model space or the active paper space, whichever is current.
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)!;

        ObjectId layDesign = EnsureLayer(tr, db, "ИС_ДОРОГА_ПРОЕКТ", 5);
        ObjectId layFact = EnsureLayer(tr, db, "ИС_ДОРОГА_ФАКТ", 3);
        ObjectId layDev = EnsureLayer(tr, db, "ИС_ДОРОГА_ОТКЛОНЕНИЯ", 1);
        ObjectId layText = EnsureLayer(tr, db, "ИС_ДОРОГА_ТЕКСТ", 7);
        ObjectId layFrame = EnsureLayer(tr, db, "ИС_ДОРОГА_СЕТКА", 8);
        // Text uses the drawing's current text style.
        ObjectId style = db.Textstyle;

        // Поперечники сеткой.
        for (int i = 0; i < layouts.Count; i++)
        {
            RoadSectionLayout l = layouts[i];
            RoadPoint2 o = origins[i];
            // Grid origins are offsets from the picked point, and each layout's coordinates are
            // offsets from its cell origin.
            double ox = basePt.X + o.X;
            double oy = basePt.Y + o.Y;

            DrawPolyline(tr, space, l.Design, ox, oy, layDesign);
            DrawPolyline(tr, space, l.Fact, ox, oy, layFact);
            DrawFrame(tr, space, ox, oy, l.Width, l.Height, layFrame);

            foreach (RoadArrow a in l.Arrows)
            {
                var p1 = new Point3d(ox + a.From.X, oy + a.From.Y, 0);
                var p2 = new Point3d(ox + a.To.X, oy + a.To.Y, 0);
                var ln = new Line(p1, p2) { LayerId = layDev };
                space.AppendEntity(ln);
                tr.AddNewlyCreatedDBObject(ln, true);
                // Each deviation label sits at the arrow's midpoint, shifted right by one text
                // height so that it does not overlap the line.
                var mid = new Point3d(ox + (a.From.X + a.To.X) / 2 + _textH, oy + (a.From.Y + a.To.Y) / 2, 0);
                AddText(tr, space, RoadDrawing.DeltaText(a.DeltaMm), mid, layDev, style);
            }

            // подпись: пикет и сводка по отклонениям
            string header = RoadDrawing.PicketText(l.Section.Picket) + "  (точек " + l.Section.Points.Count + ")";
            // The header goes two text heights above the content and the deviation range two text
            // heights below it, outside the frame's 1-unit margin.
            AddText(tr, space, header, new Point3d(ox, oy + l.Height + 2 * _textH, 0), layText, style);
            string sum = "Δ " + RoadDrawing.DeltaText(l.Section.MinDeltaMm) + "…"
                         + RoadDrawing.DeltaText(l.Section.MaxDeltaMm) + " мм";
            AddText(tr, space, sum, new Point3d(ox, oy - 2 * _textH, 0), layText, style);
        }

        // продольный профиль под сеткой
        if (data.Profile.Count > 1)
        {
            RoadProfileLayout pl = RoadDrawing.LayoutProfile(data.Profile, hScale, vScale);
            double px = basePt.X;
            // The profile top sits GapY below the lowest grid row. For example,
            // minDy = -44, pl.Height = 20 and GapY = 12 give py = base Y - 76.
            double py = basePt.Y + minDy - GapY - pl.Height;
            DrawPolyline(tr, space, pl.Design, px, py, layDesign);
            DrawPolyline(tr, space, pl.Fact, px, py, layFact);
            DrawFrame(tr, space, px, py, pl.Width, pl.Height, layFrame);
            AddText(tr, space, "Продольный профиль, м (преувеличение "
                               + vScale.ToString("0.#", CultureInfo.InvariantCulture) + ":1)",
                new Point3d(px, py + pl.Height + 2 * _textH, 0), layText, style);
            // The loop indexes pl.Design and pl.Fact by profile index, so it relies on the profile
            // layout having one vertex per profile point, in the same order.
            for (int i = 0; i < data.Profile.Count; i++)
            {
                RoadProfilePoint pp = data.Profile[i];
                AddText(tr, space, RoadDrawing.PicketText(pp.Picket),
                    new Point3d(px + pl.Design[i].X, py - 2 * _textH, 0), layText, style);
                AddText(tr, space, RoadDrawing.DeltaText(pp.DeltaMm),
                    new Point3d(px + pl.Design[i].X + _textH, py + pl.Fact[i].Y + _textH, 0), layDev, style);
            }
        }

        // Without this commit, disposing the transaction aborts it and none of the layers or
        // entities are kept; an exception thrown earlier takes that path and is reported by
        // RunWithFile.
        tr.Commit();
    }

    private static void DrawPolyline(Transaction tr, BlockTableRecord space, List<RoadPoint2> pts,
        double ox, double oy, ObjectId layer)
    {
        // A single point cannot form a polyline, so layouts with fewer than two points are
        // skipped.
        if (pts.Count < 2) return;
        var pl = new Polyline { LayerId = layer };
        for (int i = 0; i < pts.Count; i++)
            pl.AddVertexAt(i, new Point2d(ox + pts[i].X, oy + pts[i].Y), 0, 0, 0);
        space.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
    }

    private static void DrawFrame(Transaction tr, BlockTableRecord space, double ox, double oy,
        double w, double h, ObjectId layer)
    {
        // The frame is drawn 1 unit outside the content on every side; for example, w = 30 and h =
        // 12 at the origin give corners from (-1, -1) to (31, 13).
        var pl = new Polyline { LayerId = layer, Closed = true };
        pl.AddVertexAt(0, new Point2d(ox - 1, oy - 1), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(ox + w + 1, oy - 1), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(ox + w + 1, oy + h + 1), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(ox - 1, oy + h + 1), 0, 0, 0);
        space.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
    }

    private static void AddText(Transaction tr, BlockTableRecord space, string s, Point3d pt,
        ObjectId layer, ObjectId style)
    {
        // Empty labels create no entity.
        if (string.IsNullOrEmpty(s)) return;
        var t = new DBText { TextString = s, Height = _textH, Position = pt, LayerId = layer, TextStyleId = style };
        space.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
    }

    /// <summary>
    /// An existing layer is reused as it is, so its colour is not changed; the table is upgraded to
    /// write only when a layer has to be added, and aci is an AutoCAD Color Index value.
    /// </summary>
    private static ObjectId EnsureLayer(Transaction tr, Database db, string name, short aci)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)!;
        if (lt.Has(name)) return ((LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead)!).ObjectId;
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci) };
        ObjectId id = lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
        return id;
    }
}
