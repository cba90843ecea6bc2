using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol;

/// <summary>
/// Plan-view (XY) Delaunay triangulation of survey points. Triangles index the input list;
/// Z is ignored while triangulating. The result depends only on the input order, so a rebuilt
/// mesh reproduces the same triangles.
/// </summary>
public static class DelaunayTriangulator
{
    /// <summary>A mesh triangle: three indices into the point list, counter-clockwise in plan.</summary>
    public sealed class Triangle
    {
        public int A;
        public int B;
        public int C;

        public Triangle(int a, int b, int c)
        {
            A = a;
            B = b;
            C = c;
        }

        public override string ToString() => $"({A},{B},{C})";
    }

    private const double DupTol = 1e-9;

    /// <summary>
    /// Triangulates the points in plan. Returns null under three distinct points or when all
    /// points lie on one line. Duplicate points (same XY) are left out of the mesh; the first of
    /// them carries the vertex.
    /// </summary>
    public static List<Triangle>? Triangulate(List<Point3d> points)
    {
        if (points == null || points.Count < 3) return null;

        // Work relative to the centre of the extents, scaled to a unit box, for precision.
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        double span = Math.Max(maxX - minX, maxY - minY);
        if (span <= 0) return null;

        int n = points.Count;
        var xs = new double[n + 3];
        var ys = new double[n + 3];
        for (int i = 0; i < n; i++)
        {
            xs[i] = (points[i].X - cx) / span;
            ys[i] = (points[i].Y - cy) / span;
        }

        // Distinct points in input order (duplicates dropped).
        var seen = new Dictionary<(long, long), int>();
        var order = new List<int>(n);
        for (int i = 0; i < n; i++)
        {
            var key = ((long)Math.Round(xs[i] / DupTol), (long)Math.Round(ys[i] / DupTol));
            if (seen.ContainsKey(key)) continue;
            seen[key] = i;
            order.Add(i);
        }
        if (order.Count < 3) return null;

        // All collinear?
        bool anyArea = false;
        int p0 = order[0], p1 = order[1];
        for (int k = 2; k < order.Count && !anyArea; k++)
            if (Math.Abs(Orient(xs, ys, p0, p1, order[k])) > 1e-12) anyArea = true;
        if (!anyArea)
        {
            // p0 and p1 may be very close: test against the farthest point from p0.
            int far = order.OrderByDescending(i => Sq(xs[i] - xs[p0]) + Sq(ys[i] - ys[p0])).First();
            for (int k = 0; k < order.Count && !anyArea; k++)
                if (Math.Abs(Orient(xs, ys, p0, far, order[k])) > 1e-12) anyArea = true;
            if (!anyArea) return null;
        }

        // Super triangle far outside the unit box.
        const double M = 1e5;
        int s0 = n, s1 = n + 1, s2 = n + 2;
        xs[s0] = -M; ys[s0] = -M;
        xs[s1] = M; ys[s1] = -M;
        xs[s2] = 0; ys[s2] = M;

        var tris = new List<int[]> { new[] { s0, s1, s2 } };
        foreach (int p in order)
        {
            var bad = new List<int>();
            for (int t = 0; t < tris.Count; t++)
                if (InCircumcircle(xs, ys, tris[t], p)) bad.Add(t);

            // Boundary of the cavity: edges belonging to exactly one bad triangle, kept in order.
            var edgeCount = new Dictionary<(int, int), int>();
            var edges = new List<(int, int)>();
            foreach (int t in bad)
            {
                int[] tri = tris[t];
                for (int e = 0; e < 3; e++)
                {
                    int a = tri[e], b = tri[(e + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    edgeCount[key] = edgeCount.TryGetValue(key, out int c) ? c + 1 : 1;
                    edges.Add((a, b));
                }
            }
            for (int k = bad.Count - 1; k >= 0; k--) tris.RemoveAt(bad[k]);
            foreach (var (a, b) in edges)
            {
                var key = a < b ? (a, b) : (b, a);
                if (edgeCount[key] != 1) continue;
                if (Orient(xs, ys, a, b, p) <= 0) continue; // degenerate (p on the edge line)
                tris.Add(new[] { a, b, p });
            }
        }

        tris.RemoveAll(t => t[0] >= n || t[1] >= n || t[2] >= n);
        FillHullNotches(xs, ys, tris);

        if (tris.Count == 0) return null;
        return tris.Select(t => new Triangle(t[0], t[1], t[2])).ToList();
    }

    // Where the far super triangle left a concave notch on the mesh outline (nearly collinear
    // hull points), close it with the triangle across the notch, so the mesh covers the convex hull.
    private static void FillHullNotches(double[] xs, double[] ys, List<int[]> tris)
    {
        for (int guard = 0; guard < 100000; guard++)
        {
            var edgeCount = new Dictionary<(int, int), int>();
            foreach (var t in tris)
                for (int e = 0; e < 3; e++)
                {
                    int a = t[e], b = t[(e + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    edgeCount[key] = edgeCount.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            // Outline edges directed with the mesh on their left.
            var next = new Dictionary<int, int>();
            var bad = false;
            foreach (var t in tris)
                for (int e = 0; e < 3; e++)
                {
                    int a = t[e], b = t[(e + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    if (edgeCount[key] != 1) continue;
                    if (next.ContainsKey(a)) bad = true;
                    next[a] = b;
                }
            if (bad) return;

            bool added = false;
            foreach (int a in next.Keys.OrderBy(k => k))
            {
                int b = next[a];
                if (!next.TryGetValue(b, out int c) || c == a) continue;
                // Right turn at b: the outline is concave there.
                if (Orient(xs, ys, a, b, c) >= -1e-15) continue;
                // The closing triangle (a, c, b) must hold no other vertex of the outline.
                bool empty = true;
                foreach (int v in next.Keys)
                {
                    if (v == a || v == b || v == c) continue;
                    if (Orient(xs, ys, a, c, v) > 0 && Orient(xs, ys, c, b, v) > 0 && Orient(xs, ys, b, a, v) > 0)
                    { empty = false; break; }
                }
                if (!empty) continue;
                tris.Add(new[] { a, c, b });
                added = true;
                break;
            }
            if (!added) return;
        }
    }

    private static double Sq(double v) => v * v;

    private static double Orient(double[] xs, double[] ys, int a, int b, int c)
        => (xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]);

    // Triangles are kept counter-clockwise, so the determinant is positive inside the circle.
    private static bool InCircumcircle(double[] xs, double[] ys, int[] t, int p)
    {
        double ax = xs[t[0]] - xs[p], ay = ys[t[0]] - ys[p];
        double bx = xs[t[1]] - xs[p], by = ys[t[1]] - ys[p];
        double cx = xs[t[2]] - xs[p], cy = ys[t[2]] - ys[p];
        double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                   - (bx * bx + by * by) * (ax * cy - cx * ay)
                   + (cx * cx + cy * cy) * (ax * by - bx * ay);
        return det > 1e-18;
    }
}
