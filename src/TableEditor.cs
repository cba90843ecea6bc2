/*
 * Defines the row type of the auxiliary sheet and a WPF panel that edits a list of such rows in a
 * DataGrid with Add and Delete buttons. The panel's columns depend on its Kind: legend rows show
 * text and a unit picker, and tolerance rows show text, tolerance and document. Callers pass rows
 * in and take them out through Rows, and both directions copy, so grid edits never touch the
 * caller's objects. Reading Rows also commits any pending cell edit and drops empty user rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AcRx = Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;

namespace zenroZo
{
    // Внешняя (вспомогательная) ведомость: две таблицы — условные обозначения и
    // допуски — строки можно добавлять и удалять.
    public sealed class SheetRow
    {
        public bool Use { get; set; } = true;
        public string Kind { get; set; } = "user";
        public string Text { get; set; } = "";
        public string Unit { get; set; } = "мм";
        public string Tol { get; set; } = "";
        public string Doc { get; set; } = "";

        // программа / пользователь (вычисляется из вида строки)
        public string Source
        {
            // A row whose Kind is "user" shows the user label and any other Kind shows the program
            // label; the setter ignores writes, so the value always follows Kind.
            get => Kind == "user" ? User : Program;
            set { }
        }
        public const string Program = "программа";
        public const string User = "пользователь";

        /// <summary>
        /// Copies all six stored fields; Source needs no copy because it is derived from Kind.
        /// </summary>
        public SheetRow Copy() => new SheetRow
        {
            Use = Use, Kind = Kind, Text = Text, Unit = Unit, Tol = Tol, Doc = Doc
        };
    }

    public sealed class SheetRowsPanel : DockPanel
    {
        public enum Kind { Legend, Tolerance }
        /// <summary>
        /// Choices for the editable unit combo box; the empty entry allows a row with no unit.
        /// </summary>
        public static readonly string[] Units = { "мм", "см", "м", "" };

        readonly DataGrid _grid;
        readonly System.Collections.ObjectModel.ObservableCollection<SheetRow> _rows
            = new System.Collections.ObjectModel.ObservableCollection<SheetRow>();

        public SheetRowsPanel(Kind kind)
        {
            Width = 880;
            Height = 330;

            var bar = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0) };
            bar.Children.Add(GeoUi.Button("Добавить", AddRow, 96));
            var del = GeoUi.Button("Удалить", DeleteRow, 96);
            del.Margin = new Thickness(8, 0, 0, 0);
            bar.Children.Add(del);
            // The button bar is docked to the bottom before the grid is added, so the grid, as the
            // last child, fills the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            Children.Add(bar);

            _grid = GeoUi.Grid();
            // The grid is bound to the observable collection, so adding or removing items in _rows
            // updates the grid directly.
            _grid.ItemsSource = _rows;
            _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Вставить",
                Binding = new Binding("Use") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(70) });
            if (kind == Kind.Legend)
            {
                _grid.Columns.Add(GeoUi.TextColumn("Обозначение - пояснение", "Text", 560));
                _grid.Columns.Add(UnitColumn());
            }
            else
            {
                _grid.Columns.Add(GeoUi.TextColumn("Наименование параметра", "Text", 330));
                _grid.Columns.Add(GeoUi.TextColumn("Допуск", "Tol", 140));
                _grid.Columns.Add(GeoUi.TextColumn("Нормативный документ", "Doc", 200));
            }
            _grid.Columns.Add(GeoUi.TextColumn("Источник", "Source", 100, readOnly: true));
            Children.Add(_grid);
        }

        /// <summary>
        /// Shows Unit as plain text until the cell is edited, then switches to an editable combo
        /// box over Units that writes its text to Unit on every change.
        /// </summary>
        static DataGridTemplateColumn UnitColumn()
        {
            var display = new FrameworkElementFactory(typeof(TextBlock));
            display.SetBinding(TextBlock.TextProperty, new Binding("Unit"));
            display.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            var editor = new FrameworkElementFactory(typeof(ComboBox));
            editor.SetValue(ComboBox.IsEditableProperty, true);
            editor.SetValue(ItemsControl.ItemsSourceProperty, Units);
            editor.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            editor.SetBinding(ComboBox.TextProperty,
                new Binding("Unit") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return new DataGridTemplateColumn
            {
                Header = "Ед. изм.", Width = new DataGridLength(90),
                CellTemplate = new DataTemplate { VisualTree = display },
                CellEditingTemplate = new DataTemplate { VisualTree = editor }
            };
        }

        void AddRow()
        {
            var row = new SheetRow();
            _rows.Add(row);
            _grid.SelectedItem = row;
            _grid.ScrollIntoView(row);
            _grid.Focus();
            // Column 1 is the first column after the checkbox, which is the text column in both
            // layouts, so a new row opens straight into editing its text.
            _grid.CurrentCell = new DataGridCellInfo(row, _grid.Columns[1]);
            _grid.BeginEdit();
        }

        void DeleteRow()
        {
            // Ends any open edit before rows are removed; the selection is copied to a list
            // because removing rows changes SelectedItems while it is being enumerated.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var r in _grid.SelectedItems.OfType<SheetRow>().ToList())
                _rows.Remove(r);
        }

        public List<SheetRow> Rows
        {
            get
            {
                // Commits the open cell edit so that text still being typed is included in the
                // result.
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                return _rows
                    .Where(r => r.Kind != "user" ||
                        !string.IsNullOrWhiteSpace(r.Text) || !string.IsNullOrWhiteSpace(r.Tol))
                    .Select(r => { var c = r.Copy(); c.Text = (c.Text ?? "").Trim();
                        c.Unit = (c.Unit ?? "").Trim(); c.Tol = (c.Tol ?? "").Trim();
                        c.Doc = (c.Doc ?? "").Trim(); return c; })
                    .ToList();
            }
            set
            {
                // Replaces the grid contents with copies of the given rows; null clears the grid.
                _rows.Clear();
                foreach (var r in value ?? new List<SheetRow>())
                    _rows.Add(r.Copy());
            }
        }
    }
}
