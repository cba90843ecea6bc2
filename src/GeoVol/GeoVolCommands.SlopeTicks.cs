/*
 * Draws slope symbols and builds slope surfaces in the active drawing. DrawSlopeTicks reads lines,
 * polylines and splines from one layer into vertex lists in a read transaction, then walks each
 * list at a fixed step and appends short perpendicular lines in a second transaction.
 * BuildSlopeToElevationInteractive asks for a name, a border and a target elevation. It builds one
 * slope per run where the border crosses that elevation; otherwise it asks for a ratio and side
 * and rebuilds a single surface. The ratio prompt, normal, fan and side helpers serve these
 * builders, and TriangulateStrip stitches two point chains into triangles.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        /// <summary>
        /// Greedy stitching of two chains: each loop pass emits exactly one triangle and advances
        /// one chain, so the result holds topSteps + bottomSteps triangles. For example, open
        /// chains of 3 and 2 points give 2 + 1 = 3 triangles. The counts are used as modulo
        /// divisors, so a chain that is stepped into must be non-empty.
        /// </summary>
        private static List<DelaunayTriangulator.Triangle> TriangulateStrip(
            int topCount, int bottomCount, List<Autodesk.AutoCAD.Geometry.Point3d> combined, bool closed)
        {
            // combined: индексы 0..topCount-1 — верхняя цепь, topCount..topCount+bottomCount-1 — нижняя. closed: верх и низ — кольца.
            int TopAt(int step) => step % topCount;
            int BottomAt(int step) => topCount + (step % bottomCount);
            var result = new List<DelaunayTriangulator.Triangle>();
            int ti = 0, bi = 0;
            // A closed ring has as many edges as vertices, and an open chain has one fewer.
            int topSteps = closed ? topCount : topCount - 1;
            int bottomSteps = closed ? bottomCount : bottomCount - 1;
            while (ti < topSteps || bi < bottomSteps)
            {
                bool canTop = ti < topSteps;
                bool canBottom = bi < bottomSteps;
                bool advanceTop;
                if (canTop && canBottom)
                {
                    // Compare the diagonal each choice would leave and take the shorter one; a tie
                    // advances the top. For example, 2.0 against 3.0 advances the top.
                    double dAdvanceTop = combined[BottomAt(bi)].DistanceTo(combined[TopAt(ti + 1)]);
                    double dAdvanceBottom = combined[TopAt(ti)].DistanceTo(combined[BottomAt(bi + 1)]);
                    advanceTop = dAdvanceTop <= dAdvanceBottom;
                }
                else advanceTop = canTop;
                if (advanceTop)
                {
                    result.Add(new DelaunayTriangulator.Triangle(TopAt(ti), TopAt(ti + 1), BottomAt(bi)));
                    ti++;
                }
                else
                {
                    // Bottom-advancing triangle: the current top vertex, the current bottom vertex
                    // and the next bottom vertex.
                    result.Add(new DelaunayTriangulator.Triangle(TopAt(ti), BottomAt(bi), BottomAt(bi + 1)));
                    bi++;
                }
            }
            return result;
        }

        [CommandMethod("GEOVOLSLOPETICKS")]
        [CommandMethod("ОТКОСШТРИХИ")]
        public void CmdSlopeTicks()
        {
            SafeRun("Штрихи откоса", DrawSlopeTicks);
        }

        // Штрихи откоса: берёт линии (полилинии / отрезки / сплайны) с указанного слоя,
        // для каждой строит штрих заданной длины, перпендикулярный линии, через заданный шаг
        // вдоль линии, и рисует всё на слое «ОТКОС_штрихи».
        public static void DrawSlopeTicks()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // 1) имя слоя с линиями откоса (по умолчанию — ОТКОС)
            var srcPr = ed.GetString(new PromptStringOptions("\nСлой с линиями откоса <ОТКОС>: ") { AllowSpaces = true });
            // A cancelled or blank answer falls back to the ОТКОС layer; the layer match below
            // ignores case.
            string srcLayer = srcPr.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(srcPr.StringResult)
                ? srcPr.StringResult.Trim() : "ОТКОС";
            // 2) параметры штрихов
            double tickSpacing = AskPositive(ed, "\nШаг штрихов вдоль линии, м <5>: ", 5.0);
            // Each non-positive value from AskPositive ends the command before anything is read or
            // drawn.
            if (tickSpacing <= 0) return;
            double tickLength = AskPositive(ed, "\nДлина штриха, м <1>: ", 1.0);
            if (tickLength <= 0) return;
            var sidePr = ed.GetKeywords("\nСторона штрихов [Слева/Справа] <Слева>: ", ["Слева", "Справа"]);
            // Only an answer starting with "Справ" gives -1 (right side); cancel or any other
            // answer keeps +1, which later flips or keeps the left-hand normal.
            double sideSign = sidePr.Status == PromptStatus.OK && sidePr.StringResult.StartsWith("Справ", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
            // 3) собираем полилинии слоя в список вершин
            var lines = new List<(List<Point3d> pts, string layer)>();
            // First pass is read-only: it collects plain vertex lists so the drawing pass below
            // needs no access to the source entities.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Iterates the current space, model or paper, despite the variable name.
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased) continue;
                    var dbo = tr.GetObject(id, OpenMode.ForRead);
                    if (dbo is not Entity ent) continue;
                    if (!string.Equals(ent.Layer, srcLayer, StringComparison.OrdinalIgnoreCase)) continue;
                    var pts = new List<Point3d>();
                    if (dbo is Line ln)
                    {
                        pts.Add(ln.StartPoint);
                        pts.Add(ln.EndPoint);
                    }
                    else if (dbo is Polyline pl)
                    {
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            var p2 = pl.GetPoint2dAt(i);
                            // Only vertices are read, so arc segments of a polyline are walked as
                            // straight chords; Z comes from the polyline elevation.
                            pts.Add(new Point3d(p2.X, p2.Y, pl.Elevation));
                        }
                        // Repeating the first vertex adds the closing segment, so it also gets
                        // ticks.
                        if (pl.Closed && pts.Count > 2) pts.Add(pts[0]);
                    }
                    else if (dbo is Spline sp)
                    {
                        // предпочтительно через точки, по которым пришёл сплайн; иначе - разбиение параметром
                        if (sp.NumFitPoints >= 2)
                        {
                            // Ticks then follow straight segments between fit points rather than
                            // the curve itself.
                            for (int i = 0; i < sp.NumFitPoints; i++) pts.Add(sp.GetFitPointAt(i));
                        }
                        else
                        {
                            double t0 = sp.StartParam, t1 = sp.EndParam;
                            // 51 samples evenly spaced in parameter, which need not be evenly
                            // spaced in length.
                            for (int i = 0; i <= 50; i++) pts.Add(sp.GetPointAtParameter(t0 + (t1 - t0) * i / 50.0));
                        }
                    }
                    else continue;
                    // Polylines with fewer than two vertices are dropped; lines and
                    // parameter-sampled splines always pass.
                    if (pts.Count >= 2) lines.Add((pts, ent.Layer));
                }
                tr.Commit();
            }
            if (lines.Count == 0)
            {
                WriteLine($"[GEOVOL] На слое «{srcLayer}» нет линий (линий, полилиний, сплайнов).");
                return;
            }
            // 4) рисуем штрихи
            int made = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The tick layer is created once, in ACI colour 8; the table is opened for read
                // and upgraded only when the layer is missing.
                if (!lt.Has(SlopeTickLayer))
                {
                    lt.UpgradeOpen();
                    var rec = new LayerTableRecord { Name = SlopeTickLayer, Color = Color.FromColorIndex(ColorMethod.ByAci, 8) };
                    lt.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                foreach (var (pts, _) in lines)
                {
                    double total = 0;
                    for (int i = 1; i < pts.Count; i++) total += pts[i - 1].DistanceTo(pts[i]);
                    // A line shorter than half a step gets no ticks.
                    if (total < tickSpacing * 0.5) continue;
                    // The first tick sits half a step from the start, then one every step. For
                    // example, with length 12 and step 5, ticks fall at 2.5 and 7.5; 12.5 ends the
                    // loop.
                    double s = tickSpacing * 0.5;
                    while (s < total)
                    {
                        // ищем сегмент, на который попадает параметр s, и точку + направление в этом сегменте
                        double walked = 0;
                        Point3d pos = pts[0];
                        Vector2d tangent = new Vector2d(1, 0);
                        for (int i = 1; i < pts.Count; i++)
                        {
                            var a = pts[i - 1]; var b = pts[i];
                            double segLen = a.DistanceTo(b);
                            // Zero-length segments are skipped so the fraction f below never
                            // divides by zero.
                            if (segLen < 1e-9) continue;
                            // Strict < puts a distance landing exactly on a joint into the earlier
                            // segment, with f = 1.
                            if (walked + segLen < s) { walked += segLen; continue; }
                            double f = (s - walked) / segLen;
                            // Interpolation includes Z, so the tick starts at the line's own
                            // height.
                            pos = new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f,
                                              a.Z + (b.Z - a.Z) * f);
                            tangent = new Vector2d(b.X - a.X, b.Y - a.Y);
                            break;
                        }
                        double tlen = System.Math.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
                        if (tlen >= 1e-9)
                        {
                            // The unit left-hand normal (-ty, tx) is multiplied by the side sign.
                            // For example, tangent (3,4) with length 5 gives (-0.8, 0.6) for left
                            // or (0.8, -0.6) for right; q keeps pos.Z, so each tick is horizontal.
                            double nx = -tangent.Y / tlen * sideSign;
                            double ny = tangent.X / tlen * sideSign;
                            var q = new Point3d(pos.X + nx * tickLength, pos.Y + ny * tickLength, pos.Z);
                            var tick = new Line(pos, q) { Layer = SlopeTickLayer, LineWeight = LineWeight.LineWeight018 };
                            ms.AppendEntity(tick);
                            tr.AddNewlyCreatedDBObject(tick, true);
                            made++;
                        }
                        s += tickSpacing;
                    }
                }
                tr.Commit();
            }
            // The summary formats numbers with the invariant culture and at most two decimals,
            // regardless of the system locale.
            WriteLine($"[GEOVOL] Штрихи откоса: линий {lines.Count}, штрихов {made} " +
                      $"(шаг {tickSpacing.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} м, длина {tickLength.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} м, " +
                      $"{(sideSign > 0 ? "слева" : "справа")}), слой {SlopeTickLayer}.");
        }

        // Откос до заданной отметки: поверхность между бровкой (выбранная кривая или контур
        // поверхности) и заданной отметкой. Уклон и сторону, в которую строится откос,
        // задаёт пользователь. Если бровка пересекает отметку, откос строится по участкам.
        public static void BuildSlopeToElevationInteractive()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The document lock is held until the method returns, covering every transaction
            // below.
            using var _lock = doc.LockDocument();
            var ed = doc.Editor;
            var db = doc.Database;

            var namePr = new PromptStringOptions("\nИмя новой поверхности (откос до отметки): ") { AllowSpaces = true };
            var nameRes = ed.GetString(namePr);
            if (nameRes.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            // The name is trimmed, and an empty result is rejected before registry validation.
            string surfName = nameRes.StringResult?.Trim();
            if (string.IsNullOrEmpty(surfName))
            {
                WriteLine("[GEOVOL] Имя поверхности не может быть пустым.");
                return;
            }
            if (!SurfaceRegistry.ValidateSurfaceName(surfName, out string nameErr))
            {
                WriteLine($"[GEOVOL] Ошибка в имени «{surfName}»: {nameErr}");
                return;
            }

            // имя не должно быть занято (в любом слое) — чтобы REGEN показывал только нужную поверхность
            using (var trN = db.TransactionManager.StartTransaction())
            {
                // The existence check runs in its own short transaction before any further
                // prompts.
                bool taken = SurfaceRegistry.SurfaceExists(trN, db, surfName);
                trN.Commit();
                if (taken)
                {
                    WriteLine($"[GEOVOL] Поверхность «{surfName}» уже существует. Выберите другое имя или сначала удалите существующую.");
                    return;
                }
            }

            // A null name means the pick was cancelled; a non-empty handle means a surface contour
            // was chosen, which is then always treated as closed.
            var (borderName, borderHandle) = PickLineOrPerimeterSource(ed, db, doc, surfName,
    "\nУкажите линию (бровку), от которой строится откос: ", null,
    "\nОткос строится от [Линия/Поверхность] <Линия>: ",
    "От какой поверхности строится откос (её контур - бровка)");
            if (borderName == null) return;

            // Zero and negative target elevations are accepted.
            var tgtPr = new PromptDoubleOptions("\nОтметка, до которой строится откос: ") { AllowNegative = true, AllowZero = true };
            var tgtRes = ed.GetDouble(tgtPr);
            if (tgtRes.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            double targetElevation = tgtRes.Value;

            // бровка пересекает заданную отметку: откос строится отдельно для каждого участка
            {
                // Probe pass: split the border where it crosses the target elevation (a constant
                // function of the point). With two or more runs, each run is built through the
                // callback with its own ratio and side, and the method returns without the
                // single-surface prompts below.
                using (var probeZ = db.TransactionManager.StartTransaction())
                {
                    var pts = ReadCurveVertices(probeZ, db, borderName);
                    bool closed = !string.IsNullOrEmpty(borderHandle) || IsCurveClosed(probeZ, db, borderName);
                    var zRuns = SplitByZeroLine(pts, closed, _ => targetElevation, true, out int zStraight, out int zCurved);
                    probeZ.Commit();
                    // With zero or one run the reason is reported and the one-piece build
                    // continues.
                    if (zRuns.Count <= 1) ReportNoZeroSplit(zRuns, pts.Count, zCurved);
                    if (zRuns.Count > 1)
                    {
                        BuildZeroSplitSlopes(ed, db, surfName, pts, closed, zRuns, zStraight,
                            borderHandle != null ? borderName : null,
                            (tr, runName, runHandle, r, side) =>
                                RebuildSlopeSurfaceGeometry(tr, db, runName, runHandle, "",
                                    (targetElevation, r, side)));
                        RefreshSurfaceList();
                        return;
                    }
                }
            }

            // Null means cancelled or unparsable; the message has already been printed.
            double? ratio = PromptSlopeRatio(ed);
            if (ratio == null) return;
            double rVal = ratio.Value;

            var sidePr = new PromptPointOptions("\nУкажите сторону, в которую строится откос (клик сбоку от линии): ");
            var sideRes = ed.GetPoint(sidePr);
            if (sideRes.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            Point3d sidePoint = sideRes.Value;

            // The geometry rebuild runs inside the SurfaceWatcher.Suppress scope, which closes
            // after the commit.
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var source = ReadCurveVertices(tr, db, borderName);
                // With fewer than two vertices there is nothing to offset, so the empty
                // transaction is committed and the command stops.
                if (source.Count < 2)
                {
                    WriteLine("[GEOVOL] Ошибка: у указанной линии меньше 2 вершин — нечего откладывать откос.");
                    tr.Commit(); return;
                }
                bool closed = !string.IsNullOrEmpty(borderHandle) || IsCurveClosed(tr, db, borderName);
                // The picked point is compared against the vertex normals to get +1 or -1, which
                // travels in the tuple with the elevation and ratio.
                var normals = ComputeVertexNormals(source, closed);
                double sideSign = DetermineSideSign(source, normals, sidePoint, closed);

                var (triangles, count) = RebuildSlopeSurfaceGeometry(tr, db, surfName, borderName, "",
                    (targetElevation, rVal, sideSign), null, borderHandle);
                tr.Commit();
                // A null triangle count means the mesh could not be built; count still reports the
                // points.
                if (triangles.HasValue)
                    WriteLine($"[GEOVOL] Поверхность «{surfName}» (откос до отметки {targetElevation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}) построена: точек {count}, треугольников {triangles}.");
                else
                    WriteLine($"[GEOVOL] Поверхность «{surfName}»: не удалось построить сетку (точек: {count}) — см. сообщение выше.");
            }
            // The list is refreshed after the transaction has closed, on this one-piece path.
            RefreshSurfaceList();
        }
        // With AllowArbitraryInput the user may type an A:B ratio instead of a keyword;
        // PromptStatus.None (Enter) means the default ratio.
        internal static double? PromptSlopeRatio(Editor ed, string label = "")
        {
            // Keyword names are "U" plus the ratio text with ':' and '.' removed; for example, 2:1
            // becomes U21. The ratio text itself is the display name.
            var kw = new PromptKeywordOptions("\nУклон" + label + " [" + string.Join("/", DefaultSlopeRatios) + "] (или введите A:B) <" + DefaultSlopeRatios[0] + ">: ");
            foreach (string r in DefaultSlopeRatios)
            {
                string key = "U" + r.Replace(":", "").Replace(".", "");
                kw.Keywords.Add(key, key, r);
            }
            kw.Keywords.Default = "U" + DefaultSlopeRatios[0].Replace(":", "").Replace(".", "");
            kw.AllowNone = true;
            kw.AllowArbitraryInput = true;
            kw.AppendKeywordsToMessage = false;
            var res = ed.GetKeywords(kw);
            if (res.Status != PromptStatus.OK && res.Status != PromptStatus.None) { WriteLine("[GEOVOL] Отменено."); return null; }
            // Enter selects the first default ratio.
            string hint = res.Status == PromptStatus.None ? DefaultSlopeRatios[0] : res.StringResult;
            foreach (string r in DefaultSlopeRatios)
            {
                // Maps a keyword name back to its ratio text. Arbitrary typed input matches none
                // and passes through unchanged.
                if (hint == "U" + r.Replace(":", "").Replace(".", "")) hint = r;
            }
            string input;
            // The value Свой triggers a second prompt for an A:B string; any other hint goes
            // straight to the parser.
            if (hint == "Свой")
            {
                var so = new PromptStringOptions("\nУклон (формат A:B, например 3:2 — A м высоты на B м расстояния): ") { AllowSpaces = false };
                var sr = ed.GetString(so);
                if (sr.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return null; }
                input = sr.StringResult;
            }
            else
            {
                input = hint;
            }
            if (!TryParseSlopeRatio(input, out double parsed, out string err))
            {
                WriteLine("[GEOVOL] Ошибка: " + err);
                return null;
            }
            return parsed;  // ratio = rise / horizontal
        }
        /// <summary>
        /// Needs exactly one colon and two positive numbers, read with the invariant culture and
        /// with ',' accepted as the decimal mark. For example, "3:2" and "1,5:1" both give 1.5,
        /// while "0:1" and "1:2:3" are rejected.
        /// </summary>
        private static bool TryParseSlopeRatio(string input, out double ratio, out string error)
        {
            ratio = 0; error = "";
            if (string.IsNullOrWhiteSpace(input)) { error = "уклон не может быть пустым."; return false; }
            string[] parts = input.Split(':');
            if (parts.Length != 2
                || !double.TryParse(parts[0].Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double num)
                || !double.TryParse(parts[1].Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double den))
            {
                error = "не удалось разобрать «" + input + "» — ожидается формат A:B, например 1:1 или 2:1.";
                return false;
            }
            if (num <= 0 || den <= 0) { error = "оба числа уклона должны быть положительными."; return false; }
            ratio = num / den;
            return true;
        }

        // Per-vertex unit normals for a polyline: at an interior vertex, the normalised sum of the normals of the two adjacent segments (miter direction); an endpoint of an open polyline gets its single segment normal; for a closed polyline every vertex is treated as interior.
        internal static Vector2d[] ComputeVertexNormals(List<Point3d> source, bool closed = false)
        {
            int n = source.Count;
            var result = new Vector2d[n];
            for (int i = 0; i < n; i++)
            {
                // A single point never takes the closed branch, so both neighbours are null and
                // its normal is zero.
                Vector2d? nPrev = closed && n > 1
                    ? SegmentNormal(source[(i - 1 + n) % n], source[i])
                    : (i > 0 ? SegmentNormal(source[i - 1], source[i]) : (Vector2d?)null);
                Vector2d? nNext = closed && n > 1
                    ? SegmentNormal(source[i], source[(i + 1) % n])
                    : (i < n - 1 ? SegmentNormal(source[i], source[i + 1]) : (Vector2d?)null);
                // Opposite normals, as at a full reversal, cancel to zero and give a zero normal.
                // Two unit normals (1,0) and (0,1) give (0.707, 0.707), a direction only, not
                // scaled for the corner angle.
                Vector2d nSum = (nPrev ?? new Vector2d(0, 0)) + (nNext ?? new Vector2d(0, 0));
                result[i] = nSum.Length > 1e-9 ? nSum.GetNormal() : new Vector2d(0, 0);
            }
            return result;
        }

        // For each curve vertex: the unit offset directions (sideSign * normal) there. An endpoint of an open polyline, a vertex with a zero-length adjacent segment, or a vertex where the turn (cross product of the segment directions) is straight or has the sign opposite to sideSign (the concave side; normals point to the right of the line) gets ONE entry = the miter normal. Any other vertex (the convex side) gets a FAN of directions sweeping from the previous segment normal to the next one, spaced by about `arcStepDegrees` (at least 1 and at most 36 steps).
        internal static List<Vector2d[]> ComputeVertexOffsetFans(List<Point3d> source, double sideSign, bool closed = false, double arcStepDegrees = 15.0)
        {
            int n = source.Count;
            var result = new List<Vector2d[]>(n);
            if (n == 0) return result;
            // The step is clamped to at least 1 degree, so very small or negative requests cannot
            // make the fan count explode.
            double stepRad = Math.Max(1.0, arcStepDegrees) * Math.PI / 180.0;
            for (int i = 0; i < n; i++)
            {
                // For open curves these indices can fall outside the list at the ends, but they
                // are used only after both neighbour normals are known to exist.
                int prevIdx = closed ? (i - 1 + n) % n : i - 1;
                int nextIdx = closed ? (i + 1) % n : i + 1;
                Vector2d? nPrev = closed ? (n > 1 ? SegmentNormal(source[prevIdx], source[i]) : null) : (i > 0 ? SegmentNormal(source[i - 1], source[i]) : null);
                Vector2d? nNext = closed ? (n > 1 ? SegmentNormal(source[i], source[nextIdx]) : null) : (i < n - 1 ? SegmentNormal(source[i], source[i + 1]) : null);
                if (nPrev == null || nNext == null)
                {
                    Vector2d nSum = (nPrev ?? new Vector2d(0, 0)) + (nNext ?? new Vector2d(0, 0));
                    Vector2d miter = nSum.Length > 1e-9 ? nSum.GetNormal() : new Vector2d(0, 0);
                    result.Add(new[] { miter * sideSign });
                    continue;
                }
                var dPrev = new Vector2d(source[i].X - source[prevIdx].X, source[i].Y - source[prevIdx].Y);
                var dNext = new Vector2d(source[nextIdx].X - source[i].X, source[nextIdx].Y - source[i].Y);
                // A repeated point makes the turn direction undefined, so the miter is used
                // instead of a fan.
                if (dPrev.Length < 1e-9 || dNext.Length < 1e-9)
                {
                    Vector2d nSum = nPrev.Value + nNext.Value;
                    Vector2d miter = nSum.Length > 1e-9 ? nSum.GetNormal() : new Vector2d(0, 0);
                    result.Add(new[] { miter * sideSign });
                    continue;
                }
                dPrev = dPrev.GetNormal();
                dNext = dNext.GetNormal();
                // A positive cross product means a left turn. Multiplying by sideSign makes the
                // test positive only on the convex side, and the 1e-9 margin treats near-straight
                // joints as concave.
                double crossP = dPrev.X * dNext.Y - dPrev.Y * dNext.X;
                if (crossP * sideSign <= 1e-9)
                {
                    Vector2d nSum = nPrev.Value + nNext.Value;
                    Vector2d miter = nSum.Length > 1e-9 ? nSum.GetNormal() : new Vector2d(0, 0);
                    result.Add(new[] { miter * sideSign });
                    continue;
                }
                double a0 = Math.Atan2(nPrev.Value.Y, nPrev.Value.X);
                double end = Math.Atan2(nNext.Value.Y, nNext.Value.X);
                // Wrapping into (-π, π] makes the sweep take the short way between the two segment
                // normals.
                double delta = end - a0;
                while (delta > Math.PI) delta -= 2.0 * Math.PI;
                while (delta <= -Math.PI) delta += 2.0 * Math.PI;
                // For example, a 90° turn with a 15° step gives 6 steps and 7 directions; a 180°
                // turn with a 1° step is capped at 36 steps.
                int count = Math.Max(1, Math.Min(36, (int)Math.Ceiling(Math.Abs(delta) / stepRad)));
                var fan = new Vector2d[count + 1];
                for (int k = 0; k <= count; k++)
                {
                    double f = (double)k / count;
                    double ang = a0 + delta * f;
                    // Directions come from cos and sin, so every fan entry is a unit vector
                    // flipped by sideSign like the miter. The first and last entries point along
                    // the previous and next segment normals.
                    fan[k] = new Vector2d(Math.Cos(ang), Math.Sin(ang)) * sideSign;
                }
                result.Add(fan);
            }
            return result;
        }

        // Which side of the polyline to offset toward, judged from the picked point.
        internal static double DetermineSideSign(List<Point3d> source, Vector2d[] normals, Point3d sidePoint, bool closed = false)
        {
            // Only the named helper is called, with the same arguments; its ±1 result scales the
            // normals used by the surface rebuild.
            return SignOfSide(source, normals, sidePoint, closed);
        }
    }
}
