/*
 * Turns a survey file into a list of FieldPoint records and adds readable messages about bad lines
 * to the caller's list. Read first decodes the bytes into lines. It then uses the .sdr reader when
 * the extension or the first five lines call for it, and otherwise the delimited-text reader. Both
 * readers store the 1-based source line number on each point and keep the height text as written
 * next to its parsed value. Dates come from notes or headers in .sdr files and from an optional
 * sixth column in text files; they are always yyyy-MM-dd or empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace zenroZo
{
    /// <summary>
    /// Чтение файла съёмки: либо текст «имя, X, Y, Z, код» (по строкам), либо файл тахеометра .sdr.
    /// .sdr: 08TP / 08KI / 08CO - точка: ID, X(North), Y(East), Z и код (поля фиксированной ширины 16 знаков);
    /// 13NM<текст> - примечание (может содержать дату); 00NM ... DD-MMM-YY - заголовок файла с датой.
    /// Запись 08.. с полями через пробел тоже обрабатывается.
    /// </summary>
    internal static class SurveyFileReader
    {
        // 1-индексированный срез (как Mid): если поле выходит за строку - кусок будет короче.
        static string Sub(string s, int start1, int len = -1)
        {
            var i = start1 - 1;
            // A start past the end gives an empty string instead of an exception, so short records
            // read as empty fields. Example: Sub("08TP12", 5, 16) returns "12", because 4 + 16
            // exceeds the length 6.
            if (i >= s.Length) return "";
            if (len < 0 || i + len > s.Length) return s.Substring(i);
            return s.Substring(i, len);
        }

        public static string[] ReadAllLines(string file)
        {
            // Кодировка: сначала UTF-8 (строгая), иначе - Windows-1251 (подобрать .NET не обязан), иначе - Latin-1.
            var bytes = File.ReadAllBytes(file);
            string text;
            // The throwing UTF-8 decoder raises DecoderFallbackException on invalid byte
            // sequences, and that exception is the only thing that moves decoding on to code page
            // 1251.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException)
            {
                try
                {
                    // Code page 1251 is unavailable on .NET until the code pages provider is
                    // registered. If it still fails, ISO-8859-1 (28591) maps every byte and cannot
                    // fail.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    text = Encoding.GetEncoding(1251).GetString(bytes);
                }
                catch { text = Encoding.GetEncoding(28591).GetString(bytes); }
            }
            // GetString keeps a leading byte order mark, and it would break the "00NM" key checks
            // on the first line.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            // \r\n и одиночный \r приводим к \n (как StreamReader)
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        public static bool IsSdr(string file, string[] lines)
        {
            if ((Path.GetExtension(file) ?? "").ToLowerInvariant() == ".sdr") return true;
            // A file without the .sdr extension is still read as SDR when any of its first five
            // lines is a 00NM header.
            return lines.Take(5).Any(l => l.StartsWith("00NM"));
        }

        public static List<FieldPoint> Read(string file, List<string> bad)
        {
            var lines = ReadAllLines(file);
            // bad receives the messages from whichever reader runs, so it must not be null.
            return IsSdr(file, lines) ? ReadSdr(lines, bad) : ReadTxt(lines, bad);
        }

        /// <summary>
        /// A comma is accepted as the decimal separator, and null counts as a failed parse.
        /// Thousands separators are not allowed, so "1,234.5" becomes "1.234.5" and fails.
        /// </summary>
        static bool TryNum(string s, out double v) =>
            double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        // Примечания: «Д240915», «Д2024-09-15», «Д15.09.2024», «15.09.24» и т. п. Возвращает ISO-дату или "".
        public static string ParseDate(string note)
        {
            var t = (note ?? "").Trim();
            // Six digits read as YYMMDD in the 2000s: "Д240915" gives 2024-09-15.
            var m = Regex.Match(t, @"^[DdДд]?\s*(\d{2})(\d{2})(\d{2})$");
            if (m.Success) return Make(2000 + int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            m = Regex.Match(t, @"^[DdДд]?\s*(\d{4})-(\d{1,2})-(\d{1,2})$");
            if (m.Success) return Make(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            m = Regex.Match(t, @"^[DdДд]?\s*(\d{1,2})\.(\d{1,2})\.(\d{4}|\d{2})$");
            if (m.Success)
            {
                int y = int.Parse(m.Groups[3].Value);
                // Two-digit years move into the 2000s, so "15.09.24" gives 2024-09-15.
                if (y < 100) y += 2000;
                return Make(y, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value));
            }
            return "";
        }

        // Дата вида "08-JUN-24/ 8:04" (месяц по-английски или по двум последним буквам русского сокращения).
        // Возвращает ISO либо "".
        static readonly string[] MonthsEn = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        static readonly string[] MonthEnds = { "НВ", "ЕВ", "АР", "ПР", "АЙ", "ЮН", "ЮЛ", "ВГ", "ЕН", "КТ", "ОЯ", "ЕК" };

        public static string ParseSdrHeaderDate(string line)
        {
            // Takes the first day-month-year group anywhere in the line. A time after it, as in
            // "08-JUN-24/ 8:04", is ignored.
            var m = Regex.Match(line ?? "", @"(\d{1,2})-(\S{3})-(\d{2,4})\b");
            if (!m.Success) return "";
            string mon = m.Groups[2].Value.ToUpperInvariant();
            int month = Array.IndexOf(MonthsEn, mon) + 1;
            // If the three letters are not an English month, only the last two are compared with
            // MonthEnds, and the first letter is ignored.
            if (month == 0) month = Array.IndexOf(MonthEnds, mon.Substring(1)) + 1;
            if (month == 0) return "";
            int y = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            if (y < 100) y += 2000;
            return Make(y, month, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Checks the day against the real calendar, so 2023-02-29 gives "". The year is clamped
        /// only for DaysInMonth, which would throw outside 1 to 9999; the output keeps the year
        /// unchanged.
        /// </summary>
        static string Make(int y, int mo, int d) => mo >= 1 && mo <= 12 && d >= 1 && d <= DateTime.DaysInMonth(Math.Max(1, Math.Min(9999, y)), mo) ? $"{y:0000}-{mo:00}-{d:00}" : "";

        // ---------------- .sdr ----------------
        public static List<FieldPoint> ReadSdr(string[] lines, List<string> bad)
        {
            var pts = new List<FieldPoint>();
            string date = "";                          // дата из последнего примечания 13NM
            string hdrDate = "";                      // дата из заголовка файла 00NM
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i];
                if (ln.Length < 4) continue;
                string key = ln.Substring(0, 4);
                // The header date is read from column 25 onward. Points use it only until a 13NM
                // note with a readable date appears.
                if (key == "00NM") { hdrDate = ParseSdrHeaderDate(Sub(ln, 25)); continue; }   // имя файла + дата
                if (key == "13NM")                      // примечание: дата DYYMMDD и т. п., иначе - дата вида DD-MMM-YY
                {
                    string note = Sub(ln, 5);
                    string dt = ParseDate(note);
                    if (dt == "") dt = ParseSdrHeaderDate(note);
                    // A note without a recognisable date leaves the current date in force until a
                    // later dated note.
                    if (dt != "") date = dt;
                    continue;
                }
                string rec = key.Substring(2, 2), type = key.Substring(0, 2);
                // Other records, including 08 records of other kinds, are skipped without any
                // message.
                if (type != "08" || (rec != "TP" && rec != "KI" && rec != "CO")) continue;

                // Формат прибора: ID | X(Сев) | Y(Ист) | Z | код
                string id = Sub(ln, 5, 16).Trim();
                string sx = Sub(ln, 21, 16).Trim();
                string sy = Sub(ln, 37, 16).Trim();
                // The tail from column 53 is split at the first whitespace into height and code,
                // so a code may contain spaces.
                var mtail = Regex.Match(Sub(ln, 53), @"^\s*(\S+)\s*(.*)$");
                string sz = mtail.Success ? mtail.Groups[1].Value : "";
                string code = mtail.Success ? mtail.Groups[2].Value.Trim() : "";
                // If the fixed-width fields fail to parse, the record is tried again as
                // whitespace-separated tokens. The line is reported only when both attempts fail.
                if (id == "" || !TryNum(sx, out double north1) || !TryNum(sy, out double east1) || !TryNum(sz, out double z1))
                {
                    // Запись с полями через пробел: id, X, Y, Z, код...
                    var tk = ln.Substring(4).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Tokens after the four-character key are read as id, north, east and height.
                    // Any remaining code words are joined again with single spaces.
                    if (tk.Length >= 4 && TryNum(tk[1], out north1) && TryNum(tk[2], out east1) && TryNum(tk[3], out z1))
                    { id = tk[0]; sz = tk[3]; code = tk.Length > 4 ? string.Join(" ", tk.Skip(4)) : ""; }
                    else { bad.Add($"Строка {i + 1}: не распознана запись SDR - «{ln.TrimEnd()}»"); continue; }
                }
                // DateFromHeader marks points that took the 00NM header date because no dated 13NM
                // note came before them.
                pts.Add(new FieldPoint { LineNo = i + 1, Num = id, North = north1, East = east1, Z = z1, ZStr = sz, Code = code, Date = date != "" ? date : hdrDate, DateFromHeader = date == "" && hdrDate != "" });
            }
            return pts;
        }

        // ---------------- Текст: «имя, X, Y, Z, код[, дата]» ----------------
        public static List<FieldPoint> ReadTxt(string[] lines, List<string> bad)
        {
            var pts = new List<FieldPoint>();
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim(' ', '\t');
                if (line.Length == 0) continue;
                // Commas, semicolons, tabs and spaces all split fields, and runs of them merge, so
                // a code containing a space is cut into separate fields.
                var t = line.Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 4) { bad.Add($"Строка {i + 1}: меньше 4 значений - «{line}»"); continue; }
                if (!TryNum(t[1], out double north) || !TryNum(t[2], out double east) || !TryNum(t[3], out double z))
                { if (i > 0) bad.Add($"Строка {i + 1}: не числа в координатах - «{line}»"); continue; }
                // The fifth field is the code and the sixth goes through ParseDate; further fields
                // are ignored, and an unreadable date becomes "".
                pts.Add(new FieldPoint { LineNo = i + 1, Num = t[0], North = north, East = east, Z = z, ZStr = t[3], Code = t.Length >= 5 ? t[4] : "", Date = t.Length >= 6 ? ParseDate(t[5]) : "" });
            }
            return pts;
        }
    }
}
