/*
 * Builds a coordinate catalogue from selected AutoCAD POINT entities. Run reads each point's
 * position and its number and code from xdata, sorts the points by number, and calls Check. Check
 * fills the shared Data object with counts of unnumbered points, duplicate numbers, points that
 * coincide in plan, and elevation outliers. Summary turns those results into text for AiTextForm,
 * where notes come from a local Ollama model (AiNotesAsync) or from TemplateNotes. Build then
 * writes everything to a Word file. Check must run before Summary, TemplateNotes and AiNotesAsync,
 * because all three only read the lists it fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// Каталог координат.
    /// Построен на общей рамке AiTextForm: команда выбирает точки POINT с номерами, выводит координаты и высоты
    /// и проверяет набор - нет номера, повторяющиеся номера, точки, совпадающие в плане, отметки,
    /// резко отличающиеся от соседних (остаток от медианы отметок 6 ближайших соседей,
    /// порог 7.413 x MAD, но не меньше 10 см).
    /// Считает только программа. Модель (Ollama) или шаблон пишут примечания к итоговому документу.
    /// </summary>
    public class CatalogCommands
    {
        public const string CmdCatalog = "GEODESAICATALOG";
        public const string HelpDescription = "Каталог координат: выбранные точки в таблицу Word (номер, X, Y, H, код) с проверкой набора - нет номера, повторы, совпадающие точки, подозрительные отметки; примечания пишет локальная модель (Ollama) или шаблон";
        public const string HelpCommands = "КАТАЛОГТОЧЕК / POINTCATALOG (GEODESAICATALOG)";
        /// <summary>
        /// Sent as the system message in AiNotesAsync; it demands a bare JSON object, which matches
        /// the "notes" key parsed from the reply.
        /// </summary>
        private const string SystemPrompt = "Ты - инженер-геодезист, проверяешь каталог координат перед выдачей (строительство, Российская Федерация). Пишешь на русском языке коротко и по делу. Используешь ТОЛЬКО факты и числа из запроса, ничего не придумываешь. Отвечаешь строго JSON-объектом без пояснений.";
        /// <summary>
        /// With a null editor the null-conditional call prints nothing.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }

        // ------------------ данные ------------------

        internal sealed class Pt { public double X, Y, H; public string Name = "", Code = ""; }

        /// <summary>
        /// Shared state passed from Run through Check, Summary, the note generators and Build;
        /// HasIssues is derived only from the four check results, so it is meaningful only after
        /// Check.
        /// </summary>
        internal sealed class Data
        {
            public List<Pt> Points = new List<Pt>();
            public int NoName;
            public List<string> Duplicates = new List<string>();     // номера, которые встречаются у нескольких точек
            public List<string> Coincident = new List<string>();     // "A и B (dH N мм)"
            public List<string> Outliers = new List<string>();       // "A: H ..., от соседних +X м"
            public string Obj = "", Sk = "", Sv = "", Author = "", Date = "", Notes = "";
            public string Model = "", OllamaUrl = "http://127.0.0.1:11434", OutDir = "";
            public bool HasIssues => NoName > 0 || Duplicates.Count > 0 || Coincident.Count > 0 || Outliers.Count > 0;
        }

        // ------------------ команда ------------------

        [CommandMethod(CmdCatalog), CommandMethod("КАТАЛОГТОЧЕК"), CommandMethod("POINTCATALOG")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // A null or empty selection ends the command before any Data is built.
            var ids = AiDocsCommands.SelectPoints(ed, db, "Точки для каталога", "Слои точек для каталога");
            if (ids == null || ids.Count == 0) { ed.WriteMessage("\nТочки не выбраны - каталог не составлен."); return; }

            Data d = new Data();
            d.Points = Read(db, ids);
            // Read skips every id that is not a DBPoint, so a non-empty selection can still
            // produce an empty list; the later Min/Max calls in Summary need at least one point.
            if (d.Points.Count == 0) { ed.WriteMessage("\nСреди выбранного нет точек POINT - каталог не составлен."); return; }
            // Unnumbered points have an empty Name and are ordered by NaturalCompare like any
            // other name.
            d.Points.Sort((a, b) => AiDocsCommands.NaturalCompare(a.Name, b.Name));
            // Must precede the dialog, since Summary(d) is computed once when the form is created.
            Check(d);

            d.Obj = AiTextForm.CardObject(db);
            d.Author = CardStore.Get(db, "R1_NAME");
            d.Date = DateTime.Today.ToString("dd.MM.yyyy");
            // Any registry failure is swallowed; Sk and Sv then stay empty and Build simply omits
            // those header lines.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\zenroZo\AiDocs"))
                {
                    d.Sk = key?.GetValue("sk") as string ?? "";
                    d.Sv = key?.GetValue("sv") as string ?? "";
                }
            }
            catch { }
            d.OutDir = AiTextForm.DefaultOutDir();
            d.Model = AiTextForm.LoadModel();
            ed.WriteMessage($"\n[КАТАЛОГ] Точек: {d.Points.Count}.{(d.HasIssues ? " Есть замечания - см. окно." : " Замечаний нет.")}");

            // The AI callback copies the form's current model and object into d before generating,
            // so the prompt uses the edited object; the template callback ignores its obj
            // argument.
            var dlg = new AiTextForm(
                "Каталог координат",
                "Проверка набора точек (считает программа):", Summary(d),
                d.Obj, "", d.Model, d.OllamaUrl, d.OutDir,
                (model, obj) => { d.Model = model; d.Obj = obj; return AiNotesAsync(d); },
                obj => TemplateNotes(d),
                "Примечания:", "Написать примечания (ИИ)", "Сохранить каталог (Word)");
            bool ok = dlg.ShowModal();
            // The chosen model is stored even when the dialog is cancelled.
            AiTextForm.SaveModel(dlg.Model);
            if (!ok) { ed.WriteMessage("\nОтменено."); return; }
            // Values edited in the dialog replace the defaults before the document is built.
            d.Obj = dlg.Obj;
            d.Notes = dlg.ResultText;
            d.OutDir = dlg.OutDir;

            try
            {
                Directory.CreateDirectory(d.OutDir);
                string path = AiTextForm.FreePath(d.OutDir, "Каталог координат от " + d.Date);
                var w = new AiDocs.DocxWriter();
                Build(w, d);
                w.Save(path);
                ed.WriteMessage("\n[КАТАЛОГ] Готово: " + path);
                // Failure to open Explorer is ignored so an already saved catalogue is not
                // reported as unsaved.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            }
            catch (System.Exception ex)
            {
                // Any failure in creating the folder, building or saving is reported both in the
                // command line and in a warning box.
                ed.WriteMessage("\nКаталог не сохранён: " + ex.Message);
                GeoMessage.Warning("Каталог не сохранён:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads each id in an open-close transaction that is never committed. AutoCAD X (east)
        /// becomes catalogue Y and AutoCAD Y (north) becomes catalogue X, following the geodetic
        /// convention. Xdata element 0 is the application name; element 1 is taken as the number
        /// and element 2 as the code, each only if it is an ASCII string. Both are trimmed. A point
        /// without such xdata keeps an empty number and code.
        /// </summary>
        internal static List<Pt> Read(Database db, List<ObjectId> ids)
        {
            var list = new List<Pt>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ids)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is DBPoint p)) continue;
                    var pt = new Pt { X = p.Position.Y, Y = p.Position.X, H = p.Position.Z };   // восток -> Y, север -> X
                    using (ResultBuffer rb = p.GetXDataForApplication(CardStore.PointXdataApp))
                    {
                        TypedValue[] v = rb?.AsArray();
                        if (v != null && v.Length > 1 && v[1].TypeCode == (int)DxfCode.ExtendedDataAsciiString) pt.Name = Convert.ToString(v[1].Value).Trim();
                        if (v != null && v.Length > 2 && v[2].TypeCode == (int)DxfCode.ExtendedDataAsciiString) pt.Code = Convert.ToString(v[2].Value).Trim();
                    }
                    list.Add(pt);
                }
            }
            return list;
        }

        /// <summary>
        /// Display form of a number: an empty name is shown as "б/н" in summaries and the table.
        /// </summary>
        static string Nm(Pt p) { return p.Name == "" ? "б/н" : p.Name; }
        /// <summary>
        /// Three decimals (millimetres) with an invariant dot, used in the check summary and
        /// outlier text.
        /// </summary>
        static string F3(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }

        /// <summary>Проверки набора точек - то, что считает программа.</summary>
        internal static void Check(Data d)
        {
            var pts = d.Points;
            d.NoName = pts.Count(p => p.Name == "");
            // Only numbered points are grouped, by exact string match; each entry carries the
            // repeat count, for example "12 (3 раза)".
            d.Duplicates = pts.Where(p => p.Name != "").GroupBy(p => p.Name).Where(g => g.Count() > 1).Select(g => $"{g.Key} ({g.Count()} раза)").ToList();

            // совпадающие точки в плане (до 5 мм): поиск по сетке с ячейкой 1 м
            var grid = new Dictionary<(long, long), List<int>>();
            // Buckets point indices into 1 m cells keyed by the floor of X and Y.
            for (int i = 0; i < pts.Count; i++)
            {
                var key = ((long)Math.Floor(pts[i].X), (long)Math.Floor(pts[i].Y));
                if (!grid.TryGetValue(key, out var lst)) grid[key] = lst = new List<int>();
                lst.Add(i);
            }
            for (int i = 0; i < pts.Count; i++)
            {
                long cx = (long)Math.Floor(pts[i].X), cy = (long)Math.Floor(pts[i].Y);
                // The 5 mm tolerance is far smaller than the cell, so any close pair lies in the
                // same or an adjacent cell. For example, X 10.998 and 11.002 land in cells 10 and
                // 11 and are found through the neighbour scan. The test is per axis (a 10 mm
                // square), j > i reports each pair once, and dH is given in whole millimetres.
                for (long kx = cx - 1; kx <= cx + 1; kx++)
                    for (long ky = cy - 1; ky <= cy + 1; ky++)
                        if (grid.TryGetValue((kx, ky), out var lst))
                            foreach (int j in lst)
                                if (j > i && Math.Abs(pts[i].X - pts[j].X) <= 0.005 && Math.Abs(pts[i].Y - pts[j].Y) <= 0.005)
                                    d.Coincident.Add($"{Nm(pts[i])} и {Nm(pts[j])} (dH {Math.Abs(pts[i].H - pts[j].H) * 1000:0} мм)");
            }

            // отметки, резко отличающиеся от соседних: остаток от медианы отметок 6 ближайших точек
            if (pts.Count >= 8)
            {
                var res = new double[pts.Count];
                for (int i = 0; i < pts.Count; i++)
                {
                    // For every point, squared plan distances to all other points are sorted
                    // (quadratic in the point count), and the heights of the six nearest are taken
                    // in ascending order.
                    var near = pts.Select((p, j) => (j, dd: (p.X - pts[i].X) * (p.X - pts[i].X) + (p.Y - pts[i].Y) * (p.Y - pts[i].Y)))
                        .Where(t => t.j != i).OrderBy(t => t.dd).Take(6).Select(t => pts[t.j].H).OrderBy(h => h).ToList();
                    // With at least 8 points there are always six neighbours, so the median is the
                    // mean of the 3rd and 4th heights. For example, 10.1, 10.2, 10.2, 10.3, 10.4
                    // and 15.0 give 10.25.
                    double ref6 = near.Count % 2 == 1 ? near[near.Count / 2] : (near[near.Count / 2 - 1] + near[near.Count / 2]) / 2;
                    res[i] = pts[i].H - ref6;
                }
                var sorted = res.Select(Math.Abs).OrderBy(v => v).ToList();
                // Median of absolute residuals; with an even count this takes the upper middle
                // value (index Count/2).
                double mad = sorted[sorted.Count / 2];
                // 7.413 equals 5 × 1.4826, the usual factor scaling MAD to a standard deviation.
                // The 0.10 m floor keeps a very uniform set from flagging centimetre noise: MAD
                // 0.01 gives 0.074, which is raised to 0.10, while MAD 0.03 gives 0.222.
                double thr = Math.Max(0.10, 7.413 * mad);
                // Only a "+" is prefixed explicitly, because negative residuals already format
                // with their minus sign.
                for (int i = 0; i < pts.Count; i++)
                    if (Math.Abs(res[i]) > thr)
                        d.Outliers.Add($"{Nm(pts[i])}: H {F3(pts[i].H)}, от соседних {(res[i] > 0 ? "+" : "")}{res[i]:0.000} м");
            }
        }

        /// <summary>
        /// Six text lines for the dialog and the AI prompt. The code count treats an empty code as
        /// one distinct value, which the grouping labels "без кода". Each issue list is cut to 20
        /// entries plus a remainder count. When there are no outliers and fewer than 8 points, the
        /// line notes that the check was not run.
        /// </summary>
        internal static string Summary(Data d)
        {
            var sb = new StringBuilder();
            var pts = d.Points;
            sb.AppendLine($"Точек: {pts.Count}. Кодов: {pts.Select(x => x.Code).Distinct().Count()} ({string.Join(", ", pts.GroupBy(x => x.Code == "" ? "без кода" : x.Code).Select(g => $"{g.Key} - {g.Count()}"))}).");
            sb.AppendLine($"X: {F3(pts.Min(x => x.X))} ... {F3(pts.Max(x => x.X))}; Y: {F3(pts.Min(x => x.Y))} ... {F3(pts.Max(x => x.Y))}; H: {F3(pts.Min(x => x.H))} ... {F3(pts.Max(x => x.H))}.");
            sb.AppendLine(d.NoName == 0 ? "Без номера: нет." : $"Без номера: {d.NoName}.");
            sb.AppendLine(d.Duplicates.Count == 0 ? "Повторяющиеся номера: нет." : "Повторяющиеся номера: " + string.Join(", ", d.Duplicates.Take(20)) + (d.Duplicates.Count > 20 ? $" и ещё {d.Duplicates.Count - 20}" : "") + ".");
            sb.AppendLine(d.Coincident.Count == 0 ? "Совпадающие в плане: нет." : "Совпадающие в плане (до 5 мм): " + string.Join("; ", d.Coincident.Take(20)) + (d.Coincident.Count > 20 ? $" и ещё {d.Coincident.Count - 20}" : "") + ".");
            sb.AppendLine(d.Outliers.Count == 0 ? $"Подозрительные отметки: нет{(pts.Count < 8 ? " (проверка - от 8 точек)." : ".")}" : "Подозрительные отметки: " + string.Join("; ", d.Outliers.Take(20)) + (d.Outliers.Count > 20 ? $" и ещё {d.Outliers.Count - 20}" : "") + ".");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Unlike Summary, this lists every issue entry without truncation; with no issues it
        /// returns a fixed sentence containing only the point count.
        /// </summary>
        internal static string TemplateNotes(Data d)
        {
            if (!d.HasIssues) return $"Каталог содержит {d.Points.Count} точек. Повторяющихся номеров, совпадающих точек и резко отличающихся отметок не обнаружено.";
            var parts = new List<string>();
            if (d.NoName > 0) parts.Add($"точки без номера - {d.NoName}");
            if (d.Duplicates.Count > 0) parts.Add("повторяющиеся номера: " + string.Join(", ", d.Duplicates));
            if (d.Coincident.Count > 0) parts.Add("совпадающие в плане точки: " + string.Join("; ", d.Coincident));
            if (d.Outliers.Count > 0) parts.Add("отметки, резко отличающиеся от соседних: " + string.Join("; ", d.Outliers));
            return $"Каталог содержит {d.Points.Count} точек. При проверке обнаружено: {string.Join("; ", parts)}. Перед использованием каталога эти точки следует сверить с полевым журналом.";
        }

        // ------------------ писец ------------------

        internal static async Task<string> AiNotesAsync(Data d)
        {
            // The prompt carries the object name, if any, and the same Summary text shown to the
            // user, so the model sees only program-computed facts. The call passes true as its
            // last argument. The reply is parsed for a JSON object and its "notes" string. An
            // empty result throws, quoting at most 300 characters of the raw reply.
            // ConfigureAwait(false) is harmless here because no AutoCAD object is touched after
            // the await.
            var user = new StringBuilder();
            user.AppendLine("Составь раздел «Примечания» к каталогу координат по результатам проверки ниже.");
            user.AppendLine("Верни JSON-объект с одним ключом \"notes\": 2-5 предложений.");
            user.AppendLine("Если замечаний нет - напиши, что проверка не выявила ошибок. Если есть - перечисли их по видам с номерами точек и дай практическую рекомендацию " +
                "(сверить с полевым журналом, перенумеровать повторы, удалить дубли, перемерить точку). Не называй подозрительную отметку ошибкой наверняка - это повод проверить. Числа и номера бери ровно из запроса.");
            if (d.Obj != "") user.AppendLine("Объект: " + d.Obj);
            user.AppendLine("РЕЗУЛЬТАТ ПРОВЕРКИ:");
            user.AppendLine(Summary(d));
            var c = new AiDocs.OllamaClient(d.OllamaUrl);
            string res = await c.ChatAsync(d.Model, SystemPrompt, user.ToString(), true).ConfigureAwait(false);
            string notes = AiDocs.MiniJson.Str(AiDocs.OllamaClient.ExtractObject(res), "notes");
            if (notes == "") throw new InvalidOperationException("Модель не вернула текст. Ответ: " + (res.Length > 300 ? res.Substring(0, 300) + "..." : res));
            return notes;
        }

        /// <summary>
        /// Same three decimals as F3 but with a comma separator, used only for the Word table.
        /// </summary>
        static string Num(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ','); }

        /// <summary>
        /// Writes the title, date, optional object and coordinate/height system lines, and the
        /// point count. Next come the point table in the sorted order, the notes and a signature
        /// block. A blank line stands in for the author when the card has none.
        /// </summary>
        static void Build(AiDocs.DocxWriter w, Data d)
        {
            w.Paragraph("КАТАЛОГ", true, AiDocs.DocxWriter.Align.Center, 14, 0);
            w.Paragraph("координат и высот точек", true, AiDocs.DocxWriter.Align.Center, 0, 2);
            w.Paragraph(d.Date, false, AiDocs.DocxWriter.Align.Right, 0, 8);
            if (d.Obj != "") Line(w, "Объект:", d.Obj, 3);
            if (d.Sk != "") Line(w, "Система координат:", d.Sk, 3);
            if (d.Sv != "") Line(w, "Система высот:", d.Sv, 3);
            Line(w, "Всего точек:", d.Points.Count.ToString(CultureInfo.InvariantCulture), 8);

            // Header row plus one row per point with a running number starting at 1.
            var rows = new List<string[]>() { new[] { "№ п/п", "Точка", "X, м", "Y, м", "H, м", "Код" } };
            int n = 1;
            foreach (var p in d.Points)
                rows.Add(new[] { (n++).ToString(CultureInfo.InvariantCulture), Nm(p), Num(p.X), Num(p.Y), Num(p.H), p.Code });
            w.Table(rows, new double[] { 15, 25, 32, 32, 25, 36 }, true, true,
                new[] { AiDocs.DocxWriter.Align.Center, AiDocs.DocxWriter.Align.Center, AiDocs.DocxWriter.Align.Right, AiDocs.DocxWriter.Align.Right, AiDocs.DocxWriter.Align.Right, AiDocs.DocxWriter.Align.Left });

            w.Paragraph("Примечания", true, AiDocs.DocxWriter.Align.Left, 0, 3);
            // If the dialog returned empty notes, the template text is used so the section is
            // never blank.
            w.Paragraph(d.Notes != "" ? d.Notes : TemplateNotes(d), false, AiDocs.DocxWriter.Align.Both, 0, 16, false, 10);
            w.Table(new List<string[]> { new[] { "Составил", "_______________", d.Author != "" ? d.Author : "______________________" }, new[] { "", "(подпись)", "" } },
                new double[] { 50, 45, 70 }, false, false, new[] { AiDocs.DocxWriter.Align.Left, AiDocs.DocxWriter.Align.Center, AiDocs.DocxWriter.Align.Left });
        }

        /// <summary>
        /// One paragraph made of a bold label run and a plain value run, with the given spacing
        /// after it.
        /// </summary>
        static void Line(AiDocs.DocxWriter w, string label, string value, int after = 3)
        {
            w.Paragraph(new[] { new AiDocs.DocxWriter.Run(label + " ", true), new AiDocs.DocxWriter.Run(value) }, AiDocs.DocxWriter.Align.Left, after, 0);
        }
    }
}
