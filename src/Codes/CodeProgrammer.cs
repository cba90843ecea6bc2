/*
 * Turns a free-text request, or a set of tasks picked in the UI, into recommended survey codes,
 * then renders them as a semicolon CSV plan or a printable HTML page. Recommend splits the text
 * into segments and words, matches each Catalog task by word prefixes, takes quantities from
 * nearby numbers and hands the matched tasks to Fill. RecommendTasks reaches Fill directly from
 * the chosen tasks. Fill looks each task's codes up in the CodeRegistry, warns about missing ones
 * and credits each code to the first task in Catalog order that lists it. ToCsv and ToHtml only
 * read the ProgramResult that Fill built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace zenroZo.Codes
{
    /// <summary>
    /// Программирование по кодам: каталог работ стройки → рекомендованные коды.
    /// Подбор по началам терминов (основам слов), без нечёткого перебора.
    /// Аспект и режим — часть кода в полевой записи (WLB1.V), а не аргументы.
    /// </summary>
    internal static class CodeProgrammer
    {
        /// <summary>
        /// Invariant culture keeps number parsing and printing independent of the machine's locale,
        /// so decimals print with a dot and the date pattern keeps its literal dots.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Task ids placed in the BUILDING scope. They are compared case-insensitively, so
        /// ScopeOf("PILES") also yields BUILDING; an id in neither set falls to COMMON.
        /// </summary>
        private static readonly HashSet<string> BuildingTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pit", "soil", "shoring", "piles", "slab", "basement", "columns", "floors", "pits", "walls"
        };
        /// <summary>
        /// Task ids placed in the ROAD scope. ScopeOf checks this set before the building one.
        /// </summary>
        private static readonly HashSet<string> RoadTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "road_axis", "road_pave", "road_mark"
        };

        /// <summary>Область задачи по её id — ROAD/BUILDING, иначе COMMON (геодезия, сети)</summary>
        public static string ScopeOf(string taskId)
        {
            // A null or empty id is treated as common rather than rejected.
            if (string.IsNullOrEmpty(taskId)) return "COMMON";
            if (RoadTasks.Contains(taskId)) return "ROAD";
            if (BuildingTasks.Contains(taskId)) return "BUILDING";
            return "COMMON";
        }

        /// <summary>Задачи для объекта: его собственные плюс общие (геодезия, сети)</summary>
        public static List<SurveyTask> TasksFor(string objectType)
        {
            List<SurveyTask> result = new List<SurveyTask>();
            // Example: TasksFor("road") keeps road_axis, road_pave and road_mark plus every COMMON
            // task such as geo and utilities, but drops piles. An empty objectType keeps the whole
            // Catalog, and Catalog order is preserved.
            foreach (SurveyTask t in Catalog)
                if (string.IsNullOrEmpty(objectType) || t.Scope == "COMMON" ||
                    string.Equals(t.Scope, objectType, StringComparison.OrdinalIgnoreCase))
                    result.Add(t);
            return result;
        }

        /// <summary>Ссылки каталога на коды, которых нет в реестре</summary>
        public static List<string> CatalogProblems(CodeRegistry registry)
        {
            List<string> problems = new List<string>();
            if (registry == null) { problems.Add("реестр не загружен"); return problems; }
            // Registry codes are gathered case-insensitively, so a catalog entry spelled in
            // another case still counts as present.
            HashSet<string> codes = new HashSet<string>(registry.Elements.Select(e => e.Code), StringComparer.OrdinalIgnoreCase);
            foreach (SurveyTask task in Catalog)
            {
                // An empty Elements list is reported on its own, and the inner loop then adds
                // nothing. A task with several unknown codes gets one message per code.
                if (task.Elements.Length == 0)
                    problems.Add(task.Id + ": у задачи нет кодов");
                foreach (string code in task.Elements)
                    if (!codes.Contains(code)) problems.Add(task.Id + ": кода «" + code + "» нет в реестре");
            }
            return problems;
        }

        /// <summary>Подбор по описанию объекта/работы</summary>
        public static ProgramResult Recommend(string request, CodeRegistry registry)
        {
            // A null request is stored as an empty string, so ToHtml can print it without a null
            // check.
            ProgramResult result = new ProgramResult { Request = request ?? "" };
            if (registry == null) { result.Warnings.Add("реестр кодов не загружен"); return result; }

            // A set, so a task matched in several segments is listed once. Its place in the result
            // comes from Catalog, not from the request.
            HashSet<string> chosenTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Per-task quantity. Only the first positive number found for a task across all
            // segments is kept.
            Dictionary<string, int> quantities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Сегменты разделяются только сильными границами (запятая, точка с запятой, перевод строки).
            // Точка намеренно НЕ разделяет: внутри записей кодов она встречается часто ("ВЕРХ.Н" и т.п.).
            foreach (string segment in Segments(request))
            {
                // Words breaks on every non-letter-digit character, so a dot does split words at
                // this level: "WLB1.V" becomes "wlb1" and "v".
                string[] words = Words(segment);
                // Fresh for each segment, so a number can only be claimed by tasks matched in that
                // same segment.
                bool[] numberUsed = new bool[words.Length]; // короткая «сараль» относится только к своей задаче
                // Tasks are tried in Catalog order, so when two tasks sit near one number the
                // earlier one claims it. Example: "5 свай и колонн" gives the words 5, свай, и,
                // колонн. Piles comes first, takes 5 at distance 1 and marks it used, so columns
                // finds no free number and later falls back to 1.
                foreach (SurveyTask t in Catalog)
                {
                    // A task matches when any word begins with any of its stems. Stems shared by
                    // tasks, such as "ось" or "лоток", select more than one task from a single
                    // word.
                    if (!MatchAny(words, t.Keywords)) continue;
                    // Unless stems veto a match only within the same segment. For example, "плита
                    // перекрытия" matches slab by "плит" but is dropped by "перекрыт", while
                    // floors still matches.
                    if (t.Unless.Length > 0 && MatchAny(words, t.Unless)) continue;
                    chosenTasks.Add(t.Id);
                    // Called even when the task already has a quantity from an earlier segment. A
                    // number it marks used is consumed even if the check below then ignores it.
                    int q = NearestQuantity(words, t.Keywords, numberUsed);
                    if (q > 0 && !quantities.ContainsKey(t.Id)) quantities[t.Id] = q;
                }
            }

            List<SurveyTask> tasks = new List<SurveyTask>();
            foreach (SurveyTask task in Catalog)
                if (chosenTasks.Contains(task.Id)) tasks.Add(task);
            Fill(result, tasks, registry, quantities);

            // This warning is also raised when tasks matched but none of their codes exist in the
            // registry, because Codes then stays empty. Each such miss also appears as its own
            // Fill warning.
            if (result.Codes.Count == 0)
                result.Warnings.Add("по запросу ничего не найдено — уточните: сваи, плита, колонны, разбивка, котлован…");
            return result;
        }

        /// <summary>Коды по явному набору задач (сборка по чекбоксам UI)</summary>
        public static ProgramResult RecommendTasks(IEnumerable<SurveyTask> selected, CodeRegistry registry,
            IDictionary<string, int> quantities = null)
        {
            // Request is left empty, so ToHtml prints empty quotes after the request label.
            ProgramResult result = new ProgramResult();
            if (registry == null) { result.Warnings.Add("реестр кодов не загружен"); return result; }
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only Ids are kept, and null entries are skipped. Duplicate selections collapse, and
            // a task whose Id is not in Catalog is dropped without a warning.
            if (selected != null) foreach (SurveyTask t in selected) if (t != null) ids.Add(t.Id);

            List<SurveyTask> tasks = new List<SurveyTask>();
            // Output order follows Catalog, not the order of the selection.
            foreach (SurveyTask task in Catalog)
                if (ids.Contains(task.Id)) tasks.Add(task);

            Fill(result, tasks, registry, quantities);
            return result;
        }

        private static void Fill(ProgramResult result, List<SurveyTask> tasks, CodeRegistry registry,
            IDictionary<string, int> quantities)
        {
            // Shared across tasks, so a code listed by several tasks is emitted once, under the
            // first task in Catalog order. RPR is listed by both geo and layout, so it is credited
            // to geo.
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SurveyTask task in tasks)
            {
                // The default of 1 applies when no map is given, the id is absent, or the given
                // value is zero or negative. Quantities gets an entry for every task, even one
                // that ends up with no codes.
                int q = 1;
                if (quantities != null)
                {
                    int given;
                    if (quantities.TryGetValue(task.Id, out given) && given > 0) q = given;
                }
                result.Quantities[task.Id] = q;

                bool any = false;
                foreach (string code in task.Elements)
                {
                    CodeElement element = registry.FindElement(code);
                    // A missing code adds a warning and is skipped; the task's remaining codes are
                    // still processed.
                    if (element == null) { result.Warnings.Add("в реестре нет кода " + code + " (работа «" + task.Name + "»)"); continue; }
                    // Set once a code resolves, even if an earlier task already took that code.
                    // Such a task joins Tasks with no rows of its own, and ToHtml skips it.
                    any = true;
                    // Duplicates are detected on the registry's element.Code, case-insensitively,
                    // not on the catalog spelling.
                    if (!added.Add(element.Code)) continue;
                    result.Codes.Add(new RecommendedCode
                    {
                        Task = task,
                        Element = element,
                        HowTo = HowTo(element),
                        Quantity = q
                    });
                }
                // A task none of whose codes exist in the registry is left out of Tasks, though
                // its quantity stays in Quantities.
                if (any) result.Tasks.Add(task);
            }
        }

        /// <summary>Точек на одну единицу объекта — по геометрии элемента</summary>
        public static int PointsPerElement(CodeElement e)
        {
            // A result of 0 means no fixed count per unit. Line geometries, whose HowTo asks for
            // points along the contour, fall to the default, and ToCsv prints 0 as an empty cell.
            if (e == null) return 0;
            switch (e.Geometry)
            {
                case "NONE": return 1;
                case "RECT_2D":
                case "RECT_3D": return 4;
                case "CIRCLE_3PT": return 4; // 3 точки по окружности + 1 на подгонку
                default: return 0;
            }
        }

        /// <summary>
        /// Короткая «сараль» перед ключом задачи относится к ближайшей задаче.
        /// used, чтобы одно число не относилось к двум задачам (ключ разрешён один раз).
        /// </summary>
        private static int NearestQuantity(string[] words, string[] keywords, bool[] used)
        {
            // The count closest to any keyword-word wins, within three words. The strict
            // comparison keeps the first candidate on ties while counts are scanned left to right.
            // Example: with words 3, сваи, и, 4 the keyword sits at index 1, so the distances are
            // 1 and 2 and 3 is chosen.
            int bestValue = 0;
            int bestDist = int.MaxValue;
            int bestIndex = -1;
            for (int i = 0; i < words.Length; i++)
            {
                int value;
                if (used[i] || !IsCount(words[i], out value)) continue;
                for (int j = 0; j < words.Length; j++)
                {
                    if (!StartsAny(words[j], keywords)) continue;
                    int dist = Math.Abs(j - i);
                    // Distance is measured in words. In "10 штук буронабивных свай" the 10 is
                    // three words before свай and is still accepted; one more word between them
                    // would drop it.
                    if (dist <= 3 && dist < bestDist)
                    {
                        bestDist = dist;
                        bestValue = value;
                        bestIndex = i;
                    }
                }
            }
            // Only the chosen number is marked used, once, after all candidates are compared. A
            // return of 0 means no free count was close enough.
            if (bestIndex >= 0) used[bestIndex] = true;
            return bestValue;
        }

        private static bool IsCount(string word, out int value)
        {
            // Accepts one to four digits with a positive value, so 1 to 9999. "0", "12345" and
            // mixed words such as "wlb1" are not counts.
            value = 0;
            if (word.Length == 0 || word.Length > 4) return false;
            for (int i = 0; i < word.Length; i++)
                if (!char.IsDigit(word[i])) return false;
            return int.TryParse(word, NumberStyles.Integer, Inv, out value) && value > 0;
        }

        private static bool StartsAny(string word, string[] stems)
        {
            // Same prefix rule as MatchAny, applied to one word, so distances are measured only to
            // words that could have selected the task.
            foreach (string s in stems)
                if (s.Length > 0 && word.Length >= s.Length && word.StartsWith(s, StringComparison.Ordinal)) return true;
            return false;
        }

        private static IEnumerable<string> Segments(string text)
        {
            // Только сильные границы: запятая, точка с запятой, перевод строки.
            // Точка НЕ разделитель — код WLB1.V содержит точку (аспект) и сам не должен резаться.
            string[] parts = (text ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries drops the empty gap between \r and \n. The Trim check also drops
            // segments of spaces only; the yielded text itself stays untrimmed, because Words
            // ignores spaces anyway.
            foreach (string p in parts)
                if (p.Trim().Length > 0) yield return p;
        }

        /// <summary>
        /// Builds the capture hint from the geometry first and then from the allowed aspects. An
        /// unknown geometry gives an empty hint, which still receives the aspect list after the
        /// separator.
        /// </summary>
        public static string HowTo(CodeElement e)
        {
            string how;
            switch (e.Geometry)
            {
                case "NONE": how = "1 точка"; break;
                case "LINE_3D":
                case "LINE_2D": how = "точки по контуру, подряд"; break;
                case "LINE_3D2D": how = "по контуру, 3D и 2D вместе"; break;
                case "RECT_2D":
                case "RECT_3D": how = "2–4 точки: 2 — квадрат по диагонали, 3 — 4-й угол, 4 — как есть"; break;
                case "CIRCLE_3PT": how = "3 точки по окружности, 4+ — подгонка"; break;
                default: how = ""; break;
            }
            List<string> ways = new List<string>();
            // V and N are offered only as a pair; an element allowing V alone adds nothing here.
            // Example: CIRCLE_3PT with aspects V and S yields "3 точки по окружности, 4+ —
            // подгонка · S — после срезки".
            if (e.Allows("V") && e.Allows("N")) ways.Add("V/N — верх и низ");
            if (e.Allows("S")) ways.Add("S — после срезки");
            if (e.Allows("C")) ways.Add("C — центр");
            if (e.Allows("A")) ways.Add("A — ось");
            // T is listed only for elements that have a geometry, never for NONE points.
            if (e.Allows("T") && e.Geometry != "NONE") ways.Add("T — отдельные отметки");
            return ways.Count > 0 ? how + " · " + string.Join("; ", ways.ToArray()) : how;
        }

        public static string ToCsv(ProgramResult r)
        {
            // Plain plan without the object header row.
            return ToCsv(r, "", "");
        }

        /// <summary>План работ: нормативы и точки, название и шифр объекта в шапке.</summary>
        public static string ToCsv(ProgramResult r, string objectName, string shifr)
        {
            StringBuilder sb = new StringBuilder();
            // The object row is written only when the name or the shifr is non-blank; otherwise
            // the column header is the first line.
            if (!string.IsNullOrWhiteSpace(objectName) || !string.IsNullOrWhiteSpace(shifr))
                sb.AppendLine("Объект;" + Q(objectName) + ";Шифр;" + Q(shifr));
            sb.AppendLine("Класс;Задача;Код;Что снимаем;Кол-во;Точек;Номер;Аспекты;Как снимать;Слой;Допуск план, мм;Допуск Z, мм;Норматив;Раздел отчёта");
            // One row per RecommendedCode, in Fill order. The 14 values line up with the 14 header
            // columns.
            foreach (RecommendedCode c in r.Codes)
            {
                CodeElement e = c.Element;
                int ppe = PointsPerElement(e);
                // Only free-text fields pass through Q; Class, Code and the aspect list are
                // written raw. The quantity shown is the task quantity, copied into every code of
                // that task.
                sb.AppendLine(string.Join(";", new[]
                {
                    e.Class, Q(c.Task.Name), e.Code, Q(e.Name), c.Quantity.ToString(Inv),
                    ppe > 0 ? ppe.ToString(Inv) : "", NumberText(e), AspectsText(e), Q(c.HowTo), Q(e.Layer),
                    N(e.PlanMm), N(e.ZMm),
                    Q(e.Norm), Q(e.Report)
                }));
            }
            return sb.ToString();
        }

        /// <summary>Документ для печати/PDF: шапка, группировка по задачам, замечания, легенда записи.</summary>
        public static string ToHtml(ProgramResult r, string objectName, DateTime date)
        {
            // Same document with an empty shifr and organisation, which are then omitted from the
            // subtitle.
            return ToHtml(r, objectName, "", "", date);
        }
        public static string ToHtml(ProgramResult r, string objectName, string shifr, string org, DateTime date)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"ru\"><head><meta charset=\"utf-8\">");
            sb.AppendLine("<title>Программа съёмки по кодам</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("@page { size: A4; margin: 14mm; }");
            sb.AppendLine("body { font-family: 'Segoe UI', Arial, sans-serif; color: #2D3748; font-size: 10.5pt; margin: 0; }");
            sb.AppendLine("h1 { color: #0B1E36; font-size: 18pt; margin: 0 0 2mm 0; }");
            sb.AppendLine(".ia { color: #7C3AED; }");
            sb.AppendLine(".sub { color: #2D3748; font-size: 9.5pt; margin-bottom: 6mm; }");
            sb.AppendLine("h2 { color: #0B1E36; font-size: 12pt; margin: 7mm 0 1mm 0; border-left: 4px solid #00B4D8; padding-left: 3mm; }");
            sb.AppendLine(".note { color: #2D3748; font-size: 9.5pt; margin: 0 0 2mm 0; }");
            sb.AppendLine("table { border-collapse: collapse; width: 100%; }");
            sb.AppendLine("th { background: #0B1E36; color: #fff; font-weight: 600; text-align: left; padding: 1.6mm 2mm; font-size: 9pt; }");
            sb.AppendLine("td { border-bottom: 0.4pt solid #D9DEE5; padding: 1.4mm 2mm; vertical-align: top; }");
            sb.AppendLine("tr { page-break-inside: avoid; }");
            sb.AppendLine(".code { font-weight: 700; color: #0B1E36; white-space: nowrap; }");
            sb.AppendLine(".asp { color: #7C3AED; font-weight: 600; }");
            sb.AppendLine(".legend { margin-top: 8mm; padding: 3mm; background: #F8F9FA; border-left: 4px solid #C97B5D; font-size: 9pt; }");
            sb.AppendLine(".foot { margin-top: 6mm; color: #2D3748; font-size: 8.5pt; }");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<h1>geodes<span class=\"ia\">IA</span> — программа съёмки по кодам</h1>");
            // Only a non-blank shifr and organisation are appended. Every inserted text value goes
            // through Esc, and the date is formatted with the invariant culture as dd.MM.yyyy.
            string o = string.IsNullOrWhiteSpace(objectName) ? "объект не указан" : objectName;
            string tail = "";
            if (!string.IsNullOrWhiteSpace(shifr)) tail += " · шифр " + Esc(shifr);
            if (!string.IsNullOrWhiteSpace(org)) tail += " · " + Esc(org);
            sb.AppendLine("<div class=\"sub\">" + Esc(o) + tail + " · " + date.ToString("dd.MM.yyyy", Inv) +
                " · реестр кодов v2 · запрос: «" + Esc(r.Request) + "»</div>");

            // Sections follow the order of r.Tasks, which Fill built in Catalog order.
            foreach (SurveyTask task in r.Tasks)
            {
                // Rows are matched by reference. This works because Tasks and RecommendedCode.Task
                // hold the same Catalog instances.
                List<RecommendedCode> rows = r.Codes.Where(c => c.Task == task).ToList();
                // A task whose codes were all taken by earlier tasks has no rows and gets no
                // section.
                if (rows.Count == 0) continue;
                // QuantityText falls back to 1 if no quantity is stored for the task.
                sb.AppendLine("<h2>" + Esc(task.Name) + " — " + Esc(QuantityText(r, task)) + "</h2>");
                if (task.Note.Length > 0) sb.AppendLine("<div class=\"note\">" + Esc(task.Note) + "</div>");
                sb.AppendLine("<table><tr><th>Код</th><th>Что снимаем</th><th>Аспекты</th><th>Как снимать</th><th>Слой</th><th>Допуск, мм</th></tr>");
                foreach (RecommendedCode c in rows)
                {
                    CodeElement e = c.Element;
                    sb.AppendLine("<tr><td class=\"code\">" + Esc(e.Code) + "</td><td>" + Esc(e.Name) +
                        "</td><td class=\"asp\">" + Esc(AspectsText(e)) +
                        "</td><td>" + Esc(c.HowTo) + "</td><td>" + Esc(e.Layer) + "</td><td>" + Esc(ToleranceText(e)) + "</td></tr>");
                }
                sb.AppendLine("</table>");
            }

            // Registry misses and the empty-result notice land here, after all task sections.
            if (r.Warnings.Count > 0)
            {
                sb.AppendLine("<h2>Замечания</h2><ul>");
                foreach (string w in r.Warnings) sb.AppendLine("<li>" + Esc(w) + "</li>");
                sb.AppendLine("</ul>");
            }

            sb.AppendLine("<div class=\"legend\"><b>Как записывать код:</b> ЭЛЕМЕНТ + НОМЕР + .АСПЕКТ + РЕЖИМ.<br>");
            sb.AppendLine("Аспекты: <b>V</b> верх, <b>N</b> низ, <b>S</b> срез, <b>C</b> центр, <b>A</b> ось, <b>T</b> точка на элементе.<br>");
            sb.AppendLine("Режимы: <b>O</b> замкнуть, <b>K</b> закончить, <b>D</b> дуга, <b>H</b> отметка важна, <b>P</b> только план, <b>HK</b> вспомогательная.<br>");
            sb.AppendLine("Примеры: <b>WLB1.V</b> — верх стены подвала 1, <b>PIL7.S</b> — свая 7 после срезки, <b>SH.T</b> — отметка щебня.</div>");
            sb.AppendLine("<div class=\"foot\">zenroZo · коды v2 · документ сформирован автоматически</div>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        public static string AspectsText(CodeElement e)
        {
            // Aspects are shown in registry order; an empty list prints a dash.
            return e.Aspects.Count > 0 ? string.Join(", ", e.Aspects.ToArray()) : "—";
        }

        public static string QuantityText(ProgramResult r, SurveyTask task)
        {
            return r.QuantityOf(task).ToString(Inv) + " шт.";
        }

        public static string ToleranceText(CodeElement e)
        {
            // Example: PlanMm 10, ZMm null and VerticalMmPerM 2 give "план 10, верт. 2/м". With
            // none of them set, a dash is printed.
            List<string> parts = new List<string>();
            if (e.PlanMm.HasValue) parts.Add("план " + N(e.PlanMm));
            if (e.ZMm.HasValue) parts.Add("Z " + N(e.ZMm));
            if (e.VerticalMmPerM.HasValue) parts.Add("верт. " + N(e.VerticalMmPerM) + "/м");
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "—";
        }

        /// <summary>
        /// Any value other than required or optional, including none or an unexpected spelling,
        /// prints as not needed.
        /// </summary>
        private static string NumberText(CodeElement e)
        {
            if (e.Number == "required") return "обязателен";
            if (e.Number == "optional") return "по желанию";
            return "не нужен";
        }
        /// <summary>
        /// Prints up to three decimals with trailing zeros dropped: 2.5 gives "2.5", 1.23456 gives
        /// "1.235" and 10 gives "10". Null gives an empty cell.
        /// </summary>
        private static string N(double? v) { return v.HasValue ? v.Value.ToString("0.###", Inv) : ""; }
        private static string Q(string s)
        {
            s = s ?? "";
            // Quotes a CSV field only if it holds a semicolon or a quote, and doubles inner
            // quotes, so a"b becomes "a""b". Null becomes an empty field.
            if (s.IndexOf(';') < 0 && s.IndexOf('"') < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        private static string Esc(string s)
        {
            // The & is replaced first; done later, it would turn the &lt; just produced into
            // &amp;lt;.
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string[] Words(string text)
        {
            StringBuilder sb = new StringBuilder();
            // Lowercasing is required because stems are compared with ordinal, case-sensitive
            // StartsWith. Folding ё to е lets "щебёнка" still match the stem "щебен".
            string lower = (text ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (c == 'ё') c = 'е';
                // Punctuation, dots and symbols become spaces, so each word is a run of letters
                // and digits only.
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            return sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool MatchAny(string[] words, string[] stems)
        {
            foreach (string s in stems)
            {
                // An empty stem is skipped because StartsWith with an empty string is true for
                // every word and would match anything.
                if (s.Length == 0) continue;
                foreach (string w in words)
                    if (w.Length >= s.Length && w.StartsWith(s, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Каталог работ стройки. Ключевые слова — это термины, которыми говорят на площадке.
        /// ScopeOf выводит область задачи из её id: ROAD/BUILDING/COMMON.
        /// </summary>
        public static readonly SurveyTask[] Catalog =
        {
            new SurveyTask
            {
                // Order here matters: it sets output order, decides which task claims a shared
                // code in Fill, and decides which task takes a nearby number first in
                // NearestQuantity. Keywords and Unless are matched as prefixes of lowercased words
                // with ё folded, so entries must be lowercase and use е.
                Id = "geo", Name = "Планово-высотное обоснование",
                Note = "Исходные пункты и знаки: от них считаются все отклонения.",
                Keywords = new[] { "обоснован", "гро", "репер", "исходн", "опорн" },
                Elements = new[] { "CTRL", "RPR" }
            },
            new SurveyTask
            {
                Id = "relief", Name = "Рельеф и начальная поверхность",
                Note = "Точки по поверхности до начала работ: нужны для объёмов и сравнения.",
                Keywords = new[] { "рельеф", "поверхност", "начальн", "существ" },
                Elements = new[] { "REL", "NP", "RS" }
            },
            new SurveyTask
            {
                Id = "pos", Name = "Стройплощадка и временные объекты",
                Note = "Забор, бытовки, мойка колёс, временные дороги.",
                Keywords = new[] { "забор", "бытов", "времян", "мойк", "времдорог", "стройплощадк" },
                Elements = new[] { "FNC", "TMP", "WSH", "TRD" }
            },
            new SurveyTask
            {
                Id = "layout", Name = "Разбивка осей и точек",
                Note = "Оси, реперы и точки: проект (STK) и факт (ASB) снимаются с одним номером.",
                Keywords = new[] { "разбивк", "ось", "осей", "осям", "закреплен", "вынос" },
                Elements = new[] { "AXS", "STK", "ASB", "RPR" }
            },
            new SurveyTask
            {
                Id = "pit", Name = "Котлован: контур, дно, канавки",
                Note = "Верх и дно котлована — контуром, отметки по дну — аспектом T.",
                Keywords = new[] { "котлован", "выемк", "окопк", "канав", "дну", "дна" },
                Elements = new[] { "VK", "DK", "EXC", "KN" }
            },
            new SurveyTask
            {
                Id = "soil", Name = "Подготовка основания",
                Note = "Песок, щебень, подбетонка: контур и точки-отметки на каждом слое.",
                Keywords = new[] { "песок", "песч", "подушк", "щебен", "подбетон", "подготовк" },
                Elements = new[] { "PP", "SH", "PB" }
            },
            new SurveyTask
            {
                Id = "shoring", Name = "Шпунт, распорки, распредпояс",
                Note = "Оси и отметки верха/низа элементов крепления котлована.",
                Keywords = new[] { "шпунт", "распорк", "пояс", "огражден", "креплен" },
                Elements = new[] { "SPL", "STR", "DBM", "PITF" }
            },
            new SurveyTask
            {
                Id = "piles", Name = "Сваи",
                Note = "3–4 точки на сваю: углы — PIL, окружность — PILR. V — до срезки, S — после.",
                Keywords = new[] { "сва" },
                Elements = new[] { "PIL", "PILR" }
            },
            new SurveyTask
            {
                Id = "slab", Name = "Фундаментная плита и опалубка",
                Note = "Верх и низ плиты, опалубка, выпуски арматуры.",
                Keywords = new[] { "плит", "фундамент", "опалубк", "арматур" },
                Unless = new[] { "перекрыт", "плитк", "тротуар" },
                Elements = new[] { "FP", "OP", "RBR" }
            },
            new SurveyTask
            {
                Id = "basement", Name = "Стены подвала",
                Note = "По стене: N — низ, V — верх; по паре считается вертикальность.",
                Keywords = new[] { "подвал", "цокол" },
                Elements = new[] { "WLB" }
            },
            new SurveyTask
            {
                Id = "columns", Name = "Колонны",
                Note = "Углы или центр: N и V — для вертикальности, C — плановое положение.",
                Keywords = new[] { "колонн" },
                Elements = new[] { "COL" }
            },
            new SurveyTask
            {
                Id = "floors", Name = "Перекрытия",
                Note = "Верх и низ перекрытия: толщина и отметка бетонирования.",
                Keywords = new[] { "перекрыт" },
                Elements = new[] { "VP" }
            },
            new SurveyTask
            {
                Id = "pits", Name = "Приямки",
                Note = "Верх и низ приямка; опалубка приямка — отдельным кодом.",
                Keywords = new[] { "приям" },
                Elements = new[] { "PIT", "FRP" }
            },
            new SurveyTask
            {
                Id = "walls", Name = "Стены надземные и фасад",
                Note = "Стены — N/V для вертикальности; точки фасада — для фасадной схемы.",
                Keywords = new[] { "фасад", "надземн", "стен" },
                Unless = new[] { "подвал", "цокол" },
                Elements = new[] { "WL", "DEV" }
            },
            new SurveyTask
            {
                Id = "utilities", Name = "Сети, колодцы, освещение",
                Note = "Колодец — окружность, дно — N; трубы и лотки — по верху.",
                Keywords = new[] { "колодец", "колодц", "сет", "труб", "лоток", "фонар", "освещ" },
                Elements = new[] { "KL", "TR", "FN" }
            },
            new SurveyTask
            {
                Id = "road_axis", Name = "Ось и кромки дороги",
                Note = "Ось — по проектной оси; кромки и бровки — по краям проезжей части.",
                Keywords = new[] { "дорог", "ось", "осей", "кромк", "бровк" },
                Elements = new[] { "RAX", "RED", "RSH" }
            },
            new SurveyTask
            {
                Id = "road_pave", Name = "Дорожная одежда",
                Note = "Покрытие, бордюр, тротуар и лоток: контуры и отметки по краям.",
                Keywords = new[] { "асфальт", "тротуар", "лоток", "дорожн" },
                Elements = new[] { "PAV", "BORD", "TRT", "LOT" }
            },
            new SurveyTask
            {
                Id = "road_mark", Name = "Разметка и водоотвод",
                Note = "Разметка — линиями по кромке/оси; дождеприёмники — точками.",
                Keywords = new[] { "разметк", "дождепри", "ливнев", "водоотвод" },
                Elements = new[] { "MRK", "DRP" }
            },
            new SurveyTask
            {
                Id = "land", Name = "Благоустройство",
                Note = "Бордюр, покрытие, газон, озеленение — контуры и площади.",
                Keywords = new[] { "благоустрой", "бордюр", "покрыт", "газон", "озелен", "дерев", "плитк" },
                Elements = new[] { "BORD", "PAV", "GRN", "TREE" }
            }
        };
    }
}
