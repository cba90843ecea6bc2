/*
 * Tests the survey-by-codes pipeline. Field points are read from temporary text files or built
 * with P, decoded against the code registry and library, and processed by CodeProcessor. The
 * results are then drawn by commands run through HostRun, or checked directly as result objects.
 * Many tests first call HostRun.Run("") so that Host.Doc and its database exist. They then point
 * Host.Out at a StringWriter to capture the report of the calls that follow. The drawing's stores
 * (code journal, automation rules, code rules, project card, code programs) are written before the
 * import or read that depends on them.
 */
using System.IO.Compression;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Hosting;
using Xunit;
using zenroZo.Codes;

namespace zenroZo.Tests;

public class CodesTests
{
    /// <summary>
    /// Writes the text to a unique temporary path without a byte order mark. The GUID keeps
    /// repeated or parallel runs from sharing a file, and the given name keeps its extension and
    /// any space, as in "road plan.txt". The files are not deleted afterwards.
    /// </summary>
    private static string TempFile(string name, string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "zenroZo_codes_" + Guid.NewGuid().ToString("N") + "_" + name);
        // Without a byte order mark, the first field of the first line starts with its digit, so
        // the reader sees "1" rather than a marker followed by "1".
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// North is the second argument and East the third, so P(2, 0, 10, ...) lies 10 m east of the
    /// origin. Drawn X follows East and Y follows North. ZStr uses three decimals in the invariant
    /// culture, so 100.004 gives "100.004" on any machine.
    /// </summary>
    private static FieldPoint P(int no, double n, double e, string code, double z = 100.0) => new FieldPoint
    {
        LineNo = no, Num = no.ToString(), North = n, East = e, Z = z, ZStr = z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), Code = code
    };

    // ------------------------------------------------------------------ road plan

    private const string RoadSurvey =
        "1,1000.000,5000.000,100.000,RAX1\n" +
        "2,1000.000,5020.000,100.200,RAX1\n" +
        "3,1000.000,5050.000,100.500,RAX1K\n" +
        "4,1003.500,5000.000,99.950,RED1\n" +
        "5,1003.500,5050.000,100.450,RED1K\n" +
        "6,996.500,5000.000,99.950,RED2\n" +
        "7,996.500,5050.000,100.450,RED2K\n" +
        "8,1003.500,5010.000,99.900,PAV1\n" +
        "9,1003.500,5020.000,99.900,PAV1\n" +
        "10,996.500,5020.000,99.900,PAV1\n" +
        "11,996.500,5010.000,99.900,PAV1O\n" +
        "12,1004.000,5025.000,99.800,DRP\n";

    /// <summary>
    /// The axis runs from east 5000 to 5050 (50 m), with edges 3.5 m to each side. The PAV1 ring,
    /// closed by O, spans 7 m by 10 m = 70 m², and DRP is one drain point.
    /// </summary>
    [Fact]
    public void RoadPlanFileDrawsAxisEdgesPicketsAndSpec()
    {
        string file = TempFile("road plan.txt", RoadSurvey);
        // Each line of the script answers one prompt in turn: the file, insertion point 0,0, then
        // 1, 20 and 100. The picket labels below start at ПК1+00.00, which matches the 100.
        string output = HostRun.Run($"ROADPLANFILE\n{file}\n0,0\n1\n20\n100\n");
        Assert.Contains("Готово: ось 50.0 м, пикетов 4, покрытий 1, точек водоотвода 1.", output);
        var ents = HostRun.Entities();
        var axis = ents.OfType<Polyline>().Single(p => p.Layer == "ДОРОГА_ОСЬ");
        Assert.Equal(3, axis.NumberOfVertices);
        // With 0,0 as the insertion point, east 5050 is drawn at X 50, 50 m from the axis start at
        // east 5000.
        Assert.Equal(50.0, axis.GetPoint2dAt(2).X, 6);
        Assert.Equal(2, ents.OfType<Polyline>().Count(p => p.Layer == "ДОРОГА_КРОМКА"));
        Assert.True(ents.OfType<Polyline>().Single(p => p.Layer == "ДОРОГА_ПОКРЫТИЕ").Closed);
        Assert.Single(ents.OfType<Circle>(), c => c.Layer == "ДОРОГА_ДОЖДЕПРИЁМНИК");
        var texts = ents.OfType<DBText>().Select(t => t.TextString).ToList();
        // With a 20 m step, pickets fall at stations 0, 20 and 40, plus the axis end at 50 because
        // 20 does not divide 50.
        Assert.Equal(new[] { "ПК1+00.00", "ПК1+20.00", "ПК1+40.00", "ПК1+50.00" }, texts.Where(t => t.StartsWith("ПК")));
        Assert.Contains("PAV Покрытие  70.0  м²", texts);
        Assert.Contains("Дождеприёмник  1.0  шт", texts);
        // Each picket gets exactly one tick line, so four pickets give four lines.
        Assert.Equal(4, ents.OfType<Line>().Count(l => l.Layer == "ДОРОГА_ПИКЕТ"));
    }

    [Fact]
    public void RoadPlanFileWithoutPointsDrawsNothing()
    {
        // A path that does not exist is first reported as unreadable, then as holding no points.
        string output = HostRun.Run("ROADPLANFILE\n" + Path.Combine(Path.GetTempPath(), "zenroZo_codes_none.txt") + "\n");
        Assert.Contains("Не удалось прочитать файл", output);
        Assert.Contains("В файле нет точек.", output);
        // A file of unreadable lines reports them and stops before the insertion point.
        output = HostRun.Run("ROADPLANFILE\n" + TempFile("bad.txt", "a;b\nx;y;z;w\n") + "\n");
        Assert.Contains("меньше 4 значений", output);
        // The command stops before asking for the insertion point, so nothing is drawn.
        Assert.DoesNotContain("Точка вставки плана", output);
        Assert.Empty(HostRun.Entities());
    }

    [Fact]
    public void RoadPlanBuilderRules()
    {
        // The embedded registry and the library built from it decode the codes exactly as an
        // import would.
        var reg = CodeRegistry.LoadEmbedded();
        var lib = CodeImportV2.BuildLibrary(reg);
        // Two axes: the longer one is taken; the step does not divide the length, so the end is added.
        var pts = new List<FieldPoint>
        {
            P(1, 0, 0, "RAX1"), P(2, 0, 10, "RAX1K"),
            P(3, 0, 0, "RAX2"), P(4, 0, 30, "RAX2"), P(5, 5, 30, "RAX2K"),
            P(6, 10, 0, "GRN1"), P(7, 10, 10, "GRN1"), P(8, 20, 10, "GRN1"), P(9, 20, 0, "GRN1O"),
            P(10, 0, 0, "drp.1")
        };
        // Passing null for the drawing points and the rules leaves CodeProcessor to work from the
        // library and registry alone.
        var r = CodeProcessor.Process(pts, lib, null, null, reg);
        // Step 20, start 0. RAX1 is 10 m long, while RAX2 runs 30 m east and then 5 m north, 35 m
        // in all, so RAX2 becomes the axis. Pickets at 0 and 20 are followed by the end at 35.
        var m = RoadPlanBuilder.Build(r, 20, 0);
        Assert.Equal(35.0, m.AxisLength, 9);
        Assert.Equal(new[] { 0.0, 20.0, 35.0 }, m.Pickets.Select(p => p.Station));
        // The 35 m picket is the last RAX2 point, east 30 and north 5.
        Assert.Equal(new RoadPoint2(30, 5), m.Pickets[2].Position);
        // A closed axis is walked over its closing segment too, back to the first vertex.
        var ring = RoadPlanBuilder.Build(CodeProcessor.Process(new List<FieldPoint> { P(1, 0, 0, "RAX1"), P(2, 0, 10, "RAX1"), P(3, 10, 10, "RAX1O") }, lib, null, null, reg), 25, 0);
        Assert.Equal(20 + Math.Sqrt(200), ring.AxisLength, 9);
        // At a step of 25, the second picket lies 5 m into the closing segment from (10,10) back
        // to (0,0), so X = 10 − 5/√2 ≈ 6.464.
        Assert.Equal(10 - 5 / Math.Sqrt(2), ring.Pickets[1].Position.X, 9);
        Assert.Equal(new RoadPoint2(0, 0), ring.Pickets[2].Position);
        // The GRN1 ring covers east 0–10 by north 10–20, so its area is 100 m².
        Assert.Equal("GRN Газон", m.Spec[0].Name);
        Assert.Equal(100.0, m.Spec[0].Value, 9);
        Assert.Equal("м²", m.Spec[0].Unit);
        // Element drops the number, dot or dash tail and upper-cases the rest: "drp.1" gives DRP
        // and "LOT-П" gives LOT.
        Assert.Equal("DRP", RoadPlanBuilder.Element("drp.1"));
        Assert.Equal("LOT", RoadPlanBuilder.Element("LOT-П"));

        // A survey with only an edge line has no axis. The builder returns no pickets and a
        // warning, and the edge still yields one specification row.
        var none = RoadPlanBuilder.Build(CodeProcessor.Process(new List<FieldPoint> { P(1, 0, 0, "RED1"), P(2, 0, 10, "RED1K") }, lib, null, null, reg));
        Assert.Null(none.Axis);
        Assert.Empty(none.Pickets);
        Assert.Contains("в съёмке нет оси дороги (RAX) — пикетаж не построен", none.Warnings);
        Assert.Single(none.Spec);
    }

    [Fact]
    public void RoadDrawingTextsAndGrid()
    {
        // Stations split into whole hundreds and the remainder: 1205.5 gives 12 and 05.50.
        Assert.Equal("ПК0+00.00", RoadDrawing.PicketText(0));
        Assert.Equal("ПК12+05.50", RoadDrawing.PicketText(1205.5));
        // Rounded to centimetres before splitting, so no "+100.00".
        Assert.Equal("ПК2+00.00", RoadDrawing.PicketText(199.999));
        // Deltas are rounded to whole units with an explicit sign. 15.4 gives +15 and −7.6 gives
        // −8, while 0.2 rounds to 0 and carries no sign.
        Assert.Equal("+15", RoadDrawing.DeltaText(15.4));
        Assert.Equal("-8", RoadDrawing.DeltaText(-7.6));
        Assert.Equal("0", RoadDrawing.DeltaText(0.2));
        // Four items are placed three to a row. Columns step by 20 + 8 = 28, and the fourth item
        // wraps to a new row 10 + 12 = 22 below.
        var o = RoadDrawing.GridOrigins(4, 3, 20, 10, 8, 12);
        Assert.Equal(new[] { new RoadPoint2(0, 0), new RoadPoint2(28, 0), new RoadPoint2(56, 0), new RoadPoint2(0, -22) }, o);
    }

    // ------------------------------------------------------------------ road sections

    private static string Cell(string r, object v) => v is string s
        ? $"<c r=\"{r}\" t=\"inlineStr\"><is><t>{s}</t></is></c>"
        : $"<c r=\"{r}\"><v>{Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)}</v></c>";

    /// <summary>
    /// Builds a minimal xlsx package with a workbook, its relationships and one worksheet per
    /// dictionary key, in key order. Sheet n is rIdn and worksheets/sheetn.xml. Column letters come
    /// from 'A' plus the cell index, so a row fits at most 26 cells.
    /// </summary>
    private static string WriteXlsx(Dictionary<string, object[][]> sheets)
    {
        string path = Path.Combine(Path.GetTempPath(), "zenroZo_codes_" + Guid.NewGuid().ToString("N") + ".xlsx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // In create mode a ZipArchive writes one entry at a time, so each entry's writer is
        // disposed before the next entry is opened.
        void Put(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); w.Write(text); }
        var names = sheets.Keys.ToList();
        // Sheet names come from the dictionary keys, so a key that is not also a valid XML
        // attribute value would break the workbook.
        Put("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
            + string.Concat(names.Select((n, i) => $"<sheet name=\"{n}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
        Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(names.Select((n, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
        for (int i = 0; i < names.Count; i++)
        {
            var rows = sheets[names[i]];
            // Rows are numbered from 1, so the second value of the third row is written as cell
            // B3.
            Put($"xl/worksheets/sheet{i + 1}.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                + string.Concat(rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select((v, c) => Cell(((char)('A' + c)).ToString() + (r + 1), v))) + "</row>"))
                + "</sheetData></worksheet>");
        }
        // The archive is disposed on return, which completes the file before the caller reads it.
        return path;
    }

    /// <summary>
    /// Deviations, fact minus design, are +10, +30 and −10 mm at picket 0, and 0, −40 and +10 mm at
    /// picket 20. Only the two axis points exceed 20 mm, and the largest is 40 mm. The profile rows
    /// are out of picket order to test sorting. The thickness "0,05" uses a decimal comma.
    /// </summary>
    private static readonly Dictionary<string, object[][]> RoadBook = new()
    {
        ["Поперечники"] = new[]
        {
            new object[] { "Пикет", "Смещение, м", "Проект, м", "Факт, м", "Тип", "Код" },
            new object[] { 0, -3.5, 99.93, 99.94, "кромка", "RED" }, new object[] { 0, 0, 100.0, 100.03, "ось", "RAX" },
            new object[] { 0, 3.5, 99.93, 99.92, "кромка", "RED" },
            new object[] { 20, -3.5, 100.13, 100.13, "кромка", "RED" }, new object[] { 20, 0, 100.2, 100.16, "ось", "RAX" },
            new object[] { 20, 3.5, 100.13, 100.14, "кромка", "RED" },
        },
        ["Продольный"] = new[]
        {
            new object[] { "Пикет", "Проект, м", "Факт, м", "Уклон" },
            new object[] { 20, 100.2, 100.16, 10 }, new object[] { 0, 100.0, 100.03, 10 }, new object[] { 40, 100.4, 100.41, 10 },
        },
        ["Ось"] = new[] { new object[] { "Пикет", "X", "Y" }, new object[] { 0, 1000, 5000 } },
        ["Проект"] = new[] { new object[] { "Параметр", "Значение" }, new object[] { "Пикет начала", 0 }, new object[] { "Шаг, м", 20 } },
        ["Конструкция"] = new[] { new object[] { "Слой", "Толщина, м", "Материал" }, new object[] { "Покрытие", "0,05", "асфальтобетон" } },
    };

    [Fact]
    public void RoadSectionsFileDrawsSectionsProfileAndDeviations()
    {
        string file = WriteXlsx(RoadBook);
        // The path is quoted to check that quotes are stripped. The answers 10 and 20 match the
        // 10:1 profile exaggeration and the 20 mm tolerance that the results show.
        string output = HostRun.Run($"ROADSECTIONSFILE\n\"{file}\"\n0,0\n1\n10\n20\n");
        Assert.Contains("Готово: 2 поперечников, 6 точек, макс. отклонение 40 мм.", output);
        var ents = HostRun.Entities();
        // Two sections and the profile, each with design and fact lines and a frame.
        Assert.Equal(3, ents.OfType<Polyline>().Count(p => p.Layer == "ИС_ДОРОГА_ПРОЕКТ"));
        Assert.Equal(3, ents.OfType<Polyline>().Count(p => p.Layer == "ИС_ДОРОГА_ФАКТ"));
        Assert.Equal(3, ents.OfType<Polyline>().Count(p => p.Layer == "ИС_ДОРОГА_СЕТКА"));
        // Only the two axis points are out of the 20 mm tolerance: one arrow each.
        var arrows = ents.OfType<Line>().Where(l => l.Layer == "ИС_ДОРОГА_ОТКЛОНЕНИЯ").ToList();
        Assert.Equal(2, arrows.Count);
        // The first arrow is for +30 mm. At 10:1 exaggeration, 0.03 m becomes 0.3 drawing units.
        Assert.Equal(0.3, arrows[0].EndPoint.Y - arrows[0].StartPoint.Y, 6);
        var texts = ents.OfType<DBText>().Select(t => t.TextString).ToList();
        Assert.Contains("ПК0+00.00  (точек 3)", texts);
        // Picket 20's deviations 0, −40 and +10 mm give the range −40…+10.
        Assert.Contains("Δ -40…+10 мм", texts);
        Assert.Contains("Продольный профиль, м (преувеличение 10:1)", texts);
        // Profile points are sorted by picket: +30 at 0, -40 at 20, +10 at 40.
        var profile = ents.OfType<Polyline>().Last(p => p.Layer == "ИС_ДОРОГА_ФАКТ");
        // The profile polyline uses the picket as X, so the unsorted rows 20, 0, 40 come out as 0,
        // 20, 40.
        Assert.Equal(new[] { 0.0, 20.0, 40.0 }, Enumerable.Range(0, 3).Select(i => profile.GetPoint2dAt(i).X));
        // The first two texts on the deviation layer label the section arrows. The profile labels
        // follow in picket order.
        Assert.Equal(new[] { "+30", "-40", "+10" }, ents.OfType<DBText>().Where(t => t.Layer == "ИС_ДОРОГА_ОТКЛОНЕНИЯ").Skip(2).Select(t => t.TextString));
    }

    [Fact]
    public void RoadSectionsReaderWarningsAndMissingFile()
    {
        // The shared RoadBook dictionary is copied so that removing a sheet here leaves it whole
        // for other tests.
        var book = new Dictionary<string, object[][]>(RoadBook);
        book.Remove("Продольный");
        // Reading goes on without the longitudinal sheet. Both its absence and its missing header
        // become warnings, not errors.
        var data = RoadSectionsReader.Read(WriteXlsx(book));
        Assert.Contains("нет листа «Продольный»", data.Warnings);
        Assert.Contains("лист «Продольный»: не найдена шапка", data.Warnings);
        Assert.Equal(2, data.Sections.Count);
        // "0,05" is read with a decimal comma as 0.05 m.
        Assert.Equal(0.05, data.Layers.Single().Thickness, 9);
        Assert.Equal(20.0, data.Project.Step);
        // Against a 20 mm tolerance, the +30 and −40 mm axis points are the only ones outside.
        Assert.Equal(2, data.CountOutside(20));

        // A missing workbook is reported, then treated as having no cross-section sheet, and
        // nothing is drawn.
        string output = HostRun.Run("ROADSECTIONSFILE\n" + Path.Combine(Path.GetTempPath(), "zenroZo_codes_none.xlsx") + "\n");
        Assert.Contains("! файл не найден", output);
        Assert.Contains("В файле нет листа с поперечниками.", output);
        Assert.Empty(HostRun.Entities());
    }

    // ------------------------------------------------------------------ import by codes

    private const string CodedSurvey =
        "1,100.000,200.000,10.000,FNC1\n" +
        "2,100.000,210.000,10.100,FNC1\n" +
        "3,110.000,210.000,10.200,FNC1K\n" +
        "4,120.000,200.000,12.005,WLBT1\n" +
        "5,120.000,200.000,9.000,WLBB1\n" +
        "6,131.000,200.000,8.000,KL1\n" +
        "7,130.000,201.000,8.000,KL1\n" +
        "8,129.000,200.000,8.000,KL1\n" +
        "9,140.000,200.000,7.000,QQQ\n";

    /// <summary>
    /// The journal entry written first gives WLB its design elevation, so the import can compare
    /// against it. The KL points lie 1 m around north 130, east 200, giving a circle of radius 1.
    /// QQQ is not a registry code.
    /// </summary>
    [Fact]
    public void ImportByCodesBuildsObjectsOnLayersAndReports()
    {
        // Running no command still sets up the host, so Host.Doc and its database exist for the
        // direct calls below.
        HostRun.Run("");
        var doc = Host.Doc;
        // A design elevation for WLB in the drawing's code journal.
        CodeDict.Write(doc.Database, new[] { new CodeDict.Entry { Code = "WLB", DesignZ = 12.0, TolMm = 3 } });
        var sw = new StringWriter();
        // Output is captured from here on, so only the import's report is checked.
        Host.Out = sw;
        string file = TempFile("coded.txt", CodedSurvey);
        // These three calls repeat the command's own steps: read the file, process against the
        // drawing, then finish with a build.
        var pts = CodeImportCommands.ReadPoints(doc.Editor, file);
        var (r, lib) = CodeImportCommands.Process(doc.Database, pts, file);
        CodeImportCommands.Finish(doc, r, lib, "", build: true);
        string output = sw.ToString();

        Assert.Contains("Точек в файле;9", output);
        Assert.Contains("код «QQQ» не найден в реестре", output);
        Assert.Contains("Высота WLB#1", output);
        // The fact 12.005 against the design 12.000 gives +0.005 m = +5 mm, beyond ±3 mm.
        Assert.Contains("Проект/факт WLB;4;факт 12.005;проект 12.000;;+0.005;ВНЕ допуска ±3 мм", output);
        var ents = HostRun.Entities();
        var fence = ents.OfType<Polyline3d>().Single();
        Assert.Equal("20_ПОС_ЗАБОР", fence.Layer);
        var well = ents.OfType<Circle>().Single();
        Assert.Equal("73_ТОЧЕЧН_KL", well.Layer);
        Assert.Equal(1.0, well.Radius, 9);
        // The circle center is X = east 200 and Y = north 130.
        Assert.Equal((200.0, 130.0), (well.Center.X, well.Center.Y));
        // The alias WLBT means WLB.V and goes to the aspect's layer; the deviation is +5 mm, out of ±3.
        var top = ents.OfType<DBPoint>().Single(p => p.Position.Z == 12.005);
        Assert.Equal("55_СТЕНЫ_ПОДВАЛ_ОТМ", top.Layer);
        // The extended data holds an application name, then the point number and the raw field
        // code.
        Assert.Equal(new object[] { "ZENROZO_PT", "4", "WLBT1" }, top.XData.AsArray().Select(v => v.Value));
        var dev = ents.OfType<DBText>().Single(t => t.TextString == " Δ+5");
        // Colour index 1 marks the out-of-tolerance deviation label.
        Assert.Equal(1, dev.ColorIndex);
        Assert.Single(ents.OfType<DBPoint>(), p => p.Layer == CodeLibrary.UnrecognizedLayer);
        // Automation defaults: KL points are not created, FNC keeps no elevation labels and its
        // number labels are on a layer switched off.
        Assert.DoesNotContain(ents.OfType<DBPoint>(), p => p.Layer == "73_ТОЧЕЧН_KL");
        Assert.DoesNotContain(ents.OfType<DBText>(), t => t.Layer == "20_ПОС_ЗАБОР_ВЫС");
        Assert.True(HostRun.Record<LayerTableRecord>(doc.Database.LayerTableId, "20_ПОС_ЗАБОР_НОМ").IsOff);
        Assert.False(HostRun.Record<LayerTableRecord>(doc.Database.LayerTableId, "20_ПОС_ЗАБОР").IsOff);
        // Six points are built: three fence points, two wall points and the unknown QQQ. The three
        // KL points are not created. The two lines are the fence and the well circle.
        Assert.Contains("Построено: точек 6, линий 2.", output);
        // The codes used are listed once each in alphabetical order, and the unknown QQQ is left
        // out.
        Assert.Equal("FNC,KL,WLB", ProjectCardStore.Read(doc.Database).CodesUsed);
    }

    [Fact]
    public void ImportByCodesCheckModeLeavesTheDrawingAndPairsWithDrawingPoints()
    {
        HostRun.Run("");
        var doc = Host.Doc;
        var first = CodeImportCommands.Process(doc.Database, new List<FieldPoint> { P(1, 0, 0, "STK1") }, "a.txt");
        // The first run builds the design point STK1 into the drawing, so later runs can pair with
        // it.
        CodeImportCommands.Finish(doc, first.Result, first.Library, "", build: true);
        int before = HostRun.Entities().Count;
        var sw = new StringWriter();
        Host.Out = sw;
        // The fact point of a second run pairs with the design point already in the drawing.
        // The design point repeated in the file is the one already drawn, so it is not counted twice.
        var second = CodeImportCommands.Process(doc.Database, new List<FieldPoint> { P(1, 0, 0, "STK1"), P(2, 0.01, 0.02, "ASB1", 100.004) }, "b.txt");
        // build: false checks only, and the text given to Finish is reported as the height system.
        CodeImportCommands.Finish(doc, second.Result, second.Library, "Снято в БСВ", build: false);
        string output = sw.ToString();
        // A check run adds no entities to the drawing.
        Assert.Equal(before, HostRun.Entities().Count);
        Assert.Contains("Проверка: чертёж не изменён.", output);
        Assert.Contains("Система высот", output);
        var pair = second.Result.Pairs.Single(p => p.Kind == "Разбивка: проект → факт");
        Assert.Equal("0.004", pair.DZ);
        // The plan offset is √(0.01² + 0.02²) ≈ 0.02236 m, so it starts "0.022".
        Assert.StartsWith("0.022", pair.DPlan);
        Assert.Equal("проект: тчк 1, Z 100.000", pair.A);
        // Only a build records the codes applied in the drawing.
        Assert.Equal("STK", ProjectCardStore.Read(doc.Database).CodesUsed);
        // A fact point with no design point near it is listed alone.
        var third = CodeImportCommands.Process(doc.Database, new List<FieldPoint> { P(3, 5, 5, "ASB2") }, "c.txt");
        // ASB2 at north 5, east 5 has no design point near it, so its design side shows a dash.
        Assert.Equal("—", third.Result.Pairs.Single().A);
    }

    [Fact]
    public void ImportByCodesFollowsTheDrawingsAutomationAndSuffixRules()
    {
        HostRun.Run("");
        var doc = Host.Doc;
        // The rules are stored in the drawing. A code given in lower case is read back
        // upper-cased, and "*" applies to codes with no rule of their own.
        CodeAutomation.Write(doc.Database, new[]
        {
            new CodeAutomationRule { Code = "fnc", Line = "SKIP" },
            new CodeAutomationRule { Code = "*", Point = "HIDE", LayerState = "FREEZE" }
        });
        var rules = CodeRules.Defaults();
        // Raising the auto-close distance to 3 m, with a warning band up to 6 m, lets the 2 m gap
        // of the VK line close.
        rules.AutoCloseDist = 3.0;
        rules.AutoCloseWarnDist = 6.0;
        CodeRules.Write(doc.Database, rules);
        Host.Out = new StringWriter();
        var pts = new List<FieldPoint>
        {
            P(1, 0, 0, "FNC1"), P(2, 0, 10, "FNC1K"),
            P(3, 20, 0, "VK1"), P(4, 20, 10, "VK1"), P(5, 30, 10, "VK1"), P(6, 22, 0, "VK1"),
            P(7, 40, 0, "CTRL1")
        };
        // Process reads the automation and code rules just written to the drawing, so they must be
        // written before this call.
        var (r, lib) = CodeImportCommands.Process(doc.Database, pts, "rules.txt");
        CodeImportCommands.Finish(doc, r, lib, "", build: true);
        var ents = HostRun.Entities();
        // FNC: its line is skipped by the drawing's rule, its points keep the built-in rule.
        Assert.DoesNotContain(ents, e => e is Polyline3d p && p.Layer == "20_ПОС_ЗАБОР");
        Assert.Equal(2, ents.OfType<DBPoint>().Count(p => p.Layer == "20_ПОС_ЗАБОР"));
        // VK: the 2 m gap is closed under the drawing's 3 m threshold.
        Assert.True(ents.OfType<Polyline3d>().Single(p => p.Layer == "70_ЗЕМЛЯ_VK").Closed);
        // CTRL has no own rule: "*" creates its point on a layer switched off, then freezes it.
        var ctrl = HostRun.Record<LayerTableRecord>(doc.Database.LayerTableId, "02_ГРО");
        Assert.True(ctrl.IsOff && ctrl.IsFrozen);
        Assert.Single(ents.OfType<DBPoint>(), p => p.Layer == "02_ГРО");
        // The rules come back ordered "*" then FNC.
        Assert.Equal(new[] { "*", "FNC" }, CodeAutomation.Read(doc.Database).Rules.Select(x => x.Code));
    }

    [Fact]
    public void CodeLibraryWritesTheUserRegistryThatImportReads()
    {
        // CODELIB writes the user registry to CodeRegistry.UserPath. The finally block deletes it,
        // so later tests fall back to the embedded registry.
        string output = HostRun.Run("CODELIB\n");
        string path = CodeRegistry.UserPath;
        try
        {
            Assert.Contains("Реестр кодов v2: " + path, output);
            Assert.Empty(CodeRegistry.LoadFile(path).Errors);
            // An edit of the file changes the layer the import puts the fence on.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"layer\": \"20_ПОС_ЗАБОР\"", "\"layer\": \"21_ЗАБОР\""));
            var doc = Host.Doc;
            var (_, lib) = CodeImportCommands.Process(doc.Database, CodeImportCommands.ReadPoints(doc.Editor, TempFile("coded.txt", CodedSurvey)), "");
            Assert.Equal("21_ЗАБОР", lib.Find(CodeObjKind.Line, "FNC").Layer);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void UserCodeLibraryRoundTripsThroughItsCsv()
    {
        // The default CSV parses without warnings, so any warning after the round trip would come
        // from serialization.
        var lib = CodeLibrary.Parse(CodeLibrary.DefaultCsv, "");
        Assert.Empty(lib.Warnings);
        // Lines and points are serialized together, and parsing splits them again by their type
        // column.
        string csv = UserCodeLibraryStore.Serialize(lib.Lines.Values.Concat(lib.Points.Values));
        var back = CodeLibrary.Parse(csv, "");
        Assert.Equal((lib.Lines.Count, lib.Points.Count), (back.Lines.Count, back.Points.Count));
        Assert.True(back.Find(CodeObjKind.Line, "SV").Round);
        Assert.Equal(("CIRCLE_3PT", "POINTOBJ"), (back.Find(CodeObjKind.Line, "KL").Geom, back.Find(CodeObjKind.Line, "KL").Group));
        // An old file without the shape column gets the shapes and the design codes added.
        var old = CodeLibrary.Parse("Тип;Код объекта;Что снимаем;Слой\nТочка;PILU;Свая;42_СВАИ\n", "");
        Assert.True(old.Find(CodeObjKind.Point, "PILU").Rect);
        Assert.NotNull(old.Find(CodeObjKind.Line, "FNCV"));
        Assert.NotNull(old.Find(CodeObjKind.Point, "RS"));
    }

    // ------------------------------------------------------------------ registry and parser

    [Fact]
    public void EmbeddedRegistryIsValidAndCoversTheCatalogAndJournal()
    {
        // The embedded registry must load with no errors. Its catalog and the library built from
        // it must also report no problems.
        var reg = CodeRegistry.LoadEmbedded();
        Assert.Empty(reg.Errors);
        Assert.Empty(CodeProgrammer.CatalogProblems(reg));
        var lib = CodeImportV2.BuildLibrary(reg);
        Assert.Empty(lib.Warnings);
        Assert.NotNull(lib.Find(CodeObjKind.Line, "RAX"));
        Assert.NotNull(lib.Find(CodeObjKind.Point, "CTRL"));
        Assert.True(lib.Find(CodeObjKind.Line, "KL").Round);
        Assert.True(lib.Find(CodeObjKind.Line, "OP").Rect);
    }

    [Fact]
    public void FieldCodeParserWithTheRegistry()
    {
        var reg = CodeRegistry.LoadEmbedded();
        // Lower-case input is upper-cased, and the .V aspect selects the wall elevation layer.
        var a = FieldCodeParserV2.Parse("wlb1.v", reg);
        Assert.True(a.Ok);
        Assert.Equal(("WLB1.V", "55_СТЕНЫ_ПОДВАЛ_ОТМ"), (a.Canonical, a.Layer));
        // Cyrillic look-alikes become Latin; the alias gives its aspect; K ends the line.
        var b = FieldCodeParserV2.Parse("РILС7", reg);
        Assert.Equal(("PIL7.S", "PILC"), (b.Canonical, b.AliasName));
        var c = FieldCodeParserV2.Parse("FNC2K", reg);
        Assert.True(c.End);
        // GRV is an alias that expands to SH.T with no number.
        Assert.Equal("SH.T", FieldCodeParserV2.Parse("GRV", reg).Canonical);
        var d = FieldCodeParserV2.Parse("FNX1", reg);
        Assert.False(d.Ok);
        // FNX is not a code, and the nearest registry code is offered as a suggestion.
        Assert.Equal("FNC", d.Suggestion);
        Assert.Contains("не предусмотрен", FieldCodeParserV2.Parse("FNC1.V", reg).Error);
        // A bare WLB still parses, but with a warning that it needs a number.
        Assert.Contains("нужен номер", FieldCodeParserV2.Parse("WLB", reg).Warnings.Single());
    }

    [Fact]
    public void RegistryParseErrorsAreReported()
    {
        // Malformed JSON yields a single error prefixed "Реестр: ".
        Assert.StartsWith("Реестр: ", CodeRegistry.Parse("[1,").Errors.Single());
        Assert.Equal("Реестр: корень файла должен быть объектом", CodeRegistry.Parse("[1]").Errors.Single());
        Assert.Contains("Реестр: элемент не объект", CodeRegistry.Parse("{\"elements\":[1]}").Errors);
        var bad = CodeRegistry.Parse("{\"elements\":[{\"code\":\"AB\",\"kind\":\"line\",\"geometry\":\"NONE\",\"layer\":\"L\"}],\"aliases\":{\"AB\":{\"code\":\"AB\"}}}");
        Assert.Contains("Реестр: AB - вид «line» не совпадает с геометрией NONE", bad.Errors);
        Assert.Contains("Реестр: алиас AB совпадает с кодом элемента", bad.Errors);
        // The parser refuses every code from a registry with errors and repeats its first error.
        Assert.Equal("реестр кодов с ошибками: " + bad.Errors[0], FieldCodeParserV2.Parse("AB", bad).Error);
    }

    // ------------------------------------------------------------------ processor rules (ZENROZOAUTOCLOSETST)

    [Fact]
    public void AutoCloseAndFormulaSelfTestsPassFromTheHost()
    {
        // Both self-test commands run in one host session, and each prints its own OK line.
        var output = HostRun.Run("ZENROZOAUTOCLOSETST\nZENROZOFORMULATEST\n");
        Assert.Contains("AUTOCLOSETST OK", output);
        Assert.Contains("FORMULATEST OK", output);
    }

    [Fact]
    public void AutoCloseThresholdsAndEndings()
    {
        var lib = CodeLibrary.Parse(null, "");
        // Go runs the processor on an empty list of drawing points and no registry, so only the
        // given rules decide closing.
        CodeImportResult Go(CodeRuleSet rules, params FieldPoint[] pts) => CodeProcessor.Process(pts.ToList(), lib, new List<FieldPoint>(), rules, null);
        // The square runs (0,0), (10,0), (10,10), then a last point at north dy and east dx. Its
        // gap to the start is √(dx² + dy²).
        FieldPoint[] Sq(double dx, double dy, string last = "VK1") => new[] { P(1, 0, 0, "VK1"), P(2, 10, 0, "VK1"), P(3, 10, 10, "VK1"), P(4, dy, dx, last) };
        var rules = CodeRules.Defaults();

        // A gap of √(0.2² + 0.2²) ≈ 0.28 m is inside the default auto-close distance.
        var a = Go(rules, Sq(0.2, 0.2));
        Assert.True(a.Lines.Single().Closed);
        Assert.Contains(a.Issues, i => i.Text.Contains("автоматически замкнута"));
        // A 1 m gap is too wide to close but inside the warning band, so the line stays open and
        // is reported as almost closed.
        var b = Go(rules, Sq(1.0, 0));
        Assert.False(b.Lines.Single().Closed);
        Assert.Contains(b.Issues, i => i.Text.Contains("почти замкнута"));
        // A 5 m gap is outside both thresholds, so the only remark is that the line did not end
        // before the file did.
        var c = Go(rules, Sq(5.0, 0));
        Assert.Contains(c.Issues, i => i.Text.Contains("не завершена до конца файла"));
        Assert.DoesNotContain(c.Issues, i => i.Text.Contains("замкнута"));
        // An explicit K keeps the line open without remarks; O closes it.
        var k = Go(rules, Sq(0.1, 0.1, "VK1K"));
        Assert.False(k.Lines.Single().Closed);
        // An explicit K keeps the line open without remarks, even with a 5 m gap.
        Assert.Empty(Go(rules, Sq(0, 5, "VK1K")).Issues);
        Assert.True(Go(rules, Sq(0, 0, "VK1O")).Lines.Single().Closed);
        // Two points 0.14 m apart are not auto-closed.
        Assert.DoesNotContain(Go(rules, P(1, 0, 0, "VK1"), P(2, 0.1, 0.1, "VK1")).Lines, l => l.Closed);
        var wide = CodeRules.Defaults();
        wide.AutoCloseDist = 3.0;
        wide.AutoCloseWarnDist = 6.0;
        // With 3 m and 6 m thresholds, a 2 m gap closes.
        Assert.True(Go(wide, Sq(2.0, 0)).Lines.Single().Closed);
    }

    [Fact]
    public void ElementsRectanglesAndCirclesFromPoints()
    {
        var reg = CodeRegistry.LoadEmbedded();
        var lib = CodeImportV2.BuildLibrary(reg);
        // Three corners of a column: the fourth is added; two points of a well give no circle.
        var r = CodeProcessor.Process(new List<FieldPoint>
        {
            P(1, 0, 0, "COL1"), P(2, 0, 4, "COL1"), P(3, 3, 4, "COL1K"),
            P(4, 50, 50, "KL1"), P(5, 51, 51, "KL1")
        }, lib, null, null, reg);
        var col = r.Lines.Single();
        Assert.Equal(4, col.Vertices.Count);
        Assert.Equal((0.0, 3.0), (col.Vertices[3].East, col.Vertices[3].North));
        Assert.Single(r.Points, p => p.Pt.Synthetic && p.Pt.Num == "" && p.Obj.Code == "COL1" && p.Pt.East == 2 && p.Pt.North == 1.5);
        // Two points cannot define a circle, so the KL points give a warning instead of a circle.
        Assert.Contains(r.Issues, i => i.Text.Contains("круглый объект по двум точкам не строится"));
        // The parser's warnings reach the report: a column without its number.
        var w = CodeProcessor.Process(new List<FieldPoint> { P(1, 0, 0, "COL.C") }, lib, null, null, reg);
        Assert.Equal("для COL нужен номер: COL1", w.Issues.Single().Text);
        Assert.Equal(IssueLevel.Warning, r.Issues.Single(i => i.Text.Contains("круглый")).Level);
        // OH / KH close an element and keep the point in its plan contour, as plain O / K do.
        var h = CodeProcessor.Process(new List<FieldPoint>
        {
            P(1, 102, 200, "KL1"), P(2, 100, 202, "KL1"), P(3, 98, 200, "KL1OH"),
            P(4, 0, 300, "TMP1"), P(5, 10, 300, "TMP1"), P(6, 10, 305, "TMP1KH")
        }, lib, null, null, reg);
        var kl = h.Lines.Single(l => l.IsCircle);
        Assert.Equal((200.0, 100.0, 2.0), (Math.Round(kl.Cx, 9), Math.Round(kl.Cy, 9), Math.Round(kl.Cr, 9)));
        var tmp = h.Lines.Single(l => !l.IsCircle);
        Assert.Equal(new[] { (300.0, 0.0), (300.0, 10.0), (305.0, 10.0), (305.0, 0.0) }, tmp.Vertices.Select(v => (v.East, v.North)));
        Assert.Single(h.Points, p => p.Pt.Synthetic && p.Obj.Code == "TMP1" && p.Pt.East == 302.5 && p.Pt.North == 5);
    }

    // ------------------------------------------------------------------ design formulas (ZENROZOFORMULATEST) and the journal

    [Fact]
    public void DesignFormulasResolveChainsAndBlockErrors()
    {
        // FP = −3 gives PV = −4.2 and PN = −4.5. X = (−3 − 0.2) + 0.05 = −3.15, written with
        // decimal commas.
        var chain = new List<CodeDesignFormula.Item>
        {
            new() { Code = "FP", Value = -3.0 }, new() { Code = "PV", Expression = "=FP-1.200" }, new() { Code = "PN", Expression = "=PV-0.300" },
            new() { Code = "X", Expression = "=(FP - 0,200) + 0,05" }
        };
        Assert.Empty(CodeDesignFormula.Resolve(chain));
        Assert.Equal(-4.5, chain[2].Value.Value, 9);
        Assert.Equal(-3.15, chain[3].Value.Value, 9);
        // Resolving again after FP changes updates the whole chain: −2.8 − 1.2 − 0.3 = −4.3.
        chain[0].Value = -2.8;
        Assert.Empty(CodeDesignFormula.Resolve(chain));
        Assert.Equal(-4.3, chain[2].Value.Value, 9);

        // A reference to a code not in the list produces an error naming it, and the value stays
        // null.
        var missing = new List<CodeDesignFormula.Item> { new() { Code = "PV", Expression = "=NOPE-1" } };
        Assert.Contains("NOPE", CodeDesignFormula.Resolve(missing).Single());
        Assert.Null(missing[0].Value);
        // Two formulas that refer to each other give errors and leave both values null.
        var loop = new List<CodeDesignFormula.Item> { new() { Code = "A", Expression = "=B+1" }, new() { Code = "B", Expression = "=A-1" } };
        Assert.NotEmpty(CodeDesignFormula.Resolve(loop));
        Assert.Null(loop[0].Value);
    }

    [Fact]
    public void CodeJournalDefaultsWriteAndRead()
    {
        HostRun.Run("");
        var db = HostRun.Db;
        // An empty drawing reads back the default journal of 20 entries, starting with RS.
        var defaults = CodeDict.ReadOrDefaults(db);
        Assert.Equal(20, defaults.Count);
        Assert.Equal(("RS", "EARTH", "70_ЗЕМЛЯ_RS"), (defaults[0].Code, defaults[0].Group, defaults[0].Layer));
        var fp = new CodeDict.Entry { Code = "FP", DesignZ = -3.0, TolMm = 10 };
        var pv = new CodeDict.Entry { Code = "pv" };
        // The text holds a formula and an alternative design value separated by ";". The formula
        // resolves against FP during Write.
        Assert.True(CodeDict.SetDesignText(pv, "=FP-1.200; -6.100", out _));
        CodeDict.Write(db, new[] { pv, fp });
        var read = CodeDict.ReadOrDefaults(db);
        // The lower-case code is upper-cased, and the entries come back as FP and PV. PV resolves
        // to −3 − 1.2 = −4.2.
        Assert.Equal(new[] { "FP", "PV" }, read.Select(e => e.Code));
        Assert.Equal(-4.2, read[1].DesignZ.Value, 9);
        Assert.Equal(-6.1, read[1].Alts.Single().DesignZ.Value, 9);
        // An unresolvable formula makes Write throw. The journal already stored keeps its two
        // entries.
        Assert.Throws<InvalidOperationException>(() => CodeDict.Write(db, new[] { new CodeDict.Entry { Code = "PN", DesignExpr = "=NONE+1" } }));
        Assert.Equal(2, CodeDict.Read(db).Count);
    }

    // ------------------------------------------------------------------ code programmer

    [Fact]
    public void CodeProgrammerRecommendsCodesWithQuantitiesAndExports()
    {
        var reg = CodeRegistry.LoadEmbedded();
        // The request lists three tasks with quantities separated by "," and ";". Quantities
        // attach to the task they follow: 12 piles, 4 columns, none for floors.
        var r = CodeProgrammer.Recommend("сваи 12, колонны 4; плиты перекрытия", reg);
        Assert.Equal(new[] { "piles", "columns", "floors" }, r.Tasks.Select(t => t.Id));
        Assert.Equal(new[] { "PIL", "PILR", "COL", "VP" }, r.Codes.Select(c => c.Element.Code));
        Assert.Equal(12, r.Codes[0].Quantity);
        Assert.Equal(4, r.QuantityOf(r.Tasks[1]));
        Assert.Empty(r.Warnings);
        // A request matching no task returns one warning and no codes.
        Assert.Contains("по запросу ничего не найдено", CodeProgrammer.Recommend("облака", reg).Warnings.Single());

        // Only tasks scoped to ROAD are kept, and they give the nine road codes in the order
        // shown.
        var road = CodeProgrammer.RecommendTasks(CodeProgrammer.TasksFor("ROAD").Where(t => t.Scope == "ROAD"), reg);
        Assert.Equal(new[] { "RAX", "RED", "RSH", "PAV", "BORD", "TRT", "LOT", "MRK", "DRP" }, road.Codes.Select(c => c.Element.Code));
        // A value containing ";" is quoted in the CSV, so "Дорога; 1" stays one field.
        string csv = CodeProgrammer.ToCsv(road, "Дорога; 1", "Ш-1");
        Assert.StartsWith("Объект;\"Дорога; 1\";Шифр;Ш-1", csv);
        Assert.Contains(";RAX;Ось дороги;", csv);
        // The HTML escapes "<" in the object name and prints the given date as day.month.year.
        string html = CodeProgrammer.ToHtml(road, "A<B", "", "", new DateTime(2026, 12, 15));
        Assert.Contains("A&lt;B", html);
        Assert.Contains("15.12.2026", html);
        Assert.Contains("<td class=\"code\">DRP</td>", html);
    }

    [Fact]
    public void CodeProgramStoreKeepsProgramsInTheDrawing()
    {
        HostRun.Run("");
        var db = HostRun.Db;
        // A fresh drawing holds no program, so Latest returns null.
        Assert.Null(CodeProgramStore.Latest(db));
        var rec = ProgramRecord.FromResult("сваи 12", new[] { new ProgramLine { Code = "PIL", Quantity = "12", Name = "Свая", Points = 4 } },
            "Объект", "Ш-1", "Орг", new DateTime(2026, 12, 15));
        // A 4500-character request checks that a long text comes back whole.
        rec.Request = new string('x', 4500);
        // Save returns the key under which All then lists the record.
        string key = CodeProgramStore.Save(db, rec);
        var all = CodeProgramStore.All(db);
        Assert.Equal(key, all.Single().Key);
        var back = CodeProgramStore.Latest(db);
        Assert.Equal(4500, back.Request.Length);
        Assert.Equal(("PIL", "12", 4), (back.Lines.Single().Code, back.Lines[0].Quantity, back.Lines[0].Points));
        // The date comes back as a year-month-day string, with the code fields kept as given.
        Assert.Equal(("2026-12-15", "Ш-1"), (back.Date, back.Shifr));
    }
}
