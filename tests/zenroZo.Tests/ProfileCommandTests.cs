/*
 * Tests the relief profile command, under both of its names, on surfaces made of 3DFACEs and
 * registered by name in the GeoVol registry. Each test draws faces and a trace, registers the
 * surfaces, and runs the command on the same drawing with keep. It then checks the printed summary
 * and the polylines, lines and texts on the profile layers. ProfileCommands.Draw is also called
 * directly with prepared lines, which covers the design-line layer.
 */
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

    /// <summary>
    /// Writes a registry record that lists the faces by handle string. The record is committed, so
    /// the next keep run sees it.
    /// </summary>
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
        // The trace crosses the 0..10 square along y=5, from x=-5 to 15, a length of 20.
        HostRun.Run(Square(0) + "LINE\n-5,5\n15,5\n\n");
        Register("Рельеф", HostRun.Entities().OfType<Face>());
        // The answers are the pick on the trace, two empty answers and the insertion point 0,-50.
        var output = HostRun.Run("ПРОФИЛЬ\n-5,5\n\n\n0,-50\n", keep: true);
        Assert.Contains("Профиль построен: трасса 20.00 м, линий 1, условный горизонт 102.00 м, масштабы 1:2000 / 1:200.", output);
        var relief = HostRun.Entities().OfType<Polyline>().Single(p => p.Layer == ProfileCommands.LayerRelief);
        var pts = Enumerable.Range(0, relief.NumberOfVertices).Select(i => relief.GetPoint2dAt(i)).ToList();
        // The trace is on the surface only from station 5 to 15, which are the points x=0, 5 and
        // 10 on y=5.
        Assert.Equal(3, pts.Count);
        // Surface heights are 105, 102.5 and 107.5 there. With horizon 102 and vertical factor
        // 2000/200=10, 105 gives -50+(105-102)·10=-20, 102.5 gives -45 and 107.5 gives 5. X is the
        // station.
        Assert.Equal(5, pts[0].X, 9); Assert.Equal(-20, pts[0].Y, 9);
        Assert.Equal(10, pts[1].X, 9); Assert.Equal(-45, pts[1].Y, 9);
        Assert.Equal(15, pts[2].X, 9); Assert.Equal(5, pts[2].Y, 9);
        // The datum line under the profile and its label, on the horizon layer.
        var horizon = HostRun.Entities().OfType<Line>().Single(l => l.Layer == ProfileCommands.LayerHorizon);
        // The datum line runs the trace's full length of 20 at the insertion y.
        Assert.Equal((new Point3d(0, -50, 0), new Point3d(20, -50, 0)), (horizon.StartPoint, horizon.EndPoint));
        Assert.Contains(HostRun.Entities().OfType<DBText>(), t => t.TextString == "Условный горизонт 102.00 м" && t.Layer == ProfileCommands.LayerHorizon);

        // Design surfaces are ticked in a WPF window, so a design line is handed to Draw here:
        // it goes on its own thick red layer, with its name at the start.
        var db = HostRun.Db;
        // Each ProfileLine holds runs, and each run is a list of (station, height) points.
        var lines = new List<ProfileCommands.ProfileLine>
        {
            new() { Name = "Рельеф", IsRelief = true, Runs = new() { new() { new(5, 105), new(10, 102.5), new(15, 107.5) } } },
            new() { Name = "Проект", Runs = new() { new() { new(0, 104), new(20, 104) } } },
        };
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Draw returns the horizon it used; the lines are inserted at (100,0).
            Assert.Equal(102, ProfileCommands.Draw(tr, db, ms, new Point3d(100, 0, 0), lines, 20, 2000, 200));
            tr.Commit();
        }
        var design = HostRun.Entities().OfType<Polyline>().Single(p => p.Layer == ProfileCommands.LayerDesign);
        // The design point (20,104) maps to X=100+20=120 and Y=(104-102)·10=20.
        Assert.Equal(new Point2d(120, 20), design.GetPoint2dAt(1));
        Assert.Contains(HostRun.Entities().OfType<DBText>(), t => t.TextString == "Проект" && t.Position.X == 100);
        var thin = HostRun.Record<LayerTableRecord>(db.LayerTableId, ProfileCommands.LayerRelief);
        var thick = HostRun.Record<LayerTableRecord>(db.LayerTableId, ProfileCommands.LayerDesign);
        Assert.True(thick.LineWeight > thin.LineWeight);
        Assert.Equal(1, thick.Color.ColorIndex);
    }

    [Fact]
    public void GeoProfileAsksForTheReliefAndReportsBreaks()
    {
        // Two squares leave a gap from x=10 to 20, so a trace across both leaves the surface in
        // between.
        HostRun.Run(Square(0) + Square(20));
        var faces = HostRun.Entities().OfType<Face>().ToList();
        // A covers all four faces and B only the first square's two faces.
        Register("A", faces);
        Register("B", faces.Take(2));
        // The answers are surface 1 (A), the pick, the scales 1000 and 100, and the insertion
        // point 0,0.
        var output = HostRun.Run("PLINE\n-5,5\n35,5\n\nGEOPROFILE\n1\n-5,5\n1000\n100\n0,0\n", keep: true);
        Assert.Contains("Номер поверхности существующего рельефа (1-2): 1", output);
        Assert.Contains("Проектные поверхности не выбраны - профиль только по рельефу.", output);
        Assert.Contains("Линия «A» разорвана, участков: 2", output);
        // The gap splits A's line into two runs, each drawn as its own polyline.
        Assert.Equal(2, HostRun.Entities().OfType<Polyline>().Count(p => p.Layer == ProfileCommands.LayerRelief));

        // A bent trace keeps its vertex and its stations run on along the bend; a trace along the
        // faces' common edge; one beside the surface.
        output = HostRun.Run("PLINE\n0,5\n5,5\n5,10\n\nПРОФИЛЬ\n1\n5,7.5\n\n\n0,100\nLINE\n0,0\n10,10\n\nПРОФИЛЬ\n1\n9,9\n\n\n100,100\n" +
                             "LINE\n0,11\n10,11\n\nПРОФИЛЬ\n1\n5,11\n\n\n200,100\n", keep: true);
        // Skip(2) drops the two runs left from the first keep run.
        var runs = HostRun.Entities().OfType<Polyline>().Where(p => p.Layer == ProfileCommands.LayerRelief).Skip(2)
            .Select(p => Enumerable.Range(0, p.NumberOfVertices).Select(i => p.GetPoint2dAt(i)).ToList()).ToList();
        Assert.Equal(2, runs.Count);
        // The bent trace has stations 0, 5 and 10 at heights 105, 102.5 and 107.5. With horizon
        // 102, factor 10 and insertion y 100, these give Y values of 130, 105 and 155.
        Assert.Equal(new Point2d[] { new(0, 130), new(5, 105), new(10, 155) }, runs[0]);
        // The diagonal trace along the shared edge climbs from 100 to 105 over √200. Its horizon
        // is 100, so the Y values are 100 and 150.
        Assert.Equal(new Point2d[] { new(100, 100), new(100 + Math.Sqrt(200), 150) }, runs[1]);
        // The third trace at y=11 is off the surface, so nothing is added and only two runs
        // remain.
        Assert.Contains("Линия разреза не проходит по поверхности «A»", output);
        Assert.Contains("Профиль не построен.", output);
    }
}
