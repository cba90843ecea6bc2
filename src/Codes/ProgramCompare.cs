/*
 * Holds a planned and an actual list of codes, together with the codes missing from the fact and
 * those beyond the plan. Matches and Summary only read these lists; nothing here fills or compares
 * them.
 */
using System.Collections.Generic;
using System.Text;

namespace zenroZo.Codes
{
    /// <summary>План программы — что изошло рекомендацией, факт — что снято (журнал/файл)</summary>
    internal sealed class ProgramCompare
    {
        public List<string> Planned = new List<string>();
        public List<string> Actual = new List<string>();
        public List<string> MissingInFact = new List<string>();
        public List<string> ExtraInFact = new List<string>();

        /// <summary>
        /// Judged from the two difference lists alone; Planned and Actual are not compared here.
        /// </summary>
        public bool Matches { get { return MissingInFact.Count == 0 && ExtraInFact.Count == 0; } }

        public string Summary()
        {
            // An empty plan takes precedence, even when the fact has extra codes.
            if (Planned.Count == 0) return "Программа пустая — сверять нечего.";
            if (Matches) return "Программа совпадает с фактом: все коды плана применены.";
            StringBuilder sb = new StringBuilder();
            sb.Append("План: " + Planned.Count + " кодов, факт: " + Actual.Count + ". ");
            if (MissingInFact.Count > 0) sb.Append("Не снято: " + string.Join(", ", MissingInFact) + ". ");
            if (ExtraInFact.Count > 0) sb.Append("Сверх плана: " + string.Join(", ", ExtraInFact) + ".");
            return sb.ToString().Trim();
        }
    }
}
