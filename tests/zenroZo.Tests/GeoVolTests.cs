using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Hosting;
using Xunit;
using ZenroZo.GeoVol;

namespace zenroZo.Tests;

public class GeoVolTests
{
    // The palette (WPF) gives the surface name to many commands; their computing methods take it
    // directly. This types the answers and calls the method on the current drawing.
    private static string Call(Action method, string input)
    {
        var sw = new StringWriter();
        Host.Out = sw;
        Host.Queue(input.Replace("\r", ""));
        method();
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "geovol_test.log"), sw.ToString());
        return sw.ToString();
    }

    private static string Run(string script, bool keep = false)
    {
        var o = HostRun.Run(script, keep);
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "geovol_test.log"), o);
        return o;
    }

    private const string FivePoints = "POINT\n0,0,10\nPOINT\n10,0,11\nPOINT\n10,10,12\nPOINT\n0,10,11\nPOINT\n5,5,15\n";

    private static List<string> Faces(string surface)
    {
        using var tr = HostRun.Db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(HostRun.Db.NamedObjectsDictionaryId, OpenMode.ForRead);
        var dict = (DBDictionary)tr.GetObject(nod.GetAt("GEOVOL_SURFACES"), OpenMode.ForRead);
        var x = (Xrecord)tr.GetObject(dict.GetAt(surface), OpenMode.ForRead);
        var f = x.Data.AsArray().First(t => t.TypeCode == 300).Value.ToString();
        tr.Commit();
        return f.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static List<Face> LiveFaces(string surface)
        => Faces(surface).Select(h => HostRun.Db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0))
            .Where(id => !id.IsErased).Select(id => HostRun.Open<Face>(id)).ToList();

    // ---- jobs ----

    [Fact]
    public void BuildSurfaceFromPoints()
    {
        var o = Run(FivePoints + "GEOVOLBUILD\nРельеф\nALL\n\n");
        Assert.Contains("Поверхность «Рельеф» построена: точек 5, треугольников 4.", o);
        var faces = LiveFaces("Рельеф");
        Assert.Equal(4, faces.Count);
        Assert.All(faces, f => Assert.Equal("TIN_Рельеф", f.Layer));
        Assert.All(faces, f => Assert.Equal(new Point3d(5, 5, 15), f.GetVertexAt(2)));
    }

    [Fact]
    public void TestSceneAndVolume()
    {
        var o = Run("GEOVOLTESTSCENE\n");
        Assert.Contains("«Тест_рельеф» 1250 граней", o);
        o = Call(() => GeoVolCommands.CalculateVolumeInteractive(null), "Список\n1\nСписок\n1\n\n\n\n");
        Assert.Contains("Объём", o);
    }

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
