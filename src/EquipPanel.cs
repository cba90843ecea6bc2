/*
 * Shows an editable WPF grid of surveying instruments and their verification data, with Add/Delete
 * buttons and a colour legend docked below it. The grid is bound to a private observable
 * collection of row objects. The Items setter fills that collection with copies of the caller's
 * items. The getter commits pending edits and returns trimmed copies, dropping rows whose text
 * fields are all blank. Each row's background comes from EquipStore.Status on the ValidTo text,
 * and it is recomputed when the row loads and after each cell edit.
 */
using zenroZo.Ui;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;

namespace zenroZo
{
    public sealed class EquipPanel : DockPanel
    {
        /// <summary>
        /// Suggestions for the type combo box; because the box is editable, text outside this list
        /// is also accepted and stored.
        /// </summary>
        public static readonly string[] Types = { "тахеометр", "нивелир", "GNSS-приёмник",
            "лазерный сканер", "рулетка", "рейка", "отражатель", "дальномер" };
        private readonly DataGrid _grid;
        /// <summary>
        /// The grid's ItemsSource, so adding or removing here updates the grid; callers only ever
        /// get copies through Items, never these instances.
        /// </summary>
        private readonly ObservableCollection<EquipItem> _rows = new ObservableCollection<EquipItem>();

        public EquipPanel()
        {
            Width = 1180; Height = 340;
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            bar.Children.Add(GeoUi.Button("Добавить", AddRow, 96));
            var del = GeoUi.Button("Удалить", DeleteRow, 96);
            del.Margin = new Thickness(8, 0, 0, 0);
            bar.Children.Add(del);
            bar.Children.Add(Legend(GeoTheme.RowError, "поверка просрочена"));
            bar.Children.Add(Legend(GeoTheme.RowWarn, "меньше 30 дней"));
            // The bar is docked and added before the grid, so the grid, added last, fills the
            // remaining space of the DockPanel.
            DockPanel.SetDock(bar, Dock.Bottom);
            Children.Add(bar);

            _grid = GeoUi.Grid();
            _grid.ItemsSource = _rows;
            _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            // With the PropertyChanged trigger, each click on the box reaches InDocs at once, not
            // only when the cell commits.
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "В док.", Width = new DataGridLength(55),
                Binding = new Binding(nameof(EquipItem.InDocs)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            _grid.Columns.Add(TypeColumn());
            _grid.Columns.Add(GeoUi.TextColumn("Модель", nameof(EquipItem.Model), 120, false));
            _grid.Columns.Add(GeoUi.TextColumn("Зав. №", nameof(EquipItem.Serial), 90, false));
            _grid.Columns.Add(GeoUi.TextColumn("Точность", nameof(EquipItem.Accuracy), 110, false));
            _grid.Columns.Add(GeoUi.TextColumn("№ свидетельства / Аршин", nameof(EquipItem.CertNo), 175, false));
            // Dates are free text; only day-first forms that EquipStore.TryDate accepts give a
            // colour, and any other text leaves the row uncoloured.
            _grid.Columns.Add(GeoUi.TextColumn("Дата поверки", nameof(EquipItem.CheckDate), 95, false));
            _grid.Columns.Add(GeoUi.TextColumn("Действительна до", nameof(EquipItem.ValidTo), 110, false));
            _grid.Columns.Add(GeoUi.TextColumn("Владелец", nameof(EquipItem.Owner), 110, false));
            _grid.Columns.Add(GeoUi.TextColumn("Примечание", nameof(EquipItem.Note), 150, false));
            // Fires whenever a row container is prepared, including reuse while scrolling, so a
            // recycled row never keeps the previous item's colour.
            _grid.LoadingRow += (s, e) => Paint(e.Row);
            // CellEditEnding runs before the edited value is written to the item, so painting is
            // queued at Background priority to see the new ValidTo.
            _grid.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(() => Paint(e.Row)),
                System.Windows.Threading.DispatcherPriority.Background);
            Children.Add(_grid);
        }

