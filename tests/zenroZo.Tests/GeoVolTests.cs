using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using ZenroZo.GeoVol;

namespace zenroZo.Tests;

public class GeoVolTests
{
    // ---- triangulator rules the surfaces rest on ----

    [Fact]
    public void TriangulatorKeepsEveryPointAndEmptyCircles()
    {
        var rnd = new Random(7);
        var pts = Enumerable.Range(0, 60).Select(_ => new Point3d(rnd.NextDouble() * 100, rnd.NextDouble() * 50, rnd.NextDouble())).ToList();
        // nearly collinear points on the hull edge and a duplicate
        pts.Add(new Point3d(-10, 25, 0)); pts.Add(new Point3d(-10, 25.0000001, 0)); pts.Add(new Point3d(-10, 60, 1));
        pts.Add(pts[3]);
        var tris = DelaunayTriangulator.Triangulate(pts);
        Assert.NotNull(tris);
        var used = tris.SelectMany(t => new[] { t.A, t.B, t.C }).ToHashSet();
        Assert.Equal(pts.Count - 1, used.Count);          // all but the duplicate
        foreach (var t in tris)
        {
            Point3d a = pts[t.A], b = pts[t.B], c = pts[t.C];
            Assert.True((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0);
            foreach (var p in pts)
            {
                double ax = a.X - p.X, ay = a.Y - p.Y, bx = b.X - p.X, by = b.Y - p.Y, cx = c.X - p.X, cy = c.Y - p.Y;
                double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
                Assert.True(det < 1e-6, "point inside a circumcircle");
            }
        }
        // area of the mesh = area of the convex hull (no notches left)
        double mesh = tris.Sum(t => Area(pts[t.A], pts[t.B], pts[t.C]));
        Assert.Equal(HullArea(pts), mesh, 6);
        // deterministic
        var again = DelaunayTriangulator.Triangulate(pts);
        Assert.Equal(tris.Select(t => (t.A, t.B, t.C)), again.Select(t => (t.A, t.B, t.C)));
    }

    [Fact]
    public void TriangulatorRefusesCollinearOrTooFewPoints()
    {
        Assert.Null(DelaunayTriangulator.Triangulate(new List<Point3d> { new(0, 0, 0), new(1, 1, 0) }));
        Assert.Null(DelaunayTriangulator.Triangulate(new List<Point3d> { new(0, 0, 0), new(1, 1, 5), new(3, 3, 1), new(1, 1, 0) }));
        Assert.Single(DelaunayTriangulator.Triangulate(new List<Point3d> { new(0, 0, 0), new(1, 0, 5), new(0, 1, 1) }));
    }

    private static double Area(Point3d a, Point3d b, Point3d c) => ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2;

    private static double HullArea(List<Point3d> pts)
    {
        var p = pts.Select(q => (q.X, q.Y)).Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var h = new List<(double X, double Y)>();
        foreach (var pass in new[] { p, Enumerable.Reverse(p).ToList() })
        {
            int start = h.Count;
            foreach (var q in pass)
            {
                while (h.Count >= start + 2 && Cross(h[^2], h[^1], q) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            h.RemoveAt(h.Count - 1);
        }
        double s = 0;
        for (int i = 0; i < h.Count; i++) s += h[i].X * h[(i + 1) % h.Count].Y - h[(i + 1) % h.Count].X * h[i].Y;
        return s / 2;
    }
}
