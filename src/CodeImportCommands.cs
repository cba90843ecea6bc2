using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Codes;
using zenroZo.Ui;

namespace zenroZo;

/// <summary>
/// Импорт по кодам: файл съёмки (SDR33 или TXT/CSV) разбирается по реестру кодов v2 и журналу
/// чертежа, строятся точки с подписями, линии, дуги и окружности по слоям, выводится отчёт.
/// Здесь же команды окон настройки кодов: автоматизация, пульт, библиотека.
/// </summary>
public class CodeImportCommands
{
    public const string HelpDescription = "Импорт по кодам: файл съёмки (SDR33 или TXT/CSV) - объекты строятся по кодам реестра v2 (ЭЛЕМЕНТ + НОМЕР + .АСПЕКТ + РЕЖИМ)";
    public const string HelpCommands = "ИМПОРТПОКОДАМ, БИБЛИОТЕКАКОДОВ, СЛОВАРЬКОДОВ, ПРОГРАММАТОРКОДОВ, АВТОМАТИЗАЦИЯКОДОВ, ПУЛЬТКОДОВ (лат.: IMPCODES, CODELIB, GDCODES, CODEPROGRAM, CODEAUTOMATION, CODEPANEL)";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Высота подписей точек.
    private const double TxtHt = 0.25;

    public static void PrintLoadMessage(Editor ed)
    {
        // A null editor prints nothing.
        ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
    }

    /// <summary>Пользовательская библиотека кодов (CSV): «AppData/zenroZo/Коды/Библиотека_кодов.csv».</summary>
    public static string LibraryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zenroZo", "Коды", "Библиотека_кодов.csv");

    [CommandMethod("MELRADEX_CODES")]
    [CommandMethod("GEODESAI_CODES")]
    [CommandMethod("ИМПОРТПОКОДАМ")]
    [CommandMethod("IMPCODES")]
    public void CodesCommand()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        string file = GeoLastFolder.OpenFile("Импорт по кодам - файл съёмки",
            "Съёмка (*.sdr;*.txt;*.csv)|*.sdr;*.txt;*.csv|Все файлы (*.*)|*.*");
        if (string.IsNullOrEmpty(file)) return;
        List<FieldPoint> pts = ReadPoints(ed, file);
        if (pts == null) return;
        // null - окно закрыто без выбора.
        string heightNote = CodeDesign.AskHeightSystem(db, pts);
        if (heightNote == null) return;

