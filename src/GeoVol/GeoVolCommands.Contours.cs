/*
 * Draws contour lines for registered surfaces and fills holes in a surface's face mesh.
 * BuildContoursInteractive asks which surfaces to draw and whether each is relief or design, then
 * picks a step and runs DrawSurfaceContours for every job inside one transaction, with a shared
 * totals array collecting the counts. DrawSurfaceContours turns the faces into ContourTri slopes
 * through ReadContourTriangles and gathers the work outline and the HOLE outlines.
 * DrawContoursCore then slices the triangles at each multiple of the step, joins the pieces into
 * chains, and adds labels and downhill ticks. FillHoles builds its own vertex and edge index from
 * the faces, finds clockwise outline loops, ear-clips each loop into new faces, and writes the
 * grown face list back to the registry and group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    // ------------------------------------------------------- горизонтали

    /// <summary>
    /// ГОРИЗОНТАЛИ: горизонтали выбранных поверхностей (все — первая рельеф, остальные проект;
    /// или одна — рельеф либо проект) с шагом, введённым в командной строке. Старые горизонтали
    /// стираются.
    /// </summary>
    public static void BuildContoursInteractive()
    {
        // With no active drawing the command returns silently; the lock lasts for the whole
        // command because it creates layers, text and polylines.
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using DocumentLock docLock = doc.LockDocument();
        Editor ed = doc.Editor;
        Database db = doc.Database;

        List<string> names;
        // The names are read in a short transaction of their own that is committed before any
        // prompt, so no transaction stays open while the user answers.
        using (Transaction tr0 = db.TransactionManager.StartTransaction())
        {
            names = SurfaceRegistry.ListTopLevelSurfaceNames(tr0, db);
            tr0.Commit();
        }
        if (names.Count == 0) { WriteLine("[GEOVOL] Нет поверхностей."); return; }

        var which = new PromptKeywordOptions("\nГоризонтали для [Все/Одна] <Все>: ");
        which.Keywords.Add("Все");
        which.Keywords.Add("Одна");
        which.Keywords.Default = "Все";
        which.AllowNone = true;
        which.AppendKeywordsToMessage = false;
        PromptResult wr = ed.GetKeywords(which);
        // Enter gives None and means the default "Все"; any other non-OK status, such as Esc, ends
        // the command.
        if (wr.Status != PromptStatus.OK && wr.Status != PromptStatus.None) { WriteLine("[GEOVOL] Отменено."); return; }

        // (name, design)
        var jobs = new List<(string Name, bool Design)>();
        // Only an explicit "Одна" takes this branch; both Enter and "Все" fall through to the
        // all-surfaces branch.
        if (wr.Status == PromptStatus.OK && wr.StringResult == "Одна")
        {
            string nm = PickTargetSurface(ed, db, names, null, "Исходная", "Для какой поверхности построить горизонтали");
            // A null pick ends the command before any transaction is opened.
            if (nm == null) return;
            var kind = new PromptKeywordOptions("\nПоверхность — [Рельеф/Проект] <Рельеф>: ");
            kind.Keywords.Add("Рельеф");
            kind.Keywords.Add("Проект");
            kind.Keywords.Default = "Рельеф";
            kind.AllowNone = true;
            kind.AppendKeywordsToMessage = false;
            PromptResult kr = ed.GetKeywords(kind);
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) { WriteLine("[GEOVOL] Отменено."); return; }
            // Design is true only when "Проект" is typed; Enter keeps the relief default.
            jobs.Add((nm, kr.Status == PromptStatus.OK && kr.StringResult == "Проект"));
        }
        else
        {
            // The first listed surface is relief and every later one is design: for names [A, B,
            // C] the jobs are (A, false), (B, true), (C, true).
            for (int i = 0; i < names.Count; i++) jobs.Add((names[i], i > 0));
        }

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The default step comes from the height range of the first chosen surface.
            List<ContourTri> first = ReadContourTriangles(tr, db, jobs[0].Name);
            // The step stays 1 m when the first surface has no usable faces or is flat within
            // 1e-9.
            double defStep = 1.0;
            if (first.Count > 0)
            {
                double zmin = first.Min(t => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                double zmax = first.Max(t => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                // One twentieth of the height range goes through NiceStep; for example, zmin 100
                // and zmax 112 give 12 / 20 = 0.6 before rounding.
                if (zmax - zmin > 1e-9) defStep = NiceStep((zmax - zmin) / 20.0);
            }
            // Both the shown default and the fallback are the saved "Step" setting when there is
            // one, and otherwise the derived default.
            double step = AskPositive(ed, "\nШаг горизонталей, м <" + Fmt3(LoadSetting("Step", defStep)) + ">: ", LoadSetting("Step", defStep));
            // The commit happens before any layer or entity exists, so nothing is changed.
            if (step <= 0) { WriteLine("[GEOVOL] Шаг должен быть больше нуля."); tr.Commit(); return; }
            // Without a saved value, the text height is half the step rounded to 0.1 and at least
            // 0.3: step 2 gives 1.0, and step 0.4 gives 0.2, which is raised to 0.3.
            double textHeight = LoadSetting("TextHeight", Math.Max(0.3, Math.Round(step * 0.5, 1)));
            // Only the step is saved here; the text height is read but never stored.
            SaveSetting("Step", step);

            // All four layers are ensured whatever the jobs are, so relief and design layers both
            // exist after any run.
            EnsureContourLayer(tr, db, ContourLayerRelief, ContourColorRelief, LineWeight.LineWeight025);
            EnsureContourLayer(tr, db, ContourLabelRelief, ContourColorRelief, LineWeight.LineWeight018);
            EnsureContourLayer(tr, db, ContourLayerDesign, ContourColorDesign, LineWeight.LineWeight025);
            EnsureContourLayer(tr, db, ContourLabelDesign, ContourColorDesign, LineWeight.LineWeight018);
            // Old contours are removed before new ones are drawn, so running the command again
            // replaces lines instead of stacking them.
            EraseOldContours(tr, db);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            ObjectId styleId = GetOrCreateTextStyle(tr, db);
            // The slots hold levels, lines, labels and ticks, and each DrawContoursCore call adds
            // its own counts to them.
            int[] totals = { 0, 0, 0, 0 };
            foreach (var (nm, design) in jobs)
            {
                string res = DrawSurfaceContours(tr, db, space, styleId, nm, design, step, textHeight, true, totals);
                WriteLine($"[GEOVOL] {(design ? "проект" : "рельеф")} «{nm}» (шаг {Fmt3(step)}, текст {textHeight.ToString("0.#", CultureInfo.InvariantCulture)}): {res}");
            }
            // A single commit covers every surface, so the drawing keeps either all of the new
            // contours or none.
            tr.Commit();
            WriteLine($"[GEOVOL] Итого: уровней {totals[0]}, линий {totals[1]}, подписей {totals[2]}, бергштрихов {totals[3]}.");
        }
    }

    /// <summary>Треугольники поверхности для горизонталей: живые грани реестра с уклонами плоскости.</summary>
    private static List<ContourTri> ReadContourTriangles(Transaction tr, Database db, string name)
    {
        var result = new List<ContourTri>();
        foreach (string h in SurfaceRegistry.GetSurfaceHandles(tr, db, name))
        {
            // Handles whose objects are gone or erased are skipped without notice.
            if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
            // Only Face entities count, and only their first three corners are used.
            if (tr.GetObject(id, OpenMode.ForRead) is not Face face) continue;
            var t = new ContourTri { A = face.GetVertexAt(0), B = face.GetVertexAt(1), C = face.GetVertexAt(2) };
            // denom is twice the signed plan area; when it is near zero the face is vertical or
            // degenerate in plan, its slope is undefined, and it is skipped.
            double denom = (t.B.X - t.A.X) * (t.C.Y - t.A.Y) - (t.C.X - t.A.X) * (t.B.Y - t.A.Y);
            if (Math.Abs(denom) < 1e-12) continue;
            double x1 = t.B.X - t.A.X, y1 = t.B.Y - t.A.Y, z1 = t.B.Z - t.A.Z;
            double x2 = t.C.X - t.A.X, y2 = t.C.Y - t.A.Y, z2 = t.C.Z - t.A.Z;
            // Cramer's rule gives the plane gradient dz/dx and dz/dy. For A(0,0,0), B(1,0,1),
            // C(0,1,0): denom = 1, Dx = (1·1 − 0·0)/1 = 1, Dy = (1·0 − 1·0)/1 = 0.
            t.Dx = (z1 * y2 - z2 * y1) / denom;
            t.Dy = (x1 * z2 - z1 * x2) / denom;
            result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// Горизонтали одной поверхности: обрезаются по её действующей границе работ и по
    /// границам-отверстиям. Возвращает строку-итог.
    /// </summary>
    private static string DrawSurfaceContours(Transaction tr, Database db, BlockTableRecord space, ObjectId textStyleId,
        string name, bool isDesign, double step, double textHeight, bool ticks, int[] totals)
    {
        List<ContourTri> tris = ReadContourTriangles(tr, db, name);
        // The same message is returned when the surface has no live faces at all.
        if (tris.Count == 0) return "нет треугольников";
        var outer = new List<List<Point2d>>();
        var holes = new List<List<Point2d>>();
        var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, name);
        // When no work boundary resolves, outer stays empty and the contours are not clipped from
        // outside.
        string work = ResolveEffectiveWorkBoundary(tr, db, applied, false);
        if (work != null)
        {
            // A boundary whose polygon cannot be read is dropped, so clipping from that side
            // silently stops.
            var poly = ReadBoundaryPolygonXY(tr, db, work);
            if (poly != null) outer.Add(poly);
        }
        foreach (string b in applied)
        {
            // Only applied boundaries that are still registered and typed HOLE cut out contours;
            // INNER boundaries have no effect here.
            if (!BoundaryRegistry.Exists(tr, db, b) || BoundaryRegistry.GetType(tr, db, b) != "HOLE") continue;
            var poly = ReadBoundaryPolygonXY(tr, db, b);
            if (poly != null) holes.Add(poly);
        }
        return DrawContoursCore(tr, db, space, textStyleId, tris, outer, holes, isDesign, step, textHeight, ticks, totals);
    }

    /// <summary>
    /// Горизонтали по треугольникам: уровни, кратные шагу; отрезки пересечения треугольников с
    /// уровнем сшиваются в цепочки (2D-полилинии с отметкой уровня), цепочки подписываются
    /// отметкой в разрыве линии, на каждой — бергштрих вниз по склону (если ticks).
    /// Отрезки вне контуров outer (если они есть) и внутри holes отбрасываются.
    /// totals: уровни, линии, подписи, бергштрихи.
    /// </summary>
    private static string DrawContoursCore(Transaction tr, Database db, BlockTableRecord space, ObjectId textStyleId,
        List<ContourTri> tris, List<List<Point2d>> outer, List<List<Point2d>> holes, bool isDesign,
        double step, double textHeight, bool ticks, int[] totals)
    {
        string lineLayer = isDesign ? ContourLayerDesign : ContourLayerRelief;
        string labelLayer = isDesign ? ContourLabelDesign : ContourLabelRelief;
        // A step of zero or less is caught here as well, with the same message as an empty
        // surface.
        if (tris.Count == 0 || step <= 0) return "нет треугольников";
        double zmin = tris.Min(t => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
        double zmax = tris.Max(t => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
        int levels = 0, lines = 0, labels = 0, tickCount = 0;
        // The chain-joining tolerance is at least 1e-6 and grows with the step: a 1 m step gives
        // 1e-6, and a 1e7 step gives 10.
        double tol = Math.Max(1e-6, step * 1e-6);

        // Each segment is judged by its midpoint alone, so a segment that crosses a boundary is
        // kept or dropped as a whole.
        bool Keep(Point3d a, Point3d b)
        {
            var m = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            if (outer.Count > 0 && !outer.Any(o => IsInsideBoundary(m, o))) return false;
            return !holes.Any(h => PointInPolygon(m, h));
        }

        // Levels are integer multiples of the step, from the first at or above zmin to the last at
        // or below zmax. With step 0.5, zmin 100.2 and zmax 101.1, k runs from 201 to 202, giving
        // 100.5 and 101.0. Counting with a long k keeps rounding error from adding up.
        for (long k = (long)Math.Ceiling(zmin / step); k * step <= zmax + 1e-9; k++)
        {
            double level = k * step;
            var segs = new List<(List<Point3d> Points, bool Closed)>();
            foreach (var t in tris)
            {
                var cut = new List<Point3d>(2);
                var v = new[] { t.A, t.B, t.C };
                for (int e = 0; e < 3; e++)
                {
                    Point3d p = v[e], q = v[(e + 1) % 3];
                    // A vertex on the level counts as above it, so each crossing is found once.
                    bool pa = p.Z >= level, qa = q.Z >= level;
                    if (pa == qa) continue;
                    // pa ≠ qa means that exactly one end lies below the level, so q.Z − p.Z is
                    // never zero here.
                    double f = (level - p.Z) / (q.Z - p.Z);
                    cut.Add(new Point3d(p.X + (q.X - p.X) * f, p.Y + (q.Y - p.Y) * f, level));
                }
                // Only a clean two-point crossing of nonzero length becomes a segment that passes
                // the boundary test.
                if (cut.Count == 2 && cut[0].DistanceTo(cut[1]) > 1e-9 && Keep(cut[0], cut[1]))
                    segs.Add((new List<Point3d> { cut[0], cut[1] }, false));
            }
            // A level counts toward the totals only when at least one segment survives the
            // clipping.
            if (segs.Count == 0) continue;
            levels++;
            // The label has at most two decimals in invariant culture, so 100.5 prints as "100.5"
            // and 101.0 as "101".
            string text = level.ToString("0.##", CultureInfo.InvariantCulture);
            // The width is estimated at 0.8 of the height per character: "100.5" at height 0.3
            // gives 5 · 0.3 · 0.8 = 1.2.
            double textW = text.Length * textHeight * 0.8;
            foreach (var (pts0, _) in MergeChains(segs, tol))
            {
                // A chain counts as closed only when it has more than three points and its ends
                // lie within tol; its last point is then snapped exactly onto the first.
                bool closed = pts0.Count > 3 && pts0[0].DistanceTo(pts0[^1]) <= tol;
                var pts = new List<Point3d>(pts0);
                if (closed) pts[^1] = pts[0];

                var pieces = new List<List<Point3d>> { pts };
                if (TryFindLabelSpot(pts, textW, out double along, out double rot))
                {
                    // The line is cut around the label position with a gap 1.2 times the estimated
                    // text width.
                    pieces = SplitWithGap(pts, along, textW * 1.2, out bool splitOk);
                    Point3d at = PointAt(pts, along);
                    var label = new DBText
                    {
                        TextString = text,
                        Height = textHeight,
                        Rotation = rot,
                        HorizontalMode = TextHorizontalMode.TextCenter,
                        VerticalMode = TextVerticalMode.TextVerticalMid,
                        Position = new Point3d(at.X, at.Y, level),
                        AlignmentPoint = new Point3d(at.X, at.Y, level),
                        Layer = labelLayer,
                    };
                    if (textStyleId != ObjectId.Null) label.TextStyleId = textStyleId;
                    space.AppendEntity(label);
                    tr.AddNewlyCreatedDBObject(label, true);
                    labels++;
                    // When the split fails, the label is still placed, but the line is drawn whole
                    // beneath it.
                    if (!splitOk) pieces = new List<List<Point3d>> { pts };
                }

                foreach (var piece in pieces)
                {
                    // Each piece becomes a 2D polyline that keeps its height in Elevation.
                    var pl = new Polyline { Elevation = level, Layer = lineLayer };
                    for (int i = 0; i < piece.Count; i++) pl.AddVertexAt(i, new Point2d(piece[i].X, piece[i].Y), 0, 0, 0);
                    // A chain that came back to its start stays one closed line unless a label split it.
                    if (closed && pieces.Count == 1 && pl.NumberOfVertices > 3)
                    {
                        // Removing the repeated closing vertex and setting Closed still leaves at
                        // least three vertices.
                        pl.RemoveVertexAt(pl.NumberOfVertices - 1);
                        pl.Closed = true;
                    }
                    space.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    lines++;
                }

                // At most one tick is drawn per chain, not per piece. Its length is
                // max(0.8·textHeight, 0.2·step): height 0.3 and step 1 give 0.24.
                if (ticks && TryPickTickSpot(pts, out Point3d tickAt, out _)
                    && TryDownhill(tris, tickAt, out double dx, out double dy))
                {
                    double len = Math.Max(textHeight * 0.8, step * 0.2);
                    var tick = new Line(new Point3d(tickAt.X, tickAt.Y, level), new Point3d(tickAt.X + dx * len, tickAt.Y + dy * len, level))
                    {
                        Layer = lineLayer,
                    };
                    space.AppendEntity(tick);
                    tr.AddNewlyCreatedDBObject(tick, true);
                    tickCount++;
                }
            }
        }
        // The counts are added to the caller's array, so they add up across several surfaces.
        totals[0] += levels;
        totals[1] += lines;
        totals[2] += labels;
        totals[3] += tickCount;
        return $"уровней {levels}, линий {lines}, подписей {labels}, бергштрихов {tickCount}";
    }

    // ------------------------------------------------------- заполнить отверстия

    /// <summary>
    /// ЗАПОЛНИТЬОТВЕРСТИЯ: находит в сетке поверхности дыры — замкнутые контуры из рёбер,
    /// принадлежащих одной грани, кроме внешнего (наибольшего) — и закрывает каждую новыми
    /// гранями. Грани добавляются в поверхность и её группу.
    /// </summary>
    public static void FillHoles()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using DocumentLock docLock = doc.LockDocument();
        Editor ed = doc.Editor;
        Database db = doc.Database;

        List<string> names;
        using (Transaction tr0 = db.TransactionManager.StartTransaction())
        {
            names = SurfaceRegistry.ListTopLevelSurfaceNames(tr0, db);
            tr0.Commit();
        }
        string name = PickTargetSurface(ed, db, names, null, "Исходная", "В какой поверхности заполнить отверстия");
        // A null pick ends the command before any change is made.
        if (name == null) return;

        // The watcher stays suppressed, and the transaction open, until the registry is rewritten.
        using (SurfaceWatcher.Suppress())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Vertices keyed by plan position; edges counted by their vertex pair.
            var verts = new List<Point3d>();
            var index = new Dictionary<(long, long), int>();
            // Plan coordinates are rounded to 1e-6 for the key, so corners that differ only in Z
            // or by under a micrometre share one index. For example, x = 10.0000001 and x =
            // 10.0000004 both map to 10000000. The first Z seen wins.
            int Vid(Point3d p)
            {
                var key = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
                if (!index.TryGetValue(key, out int i)) { i = verts.Count; verts.Add(p); index[key] = i; }
                return i;
            }
            var directed = new List<(int A, int B)>();
            var count = new Dictionary<(int, int), int>();
            string layer = null;
            foreach (string h in SurfaceRegistry.GetSurfaceHandles(tr, db, name))
            {
                if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Face f) continue;
                // The layer of the first live face is the one the new faces get.
                layer ??= f.Layer;
                int a = Vid(f.GetVertexAt(0)), b = Vid(f.GetVertexAt(1)), c = Vid(f.GetVertexAt(2));
                // Faces with two corners merged into one index add no edges.
                if (a == b || b == c || c == a) continue;
                // Edges oriented counter-clockwise in plan.
                Point3d pa = verts[a], pb = verts[b], pc = verts[c];
                // Swapping b and c makes every triangle counter-clockwise, so each directed edge
                // has its face on its left.
                if ((pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X) < 0) (b, c) = (c, b);
                foreach (var (u, w) in new[] { (a, b), (b, c), (c, a) })
                {
                    directed.Add((u, w));
                    var key = u < w ? (u, w) : (w, u);
                    count[key] = count.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }
            if (directed.Count == 0)
            {
                WriteLine($"[GEOVOL] У поверхности «{name}» нет граней.");
                tr.Commit();
                return;
            }

            // Outline edges (one face) chained into loops.
            var next = new Dictionary<int, int>();
            foreach (var (u, w) in directed)
                if (count[u < w ? (u, w) : (w, u)] == 1 && !next.ContainsKey(u)) next[u] = w;
            var loops = new List<List<int>>();
            var used = new HashSet<int>();
            // The starts are visited in index order so the result is repeatable. A walk that does
            // not return to its start is dropped, but its vertices stay marked as used.
            foreach (int start in next.Keys.OrderBy(k => k))
            {
                if (used.Contains(start)) continue;
                var loop = new List<int>();
                int cur = start;
                while (!used.Contains(cur) && next.ContainsKey(cur))
                {
                    used.Add(cur);
                    loop.Add(cur);
                    cur = next[cur];
                }
                if (cur == start && loop.Count >= 3) loops.Add(loop);
            }
            // The shoelace sum gives a signed plan area: positive for counter-clockwise loops and
            // negative for clockwise ones.
            double Area(List<int> l)
            {
                double s = 0;
                for (int i = 0; i < l.Count; i++)
                {
                    Point3d p = verts[l[i]], q = verts[l[(i + 1) % l.Count]];
                    s += p.X * q.Y - q.X * p.Y;
                }
                return s / 2;
            }
            // The outline of the mesh runs counter-clockwise, a hole's outline clockwise.
            var holeLoops = loops.Where(l => Area(l) < 0).ToList();
            // A mesh with only its outer outline commits without changes.
            if (holeLoops.Count == 0)
            {
                WriteLine($"[GEOVOL] В поверхности «{name}» отверстий нет.");
                tr.Commit();
                return;
            }

            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var newHandles = new List<string>();
            foreach (var hole in holeLoops)
            {
                // The hole outline reversed is a counter-clockwise polygon: ear clipping in plan.
                var poly = new List<int>(hole);
                poly.Reverse();
                var tris = new List<DelaunayTriangulator.Triangle>();
                int guard = 0;
                // Ear clipping cuts off one convex corner with no other vertex inside it at a
                // time; the guard caps the attempts at 10000.
                while (poly.Count > 3 && guard++ < 10000)
                {
                    bool clipped = false;
                    for (int i = 0; i < poly.Count; i++)
                    {
                        int ia = poly[(i - 1 + poly.Count) % poly.Count], ib = poly[i], ic = poly[(i + 1) % poly.Count];
                        Point3d a = verts[ia], b = verts[ib], c = verts[ic];
                        double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                        // Only left turns larger than 1e-12 can be ears, so reflex and straight
                        // corners are skipped.
                        if (cross <= 1e-12) continue;
                        bool empty = true;
                        foreach (int o in poly)
                        {
                            if (o == ia || o == ib || o == ic) continue;
                            Point3d p = verts[o];
                            // Any other vertex inside the candidate ear, or on one of its edges (≥
                            // 0), blocks that ear.
                            if ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) >= 0
                                && (c.X - b.X) * (p.Y - b.Y) - (c.Y - b.Y) * (p.X - b.X) >= 0
                                && (a.X - c.X) * (p.Y - c.Y) - (a.Y - c.Y) * (p.X - c.X) >= 0) { empty = false; break; }
                        }
                        if (!empty) continue;
                        tris.Add(new DelaunayTriangulator.Triangle(ia, ib, ic));
                        // The ear tip is removed and the scan starts again from the first vertex.
                        poly.RemoveAt(i);
                        clipped = true;
                        break;
                    }
                    // When no ear is found, clipping stops; a polygon left with more than three
                    // vertices is only partly filled.
                    if (!clipped) break;
                }
                // The last three vertices form the final triangle.
                if (poly.Count == 3) tris.Add(new DelaunayTriangulator.Triangle(poly[0], poly[1], poly[2]));
                // The triangles index the shared verts list; new faces take the first face's
                // layer, or the sanitized surface name when there was none.
                newHandles.AddRange(SurfaceBuilder.MakeFaces(tr, space, verts, tris, layer ?? SurfaceBuilder.SanitizeLayerName(name)));
            }

            // The face list is rebuilt from the live handles and then extended with the new faces.
            var faces = SurfaceRegistry.GetSurfaceHandles(tr, db, name)
                .Where(h => TryHandleToId(db, h, out ObjectId id) && !id.IsErased).ToList();
            faces.AddRange(newHandles);
            string group = SurfaceRegistry.GetSurfaceGroupHandle(tr, db, name);
            // An existing live group only gets the new faces appended; otherwise a new group is
            // created from the full list.
            if (group != null && TryHandleToId(db, group, out ObjectId gid) && !gid.IsErased
                && tr.GetObject(gid, OpenMode.ForWrite) is Group grp)
            {
                foreach (string h in newHandles)
                    if (TryHandleToId(db, h, out ObjectId fid)) grp.Append(fid);
            }
            else group = SurfaceRegistry.CreateSurfaceGroup(tr, db, name, faces);
            // The registry is rewritten with the full face list and the group handle that is now
            // current.
            RewriteSurfaceFaces(tr, db, name, faces, group);
            tr.Commit();
            WriteLine($"[GEOVOL] Поверхность «{name}»: заполнено отверстий {holeLoops.Count}, добавлено граней {newHandles.Count}.");
        }
        // The list is refreshed after the commit, once the watcher is no longer suppressed.
        RefreshSurfaceList();
    }
}
