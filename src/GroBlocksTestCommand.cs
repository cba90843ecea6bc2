/*
 * Debug command that runs CollectBlockMarks on the active drawing with an empty second argument
 * and writes the count plus one "name;X;Y;H" line per mark to a fixed text file, or the exception
 * text if collection fails.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.IO;
using System.Text;

namespace zenroZo
{
    /// <summary>
    /// Тестовая команда: метки блоков, собранные CollectBlockMarks, выводятся в файл,
    /// а не в командную строку.
    /// </summary>
    public static class GroBlocksTestCommand
    {
        [CommandMethod("GROBLOCKMARKS")]
        public static void Run()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document nothing is written.
            if (doc == null) return;
            var sb = new StringBuilder();
            try
            {
                var ms = AiDocsCommands.CollectBlockMarks(doc.Database, "");
                sb.AppendLine("count=" + ms.Count);
                foreach (var m in ms)
                    sb.AppendLine($"{m.Name};{m.X};{m.Y};{m.H}");
            }
            catch (System.Exception ex)
            {
                sb.AppendLine("ERR " + ex);
            }
            // Written even after an error, replacing earlier output.
            File.WriteAllText(@"E:\zenroZo\work\storage-test\groblocks.txt", sb.ToString(), Encoding.UTF8);
        }
    }
}