        PromptKeywordOptions ko = new PromptKeywordOptions("\nРежим [Проверить/Построить] <Построить>: ", "Проверить Построить") { AllowNone = true };
        PromptResult kr = ed.GetKeywords(ko);
        if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) return;
        bool build = kr.Status == PromptStatus.None || kr.StringResult == "Построить";

        var (result, lib) = Process(db, pts, file);
        if (!CodeDesign.AskDesign(db, result)) return;
        Finish(doc, result, lib, heightNote, build);
    }

    [CommandMethod("АВТОМАТИЗАЦИЯКОДОВ")]
    [CommandMethod("CODEAUTOMATION")]
    public void AutomationCommand()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc != null) CodeAutomation.ShowEditor(doc.Database);
    }

    [CommandMethod("ПУЛЬТКОДОВ")]
    [CommandMethod("CODEPANEL")]
    [CommandMethod("GDCODEPANEL")]
    public void PanelCommand() =>
        CodeControlPanel.Show(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);

    /// <summary>
    /// Файл реестра кодов v2 пользователя (CodeRegistry.UserPath): если его нет, записывается копия
    /// встроенного; путь выводится, папка открывается в проводнике.
    /// </summary>
    [CommandMethod("БИБЛИОТЕКАКОДОВ")]
    [CommandMethod("CODELIB")]
    public void LibraryCommand()
    {
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        string path = CodeRegistry.UserPath;
        if (!File.Exists(path) && !CodeRegistry.SaveEmbeddedCopy(path)) { ed?.WriteMessage("\nВстроенный реестр кодов не найден."); return; }
        ed?.WriteMessage("\nРеестр кодов v2: " + path);
        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\""); } catch { }
    }

    /// <summary>Точки файла съёмки; null - файл не прочитан (сообщение выведено).</summary>
    internal static List<FieldPoint> ReadPoints(Editor ed, string file)
    {
        var bad = new List<string>();
        List<FieldPoint> pts;
        try { pts = SurveyFileReader.Read(file, bad); }
        catch (System.Exception ex) { ed.WriteMessage("\nНе удалось прочитать файл: " + ex.Message); return null; }
        foreach (string b in bad.Take(5)) ed.WriteMessage("\n  ! " + b);
        if (pts == null || pts.Count == 0) { ed.WriteMessage("\nВ файле нет точек."); return null; }
        return pts;
    }

    /// <summary>
    /// Разбор по кодам: библиотека из реестра с журналом чертежа поверх, правила суффиксов
    /// чертежа, точки чертежа для пар по близости, пары по аспектам.
    /// </summary>
    internal static (CodeImportResult Result, CodeLibrary Library) Process(Database db, List<FieldPoint> pts, string file)
    {
        CodeRegistry reg = CodeRegistry.LoadCached();
        CodeLibrary lib = CodeImportV2.BuildLibrary(reg);
        CodeDict.Overlay(lib, db);
        CodeImportResult r = CodeProcessor.Process(pts, lib, ExistingPoints(db), CodeRules.Read(db), reg);
        r.File = file ?? "";
        CodeImportV2.AddAspectPairs(r);
        return (r, lib);
    }

    /// <summary>Сравнение с проектом, отчёт и, в режиме построения, объекты в чертеже.</summary>
    internal static void Finish(Document doc, CodeImportResult r, CodeLibrary lib, string heightNote, bool build)
    {
        Database db = doc.Database;
        Editor ed = doc.Editor;
        CodeDesign.Compute(r, heightNote, CodeRules.Read(db));
        foreach (string line in CodeProcessor.ReportCsv(r, lib).Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
            ed.WriteMessage("\n" + line);
        if (!build) { ed.WriteMessage("\nПроверка: чертёж не изменён."); return; }
        var (points, lines) = Draw(db, r, CodeAutomation.Read(db));
        // The codes applied in the drawing go to the project card, where the code programmer
        // compares them with the saved survey program.
        ProjectCard card = ProjectCardStore.Read(db);
        card.CodesUsed = string.Join(",", card.CodesUsed.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Concat(r.Points.Where(p => p.Obj != null && p.Fc != null && !p.Pt.Synthetic).Select(p => p.Fc.Obj))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        ProjectCardStore.Write(db, card);
        ed.WriteMessage(string.Format(Inv, "\nПостроено: точек {0}, линий {1}.", points, lines));
    }

    /// <summary>Точки съёмки, уже стоящие в чертеже (с XData номера и кода).</summary>
    private static List<FieldPoint> ExistingPoints(Database db)
    {
        var list = new List<FieldPoint>();
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is DBPoint p)) continue;
                using (ResultBuffer rb = p.GetXDataForApplication(CardStore.PointXdataApp))
                {
                    if (rb == null) continue;
                    TypedValue[] v = rb.AsArray();
                    list.Add(new FieldPoint
                    {
                        Num = v.Length > 1 ? Convert.ToString(v[1].Value, Inv) : "",
                        Code = v.Length > 2 ? Convert.ToString(v[2].Value, Inv) : "",
                        East = p.Position.X, North = p.Position.Y, Z = p.Position.Z,
                        ZStr = p.Position.Z.ToString("0.000", Inv)
                    });
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Точки с подписями (номер, отметка, код, отклонение) и линии по слоям объектов.
    /// Что создавать и какие слои гасить - по правилам автоматизации кодов.
    /// </summary>
    private static (int Points, int Lines) Draw(Database db, CodeImportResult r, CodeAutomationSet automation)
    {
        int nPts = 0, nLines = 0;
        var hide = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var reg = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!reg.Has(CardStore.PointXdataApp))
            {
                reg.UpgradeOpen();
                var app = new RegAppTableRecord { Name = CardStore.PointXdataApp };
                reg.Add(app);
                tr.AddNewlyCreatedDBObject(app, true);
            }
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            ObjectId style = db.Textstyle;

            foreach (CodePointItem pi in r.Points)
            {
                FieldPoint p = pi.Pt;
                // Unrecognised points keep every label, so the report rows can be found on the drawing.
                CodeAutomationRule rule = pi.Obj != null ? automation.For(pi.Obj.Code) : new CodeAutomationRule();
                CodeLabelFormat fmt = pi.Obj != null ? CodeAutomation.FormatFor(pi.Obj.Code) : CodeLabelFormat.Default;
                string layer = pi.Layer;
                short color = pi.Obj?.Color ?? 7;
                var pos = new Point3d(p.East, p.North, p.Z);
                if (rule.LayerState != "DEFAULT") states[layer] = rule.LayerState;
                if (CodeAutomation.ShouldCreate(rule.Point, true))
                {
                    var dot = new DBPoint(pos) { LayerId = Layer(tr, db, layer, color, rule.Point, hide) };
                    dot.XData = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, CardStore.PointXdataApp),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, p.Num ?? ""),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, p.Code ?? ""));
                    space.AppendEntity(dot);
                    tr.AddNewlyCreatedDBObject(dot, true);
                    nPts++;
                }
                // Number ends at the point, elevation starts after it, the code sits below it.
                if (p.Num != "" && CodeAutomation.ShouldCreate(rule.Number, true))
                    Text(tr, space, p.Num + " ", pos, Layer(tr, db, layer + "_НОМ", color, rule.Number, hide), style, TextHorizontalMode.TextRight, TextVerticalMode.TextBottom, 0);
                if (CodeAutomation.ShouldCreate(rule.Elevation, true))
                {
                    string z = fmt.ZDecimals.HasValue ? p.Z.ToString("0." + new string('0', Math.Max(1, fmt.ZDecimals.Value)), Inv) : p.ZStr;
                    ObjectId zLayer = Layer(tr, db, layer + "_ВЫС", color, rule.Elevation, hide);
                    Text(tr, space, " " + z, pos, zLayer, style, TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom, 0);
                    // The deviation from design goes under the elevation, red when out of tolerance.
                    if (pi.DzMm.HasValue)
                        Text(tr, space, " Δ" + CodeDesign.DzText(pi.DzMm.Value, fmt), pos, zLayer, style, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop, pi.DzOk ? (short)0 : (short)1);
                }
                if (p.Code != "" && CodeAutomation.ShouldCreate(rule.CodeLabel, true))
                    Text(tr, space, p.Code + " ", pos, Layer(tr, db, layer + "_КОД", color, rule.CodeLabel, hide), style, TextHorizontalMode.TextRight, TextVerticalMode.TextTop, 0);
            }

            foreach (CodeLineItem ln in r.Lines)
            {
                CodeAutomationRule rule = automation.For(ln.Obj.Code);
                if (!CodeAutomation.ShouldCreate(rule.Line, true)) continue;
                ObjectId layer = Layer(tr, db, ln.Obj.Layer, ln.Obj.Color, rule.Line, hide);
                if (rule.LayerState != "DEFAULT") states[ln.Obj.Layer] = rule.LayerState;
                foreach (Entity e in LineEntities(ln))
                {
                    e.LayerId = layer;
                    space.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                nLines++;
            }

            // HIDE creates the objects on a layer that is then switched off; OFF/FREEZE apply to
            // the code's layer after the import.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (string name in hide.Concat(states.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!lt.Has(name)) continue;
                var rec = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                if (hide.Contains(name)) rec.IsOff = true;
                if (states.TryGetValue(name, out string st)) { if (st == "OFF") rec.IsOff = true; else if (st == "FREEZE") rec.IsFrozen = true; }
            }
            tr.Commit();
        }
        return (nPts, nLines);
    }

    /// <summary>
    /// Линия по геометрии объекта: окружность, 2D-полилиния с дугами (LINE_2D, RECT_2D),
    /// 3D-полилиния с точками дуг (остальные), обе для LINE_3D2D.
    /// </summary>
    private static List<Entity> LineEntities(CodeLineItem ln)
    {
        var list = new List<Entity>();
        List<FieldPoint> v = ln.Vertices;
        if (ln.IsCircle)
        {
            list.Add(new Circle(new Point3d(ln.Cx, ln.Cy, v.Average(p => p.Z)), Vector3d.ZAxis, ln.Cr));
            return list;
        }
        string geom = ln.Obj.Geom ?? "";
        bool two = geom == "LINE_2D" || geom == "RECT_2D" || geom == "LINE_3D2D";
        bool three = !(geom == "LINE_2D" || geom == "RECT_2D");
        // An arc vertex is the middle of the arc from the vertex before it to the one after it;
        // an arc vertex first or last stays a plain vertex (the processor reports it).
        bool ArcAt(int i) => i > 0 && i < v.Count - 1 && i < ln.Arc.Count && ln.Arc[i];
        if (two)
        {
            var pl = new Polyline { Closed = ln.Closed };
            int k = 0;
            for (int i = 0; i < v.Count; i++)
            {
                if (ArcAt(i)) continue;
                double bulge = ArcAt(i + 1)
                    ? CodeProcessor.Bulge(v[i].East, v[i].North, v[i + 1].East, v[i + 1].North, v[i + 2].East, v[i + 2].North)
                    : 0;
                pl.AddVertexAt(k++, new Point2d(v[i].East, v[i].North), bulge, 0, 0);
            }
            list.Add(pl);
        }
        if (three)
        {
            var pts = new Point3dCollection();
            for (int i = 0; i < v.Count; i++)
            {
                if (ArcAt(i))
                {
                    foreach (double[] a in CodeProcessor.ArcPoints(v[i - 1], v[i], v[i + 1])) pts.Add(new Point3d(a[0], a[1], a[2]));
                    continue;
                }
                pts.Add(new Point3d(v[i].East, v[i].North, v[i].Z));
            }
            list.Add(new Polyline3d(Poly3dType.SimplePoly, pts, ln.Closed));
        }
        return list;
    }

    private static ObjectId Layer(Transaction tr, Database db, string name, short color, string action, HashSet<string> hide)
    {
        if (action == "HIDE") hide.Add(name);
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return lt[name];
        lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color < 1 || color > 255 ? (short)7 : color) };
        ObjectId id = lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    private static void Text(Transaction tr, BlockTableRecord space, string s, Point3d pt, ObjectId layer, ObjectId style,
        TextHorizontalMode h, TextVerticalMode v, short color)
    {
        var t = new DBText
        {
            TextString = s, Height = TxtHt, TextStyleId = style, LayerId = layer,
            Position = pt, HorizontalMode = h, VerticalMode = v, AlignmentPoint = pt
        };
        if (color > 0) t.ColorIndex = color;
        space.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        t.AdjustAlignment(space.Database);
    }
}
