/*
 * Provides the interactive picking and slope geometry used by the surface commands. A target
 * surface is chosen either by clicking one of its 3DFACE entities or by its number in a printed
 * list. Mesh vertices and edges are picked by nearest distance in plan. TryComputeDaylightPoints
 * walks each source vertex along its fan of offset directions, and TryFindDaylightPoint tries a
 * falling and a rising slope from that vertex using a step-then-bisect search against sampled
 * target elevations. GetCurrentTriangulation rebuilds the mesh from live source points, then
 * applies pinned edges, applied boundaries and recorded edge edits in that order. The two edit
 * writers each work in one transaction with surface watching suppressed, and refresh the surface
 * list afterwards.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        // Проверяет, что точка лежит в полосе со стороны sideSign от ближайшей вершины границы
        // (по нормали этой вершины) и не дальше ближайшей точки выхода откоса.
        private static bool IsInsideCorridorStrip(List<Point3d> boundary, Vector2d[] normals, List<Point3d> daylightPoints, double sideSign, Point3d q)
        {
            // Precondition: normals must be index-aligned with boundary, one entry per vertex. The
            // nearest vertex is found in plan with Z ignored, and on a tie the first index is
            // kept.
            int count = boundary.Count;
            int nearestIndex = 0;
            double nearestDistance = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                double distance = new Point2d(boundary[i].X, boundary[i].Y).GetDistanceTo(new Point2d(q.X, q.Y));
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }

            // along is the signed projection of q's offset onto the nearest vertex's normal. For
            // example, with normal (1,0), vertex (0,0) and q (3,4), along is 3, so q lies on the
            // positive side 3 units out.
            Vector2d normal = normals[nearestIndex];
            Vector2d offset = new Vector2d(q.X - boundary[nearestIndex].X, q.Y - boundary[nearestIndex].Y);
            double along = normal.DotProduct(offset);
            // Only the sign of sideSign matters, so any positive value selects the normal's side
            // and any negative value selects the opposite side.
            if (Math.Sign(along) != Math.Sign(sideSign))
                return false;
            // Points lying practically on the boundary line (within 1e-6) count as outside the
            // strip.
            if (Math.Abs(along) <= 1e-06)
                return false;

            Point2d vertex = new Point2d(boundary[nearestIndex].X, boundary[nearestIndex].Y);
            // The strip width at this vertex is the plan distance to the nearest daylight point.
            // With no daylight points the width stays double.MaxValue, so only the side test
            // applies.
            double nearestDaylight = double.MaxValue;
            foreach (Point3d daylight in daylightPoints)
            {
                double distance = vertex.GetDistanceTo(new Point2d(daylight.X, daylight.Y));
                if (distance < nearestDaylight)
                    nearestDaylight = distance;
            }
            // The projection along the normal is compared, not the full plan distance. For
            // example, along 3 with the nearest daylight point 5 away gives inside.
            return Math.Abs(along) <= nearestDaylight;
        }

        /// <summary>
        /// Returns the unit direction of a→b turned clockwise, (x,y) becomes (y,−x). For example, a
        /// (0,0) and b (2,0) give (0,−1), which points out of a counter-clockwise loop. A
        /// degenerate segment gives the zero vector, which callers treat as having no direction.
        /// </summary>
        private static Vector2d OutwardSegmentNormal(Point3d a, Point3d b)
        {
            Vector2d direction = new Vector2d(b.X - a.X, b.Y - a.Y);
            if (direction.Length < 1e-09)
                return new Vector2d(0d, 0d);
            direction = direction.GetNormal();
            return new Vector2d(direction.Y, -direction.X);
        }

        // Нормаль вершины замкнутого контура — нормированная сумма нормалей двух соседних рёбер.
        private static Vector2d[] ComputeClosedLoopOutwardNormals(List<Point3d> loop)
        {
            // Adjacent edge normals are summed with wrap-around indices. For example, at a square
            // corner (0,−1) plus (1,0) normalises to about (0.707,−0.707). When the two edges
            // double back on each other the sum cancels and a zero normal is stored.
            int count = loop.Count;
            Vector2d[] normals = new Vector2d[count];
            for (int i = 0; i < count; i++)
            {
                // Adding count keeps the index non-negative, so vertex 0 takes the last vertex as
                // its predecessor.
                Point3d previous = loop[(i - 1 + count) % count];
                Point3d next = loop[(i + 1) % count];
                Vector2d incoming = OutwardSegmentNormal(previous, loop[i]);
                Vector2d outgoing = OutwardSegmentNormal(loop[i], next);
                Vector2d sum = incoming + outgoing;
                normals[i] = sum.Length > 1e-09 ? sum.GetNormal() : new Vector2d(0d, 0d);
            }
            return normals;
        }

        /// <summary>
        /// Removes the excluded name, then routes to on-screen or list picking; listOnly skips the
        /// method prompt entirely. Returns null when nothing is available, when the user cancels,
        /// or when the pick fails. When exclude is null the caller's own list is passed through.
        /// </summary>
        private static string PickTargetSurface(Editor ed, Database db, List<string> candidates, string exclude, string label = "Целевая", string question = null, bool listOnly = false)
        {
            List<string> available = exclude == null ? candidates : candidates.FindAll(n => n != exclude);
            if (available.Count == 0)
            {
                WriteLine("[GEOVOL] Нет ни одной подходящей построенной поверхности.");
                return null;
            }
            if (listOnly)
                return PickTargetSurfaceFromList(ed, available, label, question);

            PromptKeywordOptions options = new PromptKeywordOptions(question != null
                ? "\n" + question + "? Выбрать [Экран/Список] <Экран>: "
                : "\nСпособ выбора " + ToGenitiveLower(label) + " поверхности [Экран/Список] <Экран>: ");
            options.Keywords.Add("Экран");
            options.Keywords.Add("Список");
            options.Keywords.Default = "Экран";
            // AllowNone lets a bare Enter return status None, which is mapped below to the screen
            // default.
            options.AllowNone = true;
            // The message text already spells out the keywords and the default, so automatic
            // appending is turned off.
            options.AppendKeywordsToMessage = false;
            PromptResult result = ed.GetKeywords(options);
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
            {
                WriteLine("[GEOVOL] Отменено.");
                return null;
            }
            string keyword = result.Status == PromptStatus.None ? "Экран" : result.StringResult;
            // Every result other than the list keyword, including the default, leads to picking on
            // screen.
            if (keyword != "Список")
                return PickTargetSurfaceOnScreen(ed, db, available, exclude, label, question);
            return PickTargetSurfaceFromList(ed, available, label, question);
        }

        // «Целевая» → «целевой»
        private static string ToGenitiveLower(string nominativeCapitalized)
        {
            // Null and empty labels are returned unchanged.
            if (string.IsNullOrEmpty(nominativeCapitalized))
                return nominativeCapitalized;
            string lower = char.ToLowerInvariant(nominativeCapitalized[0]) + nominativeCapitalized.Substring(1);
            // Only the feminine ending "ая" is replaced with "ой"; other labels just get a
            // lowercase first letter.
            if (!lower.EndsWith("ая"))
                return lower;
            return lower.Substring(0, lower.Length - 2) + "ой";
        }

        /// <summary>
        /// Finds the candidate whose registered face handles contain the clicked entity's handle.
        /// If several candidates contain it, the first in list order wins.
        /// </summary>
        private static string PickTargetSurfaceOnScreen(Editor ed, Database db, List<string> candidates, string exclude, string label = "Целевая", string question = null)
        {
            PromptEntityOptions options = new PromptEntityOptions(question != null
                ? "\n" + question + "? Кликните её грань на чертеже: "
                : "\nУкажите (кликните) грань " + ToGenitiveLower(label) + " поверхности на чертеже: ");
            options.SetRejectMessage("\nЭто не грань поверхности (3DFACE) — попробуйте снова.");
            // With exactMatch set to false, subclasses of Face also pass the selection filter.
            options.AddAllowedClass(typeof(Face), false);
            PromptEntityResult result = ed.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                WriteLine("[GEOVOL] Отменено.");
                return null;
            }

            string handle = result.ObjectId.Handle.ToString();
            string found = null;
            // A single transaction serves the lookup for every candidate.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (string candidate in candidates)
                {
                    if (SurfaceRegistry.GetSurfaceHandles(tr, db, candidate).Contains(handle))
                    {
                        found = candidate;
                        break;
                    }
                }
                tr.Commit();
            }
            // The excluded surface is not among the candidates, so clicking its face ends here.
            // The suffix tells the user why.
            if (found == null)
            {
                string suffix = exclude != null ? " (саму «" + exclude + "» выбрать нельзя)." : ".";
                WriteLine("[GEOVOL] Эта грань не принадлежит ни одной подходящей поверхности" + suffix);
                return null;
            }
            return found;
        }

        /// <summary>
        /// Prints a 1-based numbered list and maps the typed number back to a zero-based index.
        /// </summary>
        private static string PickTargetSurfaceFromList(Editor ed, List<string> candidates, string label = "Целевая", string question = null)
        {
            WriteLine(question != null ? "[GEOVOL] " + question + "?" : "[GEOVOL] " + label + " поверхность:");
            for (int i = 0; i < candidates.Count; i++)
                WriteLine($"  {i + 1}. {candidates[i]}");

            PromptIntegerOptions options = new PromptIntegerOptions(question != null
                ? $"\nНомер поверхности (1-{candidates.Count}): "
                : $"\nНомер {ToGenitiveLower(label)} поверхности (1-{candidates.Count}): ");
            // The prompt rejects zero and negatives. There is no upper limit on the prompt itself,
            // so the check below enforces the list size.
            options.AllowNegative = false;
            options.AllowZero = false;
            PromptIntegerResult result = ed.GetInteger(options);
            if (result.Status != PromptStatus.OK)
            {
                WriteLine("[GEOVOL] Отменено.");
                return null;
            }
            if (result.Value < 1 || result.Value > candidates.Count)
            {
                WriteLine("[GEOVOL] Ошибка: номер вне списка.");
                return null;
            }
            return candidates[result.Value - 1];
        }

        // Для каждой вершины исходной линии ищет точки выхода откоса на целевую поверхность
        // (по вееру направлений на углах), а на длинных рёбрах — дополнительные промежуточные точки.
        internal static bool TryComputeDaylightPoints(Transaction tr, Database db, List<Point3d> source, List<string> targetFaceHandles, double ratio, double sideSign, bool closed, out List<Point3d> result, out bool resultClosed, out string error, double interiorStep = 0d)
        {
            // Output contract: on any failure result is empty and resultClosed is false. On
            // success resultClosed equals closed.
            result = new List<Point3d>();
            resultClosed = false;
            error = "";
            // A target with no face handles fails before any sampling is done.
            if (targetFaceHandles.Count == 0)
            {
                error = "у целевой поверхности сейчас нет геометрии (0 треугольников) — привязка невозможна.";
                return false;
            }

            double minX, minY, maxX, maxY;
            if (!SurfaceSampling.TryComputeBounds(tr, db, targetFaceHandles, out minX, out minY, out maxX, out maxY))
            {
                error = "не удалось прочитать ни одной грани целевой поверхности.";
                return false;
            }
            // Search limits scale with the plan diagonal of the target's bounds. A degenerate
            // diagonal is replaced by 1 so that the limit and step stay positive.
            double diagonal = new Point2d(minX, minY).GetDistanceTo(new Point2d(maxX, maxY));
            if (diagonal < 1e-06)
                diagonal = 1d;
            // Worked example for a 200 m diagonal: maxSearch is 600, step is min(1, 0.5) = 0.5
            // (unless SimplifyTol is larger), and interior spacing is max(0.5, min(5, 3.33)) =
            // 3.33, unless interiorStep overrides it.
            double maxSearch = diagonal * 3d;
            double step = Math.Max(SimplifyTol, Math.Min(1d, diagonal / 400d));
            double interior = interiorStep > 0d ? interiorStep : Math.Max(0.5, Math.Min(5d, diagonal / 60d));

            // Returns one direction array per source vertex, index-aligned with source.
            List<Vector2d[]> fans = ComputeVertexOffsetFans(source, sideSign, closed, 15d);
            for (int k = 0; k < source.Count; k++)
            {
                Vector2d[] fan = fans[k];
                int found = 0;
                foreach (Vector2d direction in fan)
                {
                    Point3d point;
                    // Zero-length directions are skipped. Every direction that hits adds its own
                    // point, so a corner vertex can contribute several points.
                    if (!(direction.Length < 1e-09) && TryFindDaylightPoint(tr, db, targetFaceHandles, source[k], direction, ratio, maxSearch, step, out point))
                    {
                        result.Add(point);
                        found++;
                    }
                }
                // A single vertex with no hit in any direction aborts the whole computation.
                if (found == 0)
                {
                    // A fan made of one zero vector means the vertex had no usable normal, and
                    // this is reported separately from a plain search miss.
                    if (fan.Length == 1 && fan[0].Length < 1e-09)
                    {
                        error = $"вершина {k + 1}: не удалось определить направление смещения (нулевая нормаль).";
                    }
                    else
                    {
                        string fanNote = fan.Length > 1 ? $" ни по одному из {fan.Length} направлений веера (угол)" : "";
                        error = $"вершина {k + 1}: пересечение с целевой поверхностью не найдено в пределах {maxSearch:0.##} м "
                            + $"(шаг поиска {step:0.###} м) ни вверх, ни вниз{fanNote}. Проверьте уклон и сторону, "
                            + "либо что откос и поверхность вообще пересекаются.";
                    }
                    result.Clear();
                    return false;
                }

                // The edge runs from vertex k to the next vertex. On a closed line the last vertex
                // wraps to 0; on an open line the last vertex has no following edge.
                int nextIndex = closed ? (k + 1) % source.Count : k + 1;
                if (closed ? source.Count > 1 : k < source.Count - 1)
                {
                    Point3d start = source[k];
                    Point3d end = source[nextIndex];
                    double length = new Point2d(start.X, start.Y).GetDistanceTo(new Point2d(end.X, end.Y));
                    // Edges no longer than the interior spacing get no intermediate samples.
                    if (length > interior)
                    {
                        // The segment normal is multiplied by sideSign so that the offset follows
                        // the requested side, matching the vertex fans.
                        Vector2d normal = SegmentNormal(start, end) * sideSign;
                        if (normal.Length > 1e-09)
                        {
                            // For example, length 10 with spacing 3.33 gives 3 steps with t ≈
                            // 0.333, 0.667 and 1.0. The third step breaks, so the samples stay
                            // strictly inside the edge.
                            int steps = (int)Math.Floor(length / interior);
                            for (int s = 1; s <= steps; s++)
                            {
                                double t = s * interior / length;
                                if (t >= 1d)
                                    break;
                                Point3d sample = new Point3d(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, start.Z + (end.Z - start.Z) * t);
                                Point3d point;
                                // A miss at an intermediate sample is skipped silently, unlike a
                                // miss at a vertex, which aborts the computation.
                                if (TryFindDaylightPoint(tr, db, targetFaceHandles, sample, normal, ratio, maxSearch, step, out point))
                                    result.Add(point);
                            }
                        }
                    }
                }
            }
            resultClosed = closed;
            return true;
        }

        // Ищет выход откоса вниз и вверх; если найдены оба — берёт ближайший.
        private static bool TryFindDaylightPoint(Transaction tr, Database db, List<string> targetFaceHandles, Point3d source, Vector2d offsetDir, double ratio, double maxSearch, double step, out Point3d result)
        {
            // Both searches always run. The down search uses directionSign −1, so slope Z drops by
            // ratio for each unit of d.
            bool foundDown = TryFindDaylightPointForDirection(tr, db, targetFaceHandles, source, offsetDir, ratio, -1d, maxSearch, step, out Point3d down, out double downDistance);
            bool foundUp = TryFindDaylightPointForDirection(tr, db, targetFaceHandles, source, offsetDir, ratio, 1d, maxSearch, step, out Point3d up, out double upDistance);
            if (foundDown && foundUp)
            {
                // When both distances are equal, the downward point is chosen.
                result = downDistance <= upDistance ? down : up;
                return true;
            }
            if (foundDown)
            {
                result = down;
                return true;
            }
            if (foundUp)
            {
                result = up;
                return true;
            }
            result = default(Point3d);
            return false;
        }

        // Шагает вдоль направления до смены знака разности «откос − поверхность», затем уточняет делением пополам.
        private static bool TryFindDaylightPointForDirection(Transaction tr, Database db, List<string> targetFaceHandles, Point3d source, Vector2d offsetDir, double ratio, double directionSign, double maxSearch, double step, out Point3d result, out double foundDistance)
        {
            // d is measured in multiples of offsetDir, so it is a plan distance only when
            // offsetDir has unit length.
            result = default(Point3d);
            foundDistance = double.MaxValue;
            double previousDistance = 0d;
            double previousDelta = 0d;
            bool hasPrevious = false;
            // Samples are taken at d = 0, step, 2·step and so on, up to maxSearch.
            for (double d = 0d; d <= maxSearch; d += step)
            {
                Point2d xy = new Point2d(source.X + offsetDir.X * d, source.Y + offsetDir.Y * d);
                double slopeZ = source.Z + directionSign * ratio * d;
                double surfaceZ;
                // A sample that falls off the surface resets hasPrevious. A sign change is
                // therefore accepted only between two consecutive samples that both lie on the
                // surface.
                if (!SurfaceSampling.TrySampleElevation(tr, db, targetFaceHandles, xy, out surfaceZ))
                {
                    hasPrevious = false;
                    continue;
                }

                double delta = slopeZ - surfaceZ;
                // An exact zero returns at once, so the bracket test below only ever compares the
                // signs ±1.
                if (delta == 0d)
                {
                    result = new Point3d(xy.X, xy.Y, slopeZ);
                    foundDistance = d;
                    return true;
                }
                // previousDistance and d bracket a crossing of the slope through the surface.
                if (hasPrevious && Math.Sign(delta) != Math.Sign(previousDelta))
                {
                    double low = previousDistance;
                    double high = d;
                    double lowDelta = previousDelta;
                    // Forty halvings shrink the bracket by a factor of 2^40 ≈ 1.1e12. For example,
                    // a 0.5 step ends at about 4.5e-13.
                    for (int iteration = 0; iteration < 40; iteration++)
                    {
                        double mid = (low + high) / 2d;
                        Point2d midXy = new Point2d(source.X + offsetDir.X * mid, source.Y + offsetDir.Y * mid);
                        double midSlopeZ = source.Z + directionSign * ratio * mid;
                        double midSurfaceZ;
                        // If a midpoint falls off the surface, refinement stops and the midpoint
                        // of the current bracket is used.
                        if (!SurfaceSampling.TrySampleElevation(tr, db, targetFaceHandles, midXy, out midSurfaceZ))
                            break;
                        double midDelta = midSlopeZ - midSurfaceZ;
                        // low keeps the sign of the last sample before the crossing, and high
                        // keeps the opposite sign, so the crossing stays inside the bracket.
                        if (Math.Sign(midDelta) == Math.Sign(lowDelta))
                        {
                            low = mid;
                            lowDelta = midDelta;
                        }
                        else
                        {
                            high = mid;
                        }
                    }
                    double distance = (low + high) / 2d;
                    Point2d hit = new Point2d(source.X + offsetDir.X * distance, source.Y + offsetDir.Y * distance);
                    // The returned Z lies on the slope line, not on the sampled surface. The two
                    // agree within the final bracket width times the slope.
                    double hitZ = source.Z + directionSign * ratio * distance;
                    result = new Point3d(hit.X, hit.Y, hitZ);
                    foundDistance = distance;
                    return true;
                }
                previousDistance = d;
                previousDelta = delta;
                hasPrevious = true;
            }
            return false;
        }

        // Текущая триангуляция поверхности: исходные точки, закреплённые рёбра, применённые границы и правки рёбер.
        private static (List<Point3d>, List<DelaunayTriangulator.Triangle>)? GetCurrentTriangulation(Transaction tr, Database db, string name)
        {
            // Each live entry pairs a handle with a point, and the two lists below stay
            // index-aligned.
            List<string> sourceHandles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, name);
            var livePoints = SurfaceRegistry.ResolveLiveSourcePoints(tr, db, sourceHandles);
            List<Point3d> points = new List<Point3d>(livePoints.Count);
            List<string> pointHandles = new List<string>(livePoints.Count);
            foreach (var live in livePoints)
            {
                points.Add(live.Item2);
                pointHandles.Add(live.Item1);
            }
            // Fewer than three live points cannot form a triangle, so the method returns null.
            if (points.Count < 3)
                return null;

            List<DelaunayTriangulator.Triangle> triangles = DelaunayTriangulator.Triangulate(points);
            if (triangles == null || triangles.Count == 0)
                return null;

            // Maps handles to point indices. Null handles are skipped, and for a duplicate handle
            // the last index wins.
            Dictionary<string, int> indexByHandle = new Dictionary<string, int>();
            for (int i = 0; i < pointHandles.Count; i++)
            {
                if (pointHandles[i] != null)
                    indexByHandle[pointHandles[i]] = i;
            }

            // Pinned edges are forced in before any boundary. An edge is skipped when both ends
            // share one handle or when either handle no longer resolves.
            foreach (var edge in SurfaceRegistry.GetPinnedEdges(tr, db, name))
            {
                string first = edge.Item1;
                string second = edge.Item2;
                if (first != second && indexByHandle.TryGetValue(first, out int firstIndex) && indexByHandle.TryGetValue(second, out int secondIndex))
                    triangles = BoundaryGeometry.ApplyWorkOrInner(points, triangles, new List<Point3d> { points[firstIndex], points[secondIndex] }, false, false);
            }

            // The effective work boundary is resolved once from the applied list. Only that
            // boundary is applied with both flags true; other work boundaries, inner boundaries
            // and pinned edges use false, false.
            string effectiveWork = ResolveEffectiveWorkBoundary(tr, db, SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, name), false);
            foreach (string boundaryName in SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, name))
            {
                // Boundaries that are missing or have no live geometry are skipped silently.
                if (!BoundaryRegistry.Exists(tr, db, boundaryName))
                    continue;
                var geometry = BoundaryRegistry.GetLiveGeometry(tr, db, boundaryName);
                if (!geometry.HasValue)
                    continue;

                string type = BoundaryRegistry.GetType(tr, db, boundaryName);
                if (type == "WORK")
                {
                    if (boundaryName == effectiveWork)
                        triangles = BoundaryGeometry.ApplyWorkOrInner(points, triangles, geometry.Value.Item1, true, true);
                    else
                        triangles = BoundaryGeometry.ApplyWorkOrInner(points, triangles, geometry.Value.Item1, false, false);
                }
                else if (type == "INNER")
                {
                    triangles = BoundaryGeometry.ApplyWorkOrInner(points, triangles, geometry.Value.Item1, false, false);
                }
                else if (type == "HOLE")
                {
                    // Applying a hole can add points, so the handle list is padded with nulls to
                    // keep indices aligned with points.
                    var holed = BoundaryGeometry.ApplyHole(points, triangles, geometry.Value.Item1);
                    points = holed.Item1;
                    triangles = holed.Item2;
                    while (pointHandles.Count < points.Count)
                        pointHandles.Add(null);
                }
                // Once no triangles remain, the remaining boundaries and the edge edits are
                // skipped.
                if (triangles.Count == 0)
                    return (points, triangles);
            }

            // Edge edits are applied last, on top of every boundary. Their extra out values are
            // discarded.
            var edited = EdgeEditRegistry.Apply(tr, db, name, points, triangles, out _, out _, out _);
            points = edited.Item1;
            triangles = edited.Item2;
            return (points, triangles);
        }

        // Ближайшая в плане вершина сетки к указанной точке.
        private static int? PickMeshVertex(Editor ed, List<Point3d> points, string message)
        {
            // Nearest vertex by squared plan distance, with no square root and Z ignored. On a tie
            // the lower index is kept.
            PromptPointOptions options = new PromptPointOptions("\n" + message);
            PromptPointResult result = ed.GetPoint(options);
            if (result.Status != PromptStatus.OK)
                return null;

            Point3d picked = result.Value;
            int nearest = 0;
            double nearestSquared = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                double dx = points[i].X - picked.X;
                double dy = points[i].Y - picked.Y;
                double squared = dx * dx + dy * dy;
                if (squared < nearestSquared)
                {
                    nearestSquared = squared;
                    nearest = i;
                }
            }
            return nearest;
        }

        // Ближайшее в плане ребро сетки к указанной точке.
        private static (int, int)? PickMeshEdge(Editor ed, List<Point3d> points, List<DelaunayTriangulator.Triangle> triangles, string message)
        {
            // Returns null when the user cancels the point prompt or when there are no triangles.
            PromptPointOptions options = new PromptPointOptions("\n" + message);
            PromptPointResult result = ed.GetPoint(options);
            if (result.Status != PromptStatus.OK)
                return null;

            Point3d picked = result.Value;
            // Each edge is stored as (min, max), so an edge shared by two triangles is tested only
            // once.
            HashSet<(int, int)> edges = new HashSet<(int, int)>();
            foreach (DelaunayTriangulator.Triangle triangle in triangles)
            {
                edges.Add(triangle.A < triangle.B ? (triangle.A, triangle.B) : (triangle.B, triangle.A));
                edges.Add(triangle.B < triangle.C ? (triangle.B, triangle.C) : (triangle.C, triangle.B));
                edges.Add(triangle.C < triangle.A ? (triangle.C, triangle.A) : (triangle.A, triangle.C));
            }

            (int, int)? nearest = null;
            double nearestDistance = double.MaxValue;
            foreach ((int, int) edge in edges)
            {
                double distance = DistancePointToSegmentXY(picked, points[edge.Item1], points[edge.Item2]);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = edge;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The projection parameter t is clamped to [0,1]. For example, a (0,0), b (10,0) and p
        /// (12,3) give t = 1 and closest point (10,0), so the distance is √13 ≈ 3.606. A degenerate
        /// segment measures the distance to a.
        /// </summary>
        private static double DistancePointToSegmentXY(Point3d p, Point3d a, Point3d b)
        {
            double abX = b.X - a.X;
            double abY = b.Y - a.Y;
            double apX = p.X - a.X;
            double apY = p.Y - a.Y;
            double lengthSquared = abX * abX + abY * abY;
            double t = lengthSquared < 1e-12 ? 0d : Math.Max(0d, Math.Min(1d, (apX * abX + apY * abY) / lengthSquared));
            double closestX = a.X + t * abX;
            double closestY = a.Y + t * abY;
            double dx = p.X - closestX;
            double dy = p.Y - closestY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // Записывает правку ребра (новое ребро или удаление пары треугольников) и перестраивает поверхность.
        private static void RecordEdgeEdit(Database db, string surfaceName, string actionLabel, List<Point3d> verts, bool removeTriangle)
        {
            // Surface watching stays suppressed until the using block ends, so the rebuild below
            // does not trigger the watcher.
            using (SurfaceWatcher.Suppress())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<string> sourceHandles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName);
                    var livePoints = SurfaceRegistry.ResolveLiveSourcePoints(tr, db, sourceHandles);
                    // Each vertex becomes a reference resolved against the live source points
                    // through MakeRef.
                    List<string> refs = new List<string>();
                    foreach (Point3d vertex in verts)
                        refs.Add(EdgeEditRegistry.MakeRef(vertex, livePoints));

                    if (removeTriangle)
                    {
                        // Removal expects four vertices, describing two triangles (0,1,3) and
                        // (2,1,3) that share the edge 1–3.
                        if (refs.Count != 4)
                        {
                            WriteLine($"[GEOVOL] «{actionLabel}»: неожиданное число вершин ({refs.Count}), правка не записана.");
                            tr.Commit();
                            return;
                        }
                        EdgeEditRegistry.AddRemovedTriangle(tr, db, surfaceName, refs[0], refs[1], refs[3]);
                        EdgeEditRegistry.AddRemovedTriangle(tr, db, surfaceName, refs[2], refs[1], refs[3]);
                    }
                    else
                    {
                        if (refs.Count != 2)
                        {
                            WriteLine($"[GEOVOL] «{actionLabel}»: неожиданное число вершин ({refs.Count}), правка не записана.");
                            tr.Commit();
                            return;
                        }
                        EdgeEditRegistry.AddEdge(tr, db, surfaceName, refs[0], refs[1]);
                    }

                    // The rebuild uses the currently applied boundaries, and its result is passed
                    // on to ReuniteWithMembers.
                    List<string> appliedBoundaries = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName);
                    var rebuild = RebuildSurfaceGeometry(tr, db, surfaceName, sourceHandles, appliedBoundaries, null);
                    ReuniteWithMembers(tr, db, surfaceName, rebuild.Item1, rebuild.Item2);
                    tr.Commit();
                    WriteLine($"[GEOVOL] «{actionLabel}»: правка записана, поверхность «{surfaceName}» перестроена.");
                }
            }
            // The list is refreshed only after the commit and after suppression has ended.
            RefreshSurfaceList();
        }

        // Создаёт линию (2 вершины) или замкнутую 3D-полилинию, регистрирует её как границу и применяет к поверхности.
        private static void CreateAndApplyEdgeBoundary(Database db, string surfaceName, string actionLabel, List<Point3d> verts, string type)
        {
            // Surface watching stays suppressed while the boundary entity is created and applied.
            using (SurfaceWatcher.Suppress())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    string handle;
                    // Two vertices produce a Line; any other count produces a closed simple
                    // Polyline3d through all vertices.
                    if (verts.Count == 2)
                    {
                        Line line = new Line(verts[0], verts[1]);
                        // The entity is added to the current space first, so that it has a handle
                        // before it is registered.
                        space.AppendEntity(line);
                        tr.AddNewlyCreatedDBObject(line, true);
                        handle = line.Handle.ToString();
                    }
                    else
                    {
                        Point3dCollection vertices = new Point3dCollection();
                        foreach (Point3d vertex in verts)
                            vertices.Add(vertex);
                        Polyline3d polyline = new Polyline3d(Poly3dType.SimplePoly, vertices, true);
                        space.AppendEntity(polyline);
                        tr.AddNewlyCreatedDBObject(polyline, true);
                        handle = polyline.Handle.ToString();
                    }

                    // Naming, registration and application all happen in the same transaction, so
                    // none of them persists unless the commit is reached.
                    string boundaryName = BoundaryRegistry.NextAutoName(tr, db);
                    BoundaryRegistry.Register(tr, db, boundaryName, handle, type);
                    ApplyRegisteredBoundary(tr, db, boundaryName, type, surfaceName);
                    tr.Commit();
                    WriteLine($"[GEOVOL] «{actionLabel}»: создана и применена граница «{boundaryName}».");
                }
            }
            RefreshSurfaceList();
        }
    }
}
