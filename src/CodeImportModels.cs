/*
 * Holds the result of checking a survey against codes: per-point items, built line objects,
 * issues, pair rows and summary counts. CodeImportResult owns the lists and works out its counters
 * from them on every read, so the counts always match what the lists currently hold. CodeIssue and
 * CodePointItem wrap a FieldPoint and give display-ready values.
 */
using System.Linq;

namespace zenroZo
{
    sealed class CodeIssue
    {
        public IssueLevel Level;
        /// <summary>
        /// Any level other than Error shows the warning text.
        /// </summary>
        public string LevelText => Level == IssueLevel.Error ? "Ошибка" : "Внимание";
        public FieldPoint Pt;
        /// <summary>
        /// An issue may have no point. Every column taken from the point then shows 0 or an empty
        /// string instead of throwing.
        /// </summary>
        public int Line => Pt != null ? Pt.LineNo : 0;
        public string Num => Pt != null ? Pt.Num : "";
        public string Code => Pt != null ? Pt.Code : "";
        /// <summary>
        /// Coordinates use three decimals and a dot on any system culture. Z shows the height text
        /// as read from the file, not the number.
        /// </summary>
        public string X => Pt != null ? Pt.North.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";
        public string Y => Pt != null ? Pt.East.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";
        public string Z => Pt != null ? Pt.ZStr : "";
        public string Text { get; set; } = "";
    }

    sealed class CodePointItem
    {
        public FieldPoint Pt;
        public FieldCode Fc;
        public CodeObject Obj;
        public bool Vertex;
        public double? DzMm;
        public bool DzOk;
        public string LayerOverride;
        /// <summary>
        /// An explicit LayerOverride wins; otherwise the object's layer is used, and points with no
        /// object go to the 99_НЕРАСПОЗНАНО layer.
        /// </summary>
        public string Layer => LayerOverride ?? (Obj != null ? Obj.Layer : "99_НЕРАСПОЗНАНО");
    }

    sealed class CodeLineItem
    {
        public CodeObject Obj;
        public int? Num;                 // номер из кода - в имя объекта через «#»
        /// <summary>
        /// Title needs Obj to be set. Example: code "F", Mat "br" and Num 3 give "F-br#3"; the "#3"
        /// is left out for NewStyleLine or Element items.
        /// </summary>
        public string Title => Obj.Code + (Mat != "" ? "-" + Mat : "") + (Num.HasValue && !NewStyleLine && !Element ? "#" + Num.Value.ToString() : "");
        public string Key = "";
        public string Mat = "";          // материал - в имя объекта через «-»
        public readonly System.Collections.Generic.List<FieldPoint> Vertices = new System.Collections.Generic.List<FieldPoint>();
        public readonly System.Collections.Generic.List<bool> Arc = new System.Collections.Generic.List<bool>();
        public bool Closed;
        public bool RectBuilt;
        public bool IsCircle;
        public double Cx, Cy, Cr;
        public bool Element;
        public bool NewStyleLine;
        public bool EndedWithK;
    }

    sealed class CodePair
    {
        public string Kind { get; set; } = "";
        public string Number { get; set; } = "";
        public string A { get; set; } = "";
        public string B { get; set; } = "";
        public string DPlan { get; set; } = "";
        public string DZ { get; set; } = "";
        public string Note { get; set; } = "";
    }

    sealed class CodeImportResult
    {
        public readonly System.Collections.Generic.List<CodePointItem> Points = new System.Collections.Generic.List<CodePointItem>();
        public readonly System.Collections.Generic.List<CodeLineItem> Lines = new System.Collections.Generic.List<CodeLineItem>();
        public readonly System.Collections.Generic.List<CodeIssue> Issues = new System.Collections.Generic.List<CodeIssue>();
        public readonly System.Collections.Generic.List<CodePair> Pairs = new System.Collections.Generic.List<CodePair>();
        public readonly System.Collections.Generic.List<string> FileProblems = new System.Collections.Generic.List<string>();
        public int Total;
        public int SkippedPoints;
        public int SkippedLines;
        public int ReplacedLines;
        /// <summary>
        /// These counters run LINQ over the lists on every access, so each read scans the lists
        /// again.
        /// </summary>
        public int RectBuilt => Lines.Count(l => l.RectBuilt);
        public int Circles => Lines.Count(l => l.IsCircle);
        /// <summary>
        /// Recognized leaves out synthetic points, while Unrecognized counts every point without an
        /// object, synthetic or not.
        /// </summary>
        public int Recognized => Points.Count(p => p.Obj != null && !p.Pt.Synthetic);
        public int Unrecognized => Points.Count(p => p.Obj == null);
        public int Errors => Issues.Count(i => i.Level == IssueLevel.Error);
        public int WarningsCount => Issues.Count(i => i.Level == IssueLevel.Warning);
        public string Dates
        {
            get
            {
                // Dates are distinct ISO strings, so ordinal sorting is also chronological.
                var d = Points.Select(p => p.Pt.Date).Where(s => s != "").Distinct().OrderBy(s => s).ToList();
                if (d.Count == 0) return "нет (в файле нет примечания 13NM с датой)";
                string res = string.Join(", ", d.Select(Rus));
                // One suffix is used when every dated point took the header date. The other is
                // used when only some did, namely those before the first dated note.
                if (Points.Any(p => p.Pt.DateFromHeader))
                    res += Points.All(p => p.Pt.DateFromHeader || p.Pt.Date == "")
                        ? " (из заголовка файла - дата, которую записал прибор; примечаний 13NM с датой нет)"
                        : " (до первого примечания 13NM - дата из заголовка файла)";
                return res;
            }
        }
        public string File = "";
        /// <summary>
        /// Turns yyyy-MM-dd into dd.MM.yyyy, for example 2024-09-15 into 15.09.2024. Any string
        /// that is not exactly 10 characters long is returned unchanged.
        /// </summary>
        public static string Rus(string iso) => iso.Length == 10 ? iso.Substring(8, 2) + "." + iso.Substring(5, 2) + "." + iso.Substring(0, 4) : iso;
    }
}
