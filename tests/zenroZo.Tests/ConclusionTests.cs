/*
 * Checks the conclusion part of the plugin. It builds a drawing with two numbered survey points,
 * two deviation marks, a foreign block and a height label. It reads the marks back through
 * ReadMarks and groups them into Data the way the command does. It then checks the Summary and
 * TemplateConclusion texts and the table rows that Build writes into a .docx. Everything reaches
 * ConclusionCommands and DeviationSettings by reflection, and the deviation settings are static,
 * so the values set here stay for later tests.
 */
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace zenroZo.Tests;

/// <summary>CONCLUSION's computing part.</summary>
public class ConclusionTests : IDisposable
{
    /// <summary>
    /// The plugin assembly is found through a public type. Passing true to GetType makes a missing
    /// type fail when the test class first loads, not as a null later.
    /// </summary>
    private static readonly Assembly Plugin = typeof(zenroZo.StampCommands).Assembly;
    private static readonly Type Cc = Plugin.GetType("zenroZo.ConclusionCommands", true);
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own uniquely named
    /// temporary folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenroZoConcl_" + Guid.NewGuid().ToString("N"));

    public ConclusionTests() => Directory.CreateDirectory(_dir);
    /// <summary>
    /// Errors while deleting are ignored, so a file still held open cannot turn a passing test into
    /// a failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private static object Call(string method, params object[] args)
    {
        // Overloads are told apart only by their parameter count, so Single throws if two
        // overloads share a count or if no method matches.
        var m = Cc.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(x => x.Name == method && x.GetParameters().Length == args.Length);
        // The reflection wrapper is unwrapped so that assertions and test output show the
        // exception the plugin method threw.
        try { return m.Invoke(null, args); } catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    /// <summary>
    /// The setting is looked up as a field first and then as a property; if the name is neither,
    /// the null property lookup throws.
    /// </summary>
    private static void Setting(string name, object value)
    {
        var t = Plugin.GetType("zenroZo.DeviationSettings", true);
        var f = t.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (f != null) f.SetValue(null, value); else t.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, value);
    }

    private static object Setting(string name)
    {
        var t = Plugin.GetType("zenroZo.DeviationSettings", true);
        var f = t.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return f != null ? f.GetValue(null) : t.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
    }

