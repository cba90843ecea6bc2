/*
 * Provides the geometry and setup helpers behind contour drawing, plus a command that builds a
 * test scene of two surfaces. On the geometry side, it joins open point chains whose ends touch
 * within a tolerance. It then finds a straight, central stretch of a chain for a label, cuts a gap
 * around a position by arc length, and finds the downhill direction from the triangle that
 * contains a point. It also rounds a raw interval up to a 1-2-5 step. Numeric settings are stored
 * as invariant-culture strings under the current user's registry key. Layer and text-style setup
 * and the erasing of earlier contour entities all run inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using zenroZo.Ui;
using ACad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    /// <summary>
    /// Works on copies of the chains, so the caller's lists are never mutated. Chains with fewer
    /// than two points are dropped, and closed chains pass through without joining anything. The
    /// grid cell size equals tol, so any end within tol of a point lies in that point's cell or one
    /// of the eight around it. For example, with tol 0.5 the point (1.2, -0.3) falls in cell (2,
    /// -1).
    /// </summary>
    private static List<(List<Point3d> Points, bool Closed)> MergeChains(List<(List<Point3d> Points, bool Closed)> chains, double tol)
    {
        var work = new List<(List<Point3d> Points, bool Closed)>();
        foreach (var chain in chains)
        {
            if (chain.Points.Count >= 2)
                work.Add((new List<Point3d>(chain.Points), chain.Closed));
        }
        // With fewer than two usable chains there is nothing to join, so the filtered copies are
        // returned as they are.
        if (work.Count < 2)
            return work;

        var alive = new bool[work.Count];
        for (int i = 0; i < alive.Length; i++)
            alive[i] = true;

        // Maps a cell to the indices of open chains that had an end in that cell. Entries are
        // never removed, so stale indices (dead chains, old ends) stay in place and are filtered
        // out by the alive flag and the exact distance test below.
        var grid = new Dictionary<(int, int), List<int>>();

        (int, int) Cell(Point3d p) =>
            ((int)Math.Floor(p.X / tol), (int)Math.Floor(p.Y / tol));

        // Registers both current ends of a chain. After a merge this adds the grown chain's new
        // ends, while the old entries stay behind.
        void AddToGrid(int idx)
        {
            var pts = work[idx].Points;
            foreach (var end in new[] { pts[0], pts[pts.Count - 1] })
            {
                var key = Cell(end);
                if (!grid.TryGetValue(key, out var bucket))
                    grid[key] = bucket = new List<int>();
                bucket.Add(idx);
            }
        }

        for (int i = 0; i < work.Count; i++)
        {
            if (!work[i].Closed)
                AddToGrid(i);
        }

        // Every merge sets changed, which breaks all the loops and restarts the scan from the
        // first chain. The break right after AddToGrid matters because that call may add to the
        // very bucket being enumerated, and that enumeration must not continue.
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 0; i < work.Count && !changed; i++)
            {
                if (!alive[i] || work[i].Closed)
                    continue;
                for (int side = 0; side < 2 && !changed; side++)
                {
                    var pts = work[i].Points;
                    // Side 0 tests the tail and side 1 tests the head. For the head, the chain is
                    // reversed further down so that the head becomes the tail before the other
                    // chain is appended.
                    var end = side == 0 ? pts[pts.Count - 1] : pts[0];
                    var cell = Cell(end);
                    for (int dx = -1; dx <= 1 && !changed; dx++)
                    {
                        for (int dy = -1; dy <= 1 && !changed; dy++)
                        {
                            if (!grid.TryGetValue((cell.Item1 + dx, cell.Item2 + dy), out var bucket))
                                continue;
                            foreach (int other in bucket)
                            {
                                if (other == i || !alive[other] || work[other].Closed)
                                    continue;
                                var otherPts = work[other].Points;
                                if (otherPts.Count < 2)
                                    continue;
                                // Cell adjacency only narrows the candidates, so the real distance
                                // to both ends of the other chain is checked against tol.
                                double dStart = end.DistanceTo(otherPts[0]);
                                double dEnd = end.DistanceTo(otherPts[otherPts.Count - 1]);
                                if (Math.Min(dStart, dEnd) > tol)
                                    continue;

                                if (side == 1)
                                    pts.Reverse();
                                // The shared point is not duplicated: the other chain's first
                                // point is skipped. For example, with i = [A,B,C] and other =
                                // [D,E] where E is near C, other is reversed to [E,D] and i
                                // becomes [A,B,C,D].
                                if (dStart <= tol)
                                {
                                    pts.AddRange(otherPts.Skip(1));
                                }
                                else
                                {
                                    otherPts.Reverse();
                                    pts.AddRange(otherPts.Skip(1));
                                }
                                // The absorbed chain is only marked dead; its stale grid entries
                                // are skipped through this flag.
                                alive[other] = false;
                                AddToGrid(i);
                                changed = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        // Survivors keep their original relative order, and a merged chain sits at the index of
        // the chain that absorbed the others.
        var result = new List<(List<Point3d> Points, bool Closed)>();
        for (int i = 0; i < work.Count; i++)
        {
            if (alive[i])
                result.Add(work[i]);
        }
        return result;
    }

    /// <summary>
    /// Walks the segments, adding up 3D lengths, until the one containing the target distance is
    /// reached, then interpolates X and Y; Z is copied from that segment's end vertex. Zero-length
    /// segments are skipped, and a distance beyond the total returns the last point. For example,
    /// on (0,0),(10,0),(10,10) with along = 15, acc = 10 on the second segment, t = 0.5, giving
    /// (10,5).
    /// </summary>
    private static Point3d PointAt(List<Point3d> chain, double along)
    {
        double acc = 0;
        for (int i = 1; i < chain.Count; i++)
        {
            double seg = chain[i - 1].DistanceTo(chain[i]);
            if (seg < 1e-12)
                continue;
            if (acc + seg >= along)
            {
                double t = (along - acc) / seg;
                return new Point3d(
                    chain[i - 1].X + (chain[i].X - chain[i - 1].X) * t,
                    chain[i - 1].Y + (chain[i].Y - chain[i - 1].Y) * t,
                    chain[i].Z);
            }
            acc += seg;
        }
        return chain[chain.Count - 1];
    }

    /// <summary>
    /// Wraps a difference of angles in radians into [-π, π]. For example, a = 3.0 and b = -3.0 give
    /// 6.0, which wraps to about -0.283.
    /// </summary>
    private static double AngleDiff(double a, double b)
    {
        double d = a - b;
        while (d > Math.PI) d -= 2 * Math.PI;
        while (d < -Math.PI) d += 2 * Math.PI;
        return d;
    }

    /// <summary>
    /// For each start vertex i, the window is extended to the first vertex j whose arc distance
    /// from i reaches textW. The window is then scored on straightness (how far the inner vertices
    /// stray from the chord), on closeness to the chain's midpoint and on chord length, and the
    /// best window sets the label's centre distance and rotation.
    /// </summary>
    private static bool TryFindLabelSpot(List<Point3d> chain, double textW, out double along, out double rotation)
    {
        along = 0;
        rotation = 0;
        int n = chain.Count;
        if (n < 2)
            return false;

        var cum = new double[n];
        for (int i = 1; i < n; i++)
            cum[i] = cum[i - 1] + chain[i - 1].DistanceTo(chain[i]);

        double total = cum[n - 1];
        // The chain must be at least 1.2 times the text width; with textW = 5 the total length
        // must be at least 6.
        if (total < textW * 1.2)
            return false;

        double mid = total * 0.5;
        double bestScore = double.NegativeInfinity;

        for (int i = 0; i < n - 1; i++)
        {
            int j = i + 1;
            // j is capped at the last vertex. Because cum only grows, once even the last vertex is
            // short of textW from i, every later i is short too, hence the break.
            while (j < n - 1 && cum[j] - cum[i] < textW)
                j++;
            if (cum[j] - cum[i] < textW)
                break;

            var p0 = chain[i];
            var p1 = chain[j];
            double vx = p1.X - p0.X;
            double vy = p1.Y - p0.Y;
            double len = Math.Sqrt(vx * vx + vy * vy);
            if (len < 1e-9)
                continue;

            // (nx, ny) is the unit normal of the chord, so the dot product below gives each inner
            // vertex's perpendicular distance from it.
            double nx = -vy / len;
            double ny = vx / len;
            double maxDev = 0;
            for (int k = i + 1; k < j; k++)
            {
                double dev = Math.Abs((chain[k].X - p0.X) * nx + (chain[k].Y - p0.Y) * ny);
                if (dev > maxDev)
                    maxDev = dev;
            }

            double center = (cum[i] + cum[j]) * 0.5;
            // Example: textW 4, maxDev 0.4, centre 2 from the middle of a 20-long chain, chord 4
            // gives -0.1 - 0.15 + 0.2 = -0.05. Straightness and centrality dominate, with only a
            // small bonus for length.
            double score = -maxDev / Math.Max(textW, 1e-9)
                           - 1.5 * Math.Abs(center - mid) / total
                           + 0.2 * (len / Math.Max(textW, 1e-9));
            if (score <= bestScore)
                continue;

            bestScore = score;
            along = center;
            // The angle is folded into [-90°, 90°] so the text never points leftward; a chord
            // heading along -X (180°) becomes 0°.
            double deg = Math.Atan2(vy, vx) * 180.0 / Math.PI;
            while (deg > 90.0) deg -= 180.0;
            while (deg < -90.0) deg += 180.0;
            rotation = deg * Math.PI / 180.0;
        }
        // False when every window had a near-zero chord, since then no score was ever taken.
        return bestScore > double.NegativeInfinity;
    }

    /// <summary>
    /// Always places the tick at one third of the chain's 3D length. Chains shorter than 1e-6 are
    /// rejected.
    /// </summary>
    private static bool TryPickTickSpot(List<Point3d> chain, out Point3d at, out double along)
    {
        at = Point3d.Origin;
        along = 0;
        double total = 0;
        for (int i = 1; i < chain.Count; i++)
            total += chain[i - 1].DistanceTo(chain[i]);
        if (total < 1e-6)
            return false;
        along = total / 3.0;
        at = PointAt(chain, along);
        return true;
    }

    /// <summary>
    /// Removes the arc-length stretch [along - gap/2, along + gap/2], adding interpolated cut
    /// points at both edges. For example, (0,0)-(10,0) with along 5 and gap 2 gives [(0,0),(4,0)]
    /// and [(6,0),(10,0)]. The start point goes into before only when the gap begins after it.
    /// </summary>
    private static List<List<Point3d>> SplitWithGap(List<Point3d> chain, double along, double gap, out bool splitOk)
    {
        var parts = new List<List<Point3d>>();
        double gapStart = Math.Max(0, along - gap * 0.5);
        double gapEnd = along + gap * 0.5;
        var before = new List<Point3d>();
        var after = new List<Point3d>();
        if (chain.Count > 0 && gapStart > 0)
            before.Add(chain[0]);
        double acc = 0;

        for (int i = 1; i < chain.Count; i++)
        {
            var p0 = chain[i - 1];
            var p1 = chain[i];
            double seg = p0.DistanceTo(p1);
            if (seg < 1e-9)
                continue;
            double s0 = acc;
            double s1 = acc + seg;
            acc = s1;

            // Each segment is either wholly before the gap, wholly after it, or overlaps it. A
            // segment spanning the whole gap contributes both cut points.
            if (s1 <= gapStart)
            {
                before.Add(p1);
            }
            else if (s0 >= gapEnd)
            {
                after.Add(p1);
            }
            else
            {
                if (s0 < gapStart)
                {
                    double t = (gapStart - s0) / seg;
                    before.Add(new Point3d(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t, p0.Z));
                }
                if (s1 > gapEnd)
                {
                    double t = (gapEnd - s0) / seg;
                    after.Add(new Point3d(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t, p0.Z));
                    after.Add(p1);
                }
            }
        }

        if (before.Count >= 1)
            parts.Add(before);
        if (after.Count >= 1)
            parts.Add(after);

        var valid = parts.Where(p => p.Count >= 2).ToList();
        // The split counts only when at least one piece exists and every non-empty piece has two
        // or more points. Otherwise the unchanged chain is returned as the single part, and
        // splitOk tells the caller.
        splitOk = valid.Count > 0 && parts.All(p => p.Count >= 2);
        if (!splitOk)
            return new List<List<Point3d>> { chain };
        return valid;
    }

    /// <summary>
    /// Uses the first triangle that contains the point, including edge hits within the barycentric
    /// tolerance. The direction returned is opposite to (Dx, Dy), scaled to unit length. A flat
    /// containing triangle returns false at once, without trying later triangles.
    /// </summary>
    private static bool TryDownhill(List<ContourTri> tris, Point3d p, out double dx, out double dy)
    {
        dx = dy = 0;
        foreach (var tri in tris)
        {
            if (!Barycentric(tri, p.X, p.Y, out _, out _, out _))
                continue;
            double gx = -tri.Dx;
            double gy = -tri.Dy;
            double len = Math.Sqrt(gx * gx + gy * gy);
            if (len < 1e-12)
                return false;
            dx = gx / len;
            dy = gy / len;
            return true;
        }
        return false;
    }

    /// <summary>
    /// det is twice the signed area of the triangle, and near-degenerate triangles are rejected. u,
    /// v and w are the weights of A, B and C. For A(0,0), B(1,0), C(0,1) and the point (0.25,0.25):
    /// det = 1, u = 0.5, v = 0.25, w = 0.25, so it is inside.
    /// </summary>
    private static bool Barycentric(ContourTri t, double x, double y, out double u, out double v, out double w)
    {
        double det = (t.B.Y - t.C.Y) * (t.A.X - t.C.X) + (t.C.X - t.B.X) * (t.A.Y - t.C.Y);
        u = v = w = 0;
        if (Math.Abs(det) < 1e-12)
            return false;
        u = ((t.B.Y - t.C.Y) * (x - t.C.X) + (t.C.X - t.B.X) * (y - t.C.Y)) / det;
        v = ((t.C.Y - t.A.Y) * (x - t.C.X) + (t.A.X - t.C.X) * (y - t.C.Y)) / det;
        w = 1 - u - v;
        // The small negative allowance counts points lying on an edge as inside.
        return u >= -1e-9 && v >= -1e-9 && w >= -1e-9;
    }

    /// <summary>
    /// Rounds up to 1, 2 or 5 times a power of ten. For example, 0.37 gives exp = -1 and frac =
    /// 3.7, so 0.5; 230 gives 500. Zero or negative input gives 1.
    /// </summary>
    private static double NiceStep(double raw)
    {
        if (raw <= 0)
            return 1;
        double exp = Math.Floor(Math.Log10(raw));
        double pow = Math.Pow(10, exp);
        double frac = raw / pow;
        return (frac <= 1 ? 1 : frac <= 2 ? 2 : frac <= 5 ? 5 : 10) * pow;
    }

    /// <summary>
    /// Prints at most three decimals, drops trailing zeros and always uses a dot, so 2.50 gives
    /// "2.5" and 3.14159 gives "3.142".
    /// </summary>
    private static string Fmt3(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing key, a missing value, an unparsable value or any registry error all return def.
    /// Parsing is invariant-culture, which matches how SaveSetting writes the value.
    /// </summary>
    private static double LoadSetting(string key, double def)
    {
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(SettingsPath);
            if (rk == null)
                return def;
            object val = rk.GetValue(key);
            return val == null ? def : Convert.ToDouble(val, CultureInfo.InvariantCulture);
        }
        catch (System.Exception)
        {
            return def;
        }
    }

    /// <summary>
    /// Creates the key if needed. Any failure is swallowed, so the value simply is not saved.
    /// </summary>
    private static void SaveSetting(string key, double value)
    {
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(SettingsPath);
            rk?.SetValue(key, value.ToString(CultureInfo.InvariantCulture));
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Enter, Esc or any other non-OK status returns def. Otherwise whatever number was typed is
    /// returned as it is.
    /// </summary>
    private static double AskPositive(Editor ed, string prompt, double def)
    {
        var opts = new PromptDoubleOptions(prompt)
        {
            AllowNone = true,
            DefaultValue = def,
            UseDefaultValue = true
        };
        var res = ed.GetDouble(opts);
        if (res.Status != PromptStatus.OK)
            return def;
        return res.Value;
    }

    /// <summary>
    /// Any exception thrown by the dialog turns into null, so callers must handle a null result.
    /// </summary>
    private static List<string> ChooseManyByDialog(Editor ed, List<string> names, string title)
    {
        try
        {
            return GeoChoose.Many(names, title, false, null);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the layer if it is missing, then always reapplies the colour and lineweight, so an
    /// existing layer's settings are overwritten on every call. The table is upgraded to write only
    /// when a record has to be added.
    /// </summary>
    private static void EnsureContourLayer(Transaction tr, Database db, string name, Color color, LineWeight lw)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!lt.Has(name))
        {
            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name, Color = color };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
        var layer = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
        layer.Color = color;
        layer.LineWeight = lw;
    }

    private static void EraseOldContours(Transaction tr, Database db)
    {
        // Layer names are matched without regard to case. The set includes two fixed extra names
        // besides the four layer constants.
        var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ContourLayerRelief, ContourLabelRelief, ContourLayerDesign, ContourLabelDesign,
            "Горизонтали", "Горизонтали_подписи"
        };
        // Only the current space is cleared; other layouts and blocks are left alone.
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            // Erased ids are skipped because opening an erased object this way throws.
            if (id.IsErased)
                continue;
            var obj = tr.GetObject(id, OpenMode.ForRead);
            if (obj is not Entity ent || !layers.Contains(ent.Layer))
                continue;
            // Only polylines, single-line texts, lines and splines are erased; other entity types
            // on these layers remain.
            if (obj is Polyline || obj is DBText || obj is Line || obj is Spline)
            {
                obj.UpgradeOpen();
                obj.Erase();
            }
        }
    }

    /// <summary>
    /// Never creates a style. It returns the matching style, compared without case, and otherwise
    /// falls back to the database's current text style.
    /// </summary>
    private static ObjectId GetOrCreateTextStyle(Transaction tr, Database db)
    {
        var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        foreach (ObjectId id in styles)
        {
            var style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (string.Equals(style.Name, "ГОСТ", StringComparison.OrdinalIgnoreCase))
                return id;
        }
        return db.Textstyle;
    }

    [CommandMethod("GEOVOLTESTSCENE")]
    [CommandMethod("ТЕСТОВАЯСЦЕНА")]
    public void CmdTestScene() => SafeRun("Тестовая сцена", BuildTestScene);

    /// <summary>
    /// Builds a 26×26 grid with 2-unit spacing, covering 50×50. The relief is a bump of height 6
    /// centred at (25,25) on a 0.05 slope in X, so z is about 107.25 at the centre and about 100.02
    /// at (0,0).
    /// </summary>
    public static void BuildTestScene()
    {
        var doc = ACad.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;

        using (doc.LockDocument())
        {
            var db = doc.Database;
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                SurfaceBuilder.EnsureLayer(tr, db, "Тест_1_рельеф");
                SurfaceBuilder.EnsureLayer(tr, db, "Тест_2_проект");

                var reliefPts = new List<Point3d>(26 * 26);
                for (int row = 0; row < 26; row++)
                {
                    for (int col = 0; col < 26; col++)
                    {
                        double x = col * 2.0;
                        double y = row * 2.0;
                        double z = 100.0
                                   + 6.0 * Math.Exp(-((x - 25.0) * (x - 25.0) + (y - 25.0) * (y - 25.0)) / 220.0)
                                   + 0.05 * x;
                        reliefPts.Add(new Point3d(x, y, z));
                    }
                }

                // Each of the 25×25 cells is split along its i00–i11 diagonal, giving 1250
                // triangles. The indices follow row * 26 + col, which matches the order in which
                // the points were added.
                var tris = new List<DelaunayTriangulator.Triangle>(25 * 25 * 2);
                for (int row = 0; row < 25; row++)
                {
                    for (int col = 0; col < 25; col++)
                    {
                        int i00 = row * 26 + col;
                        int i10 = i00 + 1;
                        int i11 = i00 + 26 + 1;
                        int i01 = i00 + 26;
                        tris.Add(new DelaunayTriangulator.Triangle(i00, i10, i11));
                        tris.Add(new DelaunayTriangulator.Triangle(i00, i11, i01));
                    }
                }

                var reliefHandles = SurfaceBuilder.MakeFaces(tr, space, reliefPts, tris, "Тест_1_рельеф");
                SurfaceRegistry.WriteSurfaceRecord(tr, db, "Тест_1_рельеф", reliefHandles, new List<string>(),
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                    0d, 0d, null, null, null, null, null);

                var designPts = new List<Point3d>(26 * 26);
                for (int row = 0; row < 26; row++)
                {
                    for (int col = 0; col < 26; col++)
                    {
                        double x = col * 2.0;
                        double y = row * 2.0;
                        // The design surface is a plane rising from 103 at (0,0) to 104 at
                        // (50,50), so it cuts through the relief bump.
                        designPts.Add(new Point3d(x, y, 103.0 + 0.04 * x - 0.02 * y));
                    }
                }

                // Reuses the relief's triangle list, which is valid because both grids share the
                // same point layout and order.
                var designHandles = SurfaceBuilder.MakeFaces(tr, space, designPts, tris, "Тест_2_проект");
                SurfaceRegistry.WriteSurfaceRecord(tr, db, "Тест_2_проект", designHandles, new List<string>(),
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                    0d, 0d, null, null, null, null, null);

                // Committing here lets the second transaction check the stored records and faces
                // as saved.
                tr.Commit();
                WriteLine($"[GEOVOL] Тестовая сцена: «Тест_рельеф» {reliefHandles.Count} граней, " +
                          $"«Тест_проект» {designHandles.Count} граней, участок 50 × 50 м.");
            }

            // Each stored handle string is parsed as hex and counted only if it resolves to a live
            // Face. Parse failures and missing objects are silently left out of the count.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var name in new[] { "Тест_1_рельеф", "Тест_2_проект" })
                {
                    var handles = SurfaceRegistry.GetSurfaceHandles(tr, db, name);
                    int readable = 0;
                    foreach (var h in handles)
                    {
                        try
                        {
                            var id = db.GetObjectId(false, new Handle(long.Parse(h, NumberStyles.HexNumber)), 0);
                            if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Face)
                                readable++;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    // A readable count below the handle count shows that some stored handles no
                    // longer resolve to faces.
                    WriteLine($"[GEOVOL] проверка «{name}»: хендлов {handles.Count}, читается граней {readable}.");
                }
                tr.Commit();
            }
        }
    }
}
