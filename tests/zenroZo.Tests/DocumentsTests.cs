/*
 * Exercises the plug-in's document features inside a hosted AutoCAD database: settlement cycles
 * and their report, title blocks on layouts and in model space, the automatic GOST sheet check,
 * the project card, act, catalogue and volume documents, and the model-server client. Tests either
 * drive commands through HostRun.Run with scripted replies, or reach non-public static methods and
 * nested data classes by reflection through Call, New, Set and Get. Drawing content is built
 * inside transactions by helpers that append entities, attach survey-point XData or insert
 * attributed blocks. The project card is written through CardStore before the stamp and check run,
 * because both read their values from it. Results are checked from the command echo, from the
 * returned objects and entities, and from CSV and .docx files written into a per-instance temp
 * folder, which DocxLines reads back as text lines.
 */
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Hosting;
using Xunit;

namespace zenroZo.Tests;

/// <summary>Documents, title block, settlements and the GOST check.</summary>
public class DocumentsTests : IDisposable
{
    /// <summary>
    /// Call and New look up the plug-in's non-public types by full name in this assembly, which is
    /// reached through a public type.
    /// </summary>
    private static readonly Assembly Plugin = typeof(zenroZo.StampCommands).Assembly;
    /// <summary>
    /// The folder name carries a fresh GUID, so folders never clash; the settlement CSV and report
    /// appear next to the cycle files placed here, and generated documents are written here too.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenroZoDocs_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty folder.
    /// </summary>
    public DocumentsTests() => Directory.CreateDirectory(_dir);
    /// <summary>
    /// A failed delete, for example of a file still held open, is swallowed so that cleanup cannot
    /// fail a test that has already passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    // ----- helpers -----

    /// <summary>Calls a non-public static method of the plug-in.</summary>
    private static object Call(string type, string method, params object[] args)
    {
        // Matches on name and parameter count only, so two overloads with the same count would
        // make Single throw; static methods of any visibility qualify.
        var m = Plugin.GetType(type, true).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(x => x.Name == method && x.GetParameters().Length == args.Length);
        // Unwrapping TargetInvocationException lets Assert.Throws see the plug-in's own exception
        // type, as the empty AiDocs data case below needs.
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    /// <summary>
    /// The second argument allows a non-public parameterless constructor, so internal data classes
    /// can be created.
    /// </summary>
    private static object New(string type) => Activator.CreateInstance(Plugin.GetType(type, true), true);
    /// <summary>
    /// Only public instance fields are reached; a name that is not one makes GetField return null
    /// and the call throw.
    /// </summary>
    private static void Set(object o, string field, object v) => o.GetType().GetField(field).SetValue(o, v);
    /// <summary>
    /// Tries a public field first and falls back to a public property of that name, which is how
    /// the GOST issue objects' Severity, Category and Text are read.
    /// </summary>
    private static object Get(object o, string field) => o.GetType().GetField(field)?.GetValue(o) ?? o.GetType().GetProperty(field).GetValue(o);

    /// <summary>Paragraph texts of a .docx (table cells joined with " | " per row).</summary>
    private static List<string> DocxLines(string path)
    {
        // A .docx is a zip package; only its main document part is read.
        using var zip = ZipFile.OpenRead(path);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var doc = XDocument.Load(zip.GetEntry("word/document.xml").Open());
        var body = doc.Root.Element(w + "body");
        // A paragraph's text is every w:t value in document order, with w:br turned into a
        // newline, so a cell with a line break gives "…\nШаг 10 м…" as the volume table expects.
        string P(XElement p) => string.Concat(p.Descendants().Select(e => e.Name == w + "t" ? e.Value : e.Name == w + "br" ? "\n" : ""));
        var res = new List<string>();
        foreach (var e in body.Elements())
        {
            // Only direct children of the body are walked: each paragraph gives one line, each
            // table row gives one line with cell texts joined by " | ", and the paragraphs inside
            // a cell are joined by a space.
            if (e.Name == w + "p") res.Add(P(e));
            else if (e.Name == w + "tbl")
                foreach (var tr in e.Elements(w + "tr"))
                    res.Add(string.Join(" | ", tr.Elements(w + "tc").Select(tc => string.Join(" ", tc.Elements(w + "p").Select(P)))));
        }
        return res;
    }

    /// <summary>
    /// Adds a new entity to the given block table record and registers it with the transaction, so
    /// it is committed or rolled back together with the rest.
    /// </summary>
    private static ObjectId Append(Transaction tr, Entity e, ObjectId spaceId = default)
    {
        var db = HostRun.Db;
        // default(ObjectId) is null, which selects model space.
        if (spaceId.IsNull) spaceId = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var btr = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
        var id = btr.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        return id;
    }

    /// <summary>
    /// Draws a DBPoint carrying ZENROZO_PT XData with the point number and code, the form that the
    /// catalogue, deviation marks and GOST check read.
    /// </summary>
    private static ObjectId SurveyPoint(Transaction tr, string num, double x, double y, double z, string code = "")
    {
        var db = HostRun.Db;
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // An XData application name must be in the RegApp table before XData under it can be
        // attached, so the record is added once per drawing and reused after that.
        if (!rat.Has("ZENROZO_PT"))
        {
            rat.UpgradeOpen();
            var r = new RegAppTableRecord { Name = "ZENROZO_PT" };
            rat.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        }
        var p = new DBPoint(new Point3d(x, y, z));
        var id = Append(tr, p);
        // Group 1001 names the application and the two 1000 strings hold number, then code; the
        // code is an empty string when none is given.
        p.XData = new ResultBuffer(new TypedValue(1001, "ZENROZO_PT"), new TypedValue(1000, num), new TypedValue(1000, code));
        return id;
    }

