/*
 * Drives the GeoVol plug-in end to end inside a hosted drawing and checks what it leaves behind.
 * Command scripts go through HostRun.Run, while palette-only methods of GeoVolCommands are called
 * directly through Call, with their prompt answers queued beforehand. Results are read back from
 * the drawing's entities and from the named-object dictionaries GEOVOL_SURFACES, GEOVOL_BOUNDARIES
 * and GEOVOL_CARTOGRAMS through Record, Field and LiveFaces, and Edges turns a mesh into a set of
 * undirected edge keys. Expected numbers come from closed-form relief and design functions that
 * the tests evaluate themselves. The last tests check DelaunayTriangulator on its own against
 * orientation, empty-circumcircle and hull-area rules.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Hosting;
using Xunit;
using ZenroZo.GeoVol;

namespace zenroZo.Tests;

public class GeoVolTests
{
    // The palette (WPF) gives the surface name to many commands; their computing methods take it
    // directly. This types the answers and calls the method on the current drawing. Each method
    // ends by refreshing the palette, which is WPF and throws here: that throw is expected.
    private static string Call(Action method, string input)
    {
        // Each call gets a fresh writer as Host.Out, so the returned text starts empty for that
        // call. The queued input answers the method's prompts in order.
        var sw = new StringWriter();
        Host.Out = sw;
        Host.Queue(input);
        try { method(); }
        catch (FileNotFoundException e) when (e.Message.Contains("PresentationFramework")) { sw.Write("\n(палитра WPF)"); }
        return sw.ToString();
    }

    /// <summary>
    /// Scripts that carry on with entities drawn by an earlier script pass keep: true.
    /// </summary>
    private static string Run(string script, bool keep = false) => HostRun.Run(script, keep);

    // 4 corners and a peak off the centre.
    private const string FivePoints = "POINT\n0,0,10\nPOINT\n10,0,11\nPOINT\n10,10,12\nPOINT\n0,10,11\nPOINT\n4,6,15\n";

    /// <summary>
    /// A plane used as relief. For example, Relief(10, 20) = 100 + 0.5 + 0.4 = 100.9. Because it is
    /// linear, a TIN on its grid reproduces it exactly, so the cartogram and zero-line tests can
    /// check results against it analytically.
    /// </summary>
    private static double Relief(double x, double y) => 100 + 0.05 * x + 0.02 * y;

    // "Рельеф": 6x6 points at 10 m, z = Relief; "Проект": 6x6 points shifted 0.5 m, z = 101.5.
    private static string TwoPointSurfaces()
    {
        var sb = new System.Text.StringBuilder();
        // Invariant culture writes values such as 100.9 or 10.5 with a dot, whatever the current
        // culture is.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 6; j++)
                sb.Append(string.Format(inv, "POINT\n{0},{1},{2}\n", i * 10, j * 10, Relief(i * 10, j * 10)));
        // The relief surface takes every point with ALL, and the blank line closes the selection
        // prompt.
        sb.Append("GEOVOLBUILD\nРельеф\nALL\n\n");
        var picks = new System.Text.StringBuilder();
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 6; j++)
            {
                // Design points sit 0.5 m off the relief grid in both x and y, from 0.5 to 50.5,
                // so the two surfaces share no vertex. Their z is a flat 101.5.
                sb.Append(string.Format(inv, "POINT\n{0},{1},101.5\n", i * 10 + 0.5, j * 10 + 0.5));
                // Each design point is also kept as a pick coordinate, so the project surface is
                // built from these 36 picks rather than from ALL.
                picks.Append(string.Format(inv, "{0},{1}\n", i * 10 + 0.5, j * 10 + 0.5));
            }
        sb.Append("GEOVOLBUILD\nПроект\n").Append(picks).Append('\n');
        return sb.ToString();
    }

    private static Xrecord Record(string dict, string key)
    {
        using var tr = HostRun.Db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(HostRun.Db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // A missing dictionary or key leaves x null, and callers treat null as no record.
        Xrecord x = null;
        if (nod.Contains(dict))
        {
            var d = (DBDictionary)tr.GetObject(nod.GetAt(dict), OpenMode.ForRead);
            if (d.Contains(key)) x = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForRead);
        }
        tr.Commit();
        return x;
    }

    /// <summary>
    /// Returns the string value of the first entry with the given type code. TypedValue is a
    /// struct, so a missing code yields a default whose Value is null. A missing record yields null
    /// through ?. as well.
    /// </summary>
    private static string Field(string surface, int code)
        => Record("GEOVOL_SURFACES", surface)?.Data.AsArray().FirstOrDefault(t => t.TypeCode == code).Value as string;

    /// <summary>
    /// Handle text is parsed as hexadecimal, so "1A" becomes 26, and is then resolved to an
    /// ObjectId in the test database.
    /// </summary>
    private static ObjectId Id(string handle) => HostRun.Db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

    // The faces listed in the record, or else the members of its group (as the registry reads them).
    private static List<Face> LiveFaces(string surface)
    {
        // Code 300 holds semicolon-separated handles. RemoveEmptyEntries drops the empty piece
        // after a trailing semicolon, so "1A;1B;" gives two ids.
        var ids = (Field(surface, 300) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Id).ToList();
        // The group named by code 304 supplies the ids only when no handles are listed.
        if (ids.Count == 0 && Field(surface, 304) is string g) ids = HostRun.Open<Group>(Id(g)).GetAllEntityIds().ToList();
        // Erased ids are filtered out, so faces removed by a command or by ERASE are not counted.
        return ids.Where(id => !id.IsErased).Select(id => HostRun.Open<Face>(id)).ToList();
    }

    /// <summary>
    /// Builds an order-independent key for an undirected edge by putting the ordinally smaller end
    /// first. E("4,6", "10,0") and E("10,0", "4,6") both give "10,0|4,6", because '1' sorts before
    /// '4'.
    /// </summary>
    private static string E(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    private static HashSet<string> Edges(IEnumerable<Face> faces)
    {
        // Keys use only x and y, rounded to three decimals, so an edge is identified by its plan
        // position whatever its elevations. Vertex (4,6,15) becomes "4,6".
        string K(Point3d p) => $"{p.X:0.###},{p.Y:0.###}";
        var set = new HashSet<string>();
        foreach (var f in faces)
            for (short i = 0; i < 3; i++)
            {
                // Walks the three sides of the triangle from vertex i to vertex i+1, with the last
                // side wrapping back to 0. A side shared by two faces lands in the set only once.
                var a = K(f.GetVertexAt(i)); var b = K(f.GetVertexAt((short)((i + 1) % 3)));
                set.Add(E(a, b));
            }
        return set;
    }

    // ---- jobs ----

    [Fact]
    public void BuildSurfaceFromPoints()
    {
        // Five points with four of them on the hull give 2·5 − 4 − 2 = 4 triangles, the count a
        // planar triangulation of that point set must have.
        var o = Run(FivePoints + "GEOVOLBUILD\nРельеф\nALL\n\n");
        Assert.Contains("Поверхность «Рельеф» построена: точек 5, треугольников 4.", o);
        var faces = LiveFaces("Рельеф");
        Assert.Equal(4, faces.Count);
        Assert.All(faces, f => Assert.Equal("TIN_Рельеф", f.Layer));
        // Code 301 lists one entry per source point, here the five POINTs.
        Assert.Equal(5, Field("Рельеф", 301).Split(';', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.NotNull(Field("Рельеф", 304));                           // the group the watcher and edits use
        // the name is taken: nothing is built twice
        o = Run("GEOVOLBUILD\nРельеф\n", keep: true);
        Assert.Contains("уже существует", o);
        Assert.Equal(4, HostRun.Entities().OfType<Face>().Count());
    }

    [Fact]
    public void SourcePointEditsRebuildTheSurface()
    {
        // The extra point (20,5,13) is drawn but is not yet part of surface А.
        // AddPointsInteractive then picks it at 20,5.
        Run(FivePoints + "GEOVOLBUILD\nА\nALL\n\nPOINT\n20,5,13\n");
        var o = Call(() => GeoVolCommands.AddPointsInteractive("А"), "20,5\n\n");
        // With (20,5) added, five of the six points are hull vertices, giving 2·6 − 5 − 2 = 5
        // triangles.
        Assert.Contains("добавлено точек: 1. Перестроена: точек 6, треугольников 5.", o);
        // The answers pick the peak at 4,6, give its new plan position 5,5, and then its new z of
        // 20.
        o = Call(() => GeoVolCommands.MovePointInteractive("А"), "4,6\n5,5\n20\n");
        Assert.Contains("перемещена в (5, 5, 20)", o);
        Assert.Contains(LiveFaces("А").SelectMany(f => new[] { f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2) }), p => p == new Point3d(5, 5, 20));
        // Removing (20,5) from the surface brings back 2·5 − 4 − 2 = 4 triangles.
        o = Call(() => GeoVolCommands.DeletePointInteractive("А"), "20,5\n");
        Assert.Contains("исключена из поверхности «А». Перестроена: точек 5, треугольников 4.", o);
        Assert.Equal(6, HostRun.Entities().OfType<DBPoint>().Count());   // the point itself stays
        // a surface without source points is refused
        Run("GEOVOLTESTSCENE\n");
        // The surface made by GEOVOLTESTSCENE has no source points, so adding points to it is
        // refused. The blank answer only ends the prompt.
        o = Call(() => GeoVolCommands.AddPointsInteractive("Тест_1_рельеф"), "\n");
        Assert.Contains("построена не по точкам", o);
    }

    [Fact]
    public void EdgeEditsFlipDeleteAndDraw()
    {
        Run(FivePoints + "GEOVOLBUILD\nА\nALL\n\n");
        var before = Edges(LiveFaces("А"));
        // The first triangulation contains the diagonal from the peak (4,6) to the corner (10,0).
        Assert.Contains(E("4,6", "10,0"), before);
        // The pick 7,3 is the midpoint of edge (4,6)–(10,0), so that edge is flipped into the
        // other diagonal of its quadrilateral, (0,0)–(10,10). A flip keeps four faces.
        var o = Call(() => GeoVolCommands.FlipEdgeInteractive("А"), "7,3\n");
        Assert.Contains("правка записана", o);
        var flipped = Edges(LiveFaces("А"));
        Assert.DoesNotContain(E("4,6", "10,0"), flipped);
        Assert.Contains(E("0,0", "10,10"), flipped);
        Assert.Equal(4, LiveFaces("А").Count);
        // The pick 15,2 lies to the right of the hull side x = 10, and the expected answer is the
        // border message rather than a rebuild.
        o = Call(() => GeoVolCommands.DeleteEdgeInteractive("А"), "15,2\n");
        Assert.Contains("на краю сетки", o);
        // Drawing the edge from 4,6 to 10,0 crosses (0,0)–(10,10) at (5,5) and restores the
        // original diagonal.
        o = Call(() => GeoVolCommands.DrawEdgeInteractive("А"), "4,6\n10,0\n");
        Assert.Contains("правка записана", o);
        Assert.Contains(E("4,6", "10,0"), Edges(LiveFaces("А")));
        // The pick 5,5 lies on the edge just drawn, because 4,6 to 10,0 follows y = 10 − x.
        // Deleting that edge leaves fewer than four faces after the rebuild.
        o = Call(() => GeoVolCommands.DeleteEdgeInteractive("А"), "5,5\n");
        Assert.Contains("перестроена", o);
        Assert.True(LiveFaces("А").Count < 4);
    }

    [Fact]
    public void RenameHideCopyMergeAndDeleteSurfaces()
    {
        Run(FivePoints + "GEOVOLBUILD\nА\nALL\n\n");
        // The first rename changes only letter case, from А to а, and the registry must then list
        // exactly that one name.
        Call(() => GeoVolCommands.RenameSurfaceInteractive("А"), "а\n");
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
            Assert.Equal(["а"], SurfaceRegistry.ListSurfaceNames(tr, HostRun.Db));
        Assert.Equal(4, LiveFaces("а").Count);
        // A rename to a different name moves the record: the old key disappears and the four faces
        // are found under Б.
        Call(() => GeoVolCommands.RenameSurfaceInteractive("а"), "Б\n");
        Assert.Null(Record("GEOVOL_SURFACES", "А"));
        Assert.Equal(4, LiveFaces("Б").Count);
        // Toggling twice hides and then shows the four faces, so they are visible again before the
        // copy is made.
        var o = Call(() => GeoVolCommands.ToggleTrianglesInteractive("Б"), "");
        Assert.Contains("треугольники скрыты (4)", o);
        Assert.All(LiveFaces("Б"), f => Assert.False(f.Visible));
        Call(() => GeoVolCommands.ToggleTrianglesInteractive("Б"), "");
        // The answer 2 is the vertical offset. The copy must have the same plan vertices with z
        // raised by 2.
        o = Call(() => GeoVolCommands.CopySurfaceInteractive("Б"), "2\n");
        Assert.True(o.Contains("«Б copy» создана как копия «Б» (смещение +2)"), o);
        Assert.Contains("«Б copy» создана как копия «Б» (смещение +2)", o);
        // Vs collects distinct vertices sorted by x and then y, so the two meshes can be compared
        // point by point.
        static IEnumerable<Point3d> Vs(List<Face> fs) => fs.SelectMany(f => new[] { f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2) }).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y);
        Assert.Equal(Vs(LiveFaces("Б")).Select(p => p + new Vector3d(0, 0, 2)), Vs(LiveFaces("Б copy")));
        // Merging takes the first surface from the list and cancels the next prompt. 5 + 5 points
        // and 4 + 4 triangles give the reported 10 and 8.
        o = Call(() => GeoVolCommands.MergeSurfacesInteractive("Б"), "Список\n1\n*Cancel*\n");
        Assert.Contains("К поверхности «Б» присоединены: Б copy. Итого точек 10, треугольников 8.", o);
        Assert.Equal(8, LiveFaces("Б").Count);
        // Code 309 of the joined part names its parent, Б.
        Assert.Equal("Б", Field("Б copy", 309));
        // the joined part follows its parent's rebuilds
        Call(() => GeoVolCommands.MovePointInteractive("Б"), "4,6\n4,6\n16\n");
        Assert.Equal(8, LiveFaces("Б").Count);
        // Deleting Б must also remove the joined part's record and every face in the drawing.
        o = Call(() => GeoVolCommands.DeleteSurfaceInteractive("Б"), "");
        Assert.Contains("удалена вместе с присоединёнными частями (1)", o);
        Assert.Null(Record("GEOVOL_SURFACES", "Б copy"));
        Assert.Empty(HostRun.Entities().OfType<Face>());
        // a surface whose faces are known only through its group loses them too
        Run(FivePoints + "GEOVOLBUILD\nВ\nALL\n\n");
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
        {
            // Rewrites В's record with empty face and point lists and a null third value, keeping
            // only the group handle. After this, its faces can be reached only through the group.
            SurfaceRegistry.WriteSurfaceRecord(tr, HostRun.Db, "В", new List<string>(), new List<string>(), null,
                SurfaceRegistry.GetSurfaceGroupHandle(tr, HostRun.Db, "В"));
            tr.Commit();
        }
        Call(() => GeoVolCommands.DeleteSurfaceInteractive("В"), "");
        Assert.Empty(HostRun.Entities().OfType<Face>());
    }

    [Fact]
    public void BoundariesCreateApplyAndDelete()
    {
        // The closed rectangle from (2,2) to (6,5) is registered as a hole-type boundary. The
        // first two prompts take blank answers, the curve is picked at its corner 2,2, and it gets
        // the name Граница_1.
        Run(FivePoints + "GEOVOLBUILD\nА\nALL\n\nPLINE\n2,2\n6,2\n6,5\n2,5\nЗамкнуть\n" +
            "GEOVOLBOUNDCREATE\n\n\n2,2\nОтверстие\nНет\n");
        var reg = Record("GEOVOL_BOUNDARIES", "Граница_1");
        // The boundary record holds the polyline's handle first and the type second.
        Assert.Equal("HOLE", reg.Data.AsArray()[1].Value);
        Assert.Equal(HostRun.Entities().OfType<Polyline>().Single().Handle.ToString(), reg.Data.AsArray()[0].Value);
        // A second create with the taken name is refused.
        var o = Run("GEOVOLBOUNDCREATE\nГраница_1\n", keep: true);
        Assert.Contains("Граница «Граница_1» уже существует", o);
        // A blank answer followed by the pick 2,2 selects the registered rectangle. Code 303 then
        // lists the boundary name with a trailing semicolon.
        o = Call(() => GeoVolCommands.AddBoundaryInteractive("А"), "\n2,2\n");
        Assert.Contains("Граница «Граница_1» применена к «А»", o);
        Assert.Equal("Граница_1;", Field("А", 303));
        foreach (var f in LiveFaces("А"))
        {
            // Each face is judged by its centroid. A centroid inside the open rectangle 2 < x < 6,
            // 2 < y < 5 would mean a face was left in the hole.
            double cx = (f.GetVertexAt(0).X + f.GetVertexAt(1).X + f.GetVertexAt(2).X) / 3, cy = (f.GetVertexAt(0).Y + f.GetVertexAt(1).Y + f.GetVertexAt(2).Y) / 3;
            Assert.False(cx > 2 && cx < 6 && cy > 2 && cy < 5, "a face inside the hole");
        }
        // Hidden entirely: the faces and the applied boundary; shown again: both.
        Call(() => GeoVolCommands.SetSurfaceQuickVisibility("А", false), "");
        Assert.All(HostRun.Entities().Where(e => e is Face || e is Polyline), e => Assert.False(e.Visible));
        Call(() => GeoVolCommands.SetSurfaceQuickVisibility("А", true), "");
        Assert.All(HostRun.Entities(), e => Assert.True(e.Visible));
        // an unregistered curve is refused
        Run("LINE\n20,20\n30,30\n\n", keep: true);
        o = Call(() => GeoVolCommands.AddBoundaryInteractive("А"), "\n25,25\n");
        Assert.Contains("не зарегистрирован как граница", o);
        // Deleting the boundary, picked at 2,2, removes its record, and the surface goes back to
        // four faces.
        o = Call(() => GeoVolCommands.DeleteBoundaryInteractive("Граница_1"), "\n2,2\n\n");
        Assert.Contains("Удалено границ: 1 (Граница_1)", o);
        Assert.Null(Record("GEOVOL_BOUNDARIES", "Граница_1"));
        Assert.Equal(4, LiveFaces("А").Count);
    }

    [Fact]
    public void TestSceneVolumeAndMidSurface()
    {
        var o = Run("GEOVOLTESTSCENE\n");
        Assert.Contains("«Тест_рельеф» 1250 граней, «Тест_проект» 1250 граней", o);
        // Both surface prompts take the first list entry. The totals are read from the single
        // MText on layer OBEM_ИТОГО.
        o = Call(() => GeoVolCommands.CalculateVolumeInteractive(null), "Список\n1\nСписок\n1\n");
        var total = HostRun.Entities().OfType<MText>().Single(m => m.Layer == "OBEM_ИТОГО").Contents;
        Assert.Contains("Выемка: площадь", total);
        Assert.Contains("Насыпь: площадь", total);
        // design − relief over 50 x 50: 7500 − 625 − 1250 − 6·∫exp(−r²/220) ≈ 1618 m³
        var bal = double.Parse(System.Text.RegularExpressions.Regex.Match(total, @"Баланс \(насыпь − выемка\): ([-0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(bal, 1600, 1640);
        Assert.Contains("Точный и проверочный расчёт сходятся", o);
        o = Run("GEOVOLMIDSURFACE\n1\n1\nСредняя\n", keep: true);
        Assert.Contains("«Средняя» построена", o);
        var f0 = LiveFaces("Средняя")[0].GetVertexAt(0);
        // relief and design repeat the scene's formulas. At x = 25, y = 25 they give 107.25 and
        // 103.5, so the mean there is 105.375.
        double relief = 100 + 6 * Math.Exp(-((f0.X - 25) * (f0.X - 25) + (f0.Y - 25) * (f0.Y - 25)) / 220) + 0.05 * f0.X;
        double design = 103 + 0.04 * f0.X - 0.02 * f0.Y;
        // xUnit rounds both values to zero decimals before comparing them.
        Assert.Equal((relief + design) / 2, f0.Z, 0);
        // Hidden and shown again, it keeps its two sources and is rebuilt from them after an edit.
        int count = LiveFaces("Средняя").Count;
        Call(() => GeoVolCommands.SetSurfaceQuickVisibility("Средняя", false), "");
        Call(() => GeoVolCommands.SetSurfaceQuickVisibility("Средняя", true), "");
        // Erasing one face of Средняя must lead to a rebuild from its two kept sources, so the
        // face count returns to its earlier value.
        o = Run($"ERASE\n{LiveFaces("Средняя")[0].Handle}\n\n", keep: true);
        Assert.True(count == LiveFaces("Средняя").Count, o);
    }

    [Fact]
    public void CartogramZeroLineAndDelete()
    {
        // The square from 10,10 to 40,40 becomes boundary ГР, answered as a work boundary, before
        // cartogram К1 is made from the two listed surfaces.
        Run(TwoPointSurfaces() + "PLINE\n10,10\n40,10\n40,40\n10,40\nЗамкнуть\n" +
            "GEOVOLBOUNDCREATE\nГР\n\n10,10\nГраницаРабот\nДа\n2\n" +
            "GEOVOLKARTOGRAMMA\nК1\nСписок\n2\nСписок\n1\n10\n\n0\n");
        var o = Run("", keep: true);
        // fill = ∫∫ max(0, 101.5 − relief) over the work boundary, cut the opposite
        double fill = 0, cut = 0, h = 0.05;
        for (double x = 10 + h / 2; x < 40; x += h)
            for (double y = 10 + h / 2; y < 40; y += h)
            {
                double d = 101.5 - Relief(x, y);
                if (d > 0) fill += d * h * h; else cut -= d * h * h;
            }
        var all = HostRun.Entities();
        var summary = all.OfType<MText>().Single(m => m.Layer == "KARTOGRAMMA_К1_ИТОГО").Contents;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        double F(string label) => double.Parse(System.Text.RegularExpressions.Regex.Match(summary, label + @": ([0-9.]+)").Groups[1].Value, inv);
        // Both totals are compared after rounding to whole cubic metres.
        Assert.Equal(fill, F("Насыпь"), 0);
        Assert.Equal(cut, F("Выемка"), 0);
        Assert.Contains(all, e => e is Table && e.Layer == "KARTOGRAMMA_К1_ТАБЛИЦЫ");
        // The design elevation 101.5 must appear as a label written with two decimals.
        Assert.Contains(all, e => e is MText m && m.Layer == "KARTOGRAMMA_К1_ОТМЕТКИ" && m.Contents == "101.50");
        Assert.NotNull(Record("GEOVOL_CARTOGRAMS", "К1"));

        o = Run("GEOVOLNULEVAYA\n2\n1\n", keep: true);
        Assert.Contains("Линия нулевых работ «Рельеф» / «Проект»", o);
        var zero = HostRun.Entities().OfType<Spline>().Single();
        for (int i = 0; i < zero.NumFitPoints; i++)
            Assert.Equal(101.5, Relief(zero.GetFitPointAt(i).X, zero.GetFitPointAt(i).Y), 1);

        o = Call(() => GeoVolCommands.DeleteCartogramInteractive("К1"), "");
        Assert.Contains("Картограмма «К1» удалена", o);
        Assert.DoesNotContain(HostRun.Entities(), e => e.Layer.StartsWith("KARTOGRAMMA_К1_"));
        Assert.Null(Record("GEOVOL_CARTOGRAMS", "К1"));
        // A second delete of the same name finds no record and reports it.
        o = Call(() => GeoVolCommands.DeleteCartogramInteractive("К1"), "");
        Assert.Contains("Картограмма «К1» не найдена в реестре", o);
    }

    [Fact]
    public void ZeroLineAlongTriangleEdges()
    {
        // «В_наклон» − «А10» is zero exactly on the faces' common edges x = 10.
        Run("POINT\n0,0,10\nPOINT\n20,0,10\nPOINT\n20,20,10\nPOINT\n0,20,10\nPOINT\n10,10,10\nGEOVOLBUILD\nА10\nALL\n\n" +
            "POINT\n0,0,9\nPOINT\n20,0,11\nPOINT\n20,20,11\nPOINT\n0,20,9\nPOINT\n10,10,10\n");
        // Skip(5) leaves the five points drawn after А10 was built. Their handles, one per line,
        // become the picks for В_наклон.
        var picks = string.Concat(HostRun.Entities().OfType<DBPoint>().Skip(5).Select(p => p.Handle + "\n"));
        // В_наклон is the plane z = 9 + 0.1x, so its difference from the flat 10 is 0.1x − 1. That
        // is zero along x = 10 from y = 0 to y = 20: one open spline of length 20.
        var o = Run("GEOVOLBUILD\nВ_наклон\n" + picks + "\nGEOVOLNULEVAYA\n1\n1\n", keep: true);
        Assert.Contains("сплайнов 1 (замкнутых 0), длина 20.00 м", o);
        var zero = HostRun.Entities().OfType<Spline>().Single();
        Assert.All(Enumerable.Range(0, zero.NumFitPoints), i => Assert.Equal(10, zero.GetFitPointAt(i).X, 6));
    }

    [Fact]
    public void ContoursFromSurfacesAndFaces()
    {
        Run("GEOVOLTESTSCENE\n");
        // The report for the scene's relief must show step 0.5, text height 0.3 and 14 levels.
        var o = Run("GEOVOLCONTOURSAUTO\n", keep: true);
        Assert.Contains("рельеф «Тест_1_рельеф» (шаг 0.5, текст 0.3): уровней 14", o);
        var lines = HostRun.Entities().OfType<Polyline>().Where(p => p.Layer == "Горизонтали_рельеф").ToList();
        Assert.NotEmpty(lines);
        // IEEERemainder by 0.5 is zero for multiples such as 103.5 or 104, so every relief contour
        // must sit on a 0.5 m level.
        Assert.All(lines, p => Assert.Equal(0, Math.IEEERemainder(p.Elevation, 0.5), 9));
        // a contour lies on its level of the hill: 100 + 6·exp(−r²/220) + 0.05x
        var top = lines.OrderByDescending(p => p.Elevation).First();
        // Each vertex of the highest contour is compared with the hill after rounding both values
        // to whole metres.
        for (int i = 0; i < top.NumberOfVertices; i++)
        {
            var v = top.GetPoint2dAt(i);
            double z = 100 + 6 * Math.Exp(-((v.X - 25) * (v.X - 25) + (v.Y - 25) * (v.Y - 25)) / 220) + 0.05 * v.X;
            Assert.Equal(top.Elevation, z, 0);
        }
        Assert.Contains(HostRun.Entities(), e => e is DBText t && t.Layer == "Горизонтали_рельеф_подписи" && t.TextString == "107");
        Assert.Contains(HostRun.Entities(), e => e is Line l && l.Layer == "Горизонтали_рельеф");      // slope ticks
        // Regenerating contours for one project surface, the second in the list, must remove the
        // relief contours and leave only project polylines.
        o = Run("GEOVOLCONTOURS\nОдна\nСписок\n2\nПроект\n1\n", keep: true);
        Assert.Contains("проект «Тест_2_проект» (шаг 1", o);
        Assert.DoesNotContain(HostRun.Entities(), e => e.Layer == "Горизонтали_рельеф");
        Assert.All(HostRun.Entities().OfType<Polyline>(), p => Assert.Equal("Горизонтали_проект", p.Layer));
        // Sets step 0.5 and label height 0.4, builds contours from face layers, then compares
        // those contours with the relief contour layer.
        o = Run("GEOVOLCONTOURSSET\n0.5\n0.4\nGEOVOLCONTOURSFROMFACES\nGEOVOLCOMPARECONTOURS\nГоризонтали_рельеф\n", keep: true);
        Assert.Contains("шаг 0.5 м, высота подписи 0.4 м — запомнено", o);
        Assert.Contains("Прочитано слоёв с гранями: 2", o);
        Assert.Contains("Сравнение с «Горизонтали_рельеф»", o);
    }

    [Fact]
    public void CompareContoursReadsFacesWithLevelEdges()
    {
        // A pyramid, peak 110 at (20,70), base 100; a square at 105 and a rectangle (no elevation).
        var o = Run("3DFACE\n0,50,100\n40,50,100\n20,70,110\n\n3DFACE\n40,50,100\n40,90,100\n20,70,110\n\n" +
                    "3DFACE\n40,90,100\n0,90,100\n20,70,110\n\n3DFACE\n0,90,100\n0,50,100\n20,70,110\n\nLAYER\nГОТ\n" +
                    "PLINE\n10,60,105\n30,60\n30,80\n10,80\nЗамкнуть\nPLINE\n5,65,0\n35,65\n35,75\n5,75\nЗамкнуть\n" +
                    "GEOVOLCOMPARECONTOURS\nГОТ\n");
        // Both lines on layer ГОТ lie inside the pyramid's plan, so none of them falls outside the
        // triangulation.
        Assert.Contains("проверено по TIN 2 (вне триангуляции 0)", o);
        // The rectangle runs from 102.5 at (5,65) on the west face, where z = 100 + 0.5x, to 107.5
        // at (20,65) on the south face, a spread of 5.00.
        Assert.Contains("Худшая линия: разброс 5.00 м (102.50…107.50 м)", o);
        // The third CSV line starts with a zero spread and 105.00 twice, which matches the square.
        Assert.StartsWith("0.000;105.00;105.00;", File.ReadAllLines(Path.Combine(Path.GetTempPath(), "contour_compare.csv"))[2]);
        // An open line (no own elevation) is not sampled on the chord back to its start: the peak.
        o = Run("LAYER\nОТКР\nPLINE\n10,60\n30,60\n30,80\n\nGEOVOLCOMPARECONTOURS\nОТКР\n", keep: true);
        // The open line's sides y = 60 and x = 30 lie at 105 on the south and east faces. The
        // chord from (30,80) back to (10,60) would cross the 110 peak at (20,70).
        Assert.Contains("Худшая линия: разброс 0.00 м (105.00…105.00 м)", o);
    }

    [Fact]
    public void SurfacesFromFileAndFacesAndHoleFilling()
    {
        var path = Path.Combine(Path.GetTempPath(), "geovol_pts.txt");
        // Twenty-five points on a 5 m grid, with x and y from 0 to 20 and z rising 0.5 per row,
        // form 4 × 4 cells of two triangles each, so 32 faces. For example, k = 7 gives 5 10 50.5.
        File.WriteAllLines(path, Enumerable.Range(0, 25).Select(k => $"{k / 5 * 5} {k % 5 * 5} {50 + k / 5 * 0.5:0.0}"));
        var o = Run($"GEOVOLSURFFROMTXT\n{path}\nФайл\n");
        Assert.Contains("«Файл»: точек 25, граней 32", o);
        Assert.Equal(32, LiveFaces("Файл").Count);
        // A surface read from a file has no drawn source points, so code 301 is empty.
        Assert.Empty(Field("Файл", 301));                                  // no source points

        Run("GEOVOLTESTSCENE\n");
        // erase two faces in the middle of the relief (row 10, column 10)
        var hole = LiveFaces("Тест_1_рельеф").Where(f => f.GetVertexAt(0) is { X: 20, Y: 20 }).Select(f => f.Handle.ToString()).ToList();
        Assert.Equal(2, hole.Count);
        // Filling holes on the first listed surface must bring the face count back to 1250.
        o = Run($"ERASE\n{hole[0]}\n{hole[1]}\n\nGEOVOLFILLHOLES\nСписок\n1\n", keep: true);
        Assert.True(1250 == LiveFaces("Тест_1_рельеф").Count, o);
        // Surfaces are then registered from face layers. The name given to the relief layer's
        // surface is read from the output, and that surface must hold all 1250 faces.
        o = Run("GEOVOLSURFFROMFACES\n", keep: true);
        Assert.Contains("Заведено поверхностей: 2 из слоёв 2", o);
        var name = System.Text.RegularExpressions.Regex.Match(o, @"«(S\d_TIN_Тест_1_рельеф)»: граней 1250").Groups[1].Value;
        Assert.True(1250 == LiveFaces(name).Count, o);
    }

    [Fact]
    public void SlopeSurfaces()
    {
        // Two three-vertex 3D polylines, a crest at z 10 and a wider line at z 5, give 6 points.
        // With two triangles per segment strip, that makes 4 triangles.
        var o = Run("3DPOLY\n0,0,10\n20,0,10\n20,20,10\n\n3DPOLY\n-5,-5,5\n25,-5,5\n25,25,5\n\n" +
                    "GEOVOLBUILDSLOPE\nОткос\n\n\n10,0\n\n\n10,-5\n");
        Assert.Contains("Поверхность «Откос» (откос) построена: точек 6, треугольников 4.", o);
        o = Run("GEOVOLSLOPETOELEV\nДоОтметки\n\n\n10,0\n0\n\n10,5\n", keep: true);
        Assert.Contains("«ДоОтметки» (откос до отметки 0) построена", o);
        // 2:1 from z 10 to 0: 5 m inward, the corner along its bisector
        var bottom = HostRun.Open<Polyline3d>(Id(Field("ДоОтметки", 307)));
        var pts = bottom.Cast<ObjectId>().Select(id => HostRun.Open<PolylineVertex3d>(id).Position).ToList();
        // The start (0,0) moves 5 m across the first side to (0,5). The corner (20,0) moves 5 m
        // along its bisector to about (16.464, 3.536). The end (20,20) moves to (15,20).
        Assert.Equal(new Point3d(0, 5, 0), pts[0]);
        Assert.Equal(20 - 5 / Math.Sqrt(2), pts[1].X, 6);
        Assert.Equal(5 / Math.Sqrt(2), pts[1].Y, 6);
        Assert.Equal(new Point3d(15, 20, 0), pts[2]);
        // A 20 m line on layer ОТКОС at a 5 m step is expected to get four ticks.
        Run("LAYER\nОТКОС\nLINE\n0,30\n20,30\n\n", keep: true);
        o = Run("GEOVOLSLOPETICKS\n\n\n\nСправа\n", keep: true);
        Assert.Contains("линий 1, штрихов 4 (шаг 5 м, длина 1 м, справа)", o);
        // The line runs toward +x, so its right side is −y, and every tick must end below y = 30.
        Assert.All(HostRun.Entities().OfType<Line>().Where(l => l.Layer == "ОТКОС_штрихи"), l => Assert.True(l.EndPoint.Y < 30));
    }

    [Fact]
    public void DaylightToGroundAndExtend()
    {
        // The crest runs from (10,10) to (40,10) at z 108 above the test scene's hill.
        Run("GEOVOLTESTSCENE\n3DPOLY\n10,10,108\n40,10,108\n\n");
        var o = Run("GEOVOLDAYLIGHT\nДневной\n1\n\n\n20,10\n\n20,20\n", keep: true);
        Assert.Contains("«Дневной» (откос до «Тест_1_рельеф») построена", o);
        // Toe reads the vertices of the 3D polyline whose handle is stored in the surface record
        // under code 307.
        List<Point3d> Toe(string surface) => HostRun.Open<Polyline3d>(Id(Field(surface, 307))).Cast<ObjectId>()
            .Select(id => HostRun.Open<PolylineVertex3d>(id).Position).ToList();
        var pts = Toe("Дневной");
        Assert.NotEmpty(pts);
        foreach (var p in pts)
        {
            double ground = 100 + 6 * Math.Exp(-((p.X - 25) * (p.X - 25) + (p.Y - 25) * (p.Y - 25)) / 220) + 0.05 * p.X;
            Assert.InRange(p.Z - ground, -0.1, 0.1);                        // on the ground
            // Away from the crest's ends, the drop from 108 divided by the distance from y = 10
            // must round to 2, so z falls 2 m per metre outward.
            if (p.X > 10.01 && p.X < 39.99) Assert.Equal(2.0, (108 - p.Z) / (p.Y - 10), 1);   // 2:1 down from the crest
        }
        // a flat pad extended down to the ground
        Run("POINT\n20,30,106\nPOINT\n30,30,106\nPOINT\n30,40,106\nPOINT\n20,40,106\nGEOVOLBUILD\nПлощадка\n20,30\n30,30\n30,40\n20,40\n\n", keep: true);
        o = Call(() => GeoVolCommands.ExtendSurfaceToDaylightInteractive("Площадка"), "2\n\n\n");
        Assert.Contains("Площадка", o);
        Assert.Contains("«Площадка»: продлена/укорочена до «Тест_1_рельеф»", o);
        // the new edge lies outside the pad, on the ground, 2:1 from the pad's rim
        var outside = LiveFaces("Площадка").SelectMany(f => new[] { f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2) })
            .Distinct().Where(p => p.X < 19.99 || p.X > 30.01 || p.Y < 29.99 || p.Y > 40.01).ToList();
        Assert.NotEmpty(outside);
        foreach (var p in outside)
        {
            double ground = 100 + 6 * Math.Exp(-((p.X - 25) * (p.X - 25) + (p.Y - 25) * (p.Y - 25)) / 220) + 0.05 * p.X;
            Assert.InRange(p.Z - ground, -0.1, 0.1);
        }
        // 1:2 from a corner 6 m above flat ground: the toe rounds the convex side on an arc of 12 m
        // at 15° steps, and meets the concave side in one corner point.
        Run("POINT\n0,0,100\nPOINT\n100,0,100\nPOINT\n100,100,100\nPOINT\n0,100,100\nGEOVOLBUILD\nЗемля\n0,0\n100,0\n100,100\n0,100\n\n" +
            "3DPOLY\n30,30,106\n70,30,106\n70,70,106\n\nGEOVOLDAYLIGHT\nВнешний\n1\n\n\n50,30\n1:2\n80,20\n" +
            "GEOVOLDAYLIGHT\nВнутренний\n2\n\n\n50,30\n1:2\n50,50\n");
        // Counts toe vertices that lie 12 m from the corner (70,30), within 0.001. A 90° turn
        // rounded in 15° steps has 6 intervals, so 7 points lie on the outer arc.
        int OnArc(string surface) => Toe(surface).Count(p => Math.Abs(Math.Sqrt((p.X - 70) * (p.X - 70) + (p.Y - 30) * (p.Y - 30)) - 12) < 1e-3);
        Assert.Equal((7, 1), (OnArc("Внешний"), OnArc("Внутренний")));
    }

    [Fact]
    public void WatcherRebuildsAfterDirectEdits()
    {
        var app = new GeoVolExtensionApplication();
        Run(FivePoints);
        // Initialize hooks the watcher. Terminate in the finally block unhooks it even when an
        // assertion fails.
        app.Initialize();
        try
        {
            Run("GEOVOLBUILD\nА\nALL\n\n", keep: true);
            var peak = HostRun.Entities().OfType<DBPoint>().Single(p => p.Position == new Point3d(4, 6, 15));
            using (var tr = HostRun.Db.TransactionManager.StartTransaction())
            {
                ((DBPoint)tr.GetObject(peak.ObjectId, OpenMode.ForWrite)).Position = new Point3d(5, 5, 18);
                tr.Commit();
            }
            var o = Run("REGEN\n", keep: true);
            Assert.Contains("Поверхность «А» перестроена автоматически", o);
            Assert.Contains(LiveFaces("А").SelectMany(f => new[] { f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2) }), p => p == new Point3d(5, 5, 18));
            // Erasing the peak leaves four hull points, so 2·4 − 4 − 2 = 2 triangles.
            o = Run($"ERASE\n{peak.Handle}\n\n", keep: true);
            Assert.Contains("точек 4, треугольников 2", o);
            o = Run("GEOVOLUNLOAD\n", keep: true);
            Run("ERASE\n0,0\n\n", keep: true);
            // After the unload, erasing at 0,0 no longer changes the surface, which keeps its two
            // faces.
            Assert.Equal(2, LiveFaces("А").Count);                          // no longer watched
        }
        finally
        {
            // Cleanup ends by disposing the palette, which is WPF and throws here after the
            // watcher is unhooked.
            try { app.Terminate(); } catch (FileNotFoundException) { }
        }
    }

    [Fact]
    public void PaletteOpeningSendsFacesToBack()
    {
        // OpenPalette (WPF) puts the surfaces' faces under everything else before it shows.
        Run(FivePoints + "GEOVOLBUILD\nА\nALL\n\nLINE\n0,0\n10,10\n\n");
        // BackfillDrawOrder is private and static, so it is reached by reflection with no target
        // and no arguments. The test reads Entities() as the draw order.
        typeof(GeoVolCommands).GetMethod("BackfillDrawOrder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
        var order = HostRun.Entities();
        // The four faces of А must come first, and the line drawn last must end the order.
        Assert.All(order.Take(4), e => Assert.IsType<Face>(e));
        Assert.IsType<Line>(order.Last());
    }

    [Fact]
    public void LandXmlWriteParseImport()
    {
        var t = typeof(zenroZo.LandXmlCommands);
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        var path = Path.Combine(Path.GetTempPath(), "geovol_test.xml");
        // Two triangles on four corner points, given as the index triples (0,1,2) and (0,2,3).
        var surf = ("Рельеф", new List<Point3d> { new(0, 0, 10), new(10, 0, 11), new(10, 10, 12), new(0, 10, 11) },
                    new List<(int, int, int)> { (0, 1, 2), (0, 2, 3) });
        t.GetMethod("WriteLandXml", flags).Invoke(null, new object[] { path, new List<(string, List<Point3d>, List<(int, int, int)>)> { surf } });
        // ParseLandXml receives null as its second argument. The returned list must hold the one
        // written surface with its name and points unchanged.
        var args = new object[] { path, null };
        var parsed = (System.Collections.IList)t.GetMethod("ParseLandXml", flags).Invoke(null, args);
        Assert.Single(parsed);
        var ps = parsed[0];
        Assert.Equal("Рельеф", ps.GetType().GetField("Name").GetValue(ps));
        Assert.Equal(surf.Item2, (List<Point3d>)ps.GetType().GetField("Points").GetValue(ps));
        Run("");
        var doc = Host.Doc;
        var o = Call(() =>
        {
            // Reflection wraps thrown exceptions in TargetInvocationException. Rethrowing the
            // inner exception lets Call's filter on the palette's FileNotFoundException see it.
            try { t.GetMethod("ImportOne", flags).Invoke(null, new object[] { doc, doc.Database, doc.Editor, ps }); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
        }, "\n");
        // The import must create the two faces and one DBPoint per file point.
        Assert.Equal(2, LiveFaces("Рельеф").Count);
        Assert.Equal(4, HostRun.Entities().OfType<DBPoint>().Count());

        // The file's own faces stay (an invisible one and one with an unknown point are left out).
        File.WriteAllText(path, "<LandXML><Surfaces><Surface name=\"Квадрат\"><Definition><Pnts><P id=\"1\">0 0 10</P>" +
            "<P id=\"2\">0 10 10</P><P id=\"3\">10 10 10</P><P id=\"4\">10 0 10</P><P id=\"5\">5 5 11</P></Pnts><Faces>" +
            "<F>1 2 5</F><F>2 3 5</F><F>3 4 5</F><F i=\"1\">4 1 5</F><F>4 1 9</F></Faces></Definition></Surface></Surfaces></LandXML>");
        ps = ((System.Collections.IList)t.GetMethod("ParseLandXml", flags).Invoke(null, new object[] { path, null }))[0];
        o = Call(() => t.GetMethod("ImportOne", flags).Invoke(null, new object[] { doc, doc.Database, doc.Editor, ps }), "\n");
        Run("REGEN\n", keep: true);
        Assert.Equal(3, LiveFaces("Квадрат").Count);
    }

    // ---- triangulator rules the surfaces rest on ----

    [Fact]
    public void TriangulatorKeepsEveryPointAndEmptyCircles()
    {
        // A fixed seed gives the same 60 random points on every run.
        var rnd = new Random(7);
        var pts = Enumerable.Range(0, 60).Select(_ => new Point3d(rnd.NextDouble() * 100, rnd.NextDouble() * 50, rnd.NextDouble())).ToList();
        // nearly collinear points on the hull edge and a duplicate
        pts.Add(new Point3d(-10, 25, 0)); pts.Add(new Point3d(-10, 25.0000001, 0)); pts.Add(new Point3d(-10, 60, 1));
        // pts[3] is added again as an exact duplicate, giving 64 points of which 63 are distinct.
        pts.Add(pts[3]);
        var tris = DelaunayTriangulator.Triangulate(pts);
        Assert.NotNull(tris);
        var used = tris.SelectMany(t => new[] { t.A, t.B, t.C }).ToHashSet();
        Assert.Equal(pts.Count - 1, used.Count);          // all but the duplicate
        foreach (var t in tris)
        {
            Point3d a = pts[t.A], b = pts[t.B], c = pts[t.C];
            // Every triangle must be counter-clockwise, meaning the cross product of AB and AC is
            // positive.
            Assert.True((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0);
            foreach (var p in pts)
            {
                double ax = a.X - p.X, ay = a.Y - p.Y, bx = b.X - p.X, by = b.Y - p.Y, cx = c.X - p.X, cy = c.Y - p.Y;
                // With p moved to the origin, this determinant is positive when p lies strictly
                // inside a counter-clockwise triangle's circumcircle. The triangle's own vertices
                // give about 0, hence the small tolerance.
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
        // Two points are too few, and the four points on y = x, with (1,1) repeated, are
        // collinear; both calls must return null. Three non-collinear points must give exactly one
        // triangle.
        Assert.Null(DelaunayTriangulator.Triangulate(new List<Point3d> { new(0, 0, 0), new(1, 1, 0) }));
        Assert.Null(DelaunayTriangulator.Triangulate(new List<Point3d> { new(0, 0, 0), new(1, 1, 5), new(3, 3, 1), new(1, 1, 0) }));
        Assert.Single(DelaunayTriangulator.Triangulate(new List<Point3d> { new(0, 0, 0), new(1, 0, 5), new(0, 1, 1) }));
    }

    /// <summary>
    /// Signed area by the shoelace formula, positive for counter-clockwise vertices. For example,
    /// (0,0), (1,0), (0,1) gives 0.5.
    /// </summary>
    private static double Area(Point3d a, Point3d b, Point3d c) => ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2;

    private static double HullArea(List<Point3d> pts)
    {
        // Distinct plan points sorted by x and then y feed two sweeps: left to right for the lower
        // hull, then back for the upper hull.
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
            // The last point of each sweep is the first point of the next one, so it is removed to
            // avoid counting it twice.
            h.RemoveAt(h.Count - 1);
        }
        double s = 0;
        // Shoelace sum over the closed hull. The counter-clockwise order makes it positive; for
        // example, the unit square sums to 2, an area of 1.
        for (int i = 0; i < h.Count; i++) s += h[i].X * h[(i + 1) % h.Count].Y - h[(i + 1) % h.Count].X * h[i].Y;
        return s / 2;
    }
}
