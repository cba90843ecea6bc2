/*
 * Maps point-code suffixes to actions and keeps those rules, together with the difference
 * settings, in the drawing. Write rebuilds a dictionary under the named objects dictionary. It
 * holds a SETTINGS Xrecord with five Text values (difference mode, two earthwork labels, two
 * distances) and one Xrecord per suffix, keyed by the suffix, whose single value is the action.
 * Read parses that layout back, drops anything it does not recognise, and returns the built-in
 * rules when the dictionary is absent. Apply turns one rule's action into flags on a FieldCode.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace zenroZo
{
    /// <summary>
    /// Чтение/запись набора правил кодов в чертеже (словарь Xrecord
    /// в словаре именованных объектов).
    /// </summary>
    internal static class CodeRules
    {
        // Режим разности отметок: факт − проект или проект − факт.
        public const string FactMinusDesign = "FACT_MINUS_DESIGN";
        /// <summary>
        /// Read ignores any stored mode other than these two, and Write stores any mode other than
        /// DesignMinusFact as FactMinusDesign.
        /// </summary>
        public const string DesignMinusFact = "DESIGN_MINUS_FACT";

        private const string DictName = "GEODESAI_CODERULES";
        private const string SettingsName = "SETTINGS";

        // Расстояния (м) автоматического замыкания контура и предупреждения по умолчанию.
        public const double DefaultAutoCloseDist = 0.5;
        public const double DefaultAutoCloseWarnDist = 2.0;

        // Действия суффиксов и их названия для пользователя.
        public static readonly string[] Actions =
        {
            "CLOSE", "END", "ARC", "HEIGHT_ONLY", "PLAN_ONLY", "AUX",
            "CLOSE_HEIGHT", "END_HEIGHT", "ARC_HEIGHT"
        };
        /// <summary>
        /// Runs parallel to Actions: an action and its display name share an index, so both arrays
        /// must keep the same order and length.
        /// </summary>
        private static readonly string[] ActionNames =
        {
            "Замкнуть контур", "Завершить линию", "Точка дуги", "Только отметка",
            "Только план (без ΔZ)", "Вспомогательная точка",
            "Замкнуть + важная отметка", "Завершить + важная отметка",
            "Дуга + важная отметка"
        };

        public static string ActionName(string action)
        {
            int i = Array.IndexOf(Actions, action ?? "");
            // An unknown action is shown as its raw string, and a null one as an empty string.
            return i < 0 ? action ?? "" : ActionNames[i];
        }

        public static string ActionFromName(string name)
        {
            int i = Array.IndexOf(ActionNames, name ?? "");
            // An unknown display name maps to an empty action, which Write skips because it is not
            // in Actions.
            return i < 0 ? "" : Actions[i];
        }

        public static CodeRuleSet Defaults()
        {
            CodeRuleSet set = new CodeRuleSet();
            // There is one default suffix per action, nine in all, and the letters match those
            // Apply writes into End.
            Add(set, "O", "CLOSE");
            Add(set, "K", "END");
            Add(set, "D", "ARC");
            Add(set, "H", "HEIGHT_ONLY");
            Add(set, "P", "PLAN_ONLY");
            Add(set, "HK", "AUX");
            Add(set, "OH", "CLOSE_HEIGHT");
            Add(set, "KH", "END_HEIGHT");
            Add(set, "DH", "ARC_HEIGHT");
            return set;
        }

        private static void Add(CodeRuleSet set, string suffix, string action)
        {
            set.Suffixes.Add(new CodeSuffixRule { Suffix = suffix, Action = action });
        }

        /// <summary>Загружает правила из чертежа; если их там нет – правила по умолчанию.</summary>
        public static CodeRuleSet Read(Database db)
        {
            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            CodeRuleSet set = new CodeRuleSet();
            // Defaults apply only when the dictionary is missing entirely; an existing dictionary
            // with no suffix entries yields an empty suffix list.
            if (!nod.Contains(DictName)) { return Defaults(); }

            DBDictionary dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                if (!(tr.GetObject(entry.Value, OpenMode.ForRead) is Xrecord xr) || xr.Data == null) { continue; }
                // Non-string values become empty strings, so every position can be compared and
                // parsed the same way.
                string[] parts = xr.Data.AsArray().Select(t => t.Value as string ?? "").ToArray();
                if (entry.Key == SettingsName)
                {
                    // An unrecognised mode keeps the CodeRuleSet default, FactMinusDesign.
                    if (parts.Length > 0 && (parts[0] == FactMinusDesign || parts[0] == DesignMinusFact))
                    { set.DeltaMode = parts[0]; }
                    if (parts.Length > 1) { set.EarthNegative = parts[1]; }
                    if (parts.Length > 2) { set.EarthPositive = parts[2]; }
                    // A distance replaces the null default only when it parses in invariant
                    // culture and is positive; "0" or "abc" leave it null.
                    if (parts.Length > 3 && double.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d) && d > 0)
                    { set.AutoCloseDist = d; }
                    if (parts.Length > 4 && double.TryParse(parts[4], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d2) && d2 > 0)
                    { set.AutoCloseWarnDist = d2; }
                }
                else if (parts.Length > 0 && Array.IndexOf(Actions, parts[0]) >= 0)
                {
                    // Only entries whose first value is a known action reach here, and the key is
                    // upper-cased to match how Write stores it.
                    set.Suffixes.Add(new CodeSuffixRule { Suffix = entry.Key.ToUpperInvariant(), Action = parts[0] });
                }
            }
            set.Suffixes = set.Suffixes.OrderBy(r => r.Suffix).ToList();
            return set;
        }

        public static void Write(Database db, CodeRuleSet rules)
        {
            // A null set writes the built-in rules.
            rules = rules ?? Defaults();
            using Transaction tr = db.TransactionManager.StartTransaction();
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary dict;
            if (nod.Contains(DictName))
            {
                dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
                // The entries are copied to a list first, because removing from the dictionary
                // while enumerating it would change the collection being walked.
                foreach (DBDictionaryEntry old in dict.Cast<DBDictionaryEntry>().ToList())
                {
                    ObjectId id = old.Value;
                    dict.Remove(old.Key);
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                }
            }
            else
            {
                dict = new DBDictionary();
                nod.SetAt(DictName, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }

            // Distances are written with up to three decimals in invariant culture. A null
            // AutoCloseDist becomes "0.5", a null AutoCloseWarnDist becomes "2", and 1.23456
            // becomes "1.235", so Read gets explicit values back.
            Xrecord settings = new Xrecord
            {
                Data = new ResultBuffer(
                    new TypedValue((int)DxfCode.Text, rules.DeltaMode == CodeRules.DesignMinusFact
                        ? CodeRules.DesignMinusFact : CodeRules.FactMinusDesign),
                    new TypedValue((int)DxfCode.Text, rules.EarthNegative ?? ""),
                    new TypedValue((int)DxfCode.Text, rules.EarthPositive ?? ""),
                    new TypedValue((int)DxfCode.Text, (rules.AutoCloseDist ?? CodeRules.DefaultAutoCloseDist)
                        .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)),
                    new TypedValue((int)DxfCode.Text, (rules.AutoCloseWarnDist ?? CodeRules.DefaultAutoCloseWarnDist)
                        .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
            };
            dict.SetAt(SettingsName, settings);
            tr.AddNewlyCreatedDBObject(settings, true);

            System.Collections.Generic.HashSet<string> seen =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (CodeSuffixRule rule in rules.Suffixes)
            {
                // Suffixes are trimmed and upper-cased, so " hk " is stored as "HK".
                string suffix = (rule.Suffix ?? "").Trim().ToUpperInvariant();
                // Empty suffixes and unknown actions are dropped. Among suffixes that are equal
                // ignoring case, only the first in list order is kept.
                if (suffix.Length == 0 || Array.IndexOf(Actions, rule.Action) < 0 || !seen.Add(suffix)) { continue; }
                Xrecord xr = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, rule.Action)) };
                dict.SetAt(suffix, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            tr.Commit();
        }

        /// <summary>Применяет действие правила суффикса к коду точки.</summary>
        public static void Apply(CodeSuffixRule rule, FieldCode fc)
        {
            // Unknown actions leave fc unchanged. The combined actions set End and Height but not
            // HeightOnly, unlike HEIGHT_ONLY.
            switch (rule.Action)
            {
                case "CLOSE": fc.End = "O"; break;
                case "END": fc.End = "K"; break;
                case "ARC": fc.End = "D"; break;
                case "HEIGHT_ONLY": fc.Height = true; fc.HeightOnly = true; break;
                case "PLAN_ONLY": fc.PlanOnly = true; break;
                case "AUX": fc.Aux = true; break;
                case "CLOSE_HEIGHT": fc.End = "O"; fc.Height = true; break;
                case "END_HEIGHT": fc.End = "K"; fc.Height = true; break;
                case "ARC_HEIGHT": fc.End = "D"; fc.Height = true; break;
            }
        }
    }
}