        /// <summary>
        /// Builds one legend entry: a bordered colour swatch followed by its caption.
        /// </summary>
        private static StackPanel Legend(Brush brush, string text)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center };
            p.Children.Add(new Border { Width = 14, Height = 14, Background = brush, BorderBrush = GeoTheme.Border,
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0) });
            p.Children.Add(new TextBlock { Text = text, Foreground = GeoTheme.Text2, VerticalAlignment = VerticalAlignment.Center });
            return p;
        }

        /// <summary>
        /// Builds the type column in code: a TextBlock for display and an editable ComboBox for
        /// editing. Both the typed text and a picked entry go straight to Type because of the
        /// PropertyChanged trigger.
        /// </summary>
        private static DataGridTemplateColumn TypeColumn()
        {
            var view = new FrameworkElementFactory(typeof(TextBlock));
            view.SetBinding(TextBlock.TextProperty, new Binding(nameof(EquipItem.Type)));
            view.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            var edit = new FrameworkElementFactory(typeof(ComboBox));
            edit.SetValue(ComboBox.IsEditableProperty, true);
            edit.SetValue(ItemsControl.ItemsSourceProperty, Types);
            edit.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            edit.SetBinding(ComboBox.TextProperty, new Binding(nameof(EquipItem.Type))
                { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return new DataGridTemplateColumn { Header = "Тип", Width = new DataGridLength(130),
                CellTemplate = new DataTemplate { VisualTree = view }, CellEditingTemplate = new DataTemplate { VisualTree = edit } };
        }

        // строка окрашивается по статусу поверки: красным — просрочена, жёлтым — до 30 дней
        private static void Paint(DataGridRow row)
        {
            // Skips null rows and rows whose item is not an EquipItem.
            if (!(row?.Item is EquipItem it)) return;
            // Status -1 (no or unparsable date) and 0 both reach ClearValue, which restores the
            // styled background instead of setting a fixed brush.
            int st = EquipStore.Status(it, DateTime.Today);
            if (st == 2) row.Background = GeoTheme.RowError;
            else if (st == 1) row.Background = GeoTheme.RowWarn;
            else row.ClearValue(DataGridRow.BackgroundProperty);
        }

        private void AddRow()
        {
            var it = new EquipItem();
            _rows.Add(it);
            _grid.SelectedItem = it;
            _grid.ScrollIntoView(it);
            // Column 1 is the type column because the checkbox is column 0; reordering columns
            // changes which cell opens for editing.
            _grid.CurrentCell = new DataGridCellInfo(it, _grid.Columns[1]);
            _grid.BeginEdit();
        }

        private void DeleteRow()
        {
            // The collection view does not allow removing items while an edit transaction is open,
            // so the edit is committed first.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            // The selection is snapshotted with ToList because removing rows changes SelectedItems
            // during the loop.
            foreach (var sel in _grid.SelectedItems.OfType<EquipItem>().ToList())
                _rows.Remove(sel);
        }

        public List<EquipItem> Items
        {
            get
            {
                // Commits first so a value still being typed is included in the result.
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                // A row with only the checkbox ticked and all text blank is dropped. For a kept
                // row, Model " X " becomes "X" and null fields become "".
                return _rows
                    .Where(r => new[] { r.Type, r.Model, r.Serial, r.Accuracy, r.CertNo, r.CheckDate,
                        r.ValidTo, r.Owner, r.Note }.Any(v => !string.IsNullOrWhiteSpace(v)))
                    .Select(r => new EquipItem
                    {
                        InDocs = r.InDocs, Type = TrimOrEmpty(r.Type), Model = TrimOrEmpty(r.Model), Serial = TrimOrEmpty(r.Serial),
                        Accuracy = TrimOrEmpty(r.Accuracy), CertNo = TrimOrEmpty(r.CertNo), CheckDate = TrimOrEmpty(r.CheckDate),
                        ValidTo = TrimOrEmpty(r.ValidTo), Owner = TrimOrEmpty(r.Owner), Note = TrimOrEmpty(r.Note)
                    }).ToList();
            }
            set
            {
                // Replaces all rows; a null value leaves an empty grid. Values are copied without
                // trimming.
                _rows.Clear();
                foreach (var it in value ?? new List<EquipItem>())
                    _rows.Add(new EquipItem { InDocs = it.InDocs, Type = it.Type, Model = it.Model,
                        Serial = it.Serial, Accuracy = it.Accuracy, CertNo = it.CertNo, CheckDate = it.CheckDate,
                        ValidTo = it.ValidTo, Owner = it.Owner, Note = it.Note });
            }
        }

        /// <summary>
        /// Maps null to "" and " abc " to "abc".
        /// </summary>
        internal static string TrimOrEmpty(string v) => (v ?? "").Trim();
    }
}
