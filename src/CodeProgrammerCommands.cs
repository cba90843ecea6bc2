using Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// Программатор тахеометра: открывает окно программатора кодов
    /// для текущего чертежа.
    /// </summary>
    public class CodeProgrammerCommands
    {
        /// <summary>
        /// All four command names run the same handler.
        /// </summary>
        [CommandMethod("GEODESAI_CODEPROGRAM")]
        [CommandMethod("ПРОГРАММАТОРКОДОВ")]
        [CommandMethod("CODEPROGRAM")]
        [CommandMethod("MELRADEX_CODEPROGRAM")]
        public void Run()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document nothing opens. The window is always bound to the current
            // drawing.
            if (doc == null) return;
            CodeProgrammerWindow.Show(doc);
        }
    }

    /// <summary>
    /// Одна строка программы тахеометра.
    /// </summary>
    internal sealed class CodeProgramRow
    {
        public string Code { get; set; }
        public int Quantity { get; set; }
        public string Name { get; set; }
        public string Aspects { get; set; }
        public string HowTo { get; set; }
        public string Layer { get; set; }
        public string Tolerance { get; set; }
    }
}
