/*
 * Records a survey cycle of settlement marks in the drawing and rebuilds the settlement CSV and
 * Word report from every stored cycle. Run reads points with SurveyFileReader and asks for a date.
 * It then merges the cycle into those already stored under the SETTLE subdictionary, replacing a
 * cycle with the same date, sorts all cycles by date, rewrites the whole subdictionary, prints a
 * summary and calls Report. RunReport only reads what is stored and calls Report. Rows is the one
 * calculation that the CSV, both report tables and the summary use. The list is kept sorted by
 * parsed date, so index 0 is always the zero cycle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using zenroZo.AiDocs;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    /// <summary>
    /// ОСАДКИ: мониторинг осадок. Новый цикл съёмки (SDR33/TXT) записывается в чертёж и
    /// сравнивается с нулевым (первым по дате) циклом: осадка марки - насколько она опустилась
    /// относительно нулевого цикла, скорость - изменение осадки за сутки с предыдущего цикла.
    /// Обновляются CSV и Word-отчёт с графиком (SettlementChart) в папке файлов цикла.
    /// ОСАДКИОТЧЕТ пересобирает их по уже сохранённым циклам.
    /// </summary>
    public static class SettlementCommands
    {
        /// <summary>Подсловарь циклов в ZENROZO_DATA; запись на цикл и запись DIR с папкой отчёта.</summary>
        internal const string DictName = "SETTLE";
        /// <summary>
        /// Fixed file names inside the report folder; Report overwrites both files on every call.
        /// </summary>
        internal const string CsvName = "Осадки.csv";
        internal const string DocxName = "Отчёт по осадкам.docx";

        /// <summary>Цикл наблюдений: дата (dd.MM.yyyy) и отметки марок.</summary>
        internal sealed class Cycle
        {
            /// <summary>
            /// Kept as dd.MM.yyyy text, and cycles are matched by comparing this string, so Run
            /// normalises a typed date before storing it. File holds only the file name, without
            /// its folder.
            /// </summary>
            public string Date = "";
            public string File = "";
            public List<FieldPoint> Points = new List<FieldPoint>();
        }

        /// <summary>Отсчёт той же марки (по номеру) в нулевом цикле, или null.</summary>
        internal static FieldPoint FindBase(List<Cycle> cycles, FieldPoint p)
        {
            // Uses cycles[0] as the zero cycle, so it relies on the list being sorted by date;
            // numbers match only on exact string equality, and the first matching reading of the
            // zero cycle is returned.
            if (cycles == null || cycles.Count == 0 || p == null) return null;
            return cycles[0].Points.FirstOrDefault(b => b.Num == p.Num);
        }

        /// <summary>
        /// Accepts both two-digit and one-digit day and month; null or unparseable text gives
        /// DateTime.MinValue, which makes such a cycle sort before all others.
        /// </summary>
        internal static DateTime ParseDate(string ddmm) =>
            DateTime.TryParseExact(ddmm ?? "", new[] { "dd.MM.yyyy", "d.M.yyyy" }, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

        // ===================== команды ===================== //

        [CommandMethod("ОСАДКИ")]
        [CommandMethod("SETTLE")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // AllowSpaces lets a path containing spaces be typed; surrounding quotes of a pasted
            // path are stripped on the next line.
            var pf = ed.GetString(new PromptStringOptions("\nФайл цикла съёмки (SDR33/TXT): ") { AllowSpaces = true });
            if (pf.Status != PromptStatus.OK) return;
            string file = pf.StringResult.Trim().Trim('"');
            if (!File.Exists(file)) { ed.WriteMessage("\nФайл не найден: " + file); return; }
            var bad = new List<string>();
            // Readable points are returned, and a message for each rejected line is added to bad;
            // only the first ten messages are printed.
            List<FieldPoint> pts = SurveyFileReader.Read(file, bad);
            foreach (var b in bad.Take(10)) ed.WriteMessage("\n  " + b);
            if (bad.Count > 10) ed.WriteMessage($"\n  ... и ещё строк с ошибками: {bad.Count - 10}");
            // A file with no points leaves the stored cycles and the report untouched.
            if (pts.Count == 0) { ed.WriteMessage("\nВ файле нет точек - цикл не записан."); return; }

            // Дата цикла: из файла (примечание/заголовок SDR или колонка даты), иначе сегодня.
            string iso = pts.Select(p => p.Date).FirstOrDefault(d => !string.IsNullOrEmpty(d));
            // The default date comes from the first point that carries one, expected as yyyy-MM-dd
            // and converted to dd.MM.yyyy; without such a date, today is offered.
            string def = iso != null && DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fd)
                ? fd.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            string date;
            // Repeats until a valid date is entered or the prompt is cancelled; Enter, or any
            // status other than OK or Cancel, accepts the default.
            while (true)
            {
                var pd = ed.GetString(new PromptStringOptions($"\nДата цикла (дд.мм.гггг) <{def}>: ") { AllowSpaces = false });
                if (pd.Status == PromptStatus.Cancel) return;
                string s = pd.Status == PromptStatus.OK ? pd.StringResult.Trim() : "";
                if (s == "") { date = def; break; }
                var d = ParseDate(s);
                // Re-formatting makes a one-digit entry equal, as a string, to the same date
                // written with two digits, so the same-date lookup below finds it.
                if (d != DateTime.MinValue) { date = d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); break; }
                ed.WriteMessage("\nНужна дата вида 15.09.2026.");
            }

            // The folder of the survey file becomes the report folder and is saved as DIR, which
            // RunReport reuses later.
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            var cycles = ReadCycles(db);
            int same = cycles.FindIndex(c => c.Date == date);
            var cycle = new Cycle { Date = date, File = Path.GetFileName(file), Points = pts };
            // A cycle with the same date is replaced as a whole, not merged point by point.
            if (same >= 0) { cycles[same] = cycle; ed.WriteMessage($"\nЦикл от {date} заменён новым файлом."); }
            else cycles.Add(cycle);
            // Sorting again means a cycle dated before all existing ones becomes the new zero
            // cycle, and every settlement is then measured against it.
            cycles = cycles.OrderBy(c => ParseDate(c.Date)).ToList();
            // The document is locked because WriteCycles erases and recreates every record of the
            // subdictionary.
            using (doc.LockDocument())
                WriteCycles(db, cycles, dir);

            // IndexOf compares references, so it finds this cycle's position after the sort.
            int n = cycles.IndexOf(cycle);
            if (n == 0)
                ed.WriteMessage($"\n[ОСАДКИ] Цикл от {date} - нулевой (первый по дате): марок {pts.Count}.");
            else
            {
                // Only marks of this cycle that have a zero-cycle reading are counted; marks
                // missing from the zero cycle are counted separately as noBase.
                var rows = Rows(cycles).Where(r => r.CycleIndex == n && r.S.HasValue).ToList();
                int noBase = cycle.Points.Count(p => FindBase(cycles, p) == null);
                // The largest positive S is the mark that went down furthest.
                var max = rows.OrderByDescending(r => r.S.Value).FirstOrDefault();
                ed.WriteMessage($"\n[ОСАДКИ] Цикл {n} от {date}: марок {rows.Count}" +
                    (max != null ? $", наибольшая осадка {Mm(max.S)} мм (марка {max.Num})" : "") +
                    (noBase > 0 ? $", без нулевого отсчёта: {noBase}" : "") + ".");
            }
            Report(db, cycles, dir, ed);
        }

        [CommandMethod("ОСАДКИОТЧЕТ")]
        [CommandMethod("SETTLEREPORT")]
        public static void RunReport()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            var cycles = ReadCycles(db);
            // Report reads cycles[0], so an empty drawing is stopped here.
            if (cycles.Count == 0) { ed.WriteMessage("\nВ чертеже нет циклов осадок - сначала ОСАДКИ."); return; }
            string dir = ReadDir(db);
            // Used when no DIR record was saved, or when it is empty.
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "zenroZo");
            Report(db, cycles, dir, ed);
        }

        // ===================== расчёт ===================== //

        internal sealed class Row
        {
            public string Num = "";
            /// <summary>
            /// Position of the cycle in the date-sorted list; 0 is the zero cycle.
            /// </summary>
            public int CycleIndex;
            public string Date = "";
            /// <summary>
            /// Elevation as stored, in metres, printed with four decimals.
            /// </summary>
            public double Z;
            /// <summary>Осадка от нулевого цикла, мм (плюс - марка опустилась); null без нулевого отсчёта.</summary>
            public double? S;
            /// <summary>Осадка с предыдущего цикла этой марки, мм.</summary>
            public double? dS;
            /// <summary>Скорость с предыдущего цикла этой марки, мм/сут.</summary>
            public double? Rate;
        }

        /// <summary>Строки по маркам и циклам, в порядке марок и дат.</summary>
        internal static List<Row> Rows(List<Cycle> cycles)
        {
            var res = new List<Row>();
            // Marks from all cycles, in natural order through AiDocsCommands.NaturalCompare, so
            // "2" comes before "10"; a mark that appears in any cycle gets rows.
            var nums = cycles.SelectMany(c => c.Points.Select(p => p.Num)).Distinct()
                .OrderBy(x => x, Comparer<string>.Create(AiDocsCommands.NaturalCompare)).ToList();
            foreach (var num in nums)
            {
                // prev is the last earlier cycle in which this mark was found, not necessarily
                // cycle i-1, so gaps in observation are bridged.
                Row prev = null;
                for (int i = 0; i < cycles.Count; i++)
                {
                    // Повтор марки в цикле: берётся последний отсчёт, как на графике.
                    var p = cycles[i].Points.LastOrDefault(q => q.Num == num);
                    if (p == null) continue;
                    var b = FindBase(cycles, p);
                    var r = new Row { Num = num, CycleIndex = i, Date = cycles[i].Date, Z = p.Z,
                        S = b == null ? null : Math.Round((b.Z - p.Z) * 1000.0, 1) };
                    if (prev != null && r.S.HasValue && prev.S.HasValue)
                    {
                        r.dS = Math.Round(r.S.Value - prev.S.Value, 1);
                        // Day count comes from the parsed dates. The rate is set only when it is
                        // positive: 12.5 mm then 15.5 mm thirty days later gives dS 3.0 and Rate
                        // 0.1 mm/day, while identical or unparseable dates leave Rate null.
                        double days = (ParseDate(r.Date) - ParseDate(prev.Date)).TotalDays;
                        if (days > 0) r.Rate = Math.Round(r.dS.Value / days, 3);
                    }
                    res.Add(r);
                    prev = r;
                }
            }
            return res;
        }

        /// <summary>
        /// A null value becomes an empty cell; invariant culture keeps a dot as the decimal
        /// separator, which does not clash with the ';' column separator.
        /// </summary>
        private static string Mm(double? v, string fmt = "0.0") => v.HasValue ? v.Value.ToString(fmt, CultureInfo.InvariantCulture) : "";

        /// <summary>CSV (разделитель «;», UTF-8 с BOM): марка, цикл, дата, отметка, осадка, за цикл, скорость.</summary>
        internal static string Csv(List<Cycle> cycles)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Марка;Цикл;Дата;H, м;Осадка от нулевого, мм;За цикл, мм;Скорость, мм/сут");
            foreach (var r in Rows(cycles))
                sb.AppendLine(string.Join(";", r.Num, r.CycleIndex.ToString(CultureInfo.InvariantCulture), r.Date,
                    r.Z.ToString("0.0000", CultureInfo.InvariantCulture), Mm(r.S), Mm(r.dS), Mm(r.Rate, "0.###")));
            return sb.ToString();
        }

        /// <summary>Пишет CSV и Word-отчёт в папку dir; путь к отчёту.</summary>
        internal static string Report(Database db, List<Cycle> cycles, string dir, Editor ed)
        {
            // CreateDirectory does nothing if the folder already exists. The CSV is written with a
            // UTF-8 byte-order mark.
            Directory.CreateDirectory(dir);
            string csv = Path.Combine(dir, CsvName);
            File.WriteAllText(csv, Csv(cycles), new UTF8Encoding(true));

            var w = new DocxWriter();
            // Object line built from the card fields OBJ and BLD; empty ones are dropped, and the
            // line is omitted when both are empty.
            string obj = string.Join(". ", new[] { CardStore.Get(db, "OBJ"), CardStore.Get(db, "BLD") }.Where(s => s != ""));
            w.Paragraph("ОТЧЁТ", true, DocxWriter.Align.Center, 14, 0);
            w.Paragraph("по наблюдениям за осадками", true, DocxWriter.Align.Center, 0, 8);
            if (obj != "") w.Paragraph(new[] { new DocxWriter.Run("Объект: ", true), new DocxWriter.Run(obj) }, DocxWriter.Align.Left, 3);
            // Cycles are listed by their index, so the reader can match "0" to the zero cycle and
            // the numbers used in the table headers.
            w.Paragraph(new[] { new DocxWriter.Run("Циклы: ", true), new DocxWriter.Run(string.Join(", ",
                cycles.Select((c, i) => $"{i} - {c.Date}" + (c.File != "" ? $" ({c.File})" : "")))) }, DocxWriter.Align.Left, 8);

            var rows = Rows(cycles);
            // Таблица: марка, отметка нулевого цикла, осадки по циклам от нулевого.
            var head = new List<string> { "Марка", "H₀, м (" + cycles[0].Date + ")" };
            head.AddRange(cycles.Skip(1).Select(c => "S, мм " + c.Date));
            var table = new List<string[]> { head.ToArray() };
            foreach (var g in rows.GroupBy(r => r.Num))
            {
                // "-" marks a mark that is absent from the zero cycle.
                var line = new List<string> { g.Key, g.FirstOrDefault(r => r.CycleIndex == 0)?.Z.ToString("0.0000", CultureInfo.InvariantCulture) ?? "-" };
                for (int i = 1; i < cycles.Count; i++)
                {
                    var r = g.FirstOrDefault(x => x.CycleIndex == i);
                    // "-" means the mark was not observed in that cycle; "нет H₀" means it was
                    // observed but has no zero-cycle reading to compare with.
                    line.Add(r == null ? "-" : r.S.HasValue ? Mm(r.S) : "нет H₀");
                }
                table.Add(line.ToArray());
            }
            // The table is 165 mm wide: 25 and 30 mm fixed columns and 110 mm shared by the later
            // cycles, e.g. three cycles give two columns of 55 mm each.
            double rest = 165 - 25 - 30;
            var widths = new List<double> { 25, 30 };
            widths.AddRange(Enumerable.Repeat(cycles.Count > 1 ? rest / (cycles.Count - 1) : rest, Math.Max(1, cycles.Count - 1)));
            // With only the zero cycle there is one empty 110 mm column, so each row is padded to
            // three cells to match the widths.
            if (cycles.Count == 1) table = table.Select(r => r.Take(2).Append("").ToArray()).ToList();
            w.Table(table, widths.ToArray(), header: true, align: Enumerable.Repeat(DocxWriter.Align.Center, widths.Count).ToArray(), sz: 10);

            if (cycles.Count > 1)
            {
                // The second table lists the newest cycle only, and only marks that have a
                // zero-cycle reading.
                var last = rows.Where(r => r.CycleIndex == cycles.Count - 1 && r.S.HasValue).ToList();
                w.Paragraph("", false, DocxWriter.Align.Left, 0, 6);
                w.Paragraph($"Последний цикл ({cycles[^1].Date}): осадка и скорость с предыдущего цикла", true, DocxWriter.Align.Left, 0, 3);
                var t2 = new List<string[]> { new[] { "Марка", "Осадка от нулевого, мм", "За цикл, мм", "Скорость, мм/сут" } };
                foreach (var r in last) t2.Add(new[] { r.Num, Mm(r.S), Mm(r.dS), Mm(r.Rate, "0.###") });
                w.Table(t2, new double[] { 30, 45, 45, 45 }, header: true,
                    align: new[] { DocxWriter.Align.Center, DocxWriter.Align.Right, DocxWriter.Align.Right, DocxWriter.Align.Right }, sz: 10);
                var max = last.OrderByDescending(r => r.S.Value).FirstOrDefault();
                if (max != null)
                    w.Paragraph($"Наибольшая осадка - марка {max.Num}: {Mm(max.S)} мм от нулевого цикла.", false, DocxWriter.Align.Both, 0, 6);

                // График осадок (GDI+): где он не строится, отчёт остаётся без него.
                try
                {
                    byte[] png = SettlementChart.Render(cycles);
                    // Placed 165 mm wide, with height kept at the 1600:900 ratio, about 92.8 mm.
                    if (png != null) w.Image(png, 165, 165 * 900.0 / 1600.0);
                }
                catch (System.Exception ex)
                {
                    // A chart error is only reported; the report is still saved without the chart.
                    ed?.WriteMessage("\n[ОСАДКИ] График не построен: " + ex.Message);
                }
            }
            string docx = Path.Combine(dir, DocxName);
            w.Save(docx);
            ed?.WriteMessage($"\n[ОСАДКИ] Циклов: {cycles.Count}. Обновлены: {csv}; {docx}");
            return docx;
        }

        // ===================== хранение в чертеже ===================== //

        internal static List<Cycle> ReadCycles(Database db)
        {
            var res = new List<Cycle>();
            // A read-only open-close transaction; false means the subdictionary is not created
            // when missing, and an empty list is returned instead.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                DBDictionary d = ZenrozoStorage.Sub(tr, db, DictName, false);
                if (d == null) return res;
                foreach (DBDictionaryEntry e in d)
                {
                    // Only cycle records, whose keys start with C, are read; the DIR record is
                    // skipped.
                    if (!e.Key.StartsWith("C", StringComparison.Ordinal)) continue;
                    var xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                    var arr = xr?.Data?.AsArray();
                    // A record needs at least date and file; after them the values are read as
                    // number and elevation pairs, and an odd trailing value is ignored.
                    if (arr == null || arr.Length < 2) continue;
                    var c = new Cycle { Date = Convert.ToString(arr[0].Value), File = Convert.ToString(arr[1].Value) };
                    // Марки: номер (300) и отметка (40) парами.
                    for (int i = 2; i + 1 < arr.Length; i += 2)
                        c.Points.Add(new FieldPoint { Num = Convert.ToString(arr[i].Value), Z = Convert.ToDouble(arr[i + 1].Value, CultureInfo.InvariantCulture) });
                    res.Add(c);
                }
            }
            // Sorted by parsed date rather than trusting the dictionary's key order.
            return res.OrderBy(c => ParseDate(c.Date)).ToList();
        }

        internal static string ReadDir(Database db)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            DBDictionary d = ZenrozoStorage.Sub(tr, db, DictName, false);
            // An empty string means no folder has been saved yet.
            if (d == null || !d.Contains("DIR")) return "";
            var arr = (tr.GetObject(d.GetAt("DIR"), OpenMode.ForRead) as Xrecord)?.Data?.AsArray();
            return arr != null && arr.Length > 0 ? Convert.ToString(arr[0].Value) : "";
        }

        /// <summary>Переписывает все циклы (C000, C001... по дате) и папку отчёта.</summary>
        internal static void WriteCycles(Database db, List<Cycle> cycles, string dir)
        {
            using var tr = db.TransactionManager.StartTransaction();
            DBDictionary d = ZenrozoStorage.Sub(tr, db, DictName, true);
            // Every entry, including DIR, is removed and erased first, so the records always
            // mirror the list passed in; keys are copied to a list before the dictionary is
            // changed.
            foreach (var key in d.Cast<DBDictionaryEntry>().Select(e => e.Key).ToList())
            {
                var old = d.GetAt(key);
                d.Remove(key);
                tr.GetObject(old, OpenMode.ForWrite).Erase();
            }
            void Put(string key, ResultBuffer rb)
            {
                var xr = new Xrecord { Data = rb };
                d.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            for (int i = 0; i < cycles.Count; i++)
            {
                // Record layout read back by ReadCycles: date and file name as type 300, then a
                // 300 number and a 40 elevation for each point.
                var rb = new ResultBuffer(new TypedValue(300, cycles[i].Date), new TypedValue(300, cycles[i].File ?? ""));
                foreach (var p in cycles[i].Points)
                {
                    rb.Add(new TypedValue(300, p.Num));
                    rb.Add(new TypedValue(40, p.Z));
                }
                // Key numbers follow list order, so C000 is the zero cycle once the list has been
                // sorted.
                Put("C" + i.ToString("000", CultureInfo.InvariantCulture), rb);
            }
            Put("DIR", new ResultBuffer(new TypedValue(300, dir ?? "")));
            tr.Commit();
        }
    }
}