    [Fact]
    public void ConclusionReadsMarksAndWritesTheTablesAndTheTemplateConclusion()
    {
        HostRun.Run("");
        var db = HostRun.Db;
        // With a ±10 mm plan tolerance the 12 mm mark is over tolerance and 4.5 mm is within it;
        // with a +10/-5 mm height tolerance, +7 is within it.
        Setting("Units", "ММ");
        Setting("PtsTolMm", 10.0);
        Setting("ElevTolUpMm", 10.0);
        Setting("ElevTolDownMm", 5.0);
        // The height label goes on the layer the settings name, because that layer is what marks
        // it as an elevation mark here.
        string elevLayer = (string)Setting("ElevLayer");
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            if (!lt.Has(elevLayer)) { var l = new LayerTableRecord { Name = elevLayer }; lt.Add(l); tr.AddNewlyCreatedDBObject(l, true); }
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
            // AutoCAD accepts XData only under a registered application name, so ZENROZO_PT is
            // registered before the points get their numbers.
            var ra = new RegAppTableRecord { Name = "ZENROZO_PT" }; rat.Add(ra); tr.AddNewlyCreatedDBObject(ra, true);
            // Point "1" is at x = 0 and point "10" at x = 20. Each mark is placed about 0.01 from
            // one of them, and the summary then names that point (12 mm at point 10, +7 at point
            // 1).
            foreach (var (n, x) in new[] { ("1", 0.0), ("10", 20.0) })
            {
                var p = new DBPoint(new Point3d(x, 0, 5));
                ms.AppendEntity(p); tr.AddNewlyCreatedDBObject(p, true);
                p.XData = new ResultBuffer(new TypedValue(1001, "ZENROZO_PT"), new TypedValue(1000, n));
            }
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // Each mark is its own block definition holding a two-vertex polyline and a single
            // text with the value; red marks get colour index 1.
            void Mark(string name, string value, double x, bool red)
            {
                var def = new BlockTableRecord { Name = name };
                bt.Add(def); tr.AddNewlyCreatedDBObject(def, true);
                var pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); pl.AddVertexAt(1, new Point2d(1, 0), 0, 0, 0);
                def.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                var t = new DBText { TextString = value };
                if (red) t.ColorIndex = 1;
                def.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
                var br = new BlockReference(new Point3d(x + 0.01, 0, 0), def.ObjectId);
                ids.Add(ms.AppendEntity(br)); tr.AddNewlyCreatedDBObject(br, true);
            }
            Mark("DEVPTS_A", "12", 20, true);
            Mark("DEVPTS_B", "4,5", 0, false);
            // The OTHER block does not count as a mark: ReadMarks returns 3 of the 4 ids (the two
            // DEVPTS_ blocks and the height text).
            Mark("OTHER", "3", 0, false);
            var h = new DBText { TextString = "+7", Layer = elevLayer, Position = new Point3d(0.2, 0.2, 0) };
            ids.Add(ms.AppendEntity(h)); tr.AddNewlyCreatedDBObject(h, true);
            tr.Commit();
        }
        var marks = (System.Collections.IList)Call("ReadMarks", db, ids);
        Assert.Equal(3, marks.Count);

        // The same grouping as the command: by kind, points in natural order.
        var data = Activator.CreateInstance(Cc.GetNestedType("Data", BindingFlags.NonPublic));
        var stats = (System.Collections.IList)data.GetType().GetField("Stats").GetValue(data);
        var statType = Cc.GetNestedType("KindStat", BindingFlags.NonPublic);
        var markType = Cc.GetNestedType("Mark", BindingFlags.NonPublic);
        foreach (var g in marks.Cast<object>().GroupBy(m => markType.GetField("Kind").GetValue(m)).OrderBy(g => g.Key))
        {
            var st = Activator.CreateInstance(statType);
            statType.GetField("Kind").SetValue(st, g.Key);
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(markType));
            // NaturalCompare is called for each pair, so point numbers sort by numeric value,
            // where "2" comes before "10", unlike ordinal string order.
            foreach (var m in g.OrderBy(m => (string)markType.GetField("Point").GetValue(m), Comparer<string>.Create((a, b) => (int)Plugin.GetType("zenroZo.AiDocsCommands").GetMethod("NaturalCompare", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { a, b })))) list.Add(m);
            statType.GetField("Marks").SetValue(st, list);
            // TolText gives the tolerance column text for each kind, "±10" for plan and "+10 / -5"
            // for height, as the rows below show.
            statType.GetField("TolText").SetValue(st, Call("TolText", g.Key));
            stats.Add(st);
        }
        // The date is fixed so the generated text does not depend on when the test runs.
        data.GetType().GetField("Date").SetValue(data, "04.10.2026");
        string summary = (string)Call("Summary", data);
        Assert.Equal(string.Join(Environment.NewLine,
            "Отклонения в плане: меток 2, в допуске 1 (50%), превышений 1, допуск ±10 мм; наибольшее 12 мм (точка 10).",
            "  Превышения: 10 12 мм.",
            "Отклонения по высоте: меток 1, в допуске 1 (100%), превышений 0, допуск +10 / -5 мм; наибольшее 7 мм (точка 1)."), summary);
        Assert.Equal("По результатам исполнительной геодезической съёмки из 3 контролируемых параметров 2 находятся в пределах допустимых отклонений, 1 превышают допуск (отклонения в плане - 1 из 2). Превышения выделены на исполнительной схеме красным цветом. Отклонения, превышающие допустимые, следует предъявить проектной организации для оценки и принятия решения.",
            (string)Call("TemplateConclusion", data));

        var w = new zenroZo.AiDocs.DocxWriter();
        Call("Build", w, data);
        string path = Path.Combine(_dir, "concl.docx");
        w.Save(path);
        using var zip = ZipFile.OpenRead(path);
        XNamespace wn = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // Every table row of the saved document becomes one string: each cell's w:t runs joined
        // together, and the cells joined by " | ".
        var rows = XDocument.Load(zip.GetEntry("word/document.xml").Open()).Descendants(wn + "tr")
            .Select(tr => string.Join(" | ", tr.Elements(wn + "tc").Select(tc => string.Concat(tc.Descendants(wn + "t").Select(t => t.Value))))).ToList();
        // The mark value "4,5" comes out in the table with a decimal point, as 4.5.
        Assert.Contains("1 | 1 | 4.5 | ±10 | в допуске", rows);
        Assert.Contains("2 | 10 | 12 | ±10 | превышение", rows);
        Assert.Contains("1 | 1 | +7 | +10 / -5 | в допуске", rows);
    }
}
