using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.AutoCAD.DatabaseServices;
using zenroZo.Ui;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBox = System.Windows.Controls.TextBox;

namespace zenroZo
{
    public partial class AsBuiltCommands
    {
        private sealed partial class AsBuiltForm
        {
            /// <summary>
            /// Окно ИМПОРТСХЕМА: таблица кодов файла (вид проверки, слои проекта, отметка),
            /// оформление листа и проверка по ГОСТ; кнопки «Построить» / «Только импорт» /
            /// «Отмена». Сохранённые выборы - из LoadOpt/LoadStr.
            /// </summary>
            public AsBuiltForm(Database db, string fileName, int pointCount, List<CodeRule> rules)
                : base("Импорт -> схема")
            {
                _db = db;
                _rules = rules;
                _rows = rules.Select(r => new RuleRow
                {
                    Rule = r,
                    Code = r.Code == "" ? "(без кода)" : r.Code,
                    Count = r.Count,
                    Kind = KindNames[r.Kind],
                    Layers = string.Join("; ", r.Layers),
                    Elev = r.Elev
                }).ToList();

                _grid = GeoUi.Grid();
                _grid.Height = 260;
                _grid.Columns.Add(GeoUi.TextColumn("Код", "Code", 90, true));
                _grid.Columns.Add(GeoUi.TextColumn("Точек", "Count", 60, true));
                _grid.Columns.Add(new DataGridComboBoxColumn
                {
                    Header = "Проверка",
                    ItemsSource = KindNames,
                    SelectedItemBinding = new Binding("Kind") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                    Width = new DataGridLength(260)
                });
                _grid.Columns.Add(GeoUi.TextColumn("Слои проекта", "Layers", 220, true));
                var pick = new FrameworkElementFactory(typeof(Button));
                pick.SetValue(ContentControl.ContentProperty, "...");
                pick.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnLayersClick));
                _grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(36),
                    CellTemplate = new DataTemplate { VisualTree = pick }
                });
                _grid.Columns.Add(GeoUi.TextColumn("Отметка, м", "Elev", 100));
                _grid.ItemsSource = _rows;

                _decorate = GeoUi.Check("Оформить лист (рамка и штамп в листе)", LoadOpt("decorate", 0) == 1);
                _gostCheck = GeoUi.Check("Проверить по ГОСТ после построения", LoadOpt("gostcheck", 0) == 1);
                _scaleBox = GeoUi.TextBox(LoadStr("scale", "500"), 80);

                Body = GeoUi.Stack(
                    GeoUi.Label($"Файл: {fileName}, точек: {pointCount}. Для каждого кода - что проверять и слои проекта."),
                    _grid,
                    GeoUi.Row(_decorate, GeoUi.Label("  масштаб 1:"), _scaleBox),
                    _gostCheck);

                AddButton("Построить", OnOk, isDefault: true);
                AddButton("Только импорт", OnOnlyImport);
                AddButton("Отмена", null, isCancel: true);
            }
        }
    }
}
