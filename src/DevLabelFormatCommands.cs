/*
 * Rebuilds the captions inside existing deviation-mark blocks in the current space without
 * recreating the marks. A command first picks a label format (0 two lines, 1 one line, 2 on the
 * axis, 3 near the arrowhead) and stores it in DeviationSettings, then walks the block references
 * and hands each one to Relabel. Run lets the user narrow the set to one mark, to a named layer or
 * to every mark layer, while ApplyToAll takes every reference on a mark layer. Relabel reads the
 * arrow polylines and old captions from the block definition, recovers the value and fraction,
 * erases the old texts and adds new ones through AddText. Each pass runs in one transaction under
 * a document lock and reports counts of changed and skipped marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    /// <summary>
    /// Команды смены формата подписей у ранее созданных меток отклонений (без пересоздания меток).
    ///
    ///  • ФОРМАТ_ПОДПИСЕЙ (DEVLBLFMT) — метка / метки на выбранном слое / все метки.
    ///    Сначала задаётся формат подписи, затем область применения.
    ///  • ПОДПИСИ_ДВЕ_СТРОКИ (DEVLBL2) / ПОДПИСИ_ОДНА_СТРОКА (DEVLBL1) /
    ///    ПОДПИСИ_В_ЛИНИЮ (DEVLBL3) / ПОДПИСИ_У_НАКОНЕЧНИКА (DEVLBL4) — весь чертёж.
    /// </summary>
    public sealed class DevLabelFormatCommands
    {
        public const string CmdFormat = "ФОРМАТ_ПОДПИСЕЙ";
        public const string CmdFormatEn = "DEVLBLFMT";

        /// <summary>
        /// Выбор формата подписей и области, к которой он применяется.
        /// </summary>
        [CommandMethod(CmdFormat)]
        [CommandMethod(CmdFormatEn)]
        public static void Run()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;
            // Styles and settings are ensured before DeviationSettings is read for the current
            // mode.
            zenroZoStyles.EnsureAll(db);
            DeviationSettings.EnsureLoaded();

            // The prompt default names only the two-line or one-line form, but pressing Enter
            // keeps the stored ArrowLabelMode, which may be 2 or 3.
            string cur = DeviationSettings.TwoLineLabels ? "ДвеСтроки" : "ОдноСтрокой";
            var kwMode = new PromptKeywordOptions(
                "\nФормат подписи меток отклонений [ОдноСтрокой/ДвеСтроки]" +
                " <" + cur + ">: ")
            { AllowNone = true };
            kwMode.Keywords.Add("ОдноСтрокой"); kwMode.Keywords.Add("ДвеСтроки");
            kwMode.Keywords.Add("One"); kwMode.Keywords.Add("Two");
            kwMode.Keywords.Add("ПоОси"); kwMode.Keywords.Add("Axis");
            kwMode.Keywords.Add("УНаконечника"); kwMode.Keywords.Add("Near");
            var resMode = ed.GetKeywords(kwMode);
            if (resMode.Status == PromptStatus.Cancel) { ed.WriteMessage("\nОтменено."); return; }
            // Enter leaves mode at its stored value; any keyword outside the three named pairs,
            // that is ОдноСтрокой or One, maps to 1.
            int mode = DeviationSettings.ArrowLabelMode;
            if (resMode.Status == PromptStatus.OK)
            {
                if (string.Equals(resMode.StringResult, "ДвеСтроки", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(resMode.StringResult, "Two", StringComparison.OrdinalIgnoreCase))
                    mode = 0;
                else if (string.Equals(resMode.StringResult, "ПоОси", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(resMode.StringResult, "Axis", StringComparison.OrdinalIgnoreCase))
                    mode = 2;
                else if (string.Equals(resMode.StringResult, "УНаконечника", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(resMode.StringResult, "Near", StringComparison.OrdinalIgnoreCase))
                    mode = 3;
                else mode = 1;
            }
            // The settings are saved before the scope prompt, so cancelling there still leaves the
            // new format stored.
            bool two = mode == 0;
            DeviationSettings.TwoLineLabels = two;
            DeviationSettings.ArrowLabelMode = mode;
            DeviationSettings.Save();

            // куда применить
            var kwScope = new PromptKeywordOptions(
                "\nПрименить [Метка/Слой/ВсеМетки] <Слой>: ")
            { AllowNone = true };
            kwScope.Keywords.Add("Метка"); kwScope.Keywords.Add("Слой");
            kwScope.Keywords.Add("ВсеМетки");
            kwScope.Keywords.Add("Mark"); kwScope.Keywords.Add("Layer"); kwScope.Keywords.Add("All");
            var resScope = ed.GetKeywords(kwScope);
            if (resScope.Status == PromptStatus.Cancel) { ed.WriteMessage("\nОтменено."); return; }
            // Enter defaults to the layer scope; English keywords are normalised to the Russian
            // ones so later tests compare only those.
            string scope = resScope.Status == PromptStatus.OK ? resScope.StringResult : "Слой";
            if (string.Equals(scope, "Mark", StringComparison.OrdinalIgnoreCase)) scope = "Метка";
            else if (string.Equals(scope, "Layer", StringComparison.OrdinalIgnoreCase)) scope = "Слой";
            else if (string.Equals(scope, "All", StringComparison.OrdinalIgnoreCase)) scope = "ВсеМетки";

            var layers = new List<string>();
            string oneHandle = null;
            // The all-marks scope gathers each distinct mark layer present in the current space,
            // compared case-insensitively.
            if (scope == "ВсеМетки")
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId oid in ms)
                    {
                        if (!(tr.GetObject(oid, OpenMode.ForRead) is BlockReference br)) continue;
                        if (!IsMarkLayer(br.Layer)) continue;
                        if (!layers.Contains(br.Layer, StringComparer.OrdinalIgnoreCase))
                            layers.Add(br.Layer);
                    }
                    tr.Commit();
                }
            }
            else if (scope == "Слой")
            {
                var ps = new PromptStringOptions(
                    "\nИмя слоя меток (Enter - указать метку мышью): ")
                { AllowSpaces = true };
                var r = ed.GetString(ps);
                // A typed layer name is used as given, without the mark-layer prefix test; an
                // empty answer falls through to picking a mark and taking its layer.
                if (r.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(r.StringResult))
                    layers.Add(r.StringResult.Trim());
                else
                {
                    var pe = new PromptEntityOptions("\nУкажите метку отклонения: ");
                    pe.SetRejectMessage("\nНужна метка-блок отклонения.");
                    pe.AddAllowedClass(typeof(BlockReference), false);
                    var er = ed.GetEntity(pe);
                    if (er.Status != PromptStatus.OK) { ed.WriteMessage("\nМетка не указана. Отменено."); return; }
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var br = (BlockReference)tr.GetObject(er.ObjectId, OpenMode.ForRead);
                        layers.Add(br.Layer);
                        tr.Commit();
                    }
                }
            }
            else
            {
                // For the mark scope both the picked mark's layer and its handle are recorded, so
                // only that one reference passes the later filter.
                var pe = new PromptEntityOptions("\nУкажите метку отклонения: ");
                pe.SetRejectMessage("\nНужна метка-блок отклонения.");
                pe.AddAllowedClass(typeof(BlockReference), false);
                var er = ed.GetEntity(pe);
                if (er.Status != PromptStatus.OK) { ed.WriteMessage("\nМетка не указана. Отменено."); return; }
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var br = (BlockReference)tr.GetObject(er.ObjectId, OpenMode.ForRead);
                    layers.Add(br.Layer);
                    if (scope == "Метка") oneHandle = br.Handle.ToString();
                    tr.Commit();
                }
            }

            int done = 0, skipped = 0;
            // The document is locked because block definitions are modified; all changes commit
            // together at the end.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The ГОСТ style is looked up once; if it is absent or the lookup throws, txtStyle
                // stays Null and AddText leaves the style unset.
                ObjectId txtStyle = ObjectId.Null;
                try
                {
                    var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    if (st.Has("ГОСТ")) txtStyle = st["ГОСТ"];
                }
                catch { }
                foreach (ObjectId oid in ms)
                {
                    if (!(tr.GetObject(oid, OpenMode.ForRead) is BlockReference mark)) continue;
                    // A reference must sit on one of the collected layers and, in mark scope, also
                    // match the saved handle; a false result from Relabel counts as skipped.
                    if (!layers.Contains(mark.Layer ?? "", StringComparer.OrdinalIgnoreCase)) continue;
                    if (oneHandle != null
                        && !string.Equals(mark.Handle.ToString(), oneHandle,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (Relabel(tr, mark, mode, txtStyle)) done++; else skipped++;
                }
                tr.Commit();
            }
            ed.WriteMessage($"\n[ФОРМАТ_ПОДПИСЕЙ] Формат: {(two ? "две строки" : "одна строка")}; " +
                $"область: {scope}; изменено меток: {done}, пропущено: {skipped}. " +
                $"Для анкерных болтов правило раздвижки учитывает вторую строку (запас 1.2 высоты текста).");
        }

        /// <summary>Все метки чертежа — две строки.</summary>
        [CommandMethod("ПОДПИСИ_ДВЕ_СТРОКИ")]
        [CommandMethod("DEVLBL2")]
        public static void AllTwoLines() => ApplyToAll(0);

        /// <summary>Все метки чертежа — одна строка.</summary>
        [CommandMethod("ПОДПИСИ_ОДНА_СТРОКА")]
        [CommandMethod("DEVLBL1")]
        public static void AllOneLine() => ApplyToAll(1);
        /// <summary>Все метки чертежа — по оси метки.</summary>
        [CommandMethod("ПОДПИСИ_В_ЛИНИЮ")]
        [CommandMethod("DEVLBL3")]
        public static void AllAxisLine() => ApplyToAll(2);
        /// <summary>Все метки чертежа — у наконечника стрелки.</summary>
        [CommandMethod("ПОДПИСИ_У_НАКОНЕЧНИКА")]
        [CommandMethod("DEVLBL4")]
        public static void AllNearTip() => ApplyToAll(3);

        /// <summary>
        /// Same pass as Run without prompts: stores the mode, then relabels every reference in the
        /// current space whose layer passes IsMarkLayer.
        /// </summary>
        private static void ApplyToAll(int mode)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;
            zenroZoStyles.EnsureAll(db);
            DeviationSettings.EnsureLoaded();
            bool two = mode == 0;
            DeviationSettings.TwoLineLabels = two;
            DeviationSettings.ArrowLabelMode = mode;
            DeviationSettings.Save();

            int done = 0, skipped = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId txtStyle = ObjectId.Null;
                try
                {
                    var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    if (st.Has("ГОСТ")) txtStyle = st["ГОСТ"];
                }
                catch { }
                foreach (ObjectId oid in ms)
                {
                    if (!(tr.GetObject(oid, OpenMode.ForRead) is BlockReference mark)) continue;
                    if (!IsMarkLayer(mark.Layer)) continue;
                    if (Relabel(tr, mark, mode, txtStyle)) done++; else skipped++;
                }
                tr.Commit();
            }
            ed.WriteMessage($"\n[ФОРМАТ_ПОДПИСЕЙ] Все метки: {(two ? "две строки" : "одна строка")}; " +
                $"изменено: {done}, пропущено: {skipped}.");
        }

        // ------------------------------------------------------------------

        private sealed class Arrow
        {
            public ObjectId Id;
            public string Value = "";
            /// <summary>
            /// Tip is the polyline's last vertex and Dir the unit vector from its first vertex to
            /// its last, so the tail is Tip minus Dir times Length.
            /// </summary>
            public Point3d Tip;
            public Vector3d Dir;
            /// <summary>
            /// IsX is true when the horizontal run is at least the vertical one; for a run of 3 by
            /// 4 it is false, Length is 5 and Dir is (0.6, 0.8).
            /// </summary>
            public bool IsX;
            public double Length;
            public DBText Text;
        }

        /// <summary>
        /// Перекладывает подписи метки. mode: 0 — две строки, 1 — одна строка, 2 — по оси, 3 — у наконечника.
        /// </summary>
        private static bool Relabel(Transaction tr, BlockReference br, int mode, ObjectId textStyleId)
        {
            // Edits go into the block definition, so every reference sharing that definition shows
            // the new captions.
            BlockTableRecord def;
            // If the definition cannot be opened for write, the mark is skipped untouched.
            try { def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite); }
            catch { return false; }
            if (!def.IsAnonymous && def.Name.StartsWith("GEO_", StringComparison.OrdinalIgnoreCase))
                return false; // чужое геослой-имя — не трогаем

            var arrows = new List<Arrow>();
            var texts = new List<DBText>();
            // Only polylines with two or more vertices count as arrows and only DBText as
            // captions; other entities in the block are left in place.
            foreach (ObjectId oid in def)
            {
                var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                if (ent is Polyline pl && pl.NumberOfVertices >= 2)
                {
                    var p0 = pl.GetPoint3dAt(0);
                    var p1 = pl.GetPoint3dAt(pl.NumberOfVertices - 1);
                    double vx = p1.X - p0.X, vy = p1.Y - p0.Y;
                    double len = Math.Sqrt(vx * vx + vy * vy);
                    // Zero-length polylines give no direction and are ignored.
                    if (len < 1e-9) continue;
                    arrows.Add(new Arrow
                    {
                        Id = oid, Tip = p1,
                        Dir = new Vector3d(vx / len, vy / len, 0),
                        IsX = Math.Abs(vx) >= Math.Abs(vy), Length = len
                    });
                }
                else if (ent is DBText t) texts.Add(t);
            }
            // Every early false return comes before any erasure, so skipped marks keep their old
            // captions.
            if (arrows.Count < 1 || texts.Count < 1) return false;

            // xArrow is the first horizontal-leaning arrow, else the first arrow; a
            // vertical-leaning yArrow is required or the mark is skipped.
            var xArrow = arrows.FirstOrDefault(a => a.IsX) ?? arrows[0];
            var yArrow = arrows.FirstOrDefault(a => !a.IsX);
            if (yArrow == null) return false;

            // содержимое
            string value = "";
            string fraction = "";
            double h = 0.30;
            short color = 256, fracColor = 256;
            var keepArrow = xArrow;
            var oldTexts = new List<DBText>();
            DBText topText = null, bottomText = null;
            var extra = new List<DBText>();
            // Each text belongs to the arrow whose tip lies nearest its position; the first text
            // near the x arrow becomes the top caption, the first near the y arrow the bottom one,
            // and the rest go to extra.
            foreach (var t in texts)
            {
                var owner = arrows.OrderBy(a => Dist2D(a.Tip, t.Position)).First();
                if (owner == xArrow && topText == null) topText = t;
                else if (owner == yArrow && bottomText == null) bottomText = t;
                else extra.Add(t);
            }
            // When no text lies nearest the y arrow, the extra text closest to its tip is promoted
            // to the bottom caption.
            if (bottomText == null && extra.Count > 0)
            {
                bottomText = extra.OrderBy(t => Dist2D(yArrow.Tip, t.Position)).First();
                extra.Remove(bottomText);
            }

            if (topText != null && bottomText != null)
            {
                value = topText.TextString;
                fraction = bottomText.TextString;
                // Two captions: the taller height wins and each number keeps its caption's
                // colour.
                h = Math.Max(topText.Height, bottomText.Height);
                color = (short)topText.ColorIndex;
                fracColor = (short)bottomText.ColorIndex;
                oldTexts.Add(topText);
                oldTexts.Add(bottomText);
                oldTexts.AddRange(extra);
            }
            else
            {
                // With a single caption, it must hold both numbers split by a slash: "12/-5" gives
                // value 12 and fraction -5, while "/5" or "12/" is skipped.
                var one = topText ?? bottomText ?? (texts.Count > 0 ? texts[0] : null);
                if (one == null) return false;
                string s = one.TextString ?? "";
                int slash = s.IndexOf('/');
                if (slash <= 0 || slash >= s.Length - 1) return false; // нечитаемая метка — пропуск
                value = s.Substring(0, slash).Trim();
                fraction = s.Substring(slash + 1).Trim();
                h = one.Height;
                color = fracColor = (short)one.ColorIndex;
                oldTexts.Add(one);
                oldTexts.AddRange(extra);
            }
            // A zero height falls back to 0.30 so the placement offsets below stay non-zero.
            if (h <= 1e-9) h = 0.30;

            // заменяем тексты
            foreach (var ot in oldTexts.Distinct())
            {
                // Old captions, extras included, are reopened for write and erased before the new
                // ones are added.
                var w = (DBText)tr.GetObject(ot.ObjectId, OpenMode.ForWrite);
                w.Erase();
            }

            bool oneLine = mode == 1;
            // lx is a multiplier of text height read from settings; gx and fracOff are fixed
            // multiples used only by the two-line layout.
            double lx = DeviationSettings.LabelOffsetK;
            double gx = 2.0 * h;
            double fracOff = 1.5 * h;

            // perpOf turns a direction a quarter turn counter-clockwise; AngleOf maps atan2 into
            // the range from 0 up to a full turn.
            Vector3d perpOf(Vector3d dir) => new Vector3d(-dir.Y, dir.X, 0);
            double AngleOf(Vector3d v)
            {
                double a = Math.Atan2(v.Y, v.X);
                return a < 0 ? a + 2 * Math.PI : a;
            }
            // Flipped is true for angles between the two constants, so direction (-1, 0) at about
            // 3.14 is flipped and (1, 0) at 0 is not.
            bool Flipped(Vector3d dir)
            {
                double a = AngleOf(dir);
                return a > 1.5707973267948965 && a <= 4.71238998038469;
            }
            // хвост стрелки
            Point3d Tail(Arrow a) => a.Tip - a.Dir * a.Length;

            // Every arrow gets one new caption: keepArrow receives value and every other arrow
            // receives fraction.
            foreach (var a in arrows)
            {
                bool flip = Flipped(a.Dir);
                Vector3d perp = perpOf(a.Dir);

                Point3d p;
                // Mode 3 starts at the tail, goes 3.9h along the arrow and 0.6h to its clockwise
                // side; with h = 0.3 that is 1.17 along and 0.18 aside.
                if (mode == 3)
                {
                    Vector3d perpEm = new Vector3d(a.Dir.Y, -a.Dir.X, 0);
                    p = Tail(a) + a.Dir * (3.9 * h) + perpEm * (0.6 * h);
                }
                else if (mode == 2)
                {
                    // Mode 2 places the text on the axis 0.6h beyond the tip, centred there.
                    p = a.Tip + a.Dir * (0.6 * h);
                }
                else if (oneLine)
                {
                    // One-line captions start 1.2h beyond the tip and are left- or right-justified
                    // so they extend away from the arrow whichever way it points.
                    p = a.Tip + a.Dir * (1.2 * h);
                }
                else
                {
                    // Two-line captions sit gx + 0.5*fracOff = 2.75h from the tail (0.825 when h =
                    // 0.3), shifted lx*h to the counter-clockwise side, or to the other side when
                    // flipped.
                    p = Tail(a) + a.Dir * (gx + 0.5 * fracOff) + perp * (flip ? -lx * h : lx * h);
                }

                double rot = AngleOf(a.Dir);
                // A flipped arrow's text is turned back half a turn so it does not read upside
                // down: direction (-1, 0) gives rot about π and textRot about 0.
                double textRot = flip ? rot - Math.PI : rot;

                TextHorizontalMode hm;
                if (mode == 3)
                {
                    hm = flip ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                }
                else if (mode == 2)
                {
                    hm = TextHorizontalMode.TextCenter;
                }
                else if (oneLine)
                {
                    hm = flip ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                }
                else
                {
                    hm = TextHorizontalMode.TextCenter;
                }
                // Near-tip captions sit on their baseline; every other mode centres the text
                // vertically on the placement point.
                AddText(tr, def, p, a == keepArrow ? value : fraction, textRot, h, a == keepArrow ? color : fracColor, textStyleId, hm,
                    mode == 3 ? TextVerticalMode.TextBase : TextVerticalMode.TextVerticalMid);
            }
            return true;
        }

        /// <summary>
        /// Creates one caption in the block definition on layer 0 with the given justification, and
        /// applies the text style only when one was found.
        /// </summary>
        private static void AddText(Transaction tr, BlockTableRecord def, Point3d ins, string value,
            double rotation, double h, short color, ObjectId textStyleId, TextHorizontalMode hmode,
            TextVerticalMode vmode = TextVerticalMode.TextVerticalMid)
        {
            var t = new DBText
            {
                Position = ins, Height = h, TextString = value, Rotation = rotation,
                ColorIndex = color, Layer = "0", HorizontalMode = hmode, VerticalMode = vmode
            };
            if (textStyleId != ObjectId.Null) t.TextStyleId = textStyleId;
            def.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
            // For any justification other than left-baseline, text is placed by its alignment
            // point, so that point is set to the insertion point; a failure there is ignored.
            if (hmode != TextHorizontalMode.TextLeft || vmode != TextVerticalMode.TextBase)
                try { t.AlignmentPoint = ins; } catch { }
        }

        /// <summary>
        /// Mark layers are recognised by either prefix, case-insensitively; a null layer counts as
        /// empty and fails.
        /// </summary>
        private static bool IsMarkLayer(string layer)
        {
            string L = layer ?? "";
            return L.StartsWith("Откл_точек", StringComparison.OrdinalIgnoreCase)
                || L.StartsWith("Откл_центров", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Distance in the XY plane only; Z is ignored when captions are matched to arrow tips.
        /// </summary>
        private static double Dist2D(Point3d a, Point3d b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }
}
