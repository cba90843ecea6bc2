/*
 * Deletes a cartogram from the drawing and its registry, and holds the geometry and drawing
 * helpers for cartogram regions. The polygon helpers work on (U, V, W) vertices in a local grid
 * frame, where W is the value integrated into volume. A polygon can be clipped to a cell by
 * successive half-plane cuts, split where W changes sign, and integrated into area, volume and
 * centroid. Atomic cell outlines are merged into region boundaries and drawn as closed polylines
 * and hatches, and a totals table is laid out in the local frame and moved into world space.
 * Numeric settings persist in the current user's registry as invariant-culture strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Microsoft.Win32;
using zenroZo;
using Autodesk.AutoCAD.Colors;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        public static void DeleteCartogramInteractive(string name)
        {
            // An empty name ends the method with a message before any document access, so nothing
            // is locked or read.
            if (string.IsNullOrEmpty(name))
            {
                WriteLine("[GEOVOL] Сначала выберите картограмму в списке.");
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The lock spans both transactions below, so the registry read, the selection and the
            // erase all run under one document lock.
            using (doc.LockDocument())
            {
                Database db = doc.Database;
                Editor ed = doc.Editor;
                List<string> layerNames;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // When the name is missing, the transaction is committed before the early
                    // return even though it only read.
                    if (!CartogramRegistry.CartogramExists(tr, db, name))
                    {
                        WriteLine($"[GEOVOL] Картограмма «{name}» не найдена в реестре.");
                        tr.Commit();
                        return;
                    }
                    string prefix = CartogramRegistry.GetLayerPrefix(tr, db, name);
                    tr.Commit();
                    // The first transaction is already committed here, so returning on a null
                    // prefix leaves the drawing unchanged.
                    if (prefix == null)
                    {
                        WriteLine($"[GEOVOL] У картограммы «{name}» не удалось прочитать префикс слоёв — удаление невозможно.");
                        return;
                    }
                    // Layer names come from the prefix alone, after the registry read, so the
                    // selection below depends on that prefix.
                    layerNames = CartogramRegistry.GetLayerNames(prefix);
                }
                var filterValues = new List<TypedValue>();
                // One layer needs a single LayerName filter term; several are wrapped in an "<OR"
                // … "OR>" group, so an entity on any of those layers matches.
                if (layerNames.Count == 1)
                    filterValues.Add(new TypedValue((int)DxfCode.LayerName, layerNames[0]));
                else
                {
                    filterValues.Add(new TypedValue((int)DxfCode.Operator, "<OR"));
                    foreach (string l in layerNames)
                        filterValues.Add(new TypedValue((int)DxfCode.LayerName, l));
                    filterValues.Add(new TypedValue((int)DxfCode.Operator, "OR>"));
                }
                PromptSelectionResult sel = ed.SelectAll(new SelectionFilter(filterValues.ToArray()));
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int erased = 0;
                    // A selection status other than OK means no entities were erased, yet the
                    // registry record is still deleted below and the message reports zero objects.
                    if (sel.Status == PromptStatus.OK)
                    {
                        foreach (ObjectId id in sel.Value.GetObjectIds())
                        {
                            // Ids already erased are skipped, so they are not opened for write or
                            // counted in the erased total.
                            if (id.IsErased) continue;
                            tr.GetObject(id, OpenMode.ForWrite).Erase();
                            erased++;
                        }
                    }
                    CartogramRegistry.DeleteCartogram(tr, db, name);
                    tr.Commit();
                    WriteLine(erased > 0
                        ? $"[GEOVOL] Картограмма «{name}» удалена ({erased} объектов стёрто, запись реестра удалена)."
                        : $"[GEOVOL] Картограмма «{name}» удалена (объектов на её слоях не найдено, запись реестра удалена).");
                }
            }
            // The list refresh runs after the lock is released and after the deleting transaction
            // has committed, so it sees the record already removed.
            RefreshSurfaceList();
        }

        // ---------- множество / полигоны ----------
        private static List<(double U, double V, double W)> ClipHalfPlane(List<(double U, double V, double W)> poly, bool isU, double threshold, bool keepGreaterEqual)
        {
            // An empty input is returned as the same list instance, not a copy.
            int n = poly.Count;
            if (n == 0) return poly;
            var res = new List<(double U, double V, double W)>();
            for (int i = 0; i < n; i++)
            {
                var cur = poly[i];
                // The previous vertex wraps to the last one when i is 0, so the edge from the last
                // vertex back to the first is also clipped.
                var prev = poly[(i - 1 + n) % n];
                double pv = isU ? cur.U : cur.V;
                double qv = isU ? prev.U : prev.V;
                // Points exactly on the threshold count as inside for both directions, so a vertex
                // lying on the line is kept.
                bool inCur  = keepGreaterEqual ? pv >= threshold : pv <= threshold;
                bool inPrev = keepGreaterEqual ? qv >= threshold : qv <= threshold;
                if (inCur)
                {
                    if (!inPrev)
                    {
                        // Entering edge: the crossing is added before the current vertex. Example,
                        // prev V=0, cur V=4, threshold 1, keepGreaterEqual: t=(1-0)/(4-0)=0.25, so
                        // the new point lies a quarter of the way along the edge, with U and W
                        // interpolated by the same t.
                        double t = (threshold - qv) / (pv - qv);
                        res.Add((prev.U + (cur.U - prev.U) * t,
                                 prev.V + (cur.V - prev.V) * t,
                                 prev.W + (cur.W - prev.W) * t));
                    }
                    res.Add(cur);
                }
                else if (inPrev)
                {
                    // Leaving edge: only the crossing point is added and the outside current
                    // vertex is dropped.
                    double t = (threshold - qv) / (pv - qv);
                    res.Add((prev.U + (cur.U - prev.U) * t,
                             prev.V + (cur.V - prev.V) * t,
                             prev.W + (cur.W - prev.W) * t));
                }
            }
            return res;
        }

        /// <summary>Делит полигон на подполигоны по ноль-линии (где W=0). Возвращает список подполигонов + нач/кон точек ноль-линии.</summary>
        private static (List<List<(double U, double V, double W)>> subs, (Point2d start, Point2d end)? zeroLine) SplitPolygonByZeroLine(List<(double U, double V, double W)> poly)
        {
            int n = poly.Count;
            if (n < 3) return (new List<List<(double U, double V, double W)>>(), null);

            // Zero is treated as positive, so a vertex with W exactly 0 never creates a crossing
            // against a positive neighbour.
            int Sign(double v) => v >= 0 ? 1 : -1;

            var crossings = new List<int>();
            // Edge i joins vertex i to vertex i+1, wrapping at the end, and is recorded when its
            // two W values fall on different sides.
            for (int i = 0; i < n; i++)
                if (Sign(poly[i].W) != Sign(poly[(i + 1) % n].W))
                    crossings.Add(i);

            if (crossings.Count == 0)
                return (new List<List<(double U, double V, double W)>> { poly }, null);
            // Any crossing count other than two (for example four) leaves the polygon unsplit and
            // reports no zero line.
            if (crossings.Count != 2)
                return (new List<List<(double U, double V, double W)>> { poly }, null);

            int i1 = crossings[0], i2 = crossings[1];

            (double U, double V, double W) Intersect((double U, double V, double W) p, (double U, double V, double W) q)
            {
                // t is where the linear W along the edge reaches 0. Example, p.W=1 and q.W=-1 give
                // t=1/2, the edge midpoint, and the result carries W=0.
                double t = -p.W / (q.W - p.W);
                return (p.U + (q.U - p.U) * t, p.V + (q.V - p.V) * t, 0.0);
            }

            var P1 = Intersect(poly[i1], poly[(i1 + 1) % n]);
            var P2 = Intersect(poly[i2], poly[(i2 + 1) % n]);

            var sub1 = new List<(double U, double V, double W)> { P1 };
            // sub1 runs from P1 through vertices i1+1..i2 to P2. Example, W=(1,1,-1,-1) gives
            // crossings at 1 and 3, so sub1 = P1, v2, v3, P2, all on the negative side.
            for (int idx = i1 + 1; idx <= i2; idx++)
                sub1.Add(poly[idx % n]);
            sub1.Add(P2);

            var sub2 = new List<(double U, double V, double W)> { P2 };
            // sub2 goes on from i2+1 around to i1 using idx up to i1+n with modulo, so it wraps
            // past the end. In the example it is P2, v0, v1, P1, the positive side.
            for (int idx = i2 + 1; idx <= i1 + n; idx++)
                sub2.Add(poly[idx % n]);
            sub2.Add(P1);

            var subs = new List<List<(double U, double V, double W)>> { sub1, sub2 };
            var zeroLine = (new Point2d(P1.U, P1.V), new Point2d(P2.U, P2.V));
            return (subs, zeroLine);
        }

        /// <summary>
        /// Splits the polygon into a fan of triangles from vertex 0, which matches the true area
        /// for convex polygons. Fewer than three vertices give zero area and volume.
        /// </summary>
        private static (double area, double vol) FanIntegrate(List<(double U, double V, double W)> poly)
        {
            int n = poly.Count;
            if (n < 3) return (0.0, 0.0);
            double totalArea = 0, vol = 0;
            var p0 = poly[0];
            for (int i = 1; i < n - 1; i++)
            {
                var pi = poly[i];
                var pj = poly[i + 1];
                // cross is twice the signed triangle area. Example, (0,0), (2,0), (0,2): cross =
                // 2·2 − 0·0 = 4, so the triangle area is 2.
                double cross = (pi.U - p0.U) * (pj.V - p0.V) - (pj.U - p0.U) * (pi.V - p0.V);
                double tri = Math.Abs(cross) / 2.0;
                totalArea += tri;
                // Each triangle adds its area times the mean of its three W values, which is the
                // exact volume under a plane through the three points.
                vol += tri * (p0.W + pi.W + pj.W) / 3.0;
            }
            return (totalArea, vol);
        }

        /// <summary>
        /// Same fan integration as FanIntegrate, plus an area-weighted centroid built from each
        /// triangle's vertex mean.
        /// </summary>
        private static (double area, double vol, double cx, double cy) FanIntegrateFull(List<(double U, double V, double W)> poly)
        {
            int n = poly.Count;
            if (n < 3) return (0.0, 0.0, 0, 0);
            double totalArea = 0, vol = 0, sumTriArea_x = 0, sumTriArea_y = 0;
            var p0 = poly[0];
            for (int i = 1; i < n - 1; i++)
            {
                var pi = poly[i];
                var pj = poly[i + 1];
                double cross = (pi.U - p0.U) * (pj.V - p0.V) - (pj.U - p0.U) * (pi.V - p0.V);
                double tri = Math.Abs(cross) / 2.0;
                totalArea += tri;
                vol += tri * (p0.W + pi.W + pj.W) / 3.0;
                sumTriArea_x += tri * (p0.U + pi.U + pj.U) / 3.0;
                sumTriArea_y += tri * (p0.V + pi.V + pj.V) / 3.0;
            }
            // With a near-zero total area the centroid falls back to vertex 0, so the division
            // never runs on a degenerate polygon.
            double cx = totalArea > 1e-12 ? sumTriArea_x / totalArea : p0.U;
            double cy = totalArea > 1e-12 ? sumTriArea_y / totalArea : p0.V;
            return (totalArea, vol, cx, cy);
        }

        // ---------- атомарные регионы ----------
        private static List<Point2d> ToUV(List<(double U, double V, double W)> poly)
        {
            // Drops W and keeps U, V as 2D points in the same order.
            var res = new List<Point2d>(poly.Count);
            foreach (var p in poly)
                res.Add(new Point2d(p.U, p.V));
            return res;
        }

        private static void EnsureCcw(List<Point2d> loop)
        {
            // Accumulates the shoelace sum, twice the signed area. A negative value means
            // clockwise order, and the list is reversed in place, changing the caller's list.
            double signedArea = 0.0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % n];
                signedArea += a.X * b.Y - b.X * a.Y;
            }
            if (signedArea < 0.0)
                loop.Reverse();
        }

        private static List<List<Point2d>> BuildRegionBoundaries(List<List<Point2d>> atoms)
        {
            // Points are keyed by coordinates rounded to 6 decimals, so vertices of neighbouring
            // atoms that differ only by tiny rounding are treated as the same point.
            static string Key(Point2d p) =>
                Math.Round(p.X, 6).ToString(CultureInfo.InvariantCulture) + "|" +
                Math.Round(p.Y, 6).ToString(CultureInfo.InvariantCulture);

            var result = new List<List<Point2d>>();
            if (atoms.Count == 0) return result;

            // Every atom is made counter-clockwise first, so an edge shared by two neighbouring
            // atoms appears once in each direction.
            foreach (var atom in atoms)
                EnsureCcw(atom);

            var edgeCounts = new Dictionary<(string a, string b), int>();
            var pointByKey = new Dictionary<string, Point2d>();

            foreach (var atom in atoms)
            {
                int m = atom.Count;
                for (int i = 0; i < m; i++)
                {
                    var a = atom[i];
                    var b = atom[(i + 1) % m];
                    string ka = Key(a), kb = Key(b);
                    // The point stored under a key is the last one seen with that key, which
                    // becomes the coordinate used in the output loop.
                    pointByKey[ka] = a;
                    pointByKey[kb] = b;
                    var k = (ka, kb);
                    if (edgeCounts.TryGetValue(k, out int c)) edgeCounts[k] = c + 1;
                    else edgeCounts[k] = 1;
                }
            }

            var directed = new Dictionary<string, Queue<string>>();
            int total = 0;
            foreach (var kv in edgeCounts)
            {
                var (a, b) = kv.Key;
                int cnt = kv.Value;
                // Opposite-direction copies of an edge cancel. Example, a→b seen once and b→a seen
                // once gives net 0, an interior edge; a→b alone gives net 1 and is kept as outer
                // boundary.
                int rev = edgeCounts.TryGetValue((b, a), out int r) ? r : 0;
                int net = cnt - rev;
                if (net <= 0) continue;
                if (!directed.TryGetValue(a, out var q))
                {
                    q = new Queue<string>();
                    directed[a] = q;
                }
                for (int i = 0; i < net; i++)
                {
                    q.Enqueue(b);
                    total++;
                }
            }

            var startKeys = new List<string>(directed.Keys);
            foreach (var startA in startKeys)
            {
                // Each pass takes edges out of the queues and follows them from startA until it
                // gets back there; a start point shared by several loops yields several
                // boundaries.
                while (directed.TryGetValue(startA, out var queue) && queue.Count > 0)
                {
                    var boundary = new List<Point2d> { pointByKey[startA] };
                    string currentA = startA;
                    bool closed = false;
                    // guard caps the walk at the total number of kept edges plus one, so a chain
                    // that never returns to startA still stops.
                    int guard = total + 1;
                    while (guard-- > 0)
                    {
                        if (!directed.TryGetValue(currentA, out var q) || q.Count == 0)
                            break;
                        string nextB = q.Dequeue();
                        if (nextB == startA)
                        {
                            closed = true;
                            break;
                        }
                        boundary.Add(pointByKey[nextB]);
                        currentA = nextB;
                    }
                    // Only chains that return to startA with at least three points are kept; the
                    // edges used by an unclosed chain are already taken out and are not retried.
                    if (closed && boundary.Count >= 3)
                        result.Add(boundary);
                }
            }
            return result;
        }

        private static void AddRegionPolylines(Transaction tr, BlockTableRecord space, List<List<Point2d>> loopsWorld, string layer, short colorIndex)
        {
            foreach (var loop in loopsWorld)
            {
                // Loops with fewer than three points are skipped; each remaining loop becomes its
                // own closed, straight-segment polyline at zero elevation.
                if (loop.Count < 3) continue;
                var p = new Polyline();
                for (int i = 0; i < loop.Count; i++)
                    p.AddVertexAt(i, loop[i], 0, 0, 0);
                p.Closed = true;
                p.Elevation = 0;
                p.Layer = layer;
                p.ColorIndex = colorIndex;
                space.AppendEntity(p);
                tr.AddNewlyCreatedDBObject(p, true);
            }
        }

        private static void AddRegionHatch(Transaction tr, BlockTableRecord space, List<List<Point2d>> loopsWorld, string layer, short colorIndex, bool solid, double step, double gridAngle)
        {
            if (loopsWorld.Count == 0) return;
            // The hatch is added to the space and the transaction before its pattern, layer
            // settings and loops are set.
            var h = new Hatch();
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.Layer = layer;
            h.ColorIndex = colorIndex;
            if (solid)
            {
                h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            }
            else
            {
                h.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
                // The ANSI31 lines are turned 45 degrees off the grid angle. The scale is step/10
                // with a floor of 0.05, so step 2 gives 0.2 and step 0.3 gives 0.05.
                h.PatternAngle = gridAngle + Math.PI / 4.0;
                h.PatternScale = Math.Max(step / 10.0, 0.05);
            }
            foreach (var loop in loopsWorld)
            {
                var pts = new Point2dCollection();
                foreach (var p in loop) pts.Add(p);
                var bulges = new DoubleCollection();
                // One zero bulge per vertex makes every loop edge a straight segment.
                foreach (var _ in loop) bulges.Add(0.0);
                h.AppendLoop(HatchLoopTypes.Default, pts, bulges);
            }
            h.EvaluateHatch(true);
        }

        private static void BuildColumnTotalsTable(Transaction tr, BlockTableRecord space, Database db, string layer,
            Point2d origin0, double angle, double minU, double minV, double step,
            List<int> includedCols, double[] colFill, double[] colCut,
            double totalFill, double totalCut, double cellTextHeight, string kartName,
            ObjectId obliqueTextStyleId)
        {
            // Column layout: 0 holds the cartogram name, 1 the fill or cut label, 2..NC+1 the
            // included grid columns, NC+2 the total label, NC+3 the total value. Example, NC=3:
            // TC=7, colVol=5 and the totals go in column 6.
            int NC = includedCols.Count;
            const int rowLabel = 0;
            int colVol = NC + 2;
            int TC = NC + 4;
            bool showFill = totalFill > 1e-6;
            bool showCut  = totalCut  > 1e-6;
            // When both totals are at or below 1e-6, both rows are still shown, so the table is
            // never empty.
            if (!showFill && !showCut) { showFill = true; showCut = true; }
            var rowList  = new List<bool>();
            if (showFill) rowList.Add(true);
            if (showCut)  rowList.Add(false);
            int R = rowList.Count;

            double leftColWidth = Math.Max(step * 0.25, 0.25);
            double rightColWidth = Math.Max(step * 0.6, 0.6);
            double cellCol = Math.Max(step * 0.2, 0.35);
            var table = new Table();
            table.TableStyle = zenroZoStyles.EnsureTableStyle(tr, db, "zenroZo_Таблицы");
            table.SetSize(R, TC);
            // The top row cells are unmerged so every cell can take its own text.
            table.UnmergeCells(CellRange.Create(table, 0, 0, 0, TC - 1));
            for (int r = 0; r < R; r++)
            {
                table.Rows[r].Style = "_DATA";
            }
            table.SetRowHeight(cellCol);
            table.SetColumnWidth(step);
            table.Columns[0].Width = leftColWidth;
            table.Columns[1].Width = rightColWidth;
            table.Columns[TC - 2].Width = leftColWidth;
            table.Columns[TC - 1].Width = rightColWidth;
            table.Layer = layer;

            for (int r = 0; r < R; r++)
                for (int c = 0; c < TC; c++)
                    table.Cells[r, c].TextHeight = cellTextHeight;

            // With two rows the name and the total label are split over the rows; with one row
            // that row is doubled in height and \P puts "м³" on a second line.
            if (R == 2)
            {
                table.Cells[0, rowLabel].TextString = kartName;
                table.Cells[1, rowLabel].TextString = "м³";
                table.Cells[0, colVol].TextString = "Всего,";
                table.Cells[1, colVol].TextString = "м³";
            }
            else
            {
                table.Rows[0].Height = cellCol * 2.0;
                table.Cells[0, rowLabel].TextString = kartName + @"\Pм³";
                table.Cells[0, colVol].TextString = @"Всего,\Pм³";
            }
            for (int r = 0; r < R; r++)
            {
                bool fill = rowList[r];
                table.Cells[r, 1].TextString = fill ? "Насыпь (+)" : "Выемка (–)";
                for (int k = 0; k < NC; k++)
                {
                    int i = includedCols[k];
                    double val = fill ? colFill[i] : colCut[i];
                    // Values are indexed by the real grid column i, not by the position k, so
                    // colFill and colCut must be long enough for every listed column.
                    table.Cells[r, k + 2].TextString = val.ToString("0.#");
                    if (obliqueTextStyleId != ObjectId.Null)
                        table.Cells[r, k + 2].TextStyleId = obliqueTextStyleId;
                }
                table.Cells[r, TC - 1].TextString = (fill ? totalFill : totalCut).ToString("0.#");
                if (obliqueTextStyleId != ObjectId.Null)
                    table.Cells[r, TC - 1].TextStyleId = obliqueTextStyleId;
            }
            for (int r = 0; r < R; r++)
                for (int c = 0; c < TC; c++)
                    table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;

            double offset = Math.Max(step * 0.3, 0.5);
            // The position is in the local U, V frame, left of minU by the two label column widths
            // and below minV by the offset.
            table.Position = new Point3d(minU - leftColWidth - rightColWidth, minV - offset, 0);
            table.GenerateLayout();
            space.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);

            // In the product the rotation about the origin comes before the shift to origin0,
            // which takes local grid coordinates into world coordinates.
            var mat = Matrix3d.Displacement(new Vector3d(origin0.X, origin0.Y, 0)) * Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
            table.TransformBy(mat);
        }

        // ============================ ПЕРСИСТ РЕГИСТРА ============================
        private static double KartRegGetDouble(string name, double def)
        {
            // A missing key, a value that is not a string, a parse failure or any exception gives
            // the default.
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(KartRegPath);
                if (rk?.GetValue(name) is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    return v;
            }
            catch { }
            return def;
        }

        private static void KartRegSetDouble(string name, double value)
        {
            try
            {
                // The value is written as an invariant-culture string, matching the parse in
                // KartRegGetDouble; any failure is ignored.
                using var rk = Registry.CurrentUser.CreateSubKey(KartRegPath);
                rk.SetValue(name, value.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        private static string SanitizeFragment(string s)
        {
            var sb = new StringBuilder();
            // Every character in this set becomes an underscore and the rest are copied; for
            // example "A/B:1" becomes "A_B_1".
            const string forbidden = @"<>/\"":;?*|,=`";
            foreach (char ch in s)
                sb.Append(forbidden.IndexOf(ch) >= 0 ? '_' : ch);
            return sb.ToString();
        }

        /// <summary>
        /// Both the English and the Russian command names run the same method.
        /// </summary>
        [CommandMethod("GEOVOLFILLHOLES")]
        [CommandMethod("ЗАПОЛНИТЬОТВЕРСТИЯ")]
        public void CmdFillHoles()
        {
            // The work is passed to SafeRun together with a Russian title instead of being called
            // directly.
            SafeRun("Заполнить отверстия", FillHoles);
        }
    }
}
