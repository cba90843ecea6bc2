/*
 * Supports a command that builds a middle surface between an existing and a design surface, and
 * the plan-view geometry that goes with it. Both seeding helpers write into a shared candidates
 * dictionary keyed by XY rounded to 6 decimals, so a point found twice is stored once and the
 * first one wins. One seeder samples boundary loops at a fixed step and the other samples triangle
 * edges that belong to only one face. TryResolveWorkBoundaryDomain reads the "WORK" boundary
 * applied to each surface and picks one of them, their common outline or their intersection
 * chains. The polygon helpers below it (shoelace area, ray casting, edge tolerance, segment and
 * polygon intersection) serve that choice. BuildMidSurfaceInteractive asks for the two surfaces
 * and a name, checks the name, and builds the geometry inside a suppressed watcher scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms.Integration;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using WinForms = System.Windows.Forms;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        /// <summary>
        /// Each loop is treated as closed, because j starts at the last index and the closing edge
        /// runs from last to first. Each edge is cut into count parts, and points are placed at
        /// k/count for k = 0..count-1, so the start vertex is included and the end vertex is left
        /// to the next edge. For example, a length of 10 with step 3 gives ceil(3.33) = 4, so
        /// points fall at 0, 2.5, 5 and 7.5 along the edge.
        /// </summary>
        private static void AddDomainLoopSeedPoints(List<List<Point2d>> domainLoopsWorld, double step, Dictionary<string, Point3d> candidates)
        {
            // A null loop list or a non-positive step adds nothing and leaves candidates
            // untouched.
            if (domainLoopsWorld == null || step <= 0.0) return;
            foreach (List<Point2d> loop in domainLoopsWorld)
            {
                int j = loop.Count - 1;
                for (int i = 0; i < loop.Count; j = i++)
                {
                    Point2d a = loop[j];
                    Point2d b = loop[i];
                    // The -1e-9 stops an exact multiple from rounding up, so a length of 9 with
                    // step 3 gives 3 parts, not 4. Max(1, …) makes a zero-length edge still add
                    // its start vertex.
                    int count = Math.Max(1, (int)Math.Ceiling(a.GetDistanceTo(b) / step - 1e-9));
                    for (int k = 0; k < count; k++)
                    {
                        double x = a.X + (b.X - a.X) * k / count;
                        double y = a.Y + (b.Y - a.Y) * k / count;
                        // The signature uses the same rounded-XY form as the other seeder, so a
                        // point that both methods produce lands on one key. ToString follows the
                        // current culture.
                        string sig = Math.Round(x, 6).ToString() + "|" + Math.Round(y, 6).ToString();
                        if (!candidates.ContainsKey(sig))
                            candidates[sig] = new Point3d(x, y, 0.0);
                    }
                }
            }
        }

        // ---- Контур ПОВЕРХНОСТИ: петли рёбер, встречающихся ровно один раз (там,
        //      где кончается лента треугольников). Нужен, чтобы не ставить контрольные
        //      точки сверх фактически триангулированной области. ----
        internal static List<Point2d> SurfaceOutlineXY(Transaction tr, Database db, List<string> faceHandles)
        {
            // Vertices and edges are identified by rounded XY strings, and an edge key puts its
            // two vertex keys in ordinal order, so A→B and B→A are one edge. An edge counted once
            // lies on the edge of the triangulated area. Those edges are walked into chains, and
            // the chain with the largest absolute area is returned. The result is null when no
            // chain reaches 3 points.
            string Key(Point3d p) => Math.Round(p.X, 6) + "|" + Math.Round(p.Y, 6);
            var pts = new Dictionary<string, Point2d>();
            var edges = new Dictionary<string, (string A, string B, int Count)>();
            string EKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "#" + b : b + "#" + a;
            foreach (string h in faceHandles)
            {
                if (!TryHandleToId(db, h, out ObjectId id)) continue;
                if (id.IsErased) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is Face face)) continue;
                // Only vertices 0–2 are read, so each Face is taken as a triangle and a fourth
                // corner is ignored.
                Point3d[] v = { face.GetVertexAt(0), face.GetVertexAt(1), face.GetVertexAt(2) };
                for (int k = 0; k < 3; k++)
                {
                    string ka = Key(v[k]);
                    string kb = Key(v[(k + 1) % 3]);
                    // An edge whose ends coincide in plan is skipped. Otherwise it would be
                    // counted as a spurious edge used only once.
                    if (ka == kb) continue;
                    pts[ka] = new Point2d(v[k].X, v[k].Y);
                    pts[kb] = new Point2d(v[(k + 1) % 3].X, v[(k + 1) % 3].Y);
                    string ek = EKey(ka, kb);
                    // When the key is absent, prev is the default tuple (null, null, 0). The first
                    // orientation seen is then kept and the count becomes 1. An edge shared by two
                    // triangles reaches Count 2 and is treated as interior.
                    edges.TryGetValue(ek, out var prev);
                    edges[ek] = (prev.A ?? ka, prev.B ?? kb, prev.Count + 1);
                }
            }
            // Only edges with Count == 1 enter the adjacency, so each vertex links to its
            // neighbours along the outline.
            var adj = new Dictionary<string, List<string>>();
            foreach (var e in edges.Values)
            {
                if (e.Count != 1) continue;
                if (!adj.TryGetValue(e.A, out var la)) adj[e.A] = la = new List<string>();
                if (!adj.TryGetValue(e.B, out var lb)) adj[e.B] = lb = new List<string>();
                la.Add(e.B);
                lb.Add(e.A);
            }
            var visited = new HashSet<string>();
            List<Point2d> best = null;
            double bestArea = 0.0;
            foreach (string startKey in adj.Keys)
            {
                if (visited.Contains(startKey)) continue;
                var loop = new List<Point2d>();
                string prev = "";
                string curr = startKey;
                // The walk takes the first neighbour that is not the previous vertex and not yet
                // visited, and it ends when none is left. Where more than two outline edges meet
                // at a vertex, the branches not taken are started later from their own keys.
                while (true)
                {
                    visited.Add(curr);
                    loop.Add(pts[curr]);
                    string next = null;
                    foreach (string k2 in adj[curr])
                        if (k2 != prev && !visited.Contains(k2)) { next = k2; break; }
                    if (next == null) break;
                    prev = curr;
                    curr = next;
                }
                // Chains of 1–2 points cannot form an area. Keeping only the largest area drops
                // holes and smaller islands.
                if (loop.Count < 3) continue;
                double area = Math.Abs(PolygonSignedArea(loop));
                if (area > bestArea) { bestArea = area; best = loop; }
            }
            return best;
        }

        /// <summary>
        /// Only the inner vertices are tested, each of which must lie inside outer or on its edge.
        /// An inner edge that leaves outer between two vertices still passes, and an empty inner
        /// loop returns true.
        /// </summary>
        internal static bool LoopInsideLoop(List<Point2d> inner, List<Point2d> outer)
        {
            var outerLoops = new List<List<Point2d>> { outer };
            foreach (Point2d p in inner)
                if (!PointInAnyLoop(p, outerLoops)) return false;
            return true;
        }

        /// <summary>
        /// Outline edges are found by the same count-once rule as SurfaceOutlineXY, but the
        /// first-seen 3D endpoints are kept. Only interior points k = 1..n-1 are added, so the
        /// vertices themselves are not seeded. For example, a length of 10 with step 4 gives n = 3
        /// and points at 3.33 and 6.67. An edge no longer than step gives n = 1 and adds nothing.
        /// </summary>
        private static void AddFreeEdgeSeedPoints(Transaction tr, Database db, List<string> faceHandles, double step, Dictionary<string, Point3d> candidates)
        {
            if (step <= 0.0) return;
            var edgeSeg = new Dictionary<string, (Point3d A, Point3d B, int Count)>();
            string EKey(Point3d a, Point3d b)
            {
                string ka = Math.Round(a.X, 6) + "|" + Math.Round(a.Y, 6);
                string kb = Math.Round(b.X, 6) + "|" + Math.Round(b.Y, 6);
                if (ka == kb) return null;
                return string.CompareOrdinal(ka, kb) < 0 ? ka + "#" + kb : kb + "#" + ka;
            }
            foreach (string h in faceHandles)
            {
                if (!TryHandleToId(db, h, out ObjectId id)) continue;
                if (id.IsErased) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is Face face)) continue;
                Point3d[] v = { face.GetVertexAt(0), face.GetVertexAt(1), face.GetVertexAt(2) };
                for (int k = 0; k < 3; k++)
                {
                    Point3d A = v[k];
                    Point3d B = v[(k + 1) % 3];
                    string key = EKey(A, B);
                    if (key == null) continue;
                    // A repeat only raises the count, so the stored A and B stay those of the
                    // first face that listed the edge.
                    edgeSeg[key] = edgeSeg.TryGetValue(key, out var prev) ? (prev.A, prev.B, prev.Count + 1) : (A, B, 1);
                }
            }
            foreach (var e in edgeSeg.Values)
            {
                if (e.Count != 1) continue;
                double len = new Point2d(e.A.X, e.A.Y).GetDistanceTo(new Point2d(e.B.X, e.B.Y));
                int n = Math.Max(1, (int)Math.Ceiling(len / step - 1e-9));
                for (int k = 1; k < n; k++)
                {
                    double x = e.A.X + (e.B.X - e.A.X) * k / n;
                    double y = e.A.Y + (e.B.Y - e.A.Y) * k / n;
                    string sig = Math.Round(x, 6).ToString() + "|" + Math.Round(y, 6).ToString();
                    if (!candidates.ContainsKey(sig))
                        candidates[sig] = new Point3d(x, y, 0.0);
                }
            }
        }

        /// <summary>
        /// The result depends on which surfaces have a boundary. With no boundaries,
        /// domainLoopsWorld stays null, meaning no boundary filter. With one boundary, that one is
        /// used. With both, a coinciding pair gives the shared outline, one lying inside the other
        /// gives the inner one, and partial overlap gives the intersection chains. It returns false
        /// only when both boundaries exist and do not intersect. needNewPolyline is set only in the
        /// partial-overlap case.
        /// </summary>
        private static bool TryResolveWorkBoundaryDomain(Transaction tr, Database db, string existingName, string designName, out List<List<Point2d>> domainLoopsWorld, out bool needNewPolyline, out string info, out string error)
        {
            domainLoopsWorld = null;
            needNewPolyline = false;
            info = "";
            error = "";

            // A boundary that is open or has fewer than 3 points reads as null below and is
            // handled like a missing boundary.
            string boundA = FindAppliedWorkBoundaryName(tr, db, existingName);
            string boundB = FindAppliedWorkBoundaryName(tr, db, designName);
            List<Point2d> polyA = boundA != null ? ReadBoundaryPolygonXY(tr, db, boundA) : null;
            List<Point2d> polyB = boundB != null ? ReadBoundaryPolygonXY(tr, db, boundB) : null;

            if (polyA == null && polyB == null)
            {
                info = "граница расчёта - край поверхностей (там, где кончается одна из них).";
                return true;                       // без фильтра по границе
            }
            if (polyA == null || polyB == null)
            {
                var single = polyA ?? polyB;
                string name = boundA ?? boundB;
                domainLoopsWorld = new List<List<Point2d>> { single };
                info = $"«ГраницаРабот» назначена только одной из двух поверхностей («{name}») — используется она.";
                return true;
            }
            // Coincidence is checked before any area work, so two identical outlines with
            // different vertex starts or directions are not sent through clipping.
            if (PolygonsCoincide(polyA, polyB))
            {
                domainLoopsWorld = new List<List<Point2d>> { polyA };
                info = $"«ГраницыРабот» «{boundA}» и «{boundB}» совпадают — используется общая граница.";
                return true;
            }

            double areaA = Math.Abs(PolygonSignedArea(polyA));
            double areaB = Math.Abs(PolygonSignedArea(polyB));
            var inter = PolygonIntersection(polyA, polyB);
            if (inter.Count == 0)
            {
                error = $"«ГраницыРабот» «{boundA}» и «{boundB}» не пересекаются в плане — общей области нет, объём считать не по чему.";
                return false;
            }

            double interArea = 0.0;
            foreach (var piece in inter) interArea += Math.Abs(PolygonSignedArea(piece));
            // The 0.9999 factor absorbs clipping round-off. For example, with areaA = 100 and
            // interArea = 99.995, A counts as lying inside B. A is tested first, so when both
            // tests would pass, polyA is chosen.
            if (interArea >= areaA * 0.9999)
            {
                domainLoopsWorld = new List<List<Point2d>> { polyA };
                info = $"«ГраницаРабот» «{boundA}» целиком внутри «{boundB}» — используется меньшая «{boundA}».";
                return true;
            }
            if (interArea >= areaB * 0.9999)
            {
                domainLoopsWorld = new List<List<Point2d>> { polyB };
                info = $"«ГраницаРабот» «{boundB}» целиком внутри «{boundA}» — используется меньшая «{boundB}».";
                return true;
            }

            // Partial overlap can yield several disjoint chains, and all of them become the
            // domain.
            domainLoopsWorld = inter;
            needNewPolyline = true;
            info = $"«ГраницыРабот» «{boundA}» и «{boundB}» пересекаются по периметру — построена новая граница по контуру пересечения ({inter.Count} шт.).";
            return true;
        }

        private static string FindAppliedWorkBoundaryName(Transaction tr, Database db, string surfaceName)
        {
            // The first applied boundary whose type is "WORK" is returned, in the order the
            // registry lists them. Any further WORK boundaries are ignored.
            foreach (string bName in SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName))
                if (BoundaryRegistry.GetType(tr, db, bName) == "WORK")
                    return bName;
            return null;
        }

        private static List<Point2d> ReadBoundaryPolygonXY(Transaction tr, Database db, string boundaryName)
        {
            (List<Point3d> Pts, bool Closed)? live = BoundaryRegistry.GetLiveGeometry(tr, db, boundaryName);
            if (live == null) return null;
            // Z is dropped and each vertex is kept in order as an XY point.
            List<Point3d> pts = live.Value.Pts;
            if (!live.Value.Closed || pts.Count < 3) return null;
            var result = new List<Point2d>(pts.Count);
            foreach (Point3d p in pts) result.Add(new Point2d(p.X, p.Y));
            return result;
        }

        /// <summary>
        /// Each vertex of b within 1e-4 of a[0] is tried as a start, and the rest is compared both
        /// forward and backward. For example, a = [P,Q,R] and b = [R,Q,P] fail forward from start =
        /// 2 but match backward as b[2], b[1], b[0]. Polygons with different vertex counts return
        /// false even if they have the same shape.
        /// </summary>
        private static bool PolygonsCoincide(List<Point2d> a, List<Point2d> b)
        {
            if (a.Count != b.Count) return false;
            int n = a.Count;
            for (int start = 0; start < n; start++)
            {
                if (a[0].GetDistanceTo(b[start]) > 1e-4) continue;
                bool same = true;
                bool rev = true;
                for (int k = 0; k < n; k++)
                {
                    if (same && a[k].GetDistanceTo(b[(start + k) % n]) > 1e-4) same = false;
                    // C# % can be negative, so adding n before a second % keeps the reverse index
                    // in 0..n-1.
                    if (rev && a[k].GetDistanceTo(b[((start - k) % n + n) % n]) > 1e-4) rev = false;
                    if (!same && !rev) break;
                }
                if (same || rev) return true;
            }
            return false;
        }

        // ---- Геометрические примитивы полигонов (проекция XY) ----

        // Знаковая площадь (формула шнурка): > 0 – контур против часовой стрелки.
        private static double PolygonSignedArea(List<Point2d> poly)
        {
            // For the square (0,0),(1,0),(1,1),(0,1), the cross terms are 0, 1, 1 and 0, summing
            // to 2, which halves to area 1. A clockwise order gives -1.
            double s = 0.0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d a = poly[i];
                Point2d b = poly[(i + 1) % n];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2.0;
        }

        private static List<Point2d> EnsureCcwCopy(List<Point2d> poly)
        {
            // A counter-clockwise or zero-area input is returned as the same list instance. Only a
            // clockwise input is copied and reversed.
            if (PolygonSignedArea(poly) < 0.0)
            {
                var copy = new List<Point2d>(poly);
                copy.Reverse();
                return copy;
            }
            return poly;
        }

        private static bool PointInPolygon(Point2d pt, List<Point2d> poly)
        {
            bool inside = false;
            int n = poly.Count;
            // This is ray casting toward +X, where each edge crossing the horizontal line through
            // pt flips inside. The half-open test (Y > pt.Y) != … skips horizontal edges, which
            // avoids dividing by zero, and counts a shared vertex once. Points lying exactly on an
            // edge may land either way, which is why PointInAnyLoop checks PointOnLoopEdge first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point2d pi = poly[i];
                Point2d pj = poly[j];
                if ((pi.Y > pt.Y) != (pj.Y > pt.Y) &&
                    pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        private static bool PointInAnyLoop(Point2d pt, List<List<Point2d>> loops)
        {
            // Checking the edge tolerance first makes points on a loop's border count as inside.
            foreach (List<Point2d> poly in loops)
                if (PointOnLoopEdge(pt, poly) || PointInPolygon(pt, poly))
                    return true;
            return false;
        }

        private static bool PointOnLoopEdge(Point2d pt, List<Point2d> loop)
        {
            // pt is projected onto each segment, t is clamped to [0,1], and the squared distance
            // to the nearest point is compared with (1e-7)². A segment whose ends coincide gets t
            // = 0, so the distance is measured to that vertex.
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                Point2d pi = loop[i];
                Point2d pj = loop[j];
                double dx = pj.X - pi.X;
                double dy = pj.Y - pi.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 < 1e-18 ? 0.0 : ((pt.X - pi.X) * dx + (pt.Y - pi.Y) * dy) / len2;
                t = Math.Max(0.0, Math.Min(1.0, t));
                double ex = pt.X - (pi.X + t * dx);
                double ey = pt.Y - (pi.Y + t * dy);
                if (ex * ex + ey * ey <= 1e-7 * 1e-7) return true;
            }
            return false;
        }

        // Пересечение двух ОТРЕЗКОВ (t – на [p0,p1], s – на [a,b], оба в [0..1]).
        private static bool TrySegSegIntersect(Point2d p0, Point2d p1, Point2d a, Point2d b,
                                               out double t, out double s, out Point2d pt)
        {
            t = s = 0;
            pt = default(Point2d);
            // Both segments are solved as p0 + t·e = a + s·f by Cramer's rule. For example, p0 =
            // (0,0), p1 = (2,0), a = (1,-1), b = (1,1) give denom = 4, t = 0.5, s = 0.5 and pt =
            // (1,0). Collinear overlaps hit the parallel exit and are not reported.
            double ex = p1.X - p0.X, ey = p1.Y - p0.Y;
            double fx = b.X - a.X, fy = b.Y - a.Y;
            double denom = ex * fy - ey * fx;
            if (Math.Abs(denom) < 1e-12) return false; // параллельны
            double dx = a.X - p0.X, dy = a.Y - p0.Y;
            t = (dx * fy - dy * fx) / denom;
            s = (dx * ey - dy * ex) / denom;
            // The 1e-9 margin accepts touches at segment ends, and clamping then keeps t and s
            // inside [0,1].
            if (t < -1e-9 || t > 1.0 + 1e-9 || s < -1e-9 || s > 1.0 + 1e-9) return false;
            t = Math.Max(0.0, Math.Min(1.0, t));
            s = Math.Max(0.0, Math.Min(1.0, s));
            pt = new Point2d(p0.X + t * ex, p0.Y + t * ey);
            return true;
        }

        // Пересечение двух простых полигонов в плане. Результат – список РАЗОМКНУТЫХ
        // цепочек (первая точка не повторяется). Пустой результат – не пересекаются вообще.
        private static List<List<Point2d>> PolygonIntersection(List<Point2d> polyA0, List<Point2d> polyB0)
        {
            // Both contours are made counter-clockwise so that segments kept from each run the
            // same way around the overlap. The chaining below depends on that, since it links a
            // segment's end b to another segment's start a.
            List<Point2d> A = EnsureCcwCopy(polyA0);
            List<Point2d> B = EnsureCcwCopy(polyB0);
            int nA = A.Count;
            int nB = B.Count;

            // Точки пересечения на каждом ребре обоих контуров (вдоль ребра – по параметру t).
            var xA = new List<(double t, Point2d p)>[nA];
            var xB = new List<(double t, Point2d p)>[nB];
            for (int i = 0; i < nA; i++) xA[i] = new List<(double, Point2d)>();
            for (int i = 0; i < nB; i++) xB[i] = new List<(double, Point2d)>();
            // Every crossing is recorded on both edges, with t along A's edge and s along B's, so
            // both contours can be split at the same points.
            for (int ia = 0; ia < nA; ia++)
            {
                Point2d p0 = A[ia];
                Point2d p1 = A[(ia + 1) % nA];
                for (int ib = 0; ib < nB; ib++)
                {
                    Point2d q0 = B[ib];
                    Point2d q1 = B[(ib + 1) % nB];
                    double t, s;
                    Point2d pc;
                    if (!TrySegSegIntersect(p0, p1, q0, q1, out t, out s, out pc)) continue;
                    xA[ia].Add((t, pc));
                    xB[ib].Add((s, pc));
                }
            }

            // Контуры с добавленными точками пересечения.
            List<Point2d> augA = BuildAugmented(A, xA);
            List<Point2d> augB = BuildAugmented(B, xB);

            // Сегменты, середина которых попала внутрь ДРУГОГО полигона.
            var segs = new List<(Point2d a, Point2d b)>();
            // A sub-segment is kept when its midpoint is inside the other polygon by ray casting
            // alone, with no edge tolerance.
            void CollectKept(List<Point2d> aug, List<Point2d> other)
            {
                int k = aug.Count;
                if (k < 2) return;
                for (int i = 0; i < k; i++)
                {
                    Point2d a = aug[i];
                    Point2d b = aug[(i + 1) % k];
                    if (!PointInPolygon(new Point2d((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0), other)) continue;
                    segs.Add((a, b));
                }
            }
            CollectKept(augA, B);
            CollectKept(augB, A);

            var result = new List<List<Point2d>>();
            // Chains start from any unused segment and follow the first unused segment that starts
            // within 1e-6 of the current end. A chain stops on returning to its start, when no
            // segment continues it, or when the guard passes segs.Count + 5. The closing point is
            // not repeated, and chains with fewer than 3 points are dropped.
            if (segs.Count > 0)
            {
                var used = new bool[segs.Count];
                for (int s = 0; s < segs.Count; s++)
                {
                    if (used[s]) continue;
                    var chain = new List<Point2d> { segs[s].a };
                    Point2d cur = segs[s].b;
                    used[s] = true;
                    int guard = 0;
                    while (cur.GetDistanceTo(chain[0]) > 1e-6 && guard++ < segs.Count + 5)
                    {
                        chain.Add(cur);
                        int next = -1;
                        for (int j = 0; j < segs.Count; j++)
                            if (!used[j] && segs[j].a.GetDistanceTo(cur) < 1e-6) { next = j; break; }
                        if (next < 0) break;
                        used[next] = true;
                        cur = segs[next].b;
                    }
                    if (chain.Count >= 3) result.Add(chain);
                }
            }
            return result;
        }

        private static void AddClosedLoopPolyline(Transaction tr, BlockTableRecord space, List<Point2d> loopXY, string layer, short colorIndex)
        {
            // Fewer than 3 points add nothing. Otherwise the loop becomes a closed simple
            // Polyline3d at Z = 0 on the given layer and colour, appended to space and registered
            // with tr. space must already be open for write.
            if (loopXY.Count < 3) return;
            var col = new Point3dCollection();
            foreach (Point2d p in loopXY)
                col.Add(new Point3d(p.X, p.Y, 0.0));

            var pl = new Polyline3d(Poly3dType.SimplePoly, col, true);
            pl.Layer = layer;
            pl.ColorIndex = colorIndex;
            space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        // ---- Построение средней поверхности между существующей (земля) и проектной
        //      поверхностями с запросами имён у пользователя ----
        public static void BuildMidSurfaceInteractive()
        {
            // The document stays locked for the whole command, because the build step writes to
            // the database.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;
                List<string> names;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    names = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                    tr.Commit();
                }
                // At least two top-level surfaces are required before any prompt is shown.
                if (names.Count < 2)
                {
                    WriteLine("[GEOVOL] Нужны две построенные поверхности - существующая и проектная.");
                    return;
                }

                string exName = PickTargetSurface(ed, db, names, null, "Целевая", "Существующая поверхность (земля)", true);
                if (exName == null) return;
                string dName = PickTargetSurface(ed, db, names, exName, "Целевая", "Проектная поверхность", true);
                if (dName == null) return;

                string suggested = exName + "_" + dName + "_средняя";
                var pso = new PromptStringOptions("\nИмя новой (средней) поверхности <" + suggested + ">: ")
                {
                    AllowSpaces = true
                };
                PromptResult pr = ed.GetString(pso);
                // Pressing Enter gives PromptStatus.None and is accepted. Any other non-OK status
                // cancels the command.
                if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                // An empty or whitespace answer falls back to the suggestion. For example, "A" and
                // "B" give "A_B_средняя".
                string name = (pr.Status == PromptStatus.None || string.IsNullOrWhiteSpace(pr.StringResult))
                                ? suggested : pr.StringResult.Trim();

                if (!SurfaceRegistry.ValidateSurfaceName(name, out string nameError))
                {
                    WriteLine("[GEOVOL] Ошибка: " + nameError);
                    return;
                }
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The name is checked in its own transaction before any geometry is built, and
                    // a clash ends the command without changes.
                    if (SurfaceRegistry.SurfaceExists(tr, db, name))
                    {
                        WriteLine("[GEOVOL] Поверхность «" + name + "» уже существует — выберите другое имя.");
                        tr.Commit();
                        return;
                    }
                    tr.Commit();
                }

                // Registry and geometry changes are made with SurfaceWatcher.Suppress active. The
                // transaction is committed even when faceCount is null, which the message reports
                // as saved in the registry but without a mesh.
                using (SurfaceWatcher.Suppress())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        (int? faceCount, int vertexCount) result = RebuildMidSurfaceGeometry(tr, db, name, exName, dName);
                        int? faceCount = result.faceCount;
                        tr.Commit();
                        WriteLine(faceCount.HasValue
                            ? $"[GEOVOL] «{name}» построена: треугольников {faceCount}, точек {result.vertexCount} (средняя между «{exName}» и «{dName}»)."
                            : "[GEOVOL] «" + name + "» сохранена в реестре, но построить сетку не удалось (см. сообщение выше).");
                    }
                }
            }
            // The list is refreshed only on this path, after the lock is released. Every earlier
            // return skips the refresh.
            RefreshSurfaceList();
        }
    }
}
