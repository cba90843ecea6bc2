/*
 * Tests the deviation commands end to end. Each test feeds HostRun a script of command names and
 * prompt answers, then inspects the entities, block contents, colours and text output it produced.
 * DeviationSettings holds static fields that all tests share. The constructor resets the fields
 * these tests use, and With changes some of them for a single run and restores them in a finally
 * block. Reflection reaches members that are not public, such as Reformat, RunAuto and the Auto*
 * fields the ОТКЛОНЕНИЯ window fills.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace zenroZo.Tests;

/// <summary>Deviation schemes: DEVPTS, DEVPTS2, DEVELEV, VD_OTK and its leaders/editor, label
/// formats, spreading, facade, fact dimensions, and the automatic run of the ОТКЛОНЕНИЯ kinds.</summary>
public class DeviationsTests
{
    /// <summary>
    /// This GetType call does not throw when the type is missing; it returns null, and the first
    /// Get or Set then fails.
    /// </summary>
    private static readonly Type Settings = typeof(DevptsCommands).Assembly.GetType("zenroZo.DeviationSettings");

    /// <summary>Other tests change the shared settings: every test here starts from these.</summary>
    public DeviationsTests()
    {
        // Auto is set back to false here. A test that ended with it true would otherwise make
        // later commands skip their prompts and read leftover layer lists or ids.
        foreach (var kv in new Dictionary<string, object>
        {
            ["Units"] = "ММ", ["LabelBehindArrow"] = false, ["LabelOffsetK"] = 0.75,
            ["PtsLayer"] = "Откл_точек", ["PtsTxtH"] = 0.3, ["PtsTolMm"] = 20.0,
            ["CentersLayer"] = "Откл_центров", ["CentersTxtH"] = 0.3, ["CentersTolMm"] = 20.0,
            ["ElevLayer"] = "Откл_высот", ["ElevTxtH"] = 0.3, ["ElevTolUpMm"] = 10.0, ["ElevTolDownMm"] = 10.0,
            ["VdLayer"] = "Откл_вертикальности", ["VdTxtH"] = 0.03, ["VdTolMm"] = 20.0, ["VdUpTolMm"] = 20.0,
            ["VdOLayer"] = "Откл_вертикальности", ["VdOTxtH"] = 0.03, ["VdOTolLowMm"] = 20.0, ["VdOTolTiltMm"] = 20.0,
            ["VdFormat"] = "ДвеСтроки", ["VdMode"] = "КакЕсть", ["VdSplitZ"] = double.NaN, ["VdPairDist"] = 0.5,
            ["Auto"] = false, ["AutoProjLayers"] = null, ["AutoPtLayers"] = null, ["AutoPtIds"] = null, ["AutoElev"] = double.NaN,
        })
            Set(kv.Key, kv.Value);
    }

    /// <summary>
    /// GetField without binding flags finds only public fields, so a setting that is a property
    /// makes these helpers fail with a NullReferenceException.
    /// </summary>
    private static object Get(string name) => Settings.GetField(name).GetValue(null);
    private static void Set(string name, object value) => Settings.GetField(name).SetValue(null, value);

    /// <summary>Runs with some settings changed and puts them back afterwards.</summary>
    private static void With(Dictionary<string, object> values, Action run)
    {
        // The current values are taken before anything changes, so the finally block can restore
        // them even when the run throws or an assertion fails.
        var old = values.Keys.ToDictionary(k => k, Get);
        try
        {
            foreach (var kv in values) Set(kv.Key, kv.Value);
            run();
        }
        finally
        {
            foreach (var kv in old) Set(kv.Key, kv.Value);
        }
    }

    /// <summary>Block references of model space whose definition name starts with prefix.</summary>
    private static List<BlockReference> Marks(string prefix) =>
        HostRun.Entities().OfType<BlockReference>()
            .Where(b => HostRun.Open<BlockTableRecord>(b.BlockTableRecord).Name.StartsWith(prefix)).ToList();

    /// <summary>
    /// The entities come from the block definition, so their coordinates do not include the
    /// reference's Position; the spread test adds Position itself.
    /// </summary>
    private static List<Entity> Content(BlockReference br)
    {
        var def = HostRun.Open<BlockTableRecord>(br.BlockTableRecord);
        return def.Cast<ObjectId>().Select(id => HostRun.Open<Entity>(id)).ToList();
    }

    private static List<DBText> Texts(BlockReference br) => Content(br).OfType<DBText>().ToList();

    /// <summary>
    /// Wall polyline (0,0)-(10,0)-(10,10) with two survey points: (5, 0.012) is 12 mm off the first
    /// side and (10.025, 5) is 25 mm off the second.
    /// </summary>
    private const string WallAndPoints =
        "LAYER\nПроект\nPLINE\n0,0\n10,0\n10,10\n\nLAYER\nСъемка\n" +
        "POINT\n5,0.012,100\nPOINT\n10.025,5,100\n";

    [Fact]
    public void DevptsDrawsOneMarkPerPointWithDeviationInMm()
    {
        // The exact counts in these tests rely on each run without keep: true starting from an
        // empty drawing.
        var output = HostRun.Run(WallAndPoints + "DEVPTS\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n");
        Assert.Contains("[DEVPTS] Обработано точек: 2.", output);
        var marks = Marks("DEVPTS_");
        Assert.Equal(2, marks.Count);
        Assert.All(marks, m => Assert.Equal("Откл_точек", m.Layer));
        // Every DEVPTS mark holds one text, so its value can serve as the dictionary key.
        var byValue = marks.ToDictionary(m => Texts(m).Single().TextString, m => Texts(m).Single());
        Assert.Equal(new[] { "12", "25" }, byValue.Keys.OrderBy(k => k));
        // 25 mm exceeds the default 20 mm tolerance and is red; 12 mm stays ByLayer.
        Assert.Equal(1, byValue["25"].ColorIndex);
        Assert.Equal(256, byValue["12"].ColorIndex);
    }

    [Fact]
    public void DevptsInCentimetresAndAtACornerDrawsTwoMarks()
    {
        // In centimetres 12 mm rounds to "1", and the corner point (9.97, 0.04) gives 40 mm → "4"
        // and 30 mm → "3".
        With(new() { ["Units"] = "СМ" }, () =>
            HostRun.Run(WallAndPoints.Replace("POINT\n10.025,5,100\n", "POINT\n9.97,0.04,100\n") +
                        "DEVPTS\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n"));
        var values = Marks("DEVPTS_").Select(m => Texts(m).Single().TextString).OrderBy(v => v).ToList();
        // 12 mm -> "1"; the corner point is 40 mm from the first side and 30 mm from the second.
        Assert.Equal(new[] { "1", "3", "4" }, values);

        // Each corner mark is checked with its own distance: 25 mm is over 20 mm, 15 mm is not.
        HostRun.Run(WallAndPoints.Replace("POINT\n10.025,5,100\n", "POINT\n9.985,0.025,100\n") +
                    "DEVPTS\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n");
        var colours = Marks("DEVPTS_").Select(m => Texts(m).Single()).ToDictionary(t => t.TextString, t => t.ColorIndex);
        Assert.Equal((1, 256), (colours["25"], colours["15"]));
    }

    [Fact]
    public void Devpts2SplitsTheOffsetAlongAndAcrossTheAxis()
    {
        // The axis along y = 0 is picked at 0,0. Point (5.012, 4.995) against design (5,5) gives
        // 12 mm along the axis and 5 mm across it, and (10.03, 5.004) gives 30 and 4.
        var output = HostRun.Run("LAYER\nОси\nLINE\n0,0\n20,0\n\nLAYER\nПроект\nCIRCLE\n5,5\n0.2\nCIRCLE\n10,5\n0.2\n" +
            "LAYER\nСъемка\nPOINT\n5.012,4.995,100\nPOINT\n10.03,5.004,100\n" +
            "DEVPTS2\n0,0\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n");
        Assert.Contains("[ОТКЛ2] Обработано точек: 2.", output);
        var marks = Marks("DEVPTS2_");
        Assert.Equal(2, marks.Count);
        var sets = marks.Select(m => string.Join(",", Texts(m).Select(t => t.TextString))).OrderBy(s => s).ToList();
        Assert.Equal(new[] { "12,5", "30,4" }, sets);
        var over = marks.Single(m => Texts(m).Any(t => t.TextString == "30"));
        // Each number in a DEVPTS2 mark is coloured alone: 30 is over the 20 mm tolerance and
        // turns red, while 4 in the same mark stays ByLayer.
        Assert.Equal(1, Texts(over).Single(t => t.TextString == "30").ColorIndex);
        Assert.Equal(256, Texts(over).Single(t => t.TextString == "4").ColorIndex);
    }

    /// <summary>
    /// Against a design of 100 these give +12, -8, +0.4 and -15 mm. +0.4 rounds to zero and is
    /// written as "±0".
    /// </summary>
    private const string ElevPoints =
        "LAYER\nСъемка\nPOINT\n1,1,100.012\nPOINT\n2,1,99.992\nPOINT\n3,1,100.0004\nPOINT\n4,1,99.985\n";

    [Fact]
    public void DevelevWritesSignedMillimetresAndCountsTolerances()
    {
        var output = HostRun.Run(ElevPoints + "DEVELEV\nнаЭкране\nALL\n\n100\n");
        // With ±10 mm, +12 is above tolerance, -15 is below it, and -8 and ±0 are within it.
        Assert.Contains("выше допуска: 1, ниже допуска: 1, в допуске: 2.", output);
        var texts = HostRun.Entities().OfType<DBText>().OrderBy(t => t.Position.X).ToList();
        Assert.Equal(new[] { "+12", "-8", "±0", "-15" }, texts.Select(t => t.TextString));
        Assert.Equal(new short[] { 1, 256, 256, 1 }, texts.Select(t => (short)t.ColorIndex));
        Assert.All(texts, t => Assert.Equal("Откл_высот", t.Layer));
        Assert.Equal("ГОСТ (наклонный)", HostRun.Open<TextStyleTableRecord>(texts[0].TextStyleId).Name);
        // The lower left corner of the label sits on the point.
        Assert.Equal(new Point3d(1, 1, 0), texts[0].Position);
    }

    [Fact]
    public void DevelevTakesTheDesignFromAPickedPointAndAsymmetricTolerances()
    {
        // The design comes from the Z of the picked point, 100.002, so the deviations become +10,
        // -10, -1.6 → "-2" and -17. Only +10 exceeds the 5 mm upper limit; -17 is within the 30 mm
        // lower one.
        With(new() { ["ElevTolUpMm"] = 5.0, ["ElevTolDownMm"] = 30.0 }, () =>
        {
            var output = HostRun.Run(ElevPoints + "DEVELEV\nнаЭкране\nALL\n\nТочка\n7,7,100.002\n");
            Assert.Contains("Проектная отметка по объекту: 100.002", output);
            Assert.Contains("выше допуска: 1, ниже допуска: 0, в допуске: 3.", output);
        });
        var texts = HostRun.Entities().OfType<DBText>().OrderBy(t => t.Position.X).ToList();
        Assert.Equal(new[] { "+10", "-10", "-2", "-17" }, texts.Select(t => t.TextString));
    }

    [Fact]
    public void DeviationsKindsRunWithoutQuestionsFromTheChosenLayers()
    {
        // What ОТКЛОНЕНИЯ sets after its window: the layers, then the kind's command runs.
        HostRun.Run(WallAndPoints + "LAYER\nЧужое\nPOINT\n5,0.5,100\n");
        // The extra point on layer Чужое lies off the layer list handed to the command, so the
        // count stays at the two points on Съемка.
        string output = null;
        With(new()
        {
            ["Auto"] = true,
            ["AutoProjLayers"] = new List<string> { "Проект" },
            ["AutoPtLayers"] = new List<string> { "Съемка" }
        }, () => output = HostRun.Run("DEVPTS\n", keep: true));
        // Selection by layer is never offered, which shows the layers came from the Auto settings
        // and not from a prompt.
        Assert.DoesNotContain("поСлою", output);
        Assert.Contains("[DEVPTS] Обработано точек: 2.", output);
    }

    [Fact]
    public void DeviationsAxesAndVerticalityKindsAskOnlyTheBuildingAxis()
    {
        // Here the building axis runs along y = -5, below the VdScene geometry.
        HostRun.Run("LAYER\nОси\nLINE\n0,-5\n20,-5\n\n" + VdScene);
        var auto = new Dictionary<string, object>
        {
            ["Auto"] = true,
            ["AutoProjLayers"] = new List<string> { "Проект" },
            ["AutoPtLayers"] = new List<string> { "Съемка" }
        };
        string output = null;
        With(auto, () => output = HostRun.Run("VD_OTK\n", keep: true));
        Assert.DoesNotContain("Колонны считать", output);
        // The column mode is not asked in the auto run, yet it gives the same 4 marks and 1 over
        // tolerance as the manual оЦентра run of VdOtkMarksWallPointsAndColumnBeltsWithLeaders.
        Assert.Contains("[VD_OTK] Меток: 4, за допуском: 1.", output);
        // DEVPTS2 still asks for the axis even in auto mode; the pick 5,-5 selects it, and all six
        // survey points of VdScene are processed.
        With(auto, () => output = HostRun.Run("DEVPTS2\n5,-5\n", keep: true));
        Assert.Contains("Укажите ось здания", output);
        Assert.Contains("[ОТКЛ2] Обработано точек: 6.", output);
    }

    [Fact]
    public void AutoRunTakesHandedPointsAndDesignElevation()
    {
        HostRun.Run(ElevPoints);
        // The first two points are (1,1,100.012) and (2,1,99.992). Against 100.01 they give +2 and
        // -18, which the labels below confirm.
        var ids = HostRun.Entities().OfType<DBPoint>().Take(2).Select(p => p.ObjectId).ToList();
        string output = null;
        With(new() { ["Auto"] = true, ["AutoPtIds"] = ids, ["AutoElev"] = 100.01 },
            () => output = HostRun.Run("DEVELEV\n", keep: true));
        Assert.DoesNotContain("Проектная отметка, м", output);
        var texts = HostRun.Entities().OfType<DBText>().OrderBy(t => t.Position.X).Select(t => t.TextString);
        Assert.Equal(new[] { "+2", "-18" }, texts);
    }

    /// <summary>
    /// A wall from (0,0) to (10,0) with three points 10, 25 and 5 mm off it. The column of radius
    /// 0.2 at (5,5) has a belt of three points whose fitted centre is (5.01, 5) with a mean Z of
    /// about 1.03.
    /// </summary>
    private const string VdScene =
        "LAYER\nПроект\nPLINE\n0,0\n10,0\n\nCIRCLE\n5,5\n0.2\nLAYER\nСъемка\n" +
        "POINT\n2,0.01,1\nPOINT\n2,0.025,3\nPOINT\n6,-0.005,1\n" +
        "POINT\n5.21,5,1\nPOINT\n5.01,5.2,1\nPOINT\n4.81,5,1.1\n";

    [Fact]
    public void VdOtkMarksWallPointsAndColumnBeltsWithLeaders()
    {
        var output = HostRun.Run(VdScene + "VD_OTK\nнаЭкране\nALL\n\nоЦентра\nнаЭкране\nALL\n\n");
        // Three wall marks plus one mark for the column belt make 4 marks; only the 25 mm wall
        // point exceeds the 20 mm tolerance.
        Assert.Contains("[VD_OTK] Меток: 4, за допуском: 1.", output);
        var marks = Marks("VDOTK_");
        Assert.Equal(4, marks.Count);
        Assert.All(marks, m => Assert.Equal("Откл_вертикальности", m.Layer));
        // Wall: deviation over the arrow, elevation under it.
        var wall = marks.Single(m => m.Position == new Point3d(2, 0.025, 0));
        Assert.Equal(new[] { "25", "3.00м" }, Texts(wall).Select(t => t.TextString));
        Assert.Equal(1, Texts(wall)[0].ColorIndex);
        // Column: the belt's fitted centre is 10 mm east of the design centre.
        var column = marks.Single(m => m.Position.DistanceTo(new Point3d(5.01, 5, 0)) < 1e-9);
        Assert.Equal(new[] { "10", "1.03м", "0" }, Texts(column).Select(t => t.TextString));
        var leaders = HostRun.Entities().OfType<Line>().Where(l => l.Layer == "Откл_вертикальности_Выноски").ToList();
        Assert.Equal(4, leaders.Count);
        // A column leader runs from the design centre to the mark.
        var toColumn = leaders.Single(l => l.StartPoint == new Point3d(5, 5, 0));
        Assert.Equal(column.Position, toColumn.EndPoint);
    }

    [Fact]
    public void VdOtkOneLineFormatAndRedrawOfDrawnMarksInAnotherFormat()
    {
        With(new() { ["VdFormat"] = "ЧерезСлеш" }, () =>
            HostRun.Run(VdScene + "VD_OTK\nнаЭкране\nALL\n\nоЦентра\nнаЭкране\nALL\n\n"));
        var wall = Marks("VDOTK_").Single(m => m.Position == new Point3d(2, 0.025, 0));
        Assert.Equal(new[] { "25/3.00м" }, Texts(wall).Select(t => t.TextString));

        // What the settings window does after its format question: the drawn marks are redrawn.
        var reformat = typeof(VdOtkCommands).GetMethod("Reformat", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        Assert.Equal(4, reformat.Invoke(null, new object[] { HostRun.Db, "ДвеСтроки" }));
        wall = Marks("VDOTK_").Single(m => m.Position == new Point3d(2, 0.025, 0));
        Assert.Equal(new[] { "25", "3.00м" }, Texts(wall).Select(t => t.TextString));
        Assert.All(Texts(wall), t => Assert.Equal(1, t.ColorIndex));
        // The mark's record follows its new layout (the GOST check compares the two).
        Assert.Contains("(300 25|3.00м|#1)", HostRun.Run("LIST\n", keep: true));
        var column = Marks("VDOTK_").Single(m => m.Position.DistanceTo(new Point3d(5.01, 5, 0)) < 1e-9);
        Assert.Equal(new[] { "10", "1.03м", "0" }, Texts(column).Select(t => t.TextString));
        // The column mark keeps its two polylines after the redraw; only the text layout changes.
        Assert.Equal(2, Content(column).OfType<Polyline>().Count());
    }

    [Fact]
    public void VdOtkLeadersFollowMovedMarksAndGoWithErasedOnes()
    {
        // With поОкружности each column point gets its own mark, so 3 wall marks and 3 column
        // marks make 6.
        HostRun.Run(VdScene + "VD_OTK\nнаЭкране\nALL\n\nпоОкружности\nнаЭкране\nALL\n\n");
        var marks = Marks("VDOTK_");
        Assert.Equal(6, marks.Count);
        // The mark is moved straight in the database, without any command, so its leader is left
        // pointing at the old place.
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
        {
            var m = (BlockReference)tr.GetObject(marks[0].ObjectId, OpenMode.ForWrite);
            m.Position = new Point3d(20, 20, 0);
            tr.Commit();
        }
        // The first leader update re-points the leader of the moved mark and deletes the one of
        // the erased mark. The second run finds nothing left to change.
        var output = HostRun.Run($"ERASE\n{marks[1].Handle}\n\nВЫНОСКИ_ВЕРТИКАЛЬНОСТИ\nВЫНОСКИ_ВЕРТИКАЛЬНОСТИ\n", keep: true);
        Assert.Contains("Обновлено выносок: 1, удалено: 1.", output);
        Assert.Contains("Обновлено выносок: 0, удалено: 0.", output);
        var leaders = HostRun.Entities().OfType<Line>().Where(l => l.Layer == "Откл_вертикальности_Выноски").ToList();
        Assert.Equal(5, leaders.Count);
        Assert.Contains(leaders, l => l.EndPoint == new Point3d(20, 20, 0));
    }

    [Fact]
    public void VdOtkStartRepointsLeadersOfOpenDrawingsSilently()
    {
        HostRun.Run(VdScene + "VD_OTK\nнаЭкране\nALL\n\nоЦентра\nнаЭкране\nALL\n\n");
        var mark = Marks("VDOTK_")[0];
        using (var tr = HostRun.Db.TransactionManager.StartTransaction())
        {
            ((BlockReference)tr.GetObject(mark.ObjectId, OpenMode.ForWrite)).Position = new Point3d(30, 30, 0);
            tr.Commit();
        }
        // The start has hooked the documents already; a new start re-points the leaders.
        VdOtkCommands.Cleanup();
        VdOtkCommands.Initialize();
        Assert.Contains(HostRun.Entities().OfType<Line>(), l => l.EndPoint == new Point3d(30, 30, 0));
    }

    [Fact]
    public void VdOtkStopsOnPointsWithoutHeightOrBeltsWithoutCircle()
    {
        // The extra point at Z = 0 stops the whole command before it draws anything, even though
        // the other points are valid.
        var output = HostRun.Run(VdScene + "POINT\n3,0.01,0\nVD_OTK\nнаЭкране\nALL\n\n\nнаЭкране\nALL\n\n");
        Assert.Contains("[VD_OTK] У 1 точек нет высоты (Z = 0): (3.000,0.010)", output);
        Assert.Empty(Marks("VDOTK_"));

        // Raising one column point to Z = 2 splits the column into two belts, with 2 and 1 points,
        // and a belt needs at least 3.
        output = HostRun.Run(VdScene.Replace("POINT\n4.81,5,1.1\n", "POINT\n4.81,5,2\n") + "VD_OTK\nнаЭкране\nALL\n\n\nнаЭкране\nALL\n\n");
        Assert.Contains("колонна (5.000,5.000), пояс Z≈1.00: 2 точ. (нужно не меньше 3)", output);
        Assert.Contains("колонна (5.000,5.000), пояс Z≈2.00: 1 точ.", output);
        Assert.Empty(Marks("VDOTK_"));
    }

    [Fact]
    public void VdOtkPairModesDrawBottomAndTopCells()
    {
        // The points at x = 2 and x = 2.1 lie about 0.1 apart horizontally, within VdPairDist 0.5,
        // and form a bottom/top pair. The point at x = 7 has no partner.
        const string pairs = "LAYER\nПроект\nPLINE\n0,0\n10,0\n\nLAYER\nСъемка\n" +
            "POINT\n2,0.004,1\nPOINT\n2.1,-0.022,3\nPOINT\n7,0.01,1\n";
        string output = null;
        With(new() { ["VdMode"] = "НиВ" }, () =>
            output = HostRun.Run(pairs + "VD_OTK\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n"));
        Assert.Contains("Точки без пары (1): (7.000,0.010) Z=1.000", output);
        var pair = Marks("VDPAIR_").Single();
        Assert.Equal(new Point3d(2, 0.004, 0), pair.Position);
        Assert.Equal(new[] { "В", "22", "Н", "4" }, Texts(pair).Select(t => t.TextString));
        Assert.Equal(1, Texts(pair)[1].ColorIndex);   // 22 > 20 mm at the top

        With(new() { ["VdMode"] = "ВотН" }, () =>
            HostRun.Run(pairs + "VD_OTK\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n"));
        pair = Marks("VDPAIR_").Single();
        // Bottom 4 mm from the design; top 26 mm from the bottom, the other way.
        Assert.Equal(new[] { "26", "Н", "4" }, Texts(pair).Select(t => t.TextString));
        Assert.Equal(2, Content(pair).OfType<Line>().Count());   // the verticality sign
    }

    [Fact]
    public void VdOtkEditorChangesNumbersToleranceAndLayerOfAMark()
    {
        HostRun.Run("LAYER\nОси\nLINE\n0,0\n20,0\n\nLAYER\nПроект\nCIRCLE\n5,5\n0.2\nLAYER\nСъемка\nPOINT\n5.012,4.995,100\n" +
            "DEVPTS2\n0,0\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n" + ElevPoints.Replace("LAYER\nСъемка\n", "") +
            "DEVELEV\nнаЭкране\n30,30\n\n100\n");
        var mark = Marks("DEVPTS2_").Single();
        var text = HostRun.Entities().OfType<DBText>().Single();
        var output = HostRun.Run($"РЕДАКТОР_ВЕРТИКАЛЬНОСТИ\n{mark.Handle}\n13\nДа\n\n\nПравка\n" +
            $"{text.Handle}\n+11\n\n0.5\nНет\n\n", keep: true);
        // The count covers both objects edited in this session: the DEVPTS2 block mark and the
        // plain DEVELEV text.
        Assert.Contains("Изменено меток: 2.", output);
        var texts = Texts(Marks("DEVPTS2_").Single());
        Assert.Equal(new[] { "13", "5" }, texts.Select(t => t.TextString));
        Assert.Equal(1, texts[0].ColorIndex);
        Assert.All(Content(Marks("DEVPTS2_").Single()), e => Assert.Equal("Правка", e.Layer));
        var edited = HostRun.Open<DBText>(text.ObjectId);
        Assert.Equal(("+11", 0.5, (short)256), (edited.TextString, edited.Height, (short)edited.ColorIndex));
    }

    [Fact]
    public void LabelFormatAppliesTheTypedFormatToAllMarks()
    {
        HostRun.Run("LAYER\nОси\nLINE\n0,0\n20,0\n\nLAYER\nПроект\nCIRCLE\n5,5\n0.2\nLAYER\nСъемка\nPOINT\n5.012,4.995,100\n" +
            "DEVPTS2\n0,0\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n");
        try
        {
            // The answers ОдноСтрокой and ВсеМетки choose the one-line format and apply it to
            // every mark.
            var output = HostRun.Run("ФОРМАТ_ПОДПИСЕЙ\nОдноСтрокой\nВсеМетки\n", keep: true);
            Assert.Contains("Формат: одна строка; область: ВсеМетки; изменено меток: 1", output);
            // One line at the tip: left-aligned, or right-aligned where the arrow points left/down.
            Assert.All(Texts(Marks("DEVPTS2_").Single()), t => Assert.NotEqual(TextHorizontalMode.TextCenter, t.HorizontalMode));
            Assert.Equal(1, Get("ArrowLabelMode"));
            HostRun.Run("DEVLBL2\n", keep: true);
            Assert.All(Texts(Marks("DEVPTS2_").Single()), t => Assert.Equal(TextHorizontalMode.TextCenter, t.HorizontalMode));
        }
        finally
        {
            // The constructor does not reset ArrowLabelMode or TwoLineLabels, so this test puts
            // them back itself to keep later tests unaffected.
            Set("ArrowLabelMode", 0);
            Set("TwoLineLabels", true);
        }
    }

    [Fact]
    public void RelaidLabelsKeepEachNumbersColour()
    {
        // Point (5.022, 5.001) gives 22 along and 1 across; (10.002, 5.036) gives 2 along and 36
        // across. Only 22 and 36 are over 20 mm.
        HostRun.Run("LAYER\nОси\nLINE\n0,0\n20,0\n\nLAYER\nПроект\nCIRCLE\n5,5\n0.2\nCIRCLE\n10,5\n0.2\nLAYER\nСъемка\n" +
            "POINT\n5.022,5.001,100\nPOINT\n10.002,5.036,100\nDEVPTS2\n0,0\nнаЭкране\nALL\n\nнаЭкране\nALL\n\nDEVLBL2\n");
        var red = Marks("DEVPTS2_").SelectMany(Texts).Where(t => t.ColorIndex == 1).Select(t => t.TextString).Order();
        Assert.Equal(new[] { "22", "36" }, red);
    }

    [Fact]
    public void SpreadMovesMarksAwayFromTheBoltOnceAndRemembersIt()
    {
        HostRun.Run("LAYER\nОси\nLINE\n0,0\n20,0\n\nLAYER\nПроект\nCIRCLE\n5,5\n0.2\nLAYER\nСъемка\nPOINT\n5.012,4.995,100\n" +
            "DEVPTS2\n0,0\nнаЭкране\nALL\n\nнаЭкране\nALL\n\n");
        var output = HostRun.Run("РАЗДВИЖКА_ВСЕ\n", keep: true);
        Assert.Contains("Меток анкерных болтов: 1", output);
        Assert.Contains("Правило: 0.4*длина стрелки наружу / (длина + 0.4*длина) против оси", output);
        var moved = Marks("DEVPTS2_").Single();
        Assert.NotEqual(Point3d.Origin, moved.Position);
        // The spread writes the design bolt centre into ZENROZO_BOLT XData. That record is what
        // keeps ТЕСТКНОПКИ from moving the mark a second time.
        Assert.Equal("5.0000|5.0000", moved.GetXDataForApplication("ZENROZO_BOLT").AsArray()[1].Value);
        // The mark keeps to the upper right of the lone bolt, 5 cm clear of it.
        var box = Content(moved).Select(e => e.GeometricExtents).Aggregate((a, b) => { a.AddExtents(b); return a; });
        // Block content sits at drawing coordinates, so extents from the definition plus Position
        // give where the mark is drawn.
        Assert.True(box.MinPoint.X + moved.Position.X >= 5.05 && box.MinPoint.Y + moved.Position.Y >= 5.05);
        HostRun.Run("ТЕСТКНОПКИ\n\n", keep: true);
        Assert.Equal(moved.Position, Marks("DEVPTS2_").Single().Position);

        // Four bolts round their centre: the same drawing moved by (100, 100) spreads the same way.
        List<(double, double)> Shifts(double d)
        {
            // Invariant formatting keeps a decimal point in the script whatever the current
            // culture is.
            string P(double x, double y) => FormattableString.Invariant($"{x + d},{y + d}");
            HostRun.Run("LAYER\nОси\nLINE\n" + P(-10, -10) + "\n" + P(10, -10) + "\n\nLAYER\nПроект\n" +
                string.Concat(new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) }.Select(c => "CIRCLE\n" + P(0.15 * c.Item1, 0.15 * c.Item2) + "\n0.012\n")) +
                "LAYER\nСъемка\n" + string.Concat(new[] { (-0.142, -0.145), (0.160, -0.156), (-0.156, 0.160), (0.138, 0.141) }.Select(c => "POINT\n" + P(c.Item1, c.Item2) + ",100\n")) +
                "DEVPTS2\n" + P(0, -10) + "\nнаЭкране\nALL\n\nнаЭкране\nALL\n\nРАЗДВИЖКА_ВСЕ\n");
            // Position holds only the shift the spread applied, which is why a scene moved by
            // (100, 100) can give the same values. Ordering by Y then X makes index 3 the
            // upper-right mark.
            return Marks("DEVPTS2_").OrderBy(m => m.Position.Y).ThenBy(m => m.Position.X)
                .Select(m => (Math.Round(m.Position.X, 6), Math.Round(m.Position.Y, 6))).ToList();
        }
        var near = Shifts(0);
        Assert.Equal((1.47, 1.47), near[3]);
        Assert.Equal(near, Shifts(100));
    }

    [Fact]
    public void FacadeSignsDeviationsFromTheObserverInTheWallPlane()
    {
        var output = HostRun.Run("LAYER\nСтена\nLINE\n0,0,50\n10,0,50\n\nLAYER\nСъемка\nPOINT\n2,0.012,101\nPOINT\n6,-0.004,104\n" +
            "FACADE\n5,0\n5,-5\nнаЭкране\nALL\n\n\n");
        // The observer is given by the two picks 5,0 and 5,-5 before the points are selected.
        Assert.Contains("Готово. Обработано точек: 2", output);
        var texts = HostRun.Entities().OfType<DBText>().Where(t => t.Layer == "Отклонения_стены").ToList();
        var plus = texts.Single(t => t.TextString == "+12");
        var minus = texts.Single(t => t.TextString == "-4");
        Assert.Equal((5, 1), ((int)plus.ColorIndex, (int)minus.ColorIndex));
        // Placed along the wall at the point's own height, whatever the wall line's elevation.
        Assert.Equal(2, plus.Position.X, 6);
        Assert.InRange(plus.Position.Z, 101, 110);
        // The command leaves a named UCS in the wall plane.
        Assert.NotNull(HostRun.Record<UcsTableRecord>(HostRun.Db.UcsTableId, "ФАССТЕНА"));
    }

    [Fact]
    public void FactDimensionsFromAxisNeedTheGeoStyle()
    {
        const string scene = "LAYER\nОси\nLINE\n0,0\n20,0\n\nLAYER\nПроект\nLINE\n0,5\n20,5\n\n" +
            "LAYER\nСъемка\nPOINT\n3,5.012,10\nPOINT\n8,4.993,10\n";
        var output = HostRun.Run(scene + "DEVDIM\nОсь\n");
        // Without the "GEO 0.000" dimension style the command stops before asking for any
        // geometry.
        Assert.Contains("В чертеже нет размерного стиля \"GEO 0.000\"", output);

        HostRun.Run("ZENROZO\n" + scene + "DEVDIM\nОсь\n10,0\n10,5\nALL\n\n");
        var dims = HostRun.Entities().OfType<AlignedDimension>().OrderBy(d => d.XLine1Point.X).ToList();
        Assert.Equal(2, dims.Count);
        // In the override text, \X puts the design 5.000 above the dimension line and <> shows the
        // measured value below it: 5.012 and 4.993.
        Assert.Equal(new[] { "5.000\\X<>", "5.000\\X<>" }, dims.Select(d => d.DimensionText));
        Assert.Equal(5.012, dims[0].Measurement, 9);
        Assert.Equal("GEO 0.000", dims[0].DimensionStyleName);
    }

    /// <summary>
    /// Coded points form groups of three around each design pile: SV1 around (10,10) with its
    /// fitted centre at (10.012, 10), and SW2 around (20,10). SV3 has only one point.
    /// </summary>
    private const string PileScene =
        "LAYER\nСваи_проект\nБЛОККРУГ\nСВАЯ\n10,10\n0.2\nБЛОККРУГ\nСВАЯ\n20,10\n0.2\nLAYER\n42_СВАИ\n" +
        "ТОЧКАКОД\n10.212,10,100.012\n1\nSV1\nТОЧКАКОД\n10.012,10.2,100.008\n2\nSV1\nТОЧКАКОД\n9.812,10,100.010\n3\nSV1\n" +
        "ТОЧКАКОД\n20.2,10.005,100.3\n4\nSW2\nТОЧКАКОД\n20,10.205,100.3\n5\nSW2\nТОЧКАКОД\n19.8,10.005,100.3\n6\nSW2\n" +
        "ТОЧКАКОД\n30,30,100\n7\nSV3\n";

    [Fact]
    public void PiledevFitsEachPileAndSkipsProcessedPoints()
    {
        var output = HostRun.Run(PileScene + "PILEDEV\n10,10\n10.212,10\n");
        Assert.Contains("SV1: точек 3, R=0.200 м, проект «СВАЯ» (окружность блока), X=12 мм, Y=0 мм", output);
        Assert.Contains("в журнале кодов не задана проектная отметка SV1, ΔH не рассчитано", output);
        Assert.Contains("SV3: найдено точек 1, нужны 3 или 4 - расчёт пропущен.", output);
        Assert.Contains("Построено отклонений: 2; групп пропущено: 1.", output);
        var fitted = HostRun.Entities().OfType<Circle>().Where(c => c.Layer == "Откл_окружности").ToList();
        Assert.Equal(2, fitted.Count);
        Assert.Contains(fitted, c => c.Center.DistanceTo(new Point3d(10.012, 10, 0)) < 1e-9);
        Assert.Equal("н.с.", HostRun.Entities().OfType<DBText>().Single(t => t.Layer == "Откл_высот").TextString);
        Assert.Equal(2, Marks("PILEDEV_").Count);

        // The second run finds all six points of SV1 and SW2 already processed; SV3 is still
        // skipped for having too few points.
        output = HostRun.Run("PILEDEV\n10,10\n10.212,10\n", keep: true);
        Assert.Contains("Построено отклонений: 0; групп пропущено: 1.", output);
        Assert.Contains("уже рассчитанных пропущено 6", output);
    }

    [Fact]
    public void AsBuiltImportsTheSurveyFileOnCodeLayers()
    {
        var file = Path.Combine(Path.GetTempPath(), "zenrozo_asbuilt_" + Guid.NewGuid().ToString("N") + ".txt");
        // Fields may be split by spaces or semicolons. A line with fewer than 4 values is skipped,
        // and a point with no code goes to the БЕЗКОД layers.
        File.WriteAllText(file, "1 100.000 200.000 10.500 COL\n2;100.010;205.000;10.512;COL\nплохая строка\n3 101 206 9.9\n");
        try
        {
            var type = typeof(DevptsCommands).Assembly.GetType("zenroZo.AsBuiltCommands");
            var runAuto = type.GetMethod("RunAuto", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            HostRun.Run("");
            var sw = new StringWriter();
            // Host.Out is redirected to a StringWriter so the method's messages can be checked.
            Autodesk.AutoCAD.Hosting.Host.Out = sw;
            runAuto.Invoke(null, new object[] { Autodesk.AutoCAD.Hosting.Host.Doc, file, true, 500, true });
            var output = sw.ToString();
            Assert.Contains("Пропущена строка (меньше 4 значений): плохая строка", output);
            Assert.Contains("[ИМПОРТСХЕМА] Импортировано точек: 3 из", output);
            // Rules live in the registry, which answers nothing here: no code is checked.
            Assert.Contains("Ни один код не назначен на проверку. Точек без проверки: 3.", output);
            // The sheet: the smallest format the scheme fits at 1:500, then the GOST check.
            Assert.Contains("[ИМПОРТСХЕМА] Оформление: лист «Схема», А4 книжный, масштаб 1:500", output);
            Assert.Contains("[ИМПОРТСХЕМА] Проверка ГОСТ: ошибок 0", output);
            var pts = HostRun.Entities().OfType<DBPoint>().ToList();
            Assert.Equal(new[] { "COL_ТЧК", "COL_ТЧК", "БЕЗКОД_ТЧК" }, pts.Select(p => p.Layer));
            // The first column after the number becomes Y and the second X: "100.000 200.000" puts
            // the point at (200, 100).
            Assert.Equal(new Point3d(200, 100, 10.5), pts[0].Position);
            var texts = HostRun.Entities().OfType<DBText>().Select(t => (t.Layer, t.TextString)).ToList();
            // The height, number and code labels each go on their own layer named from the code,
            // with the spacing shown.
            Assert.Contains(("COL_ВЫС", " 10.512"), texts);
            Assert.Contains(("COL_НОМ", "2 "), texts);
            Assert.Contains(("COL_КОД", " COL"), texts);
        }
        finally { File.Delete(file); }
    }
}