    /// <summary>
    /// Writes the pairs into the drawing's project card, which the title block, sheet notes and
    /// GOST check read.
    /// </summary>
    private static void Card(params (string Key, string Value)[] pairs) =>
        zenroZo.CardStore.Write(HostRun.Db, pairs.Select(p => new KeyValuePair<string, string>(p.Key, p.Value)));

    // ----- settlements -----

    [Fact]
    public void SettlementCyclesGiveCsvAndReportAgainstZeroCycle()
    {
        // Each row is number, X, Y, H and a code; the first row of each file carries a sixth field
        // with that cycle's date.
        string c0 = Path.Combine(_dir, "c0.txt"), c1 = Path.Combine(_dir, "c1.txt");
        // Between the two files, mark 1 drops from 10.0000 to 9.9975 (2.5 mm) and mark 3 from
        // 11.0000 to 10.9950 (5.0 mm), nineteen days apart.
        File.WriteAllText(c0, "1,100,200,10.0000,M,01.09.2026\n2,110,200,10.5000,M\n3,120,200,11.0000,M\n");
        File.WriteAllText(c1, "1,100,200,9.9975,M,20.09.2026\n2,110,200,10.4990,M\n3,120,200,10.9950,M\n");
        // ОСАДКИ loads the first file and SETTLE the second, each path followed by an empty reply;
        // ОСАДКИОТЧЕТ then writes the report.
        var output = HostRun.Run($"ОСАДКИ\n{c0}\n\nSETTLE\n{c1}\n\nОСАДКИОТЧЕТ\n");

        // The cycle with the earliest date becomes the zero cycle.
        Assert.Contains("Цикл от 01.09.2026 - нулевой (первый по дате): марок 3.", output);
        Assert.Contains("Цикл 1 от 20.09.2026: марок 3, наибольшая осадка 5.0 мм (марка 3).", output);
        Assert.Contains("График не построен", output);
        var csv = File.ReadAllLines(Path.Combine(_dir, "Осадки.csv"));
        // After the header, rows are ordered by mark and then cycle, so row 2 is mark 1, cycle 1;
        // the columns are mark, cycle, date, H, settlement from zero, settlement since the
        // previous cycle and rate: 2.5 mm over 19 days gives 2.5 / 19 ≈ 0.132.
        Assert.Equal("1;1;20.09.2026;9.9975;2.5;2.5;0.132", csv[2]);
        // Mark 3, cycle 1 is row 6: 5.0 mm over the same 19 days gives 5.0 / 19 ≈ 0.263.
        Assert.Equal("3;1;20.09.2026;10.9950;5.0;5.0;0.263", csv[6]);
        var doc = DocxLines(Path.Combine(_dir, "Отчёт по осадкам.docx"));
        // The header row shows H₀ with the zero cycle's date, followed by one S column for each
        // later cycle.
        Assert.Contains("Марка | H₀, м (01.09.2026) | S, мм 20.09.2026", doc);
        Assert.Contains("3 | 11.0000 | 5.0", doc);
        Assert.Contains("3 | 5.0 | 5.0 | 0.263", doc);
        Assert.Contains("Наибольшая осадка - марка 3: 5.0 мм от нулевого цикла.", doc);
    }

    [Fact]
    public void SettlementEarlierCycleBecomesZeroAndNewMarkHasNoBase()
    {
        // File a has mark 1 at 9.9900 and file b has it at 10.0000; file c measures mark 1 again
        // at 9.9800 and adds mark 4. None of these rows carries a date, so each load asks for one.
        string a = Path.Combine(_dir, "a.txt"), b = Path.Combine(_dir, "b.txt"), c = Path.Combine(_dir, "c.txt");
        File.WriteAllText(a, "1,100,200,9.9900\n");
        File.WriteAllText(b, "1,100,200,10.0000\n");
        File.WriteAllText(c, "1,100,200,9.9800\n4,130,200,12.0000\n");
        // The first file read is dated later than the second, so the second becomes the zero cycle.
        var output = HostRun.Run($"ОСАДКИ\n{a}\n10.10.2026\nОСАДКИ\n{b}\n01.10.2026\nОСАДКИ\n{c}\n31.02.2026\n20.10.2026\nОСАДКИ\n{c}\n20.10.2026\n");
        Assert.Contains("Цикл от 01.10.2026 - нулевой", output);
        // The third reply is a day that does not exist in that month, so the prompt rejects it and
        // asks again, and the next reply is accepted.
        Assert.Contains("Нужна дата вида 15.09.2026.", output);
        // Mark 1 has settled 10.0000 − 9.9800 = 20.0 mm from the zero cycle; mark 4 has no reading
        // in the zero cycle, so it is counted as lacking a base.
        Assert.Contains("Цикл 2 от 20.10.2026: марок 1, наибольшая осадка 20.0 мм (марка 1), без нулевого отсчёта: 1.", output);
        // Loading file c a second time with the same date replaces that cycle instead of adding
        // one, so cycle 2 is still the last.
        Assert.Contains("Цикл от 20.10.2026 заменён новым файлом.", output);
        var csv = File.ReadAllLines(Path.Combine(_dir, "Осадки.csv"));
        // Mark 1 loses 10.0 mm in 9 days (10 / 9 ≈ 1.111), then reaches 20.0 mm from zero with
        // 10.0 mm since cycle 1 over 10 days (rate 1); mark 4's settlement and rate fields stay
        // empty because it has no zero reading.
        Assert.Equal(new[] { "1;0;01.10.2026;10.0000;0.0;;", "1;1;10.10.2026;9.9900;10.0;10.0;1.111", "1;2;20.10.2026;9.9800;20.0;10.0;1", "4;2;20.10.2026;12.0000;;;" }, csv.Skip(1));
        Assert.Contains("4 | - | - | нет H₀", DocxLines(Path.Combine(_dir, "Отчёт по осадкам.docx")));
        // This run's drawing holds no settlement cycles, so the report command stops with that
        // message.
        Assert.Contains("В чертеже нет циклов осадок - сначала ОСАДКИ.", HostRun.Run("ОСАДКИОТЧЕТ\n"));
    }

