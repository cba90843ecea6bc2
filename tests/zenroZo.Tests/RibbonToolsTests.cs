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

public class RsizeTests
{
    [Fact]
    public void RsizeLabelsRectanglesAndSquaresAvoidingObjects()
    {
        var output = HostRun.Run("LUPREC\n2\nPLINE\n0,0\n2,0\n2,1\n0,1\nЗамкнуть\n" +
            "PLINE\n5,0\n6,1\n5,2\n4,1\n5,0\n\nPLINE\n8,0\n9,0\n8,1\nЗамкнуть\n" +
            "LINE\n3,1.5\n3,2.2\n\nКОРОБКИ\nALL\n\n0.25\n");
        Assert.Contains("Коробки: размеров проставлено 2, пропущено не прямоугольных 1.", output);
        var leaders = HostRun.Entities().OfType<MLeader>().ToList();
        Assert.Equal(2, leaders.Count);
        var a = leaders.Single(l => l.GetFirstVertex(0) == new Point3d(1, 0.5, 0));
        var b = leaders.Single(l => l.GetFirstVertex(0) == new Point3d(5, 1, 0));
        Assert.Equal("2.00×1.00", a.MText.Contents);
        Assert.Equal("1.41×1.41", b.MText.Contents);
        // The up-right place of the first label is crossed by the line, so it goes up-left.
        Assert.True(a.TextLocation.X < 0 && a.TextLocation.Y > 1);
        Assert.True(b.TextLocation.X > 5 && b.TextLocation.Y > 2);
    }

    [Fact]
    public void RsizeRectangleTestAndPlacementRules()
    {
        Polyline Pl(bool closed, params double[] xy)
        {
            var pl = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }
        Assert.NotNull(RsizeCommands.RectangleCorners(Pl(false, 0, 0, 3, 0, 3, 2, 0, 2, 0, 0)));
        Assert.Null(RsizeCommands.RectangleCorners(Pl(false, 0, 0, 3, 0, 3, 2, 0, 2)));
        Assert.Null(RsizeCommands.RectangleCorners(Pl(true, 0, 0, 3, 0, 3.2, 2, 0, 2)));
        var bulged = Pl(true, 0, 0, 3, 0, 3, 2, 0, 2);
        bulged.SetBulgeAt(1, 0.5);
        Assert.Null(RsizeCommands.RectangleCorners(bulged));
        // Vertical first side: the horizontal size is still written first.
        Assert.Equal("3.000×2.000", RsizeCommands.SizeLabel(RsizeCommands.RectangleCorners(Pl(true, 0, 0, 0, 2, 3, 2, 3, 0)), 3));

        // With every place taken the first one is kept and reported as not free.
        var c = RsizeCommands.RectangleCorners(Pl(true, 0, 0, 1, 0, 1, 1, 0, 1));
        var everything = new List<RsizeCommands.Box> { new(-100, -100, 100, 100) };
        Assert.False(RsizeCommands.TryPlace(c, "1×1", 0.25, new(), everything, out var arrow, out var landing, out var right, out _));
        Assert.True(right);
        Assert.True(landing.X > arrow.X && landing.Y > arrow.Y);
    }
}
