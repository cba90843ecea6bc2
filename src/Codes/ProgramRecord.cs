/*
 * Holds a field program as header values plus code lines, converts it to and from a line-based
 * text form, and compares its planned codes with a typed list of actual codes. FromResult builds a
 * record from a selection result. ToText writes the marker, the key=value header, a "-" separator
 * and one tab-separated ProgramLine per row, and FromText reads that form back. PlannedCodes and
 * Compare work only on the Lines list, and Caption summarises a record for a list column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace zenroZo.Codes
{
    /// <summary>Строка программы захвата (комплекта кодов) в файле-отчёте.</summary>
    internal sealed class ProgramLine
    {
        public string Code = "";
        public string Quantity = "";
        public string Name = "";
        public int Points;

        /// <summary>
        /// Fields are joined with tabs in a fixed order, and Points uses the invariant culture so
        /// it reads back the same under any locale: Code A1, Quantity 3, Name X and Points 12 give
        /// "A1\t3\tX\t12".
        /// </summary>
        public string ToTsv()
        {
            return Code + "\t" + Quantity + "\t" + Name + "\t" + Points.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Missing trailing columns become empty strings and Points stays 0, so the row "A1\t3"
        /// gives Name "" and Points 0. A null line is read as empty and yields Code "".
        /// </summary>
        public static ProgramLine FromTsv(string line)
        {
            string[] p = (line ?? "").Split('\t');
            var l = new ProgramLine
            {
                Code = p.Length > 0 ? p[0].Trim() : "",
                Quantity = p.Length > 1 ? p[1].Trim() : "",
                Name = p.Length > 2 ? p[2].Trim() : ""
            };
            int pts;
            // A non-integer fourth column leaves Points at 0 instead of throwing.
            if (p.Length > 3 && int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out pts)) l.Points = pts;
            return l;
        }
    }

    /// <summary>
    /// Полевой файл-отчёт: комплект кодов, нужный для поля. Живёт отдельно
    /// от чертежа.
    /// Формат простой и читаемый: заголовок-шапка <c>#ZENROZO_PROGRAM 1</c>,
    /// затем пары "ключ=значение" до строки "-", дальше строки
    /// <c>Код\tКол-во\tНаименование\tКоординат</c>.
    /// </summary>
    internal sealed class ProgramRecord
    {
        /// <summary>
        /// ToText writes this as the first line. FromText does not check for it and skips it
        /// because the line has no '='.
        /// </summary>
        public const string Marker = "#ZENROZO_PROGRAM 1";
        private const string Sep = "-";

        public string Date = "";
        public string Object = "";
        public string Shifr = "";
        public string Org = "";
        public string Request = "";
        public readonly List<ProgramLine> Lines = new List<ProgramLine>();

        /// <summary>Сборка из результата подбора (request — сам запрос).</summary>
        public static ProgramRecord FromResult(string request, IEnumerable<ProgramLine> lines,
            string obj, string shifr, string org, DateTime date)
        {
            var r = new ProgramRecord
            {
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Object = obj ?? "",
                Shifr = shifr ?? "",
                Org = org ?? "",
                Request = request ?? ""
            };
            // Null entries and lines with an empty Code are dropped, the same empty-Code rule that
            // FromText applies on reading.
            if (lines != null) r.Lines.AddRange(lines.Where(l => l != null && l.Code.Length > 0));
            return r;
        }

        public string ToText()
        {
            var sb = new StringBuilder();
            sb.AppendLine(Marker);
            sb.AppendLine("date=" + Date);
            // Header values pass through OneLine so each one stays on a single row. Date is
            // written as is.
            sb.AppendLine("object=" + OneLine(Object));
            sb.AppendLine("shifr=" + OneLine(Shifr));
            sb.AppendLine("org=" + OneLine(Org));
            sb.AppendLine("request=" + OneLine(Request));
            sb.AppendLine(Sep);
            foreach (var l in Lines) sb.AppendLine(l.ToTsv());
            return sb.ToString();
        }

        /// <summary>
        /// Reads header rows until the first row that equals "-" after trimming, then parses every
        /// non-blank row as a tab-separated line. Null or whitespace text gives an empty record
        /// whose fields are "" rather than null.
        /// </summary>
        public static ProgramRecord FromText(string text)
        {
            var r = new ProgramRecord();
            if (string.IsNullOrWhiteSpace(text)) return r;
            string[] rows = text.Replace("\r", "").Split('\n');
            bool body = false;
            foreach (string raw in rows)
            {
                string row = raw ?? "";
                if (!body)
                {
                    if (row.Trim() == Sep) { body = true; continue; }
                    int eq = row.IndexOf('=');
                    // Rows without '=', or starting with it like the marker line, carry no key and
                    // are skipped.
                    if (eq <= 0) continue;
                    // Keys are matched case-insensitively and unknown keys are ignored. A repeated
                    // key overwrites the earlier value.
                    string key = row.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = row.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "date": r.Date = val; break;
                        case "object": r.Object = val; break;
                        case "shifr": r.Shifr = val; break;
                        case "org": r.Org = val; break;
                        case "request": r.Request = val; break;
                    }
                }
                else if (row.Trim().Length > 0)
                {
                    var l = ProgramLine.FromTsv(row);
                    if (l.Code.Length > 0) r.Lines.Add(l);
                }
            }
            return r;
        }

        private static string OneLine(string s)
        {
            // переносы внутри полей ломают построчный формат отчёта
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        // ---------- сравнение план ↔ факт (без чертежа) ----------

        /// <summary>Уникальные коды плана по алфавиту, без учёта регистра.</summary>
        public List<string> PlannedCodes()
        {
            // Codes are trimmed, and among duplicates that differ only in case the first spelling
            // in Lines is kept, so a1 followed by A1 yields a1.
            return Lines.Select(l => l.Code.Trim())
                        .Where(c => c.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                        .ToList();
        }

        /// <summary>
        /// Сравнивает план из файла с фактическими кодами
        /// (через запятую / точку с запятой / пробел).
        /// Сравнение по уникальным кодам без учёта регистра.
        /// </summary>
        public ProgramCompare Compare(string actualCodesCsv)
        {
            List<string> planned = PlannedCodes();
            // Comma, semicolon and space all separate codes, so a value with an inner space
            // becomes two codes. The actual codes are trimmed, deduplicated and sorted the same
            // way as PlannedCodes.
            List<string> actual = (actualCodesCsv ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var res = new ProgramCompare { Planned = planned, Actual = actual };
            // Planned A1, B2 checked against "a1; C3" gives MissingInFact B2 and ExtraInFact C3.
            // Both lists come out alphabetical because their sources are sorted.
            foreach (string c in planned)
                if (!actual.Contains(c, StringComparer.OrdinalIgnoreCase)) res.MissingInFact.Add(c);
            foreach (string c in actual)
                if (!planned.Contains(c, StringComparer.OrdinalIgnoreCase)) res.ExtraInFact.Add(c);
            return res;
        }

        /// <summary>Подпись отчёта для колонки списка.</summary>
        public string Caption()
        {
            // An empty or whitespace Object is replaced by a placeholder, and Shifr is appended
            // only when non-empty. The count is Lines.Count, so repeated codes are counted again.
            string obj = string.IsNullOrWhiteSpace(Object) ? "(объект не указан)" : Object;
            return Date + " · " + obj + (Shifr.Length > 0 ? " · " + Shifr : "") + " · кодов " + Lines.Count;
        }
    }
}
