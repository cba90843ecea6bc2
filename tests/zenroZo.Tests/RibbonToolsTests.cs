/*
 * Tests three ribbon tools, mostly by running their commands through HostRun. BYCOORD draws from a
 * coordinate text file. The rectangle sizing command puts size leaders beside rectangles while
 * avoiding other objects. The apartment area command labels flats, rooms and common areas by layer
 * name. Each tool's static helpers (RectangleCorners, SizeLabel, TryPlace, Classify, FindOverlaps,
 * CentreInside) are also called directly to pin down edge cases.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace zenroZo.Tests;

/// <summary>The ribbon tools BYCOORD, RSIZE, APARTMENTAREA, GEOPROFILE.</summary>
public class RibbonToolsTests
{
    /// <summary>
    /// Files go into one shared temp subfolder, and a second call with the same name overwrites the
    /// earlier file.
    /// </summary>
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
        // X is north (the drawing's Y), Y is east (the drawing's X).
        Assert.Equal(new[] { new Point3d(200, 100, 10), new Point3d(200, 110, 11), new Point3d(210, 110, 12) }, pts);
        var texts = HostRun.Entities().OfType<DBText>().OrderBy(t => t.Position.Y).ToList();
        Assert.Equal(new[] { "А1", "угол дома" }, texts.Select(t => t.TextString));
        // The label of the third point sits up and to the right of its vertex (210,110).
        Assert.True(texts[1].Position.X > 210 && texts[1].Position.Y > 110);
        Assert.Contains("3D-полилиния, вершин: 3, подписей: 2.", output);
    }

    [Fact]
    public void ByCoordModesPointsLineClosedAndTheirLimits()
    {
        var path = TempFile("bycoord2.csv", "0,0\n10,0\n10,5\n");
        // With an empty mode answer, each row becomes a DBPoint, and rows without text get no
        // label.
        HostRun.Run($"BYCOORD\n{path}\n\n");
        Assert.Equal(3, HostRun.Entities().OfType<DBPoint>().Count());
        Assert.Empty(HostRun.Entities().OfType<DBText>());

        HostRun.Run($"BYCOORD\n{path}\nЛиния\n");
        var lines = HostRun.Entities().OfType<Line>().ToList();
        Assert.Equal(2, lines.Count);
        // The file row (10,5) becomes the drawing point (5,10), because X and Y are swapped.
        Assert.Equal(new Point3d(5, 10, 0), lines[1].EndPoint);

        HostRun.Run($"BYCOORD\n{path}\nЗамкнутая\n");
        var pl = HostRun.Entities().OfType<Polyline>().Single();
        Assert.True(pl.Closed);
        // The closed polyline through (0,0), (0,10) and (5,10) is a right triangle with area
        // ½·10·5=25.
        Assert.Equal(25, pl.Area, 6);

        var two = TempFile("bycoord3.txt", "0 0\n1 1\n");
        // Two rows are too few for the closed mode, and the second path does not exist.
        var output = HostRun.Run($"BYCOORD\n{two}\nЗамкнутая\nBYCOORD\n{two}x\n");
        Assert.Contains("Нужно не меньше 3 точек, в файле 2.", output);
        Assert.Contains("Файл не найден", output);
        // Neither command draws anything.
        Assert.Empty(HostRun.Entities());
    }
}

public class RsizeTests
{
    [Fact]
    public void RsizeLabelsRectanglesAndSquaresAvoidingObjects()
    {
        // LUPREC 2 sets the two decimals seen in the labels. The shapes are a 2×1 rectangle, a
        // 45°-turned square closed by repeating its first point, a triangle, and a line that
        // blocks a label spot.
        var output = HostRun.Run("LUPREC\n2\nPLINE\n0,0\n2,0\n2,1\n0,1\nЗамкнуть\n" +
            "PLINE\n5,0\n6,1\n5,2\n4,1\n5,0\n\nPLINE\n8,0\n9,0\n8,1\nЗамкнуть\n" +
            "LINE\n3,1.5\n3,2.2\n\nКОРОБКИ\nALL\n\n0.25\n");
        // Only the triangle is counted as skipped.
        Assert.Contains("Коробки: размеров проставлено 2, пропущено не прямоугольных 1.", output);
        var leaders = HostRun.Entities().OfType<MLeader>().ToList();
        Assert.Equal(2, leaders.Count);
        // Each leader's first vertex is the shape's centre: (1,0.5) for the rectangle and (5,1)
        // for the turned square.
        var a = leaders.Single(l => l.GetFirstVertex(0) == new Point3d(1, 0.5, 0));
        var b = leaders.Single(l => l.GetFirstVertex(0) == new Point3d(5, 1, 0));
        Assert.Equal("2.00×1.00", a.MText.Contents);
        // The turned square's sides are √2≈1.41 long.
        Assert.Equal("1.41×1.41", b.MText.Contents);
        // The up-right place of the first label is crossed by the line, so it goes up-left.
        Assert.True(a.TextLocation.X < 0 && a.TextLocation.Y > 1);
        // The turned square's label goes up and to the right of its top vertex (5,2).
        Assert.True(b.TextLocation.X > 5 && b.TextLocation.Y > 2);
    }

    [Fact]
    public void RsizeRectangleTestAndPlacementRules()
    {
        // Builds a lightweight polyline in memory only, without adding it to a database.
        Polyline Pl(bool closed, params double[] xy)
        {
            var pl = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }
        // An open polyline whose last point repeats the first still counts as a rectangle.
        Assert.NotNull(RsizeCommands.RectangleCorners(Pl(false, 0, 0, 3, 0, 3, 2, 0, 2, 0, 0)));
        // The same shape without the closing point is not a rectangle.
        Assert.Null(RsizeCommands.RectangleCorners(Pl(false, 0, 0, 3, 0, 3, 2, 0, 2)));
        // Moving one corner to 3.2 breaks the right angles.
        Assert.Null(RsizeCommands.RectangleCorners(Pl(true, 0, 0, 3, 0, 3.2, 2, 0, 2)));
        var bulged = Pl(true, 0, 0, 3, 0, 3, 2, 0, 2);
        bulged.SetBulgeAt(1, 0.5);
        // A bulge on one side makes an arc, which is refused.
        Assert.Null(RsizeCommands.RectangleCorners(bulged));
        // Vertical first side: the horizontal size is still written first.
        Assert.Equal("3.000×2.000", RsizeCommands.SizeLabel(RsizeCommands.RectangleCorners(Pl(true, 0, 0, 0, 2, 3, 2, 3, 0)), 3));

        // With every place taken the first one is kept and reported as not free.
        var c = RsizeCommands.RectangleCorners(Pl(true, 0, 0, 1, 0, 1, 1, 0, 1));
        // One box covering the whole area takes every candidate place.
        var everything = new List<RsizeCommands.Box> { new(-100, -100, 100, 100) };
        Assert.False(RsizeCommands.TryPlace(c, "1×1", 0.25, new(), everything, out var arrow, out var landing, out var right, out _));
        Assert.True(right);
        // The kept first place puts the landing up and to the right of the arrow point.
        Assert.True(landing.X > arrow.X && landing.Y > arrow.Y);
    }
}

public class ApartmentAreaTests
{
    /// <summary>
    /// Sets the current layer and draws a closed polyline on it, so each room's layer name carries
    /// its role.
    /// </summary>
    private static string Room(string layer, params string[] pts) => $"LAYER\n{layer}\nPLINE\n{string.Join("\n", pts)}\nЗамкнуть\n";

    /// <summary>
    /// Flat 1 has a 6×4=24 main contour, a 3×4=12 kitchen and a 6×1.5=9 balcony. Flat 2 has 4×4=16
    /// and a 3×1=3 loggia. The common area is 9×2=18, and the last layer fits no scheme.
    /// </summary>
    private static string Plan =>
        Room("1_1-кв.", "0,0", "6,0", "6,4", "0,4") +
        Room("1_1-кв._Кухня", "6,0", "9,0", "9,4", "6,4") +
        Room("1_1-кв._балкон", "0,-1.5", "6,-1.5", "6,0", "0,0") +
        Room("1_2-кв.", "10,0", "14,0", "14,4", "10,4") +
        Room("1_2-кв._лоджия", "10,4", "13,4", "13,5", "10,5") +
        Room("МОП_1", "0,5", "9,5", "9,7", "0,7") +
        Room("Прочее", "20,0", "21,0", "21,1");

    /// <summary>
    /// Ordinal sorting makes the order of the label list fixed.
    /// </summary>
    private static List<string> Labels() => HostRun.Entities().OfType<MText>().Select(t => t.Contents).OrderBy(s => s, StringComparer.Ordinal).ToList();

    private static Polyline Find(string layer) => HostRun.Entities().OfType<Polyline>().Single(p => p.Layer == layer);

    [Fact]
    public void ApartmentAreaSumsFlatsRoomsAndMop()
    {
        var output = HostRun.Run(Plan + "КВАРТИРОГРАФИЯ\nALL\n\n\n");
        Assert.Contains("Квартирография: квартир 2, помещений 5, МОП 1.", output);
        // 24 + 12 + 9·⅓ = 39, since the balcony counts at ⅓.
        Assert.Contains("1_1-кв. помещений 3, площадь 39.00", output);
        // 16 + 3·⅔ = 18, since the loggia counts at ⅔.
        Assert.Contains("1_2-кв. помещений 2, площадь 18.00", output);
        Assert.Contains("МОП: площадь 18.00", output);
        Assert.Contains("Пропущено полилиний на слоях не по схеме: 1.", output);
        Assert.DoesNotContain("перекрываются", output);
        // Room labels show full areas, such as balcony 9.00; the flat's label shows the weighted
        // total.
        Assert.Equal(new[] { "1-я кв.\\P39.00", "2-я кв.\\P18.00", "Кухня\\P12.00", "МОП\\P18.00", "балкон\\P9.00", "лоджия\\P3.00" }, Labels());

        var texts = HostRun.Entities().OfType<MText>().ToList();
        var flat1 = texts.Single(t => t.Contents.StartsWith("1-я"));
        // The flat's label sits at the centre (3,2) of its 6×4 contour, on the flat's layer.
        Assert.Equal(new Point3d(3, 2, 0), flat1.Location);
        Assert.Equal("1_1-кв.", flat1.Layer);
        // The kitchen's label is inside its contour at the lower left.
        var kitchen = texts.Single(t => t.Contents.StartsWith("Кухня"));
        Assert.Equal(AttachmentPoint.TopLeft, kitchen.Attachment);
        var e = kitchen.GeometricExtents;
        Assert.True(e.MinPoint.X > 6 && e.MaxPoint.X < 9 && e.MinPoint.Y > 0 && e.MaxPoint.Y < 4);
        // The top-left-attached kitchen label stays inside 6..9 × 0..4, within 0.5 of the
        // lower-left corner.
        Assert.True(e.MinPoint.X < 6.5 && e.MinPoint.Y < 0.5);

        // A second run over the same polylines replaces the first one's labels.
        HostRun.Run("КВПЛОЩ\nALL\n\n\n", keep: true);
        // Run on the same drawing, the second command leaves six labels, not twelve.
        Assert.Equal(6, Labels().Count);
    }

    [Fact]
    public void ApartmentAreaRecomputesOnChangeAndEraseAndWarnsOfOverlaps()
    {
        HostRun.Run(Plan + "APARTMENTAREA\nALL\n\n0.2\n");
        // Moves the kitchen's east vertices 1 and 2 to x in a separate committed transaction. The
        // next Run's output then shows the recomputation.
        void MoveKitchenEast(double x)
        {
            var db = HostRun.Db;
            using var tr = db.TransactionManager.StartTransaction();
            var pl = (Polyline)tr.GetObject(Find("1_1-кв._Кухня").ObjectId, OpenMode.ForWrite);
            pl.SetPointAt(1, new Point2d(x, 0));
            pl.SetPointAt(2, new Point2d(x, 4));
            tr.Commit();
        }
        MoveKitchenEast(9.5);
        var output = HostRun.Run("REGEN\n", keep: true);
        Assert.Contains("Квартирография пересчитана: квартир 2, МОП 1.", output);
        // A 9.5 edge makes the kitchen 3.5×4=14, so flat 1 becomes 39+2=41.
        Assert.Contains("1-я кв.\\P41.00", Labels());
        Assert.Contains("Кухня\\P14.00", Labels());
        Assert.Equal(6, Labels().Count);

        MoveKitchenEast(11);
        output = HostRun.Run("REGEN\n", keep: true);
        // At x=11 the kitchen reaches into flat 2's 10..14 contour, so both layers are named.
        Assert.Contains("помещения перекрываются - «1_1-кв._Кухня»", output);
        Assert.Contains("«1_2-кв.»", output);

        var balcony = Find("1_1-кв._балкон").Handle;
        output = HostRun.Run($"ERASE\n{balcony}\n\n", keep: true);
        Assert.Contains("Квартирография пересчитана", output);
        Assert.DoesNotContain(Labels(), l => l.StartsWith("балкон"));
        // The kitchen is still at x=11 (5×4=20) and the balcony is gone, so flat 1 is 24+20=44.
        Assert.Contains("1-я кв.\\P44.00", Labels());
    }

    [Fact]
    public void ApartmentLayerSchemeAndOverlapRules()
    {
        var r = ApartmentAreaCommands.Classify("3_12-КВ._Лоджия");
        // Case does not matter for "КВ." and the room word; the flat number is taken after the
        // underscore, and the loggia factor is ⅔.
        Assert.Equal(("3_12-КВ.", "12", 2.0 / 3.0, false), (r.FlatKey, r.FlatNo, r.Factor, r.Mop));
        Assert.Equal(1.0 / 3.0, ApartmentAreaCommands.Classify("1_1-кв._балкон").Factor);
        Assert.Equal(("1_1-кв.", ""), (ApartmentAreaCommands.Classify("1_1-кв.").FlatKey, ApartmentAreaCommands.Classify("1_1-кв.").Name));
        // The common-area marker is recognised after another prefix.
        Assert.True(ApartmentAreaCommands.Classify("Этаж2_МОП").Mop);
        // A layer not ending in the flat marker gives null.
        Assert.Null(ApartmentAreaCommands.Classify("1_1-квартира"));

        ApartmentAreaCommands.Room Sq(double x0, double y0, double x1, double y1) => new()
        {
            Ring = new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) },
        };
        var a = Sq(0, 0, 4, 4);
        // Shared wall, shared corner, same square, one inside another, crossing.
        Assert.Empty(ApartmentAreaCommands.FindOverlaps(new() { a, Sq(4, 0, 8, 4), Sq(-2, 4, 0, 6) }));
        // Two rooms that overlap give one entry, whether they are equal, nested or crossing.
        Assert.Single(ApartmentAreaCommands.FindOverlaps(new() { a, Sq(0, 0, 4, 4) }));
        Assert.Single(ApartmentAreaCommands.FindOverlaps(new() { a, Sq(1, 1, 2, 2) }));
        Assert.Single(ApartmentAreaCommands.FindOverlaps(new() { a, Sq(3, -1, 5, 5) }));

        // An L-shaped room: its centroid is outside, the label point is not.
        var l = new List<Point2d> { new(0, 0), new(10, 0), new(10, 1), new(1, 1), new(1, 10), new(0, 10) };
        var c = ApartmentAreaCommands.CentreInside(l);
        // The L's centroid is about (2.87,2.87), which lies in neither 1-wide arm. The label point
        // instead falls in the vertical arm, 0<x<1.
        Assert.True(c.X > 0 && c.X < 1 && c.Y > 0 && c.Y < 10);
    }
}
