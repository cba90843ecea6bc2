/*
 * Opens a modal editor over the code table stored in the active drawing. Entries come from the
 * drawing database, or from a default set, via ReadOrDefaults, and are shown in a panel. When the
 * save button is pressed, the panel's edited list is written back to the same database under a
 * document lock.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// Журнал кодов чертежа: таблица кодов, которая читается из текущего
    /// чертежа (или из стандартного набора) и сохраняется обратно в него.
    /// </summary>
    public class CodeDictCommands
    {
        [CommandMethod("GEODESAI_CODEDICT")]
        [CommandMethod("СЛОВАРЬКОДОВ")]
        [CommandMethod("GDCODES")]
        public void CodeDictCommand()
        {
            // Журнал живёт В ЧЕРТЕЖЕ. Всегда текущий чертёж: другой сменит
            // содержимое и отредактирует данные не того чертежа.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is nothing to edit, so the command exits without a
            // message.
            if (doc == null) return;
            var db = doc.Database;

            List<CodeDict.Entry> entries;
            // If reading fails, the error is shown and the command returns before any window is
            // created.
            try { entries = CodeDict.ReadOrDefaults(db); }
            catch (System.Exception ex) { GeoMessage.Error($"Журнал кодов: {ex.Message}"); return; }

            var panel = new CodeDictPanel(entries);
            var win = new GeoWindow("Журнал кодов чертежа");
            win.Body = GeoUi.Stack(panel, GeoUi.Label(
                "Журнал хранится в этом чертеже. " +
                "Указывается полный код без суффикса: GRV, FNC1, PILU2. " +
                "Проектная отметка: число или формула (=FP-1.200); " +
                "несколько отметок у кода — через «;» (-5.750; -6.100), расчёт идёт от ближайшей.",
                secondary: true));
            win.AddButton("Сохранить", () =>
            {
                try
                {
                    // Writing to the database from a window callback needs the document lock. The
                    // using block releases it as soon as Write returns, before the confirmation is
                    // shown.
                    using (doc.LockDocument()) CodeDict.Write(db, panel.Entries);
                    GeoMessage.Info($"Журнал кодов сохранён в чертеже: {panel.Entries.Count} кодов." +
                                    "\nИмпорт берёт отсюда названия, геометрию, проектные отметки, допуски, группы и слои.");
                }
                catch (System.Exception ex) { GeoMessage.Error($"Не удалось сохранить: {ex.Message}"); }
            }, true);
            win.AddButton("Закрыть", isCancel: true);
            win.ShowModal();
        }
    }
}
