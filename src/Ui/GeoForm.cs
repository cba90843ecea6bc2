/*
 * Layout helpers for dialogs. GeoForm is a two-column grid that appends one auto-height row per
 * Add call, placing either a label and a control side by side or one control across both columns.
 * GeoCheckList is a list of check boxes whose ticked texts are read back as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace zenroZo.Ui
{
    /// <summary>
    /// Двухколоночная форма параметров: подпись слева, поле справа. Чтобы окна
    /// почти не писали Grid.SetRow вручную, добавление идёт через Add().
    /// </summary>
    public class GeoForm : Grid
    {
        public GeoForm(double labelWidth = double.NaN)
        {
            // NaN, the default, sizes the label column to its widest label. Any other value fixes
            // its width.
            ColumnDefinitions.Add(new ColumnDefinition { Width = double.IsNaN(labelWidth) ? GridLength.Auto : new GridLength(labelWidth) });
            // The field column takes the remaining width but never less than 160.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        }

        public T Add<T>(string label, T control) where T : UIElement
        {
            // The row index is taken before the new row is added, so the first call uses row 0.
            int r = RowDefinitions.Count;
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (string.IsNullOrEmpty(label))
            {
                // подпись не нужна — контрол на всю ширину
                Grid.SetRow(control, r);
                Grid.SetColumn(control, 0);
                Grid.SetColumnSpan(control, 2);
            }
            else
            {
                var l = GeoUi.Label(label);
                Grid.SetRow(l, r);
                Grid.SetColumn(l, 0);
                Children.Add(l);
                Grid.SetRow(control, r);
                Grid.SetColumn(control, 1);
            }
            // Returning the control lets callers create it and keep a reference in one expression.
            Children.Add(control);
            return control;
        }
    }

    /// <summary>Список с флажками — основа выбора многих вариантов.</summary>
    public class GeoCheckList : ListBox
    {
        public GeoCheckList(IEnumerable<string> items, IEnumerable<string> checkedItems = null, double height = 300)
        {
            // иначе берётся светлый стиль ListBox из системных ресурсов
            SetResourceReference(FrameworkElement.StyleProperty, typeof(ListBox));
            Height = height;
            SelectionMode = SelectionMode.Single;
            // Matching against the checked set ignores case, so checking "abc" ticks an item
            // "ABC".
            var check = new HashSet<string>(checkedItems ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var it in items ?? Enumerable.Empty<string>())
                Items.Add(new CheckBox { Content = it, IsChecked = check.Contains(it), Margin = new Thickness(0, 1, 0, 1) });
        }

        public IEnumerable<CheckBox> Boxes { get { return Items.OfType<CheckBox>(); } }

        public List<string> CheckedItems
        {
            // Each value is the string originally passed as the item, so results keep the item's
            // spelling rather than the spelling used in the checked set.
            get { return Boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content).ToList(); }
        }

        public void SetAll(bool value)
        {
            foreach (var b in Boxes) b.IsChecked = value;
        }
    }
}
