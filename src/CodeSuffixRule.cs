/*
 * Holds the rule data that CodeRules reads and writes: a suffix paired with one action, and the
 * full set with difference mode, earthwork labels, distances and the suffix list.
 */
namespace zenroZo
{
    /// <summary>
    /// Правило пользователя: суффикс кода точки → действие
    /// (одно из CodeRules.Actions).
    /// </summary>
    internal sealed class CodeSuffixRule
    {
        public string Suffix = "";
        public string Action = "";   // одно из CodeRules.Actions
        /// <summary>
        /// Shows the suffix with the action's display name, or with the raw action if it is not
        /// recognised.
        /// </summary>
        public override string ToString()
        {
            return Suffix + " — " + CodeRules.ActionName(Action);
        }
    }

    /// <summary>Полный набор правил кодов, хранимый в чертеже.</summary>
    internal sealed class CodeRuleSet
    {
        public string DeltaMode = CodeRules.FactMinusDesign;
        public string EarthNegative = "перебор";
        public string EarthPositive = "недобор";
        /// <summary>
        /// Null means no value is set; CodeRules.Write stores the 0.5 and 2 defaults in its place.
        /// </summary>
        public double? AutoCloseDist;          // метры (по умолчанию 0.5)
        public double? AutoCloseWarnDist;      // метры предупреждения (по умолчанию 2)
        public System.Collections.Generic.List<CodeSuffixRule> Suffixes =
            new System.Collections.Generic.List<CodeSuffixRule>();

        /// <summary>
        /// Suffix rules are copied one by one, so editing the clone's list or its rules leaves this
        /// set unchanged.
        /// </summary>
        public CodeRuleSet Clone()
        {
            return new CodeRuleSet
            {
                Suffixes = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(Suffixes,
                        r => new CodeSuffixRule { Suffix = r.Suffix, Action = r.Action })),
                DeltaMode = DeltaMode, EarthNegative = EarthNegative,
                EarthPositive = EarthPositive,
                AutoCloseDist = AutoCloseDist, AutoCloseWarnDist = AutoCloseWarnDist
            };
        }
    }
}