    // ----- title block on a layout, GOST check -----

    private static string InsertSheet(string title = "Схема свай") =>
        zenroZo.StampCommands.InsertInLayout(HostRun.Db, "А3 альбомный", new Point2d(50, 60), 500, title, "1", "1", "Схема", Host.Doc.Editor);

    [Fact]
    public void StampInLayoutDrawsFrameTitleBlockAndViewportFromCard()
    {
        // Gives the test a host drawing before the card is written into it.
        HostRun.Run("");
        Card(("SHIFR", "12-34-ИГС"), ("OBJ", "Жилой дом"), ("ORG", "ООО Геодезия"), ("R1_NAME", "Иванов"), ("INV", "77"));
        // Places an A3 landscape sheet at 1:500 whose viewport is centred on model point 50,60.
        string res = InsertSheet();
        Assert.StartsWith("лист «Схема», А3 альбомный, масштаб 1:500, форма 3 ГОСТ Р 21.101", res);
        var db = HostRun.Db;
        // Placing the sheet switches to paper space, and the new layout becomes the current space.
        Assert.False(db.TileMode);
        using var tr = db.TransactionManager.StartTransaction();
        var ps = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        Assert.Equal("Схема", ((Layout)tr.GetObject(ps.LayoutId, OpenMode.ForRead)).LayoutName);
        var ents = ps.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        var frames = ents.OfType<Polyline>().Select(p => p.GeometricExtents).ToList();
        // The outer frame is the whole A3 sheet, 420 × 297. The inner frame keeps a 20 mm left
        // margin and 5 mm on the other sides, so it spans 20..415 by 5..292.
        Assert.Contains(frames, e => e.MinPoint == new Point3d(0, 0, 0) && e.MaxPoint == new Point3d(420, 297, 0));
        Assert.Contains(frames, e => e.MinPoint == new Point3d(20, 5, 0) && e.MaxPoint == new Point3d(415, 292, 0));
        var blocks = ents.OfType<BlockReference>().ToDictionary(b => b.Name);
        var stamp = blocks["GEODESAI_ФОРМА3"];
        // The main title block sits at the inner frame's lower right corner.
        Assert.Equal(new Point3d(415, 5, 0), stamp.Position);
        var atts = stamp.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).ToDictionary(a => a.Tag, a => a.TextString);
        // R1_ROLE falls back to "Разраб." because the card has no role.
        Assert.Equal(("12-34-ИГС", "Жилой дом", "Схема свай", "1", "1", "ООО Геодезия", "Иванов", "Разраб."),
            (atts["SHIFR"], atts["OBJ"], atts["TITLE"], atts["SHEET"], atts["SHEETS"], atts["ORG"], atts["R1_NAME"], atts["R1_ROLE"]));
        // Number 1 is the layout's own paper-space viewport, so the model view is viewport 2.
        var vp = ents.OfType<Viewport>().Single(v => v.Number == 2);
        // CustomScale 2.0 maps one model metre to 2 paper mm, which is 1:500. The width fills the
        // inner frame, 415 − 20 = 395.
        Assert.Equal((2.0, new Point2d(50, 60), 395.0, 222.0), (vp.CustomScale, vp.ViewCenter, vp.Width, vp.Height));
        // The side column block sits at the sheet's lower left, 5,5.
        Assert.Equal(new Point3d(5, 5, 0), blocks["GEODESAI_ДОП_ФОРМА3"].Position);
        var title = blocks["GEODESAI_НАИМЕНОВАНИЕ_СХЕМЫ"];
        // The scheme title is centred over the inner frame, (20 + 415) / 2 = 217.5, and placed 5
        // mm below its top edge, 292 − 5 = 287.
        Assert.Equal(new Point3d(217.5, 287, 0), title.Position);
        tr.Commit();
        // A second sheet of the same kind gets a free name.
        Assert.StartsWith("лист «Схема (2)»", InsertSheet());
    }

