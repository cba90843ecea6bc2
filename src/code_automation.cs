using System;
using System.Collections.Generic;
using System.Linq;

namespace zenroZo
{
    /// <summary>
    /// Правило таблицы кодов: для кода точки задаёт действия над номером, отметкой, кодом,
    /// точкой, линией и состоянием слоя. Правило словесно описывает каждое заданное действие.
    /// </summary>
    internal sealed class CodeAutomationRule
    {
        /// <summary>
        /// "DEFAULT" means "not overridden". ToString leaves such actions out, and For can return
        /// rules with any field still "DEFAULT".
        /// </summary>
        public string Code = "", Number = "DEFAULT", Elevation = "DEFAULT";
        public string CodeLabel = "DEFAULT", Point = "DEFAULT";
        public string Line = "DEFAULT", LayerState = "DEFAULT";

        /// <summary>
        /// A shallow copy is enough here, since every field is an immutable string.
        /// </summary>
        public CodeAutomationRule Clone() { return (CodeAutomationRule)MemberwiseClone(); }

        public override string ToString()
        {
            var actions = new List<string>();
            void Add(string title, string action)
            {
                if (action != "DEFAULT") actions.Add(title + ": " + CodeAutomation.ActionName(action));
            }
            Add("номер", Number); Add("отметка", Elevation); Add("код", CodeLabel);
            Add("точка", Point); Add("линия", Line);
            // The layer state has its own name lookup, separate from the other actions.
            if (LayerState != "DEFAULT") actions.Add("слой: " + CodeAutomation.LayerStateName(LayerState));
            return Code + (actions.Count == 0 ? " — без переопределений" : " — " + string.Join("; ", actions));
        }
    }

    internal sealed class CodeAutomationSet
    {
        public readonly List<CodeAutomationRule> Rules = new List<CodeAutomationRule>();

        /// <summary>Ищет правило: последнее с тем же кодом, затем с буквенной частью кода, затем
        /// встроенное по умолчанию, затем общее "*"; иначе номер и код скрываются.</summary>
        public CodeAutomationRule For(string code)
        {
            // Last match wins, so a later rule for the same code replaces an earlier one. A rule
            // for the exact code beats one for its letters part. A built-in default is tried
            // before "*", so "*" only reaches codes that have no built-in default.
            code = (code ?? "").Trim().ToUpperInvariant();
            string letters = CodeAutomation.Letters(code);
            var rule = Rules.LastOrDefault(r => string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase))
                ?? Rules.LastOrDefault(r => string.Equals(r.Code, letters, StringComparison.OrdinalIgnoreCase))
                ?? CodeAutomation.DefaultFor(code)
                ?? Rules.LastOrDefault(r => r.Code == "*");
            // With nothing found, the rule keeps the normalised code, hides the number and code
            // label, and leaves all other actions at "DEFAULT".
            if (rule == null) rule = new CodeAutomationRule { Code = code, Number = "HIDE", CodeLabel = "HIDE" };
            return rule;
        }
    }

    /// <summary>Формат меток точек.</summary>
    internal sealed class CodeLabelFormat
    {
        public static readonly CodeLabelFormat Default = new CodeLabelFormat();
        public int? ZDecimals;
        public bool DevCm;
        public int DevDecimals;
    }
}
