/*
 * Compares finished contour lines on a chosen layer with a TIN made from the 3D faces in the
 * current space, recolours the 15 worst lines and writes a CSV table of results. It also stores
 * the contour step and label height settings, and redraws contours for every listed surface. For
 * the comparison, faces are first read into ContourTri records with plan slopes Dx and Dy and
 * indexed into a uniform plan grid. Each line is then sampled at its vertices and segment
 * midpoints, and FindTinZ looks up the TIN height under each sample through that grid.
 * BuildContoursAuto shares one transaction and the counter array c across all its helper calls, so
 * the final summary totals every surface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    // ─────────────────────────────────────────────────────────────────────
    //  Сравнение готовых горизонталей с рельефом из TIN исходных точек
    // ─────────────────────────────────────────────────────────────────────

    [CommandMethod("GEOVOLCOMPARECONTOURS")]
    [CommandMethod("СРАВНИТЬГОРИЗОНТАЛИ")]
    public void CmdCompareContours()
        => SafeRun("Сравнить горизонтали", CompareContoursWithTin);

    /// <summary>
    /// Для каждой горизонтали на выбранном слое берутся отметки TIN в её вершинах
    /// и серединах сегментов; разброс отметок вдоль линии выводится сводкой,
    /// худшие 15 линий подсвечиваются красным, полная таблица пишется в CSV.
    /// </summary>
    public static void CompareContoursWithTin()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        PromptResult pr = ed.GetString(new PromptStringOptions("\nСлой с готовыми горизонталями <REL_SECTION>: ")
        { AllowSpaces = true });
        // If the prompt is cancelled or the answer is blank, the layer name falls back to
        // REL_SECTION. The name is later matched without regard to case.
        string contourLayer = pr.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(pr.StringResult)
            ? pr.StringResult.Trim() : "REL_SECTION";

        List<ContourTri> tris = new();
        // These bounds are declared here because the grid and every FindTinZ call use the same
        // origin.
        double minX, minY;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                if (id.IsErased) continue;
                // Only the first three vertices are read, so a four-sided face is treated as the
                // triangle A, B, C.
                if (tr.GetObject(id, OpenMode.ForRead) is not Face face) continue;
                ContourTri t = new()
                {
                    A = face.GetVertexAt(0),
                    B = face.GetVertexAt(1),
                    C = face.GetVertexAt(2),
                };
                // This is twice the signed plan area of the triangle. It is also the determinant
                // used to solve for the plane's slopes.
                double denom = (t.B.X - t.A.X) * (t.C.Y - t.A.Y) - (t.C.X - t.A.X) * (t.B.Y - t.A.Y);
                if (Math.Abs(denom) < 1e-12) continue;            // вертикальный треугольник — не функция (x, y)
                double x1 = t.B.X - t.A.X, y1 = t.B.Y - t.A.Y, z1 = t.B.Z - t.A.Z;
                double x2 = t.C.X - t.A.X, y2 = t.C.Y - t.A.Y, z2 = t.C.Z - t.A.Z;
                // Cramer's rule gives dz/dx and dz/dy of the plane through A, B and C, so the
                // height at (x, y) is A.Z + Dx(x−A.X) + Dy(y−A.Y). For example, with A=(0,0,0),
                // B=(1,0,2) and C=(0,1,3): denom=1, Dx=(2·1−3·0)/1=2 and Dy=(1·3−2·0)/1=3.
                t.Dx = (z1 * y2 - z2 * y1) / denom;
                t.Dy = (x1 * z2 - z1 * x2) / denom;
                tris.Add(t);
            }
            tr.Commit();
        }

        if (tris.Count == 0)
        {
            WriteLine("[GEOVOL] В чертеже нет 3D-граней (TIN).");
            return;
        }

        // Сетка по плоскости чтобы для точки горизонтали не перебирать все
        // треугольники: одна полилиния проекта — и их тысячи, и точек на ней тоже.
        minX = tris.Min(t => Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)));
        double maxX = tris.Max(t => Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)));
        minY = tris.Min(t => Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)));
        double maxY = tris.Max(t => Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)));

        // The cell size is twice the square root of the average plan area per triangle, and never
        // below 1. For example, a 100×100 extent with 2500 triangles gives sqrt(4)·2=4, so
        // nx=(int)(100/4)+1=26. A zero extent on one axis gives zero area, so the size becomes 1.
        double stepGrid = Math.Max(1.0, Math.Sqrt((maxX - minX) * (maxY - minY) / Math.Max(1, tris.Count)) * 2.0);
        int nx = Math.Max(1, (int)((maxX - minX) / stepGrid) + 1);
        int ny = Math.Max(1, (int)((maxY - minY) / stepGrid) + 1);
        // Buckets stay null until a triangle is added, and FindTinZ skips null buckets.
        List<int>[,] grid = new List<int>[nx, ny];
        for (int i = 0; i < tris.Count; i++)
        {
            ContourTri t = tris[i];
            // Each triangle is listed in every cell its plan bounding box touches, so one triangle
            // can sit in several buckets.
            int ix0 = (int)((Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)) - minX) / stepGrid);
            int ix1 = (int)((Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)) - minX) / stepGrid);
            int iy0 = (int)((Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)) - minY) / stepGrid);
            int iy1 = (int)((Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)) - minY) / stepGrid);
            // Cell indices are clamped to the grid, so a maximum coordinate that lands exactly on
            // the far edge still maps to the last cell.
            for (int ix = Math.Max(0, ix0); ix <= Math.Min(nx - 1, ix1); ix++)
            for (int iy = Math.Max(0, iy0); iy <= Math.Min(ny - 1, iy1); iy++)
            {
                grid[ix, iy] ??= new List<int>();
                grid[ix, iy].Add(i);
            }
        }

        // Реальный размер расхождения под каждой полилинией, а не проверка
        // попадания в Z: берётся разброс отметок TIN вдоль проектной линии.
        List<(double spread, double zlo, double zhi, ObjectId id, Point3d at)> results = new();
        // lineCount counts entities on the layer with at least two samples. noTinCount counts
        // those among them for which fewer than three TIN heights were found.
        int lineCount = 0;
        int noTinCount = 0;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                if (id.IsErased) continue;
                DBObject dbObj = tr.GetObject(id, OpenMode.ForRead);
                if (dbObj is not Entity ent) continue;
                if (!string.Equals(ent.Layer, contourLayer, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Polyline samples are the vertices only, so arc segments are represented by their
                // chords.
                List<Point2d> samples = new();
                if (dbObj is Polyline pl)
                {
                    if (pl.NumberOfVertices < 2) continue;
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        samples.Add(pl.GetPoint2dAt(i));
                }
                else if (dbObj is Spline sp)
                {
                    // A spline with fit points is sampled at those points. Otherwise it gets 61
                    // points evenly spaced in parameter, which is not the same as even spacing in
                    // length.
                    if (sp.NumFitPoints >= 2)
                    {
                        for (int i = 0; i < sp.NumFitPoints; i++)
                        {
                            Point3d fp = sp.GetFitPointAt(i);
                            samples.Add(new Point2d(fp.X, fp.Y));
                        }
                    }
                    else
                    {
                        double p0 = sp.StartParam, p1 = sp.EndParam;
                        for (int i = 0; i <= 60; i++)
                        {
                            Point3d p = sp.GetPointAtParameter(p0 + (p1 - p0) * i / 60.0);
                            samples.Add(new Point2d(p.X, p.Y));
                        }
                    }
                }
                else continue;

                if (samples.Count < 2) continue;
                lineCount++;

                // Собственная отметка линии, если она задана.
                double? lineZ = null;
                // A polyline elevation within 1e-9 of zero counts as unset, so a contour at level
                // 0 gets no Z filter. A spline without fit points gets no filter either.
                if (dbObj is Polyline pz && Math.Abs(pz.Elevation) > 1e-9)
                    lineZ = pz.Elevation;
                else if (dbObj is Spline spz && spz.NumFitPoints > 0)
                    lineZ = spz.GetFitPointAt(0).Z;

                List<double> zValues = new();
                for (int i = 0; i < samples.Count; i++)
                {
                    Point2d p = samples[i];
                    // FindTinZ returns null where no face covers the point, or where no face lies
                    // within 0.5 of lineZ, and such samples are just dropped.
                    double? z = FindTinZ(p.X, p.Y, lineZ, minX, minY, stepGrid, nx, ny, grid, tris);
                    if (z.HasValue) zValues.Add(z.Value);

                    // Между точек полилинии (центры сегментов) — ловит провалы,
                    // которые сетка по узлам пропустила бы между вершинами.
                    // An open line ends at its last vertex; on a closed one the index wraps to the
                    // first sample, so the closing chord is sampled too. A line of n vertices gives
                    // at most 2n heights.
                    if (i + 1 == samples.Count && ent is Curve { Closed: false }) break;
                    Point2d p2 = samples[(i + 1) % samples.Count];
                    double mx = (p.X + p2.X) * 0.5, my = (p.Y + p2.Y) * 0.5;
                    double? zm = FindTinZ(mx, my, lineZ, minX, minY, stepGrid, nx, ny, grid, tris);
                    if (zm.HasValue) zValues.Add(zm.Value);
                }

                // A line with fewer than three heights is counted as outside the triangulation,
                // even if part of it lies over the TIN.
                if (zValues.Count < 3) { noTinCount++; continue; }

                zValues.Sort();
                // The spread is the highest minus the lowest TIN height found along the line. The
                // reported location is the line's first sample, with Z set to 0.
                results.Add((zValues[^1] - zValues[0], zValues[0], zValues[^1], id, new Point3d(samples[0].X, samples[0].Y, 0)));
            }

            if (results.Count == 0)
            {
                WriteLine($"[GEOVOL] На слое «{contourLayer}» нет полилиний над TIN (вне триангуляции {noTinCount}).");
                tr.Commit();
                return;
            }

            // The list is sorted ascending, so the largest spreads are at the end for the
            // highlighting below.
            results.Sort((a, b) => a.spread.CompareTo(b.spread));
            // For an even count this picks the upper of the two middle values.
            double medSpread = results[results.Count / 2].spread;
            // The index (int)(Count·0.9) is always below Count. For example, 10 results give index
            // 9, and 1 result gives index 0.
            double p90Spread = results[(int)(results.Count * 0.9)].spread;
            double meanSpread = results.Average(r => r.spread);
            int over05 = results.Count(r => r.spread > 0.5);
            int over1 = results.Count(r => r.spread > 1.0);
            int over3 = results.Count(r => r.spread > 3.0);

            // These are the last 15 entries, which are the largest spreads. If there are fewer
            // results, all of them are taken.
            foreach (var it in results.Skip(Math.Max(0, results.Count - 15)))
            {
                DBObject dbObj = tr.GetObject(it.id, OpenMode.ForRead);
                if (dbObj.IsErased) continue;
                // The object was opened for read, so it must be upgraded before its colour can be
                // set.
                dbObj.UpgradeOpen();
                // 1 = красный в индексной палитре AutoCAD.
                ((Entity)dbObj).ColorIndex = 1;
            }

            // A fixed file name in the temp folder is used, so each run overwrites the previous
            // table.
            string csvPath = Path.Combine(Path.GetTempPath(), "contour_compare.csv");
            using (StreamWriter sw = new(csvPath))
            {
                sw.WriteLine("spread_m;zmin;zmax;x;y;handle");
                // Rows are written worst first and separated by semicolons. The invariant culture
                // keeps a dot as the decimal separator.
                foreach (var it in results.OrderByDescending(x => x.spread))
                {
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:0.000};{1:0.00};{2:0.00};{3:0.00};{4:0.00};{5}",
                        it.spread, it.zlo, it.zhi, it.at.X, it.at.Y, it.id.Handle));
                }
            }
            // Committing keeps the red colour changes. The summary is printed after this commit.
            tr.Commit();

            WriteLine($"[GEOVOL] Сравнение с «{contourLayer}»: линий на слое {lineCount}, " +
                      $"проверено по TIN {results.Count} (вне триангуляции {noTinCount}).");
            WriteLine($"[GEOVOL] Разброс отметок НАШЕГО TIN вдоль проектных горизонталей: " +
                      $"медиана {medSpread.ToString("0.00", CultureInfo.InvariantCulture)} м, " +
                      $"среднее {meanSpread.ToString("0.00", CultureInfo.InvariantCulture)} м, " +
                      $"90% {p90Spread.ToString("0.00", CultureInfo.InvariantCulture)} м.");
            WriteLine($"[GEOVOL] Линий с разбросом >0,5 м: {over05} ({100.0 * over05 / results.Count:0.#}%), " +
                      $">1 м: {over1} ({100.0 * over1 / results.Count:0.#}%), >3 м: {over3} ({100.0 * over3 / results.Count:0.#}%).");
            WriteLine($"[GEOVOL] Худшая линия: разброс {results[^1].spread:0.00} м " +
                      $"({results[^1].zlo:0.00}…{results[^1].zhi:0.00} м).");
            WriteLine("[GEOVOL] Подсвечено красным худших 15. Таблица: " + csvPath);
        }
    }

    /// <summary>
    /// Returns the lowest plane height among faces whose plan covers (x, y), or null if there are
    /// none. Only the 3×3 block of cells around the point is searched. When lineZ is given, faces
    /// whose height at the point differs from it by more than 0.5 are ignored.
    /// </summary>
    private static double? FindTinZ(double x, double y, double? lineZ,
        double minX, double minY, double stepGrid, int nx, int ny,
        List<int>[,] grid, List<ContourTri> tris)
    {
        // The cast truncates toward zero, so a point slightly left of or below the grid origin
        // still maps to cell 0. Points far outside the grid hit no valid cell.
        int ix = (int)((x - minX) / stepGrid);
        int iy = (int)((y - minY) / stepGrid);
        List<double> candidates = new();
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            int jx = ix + dx, jy = iy + dy;
            if (jx < 0 || jy < 0 || jx >= nx || jy >= ny) continue;
            var bucket = grid[jx, jy];
            if (bucket == null) continue;
            foreach (int ti in bucket)
            {
                ContourTri t = tris[ti];
                // This cheap bounding-box test rejects most faces in a bucket before the exact
                // test.
                if (x < Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)) || x > Math.Max(t.A.X, Math.Max(t.B.X, t.C.X))) continue;
                if (y < Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)) || y > Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y))) continue;
                // Уровневые линии: отфильтровать по Z, чтобы не подхватить
                // соседний горизонт на рельефе.
                if (lineZ.HasValue && Math.Abs(t.A.Z + t.Dx * (x - t.A.X) + t.Dy * (y - t.A.Y) - lineZ.Value) > 0.5)
                    continue;
                // Barycentric coordinates of (x, y) in the face's plan; a point on an edge counts
                // as inside.
                double det = (t.B.X - t.A.X) * (t.C.Y - t.A.Y) - (t.C.X - t.A.X) * (t.B.Y - t.A.Y);
                // tx and ty are the weights of B and C. For example, with A(0,0), B(2,0), C(0,2)
                // and the point (0.5,0.5): det=4, tx=0.25 and ty=0.25, and their sum of 0.5 is at
                // most 1, so the point is inside.
                double tx = ((x - t.A.X) * (t.C.Y - t.A.Y) - (t.C.X - t.A.X) * (y - t.A.Y)) / det;
                double ty = ((t.B.X - t.A.X) * (y - t.A.Y) - (x - t.A.X) * (t.B.Y - t.A.Y)) / det;
                if (tx < -1e-9 || ty < -1e-9 || tx + ty > 1 + 1e-9) continue;
                candidates.Add(t.A.Z + t.Dx * (x - t.A.X) + t.Dy * (y - t.A.Y));
            }
        }
        if (candidates.Count == 0) return null;
        // A point on a shared edge, or under stacked faces, yields several candidates, and the
        // lowest one is returned.
        candidates.Sort();
        return candidates[0];
    }

    [CommandMethod("GEOVOLCONTOURSSET")]
    [CommandMethod("ГОРИЗОНТАЛИШАГ")]
    public void CmdContourSettings()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;

        double stepCur = LoadSetting("Step", 5.0);
        // The default label height is half the step rounded to 0.1, but at least 0.3. For example,
        // a step of 5 gives 2.5.
        double heightCur = LoadSetting("TextHeight", Math.Max(0.3, Math.Round(stepCur * 0.5, 1)));

        var pStep = new PromptDoubleOptions("\nШаг горизонталей, м <" + Fmt3(stepCur) + ">: ")
        { AllowNone = true, DefaultValue = stepCur, UseDefaultValue = true };
        PromptDoubleResult rStep = ed.GetDouble(pStep);
        // Pressing Enter takes the default, and any other non-OK result keeps the loaded value.
        if (rStep.Status == PromptStatus.OK) stepCur = rStep.Value;
        // A non-positive step ends the command without saving anything.
        if (stepCur <= 0) { return; }

        var pHeight = new PromptDoubleOptions("\nВысота текста подписи, м <" + heightCur.ToString("0.#", CultureInfo.InvariantCulture) + ">: ")
        { AllowNone = true, DefaultValue = heightCur, UseDefaultValue = true };
        PromptDoubleResult rHeight = ed.GetDouble(pHeight);
        if (rHeight.Status == PromptStatus.OK) heightCur = rHeight.Value;
        // A non-positive height is replaced by the default derived from the possibly new step. For
        // example, a step of 0.5 gives max(0.3, round(0.25,1)), which is 0.3.
        if (heightCur <= 0) heightCur = Math.Max(0.3, Math.Round(stepCur * 0.5, 1));

        SaveSetting("Step", stepCur);
        SaveSetting("TextHeight", heightCur);
        WriteLine($"[GEOVOL] Горизонтали: шаг {Fmt3(stepCur)} м, высота подписи {heightCur.ToString("0.#", CultureInfo.InvariantCulture)} м — запомнено.");
    }

    /// <summary>
    /// Полная перерисовка всех горизонталей чертежа: шаг берётся из диапазона каждой
    /// поверхности, высота текста — из диапазона первой; старое стирается и строится заново.
    /// Плоские/пустые поверхности пропускает.
    /// </summary>
    public static void BuildContoursAuto()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using DocumentLock docLock = doc.LockDocument();
        Database db = doc.Database;

        List<string> names;
        // The surface names are read in a short transaction of their own, before the drawing
        // transaction begins.
        using (Transaction g = db.TransactionManager.StartTransaction())
        {
            names = SurfaceRegistry.ListTopLevelSurfaceNames(g, db);
            g.Commit();
        }
        if (names.Count == 0) { WriteLine("[GEOVOL] Нет поверхностей."); return; }

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Слои (рельеф, проект, их подписи).
            EnsureContourLayer(tr, db, ContourLayerRelief, ContourColorRelief, LineWeight.LineWeight025);
            // Each surface type has its own layer, and each label layer takes the colour of its
            // lines but a thinner weight.
            EnsureContourLayer(tr, db, ContourLabelRelief, ContourColorRelief, LineWeight.LineWeight018);
            EnsureContourLayer(tr, db, ContourLayerDesign, ContourColorDesign, LineWeight.LineWeight025);
            EnsureContourLayer(tr, db, ContourLabelDesign, ContourColorDesign, LineWeight.LineWeight018);
            // This call runs in the same transaction as the drawing. If anything fails before the
            // commit, the transaction is disposed uncommitted and the erasure is rolled back as
            // well.
            EraseOldContours(tr, db);

            BlockTableRecord msBtr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // The single text style id is passed to every DrawSurfaceContours call.
            ObjectId styleId = GetOrCreateTextStyle(tr, db);

            // These are shared counters that DrawSurfaceContours adds to. The summary reads them
            // as levels, lines, labels and tick marks.
            int[] c = { 0, 0, 0, 0 };
            // Высота текста — для всех слоёв одинаковая, по первому диапазону z.
            double textHeight = 0.3;
            if (names.Count > 0)
            {
                List<ContourTri> first = ReadContourTriangles(tr, db, names[0]);
                if (first.Count > 0)
                {
                    double zmin = first.Min(t => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                    double zmax = first.Max(t => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                    // The height is half of NiceStep applied to one twentieth of the first
                    // surface's Z range, rounded to 0.1 and at least 0.3. Every surface uses this
                    // same value.
                    if (zmax - zmin > 1e-9) textHeight = Math.Max(0.3, Math.Round(NiceStep((zmax - zmin) / 20.0) * 0.5, 1));
                }
            }

            for (int s = 0; s < names.Count; s++)
            {
                // The first listed surface is drawn as relief, and all later ones as design
                // surfaces.
                bool design = s > 0;
                string nm = names[s];
                List<ContourTri> tris = ReadContourTriangles(tr, db, nm);
                if (tris.Count == 0) { WriteLine($"[GEOVOL] «{nm}»: нет треугольников."); continue; }
                double zmin = tris.Min(t => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                double zmax = tris.Max(t => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                // A surface with zero Z range is skipped, because its step would come out as zero.
                if (zmax - zmin < 1e-9) { WriteLine($"[GEOVOL] «{nm}»: плоская."); continue; }
                // Шаг по диапазону этой поверхности.
                double stepS = NiceStep((zmax - zmin) / 20.0);
                string res = DrawSurfaceContours(tr, db, msBtr, styleId, nm, design, stepS, textHeight, true, c);
                WriteLine($"[GEOVOL] {(design ? "проект" : "рельеф")} «{nm}» (шаг {Fmt3(stepS)}, текст {textHeight.ToString("0.#", CultureInfo.InvariantCulture)}): {res}");
            }
            // All layer changes, erasures and new contours are committed together. The totals
            // below are printed only after the commit.
            tr.Commit();
            WriteLine($"[GEOVOL] Итого: уровней {c[0]}, линий {c[1]}, подписей {c[2]}, бергштрихов {c[3]}.");
        }
    }
}