    [Fact]
    public void StampCommandUpdatesThePlacedTitleBlockFromTheCard()
    {
        HostRun.Run("");
        Card(("SHIFR", "1"), ("OBJ", "Дом"), ("INV", "5"));
        // Places the sheet that ШТАМП will find and update below.
        InsertSheet();
        // The main viewport is moved 10 up, so the scheme's title must follow it with its text.
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
        {
            var vp = ((BlockTableRecord)tr.GetObject(HostRun.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForWrite)).OfType<Viewport>().Single(v => v.Number == 2);
            // Only the viewport's paper position moves; the scheme title is expected to follow it
            // when the stamp is updated.
            vp.CenterPoint += new Vector3d(0, 10, 0);
            tr.Commit();
        }
        // The second card changes OBJ and INV and adds the executor's role and an approver's role
        // and name.
        Card(("SHIFR", "1"), ("OBJ", "Дом 2"), ("INV", "6"), ("R1_ROLE", "Исп."), ("AGR_ROLE", "Главный инженер"), ("AGR_NAME", "Иванов И.И."));
        // ШТАМП finds the title block already placed, and the empty reply takes the default,
        // Обновить.
        var output = HostRun.Run("ШТАМП\n\n", keep: true);
        // The approver's role is fitted into its own 85–105 cell of the side column (block at 5,5).
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
        {
            var side = ((BlockTableRecord)tr.GetObject(HostRun.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Name == "GEODESAI_ДОП_ФОРМА3");
            var role = side.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).Single(a => a.Tag == "AGR_ROLE");
            // A cell spanning 85–105 above a block inserted at y = 5 covers 90..110 on the sheet.
            // The role text, squeezed to width factor 0.6, spans 91..109 inside it.
            Assert.Equal((0.6, 91.0, 109.0), (role.WidthFactor, role.GeometricExtents.MinPoint.Y, role.GeometricExtents.MaxPoint.Y));
            var title = ((BlockTableRecord)tr.GetObject(HostRun.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Name == "GEODESAI_НАИМЕНОВАНИЕ_СХЕМЫ");
            var titleText = (AttributeReference)tr.GetObject(title.AttributeCollection[0], OpenMode.ForRead);
            // The title moved with the viewport, 287 + 10 = 297, and its attribute's alignment
            // point moved with it.
            Assert.Equal((new Point3d(217.5, 297, 0), new Point3d(217.5, 297, 0)), (title.Position, titleText.AlignmentPoint));
            tr.Commit();
        }
        Assert.Contains("Основная надпись уже есть на чертеже [Обновить/Новая] <Обновить>: ", output);
        Assert.Contains("Основная надпись обновлена из карточки проекта: граф 2.", output);
        // LIST echoes the block's attributes: card fields take the new values, while TITLE keeps
        // the sheet's own title.
        var list = HostRun.Run("LIST\n", keep: true);
        Assert.Contains("OBJ=\"Дом 2\"", list);
        Assert.Contains("R1_ROLE=\"Исп.\"", list);
        Assert.Contains("TITLE=\"Схема свай\"", list);
        Assert.Contains("INV=\"6\"", list);
    }

    [Fact]
    public void GostAutoCheckPassesAFilledSheetAndFindsEditedAndShiftedMarks()
    {
        HostRun.Run("");
        // The card fills the title block fields the check requires, so no title block issues are
        // expected.
        Card(("SHIFR", "1"), ("OBJ", "Дом"), ("ORG", "Орг"), ("R1_NAME", "Иванов"));
        InsertSheet();
        var db = HostRun.Db;
        // ProjectData's non-public AddMark registers the deviation marks, which the check compares
        // against the drawing.
        var pd = Plugin.GetType("zenroZo.ProjectData", true);
        ObjectId p1, p2, edited;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The three points lie on y = 10 at height 5; only the first is left untouched by the
            // edits below.
            p1 = SurveyPoint(tr, "1", 10, 10, 5);
            p2 = SurveyPoint(tr, "2", 30, 10, 5);
            SurveyPoint(tr, "3", 40, 10, 5);
            // Deviation marks: a block with its arrow side starting 5 mm off the point, and the value.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // Each mark gets its own block definition: a polyline whose middle segment widens from
            // 0 to 0.36 as the arrow, and a text 1.75 high that holds the value.
            ObjectId Mark(string name, string value, Point3d at)
            {
                var def = new BlockTableRecord { Name = name };
                bt.Add(def); tr.AddNewlyCreatedDBObject(def, true);
                var pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(0.8, 0), 0, 0.36, 0);
                pl.AddVertexAt(2, new Point2d(1.8, 0), 0, 0, 0);
                def.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                var t = new DBText { TextString = value, Height = 1.75 };
                def.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
                var br = new BlockReference(at, def.ObjectId);
                return Append(tr, br);
            }
            // Each mark is inserted 0.005 m, that is 5 mm, east of its point.
            var m1 = Mark("DEVPTS_1", "5", new Point3d(10.005, 10, 0));
            var m2 = Mark("DEVPTS_2", "5", new Point3d(30.005, 10, 0));
            edited = Mark("DEVPTS_3", "5", new Point3d(40.005, 10, 0));
            // Each mark is recorded as a "plan" mark of its point with the value 5.0 that its text
            // shows; the remaining arguments are passed as they stand.
            foreach (var (id, num) in new[] { (m1, "1"), (m2, "2"), (edited, "3") })
                pd.GetMethod("AddMark", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null,
                    new object[] { tr, id, "plan", num, new[] { 5.0 }, 10.0, false, null, null });
            tr.Commit();
        }
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Point 2 moved 2 cm after the calculation; the text of mark 3 edited by hand.
            ((DBPoint)tr.GetObject(p2, OpenMode.ForWrite)).Position = new Point3d(30, 10.02, 5);
            // The text is edited inside mark 3's block definition, so every reference to that
            // block shows the new value.
            var def = (BlockTableRecord)tr.GetObject(((BlockReference)tr.GetObject(edited, OpenMode.ForRead)).BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId id in def) if (tr.GetObject(id, OpenMode.ForWrite) is DBText t) t.TextString = "3";
            tr.Commit();
        }
        string survey = Path.Combine(_dir, "survey.txt");
        // The rows are number;north;east;H: point 2 is listed as 10.000;30.000 for drawing X 30, Y
        // 10. Point 3's file height of 5.300 differs from the drawing's 5.
        File.WriteAllText(survey, "1;10.000;10.000;5.000\n2;10.000;30.000;5.000\n3;10.000;40.000;5.300\n");
        // RunAuto takes the document and the survey file path and returns issues, flattened here
        // to "[Severity] Category: Text".
        var issues = ((System.Collections.IEnumerable)Call("zenroZo.GostCheckCommands", "RunAuto", Host.Doc, survey)).Cast<object>()
            .Select(i => $"[{Get(i, "Severity")}] {Get(i, "Category")}: {Get(i, "Text")}").ToList();

        Assert.DoesNotContain(issues, i => i.Contains("Основная надпись") || i.Contains("[Ошибка] Рамка"));
        Assert.Contains(issues, i => i.StartsWith("[Ошибка] Правка чисел: Метка точки «3» изменена после расчёта (Редактором или вручную). Посчитано ") && i.EndsWith(": 5 мм"));
        // Point 2 moved 20 mm north while its mark still starts 5 mm east of the old position:
        // √(5² + 20²) ≈ 20.6, which shows as 21 mm.
        Assert.Contains("[Ошибка] Сдвиг точек: Точка «2» или метка сдвинута после расчёта: в метке 5 мм, сейчас 21 мм", issues);
        Assert.Contains("[Ошибка] Файл съёмки: Точка «2» сдвинута относительно файла съёмки на 20 мм", issues);
        // The drawing's 5.000 minus the file's 5.300 gives −300 mm.
        Assert.Contains("[Ошибка] Файл съёмки: Точка «3»: отметка изменена на -300 мм относительно файла съёмки", issues);
        // Of the 3 points compared with the file, only point 1 matches.
        Assert.Contains("[Инфо] Файл съёмки: Файл съёмки survey.txt: сверено точек 3, совпали 1", issues);
        // Neither the card nor the drawing names a coordinate system here.
        Assert.Contains("[Замечание] Системы координат: Не указана система координат (ГОСТ Р 51872, п. 5.10)", issues);
        Assert.DoesNotContain(issues, i => i.Contains("Точка «1»"));
    }

    [Fact]
    public void GostAutoCheckOnEmptyModelReportsMissingFrameAndTitleBlock()
    {
        // TEXT writes "МСК-50" at 0,0, 2 units high, at rotation 0; the model holds no sheet yet.
        HostRun.Run("TEXT\n0,0\n2\n0\nМСК-50\n");
        // An empty survey path means no survey file is compared.
        var issues = ((System.Collections.IEnumerable)Call("zenroZo.GostCheckCommands", "RunAuto", Host.Doc, "")).Cast<object>().ToList();
        // Without a title block in the model there is no scale: model and tamper checks are skipped.
        Assert.Empty(issues);
        Card(("SHIFR", "1"));
        // An empty title leaves the scheme-name field blank.
        InsertSheet("");
        var texts = ((System.Collections.IEnumerable)Call("zenroZo.GostCheckCommands", "RunAuto", Host.Doc, "")).Cast<object>()
            .Select(i => (string)Get(i, "Text")).ToList();
        // The card holds only SHIFR, so the object and developer fields are empty as well.
        Assert.Contains("Не заполнена графа «Наименование исполнительной схемы»", texts);
        Assert.Contains("Не заполнена графа «Фамилия разработчика»", texts);
        Assert.Contains("Не заполнена графа «Объект/изделие»", texts);
        // The model's text 2 m high is 4 mm on a 1:500 sheet.
        Assert.Contains("Высота шрифта 4,0 мм у 1 надписей - нет в ряду ГОСТ 2.304 (2,5; 3,5; 5; 7...)", texts);
        // Once the sheet is placed, the frame and title block are found.
        Assert.DoesNotContain(texts, t => t.StartsWith("Нет основной надписи") || t.StartsWith("Не найдена рамка"));
    }

    [Fact]
    public void StampInModelAtScaleWithNotesAndTablesIsReadByTheGostCheck()
    {
        HostRun.Run("");
        // ZERO and BSV produce the note that fixes the 0,000 level.
        Card(("SHIFR", "7"), ("OBJ", "Мост"), ("ORG", "Орг"), ("R1_NAME", "Сидоров"), ("ZERO", "152,300"), ("BSV", "Балтийская система высот 1977 г."));
        var db = HostRun.Db;
        var spec = New("zenroZo.StampSpec");
        // InModel draws the sheet in model space at 0.5 drawing units per paper millimetre.
        Set(spec, "FormatName", "А4 книжный"); Set(spec, "InModel", true); Set(spec, "PaperScale", 0.5);
        Set(spec, "SheetTitle", "План"); Set(spec, "NotesOn", true); Set(spec, "NotesFromCard", true);
        // The blank second note is dropped, and the note taken from the card follows as number 2.
        Set(spec, "Notes", new List<string> { "Система координат МСК-50.", " " });
        var row = New("zenroZo.SheetRow");
        row.GetType().GetProperty("Text").SetValue(row, "Отклонение в плане");
        row.GetType().GetProperty("Tol").SetValue(row, "±10");
        var unused = New("zenroZo.SheetRow");
        // A row with Use set to false is left out of the tolerance table.
        unused.GetType().GetProperty("Use").SetValue(unused, false);
        // TolRows must be a List of the non-public row type, so the list is built by reflection.
        var rows = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(row.GetType()));
        rows.Add(row); rows.Add(unused);
        Set(spec, "TolOn", true); Set(spec, "TolRows", rows);
        string res;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Place draws the sheet into model space with its lower left corner at 1000,2000.
            res = (string)Call("zenroZo.StampCommands", "Place", tr, db, ms, new Point3d(1000, 2000, 0), spec);
            tr.Commit();
        }
        // The two text blocks above the title block are the notes and the tolerance table.
        Assert.Equal("А4 книжный, в модели 0.5 ед./мм, форма 3 ГОСТ Р 21.101, блоков текста над надписью: 2", res);
        var ents = HostRun.Entities();
        var stamp = ents.OfType<BlockReference>().Single(b => b.Name == "GEODESAI_ФОРМА3");
        // The block corner is 1000 + (210 − 5) · 0.5 = 1102.5 and 2000 + 5 · 0.5 = 2002.5, and the
        // block is scaled by 0.5.
        Assert.Equal((new Point3d(1102.5, 2002.5, 0), 0.5), (stamp.Position, stamp.ScaleFactors.X));
        // The outer A4 frame ends at 1000 + 210 · 0.5 = 1105 and 2000 + 297 · 0.5 = 2148.5.
        Assert.Contains(ents.OfType<Polyline>(), p => p.GeometricExtents.MaxPoint == new Point3d(1105, 2148.5, 0));
        var texts = ents.OfType<DBText>().Select(t => t.TextString).ToList();
        Assert.Equal(new[] { "1. Система координат МСК-50.", "2. За отметку 0,000 принята абсолютная отметка 152,300 (Балтийская система высот 1977 г.).", "Примечания:" },
            texts.Where(t => t.StartsWith("1.") || t.StartsWith("2.") || t.StartsWith("Прим")).OrderBy(t => t));
        Assert.Contains("Отклонение в плане", texts);
        Assert.Contains("±10", texts);
        Assert.Contains("Допускаемые отклонения", texts);
        // A sheet placed in model space has no separate scheme-title block.
        Assert.DoesNotContain(ents.OfType<BlockReference>(), b => b.Name == "GEODESAI_НАИМЕНОВАНИЕ_СХЕМЫ");

        // The check finds the scale from the title block in the model and checks the sheet there.
        var issues = ((System.Collections.IEnumerable)Call("zenroZo.GostCheckCommands", "RunAuto", Host.Doc, "")).Cast<object>()
            .Select(i => (string)Get(i, "Text")).ToList();
        // The notes name both systems (МСК-50, Балтийская).
        Assert.DoesNotContain(issues, t => t.Contains("рамк") || t.Contains("основной надписи") || t.StartsWith("Не заполнена") || t.Contains("Не указана система"));
    }

    [Fact]
    public void CardSaveKeepsOtherKeysAndWarnsOfExpiredInstruments()
    {
        HostRun.Run("");
        var db = HostRun.Db;
        // The existing card already holds TYPE and an older OBJ, which Save must merge with.
        Card(("TYPE", "ROAD"), ("OBJ", "старое"));
        // OBJ carries surrounding spaces, which are trimmed when saved.
        var values = new Dictionary<string, string> { ["OBJ"] = " Дорога ", ["R1_NAME"] = "Иванов" };
        var equip = new List<zenroZo.EquipItem>
        {
            new() { Type = "тахеометр", Model = "X1", Serial = "9", CertNo = "С-1", ValidTo = "01.01.2020", InDocs = true },
            new() { Type = "рейка", ValidTo = "01.01.2020", InDocs = false },
        };
        var sw = new StringWriter();
        // Host.Out is redirected to capture what Save writes to the editor.
        Host.Out = sw;
        Call("zenroZo.CardCommands", "Save", db, zenroZo.CardStore.Read(db), values, equip, Host.Doc.Editor);
        // Two fields are filled, OBJ and R1_NAME, counted out of 30.
        Assert.Contains("Карточка проекта сохранена в чертеже: заполнено полей 2 из 30, приборов 2.", sw.ToString());
        Assert.Contains("ВНИМАНИЕ: поверка прибора просрочена - тахеометр X1 зав. № 9 (до 01.01.2020)", sw.ToString());
        // The rod's check has also expired, but it is not listed in documents, so no warning is
        // given for it.
        Assert.DoesNotContain("рейка", sw.ToString());
        // TYPE survives the save, OBJ is replaced and trimmed, and a key never set reads back as
        // an empty string.
        Assert.Equal(("ROAD", "Дорога", "Иванов", ""), (zenroZo.CardStore.Get(db, "TYPE"), zenroZo.CardStore.Get(db, "OBJ"),
            zenroZo.CardStore.Get(db, "R1_NAME"), zenroZo.CardStore.Get(db, "SHIFR")));
        var back = zenroZo.EquipStore.Read(db);
        Assert.Equal(2, back.Count);
        // DocsText lists only instruments marked for documents, with the type capitalised.
        Assert.Equal("Тахеометр X1, зав. № 9, свидетельство о поверке № С-1, действительно до 01.01.2020", zenroZo.EquipStore.DocsText(back));
    }

    // ----- AI documents, block marks -----

    private static void GroBlock(Transaction tr, string name, string num, Point3d at, string h)
    {
        var db = HostRun.Db;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        ObjectId defId;
        // The definition with the НОМ and H attribute definitions is made once per name; later
        // calls only insert new references to it.
        if (bt.Has(name)) defId = bt[name];
        else
        {
            var def = new BlockTableRecord { Name = name };
            defId = bt.Add(def); tr.AddNewlyCreatedDBObject(def, true);
            foreach (var tag in new[] { "НОМ", "H" })
            {
                var ad = new AttributeDefinition { Tag = tag, Prompt = tag };
                def.AppendEntity(ad); tr.AddNewlyCreatedDBObject(ad, true);
            }
        }
        var br = new BlockReference(at, defId);
        Append(tr, br);
        // The definition holds only the two attribute definitions, so each is cast and mirrored on
        // the new reference: НОМ takes num, every other tag takes h.
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead))
        {
            var ad = (AttributeDefinition)tr.GetObject(id, OpenMode.ForRead);
            var ar = new AttributeReference { Tag = ad.Tag, TextString = ad.Tag == "НОМ" ? num : h };
            br.AttributeCollection.AppendAttribute(ar); tr.AddNewlyCreatedDBObject(ar, true);
        }
    }

    [Fact]
    public void AiDocsGenerateWritesTheSetFromBlockMarks()
    {
        HostRun.Run("");
        var db = HostRun.Db;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Two references share one definition; Rp2 carries H "150,25" and Rp10 carries "0"
            // with Z 151.
            GroBlock(tr, "ГЕОЗНАК_ГРО_1", "Rp2", new Point3d(2000.1234, 1000.5, 7), "150,25");
            GroBlock(tr, "ГЕОЗНАК_ГРО_1", "Rp10", new Point3d(2010, 1005, 151), "0");
            tr.Commit();
        }
        // "штырь" becomes the fixing type of every collected mark.
        var marks = Call("zenroZo.AiDocsCommands", "CollectBlockMarks", db, "штырь");
        var d = New("zenroZo.AiDocsCommands+Data");
        Set(d, "Marks", marks);
        Set(d, "OutDir", _dir);
        // F is the form's field dictionary; only the object, number, date and geodesist are
        // filled.
        var f = (Dictionary<string, string>)Get(d, "F");
        f["obj"] = "Склад"; f["num"] = "5"; f["date"] = "01.10.2026"; f["rep_geo"] = "Петров";
        // Generate writes three documents whose file names carry the number and date.
        var files = (List<string>)Call("zenroZo.AiDocsCommands", "Generate", d);

        Assert.Equal(new[] { "Акт освидетельствования ГРО № 5 от 01.10.2026.docx", "Акт передачи разбивочной основы № 5 от 01.10.2026.docx",
            "Ведомость координат знаков № 5 от 01.10.2026.docx" }, files.Select(Path.GetFileName));
        var ved = DocxLines(files[2]);
        Assert.Contains("№ п/п | Знак | X, м | Y, м | H, м | Закрепление", ved);
        // X, м shows the insertion's Y and Y, м its X, rounded to three decimals with a comma; H
        // comes from the attribute, 150,25 → 150,250.
        Assert.Contains("1 | Rp2 | 1000,500 | 2000,123 | 150,250 | штырь", ved);
        // Rp10's H of "0" gives 151,000, the insertion's Z.
        Assert.Contains("2 | Rp10 | 1005,000 | 2010,000 | 151,000 | штырь", ved);
        Assert.Contains("Всего знаков: 2.", ved);
        var act = DocxLines(files[0]);
        Assert.Contains("1. К освидетельствованию предъявлена геодезическая разбивочная основа: знаки геодезической разбивочной основы в количестве 2 шт. (Rp2, Rp10).", act);
        Assert.Contains(act, l => l.StartsWith("Представитель лица, выполнившего геодезические работы"));
        Assert.Contains(" | _______________ | Петров", act);

        // Nothing to write: every problem is named at once.
        var empty = New("zenroZo.AiDocsCommands+Data");
        Set(empty, "OutDir", Path.Combine(_dir, "none"));
        // Both problems, the missing object and the absence of marks, are joined with "; " into
        // one message.
        var ex = Assert.Throws<InvalidOperationException>(() => Call("zenroZo.AiDocsCommands", "Generate", empty));
        Assert.Equal("не заполнен объект капитального строительства; нет ни одного знака (таблица на вкладке «Работы и знаки»)", ex.Message);
        // Validation fails before the output folder is created.
        Assert.False(Directory.Exists(Path.Combine(_dir, "none")));
    }

    [Fact]
    public void GroBlockMarksWritesTheMarksFound()
    {
        HostRun.Run("");
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
        {
            // Both attributes are empty, so the mark has neither a number nor an H.
            GroBlock(tr, "ГЕОЗНАК_ГРО_А", "", new Point3d(1, 2, 3), "");
            tr.Commit();
        }
        string cwd = Environment.CurrentDirectory;
        try
        {
            // The command writes to a fixed Windows path; here it is a file name in the current folder.
            Environment.CurrentDirectory = _dir;
            // keep: true runs the command on the drawing that holds the block just inserted.
            HostRun.Run("GROBLOCKMARKS\n", keep: true);
            var file = Directory.GetFiles(_dir).Single();
            // The unnumbered mark is written as М1 with Y;X;Z to three decimals; the BOM and CRLF
            // are stripped so the comparison does not depend on encoding or line endings.
            Assert.Equal("count=1\nМ1;2.000;1.000;3.000\n", File.ReadAllText(file).Replace("\r\n", "\n").TrimStart('\uFEFF'));
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    // ----- point catalogue -----

    [Fact]
    public void PointCatalogChecksTheSetAndWritesTheTable()
    {
        HostRun.Run("");
        var db = HostRun.Db;
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Point i sits at x = 10i, with y alternating 0 and 5, height 100 + 0.01i and code ЗД,
            // so point 8 is at 70,5 and H 100.07.
            for (int i = 0; i < 8; i++) ids.Add(SurveyPoint(tr, (i + 1).ToString(), 10 * i, 5 * (i % 2), 100 + 0.01 * i, "ЗД"));
            ids.Add(SurveyPoint(tr, "3", 70.003, 5.002, 100.5, "ЗД"));   // same number as point 3, on point 8, far too high
            ids.Add(SurveyPoint(tr, "", 200, 200, 100.02));
            tr.Commit();
        }
        var d = New("zenroZo.CatalogCommands+Data");
        // Read turns the point ids into catalogue entries; Check then flags problems on the data,
        // and Summary reports them.
        var pts = (System.Collections.IList)Call("zenroZo.CatalogCommands", "Read", db, ids);
        Set(d, "Points", pts);
        Call("zenroZo.CatalogCommands", "Check", d);
        string summary = (string)Call("zenroZo.CatalogCommands", "Summary", d);

        Assert.Contains("Без номера: 1.", summary);
        Assert.Contains("Повторяющиеся номера: 3 (2 раза).", summary);
        // The extra "3" is √(3² + 2²) ≈ 3.6 mm from point 8 in plan, under 5 mm, and 100.5 −
        // 100.07 = 0.43 m higher.
        Assert.Contains("Совпадающие в плане (до 5 мм): 8 и 3 (dH 430 мм).", summary);
        Assert.Contains("Подозрительные отметки: 3: H 100.500, от соседних +0.455 м.", summary);
        Set(d, "Date", "02.10.2026");
        var w = new zenroZo.AiDocs.DocxWriter();
        Call("zenroZo.CatalogCommands", "Build", w, d);
        string path = Path.Combine(_dir, "cat.docx");
        w.Save(path);
        var lines = DocxLines(path);
        Assert.Contains("1 | 1 | 0,000 | 0,000 | 100,000 | ЗД", lines);
        // The unnumbered point is the tenth row, shown as б/н with an empty code.
        Assert.Contains("10 | б/н | 200,000 | 200,000 | 100,020 | ", lines);
        Assert.Contains(lines, l => l.StartsWith("Каталог содержит 10 точек. При проверке обнаружено: точки без номера - 1; повторяющиеся номера: 3 (2 раза)"));
    }

    // ----- volume report -----

    [Fact]
    public void VolumeReportReadsTotalsFromRecordAndTextAndWritesTheTable()
    {
        // The script prepares the two layers that the result texts below are placed on.
        HostRun.Run("LAYER\nOBEM_ИТОГО\nLAYER\nKARTOGRAMMA_К1_ИТОГО\n");
        var db = HostRun.Db;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The volume result text is parsed: surface names, then cut and fill with area, mean
            // height and volume.
            var mt = new MText { Contents = "Объём между «Рельеф» (начальная) и «Проект» (конечная)\\PВыемка: площадь 500 м², средняя высота 0,5 м, объём 250 м³\\PНасыпь: площадь 100 м², средняя высота 0,2 м, объём 20 м³", Layer = "OBEM_ИТОГО" };
            Append(tr, mt);
            var cart = new MText { Contents = "Картограмма «К1»\\PРельеф (стартовая) / Проект (конечная)\\PШаг 10 м, угол 0°\\PНасыпь: 120\\PВыемка: 80\\PБаланс: 40", Layer = "KARTOGRAMMA_К1_ИТОГО" };
            Append(tr, cart);
            // A third text carries a stored record instead of text to parse; AddVolume below
            // attaches the record to it.
            var stored = new MText { Contents = "Итоги", Layer = "OBEM_ИТОГО" };
            Append(tr, stored);
            var rec = New("zenroZo.ProjectData+VolumeRec");
            Set(rec, "Kind", "volume"); Set(rec, "From", "А"); Set(rec, "To", "Б"); Set(rec, "Cut", 10.0); Set(rec, "Fill", 30.0); Set(rec, "Balance", 20.0);
            Set(rec, "CutArea", (double?)20.0);
            Plugin.GetType("zenroZo.ProjectData").GetMethod("AddVolume", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { tr, stored, rec });
            tr.Commit();
        }
        var d = New("zenroZo.VolumeReportCommands+Data");
        Set(d, "Calcs", Call("zenroZo.VolumeReportCommands", "ReadResults", db));
        // Exactly one of the three results was read from a stored record.
        Assert.Equal(1, (int)Plugin.GetType("zenroZo.VolumeReportCommands").GetField("LastFromBase", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        string summary = (string)Call("zenroZo.VolumeReportCommands", "Summary", d);
        // Balance is fill minus cut: 20 − 250 = −230 and 120 − 80 = 40; the record's mean depth is
        // 10 / 20 = 0.5. Results 1 and 2 share one surface pair, which triggers the warning.
        Assert.Equal(string.Join(Environment.NewLine,
            "1. Расчёт объёма, «Рельеф» → «Проект» (начальная → конечная): выемка 250 м³, насыпь 20 м³, баланс (насыпь − выемка) -230 м³; площадь выемки 500 м², средняя глубина 0.5 м; площадь насыпи 100 м², средняя высота 0.2 м.",
            "2. Картограмма «К1», «Рельеф» → «Проект» (начальная → конечная), Шаг 10 м, угол 0°: выемка 80 м³, насыпь 120 м³, баланс (насыпь − выемка) 40 м³.",
            "3. Расчёт объёма, «А» → «Б» (начальная → конечная): выемка 10 м³, насыпь 30 м³, баланс (насыпь − выемка) 20 м³; площадь выемки 20 м², средняя глубина 0.5 м.",
            "Внимание: одна и та же пара поверхностей посчитана несколько раз («Рельеф» → «Проект») - это повторные расчёты одного объёма, складывать их нельзя."), summary);
        Set(d, "Date", "03.10.2026");
        var w = new zenroZo.AiDocs.DocxWriter();
        Call("zenroZo.VolumeReportCommands", "Build", w, d);
        string path = Path.Combine(_dir, "vol.docx");
        w.Save(path);
        var lines = DocxLines(path);
        Assert.Contains("1 | Расчёт объёма | «Рельеф» → «Проект» | 250 | 20 | -230", lines);
        // The cartogram row carries its step line after a line break in the same cell.
        Assert.Contains("2 | Картограмма «К1»\nШаг 10 м, угол 0° | «Рельеф» → «Проект» | 80 | 120 | 40", lines);
        Assert.Contains(lines, l => l.Contains("выемка превышает насыпь на 230 м³"));
    }

    // ----- the local model through the Ollama stand-in -----

    [Fact]
    public async Task OllamaClientTalksToTheServerAndFailsWhenItIsAway()
    {
        // The stub server answers the model list and chat calls locally.
        using (var server = OllamaStub.OllamaStubServer.Start())
        {
            var client = new zenroZo.AiDocs.OllamaClient(server.Url + "/");
            Assert.Equal(new[] { "stub" }, await client.ListModelsAsync());
            var d = New("zenroZo.AiDocsCommands+Data");
            Set(d, "OllamaUrl", server.Url);
            Set(d, "Model", "stub");
            Set(d, "Notes", "num: 17\ngeo_org = ООО Ориентир");
            // The notes are sent through the server, and the reply is mapped onto form fields.
            var fill = await (Task<Dictionary<string, string>>)Call("zenroZo.AiDocsCommands", "AiFillFromNotesAsync", d);
            Assert.Equal(("17", "ООО Ориентир"), (fill["num"], fill["geo_org"]));
            var v = New("zenroZo.VolumeReportCommands+Data");
            Set(v, "OllamaUrl", server.Url);
            Set(v, "Model", "stub");
            Set(v, "Obj", "Склад");
            string note = await (Task<string>)Call("zenroZo.VolumeReportCommands", "AiTextAsync", v);
            Assert.Contains("Объект: Склад", note);
            // ExtractObject pulls the JSON object out of a reply wrapped in a ```json fence.
            Assert.Equal("{\"a\":1}", zenroZo.AiDocs.OllamaClient.ExtractObject("```json\n{\"a\":1}\n```").Value.GetRawText());
        }
        int port;
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Binding to port 0 obtains a free port; stopping the listener leaves nothing on it, so
        // the connection is refused.
        probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() => new zenroZo.AiDocs.OllamaClient($"http://127.0.0.1:{port}").ChatAsync("m", "s", "u", json: true));
    }
}
