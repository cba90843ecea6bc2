using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using ZenroZo.GeoVol;

namespace zenroZo.Tests;

/// <summary>GEOPROFILE from the host on surfaces registered in the GeoVol registry.</summary>
public class ProfileCommandTests
{
    // Two 3DFACEs over the square dx..dx+10 x 0..10.
    private static string Square(double dx) =>
        $"3DFACE\n{dx},0,100\n{dx + 10},0,110\n{dx + 10},10,105\n\n3DFACE\n{dx},0,100\n{dx + 10},10,105\n{dx},10,110\n\n";

    private static void Register(string name, IEnumerable<Face> faces)
    {
        var db = HostRun.Db;
        using var tr = db.TransactionManager.StartTransaction();
        SurfaceRegistry.WriteSurfaceRecord(tr, db, name, faces.Select(f => f.Handle.ToString()).ToList(), new List<string>(), null);
        tr.Commit();
    }

    [Fact]
    public void GeoProfileDrawsTheReliefSection()
    {
        HostRun.Run(Square(0) + "LINE\n-5,5\n15,5\n\n");
        Register("Рельеф", HostRun.Entities().OfType<Face>());
        var output = HostRun.Run("ПРОФИЛЬ\n-5,5\n\n\n0,-50\n", keep: true);
        Assert.Contains("Профиль построен: трасса 20.00 м, линий 1, условный горизонт 102.00 м, масштабы 1:2000 / 1:200.", output);
        var relief = HostRun.Entities().OfType<Polyline>().Single(p => p.Layer == ProfileCommands.LayerRelief);
        var pts = Enumerable.Range(0, relief.NumberOfVertices).Select(i => relief.GetPoint2dAt(i)).ToList();
        Assert.Equal(3, pts.Count);
        Assert.Equal(5, pts[0].X, 9); Assert.Equal(-20, pts[0].Y, 9);
        Assert.Equal(10, pts[1].X, 9); Assert.Equal(-45, pts[1].Y, 9);
        Assert.Equal(15, pts[2].X, 9); Assert.Equal(5, pts[2].Y, 9);
    }

    [Fact]
    public void GeoProfileAsksForTheReliefAndReportsBreaks()
    {
        HostRun.Run(Square(0) + Square(20));
        var faces = HostRun.Entities().OfType<Face>().ToList();
        Register("A", faces);
        Register("B", faces.Take(2));
        var output = HostRun.Run("PLINE\n-5,5\n35,5\n\nGEOPROFILE\n1\n-5,5\n1000\n100\n0,0\n", keep: true);
        Assert.Contains("Номер поверхности существующего рельефа (1-2): 1", output);
        Assert.Contains("Проектные поверхности не выбраны - профиль только по рельефу.", output);
        Assert.Contains("Линия «A» разорвана, участков: 2", output);
        Assert.Equal(2, HostRun.Entities().OfType<Polyline>().Count(p => p.Layer == ProfileCommands.LayerRelief));
    }
}
