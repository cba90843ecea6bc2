/*
 * Drives the parcel-marking, SDR-export, text-calculator and GRO-mark commands through HostRun
 * scripts, then asserts on the printed output and on the entities and dictionary records left
 * behind. Where a command stops at a WPF dialog that cannot open here, the tests call its private
 * helpers by reflection (Call, Op, Calc) with the inputs the command would pass. Several tests run
 * a second script with keep: true so that it acts on the drawing the first script produced. The
 * last test checks that the LISP modules, font resources and icon files exist where the loading
 * code looks for them.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace zenroZo.Tests;

/// <summary>Parcels (PLMARK), SDR export, the text calculator, GRO marks and the embedded resources.</summary>
public class ToolsTests
{
    /// <summary>
    /// Binding flags for the private static helpers that the SDR and calculator tests reach by
    /// reflection.
    /// </summary>
    private const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Draws a closed 40 by 30 rectangle on layer Участки, so its area is 1200. The tests append
    /// their commands after it.
    /// </summary>
    private const string Square = "LAYER\nУчастки\nPLINE\n0,0\n40,0\n40,30\n0,30\nЗамкнуть\n";

    /// <summary>
    /// Looks up a root entry of the current drawing's named objects dictionary by key and opens it
    /// as T.
    /// </summary>
    private static T Named<T>(string key) where T : DBObject
    {
        var db = HostRun.Db;
        var nod = HostRun.Open<DBDictionary>(db.NamedObjectsDictionaryId);
        return HostRun.Open<T>(nod.GetAt(key));
    }

    /// <summary>
    /// The ZENROZO_PLMARK dictionary keys each record by the polyline's handle string, so the
    /// handle finds that polyline's record.
    /// </summary>
    private static Xrecord PlmarkRecord(Polyline pl) =>
        HostRun.Open<Xrecord>(Named<DBDictionary>("ZENROZO_PLMARK").GetAt(pl.Handle.ToString()));

    /// <summary>
    /// Everything on the parcel layer except polylines, which means the objects PLMARK generated.
    /// </summary>
    private static List<Entity> Marks() => HostRun.Entities().Where(e => e is not Polyline && e.Layer == "Участки").ToList();

    // ------------------------------------------------------------------ PLMARK

    [Fact]
    public void PlmarkMarksParcelWithNumbersLeadersTableAndArea()
    {
        // The answers after PLMARK select ALL and end the selection with a blank. The 2 is the
        // precision: it reappears as the type-90 record entry and as two decimals in the texts.
        var output = HostRun.Run(Square + "PLMARK\nALL\n\n2\n\n\n");
        Assert.Contains("[PLMARK] Построено. Вершин: 4, площадь: 1200.000", output);
        var pl = HostRun.Entities().OfType<Polyline>().Single();
        var verts = Enumerable.Range(0, 4).Select(i => pl.GetPoint2dAt(i)).ToList();
        var marks = Marks();

        // A number at each vertex, centred.
        var nums = marks.OfType<DBText>().Where(t => t.TextString.Length == 1).OrderBy(t => t.TextString).ToList();
        Assert.Equal(new[] { "1", "2", "3", "4" }, nums.Select(t => t.TextString));
        Assert.All(nums, t => Assert.Equal(TextHorizontalMode.TextCenter, t.HorizontalMode));
        // Each number lies between 1 and 15 units from its own vertex, near the corner but not on
        // it.
        for (int i = 0; i < 4; i++) Assert.InRange(new Point2d(nums[i].AlignmentPoint.X, nums[i].AlignmentPoint.Y).GetDistanceTo(verts[i]), 1, 15);

        // A coordinate leader from each vertex: X is the drawing's Y, Y the drawing's X.
        var leaders = marks.OfType<MLeader>().ToList();
        Assert.Equal(4, leaders.Count);
        foreach (var v in verts)
        {
            // Single requires exactly one leader starting on each vertex, so a missing or doubled
            // leader fails.
            var ml = leaders.Single(l => new Point2d(l.GetFirstVertex(0).X, l.GetFirstVertex(0).Y).GetDistanceTo(v) < 1e-9);
            // For vertex (40,30) the contents are X=30.00\PY=40.00: survey X is taken from drawing
            // Y, and \P breaks the MText line.
            Assert.Equal($"X={v.Y:F2}\\PY={v.X:F2}", ml.MText.Contents);
        }
        // Exactly four circles must be centred on the parcel's vertices.
        Assert.Equal(4, marks.OfType<Circle>().Count(c => verts.Any(v => new Point2d(c.Center.X, c.Center.Y).GetDistanceTo(v) < 1e-9)));

        // The table: the title over all columns, then number, X, Y per vertex.
        var table = marks.OfType<Table>().Single();
        // The 5 rows are the title plus 4 vertices, and the 3 columns are number, X and Y.
        Assert.Equal((5, 3), (table.Rows.Count, table.Columns.Count));
        Assert.Equal("Участок №1", table.Cells[0, 0].TextString);
        // Row 3 is vertex 3 at drawing (40,30), so its X and Y read 30.00 and 40.00.
        Assert.Equal(new[] { "3", "30.00", "40.00" }, Enumerable.Range(0, 3).Select(c => table.Cells[3, c].TextString));
        var area = marks.OfType<DBText>().Single(t => t.TextString.StartsWith("S"));
        Assert.Equal("Sуч=1200.00 м²", area.TextString);
        // The area text lies below the table's bottom edge, which is its top Y minus its height.
        Assert.True(area.Position.Y < table.Position.Y - table.Height);

        // The drawing keeps the record: title, precision and every generated object.
        var rec = PlmarkRecord(pl).Data.AsArray();
        Assert.Contains(rec, v => v.TypeCode == 301 && (string)v.Value == "Участок №1");
        Assert.Contains(rec, v => v.TypeCode == 90 && Convert.ToInt32(v.Value) == 2);
        // The set of type-303 handles must match the marks exactly, so a stray or unrecorded
        // object fails the test.
        Assert.Equal(marks.Select(m => m.Handle.ToString()).OrderBy(h => h), rec.Where(v => v.TypeCode == 303).Select(v => (string)v.Value).OrderBy(h => h));
    }

    [Fact]
    public void PlmarkTitlesFromTypedAndPickedTextAndLengthForOpenPolyline()
    {
        // An open polyline first (typed title), then a closed one titled by a picked text; the first
        // height is kept for the second.
        var output = HostRun.Run("LAYER\nУчастки\nPLINE\n100,0\n130,0\n130,20\n\n" + Square +
                                 "TEXT\n10,40\n2\n0\nУчасток Лесной\n" +
                                 "PLMARK\nALL\n\n0\nВвести\nТрасса А\n3\n10,40\n");
        // The open polyline 100,0 → 130,0 → 130,20 gets a length of 30 + 20 = 50 instead of an
        // area. The answers are precision 0, Ввести with the typed title, height 3, then a pick at
        // 10,40 on the text that titles the rectangle.
        Assert.Contains("[PLMARK] Построено. Вершин: 3, длина: 50.000", output);
        Assert.Contains("Высота текста 3 запомнена", output);
        Assert.Contains("[PLMARK] Обработано полилиний: 2", output);
        var tables = HostRun.Entities().OfType<Table>().ToList();
        // The open line takes the typed title and the rectangle takes the picked text's string.
        Assert.Equal(new[] { "Трасса А", "Участок Лесной" }, tables.Select(t => t.Cells[0, 0].TextString));
        // A row-1 text height of 3 in both tables shows that the height entered once was reused.
        Assert.All(tables, t => Assert.Equal(3.0, t.Cells[1, 0].TextHeight));
        var texts = HostRun.Entities().OfType<DBText>().Select(t => t.TextString).ToList();
        // Precision 0 prints the length and area with no decimals.
        Assert.Contains("L=50 м", texts);
        Assert.Contains("Sуч=1200 м²", texts);
    }

    [Fact]
    public void PlmarkRefreshRebuildsFromRecordAndReportsUnmarkedPolyline()
    {
        // Precision 1 this time, so the rebuilt area reading 1200.0 shows that the refresh takes
        // the precision from the stored record.
        HostRun.Run(Square + "PLMARK\nALL\n\n1\n\n2\n");
        var pl = HostRun.Entities().OfType<Polyline>().Single();
        var before = Marks().Select(m => m.ObjectId).ToList();

        // The polyline from the run above is selected by its handle.
        var output = HostRun.Run($"PLMARKREFRESH\n{pl.Handle}\n", keep: true);
        Assert.Contains("[PLMARK] Построено. Вершин: 4, площадь: 1200.000", output);
        // The refresh erases the old marks and creates the same number of new ones rather than
        // editing them in place.
        Assert.All(before, id => Assert.True(id.IsErased));
        var after = Marks();
        Assert.Equal(before.Count, after.Count);
        Assert.Equal("Sуч=1200.0 м²", after.OfType<DBText>().Single(t => t.TextString.StartsWith("S")).TextString);

        // ОБНОВУЧ, with a pick at 5,100 on a new two-point polyline that PLMARK never marked, must
        // only report that no marking was found.
        output = HostRun.Run("PLINE\n0,100\n10,100\n\nОБНОВУЧ\n5,100\n", keep: true);
        Assert.Contains("Для этой полилинии разметки не найдено", output);
    }

    /// <summary>
    /// Makes sure PlmarkCommands.Initialize runs only once in this process, however many times the
    /// test runs.
    /// </summary>
    private static bool _plmarkStarted;

    [Fact]
    public void PlmarkRebuildsLiveAfterVertexMovesAndDropsMarksWithPolyline()
    {
        // The start hooks the parcel watcher, as RibbonExtension.Initialize does.
        if (!_plmarkStarted) { PlmarkCommands.Initialize(); _plmarkStarted = true; }
        HostRun.Run(Square + "PLMARK\nALL\n\n2\n\n\n");
        var pl = HostRun.Entities().OfType<Polyline>().Single();
        var before = Marks().Select(m => m.ObjectId).ToList();

        // Dragging corner (40,30) to (60,50) gives the outline (0,0),(40,0),(60,50),(0,30). The
        // shoelace sum is 2000 + 1800 = 3800, halved to 1900, and the live rebuild prints that
        // area.
        var output = HostRun.Run($"GRIP_STRETCH\n{pl.Handle}\n40,30\n60,50\n", keep: true);
        Assert.Contains("[PLMARK] Построено. Вершин: 4, площадь: 1900.000", output);
        Assert.All(before, id => Assert.True(id.IsErased));
        var marks = Marks();
        // The leader of the moved vertex starts at the new corner and reads northing 50.00, then
        // easting 60.00.
        Assert.Contains(marks.OfType<MLeader>(), l => l.GetFirstVertex(0).Equals(new Point3d(60, 50, 0)) && l.MText.Contents == "X=50.00\\PY=60.00");
        Assert.Equal(new[] { "3", "50.00", "60.00" }, Enumerable.Range(0, 3).Select(c => marks.OfType<Table>().Single().Cells[3, c].TextString));
        // The record is rewritten as well, with one type-303 handle per new mark.
        Assert.Equal(marks.Count, PlmarkRecord(pl).Data.AsArray().Count(v => v.TypeCode == 303));

        HostRun.Run($"ERASE\n{pl.Handle}\n\n", keep: true);
        // Erasing the polyline also removes every mark, which leaves model space empty.
        Assert.Empty(HostRun.Entities());
        // The next load drops the erased polyline's stored record.
        HostRun.Run("PLMARKREFRESH\n\n", keep: true);
        // The record is keyed by handle, so the check is that the key is gone.
        Assert.False(Named<DBDictionary>("ZENROZO_PLMARK").Contains(pl.Handle.ToString()));
    }

    // ------------------------------------------------------------------ EXPSDR

    private static object Call(Type t, string name, params object[] args) => t.GetMethod(name, Priv).Invoke(null, args);

    [Fact]
    public void ExportSdrWritesVerticesWithLayerCodesThatSurveyReaderReadsBack()
    {
        // Draws a 3D polyline on Забор and a 2D one on Щебень. EXPSDR is answered with the
        // on-screen option, all objects and a start number of 7.
        var output = HostRun.Run("LAYER\nЗабор\n3DPOLY\n100,200,10.5\n110,200,10.75\n110,215,11\n\n" +
                                 "LAYER\nЩебень\nPLINE\n0,0\n5,5\n\nEXPSDR\nнаЭкране\nALL\n\n7\nUch1\n");
        // The log shows each layer's 4-character code and flags it as changed from the layer name.
        Assert.Contains("Забор  ->  Zabo   (изменено)", output);
        Assert.Contains("Щебень  ->  SCHe   (изменено)", output);
        Assert.Contains("Отменено.", output); // the save dialog is WPF

        // The computing part, as EXPSDR runs it once the file name is chosen.
        var t = typeof(ExportSdrCommands);
        // VertexRec is private and nested, so a typed List of it is built by reflection for
        // CollectVertices to fill.
        var recType = t.GetNestedType("VertexRec", BindingFlags.NonPublic);
        var verts = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(recType));
        var db = HostRun.Db;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Each entity is passed in turn, and CollectVertices appends its vertices to verts in
            // drawing order.
            foreach (var e in HostRun.Entities()) Call(t, "CollectVertices", tr, tr.GetObject(e.ObjectId, OpenMode.ForRead), verts);
            tr.Commit();
        }
        var sb = new StringBuilder();
        // The header gets the transliterated name Uchastok_1, which the 10NM line checked below
        // pads to 16 characters.
        Call(t, "WriteHeader", sb, (string)Call(t, "Translit", "Участок 1"));
        int num = 7;
        foreach (var v in verts)
        {
            var p = (Point3d)recType.GetField("Point").GetValue(v);
            // The arguments are number, northing (drawing Y), easting (drawing X), elevation, code
            // and a by-ref cut counter in args[5]. Invoke writes the ref value back into the
            // array.
            var args = new object[] { (num++).ToString(), p.Y, p.X, p.Z, Call(t, "MakeCode", (string)recType.GetField("Layer").GetValue(v)), 0 };
            sb.Append((string)t.GetMethod("DataLine", Priv).Invoke(null, args)).Append("\r\n");
            // None of these short values is wider than its field, so the cut counter stays 0.
            Assert.Equal(0, args[5]);
        }
        Assert.StartsWith("00NMSDR33 V04-04.02", sb.ToString());
        Assert.Contains("\r\n10NM" + "Uchastok_1".PadRight(16) + "111111\r\n", sb.ToString());

        var file = Path.Combine(Path.GetTempPath(), "zenroZo_tools_" + Guid.NewGuid().ToString("N") + ".sdr");
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        try
        {
            var reader = typeof(ExportSdrCommands).Assembly.GetType("zenroZo.SurveyFileReader");
            var bad = new List<string>();
            // The survey reader parses the file back and adds any line it cannot read to bad.
            var pts = ((IEnumerable)reader.GetMethod("Read").Invoke(null, new object[] { file, bad })).Cast<object>().ToList();
            Assert.Empty(bad);
            string F(object o, string f) => Convert.ToString(o.GetType().GetField(f).GetValue(o), System.Globalization.CultureInfo.InvariantCulture);
            // Numbering runs from 7 to 11 across both entities. North and east map back to drawing
            // Y and X, and each layer keeps its code.
            Assert.Equal(new[] { "7 200 100 10.5 Zabo", "8 200 110 10.75 Zabo", "9 215 110 11 Zabo", "10 0 0 0 SCHe", "11 5 5 0 SCHe" },
                pts.Select(p => $"{F(p, "Num")} {F(p, "North")} {F(p, "East")} {F(p, "Z")} {F(p, "Code")}"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ExportSdrVertexAndFieldRules()
    {
        var t = typeof(ExportSdrCommands);
        // A heavy 2D polyline: the elevation is the line's, fit and control vertices are not corners.
        HostRun.Run("");
        var db = HostRun.Db;
        var recType = t.GetNestedType("VertexRec", BindingFlags.NonPublic);
        var verts = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(recType));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // A 2D polyline at elevation 7.25 with two simple vertices at Z 0, so any 7.25 in the
            // result must come from the polyline itself.
            var p2 = new Polyline2d(Poly2dType.SimplePoly, new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) }), 7.25, false, 0, 0, null);
            ms.AppendEntity(p2); tr.AddNewlyCreatedDBObject(p2, true);
            // Each added vertex sits at x = 20 plus its enum value. The expected result keeps only
            // the one at (20,5), and the fit and control kinds are dropped.
            foreach (var kind in new[] { Vertex2dType.SplineFitVertex, Vertex2dType.SplineControlVertex, Vertex2dType.CurveFitVertex, Vertex2dType.SimpleVertex })
            {
                var vx = new Vertex2d(new Point3d(20 + (int)kind, 5, 0), 0, 0, 0, 0) { VertexType = kind };
                p2.AppendVertex(vx); tr.AddNewlyCreatedDBObject(vx, true);
            }
            Call(t, "CollectVertices", tr, p2, verts);
            tr.Commit();
        }
        Assert.Equal(new[] { new Point3d(0, 0, 7.25), new Point3d(10, 0, 7.25), new Point3d(20, 5, 7.25) },
            verts.Cast<object>().Select(v => (Point3d)recType.GetField("Point").GetValue(v)));

        // Transliteration first, then the cut to 4; other characters become "_".
        Assert.Equal("ZHBK", Call(t, "MakeCode", "ЖБК1"));
        Assert.Equal("ZHd", Call(t, "MakeCode", "Жд"));
        // The space and the ! become _, while the - and the Latin a are kept.
        Assert.Equal("Dom_1-a_", Call(t, "Translit", "Дом 1-a!"));

        // A value wider than the 16-character field is cut and counted; a long name keeps its tail.
        var args = new object[] { "PT12345678901234567", -1234567890123.4567, 1.5, -0.25, "KOD", 0 };
        // The name has 19 characters, so its last 16 remain. The value -1234567890123.4567 is cut
        // to -1234567890123.4.
        var line = (string)t.GetMethod("DataLine", Priv).Invoke(null, args);
        // The counter ends at 1, so only the value cut is counted and the name cut is not.
        Assert.Equal(1, args[5]);
        // Each record starts with 08CO, followed by 16-character fields for name, northing,
        // easting, elevation and code, each left-aligned and padded.
        Assert.Equal("08CO" + "2345678901234567" + "-1234567890123.4" + "1.5".PadRight(16) + "-0.25".PadRight(16) + "KOD".PadRight(16), line);
    }

    // ------------------------------------------------------------------ TEXTCALC

    private static object Op(string kind, double value = 0, int dec = 0, string name = null, string sep = null)
    {
        // Op is private and nested, so it is created by reflection and its fields are set by name.
        // In the tests, + - * use Value, R uses Dec and L uses Name.
        var type = typeof(TxtCalcCommands).Assembly.GetType("zenroZo.TxtCalcCommands+Op");
        var op = Activator.CreateInstance(type, nonPublic: true);
        type.GetField("Kind").SetValue(op, kind); type.GetField("Value").SetValue(op, value); type.GetField("Dec").SetValue(op, dec);
        type.GetField("Name").SetValue(op, name); type.GetField("Sep").SetValue(op, sep);
        return op;
    }

    /// <summary>
    /// Runs the calculator's Execute directly on the given ids, skipping its WPF window, and
    /// returns what it printed.
    /// </summary>
    private static string Calc(ObjectId[] ids, bool plus, params object[] ops)
    {
        var type = typeof(TxtCalcCommands).Assembly.GetType("zenroZo.TxtCalcCommands+Op");
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
        foreach (var o in ops) list.Add(o);
        // Host.Out is replaced by a StringWriter to capture the messages, and the old writer is
        // put back in finally even if Execute throws.
        var sw = new StringWriter(); var old = Autodesk.AutoCAD.Hosting.Host.Out; Autodesk.AutoCAD.Hosting.Host.Out = sw;
        try { Call(typeof(TxtCalcCommands), "Execute", HostRun.Db, Autodesk.AutoCAD.Hosting.Host.Doc.Editor, ids, list, plus); }
        finally { Autodesk.AutoCAD.Hosting.Host.Out = old; }
        return sw.ToString();
    }

    [Fact]
    public void TextCalcChangesFirstNumberOfTextsKeepingTheRest()
    {
        // Draws three texts, the last one without a number. The operations are then applied
        // through Calc, because the TEXTCALC window cannot open.
        var output = HostRun.Run("TEXT\n0,0\n2\n0\nОтм. 12,25 м\nTEXT\n0,10\n2\n0\nh=1.25 (верх)\nTEXT\n0,20\n2\n0\nбез числа\nTEXTCALC\n");
        Assert.Contains("PresentationFramework", output); // its window is WPF
        var ids = HostRun.Entities().Select(e => e.ObjectId).ToArray();

        // The operations run in list order: add 0.5, multiply by 2, round to 2 places, then move
        // the texts to layer Отметки, which is created.
        var msg = Calc(ids, false, Op("+", 0.5, 1, sep: "."), Op("*", 2), Op("R", dec: 2), Op("L", name: "Отметки"));
        Assert.Contains("Создан слой \"Отметки\".", msg);
        // All three texts count as changed, including the one with no number, which the layer step
        // still moves.
        Assert.Contains("Изменено: 3", msg);
        var texts = HostRun.Entities().OfType<DBText>().ToList();
        // 12,25 + 0.5 = 12,75 (the text's comma kept), * 2 = 25.5, rounded to 2 places.
        Assert.Equal(new[] { "Отм. 25,50 м", "h=3.50 (верх)", "без числа" }, texts.Select(t => t.TextString));
        Assert.All(texts, t => Assert.Equal("Отметки", t.Layer));
    }

    [Fact]
    public void TextCalcSignsDecimalsAndMTextCodes()
    {
        // Five texts: a padded decimal, a one-place value, a number after a letter, a negative
        // with a comma separator, and no number.
        HostRun.Run("TEXT\n0,0\n2\n0\n5.000\nTEXT\n0,10\n2\n0\n3.0\nTEXT\n0,20\n2\n0\nA5\nTEXT\n0,30\n2\n0\n-1,250\nTEXT\n0,40\n2\n0\nбез числа\n");
        var db = HostRun.Db;
        ObjectId mtId;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // The digits inside the MText formatting codes (2.5, 2300) must stay as they are; only
            // 10.5 is treated as the number.
            var mt = new MText { Contents = "{\\H2.5;Отметка} \\U+2300 10.5" };
            ms.AppendEntity(mt); tr.AddNewlyCreatedDBObject(mt, true); mtId = mt.ObjectId;
            tr.Commit();
        }
        var texts = HostRun.Entities().OfType<DBText>().ToList();
        // The single operation subtracts 5, and plus is true, which makes a positive result gain a
        // leading +.
        var msg = Calc(texts.Select(t => t.ObjectId).Append(mtId).ToArray(), true, Op("-", 5, 0));
        // Zero without a sign, "+" before a positive result, none after a letter; the minus stays.
        Assert.Equal(new[] { "0.000", "-2.0", "A0", "-6,250", "без числа" }, texts.Select(t => HostRun.Open<DBText>(t.ObjectId).TextString));
        Assert.Equal("{\\H2.5;Отметка} \\U+2300 +5.5", HostRun.Open<MText>(mtId).Contents);
        // The four numeric DBText items plus the MText make 5 changed, and the text with no number
        // is the one left unchanged.
        Assert.Contains("Изменено: 5, не изменено (нет числа): 1", msg);
    }

    // ------------------------------------------------------------------ GRO marks

    /// <summary>GROTEST on a new drawing; its log goes to a Windows path, here a file name in a temp folder.</summary>
    private static string[] GroTest()
    {
        // A fresh folder holds only what GROTEST writes, so Single can pick out its log; a second
        // file would fail the call.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenroZo_grotest_" + Guid.NewGuid().ToString("N"))).FullName;
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            HostRun.Run("GROTEST\n");
            return File.ReadAllLines(Directory.GetFiles(dir).Single());
        }
        finally { Environment.CurrentDirectory = cwd; Directory.Delete(dir, true); }
    }

    [Fact]
    public void GroTestPlacesMarksOnceAndWritesItsLog()
    {
        // The second pass places nothing and skips the three marks already present, which shows
        // that marks are not duplicated.
        Assert.Equal(new[] { "placed=3; skipped=0; blocks=3; atts=9", "second: placed=0; skipped=3", "GROTEST_DONE" }, GroTest());
    }

    [Fact]
    public void GroMarksPlaceOnGroPointsSkipMarkedAndRemove()
    {
        GroTest();
        // The script removes the GROTEST marks, adds one point on 02_ГРО and one on Прочее, places
        // marks at scale 0.5, then places them again with GROZNAKI.
        var output = HostRun.Run("ГРОЗНАКИ\nУдалить\nLAYER\n02_ГРО\nPOINT\n120,200,151.05\nLAYER\nПрочее\nPOINT\n130,200,1\nГРОЗНАКИ\n\n0.5\nGROZNAKI\n\n\n", keep: true);
        Assert.Contains("Удалено марок ГРО: 3.", output);
        // The four marks are the three GROTEST points plus the new 02_ГРО point; the point on
        // Прочее gets none.
        Assert.Contains("Поставлено марок ГРО: 4.", output);
        Assert.Contains("Поставлено марок ГРО: 0, уже были: 4.", output);
        var ents = HostRun.Entities();
        // The marks are block references, so all five points remain next to them.
        Assert.Equal(5, ents.OfType<DBPoint>().Count());
        var marks = ents.OfType<BlockReference>().ToList();
        Assert.Equal(4, marks.Count);
        Assert.All(marks, m => Assert.Equal(("02_ГРО_МАРКА", "ГЕОЗНАК_ГРО", 0.5), (m.Layer, m.Name, m.ScaleFactors.X)));
        string Atts(BlockReference b) => string.Join(" ", b.AttributeCollection.Cast<ObjectId>().Select(a => HostRun.Open<AttributeReference>(a)).Select(a => a.Tag + "=" + a.TextString));
        // A GROTEST point carries a number, a height and a type, and the height is printed to
        // three decimals.
        Assert.Equal("НОМ=Rp1 H=150.100 ТИП=CTRL1", Atts(marks.Single(m => m.Position.DistanceTo(new Point3d(105, 200, 150.1)) < 1e-9)));
        // The plain point has no stored data, so НОМ and ТИП are empty and H comes from its Z of
        // 151.05.
        Assert.Equal("НОМ= H=151.050 ТИП=", Atts(marks.Single(m => m.Position.DistanceTo(new Point3d(120, 200, 151.05)) < 1e-9)));
    }

    // ------------------------------------------------------------------ embedded resources

    [Fact]
    public void LispModulesFontsAndIconsAreWhereTheCodeLooks()
    {
        // LispLoader extracts both modules and queues their loading in the drawing.
        HostRun.Run("");
        // LoadAll and then Shutdown, after which an empty run on the same drawing is expected to
        // show the queued load calls in its output.
        LispLoader.LoadAll();
        LispLoader.Shutdown();
        var output = HostRun.Run("", keep: true);
        Assert.DoesNotContain("Не найден встроенный ресурс", output);
        var dir = Path.Combine(Path.GetTempPath(), "zenroZo_Lisp");
        foreach (var f in new[] { "ImpExpPts.lsp", "DevPlane.lsp" })
            Assert.Contains($"(load \"{Path.Combine(dir, f)}\")", output);
        // Captures each command name from "(defun c:NAME", ignoring case and allowing spaces after
        // the parenthesis.
        var rx = new Regex(@"\(\s*defun\s+c:([^\s()]+)", RegexOptions.IgnoreCase);
        var names = new[] { "ImpExpPts.lsp", "DevPlane.lsp" }.SelectMany(f => rx.Matches(File.ReadAllText(Path.Combine(dir, f))).Select(m => m.Groups[1].Value));
        // Together, the two modules must define exactly these seven commands, compared as sorted
        // lists.
        Assert.Equal(new[] { "IMPPTS", "IMPSDR", "EXPPTS", "ИМПТЧК", "ИМПSDR", "ЭКСПТЧК", "DEVPLANE" }.OrderBy(s => s), names.OrderBy(s => s));

        // The GOST fonts as zenroZoFonts asks for them.
        var asm = typeof(LispLoader).Assembly;
        foreach (var f in new[] { "GOST_TypeA.ttf", "GOST_TypeA_Italic.ttf", "GOST_TypeB.ttf", "GOST_TypeB_Italic.ttf" })
            Assert.NotNull(asm.GetManifestResourceStream("zenroZo.Fonts." + f));

        // The GeoVol icons next to the DLL, under every name the palette looks up.
        var icons = Path.Combine(Path.GetDirectoryName(asm.Location), "GeoVol", "Icons");
        // The icon folder sits next to the loaded assembly and must hold 51 PNG files.
        Assert.Equal(51, Directory.GetFiles(icons, "*.png").Length);
        var panel = File.ReadAllText(Path.Combine(SrcDir(), "GeoVol", "GeoVolPanel.cs"));
        // Every icon: "..." literal in the GeoVolPanel.cs source must name an existing file, and
        // the missing name becomes the assertion message.
        foreach (Match m in Regex.Matches(panel, "icon: \"([^\"]+)\"")) Assert.True(File.Exists(Path.Combine(icons, m.Groups[1].Value)), m.Groups[1].Value);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path, and src is found two folders
    /// above the test folder.
    /// </summary>
    private static string SrcDir([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "src"));
}
