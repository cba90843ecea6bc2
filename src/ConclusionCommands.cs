/*
 * Builds a Word conclusion on an as-built survey from deviation marks picked in the current
 * drawing space. Run asks how to select marks and reads each mark's kind, values in millimetres,
 * red-colour exceed flag and nearby point name. Where a record is stored in the drawing database,
 * that record's values replace the ones parsed from the label. Marks are grouped by kind into
 * Data, shown as a summary in a modal form where the conclusion comes from Ollama or a template,
 * and written with DocxWriter. The static LastFromBase counter is reset and filled only by
 * ReadMarks, so it must be read right after that call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.AiDocs;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// Заключение по исполнительной съёмке в Word. Основной вариант: сводка программа считает
    /// по выбранным меткам Исполнительных схем, «Написать вывод (ИИ)» пишет вывод
    /// локальная модель Ollama, «Сохранить заключение (Word)» дописывает к тексту таблицей все
    /// проверенные точки с отклонением, допуском и соответствием. Если ИИ нет - вывод пишется
    /// по шаблону программой.
    /// </summary>
    public class ConclusionCommands
    {
        /// <summary>
        /// Main command name; the two localized aliases on Run share the same handler.
        /// </summary>
        public const string CmdReport = "GEODESAIREPORT";
        /// <summary>
        /// Shown at load time by PrintLoadMessage together with HelpCommands.
        /// </summary>
        public const string HelpDescription = "Заключение: метки исполнительной схемы собираются в таблицу Word (точка, отклонение, допуск, соответствие) с итогами, вывод пишет локальная модель (Ollama) или шаблон";
        public const string HelpCommands =
            "ЗАКЛЮЧЕНИЕ / CONCLUSION (GEODESAIREPORT)";

        // меток, из которых взяты разность и точка из базы чертежа; остальные - из надписи и макета
        internal static int LastFromBase;

        /// <summary>
        /// The null-conditional call makes this a no-op when no editor is available.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage(
                $"\nЗагружено: {HelpDescription}. Команды: {HelpCommands}");
        }

        /// <summary>
        /// Declaration order decides the section order in the summary and the document, because Run
        /// sorts the groups by this enum: Plan, TwoAxes, Vertical, then Height.
        /// </summary>
        internal enum Kind { Plan, TwoAxes, Vertical, Height }

        // --- команда ---

        [CommandMethod(CmdReport)]
        [CommandMethod("ЗАКЛЮЧЕНИЕ")]
        [CommandMethod("CONCLUSION")]
        public static void Run()
        {
            // Without an active document there is no editor to prompt, so the command exits
            // silently.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Tolerances, layer names, units and the vertical mode used by selection, parsing and
            // TolText all come from DeviationSettings, so they are loaded before anything else.
            DeviationSettings.EnsureLoaded();
            List<ObjectId> ids = SelectMarks(ed, db);
            // A null result means cancel or an empty layer choice, and an empty list means nothing
            // was picked; both stop here.
            if (ids == null || ids.Count == 0)
            {
                ed.WriteMessage("\nМетки не выбраны - заключение не составлено.");
                return;
            }
            // ReadMarks drops objects that are not recognised marks or have no numbers, so a
            // non-empty selection can still give zero marks.
            var marks = ReadMarks(db, ids);
            if (marks.Count == 0)
            {
                ed.WriteMessage("\nСреди выбранного нет меток Исполнительных схем " +
                                "(Отклонения, Высота, Вертикальность) - заключение не составлено.");
                return;
            }

            var data = new Data();
            // One KindStat per kind present, in enum order; inside a group, points sort naturally,
            // so "2" comes before "10".
            foreach (var g in marks.GroupBy(m => m.Kind).OrderBy(g => g.Key))
                data.Stats.Add(new KindStat
                {
                    Kind = g.Key,
                    Marks = g.OrderBy(m => m.Point, Comparer<string>.Create(AiDocsCommands.NaturalCompare)).ToList(),
                    TolText = TolText(g.Key)
                });
            // Object name, organisation and author prefill the form and document; an empty card
            // value leaves that line out of the document.
            data.Obj = AiTextForm.CardObject(db);
            data.Org = CardStore.Get(db, "ORG");
            data.Author = CardStore.Get(db, "R1_NAME");
            data.Date = DateTime.Today.ToString("dd.MM.yyyy");
            data.OutDir = AiTextForm.DefaultOutDir();
            data.Model = AiTextForm.LoadModel();

            // LastFromBase was set by the ReadMarks call just above, so the split between database
            // and label values is valid here.
            ed.WriteMessage($"\n[ЗАКЛЮЧЕНИЕ] Меток: {data.Total}, превышений допуска: {data.Exceed}. " +
                             $"Из базы чертежа: {LastFromBase}, по надписям: {data.Total - LastFromBase}.");

            // The AI callback stores the chosen model and object name in data before prompting, so
            // the prompt uses what the user typed; the template callback does the same for the
            // object name.
            var form = new AiTextForm(
                "Заключение по исполнительной съёмке",
                "Сводка (считает программа по меткам чертежа):", Summary(data),
                data.Obj, data.Conclusion, data.Model, data.OllamaUrl, data.OutDir,
                (model, obj) => { data.Model = model; data.Obj = obj; return AiConclusionAsync(data); },
                obj => { data.Obj = obj; return TemplateConclusion(data); },
                textLabel: "Вывод:", aiButton: "Написать вывод (ИИ)",
                saveButton: "Сохранить заключение (Word)");
            // The model choice is saved even when the form is cancelled.
            bool ok = form.ShowModal();
            AiTextForm.SaveModel(form.Model);
            // After OK, the form's object name, edited conclusion text and output folder take over
            // from the prefilled values.
            if (!ok) { ed.WriteMessage("\nОтменено."); return; }
            data.Obj = form.Obj;
            data.Conclusion = form.ResultText;
            data.OutDir = form.OutDir;

            try
            {
                // Any failure from folder creation through saving is reported both on the command
                // line and in a warning box, and no file path is printed.
                Directory.CreateDirectory(data.OutDir);
                // The base name carries today's date; FreePath turns it and the folder into the
                // final path.
                string path = AiTextForm.FreePath(data.OutDir, "Заключение по исполнительной съёмке от " + data.Date);
                var w = new DocxWriter();
                Build(w, data);
                w.Save(path);
                ed.WriteMessage("\n[ЗАКЛЮЧЕНИЕ] Готово: " + path);
                // Opening Explorer with the file selected is best-effort; any error there is
                // ignored so it cannot turn a saved file into a reported failure.
                try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nЗаключение не сохранено: " + ex.Message);
                GeoMessage.Warning("Заключение не сохранено:\n" + ex.Message);
            }
        }

        // --- отклонения в миллиметрах ---

        private static string Mm(double v) =>
            v.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds the tolerance label from current settings. For Height, equal up and down limits
        /// within 1e-9 give "±10"; up 10 and down 5 give "+10 / -5".
        /// </summary>
        internal static string TolText(Kind k)
        {
            switch (k)
            {
                case Kind.Plan: return "±" + Mm(DeviationSettings.PtsTolMm);
                case Kind.TwoAxes: return "±" + Mm(DeviationSettings.CentersTolMm);
                case Kind.Height:
                    return Math.Abs(DeviationSettings.ElevTolUpMm - DeviationSettings.ElevTolDownMm) < 1e-9
                        ? "±" + Mm(DeviationSettings.ElevTolUpMm)
                        : "+" + Mm(DeviationSettings.ElevTolUpMm) + " / -" + Mm(DeviationSettings.ElevTolDownMm);
                // Vertical marks depend on VdMode: one mode shows bottom and tilt tolerances,
                // another shows bottom and top, any other value shows just VdTolMm.
                default: // Kind.Vertical
                    if (DeviationSettings.VdMode == "ВотН") return "низ " + Mm(DeviationSettings.VdOTolLowMm) + ", наклон " + Mm(DeviationSettings.VdOTolTiltMm);
                    if (DeviationSettings.VdMode == "НиВ") return "низ " + Mm(DeviationSettings.VdTolMm) + ", верх " + Mm(DeviationSettings.VdUpTolMm);
                    return Mm(DeviationSettings.VdTolMm);
            }
        }

        // --- выбор меток ---

        private static List<ObjectId> SelectMarks(Editor ed, Database db)
        {
            // Three ways to pick marks: all marks on chosen layers, a picked set on screen, or one
            // by one.
            var opts = new PromptKeywordOptions("\nМетки исполнительной схемы [поСлою/наЭкране/поШтучно] <поСлою>: ");
            opts.Keywords.Add("поСлою"); opts.Keywords.Add("наЭкране"); opts.Keywords.Add("поШтучно");
            opts.Keywords.Default = "поСлою";
            opts.AllowNone = true;
            opts.AppendKeywordsToMessage = false;
            var pr = ed.GetKeywords(opts);
            // Only an explicit cancel aborts; pressing Enter gives a status other than OK, so the
            // layer mode is used by default.
            if (pr.Status == PromptStatus.Cancel) return null;
            string mode = pr.Status == PromptStatus.OK && pr.StringResult != null ? pr.StringResult : "поСлою";
            // DXF group 0 limits the selection to block references and single-line text, the two
            // entity types ReadMarks understands.
            var filter = new TypedValue(0, "INSERT,TEXT");
            if (mode == "поСлою")
            {
                // The five mark layers from settings are offered as the starting choice; an empty
                // or cancelled choice aborts.
                var layers = zenroZoDialogs.ChooseLayersDialog(db,
                    new[]
                    {
                        DeviationSettings.PtsLayer, DeviationSettings.CentersLayer,
                        DeviationSettings.ElevLayer, DeviationSettings.VdLayer, DeviationSettings.VdOLayer
                    },
                    "Слои меток исполнительной схемы");
                if (layers == null || layers.Count == 0) return null;
                // DXF group 8 filters by layer; names are escaped because the filter treats commas
                // and wildcard characters as patterns.
                var ss = ed.SelectAll(new SelectionFilter(new[]
                {
                    filter,
                    new TypedValue(8, string.Join(",", layers.Select(EscapeLayer)))
                }));
                // A failed SelectAll, such as no matching entities, aborts like a cancel.
                if (ss.Status != PromptStatus.OK) return null;
                // SelectAll covers every layout, so only entities owned by the current space are
                // kept, matching the space ReadMarks scans for point names.
                ObjectId space = db.CurrentSpaceId;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    return ss.Value.GetObjectIds()
                        .Where(id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).OwnerId == space).ToList();
            }
            if (mode == "наЭкране")
            {
                // The same type filter applies to window or single picks here.
                var so = new PromptSelectionOptions { MessageForAdding = "\nМетки (рамка или по одной, Enter - завершить): " };
                var ss = ed.GetSelection(so, new SelectionFilter(new[] { filter }));
                return ss.Status == PromptStatus.OK ? ss.Value.GetObjectIds().ToList() : null;
            }
            var all = new List<ObjectId>();
            var peo = new PromptEntityOptions("\nМетка (по одной, Enter - завершить): ");
            // Single picks have no type filter; ReadMarks skips unsuitable objects later. Any
            // non-OK result ends the loop, and a repeated pick is added only once.
            while (true)
            {
                var e = ed.GetEntity(peo);
                if (e.Status != PromptStatus.OK) break;
                if (!all.Contains(e.ObjectId)) all.Add(e.ObjectId);
            }
            return all;
        }

        /// <summary>
        /// Puts a backtick before each character that selection filters read as a wildcard or
        /// separator; "A-1.2" becomes "A`-1`.2".
        /// </summary>
        private static string EscapeLayer(string n)
        {
            var sb = new StringBuilder();
            foreach (char c in n)
            {
                if ("`,~#@.*?[]-".IndexOf(c) >= 0) sb.Append('`');
                sb.Append(c);
            }
            return sb.ToString();
        }

        // --- разбор чертежа ---

        // любое число в тексте метки, единицы по текущим настройкам (в см - пересчёт в мм)
        internal static List<double> ParseValues(string text)
        {
            // Values in centimetres are turned into millimetres, so "1,5" with units "СМ" gives
            // 15.
            var vals = new List<double>();
            double k = DeviationSettings.Units == "СМ" ? 10 : 1;
            foreach (Match m in NumRx.Matches(text ?? ""))
            {
                // Unicode minus and decimal comma are normalised so invariant-culture parsing
                // accepts them.
                string raw = m.Value.Replace('−', '-').Replace(',', '.');
                int dot = raw.IndexOf('.');
                // A number with two or more decimals is skipped entirely: "12.34" is dropped and
                // "1.5" is kept.
                if (dot >= 0 && raw.Length - dot - 1 >= 2) continue;
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) continue;
                // Magnitudes of 1000 or more are dropped as not being deviations; "1250" is
                // ignored and "-25" is kept.
                if (Math.Abs(d) >= 1000) continue;
                vals.Add(d * k);
            }
            return vals;
        }

        // разность и точку из базы чертежа (ZENROZO_MARK), если метка сохранена; иначе как прочитано с чертежа
        private static Mark FromBase(Transaction tr, Entity ent, Mark m)
        {
            // Without a stored record the mark read from the label is returned unchanged.
            if (!ProjectData.TryGetMark(tr, ent, out ProjectData.MarkRec r, out bool diff)) return m;
            if (!string.IsNullOrEmpty(r.Point)) m.Point = r.Point;
            // A stored point name alone does not count as coming from the database; only a stored
            // difference with at least one value replaces the values and exceed flag, rounded to
            // 0.1 mm, and bumps LastFromBase.
            if (diff && r.ValuesMm.Count > 0)
            {
                m.ValuesMm = r.ValuesMm.Select(v => Math.Round(v, 1)).ToList();
                m.Exceed = r.Exceed;
                LastFromBase++;
            }
            return m;
        }

#pragma warning disable IDE0059

        /// <summary>
        /// Reads marks in two passes within one read-only transaction. The first collects named
        /// points of the current space, and the second turns each selected id into a Mark or skips
        /// it.
        /// </summary>
        internal static List<Mark> ReadMarks(Database db, List<ObjectId> ids)
        {
            // точки разметки рядом с меткой дают её имя, если у метки своего нет
            var points = new List<(Point3d P, string Name)>();
            // Returns the name of the closest named point within 1.0 drawing unit in plan,
            // ignoring Z; if none is that close it returns "", and on equal distance the first
            // found point wins.
            string NearestName(Point3d at)
            {
                string best = ""; double bestD = 1.0;
                foreach (var pt in points)
                {
                    double d = Math.Sqrt((pt.P.X - at.X) * (pt.P.X - at.X) + (pt.P.Y - at.Y) * (pt.P.Y - at.Y));
                    if (d < bestD) { bestD = d; best = pt.Name; }
                }
                return best;
            }
            var res = new List<Mark>();
            // Reset here so each run counts only its own database-sourced marks.
            LastFromBase = 0;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Checking the DXF class name skips opening every non-point entity in the
                    // space.
                    if (!id.ObjectClass.DxfName.Equals("POINT", StringComparison.OrdinalIgnoreCase)) continue;
                    var dp = (DBPoint)tr.GetObject(id, OpenMode.ForRead);
                    string name = "";
                    using (var rb = dp.GetXDataForApplication("ZENROZO_PT"))
                    {
                        var d = rb?.AsArray();
                        // Only a point whose xdata has a string, type 1000, right after the
                        // application entry supplies a name; others are ignored.
                        if (d != null && d.Length > 1 && d[1].TypeCode == 1000)
                            name = Convert.ToString(d[1].Value);
                    }
                    if (name != "") points.Add((dp.Position, name));
                }
                foreach (ObjectId id in ids)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is DBText dbt)
                    {
                        // Loose text counts only on the elevation layer and always becomes a
                        // Height mark; red colour index 1 means out of tolerance.
                        if (!dbt.Layer.Equals(DeviationSettings.ElevLayer, StringComparison.OrdinalIgnoreCase)) continue;
                        var vals = ParseValues(dbt.TextString);
                        if (vals.Count == 0) continue;
                        // Left and baseline text keeps its location in Position; for other
                        // justifications the alignment point is the one that stays where the text
                        // is placed.
                        var textAt = dbt.HorizontalMode == TextHorizontalMode.TextLeft && dbt.VerticalMode == TextVerticalMode.TextBase
                            ? dbt.Position : dbt.AlignmentPoint;
                        res.Add(FromBase(tr, dbt, new Mark
                        {
                            Kind = Kind.Height, ValuesMm = vals, Text = dbt.TextString,
                            Exceed = dbt.ColorIndex == 1, Point = NearestName(textAt)
                        }));
                        continue;
                    }
                    // Anything else that is not a block reference, including null for
                    // non-entities, is skipped.
                    if (!(ent is BlockReference br)) continue;
                    var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    Kind kind;
                    if (def.Name.StartsWith("DEVPTS2_", StringComparison.Ordinal)) kind = Kind.TwoAxes;
                    else if (def.Name.StartsWith("DEVPTS_", StringComparison.Ordinal)) kind = Kind.Plan;
                    else if (def.Name.StartsWith("VDOTK_", StringComparison.Ordinal)
                             || def.Name.StartsWith("VDPAIR_", StringComparison.Ordinal)) kind = Kind.Vertical;
                    else continue;  // не метка исполнительной схемы
                    // The block definition is scanned once: any red entity flags the mark, all
                    // text is kept, and the first polyline start or circle centre is the anchor.
                    var texts = new List<string>();
                    bool exceed = false;
                    Point3d? at = null;
                    foreach (ObjectId cid in def)
                    {
                        var ce = tr.GetObject(cid, OpenMode.ForRead) as Entity;
                        if (ce == null) continue;
                        if (ce.ColorIndex == 1) exceed = true;     // отклонение за допуском выделено красным
                        if (ce is DBText ct) texts.Add(ct.TextString);            // отклонения и подписи
                        else if (ce is MText mt) texts.Add(mt.Text);
                        else if (ce is Polyline pl && !at.HasValue && pl.NumberOfVertices > 0)
                            at = pl.GetPoint3dAt(0);
                        else if (ce is Circle circ && !at.HasValue) at = circ.Center;
                    }
                    // Standalone "Н" and "В" labels are left out of parsing, and a block without
                    // numbers is not a mark.
                    var vs = ParseValues(string.Join(" ", texts.Where(s => s != "Н" && s != "В")));
                    if (vs.Count == 0) continue;
                    // The anchor is in block coordinates, so it is moved by the insert transform
                    // before searching for a point name; with no anchor the name stays empty.
                    var abs = (at ?? Point3d.Origin).TransformBy(br.BlockTransform);
                    res.Add(FromBase(tr, br, new Mark
                    {
                        Kind = kind, ValuesMm = vs, Text = string.Join(" / ", texts),
                        Exceed = exceed, Point = at != null ? NearestName(abs) : ""
                    }));
                }
            }
            return res;
        }

        /// <summary>
        /// Matches an optional plus, minus or Unicode minus, digits, and an optional dot or comma
        /// fraction; ParseValues applies the decimal and magnitude rules afterwards.
        /// </summary>
        private static readonly Regex NumRx = new Regex(@"[+\-−]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

#pragma warning restore IDE0059

        /// <summary>
        /// One mark: Text keeps the raw label for reference, and ValuesMm may hold several values,
        /// such as two axes or bottom and top.
        /// </summary>
        internal sealed class Mark
        {
            public Kind Kind;
            public List<double> ValuesMm = new List<double>();
            public string Text = "";
            public bool Exceed;
            public string Point = "";
        }

        // --- сводка ---

        internal sealed class KindStat
        {
            /// <summary>
            /// Marks of one kind are kept in natural point order, so tables and summaries list
            /// points in that order.
            /// </summary>
            public Kind Kind;
            public List<Mark> Marks = new List<Mark>();
            public string TolText = "";
            public int Count => Marks.Count;
            /// <summary>
            /// Counts and the largest mark are computed on each access from Marks, so they follow
            /// any later change to the list.
            /// </summary>
            public int ExceedCount => Marks.Count(m => m.Exceed);
            /// <summary>
            /// The mark with the largest absolute value; on a tie the earlier mark in point order
            /// wins, and null is returned if no mark has values.
            /// </summary>
            public Mark MaxMark => Marks.Where(m => m.ValuesMm.Count > 0)
                .OrderByDescending(m => m.ValuesMm.Max(v => Math.Abs(v))).FirstOrDefault();
        }

        /// <summary>
        /// State shared by the summary, the form callbacks and the document builder; totals are
        /// summed from Stats whenever they are read.
        /// </summary>
        internal sealed class Data
        {
            public List<KindStat> Stats = new List<KindStat>();
            public int Total => Stats.Sum(s => s.Count);
            public int Exceed => Stats.Sum(s => s.ExceedCount);
            public string Obj = "", Org = "", Author = "", Date = "", Conclusion = "";
            /// <summary>
            /// Model, URL and output folder are passed to the form and then used by
            /// AiConclusionAsync.
            /// </summary>
            public string Model = "", OllamaUrl = "http://127.0.0.1:11434", OutDir = "";
        }

        /// <summary>
        /// Titles used as summary lines, section headings and, in lower case, inside the template
        /// text.
        /// </summary>
        internal static string KindTitle(Kind k)
        {
            switch (k)
            {
                case Kind.Plan: return "Отклонения в плане";
                case Kind.TwoAxes: return "Отклонения по двум осям (центры)";
                case Kind.Vertical: return "Вертикальность";
                default: return "Отклонения по высоте";
            }
        }

        /// <summary>
        /// Joins a mark's values with "; "; only Height values get an explicit plus, so [3, -2]
        /// gives "+3; -2".
        /// </summary>
        internal static string Val(Mark m) =>
            string.Join("; ", m.ValuesMm.Select(v => (v > 0 && m.Kind == Kind.Height ? "+" : "") + Mm(v)));

        /// <summary>
        /// Per kind, the summary shows count, share in tolerance, exceedances, tolerance and
        /// largest deviation; 10 marks with 2 exceeding show "в допуске 8 (80%)".
        /// </summary>
        internal static string Summary(Data d)
        {
            var sb = new StringBuilder();
            foreach (var st in d.Stats)
            {
                double pct = st.Count == 0 ? 0 : 100.0 * (st.Count - st.ExceedCount) / st.Count;
                sb.Append($"{KindTitle(st.Kind)}: меток {st.Count}, в допуске {st.Count - st.ExceedCount} ({pct:0}%), " +
                          $"превышений {st.ExceedCount}, допуск {st.TolText} мм");
                var w = st.MaxMark;
                if (w != null)
                    sb.Append("; наибольшее " + Mm(w.ValuesMm.Max(v => Math.Abs(v))) + " мм" +
                              (w.Point != "" ? " (точка " + w.Point + ")" : ""));
                sb.AppendLine(".");
                // At most 30 out-of-tolerance marks are listed, then a remainder count; with 35
                // the line ends with "и ещё 5". Unnamed marks show as "б/н".
                var ex = st.Marks.Where(m => m.Exceed).ToList();
                if (ex.Count > 0)
                    sb.AppendLine("  Превышения: " + string.Join(", ",
                        ex.Take(30).Select(m => (m.Point != "" ? m.Point : "б/н") + " " + Val(m) + " мм")) +
                        (ex.Count > 30 ? $" и ещё {ex.Count - 30}" : "") + ".");
            }
            // The trailing newline is removed so the text can sit in a text box or a prompt
            // without a blank last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Fallback used when no AI text exists: it gives a plain compliance sentence when nothing
        /// exceeds, and otherwise lists each kind with exceedances as "N из M" plus a referral to
        /// the designer.
        /// </summary>
        internal static string TemplateConclusion(Data d)
        {
            if (d.Exceed == 0)
                return $"По результатам исполнительной геодезической съёмки все контролируемые параметры " +
                       $"({d.Total} шт.) находятся в пределах допустимых отклонений. Конструкции соответствуют проектному положению.";
            var kinds = string.Join("; ", d.Stats.Where(s => s.ExceedCount > 0)
                .Select(s => $"{KindTitle(s.Kind).ToLowerInvariant()} - {s.ExceedCount} из {s.Count}"));
            return $"По результатам исполнительной геодезической съёмки из {d.Total} контролируемых параметров " +
                   $"{d.Total - d.Exceed} находятся в пределах допустимых отклонений, {d.Exceed} превышают допуск " +
                   $"({kinds}). Превышения выделены на исполнительной схеме красным цветом. " +
                   "Отклонения, превышающие допустимые, следует предъявить проектной организации для оценки и принятия решения.";
        }

        // --- вывод ИИ ---

        private const string SystemPrompt =
            "Ты - инженер-геодезист, составляешь заключения по исполнительной геодезической съёмке в строительстве " +
            "(Российская Федерация). Пишешь на русском языке официально-деловым стилем. Используешь ТОЛЬКО числа и " +
            "факты из запроса, ничего не придумываешь и не пересчитываешь. Отвечаешь строго JSON-объектом без пояснений.";

        /// <summary>
        /// Asks the model for a JSON object with one key, "vyvod", using the same summary as the
        /// form so the numbers match. An empty or missing key throws, with up to 300 characters of
        /// the reply, and the form's AI handler receives that exception.
        /// </summary>
        internal static async Task<string> AiConclusionAsync(Data d)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Составь раздел «Вывод» заключения по исполнительной геодезической съёмке по сводке ниже.");
            sb.AppendLine("Верни JSON-объект с одним ключом \"vyvod\": текст 3-6 предложений.");
            sb.AppendLine("Что должно быть: общий итог (сколько параметров проверено и сколько в допуске), по каким видам " +
                          "проверок есть превышения и в каких точках, наибольшее отклонение, рекомендация (если превышений " +
                          "нет - соответствие проекту; если есть - предъявить проектной организации для оценки/устранить до " +
                          "выполнения последующих работ). Числа бери ровно из сводки. Без заголовка и без перечисления всех " +
                          "точек подряд. Про превышение пиши «отклонение 25 мм при допуске ±20 мм», а не «превышает допуск " +
                          "на 25 мм» (в сводке даны сами отклонения, а не величина превышения).");
            if (d.Obj != "") sb.AppendLine("Объект: " + d.Obj);
            sb.AppendLine($"Всего проверено: {d.Total}, в допуске: {d.Total - d.Exceed}, превышений: {d.Exceed}.");
            sb.AppendLine("СВОДКА:");
            sb.AppendLine(Summary(d));
            var c = new OllamaClient(d.OllamaUrl);
            // Code after this await only builds strings and does not touch AutoCAD objects, so
            // continuing on another thread is harmless.
            string resp = await c.ChatAsync(d.Model, SystemPrompt, sb.ToString(), json: true).ConfigureAwait(false);
            string vyvod = MiniJson.Str(OllamaClient.ExtractObject(resp), "vyvod");
            if (vyvod == "")
                throw new InvalidOperationException("Модель не вернула вывод. Ответ: " +
                    (resp.Length > 300 ? resp.Substring(0, 300) + "..." : resp));
            return vyvod;
        }

        // --- документ ---

        private static void Build(DocxWriter w, Data d)
        {
            // Document order: title, date, object and contractor lines, overall totals, one
            // numbered section per kind with a table and totals, the conclusion, the appendix note
            // and the signature block.
            w.Paragraph("ЗАКЛЮЧЕНИЕ", true, DocxWriter.Align.Center, 14, 0);
            w.Paragraph("по результатам исполнительной геодезической съёмки", true, DocxWriter.Align.Center, 0, 2);
            w.Paragraph(d.Date, false, DocxWriter.Align.Right, 0, 8);
            if (d.Obj != "") Line(w, "Объект:", d.Obj, 3);
            if (d.Org != "") Line(w, "Исполнитель:", d.Org, 3);
            Line(w, "Проверено параметров:", $"{d.Total}, в допуске {d.Total - d.Exceed}, превышений допуска {d.Exceed}", 8);
            int sec = 1;
            foreach (var st in d.Stats)
            {
                // Sections are numbered only for kinds present, so they run 1, 2, 3 with no gaps.
                w.Paragraph($"{sec++}. {KindTitle(st.Kind)} (допуск {st.TolText} мм)", true, DocxWriter.Align.Left, 0, 3);
                // Each row shows the kind's common tolerance, and compliance follows the mark's
                // Exceed flag.
                var rows = new List<string[]> { new[] { "№ п/п", "Точка", "Отклонение, мм", "Допуск, мм", "Соответствие" } };
                int i = 1;
                foreach (var m in st.Marks)
                    rows.Add(new[] { (i++).ToString(CultureInfo.InvariantCulture),
                        m.Point == "" ? "-" : m.Point, Val(m), st.TolText,
                        m.Exceed ? "превышение" : "в допуске" });
                w.Table(rows, new double[] { 15, 30, 40, 40, 40 }, true, true,
                    new[] { DocxWriter.Align.Center, DocxWriter.Align.Center, DocxWriter.Align.Center,
                            DocxWriter.Align.Center, DocxWriter.Align.Center });
                // The same percentage formula as Summary, guarded against division by zero for an
                // empty group.
                double pct = st.Count == 0 ? 0 : 100.0 * (st.Count - st.ExceedCount) / st.Count;
                string itog = $"Итого: {st.Count}, в допуске {st.Count - st.ExceedCount} ({pct:0}%), " +
                              $"превышений {st.ExceedCount}.";
                var maxMark = st.MaxMark;
                if (maxMark != null) itog += " Наибольшее отклонение " + Mm(maxMark.ValuesMm.Max(v => Math.Abs(v))) + " мм" +
                                        (maxMark.Point != "" ? " (точка " + maxMark.Point + ")." : ".");
                w.Paragraph(itog, false, DocxWriter.Align.Left, 0, 8);
            }
            w.Paragraph("Вывод", true, DocxWriter.Align.Left, 0, 3);
            // An empty conclusion, such as one cleared in the form, falls back to the template
            // text so the section is never blank.
            w.Paragraph(d.Conclusion != "" ? d.Conclusion : TemplateConclusion(d),
                false, DocxWriter.Align.Both, 0, 12, first: 10);
            w.Paragraph("Приложение: исполнительная схема (отклонения, превышающие допуск, выделены красным).",
                false, DocxWriter.Align.Left, 0, 16);
            // Two-row borderless signature table; with no author on file, a blank line is left for
            // a handwritten name.
            w.Table(new List<string[]> { new[] { "Составил", "_______________",
                d.Author != "" ? d.Author : "______________________" }, new[] { "", "(подпись)", "" } },
                new double[] { 50, 45, 70 }, false, false,
                new[] { DocxWriter.Align.Left, DocxWriter.Align.Center, DocxWriter.Align.Left });
        }

        /// <summary>
        /// Writes one paragraph with a bold label and the plain value after a space; after is the
        /// spacing after the paragraph.
        /// </summary>
        private static void Line(DocxWriter w, string label, string value, int after = 3)
        {
            w.Paragraph(new[] { new DocxWriter.Run(label + " ", true), new DocxWriter.Run(value) },
                DocxWriter.Align.Left, after: after);
        }
    }
}
