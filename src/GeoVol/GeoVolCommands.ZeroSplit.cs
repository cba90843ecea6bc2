using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static ZenroZo.AutoCAD.AcadCompat;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        internal static (int? Triangles, int Vertices) RebuildMidSurfaceGeometry(
            Transaction tr, Database db, string name, string? sourceAOverride = null, string? sourceBOverride = null)
        {
            string layer = SurfaceBuilder.SanitizeLayerName(name);
            // Visibility, members and the absorbed parent are read before anything is erased, so
            // the rewritten record keeps them.
            string visibility = SurfaceRegistry.GetVisibilityMode(tr, db, name);
            List<string> previousMembers = SurfaceRegistry.GetSurfaceMemberNames(tr, db, name);
            string? absorbedParent = SurfaceRegistry.GetAbsorbedParent(tr, db, name);

            string? sourceA = sourceAOverride;
            string? sourceB = sourceBOverride;
            // If sourceAOverride is null, both names come from the registry and sourceBOverride is
            // ignored.
            if (sourceA is null)
            {
                (sourceA, sourceB) = SurfaceRegistry.GetVolumeSourceNames(tr, db, name);
            }

            // The mid-surface's own faces are erased and rewritten below; the surface watcher must not react to that.
            using (SurfaceWatcher.Suppress())
            {
            // The old faces are erased before the sources are checked. Every failure path below
            // therefore leaves the surface with no faces, while its record is rewritten from the
            // values read above.
            SurfaceRegistry.EraseSurfaceEntities(tr, db, name);

            if (string.IsNullOrEmpty(sourceA) || string.IsNullOrEmpty(sourceB)
                || !SurfaceRegistry.SurfaceExists(tr, db, sourceA)
                || !SurfaceRegistry.SurfaceExists(tr, db, sourceB))
            {
                WriteLine($"[GEOVOL] «{name}»: одна из поверхностей-источников («{sourceA}»/«{sourceB}») не найдена — геометрия не пересчитана.");
                SurfaceRegistry.WriteSurfaceRecord(tr, db, name, new List<string>(), new List<string>(), new List<string>(), null,
                    visibility, "VOLUMEMID", null, null, previousMembers, absorbedParent,
                    null, null, null, null, null, null, null, null, null, null, 0.0, 0.0, null, null, null, sourceA, sourceB);
                return (null, 0);
            }

            List<string> handlesA = SurfaceRegistry.GetSurfaceHandles(tr, db, sourceA!);
            List<string> handlesB = SurfaceRegistry.GetSurfaceHandles(tr, db, sourceB!);

            // The work-area boundary clips the mid-surface mesh.
            List<List<Point2d>>? boundary = null;
            bool boundaryIsFallback = false;
            string domainNote;
            string? domainError;
            if (!TryResolveWorkBoundaryDomain(tr, db, sourceA!, sourceB!, out boundary, out boundaryIsFallback, out domainNote, out domainError))
            {
                WriteLine($"[GEOVOL] «{name}»: {domainError}");
                SurfaceRegistry.WriteSurfaceRecord(tr, db, name, new List<string>(), new List<string>(), new List<string>(), null,
                    visibility, "VOLUMEMID", null, null, previousMembers, absorbedParent,
                    null, null, null, null, null, null, null, null, null, null, 0.0, 0.0, null, null, null, sourceA, sourceB);
                return (null, 0);
            }
            if (!string.IsNullOrEmpty(domainNote))
                WriteLine($"[GEOVOL] «{name}»: {domainNote}");

            if (!SurfaceSampling.TryComputeBounds(tr, db, handlesA, out double aMinX, out double aMinY, out double aMaxX, out double aMaxY) ||
                !SurfaceSampling.TryComputeBounds(tr, db, handlesB, out double bMinX, out double bMinY, out double bMaxX, out double bMaxY))
            {
                WriteLine($"[GEOVOL] «{name}»: у «{sourceA}» или «{sourceB}» нет геометрии.");
                SurfaceRegistry.WriteSurfaceRecord(tr, db, name, new List<string>(), new List<string>(), new List<string>(), null,
                    visibility, "VOLUMEMID", null, null, previousMembers, absorbedParent,
                    null, null, null, null, null, null, null, null, null, null, 0.0, 0.0, null, null, null, sourceA, sourceB);
                return (null, 0);
            }

            // This is the overlap of the two bounding boxes. If they are disjoint, the negative
            // extents give an area of 0, but the diagonal is still positive.
            double minX = Math.Max(aMinX, bMinX);
            double minY = Math.Max(aMinY, bMinY);
            double maxX = Math.Min(aMaxX, bMaxX);
            double maxY = Math.Min(aMaxY, bMaxY);
            double area = Math.Max(maxX - minX, 0.0) * Math.Max(maxY - minY, 0.0);
            double diagonal = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
            // Aim for ~4000 cells over the overlap, but never finer than diagonal / 500.
            double cell = Math.Max(Math.Sqrt(area / 4000.0), diagonal / 500.0);
            // A zero-size overlap would give a zero cell, so a fixed size of 1 is used instead.
            if (cell < 1e-6) cell = 1.0;

            int? tri = null;
            int verts = 0;
            List<string> createdHandles = new List<string>();
            string? groupHandle = null;
            if (TryBuildCompositeMesh(tr, db, handlesA, handlesB, cell, out List<Point3d> resultVertices, out List<double> resultTopZ, out List<double> resultBottomZ,
                out List<DelaunayTriangulator.Triangle> resultTriangles, out string err, domainLoopsWorld: boundary))
            {
                var mid = new List<Point3d>(resultVertices.Count);
                for (int i = 0; i < resultVertices.Count; i++)
                    mid.Add(new Point3d(resultVertices[i].X, resultVertices[i].Y, (resultTopZ[i] + resultBottomZ[i]) / 2.0));

                SurfaceBuilder.EnsureLayer(tr, db, layer);
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                createdHandles = SurfaceBuilder.MakeFaces(tr, space, mid, resultTriangles, layer);
                tri = resultTriangles.Count;
                verts = mid.Count;
                groupHandle = SurfaceRegistry.CreateSurfaceGroup(tr, db, name, createdHandles);
            }
            else
            {
                WriteLine($"[GEOVOL] «{name}»: не удалось построить сетку - {err}");
            }

            // The record is written even when the mesh fails. It then has no face handles and a
            // null group handle, and the method returns (null, 0).
            SurfaceRegistry.WriteSurfaceRecord(tr, db, name, createdHandles, new List<string>(), new List<string>(), groupHandle,
                visibility, "VOLUMEMID", null, null, previousMembers, absorbedParent,
                null, null, null, null, null, null, null, null, null, null, 0.0, 0.0, null, null, null, sourceA, sourceB);
            ApplyVisibilityToEntities(tr, db, visibility, createdHandles, new List<string>());

            return (tri, verts);
            }
        }

        // ------------------------------------------------------------------
        // Zero line: split a formation-level perimeter into embankment / cut runs at the zero contours
        // ------------------------------------------------------------------

        /// <summary>
        /// Splits the line <paramref name="source"/> at the points where the signed difference
        /// p.Z - <paramref name="ground"/>(p) changes sign. Each segment is sampled in <see cref="ZeroSearchStep"/> steps
        /// (once for a planar ground) and every crossing is located by bisection. The returned runs alternate between
        /// fill and cut and share their zero endpoints; a line with no zero crossing returns one run (Fill = above ground).
        /// <paramref name="zeros"/> is the number of crossings, <paramref name="noGround"/> the number of vertices
        /// without ground beneath them.
        /// </summary>
        internal static List<ZeroRun> SplitByZeroLine(
            List<Point3d> source, bool closed, Func<Point2d, double?> ground, bool groundIsPlane,
            out int zeros, out int noGround)
        {
            // Difference = point.Z - ground(point.X, point.Y); null if there is no ground there.
            double? Diff(Point3d p)
            {
                double? g = ground(new Point2d(p.X, p.Y));
                return g.HasValue ? (double?)(p.Z - g.Value) : null;
            }
            Point3d Lerp(Point3d a, Point3d b, double t) =>
                new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

            zeros = 0;
            noGround = 0;
            int n = source.Count;

            // --- sample every segment; collect the points with their sign (0 = on the ground or no ground beneath) ---
            var seq = new List<(Point3d Pt, int Sign)>();
            // On a closed line the last segment runs from the final vertex back to source[0].
            int last = closed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                double? d = Diff(source[i]);
                if (!d.HasValue)
                    noGround++;
                // Points within 1e-6 of the ground, and points with no ground beneath them, get
                // sign 0.
                seq.Add((source[i], !d.HasValue ? 0 : (Math.Abs(d.Value) < 1e-6 ? 0 : Math.Sign(d.Value))));

                if (i >= last) continue;
                Point3d a = source[i];
                Point3d b = source[(i + 1) % n];
                double segLen = new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y));

                // A sampled ground surface is walked along the segment in ZeroSearchStep steps.
                // A planar ground is linear along any segment, so a single step is enough.
                int steps = groundIsPlane ? 1 : Math.Max(1, (int)Math.Ceiling(segLen / ZeroSearchStep));

                double prevT = 0;
                double? prevVal = d;
                for (int k = 1; k <= steps; k++)
                {
                    double t = (double)k / steps;
                    double? val = Diff(Lerp(a, b, t));

                    // The zero point is added only for inner steps (k < steps). At k == steps the
                    // point is vertex b, which gets its own entry as the next source vertex, or is
                    // source[0] on the closing segment.
                    if (val is double v0 && Math.Abs(v0) <= 1e-6)
                    {
                        // The contour passes exactly through this step: a genuine zero point (not just an endpoint of the segment).
                        if (k < steps) seq.Add((Lerp(a, b, t), 0));
                        prevT = t;
                        continue;
                    }

                    // Bisection needs a signed value at both ends. Steps over missing ground
                    // (null) never start one, and neither does a previous value that is itself on
                    // the ground.
                    if (prevVal is double p0 && val is not null
                        && Math.Abs(p0) > 1e-6 && Math.Sign(p0) != Math.Sign(val.Value))
                    {
                        // When an earlier step landed exactly on the ground, prevVal still holds
                        // the value before it, so the sign change shows up one step later. The
                        // zero point added at prevT already marks that crossing, so no bisection
                        // is run for it.
                        if (seq.Count > 0 && seq[seq.Count - 1].Sign == 0
                            && seq[seq.Count - 1].Pt.DistanceTo(Lerp(a, b, prevT)) < 1e-9)
                        {
                            // There is already a zero point at the previous step.
                        }
                        else
                        {
                            // lo always keeps the sign of vLo. After 50 halvings the bracket is
                            // 2^-50 of the segment wide. If the midpoint has no ground, the loop
                            // stops early and the current bracket's centre is used.
                            double lo = prevT, hi = t, vLo = p0;
                            for (int it = 0; it < 50; it++)
                            {
                                double mid = (lo + hi) / 2.0;
                                double? vm = Diff(Lerp(a, b, mid));
                                if (vm is null) break; // the mid point over a hole without a ground
                                if (Math.Sign(vm.Value) == Math.Sign(vLo)) { lo = mid; vLo = vm.Value; }
                                else hi = mid;
                            }
                            seq.Add((Lerp(a, b, (lo + hi) / 2.0), 0));
                        }
                    }

                    prevT = t;
                    prevVal = val;
                }
            }

            // --- settle the sign of each zero-point by its neighbours; a point between brow points of opposite sign is a zero crossing ---
            var runs = new List<ZeroRun>();
            var cross = new List<int>(); // indices into seq
            for (int i = 0; i < seq.Count; i++)
            {
                if (seq[i].Sign != 0) continue;
                int sPrev = NeighbourSign(seq, i, -1, closed);
                int sNext = NeighbourSign(seq, i, 1, closed);
                // A zero point counts as a crossing only when the nearest signed points on each
                // side have opposite signs. A line that touches the ground and returns to the same
                // side is not split there, and neither is a vertex with no ground beneath it.
                if (sPrev != 0 && sNext != 0 && sPrev != sNext) cross.Add(i);
            }
            zeros = cross.Count;

            if (cross.Count == 0)
            {
                // The whole line is on one side of the ground -> one run.
                int sgn = 0;
                foreach (var s in seq) if (s.Sign != 0) { sgn = s.Sign; break; }
                // If no point has a sign (all on the ground or without ground), sgn stays 0 and
                // the run is treated as fill.
                var only = new ZeroRun { Fill = sgn >= 0, Closed = closed };
                foreach (var s in seq) only.Points.Add(s.Pt);
                runs.Add(only);
                return runs;
            }

            if (!closed)
            {
                // Open line: the run boundaries are the line ends and the crossings; a run = the points between two adjacent boundaries.
                var bounds = new List<int> { 0 };
                bounds.AddRange(cross);
                bounds.Add(seq.Count - 1);
                for (int e = 0; e + 1 < bounds.Count; e++)
                {
                    if (bounds[e + 1] == bounds[e]) continue;
                    var r = new ZeroRun();
                    for (int i = bounds[e]; i <= bounds[e + 1]; i++) r.Points.Add(seq[i].Pt);
                    // The run's side comes from the first signed point between its boundaries. A
                    // result of 0 counts as fill.
                    r.Fill = RunSign(seq, bounds[e], bounds[e + 1]) >= 0;
                    if (r.Points.Count >= 2) runs.Add(r);
                }
            }
            else
            {
                // Closed brow: K zero-points cut it into K runs (alternating above/below); run i goes from crossing i to crossing i+1.
                for (int e = 0; e < cross.Count; e++)
                {
                    int start = cross[e];
                    int end = cross[(e + 1) % cross.Count];
                    var r = new ZeroRun();
                    for (int i = start; ; i = (i + 1) % seq.Count)
                    {
                        r.Points.Add(seq[i].Pt);
                        // With a single crossing, start equals end. The Count > 1 test then lets
                        // the walk go once around the whole line and back to the start.
                        if (i == end && r.Points.Count > 1) break;
                        if (r.Points.Count > seq.Count + 1) break; // safety against looping
                    }
                    int sgn = 0;
                    // The run's end points are zero points, so its side is taken from the first
                    // signed interior point. If every interior point is unsigned, sgn stays 0 and
                    // the run counts as fill.
                    for (int j = 1; j < r.Points.Count - 1 && sgn == 0; j++)
                        sgn = seq[(start + j) % seq.Count].Sign;
                    r.Fill = sgn >= 0;
                    if (r.Points.Count >= 2) runs.Add(r);
                }
            }

            return runs;
        }

        /// <summary>Sign of the nearest non-zero point from <paramref name="i"/> in direction <paramref name="dir"/> (wrapping on a closed line; 0 if there is none).</summary>
        private static int NeighbourSign(List<(Point3d Pt, int Sign)> seq, int i, int dir, bool closed)
        {
            for (int k = 1; k < seq.Count; k++)
            {
                int idx = i + dir * k;
                if (!closed) { if (idx < 0 || idx >= seq.Count) return 0; }
                // The double modulo wraps negative indices. For example, -1 with 5 points becomes
                // 4. Because k stays below Count, the walk never comes back to i.
                idx = ((idx % seq.Count) + seq.Count) % seq.Count;
                if (seq[idx].Sign != 0) return seq[idx].Sign;
            }
            return 0;
        }

        private static int RunSign(List<(Point3d Pt, int Sign)> seq, int from, int to)
        {
            for (int i = from; i <= to; i++)
                if (seq[i].Sign != 0) return seq[i].Sign;
            return 0;
        }

        internal static void ReportNoZeroSplit(List<ZeroRun> runs, int pointCount, int noGround)
        {
            if (noGround == pointCount)
            {
                WriteLine("[GEOVOL] Нулевая линия: под бровкой не найдена целевая поверхность ни в одной вершине - строится как раньше, одной поверхностью.");
                return;
            }

            // runs[0] is the single run that SplitByZeroLine returns when there are no crossings.
            WriteLine("[GEOVOL] Нулевая линия: бровка её не пересекает - целиком "
                      + (runs[0].Fill ? "выше (насыпь, откос вниз)" : "ниже (выемка, откос вверх)")
                      + ", одна поверхность." + (noGround > 0 ? $" Вершин вне целевой поверхности: {noGround}." : ""));
        }

        /// <summary>
        /// Surface names of the perimeter parts after a zero-line split: embankment parts get "<paramref name="baseName"/>_насыпь"
        /// (plus "_2", "_3" if there are several), cut ones — "_выемка" (plus an ordinal if there are several).
        /// </summary>
        internal static List<string> ZeroRunNames(string baseName, List<ZeroRun> runs)
        {
            // Numbers are counted separately for each kind, in run order, and are added only when
            // that kind occurs more than once. For example, fill, cut, fill gives base_насыпь_1,
            // base_выемка, base_насыпь_2.
            int embankCount = runs.FindAll(r => r.Fill).Count;
            int cutCount = runs.Count - embankCount;
            int ie = 0, ic = 0;
            var names = new List<string>();
            foreach (var r in runs)
            {
                if (r.Fill)
                {
                    ie++;
                    names.Add(baseName + "_насыпь" + (embankCount > 1 ? "_" + ie : ""));
                }
                else
                {
                    ic++;
                    names.Add(baseName + "_выемка" + (cutCount > 1 ? "_" + ic : ""));
                }
            }
            return names;
        }

        internal static void BuildZeroSplitSlopes(Editor ed, Database db, string baseName, List<Point3d> source, bool closed,
            List<ZeroRun> runs, int zeros, string? perimeterLineHandle,
            Func<Transaction, string, string?, double, double, (int? Triangles, int Vertices)> build)
        {
            List<string> names = ZeroRunNames(baseName, runs);

            // Every name is checked before any prompt or change, so a clash stops the command with
            // nothing built.
            using (Transaction chk = db.TransactionManager.StartTransaction())
            {
                foreach (string nm in names)
                {
                    if (!SurfaceRegistry.ValidateSurfaceName(nm, out string msg))
                    {
                        WriteLine($"[GEOVOL] Ошибка в имени «{nm}»: {msg}");
                        chk.Commit();
                        return;
                    }
                    if (SurfaceRegistry.SurfaceExists(chk, db, nm))
                    {
                        WriteLine($"[GEOVOL] Поверхность «{nm}» уже существует - выберите другое имя.");
                        chk.Commit();
                        return;
                    }
                }
                chk.Commit();
            }

            int embankCount = runs.FindAll(r => r.Fill).Count;
            int cutCount = runs.Count - embankCount;
            WriteLine($"[GEOVOL] Нулевая линия: бровка пересекает её в {zeros} точк(ах) - участков насыпи {embankCount}, выемки {cutCount}; "
                      + "каждый участок - отдельная поверхность, в нулевых точках откос сходится в точку.");

            // Ask for the slope ratios before anything is built.
            double? embankSlope = embankCount > 0 ? PromptSlopeRatio(ed, " насыпи (откос вниз)") : null;
            // If a prompt is cancelled, the command returns before the drawing is touched.
            if (embankCount > 0 && embankSlope is null) return;
            double? cutSlope = cutCount > 0 ? PromptSlopeRatio(ed, " выемки (откос вверх)") : null;
            if (cutCount > 0 && cutSlope is null) return;

            // One side click for all runs, so every part of the same line gets its slope on the same side.
            PromptPointResult sideRes = ed.GetPoint(new PromptPointOptions("\nУкажите сторону, в которую строится откос (клик сбоку от линии): "));
            if (sideRes.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            var sideVN = ComputeVertexNormals(source, closed);
            // The side is worked out once against the whole source line, so all parts put their
            // slope on the same side.
            double sideSign = DetermineSideSign(source, sideVN, sideRes.Value, closed);

            using (SurfaceWatcher.Suppress())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Erasing the input line and creating the parts happen in the same transaction, so
                // they are committed together. That commit also happens when some part fails to
                // build.
                if (!string.IsNullOrEmpty(perimeterLineHandle)
                    && TryHandleToId(db, perimeterLineHandle!, out ObjectId inputLineId) && !inputLineId.IsErased)
                {
                    tr.GetObject(inputLineId, OpenMode.ForWrite).Erase();
                }

                for (int i = 0; i < runs.Count; i++)
                {
                    string zeroLine = CreateZeroRunLine(tr, db, names[i], runs[i]);
                    // Both values are non-null for whichever kinds exist, because of the cancel
                    // checks above.
                    double slope = runs[i].Fill ? embankSlope!.Value : cutSlope!.Value;
                    var (tri, vert) = build(tr, names[i], zeroLine, slope, sideSign);
                    WriteLine(tri is null
                        ? $"[GEOVOL] «{names[i]}»: не удалось построить сетку (точек {vert}) - см. сообщение выше."
                        : $"[GEOVOL] «{names[i]}» ({(runs[i].Fill ? "насыпь, вниз" : "выемка, вверх")}): точек бровки {runs[i].Points.Count}, всего {vert}, треугольников {tri}.");
                }
                tr.Commit();
            }
        }

        /// <summary>Adds a 3D polyline (the new zero line of one part) over the points of <paramref name="run"/> and returns its handle.</summary>
        internal static string CreateZeroRunLine(Transaction tr, Database db, string surfaceName, ZeroRun run)
        {
            string layer = SurfaceBuilder.SanitizeLayerName(surfaceName);
            SurfaceBuilder.EnsureLayer(tr, db, layer);
            var vertices = new Point3dCollection();
            foreach (var p in run.Points) vertices.Add(p);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Only an unsplit run from a closed line is closed. Runs between zero points are
            // always open polylines.
            var line = new Polyline3d(Poly3dType.SimplePoly, vertices, run.Closed);
            line.Layer = layer;
            space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            return line.Handle.ToString();
        }
    }
}
