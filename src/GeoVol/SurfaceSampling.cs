/*
 * Samples the elevation of a surface at plan XY points, and finds its plan bounds and outer plan
 * contour, from AutoCAD Face entities given as a list of hex handle strings. TrySampleElevation
 * builds a grid index for the list, or reuses one cached against that list instance. The index
 * buckets triangles into square XY cells, searches the point's cell and any neighbouring cells the
 * point sits close to, and interpolates Z barycentrically. TryComputeBounds and
 * TryExtractOuterBoundary read the faces again on every call, through the caller's open
 * transaction, without any caching.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol
{
    /// <summary>
    /// Семплирование высоты поверхности по плоским координатам XY с
    /// помощью линейной интерполяции по треугольникам. Высота точки в плане определяется
    /// как барицентрическая комбинация Z вершин того треугольника, в который попадает
    /// точка в горизонтальной проекции — таким образом уклоны поверхности учитываются
    /// автоматически, без отдельного ввода склонов.
    /// </summary>
    internal static class SurfaceSampling
    {
        /// <summary>
        /// Высота поверхности в точке плана (XY).
        /// </summary>
        public static bool TrySampleElevation(Transaction tr, Database db, List<string> faceHandles,
                                              Point2d xy, out double z)
        {
            // The grid is built only on the first call for a given list, so sampling many points
            // over the same list costs one build plus one cell lookup per point.
            return GetIndex(tr, db, faceHandles).TrySample(xy, out z);
        }

        /// <summary>
        /// Cache entries are keyed by the list object itself, not its contents, and are reused
        /// while its Count and the Database match.
        /// </summary>
        private static FaceIndex GetIndex(Transaction tr, Database db, List<string> faceHandles)
        {
            if (_indexCache.TryGetValue(faceHandles, out FaceIndex idx) &&
                idx.HandleCount == faceHandles.Count && idx.Db == db)
                return idx;
            // ConditionalWeakTable.Add throws if the key is already present, so the outdated entry
            // has to be removed before the new one is added.
            if (idx != null) _indexCache.Remove(faceHandles);
            idx = FaceIndex.Build(tr, db, faceHandles);
            _indexCache.Add(faceHandles, idx);
            return idx;
        }

        // Индекс строится один раз на список граней, а не заново для каждой точки.
        private static readonly ConditionalWeakTable<List<string>, FaceIndex> _indexCache =
            new ConditionalWeakTable<List<string>, FaceIndex>();

        /// <summary>
        /// Holds the triangles in their original handle order and a uniform grid over their XY
        /// extent. Each grid cell lists the indices of the triangles whose bounding boxes overlap
        /// it.
        /// </summary>
        private sealed class FaceIndex
        {
            /// <summary>
            /// These two fields record what the index was built from, so that GetIndex can decide
            /// whether to reuse it.
            /// </summary>
            public int HandleCount;
            public Database Db;
            /// <summary>
            /// Only the first three vertices of each Face are kept, so a quadrilateral face
            /// contributes just the triangle A-B-C.
            /// </summary>
            private readonly List<(Point3d A, Point3d B, Point3d C)> _faces =
                new List<(Point3d, Point3d, Point3d)>();
            private double _x0, _y0, _cell;
            private int _nx, _ny;
            /// <summary>
            /// Cells are stored row by row at index cy * _nx + cx. A null entry means no triangle
            /// touches that cell.
            /// </summary>
            private List<int>[] _cells;

            public static FaceIndex Build(Transaction tr, Database db, List<string> faceHandles)
            {
                var idx = new FaceIndex { HandleCount = faceHandles.Count, Db = db };
                foreach (string h in faceHandles)
                {
                    // Handles that fail to parse, are not found or are erased are skipped, and so
                    // are objects that are not Faces.
                    if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Face face)) continue;
                    idx._faces.Add((face.GetVertexAt(0), face.GetVertexAt(1), face.GetVertexAt(2)));
                }
                // With no faces, _cells stays null, so TrySample returns false for every point.
                if (idx._faces.Count == 0) return idx;

                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var f in idx._faces)
                    foreach (Point3d v in new[] { f.A, f.B, f.C })
                    {
                        if (v.X < minX) minX = v.X; if (v.X > maxX) maxX = v.X;
                        if (v.Y < minY) minY = v.Y; if (v.Y > maxY) maxY = v.Y;
                    }

                // The 1e-6 floor keeps the extent nonzero when all vertices share one X or one Y.
                double dx0 = Math.Max(maxX - minX, 1e-6);
                double dy0 = Math.Max(maxY - minY, 1e-6);
                // The cell size is chosen so that each cell holds about two triangles' worth of
                // average plan area. For example, a 100 × 50 extent with 2500 faces gives
                // sqrt(5000 / 2500 × 2) = 2, which leads to 51 × 26 cells.
                double cell = Math.Sqrt(dx0 * dy0 / Math.Max(1, idx._faces.Count) * 2.0);
                // The cell size is never left below 1e-6; if the formula gives less, the larger
                // extent is used instead.
                if (cell < 1e-6) cell = Math.Max(dx0, dy0);
                idx._x0 = minX;
                idx._y0 = minY;
                idx._cell = cell;
                // Потолок на число ячеек — на случай сильно вытянутой сетки.
                idx._nx = Math.Max(1, Math.Min(2000, (int)Math.Ceiling(dx0 / cell) + 1));
                idx._ny = Math.Max(1, Math.Min(2000, (int)Math.Ceiling(dy0 / cell) + 1));
                idx._cells = new List<int>[idx._nx * idx._ny];
                for (int i = 0; i < idx._faces.Count; i++)
                {
                    var f = idx._faces[i];
                    // Each triangle is added to every cell its XY bounding box covers. Because i
                    // increases, every cell list stays in ascending face order, which TrySample
                    // relies on.
                    int x1 = idx.Cx(Math.Min(f.A.X, Math.Min(f.B.X, f.C.X)));
                    int x2 = idx.Cx(Math.Max(f.A.X, Math.Max(f.B.X, f.C.X)));
                    int y1 = idx.Cy(Math.Min(f.A.Y, Math.Min(f.B.Y, f.C.Y)));
                    int y2 = idx.Cy(Math.Max(f.A.Y, Math.Max(f.B.Y, f.C.Y)));
                    for (int cx = x1; cx <= x2; cx++)
                        for (int cy = y1; cy <= y2; cy++)
                            (idx._cells[cy * idx._nx + cx] ??= new List<int>()).Add(i);
                }
                return idx;
            }

            /// <summary>
            /// Clamping sends coordinates outside the grid to the border cells instead of producing
            /// an out-of-range index.
            /// </summary>
            private int Cx(double x) => Math.Max(0, Math.Min(_nx - 1, (int)Math.Floor((x - _x0) / _cell)));
            private int Cy(double y) => Math.Max(0, Math.Min(_ny - 1, (int)Math.Floor((y - _y0) / _cell)));

            /// <summary>
            /// Returns Z from the lowest-index triangle that contains the point among the checked
            /// cells. Because of that fixed rule, a point on a shared edge gets the same answer
            /// whichever cell is visited first.
            /// </summary>
            public bool TrySample(Point2d xy, out double z)
            {
                z = 0;
                if (_cells == null) return false;
                // Сначала ячейка самой точки, затем — только если точка у её границы —
                // соседние.
                double eps = _cell * 1e-9 + 1e-9;
                // eps is a tiny offset relative to the cell size. best holds the lowest face index
                // found so far and stays at int.MaxValue until a match is found.
                int best = int.MaxValue;
                double bestZ = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        // A neighbouring cell is searched only when moving the point by eps
                        // towards it changes its cell, that is, when the point lies within eps of
                        // a cell border.
                        if ((dx != 0 || dy != 0) && !NearEdge(xy, dx, dy, eps)) continue;
                        int cx = Cx(xy.X + dx * eps), cy = Cy(xy.Y + dy * eps);
                        var arr = _cells[cy * _nx + cx];
                        if (arr == null) continue;
                        foreach (int i in arr)
                        {
                            // Lists are in ascending order, so no later entry in this cell can
                            // beat the current best.
                            if (i >= best) break;
                            var f = _faces[i];
                            // Triangles that collapse to a line or point in plan, such as vertical
                            // faces, fail here and never supply a height.
                            if (TryBarycentric(f.A, f.B, f.C, xy, out double u, out double v, out double w))
                            {
                                best = i;
                                // The height is a linear blend of the vertex Z values. For
                                // example, at the centroid u = v = w = 1/3, so the result is the
                                // mean of the three Z values.
                                bestZ = u * f.A.Z + v * f.B.Z + w * f.C.Z;
                                break;
                            }
                        }
                    }
                if (best == int.MaxValue) return false;
                z = bestZ;
                return true;
            }

            /// <summary>
            /// Returns true when shifting by eps along either requested axis moves the point into
            /// another cell. For a diagonal direction, one axis changing is enough.
            /// </summary>
            private bool NearEdge(Point2d p, int dx, int dy, double eps)
            {
                return Cx(p.X + dx * eps) != Cx(p.X) || Cy(p.Y + dy * eps) != Cy(p.Y);
            }
        }

        /// <summary>
        /// Габарит поверхности в плане (по треугольникам), например для оценки размера.
        /// Возвращает false, если поверхность пуста.
        /// </summary>
        public static bool TryComputeBounds(Transaction tr, Database db, List<string> faceHandles,
                                            out double minX, out double minY, out double maxX, out double maxY)
        {
            // The sentinels stay in place, and false is returned, when no valid face is found.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            bool any = false;
            foreach (string h in faceHandles)
            {
                if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is Face f)) continue;
                for (short i = 0; i < 3; i++)
                {
                    Point3d v = f.GetVertexAt(i);
                    if (v.X < minX) minX = v.X;
                    if (v.X > maxX) maxX = v.X;
                    if (v.Y < minY) minY = v.Y;
                    if (v.Y > maxY) maxY = v.Y;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Барицентрические коэффициенты (u,v,w) точки p внутри треугольника (a,b,c) в плоскости XY.
        /// Возвращает false, если треугольник вырожден в этой проекции.
        /// </summary>
        private static bool TryBarycentric(Point3d a, Point3d b, Point3d c, Point2d p,
                                           out double u, out double v, out double w)
        {
            u = v = w = 0.0;
            // den is twice the signed area of the triangle projected onto XY, so a value near zero
            // means it is degenerate in plan.
            double den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(den) < 1e-12) return false;
            u = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / den;
            v = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / den;
            w = 1.0 - u - v;
            // The -1e-9 tolerance counts points on an edge or vertex as inside. For a = (0,0), b =
            // (1,0), c = (0,1) and p = (0.25, 0.25), den = 1, u = 0.5, v = 0.25 and w = 0.25.
            return u >= -1e-9 && v >= -1e-9 && w >= -1e-9;
        }

        /// <summary>
        /// Внешний контур поверхности в плане (XY), построенный по её треугольникам.
        /// Способ: рёбра, принадлежащие ровно одному треугольнику, образуют
        /// границу; из замкнутых циклов берётся самый большой по площади.
        /// Возвращает true и список вершин против часовой. При <c>false</c> заполняет
        /// <paramref name="error"/>.
        /// </summary>
        public static bool TryExtractOuterBoundary(Transaction tr, Database db, List<string> faceHandles,
                                                   out List<Point3d> loop, out string error)
        {
            loop = new List<Point3d>();
            error = "";

            var tris = new List<(Point3d A, Point3d B, Point3d C)>();
            foreach (string h in faceHandles)
            {
                if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is Face f)) continue;
                tris.Add((f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2)));
            }
            if (tris.Count == 0)
            {
                error = "у поверхности сейчас нет геометрии (0 треугольников).";
                return false;
            }

            // Keys round X, Y and Z to six decimals. Vertices that differ only beyond that
            // precision merge, while points with the same XY but different Z stay distinct.
            Func<Point3d, string> Key = p => $"{Math.Round(p.X, 6)}|{Math.Round(p.Y, 6)}|{Math.Round(p.Z, 6)}";
            // Координатный ключ точки — у Point3d нет устойчивого GetHashCode,
            // и словарь по нему считал равные точки разными вершинами.
            var pointsByKey = new Dictionary<string, Point3d>();
            var adjacency = new Dictionary<string, List<string>>();
            // An edge is stored under its two vertex keys sorted ordinally, so the edges A-B and
            // B-A are counted as one edge.
            var edgeCount = new Dictionary<(string, string), int>();
            void AddEdge(Point3d p1, Point3d p2)
            {
                string k1 = Key(p1), k2 = Key(p2);
                pointsByKey[k1] = p1;
                pointsByKey[k2] = p2;
                var key = string.CompareOrdinal(k1, k2) <= 0 ? (k1, k2) : (k2, k1);
                edgeCount[key] = edgeCount.TryGetValue(key, out int c) ? c + 1 : 1;
            }
            void Link(string a, string b)
            {
                if (!adjacency.TryGetValue(a, out List<string> list))
                {
                    list = new List<string>();
                    adjacency[a] = list;
                }
                list.Add(b);
            }
            foreach ((Point3d a, Point3d b, Point3d c) in tris)
            {
                AddEdge(a, b);
                AddEdge(b, c);
                AddEdge(c, a);
            }

            // Граничное ребро — встречается ровно в одном треугольнике.
            var boundaryEdges = new List<(string K1, string K2)>();
            // A count of 1 marks an edge on the free border. A count of 2 is an interior edge
            // shared by two triangles, and a higher count is non-manifold and is also excluded.
            foreach (var kv in edgeCount)
                if (kv.Value == 1) boundaryEdges.Add(kv.Key);
            if (boundaryEdges.Count < 3)
            {
                error = "не удалось определить контур (свободный край) поверхности — " +
                        "сетка вырождена или слишком мала.";
                return false;
            }

            // The adjacency map is rebuilt from boundary edges only, with links in both
            // directions, so each border vertex normally has exactly two neighbours.
            adjacency.Clear();
            foreach ((string, string) e in boundaryEdges)
            {
                Link(e.Item1, e.Item2);
                Link(e.Item2, e.Item1);
            }

            // Граница может состоять из нескольких замкнутых контуров:
            // внешний — самый большой по площади.
            var visited = new HashSet<string>();
            var loops = new List<List<string>>();
            // Each walk starts at the first vertex of a boundary edge that has not yet been
            // visited, and at every step it moves to the first neighbour that is not the vertex it
            // came from. Where more than two border edges meet at a vertex, list order decides
            // which way the walk turns.
            foreach ((string e1, string e2) in boundaryEdges)
            {
                if (visited.Contains(e1)) continue;
                var loopKeys = new List<string> { e1 };
                visited.Add(e1);
                string prev = e1;
                string cur = e2;
                int guard = 0;
                // The guard limits a walk to the number of boundary edges plus 5 steps, so a path
                // that never returns to its start still ends.
                while (cur != e1 && guard < boundaryEdges.Count + 5)
                {
                    loopKeys.Add(cur);
                    visited.Add(cur);
                    string next = null;
                    foreach (string cand in adjacency[cur])
                    {
                        if (cand != prev) { next = cand; break; }
                    }
                    // A dead end leaves the walk open, and the loop is then discarded by the check
                    // below, but its vertices remain marked as visited.
                    if (next == null) break;
                    prev = cur;
                    cur = next;
                    guard++;
                }
                // Only walks that return to their start vertex and have at least three vertices
                // count as loops.
                if (loopKeys.Count >= 3 && cur == e1)
                    loops.Add(loopKeys);
            }
            if (loops.Count == 0)
            {
                error = "контур поверхности не замкнулся (возможно, в сетке есть разрывы) — " +
                        "попробуйте перестроить поверхность.";
                return false;
            }
            List<string> outerKeys = null;
            double bestArea = -1;
            foreach (List<string> lk in loops)
            {
                // The absolute area is compared so that loops walked clockwise and
                // counter-clockwise are ranked alike.
                double area = Math.Abs(ShoelaceArea(lk, pointsByKey));
                if (area > bestArea) { bestArea = area; outerKeys = lk; }
            }
            foreach (string k in outerKeys)
                loop.Add(pointsByKey[k]);

            // Shoelace > 0 — против часовой стрелки; нормализуем.
            if (ShoelaceArea(outerKeys, pointsByKey) < 0) loop.Reverse();
            return true;
        }

        /// <summary>
        /// Computes the signed plan area of a closed key loop by the shoelace formula, using XY
        /// only. For the unit square (0,0), (1,0), (1,1), (0,1), the cross terms are 0, 1, 1 and 0,
        /// giving +1, which is positive for counter-clockwise order.
        /// </summary>
        private static double ShoelaceArea(List<string> loopKeys, Dictionary<string, Point3d> pointsByKey)
        {
            double a = 0;
            int n = loopKeys.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d p1 = pointsByKey[loopKeys[i]];
                Point3d p2 = pointsByKey[loopKeys[(i + 1) % n]];
                a += p1.X * p2.Y - p2.X * p1.Y;
            }
            return a / 2;
        }

        /// <summary>
        /// Parses the handle as a hexadecimal number. Any exception during parsing or lookup is
        /// turned into false, so callers simply skip that handle.
        /// </summary>
        private static bool TryHandleToId(Database db, string handleStr, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                var handle = new Handle(Convert.ToInt64(handleStr, 16));
                return db.TryGetObjectId(handle, out id);
            }
            catch { return false; }
        }

    }
}
