/*
 * Modal pickers shown before the main work. One returns the chosen string from a single-selection
 * list, and Many returns the checked strings. Both return null when the window closes without
 * confirmation.
 */
using System.Collections.Generic;
using System.Windows;

namespace zenroZo.Ui
{
    /// <summary>
    /// Диалоги выбора перед основным окном: что загружать/сохранять, —
    /// вызываются из команд AutoCAD. Возвращают выбранный вариант или null.
    /// </summary>
    public static class GeoChoose
    {
        /// <summary>Одиночный выбор из списка. null — отменено.</summary>
        public static string One(IList<string> names, string title, string prompt = null)
        {
            var w = new GeoWindow(title);
            var list = GeoUi.List(names, height: 300);
            list.MinWidth = 320;
            // The first item is preselected so OK works at once. With an empty list nothing is
            // selected, and the OK check keeps the dialog open.
            if (names.Count > 0) list.SelectedIndex = 0;
            // A double-click confirms only when an item is selected, the same rule the OK button
            // checks.
            list.MouseDoubleClick += (s, e) => { if (list.SelectedItem != null) w.DialogResult = true; };
            w.Body = prompt == null ? (UIElement)list : GeoUi.Stack(GeoUi.Label(prompt), list);
            w.AddOkCancel(() => list.SelectedItem != null);
            return w.ShowModal() ? list.SelectedItem as string : null;
        }

        /// <summary>Множественный выбор с флажками. null — отменено.</summary>
        public static List<string> Many(IEnumerable<string> names, string title, bool allChecked, string prompt = null)
        {
            var w = new GeoWindow(title);
            // Passing names as the checked set ticks every box, while null leaves them all
            // unticked.
            var list = new GeoCheckList(names, allChecked ? names : null) { MinWidth = 340 };
            var all = GeoUi.Button("Все", () => list.SetAll(true), 80);
            var none = GeoUi.Button("Ничего", () => list.SetAll(false), 80);
            none.Margin = new Thickness(8, 0, 0, 0);
            var tools = GeoUi.Row(all, none);
            tools.Margin = new Thickness(0, 8, 0, 0);
            w.Body = GeoUi.Stack(prompt == null ? null : GeoUi.Label(prompt), list, tools);
            w.AddOkCancel();
            // Pressing OK with nothing checked returns an empty list, which differs from the null
            // returned on cancel.
            return w.ShowModal() ? list.CheckedItems : null;
        }
    }
}
