using System;
using System.Collections.Generic;

namespace zenroZo.Codes
{
    /// <summary>Задача съёмки на стройке (правило каталога)</summary>
    internal sealed class SurveyTask
    {
        public string Id = "";
        public string Name = "";
        public string[] Keywords = new string[0];
        /// <summary>
        /// If any of these stems matches a word in the same segment, the task is dropped there even
        /// when a keyword matched.
        /// </summary>
        public string[] Unless = new string[0];      // этих слови — не эта задача
        public string[] Elements = new string[0];
        public string Note = "";

        /// <summary>Область задачи по её id (COMMON/ROAD/BUILDING)</summary>
        public string Scope { get { return CodeProgrammer.ScopeOf(Id); } }
    }

    /// <summary>Рекомендованный код — что значит для задачи и как снимать</summary>
    internal sealed class RecommendedCode
    {
        public SurveyTask Task;
        public CodeElement Element;
        public string HowTo = "";
        public int Quantity = 1; // количество элементов задачи (свай 3 — три сваи)
    }

    /// <summary>Результат по запросу</summary>
    internal sealed class ProgramResult
    {
        public string Request = "";
        public readonly List<SurveyTask> Tasks = new List<SurveyTask>();
        public readonly List<RecommendedCode> Codes = new List<RecommendedCode>();
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Keyed by task id ignoring case; Fill writes an entry for every task it processes.
        /// </summary>
        public readonly Dictionary<string, int> Quantities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int QuantityOf(SurveyTask task)
        {
            int q;
            // Falls back to 1 for a null task or an id with no entry, so the count shown is never
            // zero.
            return (task != null && Quantities.TryGetValue(task.Id, out q)) ? q : 1;
        }
        public bool Empty { get { return Codes.Count == 0; } }
    }
}
