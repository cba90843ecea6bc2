/*
 * Draws a sheet frame and a title block filled from the project card, together with notes and
 * legend or tolerance tables above it. Run first looks for an existing plugin title block in the
 * current space and, unless the user asks for a new one, only refreshes its attributes through
 * Update. Otherwise it shows StampForm, stores the choices in StampMemory, asks for the lower-left
 * corner and calls Place in one transaction. Place draws both frames and inserts the form block,
 * which EnsureFormBlock builds once per drawing. It passes the extra column to StampAdditional and
 * stacks notes and tables upward. InsertInLayout reuses the same helpers to build a new layout
 * with a locked viewport. All sizes are sheet millimetres times k: 1 on a layout, PaperScale in
 * model space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo;

/// <summary>
/// ШТАМП: рамка листа (А4–А0) и основная надпись по форме 3 ГОСТ Р 21.101 (СПДС) или форме 1
/// ГОСТ 2.104 (ЕСКД), заполненная из карточки проекта; дополнительная графа и наименование схемы
/// (StampAdditional), примечания и ведомости условных обозначений и допусков. На лист - 1:1 в мм,
/// в модель - в масштабе.
/// </summary>
public static class StampCommands
{
    /// <summary>
    /// Command name used in the CommandMethod attribute of Run and in the help text.
    /// </summary>
    public const string CmdStamp = "MELRADEXSTAMP";
    public const string HelpDescription = "Штамп ГОСТ: рамка листа А4–А0 и основная надпись по форме 3 ГОСТ Р 21.101 (СПДС) с заполнением из карточки проекта, вставка на лист или в модель в масштабе";
    public const string HelpCommands = "ШТАМП / TITLEBLOCK (" + CmdStamp + ")";

    public static void PrintLoadMessage(Editor ed)
    {
        // The null-conditional call makes a missing editor a no-op.
        ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
    }

    /// <summary>Слой рамки и основной надписи.</summary>
    internal const string LayerName = "Штамп";
    /// <summary>Основная надпись: СПДС - форма 3, ЕСКД - форма 1.</summary>
    internal const string FormSpds = "GEODESAI_ФОРМА3";
    /// <summary>
    /// Both names share the prefix GEODESAI_ФОРМА, which FindForm uses to recognise either form.
    /// </summary>
    internal const string FormEskd = "GEODESAI_ФОРМА1_ЕСКД";
    /// <summary>Размер основной надписи, мм.</summary>
    private const double StampW = 185, StampH = 55;
    /// <summary>Поля внутренней рамки, мм: слева 20 (подшивка), остальные 5.</summary>
    private const double MarginLeft = 20, Margin = 5;

    /// <summary>Форматы листа, мм (ширина, высота) по ГОСТ 2.301.</summary>
    public static readonly Dictionary<string, (double w, double h)> Formats = new()
    {
        ["А4 книжный"] = (210, 297),
        ["А4 альбомный"] = (297, 210),
        ["А3 альбомный"] = (420, 297),
        ["А3 книжный"] = (297, 420),
        ["А2 альбомный"] = (594, 420),
        ["А2 книжный"] = (420, 594),
        ["А1 альбомный"] = (841, 594),
        ["А1 книжный"] = (594, 841),
        ["А0 альбомный"] = (1189, 841),
        ["А0 книжный"] = (841, 1189),
    };

    /// <summary>Роли подписей по умолчанию (строки 1–5 основной надписи), если в карточке их нет.</summary>
    internal static readonly string[] DefaultRoles = { "Разраб.", "Пров.", "", "Н.контр.", "ГИП" };

    /// <summary>Слой «Штамп» (создаётся при необходимости).</summary>
    public static ObjectId EnsureLayer(Transaction tr, Database db)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned as it is; only a new one gets colour index 7.
        if (lt.Has(LayerName)) return lt[LayerName];
        lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = LayerName, Color = Color.FromColorIndex(ColorMethod.ByAci, 7) };
        var id = lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    /// <summary>Текстовый стиль надписей: «ГОСТ» (создаётся, если ZENROZO ещё не настраивал чертёж).</summary>
    public static ObjectId TextStyleId(Transaction tr, Database db)
    {
        var ts = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // The style is looked up by zenroZoStyles.TextStyleName and created through zenroZoStyles
        // only when it is missing.
        return ts.Has(zenroZoStyles.TextStyleName) ? ts[zenroZoStyles.TextStyleName]
            : zenroZoStyles.EnsureTextStyle(tr, db, zenroZoStyles.TextStyleName);
    }

    // ===================== команда ===================== //

    [CommandMethod(CmdStamp)]
    [CommandMethod("ШТАМП")]
    [CommandMethod("TITLEBLOCK")]
    public static void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        // Надпись уже стоит в этом пространстве: её можно обновить из карточки, не ставя новую.
        ObjectId existing = FindForm(db);
        if (!existing.IsNull)
        {
            var ko = new PromptKeywordOptions("\nОсновная надпись уже есть на чертеже [Обновить/Новая] <Обновить>: ")
            { AllowNone = true, AppendKeywordsToMessage = false };
            ko.Keywords.Add("Обновить"); ko.Keywords.Add("Новая");
            ko.Keywords.Default = "Обновить";
            var kr = ed.GetKeywords(ko);
            if (kr.Status == PromptStatus.Cancel) return;
            // Any answer other than the explicit "Новая" keyword, including Enter, updates the
            // existing block instead of placing a new one.
            if (kr.Status != PromptStatus.OK || kr.StringResult != "Новая")
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int n = Update(tr, db, existing);
                    tr.Commit();
                    ed.WriteMessage($"\nОсновная надпись обновлена из карточки проекта: граф {n}.");
                }
                return;
            }
        }

        // Choices are saved right after the dialog, so they are kept even if the corner prompt is
        // cancelled later.
        var mem = StampMemory.Load();
        StampSpec spec = AskSpec(db, mem);
        if (spec == null) { ed.WriteMessage("\nОтменено."); return; }
        Remember(mem, spec);
        mem.Save();

        // TileMode true means the Model tab is active; placing on a sheet needs a layout to be
        // current.
        if (!spec.InModel && db.TileMode)
        {
            ed.WriteMessage("\nТекущее пространство - модель: перейдите на лист или выберите вставку в модель в масштабе.");
            return;
        }
        // Левый нижний угол формата: указанная точка, по умолчанию начало координат.
        Point3d corner = Point3d.Origin;
        // Pressing Enter keeps the origin as the corner.
        var pr = ed.GetPoint(new PromptPointOptions("\nЛевый нижний угол рамки <0,0>: ") { AllowNone = true });
        if (pr.Status == PromptStatus.Cancel) return;
        if (pr.Status == PromptStatus.OK) corner = pr.Value;

        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // В модель - всегда в пространство модели, на лист - в текущий лист.
            ObjectId spaceId = spec.InModel ? ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace] : db.CurrentSpaceId;
            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
            string res = Place(tr, db, space, corner, spec);
            tr.Commit();
            ed.WriteMessage("\nШтамп: " + res + ".");
        }
    }

    /// <summary>Первая основная надпись плагина в текущем пространстве (или Null).</summary>
    private static ObjectId FindForm(Database db)
    {
        // Returns the first block reference whose definition name has the plugin form prefix;
        // anything else in the space is ignored.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
            if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br
                && ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name.StartsWith("GEODESAI_ФОРМА", StringComparison.Ordinal))
                return id;
        return ObjectId.Null;
    }

    /// <summary>
    /// Графы стоящей надписи - заново из карточки (лист, листов и масштаб остаются, наименование -
    /// из карточки, если оно там есть); дополнительная графа и наименование схемы - через
    /// StampAdditional.EnsureForMain. Возвращает число обновлённых граф.
    /// </summary>
    internal static int Update(Transaction tr, Database db, ObjectId formId)
    {
        var br = (BlockReference)tr.GetObject(formId, OpenMode.ForWrite);
        // Card values come from CardStore.Read, then CardStore.ReadOrLast, else an empty list.
        // Card returns the last value for a repeated key and "" for a missing one.
        var card = CardStore.Read(db) ?? CardStore.ReadOrLast(db) ?? new List<KeyValuePair<string, string>>();
        string Card(string key) => card.LastOrDefault(kv => kv.Key == key).Value ?? "";
        string title = "";
        int n = 0;
        foreach (ObjectId id in br.AttributeCollection)
        {
            if (tr.GetObject(id, OpenMode.ForWrite) is not AttributeReference att) continue;
            // Sheet number, sheet count and scale are set when the block is placed and are not
            // taken from the card.
            if (att.Tag is "SHEET" or "SHEETS" or "SCALE") continue;
            string v = Card(att.Tag);
            // An empty card TITLE keeps the title already in the block.
            if (att.Tag == "TITLE" && v == "") v = att.TextString;
            // The number is cut from between "R" and "_ROLE": "R4_ROLE" gives "4" and so
            // "Н.контр."; numbers outside 1..5 get no default.
            if (v == "" && att.Tag.StartsWith("R") && att.Tag.EndsWith("_ROLE")
                && int.TryParse(att.Tag.Substring(1, att.Tag.Length - 6), out int r) && r >= 1 && r <= DefaultRoles.Length)
                v = DefaultRoles[r - 1];
            if (att.Tag == "TITLE") title = v;
            // Only changed attributes are written and counted; AdjustAlignment re-applies the
            // centred alignment after the text changes.
            if (att.TextString != v) { att.TextString = v; att.AdjustAlignment(db); n++; }
        }
        // The final title, including a kept one, is passed on so the drawing name drawn by
        // StampAdditional matches the block.
        StampAdditional.EnsureForMain(tr, db, br, title);
        return n;
    }

    /// <summary>Окно параметров штампа (WPF); null - отмена.</summary>
    private static StampSpec AskSpec(Database db, StampMemory mem)
    {
        var form = new StampForm(db, mem);
        // Spec is filled by StampForm.Collect; a dialog that is not confirmed returns null.
        return form.ShowModal() ? form.Spec : null;
    }

    /// <summary>Запоминает выбор окна до следующего запуска.</summary>
    internal static void Remember(StampMemory mem, StampSpec s)
    {
        // Keys must match the ones the StampForm constructor reads back.
        mem.Set("Format", s.FormatName ?? "");
        mem.Set("Eskd", s.Eskd);
        mem.Set("InModel", s.InModel);
        mem.Set("Scale", s.ScaleText ?? "");
        mem.Set("Sheet", s.Sheet);
        mem.Set("Sheets", s.Sheets);
        mem.Set("NotesOn", s.NotesOn);
        mem.Set("NotesFromCard", s.NotesFromCard);
        mem.SetLines("Notes", s.Notes);
        mem.Set("LegendOn", s.LegendOn);
        mem.SetLines("Legend", StampMemory.FormatRows(s.LegendRows));
        mem.Set("TolOn", s.TolOn);
        mem.SetLines("Tol", StampMemory.FormatRows(s.TolRows));
    }

    /// <summary>
    /// Ставит рамку, основную надпись, дополнительную графу, наименование, примечания и ведомости
    /// в пространство space от левого нижнего угла формата corner. Масштаб: на листе 1 (мм), в
    /// модели spec.PaperScale единиц чертежа на мм листа.
    /// </summary>
    internal static string Place(Transaction tr, Database db, BlockTableRecord space, Point3d corner, StampSpec spec)
    {
        // An unknown format name throws before anything is drawn.
        if (spec.FormatName == null || !Formats.TryGetValue(spec.FormatName, out var f))
            throw new ArgumentException("Неизвестный формат листа: " + spec.FormatName);
        // In model space k is the number of drawing units per sheet millimetre, from
        // StampForm.Collect; on a sheet everything is drawn 1:1.
        double k = spec.InModel ? spec.PaperScale : 1.0;
        if (k <= 0) throw new ArgumentException("Масштаб должен быть положительным.");
        var layerId = EnsureLayer(tr, db);
        var styleId = TextStyleId(tr, db);

        DrawFrame(tr, space, corner, f.w, f.h, k, layerId);
        // The form block's base point is its lower-right corner, so it is inserted at the inner
        // frame's lower-right corner; A3 landscape at the origin with k=1 gives (415, 5).
        var main = InsertForm(tr, db, space, new Point3d(corner.X + (f.w - Margin) * k, corner.Y + Margin * k, corner.Z),
            k, spec.Eskd, layerId, styleId, spec.SheetTitle, spec.Sheet, spec.Sheets, spec.ScaleText);
        StampAdditional.DrawNew(tr, db, space, corner, k, spec);

        // Над основной надписью, снизу вверх: примечания, допуски, условные обозначения.
        double x = corner.X + (f.w - Margin - StampW) * k;
        double y = corner.Y + (Margin + StampH + 5) * k;
        var notes = new List<string>();
        // Blank notes are dropped and the rest are trimmed; card notes are appended after the
        // typed ones.
        if (spec.NotesOn) notes.AddRange(spec.Notes.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()));
        if (spec.NotesFromCard) notes.AddRange(CardNotes(db));
        int parts = 0;
        // Each drawing step returns the y value where the next block starts, so the blocks stack
        // without overlapping.
        if (notes.Count > 0) { y = DrawNotes(tr, space, x, y, k, notes, layerId, styleId); parts++; }
        if (spec.TolOn && spec.TolRows.Any(r => r.Use))
        {
            var rows = spec.TolRows.Where(r => r.Use).Select(r => new[] { r.Text, r.Tol, r.Doc }).ToList();
            y = DrawTable(tr, space, x, y, k, "Допускаемые отклонения",
                new[] { "Наименование параметра", "Допуск", "Нормативный документ" }, new double[] { 95, 40, 50 }, rows, layerId, styleId);
            parts++;
        }
        if (spec.LegendOn && spec.LegendRows.Any(r => r.Use))
        {
            var rows = spec.LegendRows.Where(r => r.Use).Select(r => new[] { r.Text, r.Unit }).ToList();
            y = DrawTable(tr, space, x, y, k, "Условные обозначения",
                new[] { "Обозначение - пояснение", "Ед. изм." }, new double[] { 150, 35 }, rows, layerId, styleId);
            parts++;
        }
        string scale = spec.InModel ? $", в модели {k.ToString("0.####", CultureInfo.InvariantCulture)} ед./мм" : "";
        return $"{spec.FormatName}{scale}, {main}" + (parts > 0 ? $", блоков текста над надписью: {parts}" : "");
    }

    /// <summary>
    /// Лист для исполнительной схемы: новый лист с форматом, рамкой и основной надписью, видовой
    /// экран на схему (центр center в модели, масштаб 1:scaleDen при чертеже в метрах). Возвращает
    /// описание листа.
    /// </summary>
    public static string InsertInLayout(Database db, string format, Point2d center, double scaleDen,
        string title, string sheet, string sheets, string kind, Editor ed)
    {
        if (!Formats.TryGetValue(format ?? "", out var f)) throw new ArgumentException("Неизвестный формат листа: " + format);
        if (scaleDen <= 0) throw new ArgumentException("Масштаб должен быть положительным.");
        var lm = LayoutManager.Current;
        // Имя листа - вид схемы и номер листа; занятое имя не трогаем, берём следующее свободное.
        string baseName = string.IsNullOrWhiteSpace(kind) ? "Лист" : kind.Trim();
        // The sheet number is added to the layout name only when the set has more than one sheet.
        if (sheets != "1" && !string.IsNullOrWhiteSpace(sheet)) baseName += " " + sheet.Trim();
        string name = baseName;
        // A taken name gets " (2)", " (3)" and so on until a free one is found.
        for (int i = 2; lm.LayoutExists(name); i++) name = baseName + " (" + i + ")";
        ObjectId layId = lm.CreateLayout(name);
        // Making the new layout current lets the user see it right away.
        lm.CurrentLayout = name;

        string main;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var lay = (Layout)tr.GetObject(layId, OpenMode.ForWrite);
            // The paper size is set to the format's dimensions in millimetres.
            lay.PlotPaperSize = new Point2d(f.w, f.h);
            var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
            var layerId = EnsureLayer(tr, db);
            var styleId = TextStyleId(tr, db);
            // ESKD or SPDS is chosen from the card field STD, with case ignored.
            bool eskd = string.Equals(CardStore.Get(db, "STD"), "ЕСКД", StringComparison.OrdinalIgnoreCase);

            DrawFrame(tr, space, Point3d.Origin, f.w, f.h, 1, layerId);
            string scaleText = "1:" + scaleDen.ToString("0.###", CultureInfo.InvariantCulture);
            main = InsertForm(tr, db, space, new Point3d(f.w - Margin, Margin, 0), 1, eskd, layerId, styleId, title, sheet, sheets, scaleText);

            // Видовой экран - вся ширина внутренней рамки над основной надписью, 15 мм сверху под
            // наименование схемы. Чертёж в метрах: на 1 м модели приходится 1000/scaleDen мм листа.
            double vx0 = MarginLeft, vx1 = f.w - Margin, vy0 = Margin + StampH, vy1 = f.h - 15;
            var vp = new Viewport
            {
                CenterPoint = new Point3d((vx0 + vx1) / 2, (vy0 + vy1) / 2, 0),
                Width = vx1 - vx0,
                Height = vy1 - vy0,
                ViewCenter = center,
                ViewTarget = Point3d.Origin,
                ViewDirection = Vector3d.ZAxis,
                CustomScale = 1000.0 / scaleDen,
                LayerId = layerId,
            };
            space.AppendEntity(vp);
            tr.AddNewlyCreatedDBObject(vp, true);
            // Switched on and locked after being added to the layout, so panning or zooming cannot
            // change the scale.
            vp.On = true;
            vp.Locked = true;

            // A spec built only for StampAdditional, matching what this layout received.
            var spec = new StampSpec { FormatName = format, Eskd = eskd, InModel = false, SheetTitle = title ?? "", Sheet = sheet ?? "1", Sheets = sheets ?? "1", ScaleText = scaleText };
            StampAdditional.DrawNew(tr, db, space, Point3d.Origin, 1, spec);
            tr.Commit();
        }
        return $"лист «{name}», {format}, масштаб 1:{scaleDen.ToString("0.###", CultureInfo.InvariantCulture)}, {main}";
    }

    // ===================== построение ===================== //

    /// <summary>Рамка формата (тонкая) и внутренняя рамка с полями 20/5/5/5 мм (основная линия).</summary>
    private static void DrawFrame(Transaction tr, BlockTableRecord space, Point3d c, double w, double h, double k, ObjectId layerId)
    {
        void Rect(double x0, double y0, double x1, double y1, LineWeight lw)
        {
            // Each rectangle is a closed polyline at the corner's elevation, with every offset
            // multiplied by k.
            var pl = new Polyline { Closed = true, LayerId = layerId, LineWeight = lw, Elevation = c.Z };
            pl.AddVertexAt(0, new Point2d(c.X + x0 * k, c.Y + y0 * k), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(c.X + x1 * k, c.Y + y0 * k), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(c.X + x1 * k, c.Y + y1 * k), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(c.X + x0 * k, c.Y + y1 * k), 0, 0, 0);
            space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }
        // The outer sheet edge is drawn thin (0.18); the inner frame is drawn as a main line
        // (0.5).
        Rect(0, 0, w, h, LineWeight.LineWeight018);
        Rect(MarginLeft, Margin, w - Margin, h - Margin, LineWeight.LineWeight050);
    }

    /// <summary>Основная надпись: вставка блока формы с атрибутами из карточки проекта.</summary>
    private static string InsertForm(Transaction tr, Database db, BlockTableRecord space, Point3d pos, double k, bool eskd,
        ObjectId layerId, ObjectId styleId, string title, string sheet, string sheets, string scaleText)
    {
        var blockId = EnsureFormBlock(tr, db, styleId, eskd);
        // A uniform scale k enlarges the millimetre-sized block for model space.
        var br = new BlockReference(pos, blockId) { ScaleFactors = new Scale3d(k), LayerId = layerId };
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        var card = CardStore.Read(db) ?? CardStore.ReadOrLast(db) ?? new List<KeyValuePair<string, string>>();
        string Card(string key) => card.LastOrDefault(kv => kv.Key == key).Value ?? "";
        int empty = 0;
        // Attribute references are made from the definition's non-constant attribute definitions.
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition def || def.Constant) continue;
            var att = new AttributeReference();
            // SetAttributeFromBlock with the reference's transform puts each attribute at the
            // block's position and scale.
            att.SetAttributeFromBlock(def, br.BlockTransform);
            string v = def.Tag switch
            {
                "TITLE" => string.IsNullOrWhiteSpace(title) ? Card("TITLE") : title,
                "SHEET" => sheet ?? "",
                "SHEETS" => sheets ?? "",
                "SCALE" => scaleText ?? "",
                _ => Card(def.Tag),
            };
            // Роли подписей, не заданные в карточке, - по умолчанию формы.
            if (v == "" && def.Tag.StartsWith("R") && def.Tag.EndsWith("_ROLE")
                && int.TryParse(def.Tag.Substring(1, def.Tag.Length - 6), out int r) && r >= 1 && r <= DefaultRoles.Length)
                v = DefaultRoles[r - 1];
            // Обязательные графы - те, что проверяет ПРОВЕРКАГОСТ.
            if (v == "" && new[] { "SHIFR", "OBJ", "TITLE", "SHEET", "SHEETS", "ORG", "R1_NAME" }.Contains(def.Tag)) empty++;
            att.TextString = v;
            att.AdjustAlignment(db);
            br.AttributeCollection.AppendAttribute(att);
            tr.AddNewlyCreatedDBObject(att, true);
        }
        return (eskd ? "форма 1 ГОСТ 2.104" : "форма 3 ГОСТ Р 21.101")
            + (empty > 0 ? $" (не заполнено обязательных граф: {empty} - заполните карточку проекта, КАРТОЧКАПРОЕКТА)" : "");
    }

    /// <summary>
    /// Определение блока основной надписи 185×55 мм, базовая точка - правый нижний угол. Слева -
    /// графы изменений и подписей (роль, фамилия, подпись, дата), справа - обозначение, объект,
    /// здание, стадия/лист/листов, наименование изображений и организация.
    /// </summary>
    private static ObjectId EnsureFormBlock(Transaction tr, Database db, ObjectId styleId, bool eskd)
    {
        // An existing definition is reused unchanged, so geometry changes below affect only
        // drawings that do not yet contain the block.
        string name = eskd ? FormEskd : FormSpds;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(name)) return bt[name];
        bt.UpgradeOpen();
        var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
        var id = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        // Layer 0 with colour index 0 (ByBlock) lets the lines and texts follow the layer and
        // colour of the reference.
        void L(double x1, double y1, double x2, double y2, bool thick)
        {
            var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0))
            { Layer = "0", ColorIndex = 0, LineWeight = thick ? LineWeight.LineWeight050 : LineWeight.LineWeight018 };
            btr.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }
        void T(string text, double x, double y, double h)
        {
            var t = new DBText { TextString = text, Height = h, TextStyleId = styleId, Layer = "0", ColorIndex = 0,
                HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid };
            // Position and alignment point are set together because centred text is placed by its
            // alignment point.
            t.Position = t.AlignmentPoint = new Point3d(x, y, 0);
            btr.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            t.AdjustAlignment(db);
        }
        void A(string tag, string prompt, double x, double y, double h)
        {
            var a = new AttributeDefinition { Tag = tag, Prompt = prompt, TextString = "", Height = h, TextStyleId = styleId,
                Layer = "0", ColorIndex = 0, HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid };
            a.Position = a.AlignmentPoint = new Point3d(x, y, 0);
            btr.AppendEntity(a);
            tr.AddNewlyCreatedDBObject(a, true);
            a.AdjustAlignment(db);
        }

        // Контур и деление на левую (65 мм) и правую (120 мм) части.
        L(-StampW, 0, 0, 0, true); L(0, 0, 0, StampH, true); L(0, StampH, -StampW, StampH, true); L(-StampW, StampH, -StampW, 0, true);
        L(-120, 0, -120, StampH, true);
        // Левая часть: строки по 5 мм, колонки 10/10/10/10/15/10.
        for (int i = 1; i < 11; i++) L(-StampW, i * 5, -120, i * 5, i == 5 || i == 6);
        foreach (double x in new[] { -175.0, -165, -155, -145, -130 })
            L(x, x == -175 || x == -155 ? 25 : 0, x, StampH, true);
        T("Изм.", -180, 27.5, 2.5); T("Кол.уч", -170, 27.5, 2.5); T("Лист", -160, 27.5, 2.5);
        T("№ док.", -150, 27.5, 2.5); T("Подп.", -137.5, 27.5, 2.5); T("Дата", -125, 27.5, 2.5);
        for (int r = 1; r <= 5; r++)
        {
            // Rows 1 to 5 are centred at 22.5, 17.5, 12.5, 7.5 and 2.5 mm.
            double y = 27.5 - 5 * r;
            A($"R{r}_ROLE", $"Роль {r}", -175, y, 2.5);
            A($"R{r}_NAME", $"Фамилия {r}", -155, y, 2.5);
            A($"R{r}_DATE", $"Дата {r}", -125, y, 2.5);
        }
        // Правая часть.
        L(-120, 40, 0, 40, true); L(-120, 30, 0, 30, true); L(-120, 15, 0, 15, true);
        L(-50, 0, -50, 30, true);
        L(-50, 25, 0, 25, false); L(-35, 15, -35, 30, true); L(-20, 15, -20, 30, true);
        A("SHIFR", "Обозначение (шифр)", -60, 47.5, 5);
        A("OBJ", "Объект", -60, 35, 3.5);
        A("BLD", "Здание (сооружение)", -85, 22.5, 3.5);
        A("TITLE", "Наименование изображений", -85, 7.5, 3.5);
        A("ORG", "Организация", -25, 7.5, 3.5);
        T(eskd ? "Лит." : "Стадия", -42.5, 27.5, 2.5); T("Лист", -27.5, 27.5, 2.5); T("Листов", -10, 27.5, 2.5);
        // The tag, and with it the card key used to fill it, is LIT for ESKD and STAGE for SPDS.
        A(eskd ? "LIT" : "STAGE", eskd ? "Литера" : "Стадия", -42.5, 20, 3.5);
        A("SHEET", "Лист", -27.5, 20, 3.5);
        A("SHEETS", "Листов", -10, 20, 3.5);
        // Only the ESKD form has a SCALE attribute; the SPDS block simply ignores the scale passed
        // in.
        if (eskd) A("SCALE", "Масштаб", -85, 12.5, 2.5);
        return id;
    }

    /// <summary>Примечания из карточки: условный ноль и система высот.</summary>
    internal static List<string> CardNotes(Database db)
    {
        var res = new List<string>();
        // With ZERO set, one note gives the zero level and, if present, BSV in brackets; with only
        // BSV, a height-system note is made; with neither, nothing is added.
        string zero = CardStore.Get(db, "ZERO"), bsv = CardStore.Get(db, "BSV");
        if (zero != "") res.Add("За отметку 0,000 принята абсолютная отметка " + zero + (bsv != "" ? " (" + bsv + ")" : "") + ".");
        else if (bsv != "") res.Add("Система высот: " + bsv + ".");
        return res;
    }

    private static DBText Text(Transaction tr, BlockTableRecord space, string s, Point3d at, double h, ObjectId layerId, ObjectId styleId)
    {
        // Default left alignment at the given point, so no alignment adjustment is needed.
        var t = new DBText { TextString = s, Position = at, Height = h, TextStyleId = styleId, LayerId = layerId };
        space.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        return t;
    }

    /// <summary>Примечания строками 3,5 мм, пронумерованные; возвращает верх блока.</summary>
    private static double DrawNotes(Transaction tr, BlockTableRecord space, double x, double y, double k,
        List<string> notes, ObjectId layerId, ObjectId styleId)
    {
        // Notes are drawn from the last one upward so the numbering reads top to bottom; numbers
        // appear only when there are two or more notes. Two notes from y=65 with k=1 sit at 65 and
        // 71, the heading at 77, and 87 is returned.
        for (int i = notes.Count - 1; i >= 0; i--)
        {
            Text(tr, space, (notes.Count > 1 ? (i + 1) + ". " : "") + notes[i], new Point3d(x, y, 0), 3.5 * k, layerId, styleId);
            y += 6 * k;
        }
        Text(tr, space, "Примечания:", new Point3d(x, y, 0), 3.5 * k, layerId, styleId);
        return y + 10 * k;
    }

    /// <summary>Таблица линиями и текстами: заголовок, шапка, строки по 8 мм; возвращает её верх.</summary>
    private static double DrawTable(Transaction tr, BlockTableRecord space, double x, double y, double k, string title,
        string[] head, double[] widths, List<string[]> rows, ObjectId layerId, ObjectId styleId)
    {
        const double rowH = 8;
        double total = widths.Sum();
        var all = new List<string[]> { head };
        all.AddRange(rows);
        // Top is the base plus one 8 mm row for the header and one for each data row.
        double top = y + all.Count * rowH * k;
        void L(double x1, double y1, double x2, double y2)
        {
            var ln = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)) { LayerId = layerId };
            space.AppendEntity(ln);
            tr.AddNewlyCreatedDBObject(ln, true);
        }
        // There is one more horizontal line than there are rows, and a vertical line at the left
        // edge and after each column.
        for (int r = 0; r <= all.Count; r++) L(x, y + r * rowH * k, x + total * k, y + r * rowH * k);
        double cx = x;
        L(cx, y, cx, top);
        foreach (double w in widths) { cx += w * k; L(cx, y, cx, top); }
        for (int r = 0; r < all.Count; r++)
        {
            // Шапка - верхняя строка, строки идут вниз.
            double rowBase = top - (r + 1) * rowH * k + 2.75 * k;
            cx = x;
            for (int c = 0; c < widths.Length; c++)
            {
                // A row with fewer cells than columns, or a null cell, leaves those cells empty.
                string s = c < all[r].Length ? all[r][c] ?? "" : "";
                if (s != "") Text(tr, space, s, new Point3d(cx + 2 * k, rowBase, 0), (r == 0 ? 3.5 : 2.5) * k, layerId, styleId);
                cx += widths[c] * k;
            }
        }
        Text(tr, space, title, new Point3d(x, top + 3 * k, 0), 5 * k, layerId, styleId);
        // The title goes 3 mm above the table; for a header and two rows from y=65 with k=1, top
        // is 89, the title is at 92, and 102 is returned.
        return top + 13 * k;
    }
}

/// <summary>Окно параметров штампа: формат, стандарт, место, масштаб, наименование, лист, примечания, ведомости.</summary>
internal sealed class StampForm : GeoWindow
{
    private readonly System.Windows.Controls.ComboBox _format;
    private readonly System.Windows.Controls.CheckBox _eskd, _notesOn, _notesCard, _legendOn, _tolOn;
    private readonly System.Windows.Controls.RadioButton _sheet, _model;
    private readonly System.Windows.Controls.TextBox _scale, _title, _no, _count, _notes;
    private readonly SheetRowsPanel _legend, _tol;

    public StampSpec Spec { get; private set; }

    public StampForm(Database db, StampMemory mem) : base("Штамп ГОСТ")
    {
        // Initial values come from StampMemory. Without a stored value, ESKD follows the card's
        // STD and the placement follows the active tab. The drawing name always comes from the
        // card TITLE.
        var f = new GeoForm(200);
        _format = GeoUi.Combo(StampCommands.Formats.Keys, mem.Str("Format", "А3 альбомный"), false, 200);
        f.Add("Формат листа:", _format);
        _eskd = GeoUi.Check("ЕСКД (форма 1 ГОСТ 2.104) вместо СПДС (форма 3 ГОСТ Р 21.101)",
            mem.Bool("Eskd", string.Equals(CardStore.Get(db, "STD"), "ЕСКД", StringComparison.OrdinalIgnoreCase)));
        f.Add("", _eskd);
        bool inModel = mem.Bool("InModel", db.TileMode);
        _sheet = GeoUi.Radio("На лист (1:1, мм)", "place", !inModel);
        _model = GeoUi.Radio("В модель в масштабе 1:", "place", inModel);
        _scale = GeoUi.TextBox(mem.Str("Scale", "500"), 80);
        f.Add("Куда:", GeoUi.Stack(_sheet, GeoUi.Row(_model, _scale)));
        _title = GeoUi.TextBox(CardStore.Get(db, "TITLE"));
        f.Add("Наименование схемы:", _title);
        _no = GeoUi.TextBox(mem.Str("Sheet", "1"), 60);
        _count = GeoUi.TextBox(mem.Str("Sheets", "1"), 60);
        f.Add("Лист / листов:", GeoUi.Row(_no, _count));
        _notesOn = GeoUi.Check("Примечания (по строке)", mem.Bool("NotesOn", false));
        _notes = GeoUi.MultilineTextBox(string.Join("\r\n", mem.Lines("Notes")), 70);
        _notesCard = GeoUi.Check("Добавить из карточки: условный ноль и система высот", mem.Bool("NotesFromCard", true));
        f.Add("", GeoUi.Stack(_notesOn, _notes, _notesCard));
        _legendOn = GeoUi.Check("Условные обозначения", mem.Bool("LegendOn", false));
        _legend = new SheetRowsPanel(SheetRowsPanel.Kind.Legend) { Rows = StampMemory.ParseRows(mem.Lines("Legend")) };
        _tolOn = GeoUi.Check("Допускаемые отклонения", mem.Bool("TolOn", false));
        _tol = new SheetRowsPanel(SheetRowsPanel.Kind.Tolerance) { Rows = StampMemory.ParseRows(mem.Lines("Tol")) };
        Body = GeoUi.Stack(f, _legendOn, _legend, _tolOn, _tol);
        AddOkCancel(Collect, "Вставить", "Отмена");
    }

    /// <summary>
    /// The scale is checked only for model placement, and a comma is accepted as the decimal
    /// separator. After the warning false is returned and Spec is not set.
    /// </summary>
    private bool Collect()
    {
        double den = 0;
        if (_model.IsChecked == true && (!double.TryParse(_scale.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out den) || den <= 0))
        { GeoMessage.Warning("Масштаб должен быть положительным числом."); return false; }
        // 1:500 gives PaperScale 0.5, so an A3 frame 420 mm wide becomes 210 model units;
        // ScaleText keeps the text as typed.
        Spec = new StampSpec
        {
            FormatName = _format.Text,
            Eskd = _eskd.IsChecked == true,
            InModel = _model.IsChecked == true,
            // Чертёж в метрах: 1 мм листа = den/1000 м модели.
            PaperScale = _model.IsChecked == true ? den / 1000.0 : 1.0,
            ScaleText = _model.IsChecked == true ? "1:" + _scale.Text.Trim() : "1:1",
            SheetTitle = _title.Text.Trim(),
            Sheet = _no.Text.Trim(),
            Sheets = _count.Text.Trim(),
            NotesOn = _notesOn.IsChecked == true,
            Notes = _notes.Text.Replace("\r\n", "\n").Split('\n').Where(s => s.Trim() != "").ToList(),
            NotesFromCard = _notesCard.IsChecked == true,
            LegendOn = _legendOn.IsChecked == true,
            LegendRows = _legend.Rows,
            TolOn = _tolOn.IsChecked == true,
            TolRows = _tol.Rows,
        };
        return true;
    }
}
