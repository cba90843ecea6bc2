/*
 * Turns a raw field code into a FieldCode using one of two syntaxes. A code starting with a
 * command prefix such as PT_ is matched whole by Rx and fills Cmd, Obj, Mat and Num; any other
 * code must be 1–12 Latin letters and digits, may have a suffix from the rule set cut off, and the
 * rest splits into letters and an optional number. The library, when given, only decides which
 * remainders count as known codes. On failure Error is set and the call returns at once, leaving
 * the other fields at their defaults.
 */
using System.Text.RegularExpressions;

namespace zenroZo;

/// <summary>Разбор полевого кода в команду, объект, материал и номер.</summary>
internal static class FieldCodeParser
{
    /// <summary>
    /// Object letters are lazy so a trailing number goes to Num: PT_REL#12 and PT_REL12 both give
    /// REL and 12, and CN_FND-B5 gives FND, material B and 5.
    /// </summary>
    private static readonly Regex Rx = new(@"^(ST|CN|CL|BR|AR|PT)_([A-Z]+?)(?:-([A-Z]))?(?:#?(\d{1,4}))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RxNew = new(@"^[A-Z][A-Z0-9]{0,11}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RxCore = new(@"^(?<obj>[A-Z]+)(?<num>\d{1,4})?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static FieldCode Parse(string raw) => Parse(raw, null, null);

    public static FieldCode Parse(string raw, CodeLibrary lib) => Parse(raw, lib, null);

    public static FieldCode Parse(string raw, CodeLibrary lib, CodeRuleSet rules)
    {
        var fc = new FieldCode();
        // Input is trimmed and uppercased first, so pt_rel is parsed like PT_REL.
        var code = (raw ?? "").Trim().ToUpperInvariant();
        if (Regex.IsMatch(code, "^(ST|CN|CL|BR|AR|PT)_"))
        {
            var m = Rx.Match(code);
            if (!m.Success)
            {
                fc.Error = Regex.IsMatch(code, "[А-ЯЁ]") ? "в коде русские буквы - коды набираются латиницей" : "код не по правилам: КОМАНДА_ОБЪЕКТ[-М][#N], команды ST CN CL BR AR PT";
                return fc;
            }
            fc.Cmd = m.Groups[1].Value;
            fc.Obj = m.Groups[2].Value;
            fc.Mat = m.Groups[3].Value;
            if (m.Groups[4].Success) fc.Num = int.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
            return fc;
        }
        if (Regex.IsMatch(code, "[А-ЯЁ]"))
        {
            fc.Error = "в коде русские буквы - коды набираются латиницей";
            return fc;
        }
        if (!RxNew.IsMatch(code))
        {
            fc.Error = "код не по правилам. Запись: БУКВЫ + необязательный НОМЕР + необязательный СУФФИКС";
            return fc;
        }
        fc.NewStyle = true;
        var body = code;
        CodeSuffixRule chosenSuffix = null;
        // A code the library already knows is never split, so a known FNDT stays whole even if T
        // is a suffix rule.
        if (!Known(lib, code))
        {
            // суффикс срезается сначала там, где остаток узнан библиотекой; иначе - первый подходящий
            var suffixes = (rules ?? CodeRules.Defaults()).Suffixes.Where(r => !string.IsNullOrWhiteSpace(r.Suffix)).OrderByDescending(r => r.Suffix.Length).ThenBy(r => r.Suffix, StringComparer.OrdinalIgnoreCase).ToList();
            // Suffixes are tried longest first, ties alphabetically; firstBody keeps the first
            // remainder that merely fits the pattern and is used only if no remainder turns out to
            // be known.
            string firstBody = null;
            CodeSuffixRule firstSuffix = null;
            foreach (var rule in suffixes)
            {
                var suffix = rule.Suffix.ToUpperInvariant();
                // The remainder must be non-empty, so a code equal to a suffix is not cut.
                if (body.Length <= suffix.Length || !body.EndsWith(suffix, StringComparison.Ordinal)) continue;
                var cut = body.Substring(0, body.Length - suffix.Length);
                if (!RxCore.IsMatch(cut) && !Known(lib, cut)) continue;
                var m = RxCore.Match(cut);
                // With a suffix T and FND in the library, FND12T cuts to FND12, whose letter part
                // is known, so it is taken at once; without a library Known is always false and
                // the longest fitting suffix wins.
                if (!(Known(lib, cut) || (m.Success && Known(lib, m.Groups["obj"].Value)))) { firstBody ??= cut; firstSuffix ??= rule; continue; }
                firstBody = null; body = cut; chosenSuffix = rule; break;
            }
            if (chosenSuffix == null && firstBody != null) { body = firstBody; chosenSuffix = firstSuffix; }
        }
        // A body that does not fit letters-plus-number, such as one with digits in the middle, is
        // still accepted as the object when the library knows it.
        var mm = RxCore.Match(body);
        if (mm.Success)
        {
            fc.Obj = mm.Groups["obj"].Value;
            if (mm.Groups["num"].Success) fc.Num = int.Parse(mm.Groups["num"].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (Known(lib, body)) fc.Obj = body;
        else { fc.Error = $"код «{code}» не соответствует записи БУКВЫ + НОМЕР + СУФФИКС"; return fc; }
        // The suffix rule is applied only after Obj and Num are set.
        if (chosenSuffix != null) CodeRules.Apply(chosenSuffix, fc);
        return fc;
    }

    /// <summary>
    /// A null library knows no codes; both dictionaries ignore case.
    /// </summary>
    private static bool Known(CodeLibrary lib, string code) => lib != null && (lib.Lines.ContainsKey(code) || lib.Points.ContainsKey(code));
}

/// <summary>Результат разбора кода.</summary>
internal sealed class FieldCode
{
    public string Cmd = "";
    public string Obj = "";
    public string Mat = "";
    /// <summary>Суффикс конца линии.</summary>
    public string End = "";
    public string Aspect = "";
    public int? Num;
    /// <summary>
    /// False only for Cmd PT, so new-style codes, whose Cmd stays empty, report true.
    /// </summary>
    public bool IsLine => Cmd != "PT";
    public bool NewStyle;
    public bool Height;
    public bool HeightOnly;
    public bool PlanOnly;
    public bool Aux;
    /// <summary>Объектный код без префикса-команды: объект + номер.</summary>
    public string JournalCode => Obj + (Num.HasValue ? Num.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
    /// <summary>
    /// Stays null on success and is set only by a failed parse.
    /// </summary>
    public string Error;
}
