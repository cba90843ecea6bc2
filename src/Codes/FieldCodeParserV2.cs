/*
 * Turns a typed field code into a ParsedFieldCode by matching it against a loaded CodeRegistry.
 * Parse normalises the text, tries a whole match on an element or alias, then peels off a one- or
 * two-letter mode suffix and hands the rest to TryBody. TryBody splits off the aspect after the
 * dot and the trailing digits and resolves the remaining letters as an element or alias. When
 * nothing matches, Suggest offers the nearest registry name by edit distance. JournalCode and
 * Canonical rebuild normalised text from the parsed parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace zenroZo.Codes
{
    /// <summary>Разбор полевого кода по реестру v2: латинский ЭЛЕМЕНТ + НОМЕР + .АСПЕКТ + РЕЖИМ.</summary>
    internal sealed class ParsedFieldCode
    {
        public CodeElement Element;       // null, если не распознан
        public int? Number;
        public string Aspect = "";        // V/N/S/C/A/T или ""
        public string AliasName = "";     // исходный алиас, если был
        /// <summary>
        /// Mode flags set by ApplyModes, which sets at most two of them for one code.
        /// </summary>
        public bool Close, End, Arc, Height, PlanOnly, Aux;
        public string Layer = "";         // слой с учётом аспекта
        public string Error;              // null - разбор без ошибок
        public string Suggestion = "";    // ближайший правильный код для подсказки
        /// <summary>
        /// Non-fatal notes, such as a missing required number; they do not affect Ok.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Ok also needs an element because TryBody can return an error result without one.
        /// </summary>
        public bool Ok { get { return Error == null && Element != null; } }

        /// <summary>Код журнала: элемент и номер, без аспекта и режимов.</summary>
        public string JournalCode
        {
            get
            {
                if (Element == null) return "";
                // For example element BK with Number 12 gives "BK12"; leading zeros typed in the
                // code are lost, as the number is stored as an int.
                return Element.Code + (Number.HasValue ? Number.Value.ToString(CultureInfo.InvariantCulture) : "");
            }
        }

        /// <summary>
        /// Rebuilds the code in the order element, number, dot and aspect, modes; for example BK,
        /// 3, aspect V, Close and Height give "BK3.VOH".
        /// </summary>
        public string Canonical
        {
            get
            {
                if (Element == null) return "";
                StringBuilder sb = new StringBuilder(JournalCode);
                if (Aspect.Length > 0) sb.Append('.').Append(Aspect);
                // HK stands for the whole auxiliary mode, so single-letter flags are not written
                // beside it.
                if (Aux) sb.Append("HK");
                else
                {
                    if (Close) sb.Append('O');
                    if (End) sb.Append('K');
                    if (Arc) sb.Append('D');
                    if (Height) sb.Append('H');
                    if (PlanOnly) sb.Append('P');
                }
                return sb.ToString();
            }
        }

        public override string ToString() { return Ok ? Canonical : "ERROR: " + Error; }
    }

    internal static class FieldCodeParserV2
    {
        /// <summary>
        /// Each Cyrillic letter maps to the Latin letter at the same position in the next string.
        /// </summary>
        private const string Cyrillic = "АВСЕНКМОРТХУ";
        private const string Latin = "ABCEHKMOPTXY";
        /// <summary>
        /// Suffixes accepted as modes; Parse tries a two-letter suffix before a one-letter one.
        /// </summary>
        private static readonly string[] ModeTexts = { "", "O", "K", "D", "H", "P", "HK", "OH", "KH", "DH" };

        /// <summary>Нормализация: верхний регистр, кириллица визуально равных букв - в латинские.</summary>
        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            StringBuilder sb = new StringBuilder(raw.Length);
            string t = raw.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                // Upper-casing first lets lowercase Cyrillic be mapped too; for example " вк1 о"
                // becomes "BK1O".
                char c = char.ToUpperInvariant(t[i]);
                int ci = Cyrillic.IndexOf(c);
                if (ci >= 0) c = Latin[ci];
                if (c != ' ' && c != '\t') sb.Append(c);
            }
            return sb.ToString();
        }

        public static ParsedFieldCode Parse(string raw, CodeRegistry registry)
        {
            ParsedFieldCode fc = new ParsedFieldCode();
            if (registry == null) { fc.Error = "реестр кодов не загружен"; return fc; }
            // Any registry error blocks all parsing, and only the first message is shown.
            if (registry.Errors.Count > 0) { fc.Error = "реестр кодов с ошибками: " + registry.Errors[0]; return fc; }
            string t = Normalize(raw);
            if (t.Length == 0) { fc.Error = "код пустой"; return fc; }

            // 1) Код целиком совпадает с элементом или алиасом.
            CodeElement direct = registry.FindElement(t);
            // A whole match wins before any suffix is stripped, so an element whose code ends in a
            // mode letter is not read as a shorter code plus a mode.
            if (direct != null) return Simple(direct, "", registry, "");
            CodeAlias directAlias = registry.FindAlias(t);
            if (directAlias != null)
            {
                CodeElement ae = registry.FindElement(directAlias.Code);
                if (ae != null) return Simple(ae, directAlias.Aspect, registry, directAlias.Name);
            }

            // 2) Режим в конце кода.
            // Неизвестные буквы запоминаются для сообщения об ошибке.
            string suffixError = null;
            // Length is capped at t.Length - 1 so at least one character stays for the body; for
            // example "BK1OH" first tries "OH" on "BK1", then "H" on "BK1O".
            for (int len = Math.Min(2, t.Length - 1); len >= 1; len--)
            {
                string modes = t.Substring(t.Length - len);
                if (Array.IndexOf(ModeTexts, modes) < 0) continue;
                string unknown;
                // TryBody returns null when this split does not fit and a result when it does; a
                // result ends the search even if it carries an Error.
                ParsedFieldCode done = TryBody(t.Substring(0, t.Length - len), registry, out unknown);
                // Keeps the unknown letters from the latest failed split for the error message.
                if (unknown != null) suffixError = unknown;
                if (done != null) { ApplyModes(done, modes); return done; }
            }

            // 3) Код без режима: аспект, номер, алиас.
            string unknownWhole;
            ParsedFieldCode whole = TryBody(t, registry, out unknownWhole);
            if (unknownWhole != null) suffixError = unknownWhole;
            if (whole != null) return whole;
            // The message names the unknown letters when some split reached the lookup; otherwise
            // the code broke the syntax rules.
            fc.Error = suffixError != null
                ? "код «" + suffixError + "» не найден в реестре"
                : "код не по правилам: ЭЛЕМЕНТ + НОМЕР + .АСПЕКТ + РЕЖИМ";
            // The suggestion is based on the unknown letters where known, else on the whole
            // normalised code.
            fc.Suggestion = Suggest(suffixError ?? t, registry);
            return fc;
        }

        /// <summary>
        /// Result for a code matched whole: there is no number and no mode, so only the
        /// required-number warning can apply.
        /// </summary>
        private static ParsedFieldCode Simple(CodeElement element, string aspect, CodeRegistry registry, string aliasName)
        {
            ParsedFieldCode fc = new ParsedFieldCode();
            fc.Element = element;
            fc.Aspect = aspect ?? "";
            fc.AliasName = aliasName ?? "";
            fc.Layer = registry.ResolveLayer(element, aspect);
            if (element.Number == "required")
                fc.Warnings.Add("для " + element.Code + " нужен номер: " + element.Code + "1");
            return fc;
        }

        /// <summary>
        /// Null means the body is empty or its letters name no element or alias, with
        /// unknownLetters set in the latter case; any other result is final and carries either an
        /// Error or a resolved element.
        /// </summary>
        private static ParsedFieldCode TryBody(string body, CodeRegistry registry, out string unknownLetters)
        {
            unknownLetters = null;
            if (body.Length == 0) return null;
            ParsedFieldCode fc = new ParsedFieldCode();

            // Аспект - после точки; если точек несколько - ошибка.
            string aspect = "";
            int dot = body.IndexOf('.');
            if (dot >= 0)
            {
                if (dot != body.LastIndexOf('.')) { fc.Error = "в коде больше одной точки"; return fc; }
                aspect = body.Substring(dot + 1);
                body = body.Substring(0, dot);
                // Exactly one letter from AspectNames is allowed after the dot; for example
                // "BK1.VV" is rejected.
                if (aspect.Length != 1) { fc.Error = "аспект - одна буква после точки: V, N, S, C, A, T"; return fc; }
                if (Array.IndexOf(CodeRegistry.AspectNames, aspect) < 0) { fc.Error = "аспект «" + aspect + "» неизвестен; допустимы V, N, S, C, A, T"; return fc; }
            }
            if (body.Length == 0) { fc.Error = "перед точкой нет кода элемента"; return fc; }

            // Номер - хвост из цифр, до четырёх.
            int d = body.Length;
            while (d > 0 && char.IsDigit(body[d - 1])) d--;
            // Digits are taken from the right end only: "BK12" splits into letters "BK" and digits
            // "12", while a digit inside the letters stays there and the lookup fails.
            string digits = body.Substring(d);
            string letters = body.Substring(0, d);
            // More than four digits is a hard error; four digits at most also keeps int.Parse
            // within range.
            if (digits.Length > 4) { fc.Error = "номер - от 1 до 4 цифр"; return fc; }
            if (letters.Length == 0) { fc.Error = "в коде нет букв элемента"; return fc; }
            if (digits.Length > 0) fc.Number = int.Parse(digits, CultureInfo.InvariantCulture);

            CodeElement el = registry.FindElement(letters);
            if (el == null)
            {
                // Letters that name no element are tried as an alias, which can supply both the
                // element and an aspect.
                CodeAlias alias = registry.FindAlias(letters);
                if (alias != null)
                {
                    el = registry.FindElement(alias.Code);
                    fc.AliasName = alias.Name;
                    if (alias.Aspect.Length > 0)
                    {
                        // An explicit aspect overrides a different alias aspect, with a warning;
                        // otherwise the alias aspect is used.
                        if (aspect.Length > 0 && !string.Equals(aspect, alias.Aspect, StringComparison.OrdinalIgnoreCase))
                            fc.Warnings.Add("алиас " + alias.Name + " обычно означает " + alias.Code + "." + alias.Aspect + " - принят явно указанный аспект " + aspect);
                        else aspect = alias.Aspect;
                    }
                }
            }
            // Returning null lets Parse try another split or report these letters.
            if (el == null) { unknownLetters = letters; return null; }  // неизвестный код

            // The aspect is checked against the element even when it came from the alias.
            if (aspect.Length > 0 && !el.Allows(aspect))
            {
                fc.Error = "аспект " + aspect + " не предусмотрен для " + el.Code + (el.Aspects.Count > 0 ? " (допустимы: " + string.Join(", ", el.Aspects.ToArray()) + ")" : "");
                return fc;
            }

            fc.Element = el;
            fc.Aspect = aspect;
            fc.Layer = registry.ResolveLayer(el, aspect);
            // A number on a code that takes none is accepted with a warning only.
            if (fc.Number.HasValue && el.Number == "none")
                fc.Warnings.Add("для " + el.Code + " номер не предусмотрен - он будет считаться отдельным элементом");
            if (!fc.Number.HasValue && el.Number == "required")
                fc.Warnings.Add("для " + el.Code + " нужен номер: " + el.Code + "1");
            return fc;
        }

        /// <summary>
        /// Every non-empty suffix in ModeTexts has a case here; any other string leaves all flags
        /// false.
        /// </summary>
        private static void ApplyModes(ParsedFieldCode fc, string modes)
        {
            switch (modes)
            {
                case "O": fc.Close = true; break;
                case "K": fc.End = true; break;
                case "D": fc.Arc = true; break;
                case "H": fc.Height = true; break;
                case "P": fc.PlanOnly = true; break;
                case "HK": fc.Aux = true; break;
                case "OH": fc.Close = true; fc.Height = true; break;
                case "KH": fc.End = true; fc.Height = true; break;
                case "DH": fc.Arc = true; fc.Height = true; break;
            }
        }

        /// <summary>Для кода с опечаткой: ближайшее по расстоянию слово из реестра, иначе пусто.</summary>
        public static string Suggest(string word, CodeRegistry registry)
        {
            if (string.IsNullOrEmpty(word) || registry == null) return "";
            string best = null;
            int bestDist = int.MaxValue;
            foreach (string name in registry.AllNames())
            {
                // Candidates whose length differs by more than 2 are skipped, since their distance
                // is at least that difference.
                if (Math.Abs(name.Length - word.Length) > 2) continue;
                int dist = Distance(word, name);
                // The strict comparison keeps the first candidate on ties, so element codes win
                // over aliases at equal distance.
                if (dist < bestDist) { bestDist = dist; best = name; }
            }
            // For example "BX" against "BK" has distance 1 and is suggested; a best distance of 3
            // gives "".
            return bestDist <= 2 ? best : "";
        }

        /// <summary>
        /// Levenshtein distance ignoring case, kept in two rows swapped after each character of a;
        /// after the last swap prev holds the final row, so prev[b.Length] is the answer.
        /// </summary>
        private static int Distance(string a, string b)
        {
            int[] prev = new int[b.Length + 1];
            int[] cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = char.ToUpperInvariant(a[i - 1]) == char.ToUpperInvariant(b[j - 1]) ? 0 : 1;
                    // Takes the minimum of insertion, deletion, and substitution or match.
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                int[] tmp = prev; prev = cur; cur = tmp;
            }
            return prev[b.Length];
        }
    }
}
