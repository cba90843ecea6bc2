using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace zenroZo.Tests;

/// <summary>The ribbon tools of issue 9: BYCOORD, RSIZE, APARTMENTAREA, GEOPROFILE.</summary>
public class RibbonToolsTests
{
    private static string TempFile(string name, string text)
    {
        var dir = Path.Combine(Path.GetTempPath(), "zenroZo.RibbonTools");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ByCoordDraws3dPolylineWithLabelsAndReportsBadLines()
    {
        var path = TempFile("bycoord.txt", "X Y Z\n100 200 10 А1\n110;200;11\n\n110\t210\t12 угол дома\n");
        var output = HostRun.Run($"ПОКООРДИНАТАМ\n{path}\n3Dполилиния\n");
        Assert.Contains("Строка 1: нет чисел X Y", output);
        var poly = HostRun.Entities().OfType<Polyline3d>().Single();
        var pts = poly.Cast<ObjectId>().Select(id => HostRun.Open<PolylineVertex3d>(id).Position).ToList();
        Assert.Equal(new[] { new Point3d(100, 200, 10), new Point3d(110, 200, 11), new Point3d(110, 210, 12) }, pts);
        var texts = HostRun.Entities().OfType<DBText>().OrderBy(t => t.Position.Y).ToList();
        Assert.Equal(new[] { "А1", "угол дома" }, texts.Select(t => t.TextString));
        Assert.True(texts[1].Position.X > 110 && texts[1].Position.Y > 210);
        Assert.Contains("3D-полилиния, вершин: 3, подписей: 2.", output);
    }

    [Fact]
    public void ByCoordModesPointsLineClosedAndTheirLimits()
    {
        var path = TempFile("bycoord2.csv", "0,0\n10,0\n10,5\n");
        HostRun.Run($"BYCOORD\n{path}\n\n");
        Assert.Equal(3, HostRun.Entities().OfType<DBPoint>().Count());
        Assert.Empty(HostRun.Entities().OfType<DBText>());

        HostRun.Run($"BYCOORD\n{path}\nЛиния\n");
        var lines = HostRun.Entities().OfType<Line>().ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal(new Point3d(10, 5, 0), lines[1].EndPoint);

        HostRun.Run($"BYCOORD\n{path}\nЗамкнутая\n");
        var pl = HostRun.Entities().OfType<Polyline>().Single();
        Assert.True(pl.Closed);
        Assert.Equal(25, pl.Area, 6);

        var two = TempFile("bycoord3.txt", "0 0\n1 1\n");
        var output = HostRun.Run($"BYCOORD\n{two}\nЗамкнутая\nBYCOORD\n{two}x\n");
        Assert.Contains("Нужно не меньше 3 точек, в файле 2.", output);
        Assert.Contains("Файл не найден", output);
        Assert.Empty(HostRun.Entities());
    }
}
