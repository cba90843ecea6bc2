/*
 * Collects earthwork volume totals from MText labels in the current space and turns them into a
 * Word statement with an explanatory note. Run reads the totals through ReadResults, which prefers
 * the record stored in the drawing database and falls back to parsing label text. It then shows
 * them in a dialog that can ask a local Ollama model for the note or fill it from Template, and on
 * OK it writes the document with Build. Summary is the shared plain-text view used by both the
 * dialog and the prompt, and Data carries the values between these steps.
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
    /// Отчёт по расчётам объёма и картограммам земляных работ: итоги считает палитра
    /// «Объёмы» / картограмма и записывает надписи на слоях OBEM_ИТОГО и
    /// KARTOGRAMMA_..._ИТОГО. Команда читает эти итоги с чертежа и формирует
    /// собственный docx-ведомость: таблица объёмов (выемка / насыпь / баланс) плюс
    /// пояснительная записка (локальная модель Ollama или шаблон). Собственных расчётов
    /// модель не проводит: объёмы и площади берутся из итогов на чертеже.
    /// </summary>
    public class VolumeReportCommands
    {
        public const string CmdVolReport = "GEODESAIVOLREPORT";

        public const string HelpDescription = "Отчёт по объёмам: итоги расчётов объёма и картограмм с чертежа - в ведомость Word (выемка, насыпь, баланс, площади), пояснительную записку пишет локальная модель (Ollama) или шаблон";
        public const string HelpCommands = "ОТЧЕТОБЪЕМОВ / VOLREPORT (" + CmdVolReport + ")";

        /// <summary>Загрузочное сообщение команды.</summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }

        /// <summary>
        /// Captures an optional minus, digits and an optional fraction after a dot or comma, e.g.
        /// "-12,5" or "340.25"; no exponent or digit grouping is matched.
        /// </summary>
        const string Num = @"(-?\d+(?:[.,]\d+)?)";

        /// <summary>Сколько итогов взято из базы чертежа (последний проход Run).</summary>
        internal static int LastFromBase;

        [CommandMethod(CmdVolReport), CommandMethod("ОТЧЕТОБЪЕМОВ"), CommandMethod("VOLREPORT")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // ReadResults also resets and fills LastFromBase, which the message below reads right
            // after this call.
            var d = new Data { Calcs = ReadResults(db) };
            if (d.Calcs.Count == 0)
            {
                ed.WriteMessage("\nВ чертеже нет итогов расчёта объёмов (надписи на слоях OBEM_ИТОГО" +
                    " или KARTOGRAMMA_..._ИТОГО). Сначала посчитайте объём или постройте картограмму в палитре «Объёмы» - отчёт не составлен.");
                return;
            }
            // The date is today's, in day.month.year form, and also becomes part of the output
            // file name.
            d.Obj = AiTextForm.CardObject(db);
            d.Author = CardStore.Get(db, "R1_NAME");
            d.Date = DateTime.Today.ToString("dd.MM.yyyy");
            d.OutDir = AiTextForm.DefaultOutDir();
            d.Model = AiTextForm.LoadModel();
            // The label count is derived as total minus base count, e.g. 5 totals with 3 from the
            // database report 2 by labels.
            ed.WriteMessage($"\n[ОТЧЁТ ПО ОБЪЁМАМ] Найдено итогов расчётов: {d.Calcs.Count} " +
                $"(из базы чертежа: {LastFromBase}, по надписям: {d.Calcs.Count - LastFromBase}).");

            // The AI callback copies the dialog's model and object into d first, because
            // AiTextAsync builds its prompt from d; the template callback ignores its argument
            // because Template does not use the object name.
            var form = new AiTextForm("Отчёт по объёмам земляных работ",
                "Итоги расчётов с чертежа (считала палитра «Объёмы»):",
                Summary(d), d.Obj, "", d.Model, d.OllamaUrl, d.OutDir,
                async (model, obj) => { d.Model = model; d.Obj = obj; return await AiTextAsync(d); },
                obj => Template(d), "Пояснительная записка:",
                "Написать записку (ИИ)", "Сохранить отчёт (Word)");
            bool ok = form.ShowModal();
            // Saved before the result is checked, so the model chosen in the dialog is kept even
            // after Cancel.
            AiTextForm.SaveModel(form.Model);
            if (!ok) { ed.WriteMessage("\nОтменено."); return; }
            // Dialog values replace those in d because Build reads the object, the note text and
            // the directory from it.
            d.Obj = form.Obj;
            d.Text = form.ResultText;
            d.OutDir = form.OutDir;
            try
            {
                Directory.CreateDirectory(d.OutDir);
                string path = AiTextForm.FreePath(d.OutDir, "Ведомость объёмов земляных работ от " + d.Date);
                var w = new DocxWriter();
                Build(w, d);
                w.Save(path);
                ed.WriteMessage("\n[ОТЧЁТ ПО ОБЪЁМАМ] Готово: " + path);
                // Opening Explorer on the saved file is best-effort; a failure here is swallowed,
                // so it is not reported as a failed save.
                try { Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { }
            }
            catch (System.Exception ex)
            {
                // Directory, build and save errors are reported both in the command line and in a
                // warning box, and are not rethrown.
                ed.WriteMessage("\nОтчёт не сохранён: " + ex.Message);
                GeoMessage.Warning("Отчёт не сохранён:\n" + ex.Message);
            }
        }

        // ---------------- данные ----------------

        internal sealed class Calc
        {
            public string Kind = "";      // "Расчёт объёма" | "Картограмма «имя»"
            public string From = "";      // пара поверхностей: начальная
            public string To = "";        //  … и конечная
            /// <summary>
            /// null means the value is absent; V and N print it as "-", and the text branches add
            /// no row when both cut and fill are null.
            /// </summary>
            public double? Cut, Fill, Balance;            // м³
            public double? CutArea, FillArea;             // м²
            public double? CutAvgH, FillAvgH;             // средняя высота выемки / насыпи, м
            public string Extra = "";     // шаг / угол картограммы
        }

        internal sealed class Data
        {
            public List<Calc> Calcs = new();
            public string Obj = "", Author = "", Date = "";
            public string Text = "";
            public string Model = "";
            public string OllamaUrl = "http://127.0.0.1:11434";
            public string OutDir = "";
        }

        /// <summary>
        /// Returns the first capture of the first case-insensitive match as an invariant double, or
        /// null if nothing matches; e.g. "Выемка: объём 12,5" with the cut volume pattern gives
        /// 12.5.
        /// </summary>
        static double? Get(string text, string pattern)
        {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            return m.Success ? double.Parse(m.Groups[1].Value.Replace(',', '.'),
                CultureInfo.InvariantCulture) : (double?)null;
        }

        /// <summary>
        /// Читает итоги расчётов с текущего пространства: надписи MText на слое OBEM_ИТОГО
        /// и на слоях картограмм (KARTOGRAMMA_..._ИТОГО). Сначала берётся запись из базы
        /// чертежа, для надписей без такой записи - разбор текста надписи.
        /// </summary>
        internal static List<Calc> ReadResults(Database db)
        {
            // Reset on every pass so the count covers only this call.
            LastFromBase = 0;
            var list = new List<Calc>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Only the current space is scanned, so totals placed in any other space are not
                // found.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    // The DXF class name is checked on the ObjectId, so non-MText entities are
                    // never opened.
                    if (!id.ObjectClass.DxfName.Equals("MTEXT", StringComparison.OrdinalIgnoreCase)) continue;
                    var mt = (MText)tr.GetObject(id, OpenMode.ForRead);
                    string layer = mt.Layer ?? "";
                    // CRLF becomes LF so the cartogram surface pattern sees a single line break;
                    // without Singleline, "." never crosses a line, so each pattern below has to
                    // match within one line of the label.
                    string t = (mt.Text ?? "").Replace("\r\n", "\n");
                    bool isVolumeTotal = layer.Equals("OBEM_ИТОГО", StringComparison.OrdinalIgnoreCase);
                    // Both ends are required, case-insensitively: KARTOGRAMMA_A_ИТОГО qualifies,
                    // KARTOGRAMMA_A does not.
                    bool isCart = layer.StartsWith("KARTOGRAMMA_", StringComparison.OrdinalIgnoreCase)
                                  && layer.EndsWith("_ИТОГО", StringComparison.OrdinalIgnoreCase);
                    if (!isVolumeTotal && !isCart) continue;

                    // Надёжнее - запись из базы чертежа; старые надписи без записи - парсинг строк
                    ProjectData.VolumeRec rec = ProjectData.TryGetVolume(tr, mt);
                    // A stored record wins over the label text; the two text branches run only
                    // when no record exists.
                    if (rec != null)
                    {
                        // картограмма без единой ячейки выемки/насыпи всё равно содержательная — не отбрасываем её
                        var cc = new Calc();
                        cc.Kind = rec.Kind == "cartogram" ? (rec.Name != "" ? "Картограмма «" + rec.Name + "»" : "Картограмма") : "Расчёт объёма";
                        cc.From = rec.From; cc.To = rec.To;
                        cc.Cut = rec.Cut; cc.Fill = rec.Fill; cc.Balance = rec.Balance;
                        cc.CutArea = rec.CutArea; cc.FillArea = rec.FillArea;
                        // Average height is volume divided by area, and only for areas above 1e-9
                        // m²; e.g. a cut of 150 m³ over 60 m² gives 2.5 m. Otherwise it stays null
                        // and prints as "-".
                        if (rec.CutArea.HasValue && rec.CutArea.Value > 1e-9) cc.CutAvgH = rec.Cut / rec.CutArea.Value;
                        if (rec.FillArea.HasValue && rec.FillArea.Value > 1e-9) cc.FillAvgH = rec.Fill / rec.FillArea.Value;
                        // Step and angle use "0.##", so a 5 m step at 12.5° reads "Шаг 5 м, угол
                        // 12.5°".
                        if (rec.Kind == "cartogram")
                            cc.Extra = $"Шаг {rec.Step.ToString("0.##", CultureInfo.InvariantCulture)} м, угол {rec.AngleDeg.ToString("0.##", CultureInfo.InvariantCulture)}°";
                        else {
                            // For a volume calculation with no area, a cut or fill of at most 1e-6
                            // m³ becomes absent instead of zero; cartograms keep their zeros.
                            if (!rec.CutArea.HasValue && rec.Cut <= 1e-6) cc.Cut = null;
                            if (!rec.FillArea.HasValue && rec.Fill <= 1e-6) cc.Fill = null;
                        }
                        // Records are added even when they have no volumes at all, unlike rows
                        // from the text branches.
                        list.Add(cc); LastFromBase++;
                    }
                    else if (isVolumeTotal)
                    {
                        // не занесено в базу чертежа
                        var c = new Calc { Kind = "Расчёт объёма" };
                        // Surface names come from «…» before "(начальная)" and «…» before
                        // "(конечная)", and both must be on one line.
                        var m = Regex.Match(t, "«(.*?)»\\s*\\(начальная\\).*?«(.*?)»\\s*\\(конечная\\)");
                        if (m.Success) { c.From = m.Groups[1].Value; c.To = m.Groups[2].Value; }
                        // Area must follow "Выемка:" with only whitespace between, while average
                        // height and volume may come later on the same line; e.g. "Выемка: площадь
                        // 60, средняя высота 2.5, объём 150" fills all three.
                        c.CutArea = Get(t, @"Выемка:\s*площадь\s*" + Num);
                        c.CutAvgH = Get(t, @"Выемка:.*?средняя высота\s*" + Num);
                        c.Cut = Get(t, @"Выемка:.*?объём\s*" + Num);
                        c.FillArea = Get(t, @"Насыпь:\s*площадь\s*" + Num);
                        c.FillAvgH = Get(t, @"Насыпь:.*?средняя высота\s*" + Num);
                        c.Fill = Get(t, @"Насыпь:.*?объём\s*" + Num);
                        // Anything between "Баланс" and the first colon is skipped, e.g. "Баланс
                        // (насыпь − выемка): -20" yields -20.
                        c.Balance = Get(t, @"Баланс[^:]*:\s*" + Num);
                        if (c.Cut != null || c.Fill != null)
                        {
                            // A missing balance is derived as fill minus cut, with absent values
                            // taken as 0; e.g. fill 80 and cut 100 give -20, the same sign as in
                            // the report columns.
                            if (c.Balance == null) c.Balance = (c.Fill ?? 0) - (c.Cut ?? 0);
                            list.Add(c);
                        }
                    }
                    else
                    {
                        var c = new Calc();
                        var m = Regex.Match(t, @"Картограмма\s*«(.*?)»");
                        c.Kind = m.Success ? "Картограмма «" + m.Groups[1].Value + "»" : "Картограмма";
                        // The pattern needs a preceding line break, so surfaces are never read
                        // from the first line; e.g. "Рельеф (стартовая) / Проект (конечная)" on a
                        // later line gives From "Рельеф" and To "Проект".
                        m = Regex.Match(t, @"\n\s*(.*?)\s*\(стартовая[^)]*\)\s*/\s*(.*?)\s*\(конечная");
                        if (m.Success) { c.From = m.Groups[1].Value.Trim(); c.To = m.Groups[2].Value.Trim(); }
                        // Extra takes the rest of the line from the first "Шаг" onward.
                        m = Regex.Match(t, @"Шаг\s*[^\n]*");
                        if (m.Success) c.Extra = m.Value.Trim();
                        // Here the number must follow "Насыпь:" directly, and no areas are parsed,
                        // so these rows never reach the area table in Build.
                        c.Fill = Get(t, @"Насыпь:\s*" + Num);
                        c.Cut = Get(t, @"Выемка:\s*" + Num);
                        c.Balance = Get(t, @"Баланс[^:]*:\s*" + Num);
                        if (c.Cut != null || c.Fill != null) list.Add(c);
                    }
                }
            }
            return list;
        }

        // ---------------- текст ----------------

        static string V(double? v, string fmt = "0.###")
            => v == null ? "-" : v.Value.ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>
        /// Empty only when both surfaces are empty; a single missing name is shown as «».
        /// </summary>
        static string Pair(Calc c) => c.From != "" || c.To != "" ? $"«{c.From}» → «{c.To}»" : "";

        /// <summary>
        /// Builds one numbered line per calculation with values in invariant dot format, plus a
        /// duplicate warning; the result is shown in the dialog and sent to the model.
        /// </summary>
        internal static string Summary(Data d)
        {
            var sb = new StringBuilder();
            int i = 1;
            foreach (var c in d.Calcs)
            {
                sb.Append($"{i++}. {c.Kind}");
                if (Pair(c) != "") sb.Append($", {Pair(c)} (начальная → конечная)");
                if (c.Extra != "") sb.Append($", {c.Extra}");
                sb.Append($": выемка {V(c.Cut)} м³, насыпь {V(c.Fill)} м³, баланс (насыпь − выемка) {V(c.Balance)} м³");
                if (c.CutArea != null) sb.Append($"; площадь выемки {V(c.CutArea, "0.##")} м², средняя глубина {V(c.CutAvgH, "0.##")} м");
                if (c.FillArea != null) sb.Append($"; площадь насыпи {V(c.FillArea, "0.##")} м², средняя высота {V(c.FillAvgH, "0.##")} м");
                sb.AppendLine(".");
            }
            // Duplicates are calculations with exactly the same pair string, whatever their kind;
            // calculations without surfaces are never grouped.
            var dup = d.Calcs.Where(c => Pair(c) != "").GroupBy(c => Pair(c)).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dup.Count > 0)
                sb.AppendLine("Внимание: одна и та же пара поверхностей посчитана несколько раз (" + string.Join(", ", dup) + ") - это повторные расчёты одного объёма, складывать их нельзя.");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Fallback note, used by the dialog's template button and by Build when the dialog
        /// returned no text.
        /// </summary>
        internal static string Template(Data d)
        {
            var parts = new List<string>();
            foreach (var c in d.Calcs)
            {
                string pair = c.Kind + (Pair(c) != "" ? " " + Pair(c) : "");
                // The tolerance is 1e-6 m³ either way; e.g. a balance of -20 gives the surplus
                // wording, with V(-Balance) printing 20, while 0.0000005 counts as balanced.
                string bal = c.Balance == null ? ""
                    : c.Balance.Value > 1e-6 ? "; насыпь превышает выемку на " + V(c.Balance) + " м³ - потребуется завоз грунта"
                    : c.Balance.Value < -1e-6 ? "; выемка превышает насыпь на " + V(-c.Balance) + " м³ - излишек грунта подлежит вывозу или использованию на объекте"
                    : "; объёмы выемки и насыпи сбалансированы";
                parts.Add($"{pair}: выемка {V(c.Cut)} м³, насыпь {V(c.Fill)} м³{bal}.");
            }
            return "Объёмы земляных работ определены по цифровым моделям поверхностей (TIN) методом сравнения начальной и конечной поверхностей. "
                 + string.Join(" ", parts)
                 + " Объёмы приведены в плотном теле, без учёта коэффициентов разрыхления и остаточного разрыхления грунта.";
        }

        /// <summary>
        /// Asks for a JSON-only answer, to match json: true in the chat call and the extraction of
        /// the key "zapiska".
        /// </summary>
        const string SystemPrompt =
            "Ты - инженер-геодезист, готовишь отчёт по объёмам земляных работ (строительство, Российская Федерация). " +
            "Пишешь на русском языке официально-деловым стилем. Используешь ТОЛЬКО числа и факты из запроса, " +
            "ничего не придумываешь и не пересчитываешь. Отвечаешь строго JSON-объектом без пояснений.";

        internal static async Task<string> AiTextAsync(Data d)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Составь «Пояснительную записку» к ведомости объёмов земляных работ по итогам ниже.");
            sb.AppendLine("Верни JSON-объект с одним ключом \"zapiska\": 4-7 предложений.");
            sb.AppendLine("Что должно быть: чем определены объёмы (сравнение начальной и конечной цифровых моделей поверхностей, TIN; начальная - исходный рельеф, конечная - проектный/фактический); итоги по каждому расчёту (выемка, насыпь, баланс); вывод по балансу: если выемка больше насыпи - излишек грунта (вывоз или использование на объекте), если насыпь больше - недостаток (завоз); оговорка, что объёмы в плотном теле без коэффициентов разрыхления. Если одна пара поверхностей посчитана несколько раз - это один и тот же объём, не складывай. Числа бери ровно из итогов.");
            if (d.Obj != "") sb.AppendLine("Объект: " + d.Obj);
            sb.AppendLine("ИТОГИ:"); sb.AppendLine(Summary(d));
            var ai = new OllamaClient(d.OllamaUrl);
            // The continuation may run off the UI thread; only string handling follows the await.
            string json = await ai.ChatAsync(d.Model, SystemPrompt, sb.ToString(), json: true).ConfigureAwait(false);
            string z = MiniJson.Str(OllamaClient.ExtractObject(json), "zapiska");
            // An empty or missing "zapiska" throws, quoting at most the first 300 characters of
            // the raw answer, followed by "..." when it was cut.
            if (z == "") throw new InvalidOperationException("Модель не вернула текст. Ответ: " + (json.Length > 300 ? json.Substring(0, 300) + "..." : json));
            return z;
        }

        // ---------------- документ ----------------

        static string N(double? v, string fmt = "0.###") =>
              v == null ? "-"
            : v.Value.ToString(fmt, CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>
        /// Writes the title, date and object, the volume table, an optional area table, the note
        /// and the signature block, in that order; numbers go through N, which uses a decimal
        /// comma, e.g. 1234.5 becomes "1234,5".
        /// </summary>
        static void Build(DocxWriter w, Data d)
        {
            w.Paragraph("ВЕДОМОСТЬ", true, DocxWriter.Align.Center, 14, 0);
            w.Paragraph("объёмов земляных работ", true, DocxWriter.Align.Center, 0, 2);
            w.Paragraph(d.Date, align: DocxWriter.Align.Right, size: 0, after: 8);
            if (d.Obj != "")
                w.Paragraph(new[] { new DocxWriter.Run("Объект: ", bold: true), new DocxWriter.Run(d.Obj) }, after: 8);

            // The six header cells match the six widths and six alignments passed to Table below.
            var rows = new List<string[]> { new[] { "№ п/п", "Расчёт", "Поверхности (начальная → конечная)", "Выемка, м³", "Насыпь, м³", "Баланс (насыпь − выемка), м³" } };
            int n = 1;
            foreach (var c in d.Calcs)
                rows.Add(new[] { (n++).ToString(CultureInfo.InvariantCulture), c.Kind + (c.Extra != "" ? "\n" + c.Extra : ""), Pair(c),
                                 N(c.Cut), N(c.Fill), N(c.Balance) });
            w.Table(rows, new double[] { 12, 38, 45, 22, 22, 26 }, true, true,
                new[] { DocxWriter.Align.Center, DocxWriter.Align.Left, DocxWriter.Align.Left,
                        DocxWriter.Align.Right, DocxWriter.Align.Right, DocxWriter.Align.Right }, 11);

            // The second table appears only when some calculation has an area, which only database
            // records and parsed volume labels can supply.
            var withArea = d.Calcs.Where(c => c.CutArea != null || c.FillArea != null).ToList();
            if (withArea.Count > 0)
            {
                w.Paragraph("Площади и средние высоты (по расчёту объёма)", true, after: 3);
                rows = new List<string[]> { new[] { "Поверхности", "Площадь выемки, м²", "Средняя глубина выемки, м", "Площадь насыпи, м²", "Средняя высота насыпи, м" } };
                // Rows are identified only by the surface pair, so a calculation without surfaces
                // gets an empty first cell.
                foreach (var c in withArea) rows.Add(new[] { Pair(c), N(c.CutArea, "0.##"), N(c.CutAvgH, "0.##"), N(c.FillArea, "0.##"), N(c.FillAvgH, "0.##") });
                w.Table(rows, new double[] { 45, 30, 30, 30, 30 }, true, true,
                    new[] { DocxWriter.Align.Left, DocxWriter.Align.Right, DocxWriter.Align.Right, DocxWriter.Align.Right, DocxWriter.Align.Right }, 11);
            }

            w.Paragraph("Пояснительная записка", true, after: 3);
            // An empty note falls back to Template, so the document always contains a note.
            w.Paragraph(d.Text != "" ? d.Text : Template(d), false, DocxWriter.Align.Both, 0, 16, false, 10);
            w.Table(new List<string[]> { new[] { "Составил", "_______________", d.Author != "" ? d.Author : "______________________" },
                            new[] { "", "(подпись)", "" } }, new double[] { 50, 45, 70 }, false, false,
                new[] { DocxWriter.Align.Left, DocxWriter.Align.Center, DocxWriter.Align.Left }, 0);
        }
    }
}
