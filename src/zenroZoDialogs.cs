using Autodesk.AutoCAD.DatabaseServices;

namespace zenroZo
{
    /// <summary>
    /// Диалоги выбора слоёв ZENROZO на WPF (<see cref="Ui.GeoWindow"/>).
    /// При отмене диалога возвращается null.
    /// </summary>
    public static class zenroZoDialogs
    {
        /// <summary>Имена всех слоёв чертежа в алфавитном порядке, без удалённых записей.</summary>
        private static List<string> LayerNames(Database db)
        {
            var names = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var record = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (!record.IsErased)
                        names.Add(record.Name);
                }
                tr.Commit();
            }
            // Ordinal, case-insensitive sort, so "a1" and "A2" stay next to each other.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>Выбор одного слоя: "ОК" выделено по умолчанию, двойной щелчок равен ОК, Esc отменяет.</summary>
        public static string? ChooseLayerDialog(Database db, string? preselect = null)
        {
            var names = LayerNames(db);
            // A drawing with no listed layers returns null, the same result as a cancelled dialog.
            if (names.Count == 0)
                return null;

            var window = new Ui.GeoWindow("Выбор слоя")
            {
                Width = 340,
                Height = 460,
                SizeToContent = System.Windows.SizeToContent.Manual,
            };
            var list = Ui.GeoUi.List(names, false, 220);
            // A NaN height lets the list stretch to fill the fixed-size window.
            list.Height = double.NaN;
            int preselectIndex = preselect is null
                ? -1
                : names.FindIndex(n => string.Equals(n, preselect, StringComparison.OrdinalIgnoreCase));
            // If there is no preselect, or it is not found, the first layer is selected, so OK is
            // enabled from the start.
            list.SelectedIndex = preselectIndex >= 0 ? preselectIndex : 0;
            list.Loaded += (s, e) =>
            {
                // Прокрутка к выбранному слою и фокус в список,
                // чтобы Esc сразу отменял диалог.
                list.ScrollIntoView(list.SelectedItem);
                list.Focus();
            };
            list.MouseDoubleClick += (s, e) =>
            {
                // Setting DialogResult closes the modal window as if OK had been pressed.
                if (list.SelectedItem != null)
                    window.DialogResult = true;
            };

            window.Body = list;
            window.AddOkCancel(() => list.SelectedItem != null, "ОК", "Отмена");

            if (!window.ShowModal())
                return null;

            return list.SelectedItem as string;
        }

        /// <summary>
        /// Диалог множественного выбора слоёв с флажком перед каждым слоем и кнопками
        /// "Все"/"Ничего"; Esc отменяет. <paramref name="preselect"/> перечисляет слои,
        /// отмеченные при открытии. Возвращает список отмеченных имён слоёв или null,
        /// если пользователь отменил диалог.
        /// </summary>
        public static List<string>? ChooseLayersDialog(Database db, IEnumerable<string>? preselect = null,
            string title = ZenroZoStrings.DialogLayersTitle)
        {
            var names = LayerNames(db);

            var window = new Ui.GeoWindow(title)
            {
                Width = 360,
                Height = 480,
                SizeToContent = System.Windows.SizeToContent.Manual,
            };

            var list = new Ui.GeoCheckList(names, preselect, 300)
            {
                Height = double.NaN,
            };

            var panel = new System.Windows.Controls.DockPanel();
            var checkRow = Ui.GeoUi.Row(
                Ui.GeoUi.Button(ZenroZoStrings.LayerCheckAll, () => list.SetAll(true), 80),
                Ui.GeoUi.Button(ZenroZoStrings.LayerCheckNone, () => list.SetAll(false), 80));
            checkRow.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            ((System.Windows.Controls.Button)checkRow.Children[1]).Margin = new System.Windows.Thickness(8, 0, 0, 0);
            // The button row has to be added before the list. DockPanel gives its last child the
            // remaining space, so the list fills the area above the buttons.
            System.Windows.Controls.DockPanel.SetDock(checkRow, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(checkRow);
            panel.Children.Add(list);

            window.Body = panel;
            // A null predicate leaves OK always enabled, so the result can be an empty list. That
            // is distinct from null, which means cancel.
            window.AddOkCancel(null, "ОК", "Отмена");

            if (!window.ShowModal())
                return null;

            return list.CheckedItems;
        }
    }
}
