/*
 * Builds the zero-work line, where the design surface meets the existing ground, and draws it as
 * splines on a dedicated layer. The command asks for two surfaces, checks that their plan bounding
 * boxes overlap, derives a grid step from that overlap, and builds one merged triangle mesh that
 * carries both surfaces' heights at every vertex. Each triangle's edges are scanned for sign
 * changes of design minus existing height. The segments found are joined into chains, thinned with
 * a Douglas–Peucker pass and drawn as open or periodic splines. Earlier splines on the target
 * layer are erased first, so a rerun replaces the previous result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZenroZo.GeoVol
{
public partial class GeoVolCommands
{
    /// <summary>
    /// Wraps a native window handle so it can be passed where WinForms expects an IWin32Window
    /// owner.
    /// </summary>
    private sealed class AcadWindowHandle : IWin32Window
    {
        public nint Handle { get; }
        public AcadWindowHandle(nint handle) { Handle = handle; }
    }

    private static readonly Guid PaletteGuid = new Guid("d3c206e8-d757-49a7-a983-23b81f410766");

    // Цвета горизонталей: коричневые — рельеф, красные — проектная поверхность.
    private static readonly Color ContourColorRelief = Color.FromRgb(150, 90, 40);
    private static readonly Color ContourColorDesign = Color.FromRgb(220, 30, 30);

    private static readonly string[] DefaultSlopeRatios =
        { "2:1", "1.5:1", "1:1", "1:1.5", "1:2" };

    internal sealed class ZeroRun
    {
        public List<Point3d> Points = new List<Point3d>();
        public bool Closed;
        public bool Fill;
    }

    /// <summary>Возвращает видимость всех треугольников при освобождении.</summary>
    private sealed class TriangleVisibilityRestorer : IDisposable
    {
        private readonly Document _doc;
        private bool _disposed;

        public TriangleVisibilityRestorer(Document doc) { _doc = doc; }

        /// <summary>
        /// The _disposed flag means a second Dispose call leaves triangle visibility alone.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            SetAllTrianglesVisible(_doc, true);
        }
    }

    private readonly struct GridNode
    {
        public readonly Point2d Pos;
        public readonly double? Black;   // null — вне поверхности (за границей)
        public readonly double? Red;
        public GridNode(Point2d pos, double? black, double? red) { Pos = pos; Black = black; Red = red; }
    }

    public GeoVolCommands() { }

        /// <summary>
        /// Построение линии нулевых работ между существующей и проектной поверхностями.
        /// Результат — сплайны на отдельном слое.
        /// </summary>
        public static void BuildZeroWorkLineInteractive()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The lock is held until the method returns, so it covers both transactions and every
            // entity write below.
            using var docLock = doc.LockDocument();
            Editor ed = doc.Editor;
            Database db = doc.Database;

            List<string> surfaceNames;
            // This short transaction only reads surface names and is committed before any prompt
            // is shown.
            using (var tr0 = db.TransactionManager.StartTransaction())
            {
                surfaceNames = SurfaceRegistry.ListTopLevelSurfaceNames(tr0, db);
                tr0.Commit();
            }

            if (surfaceNames.Count < 2)
            {
                WriteLine("[GEOVOL] Нужны две построенные поверхности - существующая и проектная.");
                return;
            }

            string? existingName = PickTargetSurface(ed, db, surfaceNames, null,
                "Целевая", "Существующая поверхность (земля)", true);
            if (existingName == null) return;
            // The first choice is passed into the second pick. If either pick returns null, the
            // command ends without touching the drawing.
            string? designName = PickTargetSurface(ed, db, surfaceNames, existingName,
                "Целевая", "Проектная поверхность", true);
            if (designName == null) return;

            using var tr = db.TransactionManager.StartTransaction();
            List<string> existingHandles = SurfaceRegistry.GetSurfaceHandles(tr, db, existingName);
            List<string> designHandles = SurfaceRegistry.GetSurfaceHandles(tr, db, designName);

            // The || short-circuits, so the design bounds are computed only when the existing
            // surface has geometry. Each early exit commits the transaction before returning.
            if (!SurfaceSampling.TryComputeBounds(tr, db, existingHandles, out double boxMinX,
                    out double boxMinY, out double boxMaxX, out double boxMaxY)
                || !SurfaceSampling.TryComputeBounds(tr, db, designHandles, out double designMinX,
                    out double designMinY, out double designMaxX, out double designMaxY))
            {
                WriteLine("[GEOVOL] У одной из поверхностей нет геометрии.");
                tr.Commit();
                return;
            }

            // The boxes are intersected in plan. Boxes that only touch along an edge give zero
            // width and count as not overlapping.
            double overlapMinX = Math.Max(boxMinX, designMinX);
            double overlapMinY = Math.Max(boxMinY, designMinY);
            double overlapMaxX = Math.Min(boxMaxX, designMaxX);
            double overlapMaxY = Math.Min(boxMaxY, designMaxY);
            if (overlapMaxX <= overlapMinX || overlapMaxY <= overlapMinY)
            {
                WriteLine($"[GEOVOL] «{existingName}» и «{designName}» не пересекаются в плане.");
                tr.Commit();
                return;
            }

            // Шаг сетки — от размеров области перекрытия: около 4000 ячеек на площадь,
            // но не мельче 1/500 диагонали.
            double overlapArea = (overlapMaxX - overlapMinX) * (overlapMaxY - overlapMinY);
            double overlapDiag = Math.Sqrt((overlapMaxX - overlapMinX) * (overlapMaxX - overlapMinX)
                                           + (overlapMaxY - overlapMinY) * (overlapMaxY - overlapMinY));
            // For a 100 × 40 overlap: sqrt(4000 / 4000) = 1 and 107.7 / 500 ≈ 0.22, so the step is
            // 1. For a long 1000 × 10 strip: sqrt(10000 / 4000) ≈ 1.58 and 1000 / 500 = 2, so the
            // diagonal term wins and the step is 2.
            double gridStep = Math.Max(Math.Sqrt(overlapArea / 4000.0), overlapDiag / 500.0);
            // A vanishing overlap would give a near-zero step and a huge grid, so a fixed step of
            // 1 is used instead.
            if (gridStep < 1e-6) gridStep = 1.0;

            // The polygons returned here limit the mesh area, because they are handed on to
            // TryBuildCompositeMesh. Any message is reported but does not stop the command.
            if (!TryResolveWorkBoundaryDomain(tr, db, existingName, designName,
                    out List<List<Point2d>> domainPolygons, out bool bgIsAoI,
                    out string bgMessage, out string bgError))
            {
                WriteLine($"[GEOVOL] {bgError}");
                tr.Commit();
                return;
            }
            if (!string.IsNullOrEmpty(bgMessage))
                WriteLine($"[GEOVOL] {bgMessage}");

            // The lists gz1 and gz2 are indexed like mergedVertices and hold the existing and
            // design heights of each vertex.
            if (!TryBuildCompositeMesh(tr, db, existingHandles, designHandles, gridStep,
                    out List<Point3d> mergedVertices, out List<double> gz1, out List<double> gz2,
                    out List<DelaunayTriangulator.Triangle> mergedTris, out string error, domainPolygons))
            {
                WriteLine($"[GEOVOL] Не удалось построить сетку: {error}");
                tr.Commit();
                return;
            }

            // Сегменты линии нулевых работ: на рёбрах каждого треугольника ищется нуль разности
            // (проектная − существующая); Z точки берётся с существующей поверхности.
            var zeroSegments = new List<(Point3d a, Point3d b)>();
            // The key is the edge's two plan points, ordered lexicographically by (X, Y), so the
            // same edge seen from either direction gives the same key.
            var zeroEdges = new HashSet<(double, double, double, double)>();
            foreach (var tri in mergedTris)
            {
                int[] vs = { tri.A, tri.B, tri.C };
                var pts = new List<Point3d>();
                for (int i = 0; i < 3; i++)
                {
                    // The modulo closes the triangle: i = 2 pairs vertex C with vertex A.
                    int vi = vs[i], vj = vs[(i + 1) % 3];
                    double Zi = gz2[vi] - gz1[vi];
                    double Zj = gz2[vj] - gz1[vj];
                    // An edge with both ends at zero is itself a piece of the zero line. Triangles
                    // do not share vertex indices, so the edge is known by its ends' plan
                    // coordinates and added once, however many triangles share it.
                    if (Math.Abs(Zi) < 1e-9 && Math.Abs(Zj) < 1e-9)
                    {
                        Point3d p = mergedVertices[vi], q = mergedVertices[vj];
                        if (zeroEdges.Add((p.X, p.Y).CompareTo((q.X, q.Y)) < 0 ? (p.X, p.Y, q.X, q.Y) : (q.X, q.Y, p.X, p.Y)))
                            zeroSegments.Add((new Point3d(p.X, p.Y, gz1[vi]), new Point3d(q.X, q.Y, gz1[vj])));
                        continue;
                    }
                    // A vertex lying exactly on the zero line is itself a point of the line. Its Z
                    // comes from the existing surface.
                    if (Math.Abs(Zi) < 1e-9) { pts.Add(new Point3d(mergedVertices[vi].X, mergedVertices[vi].Y, gz1[vi])); continue; }
                    // If both ends have the same sign, the difference cannot cross zero along this
                    // edge.
                    if ((Zi > 0) == (Zj > 0) || Math.Abs(Zj) < 1e-9) continue; // Zj=0 ловится следующей итерацией
                    // Linear interpolation of the difference. With Zi = 0.3 and Zj = −0.1, u = 0.3
                    // / 0.4 = 0.75, so the crossing lies three quarters of the way from vi to vj.
                    double u = Zi / (Zi - Zj);
                    double x = mergedVertices[vi].X + (mergedVertices[vj].X - mergedVertices[vi].X) * u;
                    double y = mergedVertices[vi].Y + (mergedVertices[vj].Y - mergedVertices[vi].Y) * u;
                    pts.Add(new Point3d(x, y, gz1[vi] + (gz1[vj] - gz1[vi]) * u));
                }
                // A triangle crossed by the zero line gives exactly two distinct plan points. If
                // only one vertex touches zero, there is a single point and no segment.
                var distincts = pts.Distinct(new XYComparer()).ToList();
                if (distincts.Count == 2 && distincts[0].DistanceTo(distincts[1]) > 1e-6)
                    zeroSegments.Add((distincts[0], distincts[1]));
            }

            if (zeroSegments.Count == 0)
            {
                WriteLine($"[GEOVOL] Линии нулевых работ нет: «{designName}» везде выше или везде ниже «{existingName}».");
                tr.Commit();
                return;
            }

            // Chaining joins the loose per-triangle segments into continuous runs.
            var zeroRuns = ChainSegments(zeroSegments);

            string linesLayerName = SurfaceBuilder.SanitizeLayerName($"{existingName}_{designName}");
            // The combined name is sanitized first, and a leading TIN_ prefix is dropped before
            // the layer prefix is added.
            if (linesLayerName.StartsWith("TIN_"))
                linesLayerName = linesLayerName[4..];
            string zeroLayer = $"НУЛЕВАЯ_{linesLayerName}";
            SurfaceBuilder.EnsureLayer(tr, db, zeroLayer);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var zeroRec = (LayerTableRecord)tr.GetObject(lt[zeroLayer], OpenMode.ForWrite);
            zeroRec.Color = Color.FromColorIndex(ColorMethod.ByAci, 1); // красный

            // Only splines on the zero layer in the current space are erased, so each run replaces
            // its own earlier output.
            var cr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            foreach (ObjectId id in cr)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Spline s && s.Layer == zeroLayer)
                {
                    s.UpgradeOpen();
                    s.Erase();
                }
            }

            double zeroLineLength = 0;
            int splineCount = 0;
            foreach (var run in zeroRuns)
            {
                // Thinning cuts down the number of fit points before the spline is built. Simplify
                // always keeps the first and last points.
                var zeroPolylinePts = Simplify(run.Pts, SimplifyTol);
                // In a closed run the first and last points coincide. The repeated point is
                // dropped because the periodic spline closes itself.
                if (run.Closed && zeroPolylinePts.Count > 2 &&
                    zeroPolylinePts[0].DistanceTo(zeroPolylinePts[^1]) < 1e-6)
                    zeroPolylinePts.RemoveAt(zeroPolylinePts.Count - 1);
                if (zeroPolylinePts.Count < 2) continue;

                // Замкнутая цепочка — периодический сплайн, открытая — обычный сплайн по точкам.
                var pts3D = new Point3dCollection(zeroPolylinePts.ToArray());
                Spline zSpline = run.Closed && zeroPolylinePts.Count >= 3
                    ? new Spline(pts3D, true, KnotParameterizationEnum.Chord, 3, 0)
                    : new Spline(pts3D, 3, 0);
                zSpline.Layer = zeroLayer;
                cr.AppendEntity(zSpline);
                tr.AddNewlyCreatedDBObject(zSpline, true);
                // The reported length is the plan length of the unsimplified run, not the length
                // of the spline.
                for (int i = 1; i < run.Pts.Count; i++)
                    zeroLineLength += new Point2d(run.Pts[i].X, run.Pts[i].Y)
                        .GetDistanceTo(new Point2d(run.Pts[i - 1].X, run.Pts[i - 1].Y));
                splineCount++;
            }

            tr.Commit();

            // The closed count includes every closed run, even one that was skipped for having
            // fewer than two points.
            WriteLine($"[GEOVOL] Линия нулевых работ «{existingName}» / «{designName}»: сплайнов {splineCount} " +
                      $"(замкнутых {zeroRuns.Count(r => r.Closed)}), длина {zeroLineLength:0.00} м, слой {zeroLayer}. " +
                      $"Шаг сетки {gridStep:0.##} м.");
        }

        /// <summary>Соединяет сегменты в цепочки по совпадению концов в плане (до 1e-6 м).
        /// Цепочка замкнута, если в ней больше трёх точек и первая совпадает с последней.</summary>
        private static List<(List<Point3d> Pts, bool Closed)> ChainSegments(
            List<(Point3d A, Point3d B)> segs)
        {
            // Points are matched by a string key of X and Y rounded to six decimals, so ends
            // closer than about 1e-6 share a key.
            static string Key(Point3d p) => $"{Math.Round(p.X, 6)}|{Math.Round(p.Y, 6)}";

            // Each key maps to the indices of every segment ending there. A bucket of size 1 marks
            // a dangling end.
            var byEnd = new Dictionary<string, List<int>>();
            for (int i = 0; i < segs.Count; i++)
                foreach (string key in new[] { Key(segs[i].A), Key(segs[i].B) })
                {
                    if (!byEnd.TryGetValue(key, out var bucket)) byEnd[key] = bucket = new();
                    bucket.Add(i);
                }

            var used = new bool[segs.Count];
            var result = new List<(List<Point3d>, bool)>();
            // Segments with a dangling end come first, so open runs are traced from one end
            // instead of from the middle. Loops have no dangling end and start wherever they are
            // reached.
            var order = Enumerable.Range(0, segs.Count)
                .OrderBy(i => byEnd[Key(segs[i].A)].Count == 1 || byEnd[Key(segs[i].B)].Count == 1 ? 0 : 1)
                .ToList();

            foreach (int start in order)
            {
                if (used[start]) continue;
                used[start] = true;
                var (sa, sb) = segs[start];
                // If only B dangles, the chain is reversed so it grows away from the dead end
                // through A.
                var chain = byEnd[Key(sb)].Count == 1 && byEnd[Key(sa)].Count != 1
                    ? new List<Point3d> { sb, sa }
                    : new List<Point3d> { sa, sb };
                while (true)
                {
                    string key = Key(chain[chain.Count - 1]);
                    int nextSeg = -1;
                    // At a branch point, where three or more segments share an end, the first
                    // unused segment is taken and the others start chains of their own later.
                    foreach (int candidate in byEnd[key])
                        if (!used[candidate]) { nextSeg = candidate; break; }
                    if (nextSeg < 0) break;
                    used[nextSeg] = true;
                    var (na, nb) = segs[nextSeg];
                    // The unmatched end of the next segment becomes the new tail.
                    chain.Add(Key(na) == key ? nb : na);
                }
                // Three segments AB, BC, CA give [A, B, C, A]: four points with equal ends, so the
                // run is marked closed.
                result.Add((chain, chain.Count > 3 && Key(chain[0]) == Key(chain[chain.Count - 1])));
            }
            return result;
        }

        /// <summary>
        /// A Douglas–Peucker thinning done with an explicit stack. Point k is kept if it lies more
        /// than tol in plan from the chord between the kept points around it.
        /// </summary>
        private static List<Point3d> Simplify(List<Point3d> p, double tol)
        {
            if (p.Count < 3) return new List<Point3d>(p);
            var keep = new bool[p.Count];
            keep[0] = keep[p.Count - 1] = true;
            var stack = new Stack<(int, int)>();
            stack.Push((0, p.Count - 1));
            while (stack.Count > 0)
            {
                var (i, j) = stack.Pop();
                double dmax = -1;
                int idx = -1;
                var a = new Point2d(p[i].X, p[i].Y);
                var ab = new Point2d(p[j].X, p[j].Y) - a;
                for (int k = i + 1; k < j; k++)
                {
                    var pk = new Point2d(p[k].X, p[k].Y);
                    // The distance is taken to the infinite line through the chord, using the
                    // cross product. If the chord has zero length, as in a closed loop, the
                    // distance to its start point is used instead.
                    double d = ab.Length < 1e-12 ? pk.GetDistanceTo(a) : Math.Abs(ab.X * (pk.Y - a.Y) - ab.Y * (pk.X - a.X)) / ab.Length;
                    if (d > dmax) { dmax = d; idx = k; }
                }
                // Points within tolerance of the chord are dropped, and the farthest point splits
                // the span into two halves for further checks.
                if (idx >= 0 && dmax > tol)
                {
                    keep[idx] = true;
                    stack.Push((i, idx));
                    stack.Push((idx, j));
                }
            }
            var result = new List<Point3d>();
            for (int i = 0; i < p.Count; i++) if (keep[i]) result.Add(p[i]);
            return result;
        }

        /// <summary>Сравнение 3D-точек по плановым координатам с точностью 1e-7 м (отбор дубликатов).</summary>
        private sealed class XYComparer : IEqualityComparer<Point3d>
        {
            public bool Equals(Point3d a, Point3d b) =>
                Math.Abs(a.X - b.X) < 1e-7 && Math.Abs(a.Y - b.Y) < 1e-7;
            /// <summary>
            /// A constant hash puts every point into one bucket, so Equals with its 1e-7 tolerance
            /// decides every match.
            /// </summary>
            public int GetHashCode(Point3d p) => 0;
        }
}
}
