/*
 * Factory methods that build WPF controls with shared sizes, margins and theme colours so that
 * dialogs look alike. Each call returns a new control for the caller to place. Stack and Row skip
 * null entries so optional parts can be passed inline. The table helpers give DataGrid columns an
 * editor style that matches the theme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace zenroZo.Ui
{
    /// <summary>
    /// Фабрика элементов для окон zenroZo: одинаковый вид и поведение
    /// во всех диалогах.
    /// </summary>
    public static class GeoUi
    {
        /// <summary>
        /// Secondary labels use the Text2 colour and others use Text. The right margin of 8 keeps a
        /// gap before the field placed beside the label in GeoForm.
        /// </summary>
        public static TextBlock Label(string text, bool secondary = false)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = secondary ? GeoTheme.Text2 : GeoTheme.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 8, 3)
            };
        }

        public static TextBlock Header(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 6, 0, 4)
            };
        }

        /// <summary>
        /// Width is left as NaN so the button grows with its text but never shrinks below minWidth.
        /// When no action is given, no Click handler is attached.
        /// </summary>
        public static Button Button(string text, Action onClick = null, double minWidth = 96)
        {
            var b = new Button
            {
                Content = text,
                Width = double.NaN,
                Height = 26,
                MinWidth = minWidth,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 12
            };
            if (onClick != null) b.Click += (s, e) => onClick();
            return b;
        }

        /// <summary>
        /// A NaN width stretches the box across its container. A fixed width aligns the box left
        /// instead of letting it sit centred.
        /// </summary>
        public static TextBox TextBox(string text = "", double width = double.NaN)
        {
            return new TextBox
            {
                Text = text ?? "",
                Width = width,
                Height = double.NaN,
                MinHeight = 24,
                HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// Built on TextBox so it keeps the same margin and minimum height, then changed to wrap,
        /// accept Enter, use a fixed height and show a vertical scroll bar when needed.
        /// </summary>
        public static TextBox MultilineTextBox(string text = "", double height = 120)
        {
            var t = TextBox(text);
            t.AcceptsReturn = true;
            t.TextWrapping = TextWrapping.Wrap;
            t.VerticalContentAlignment = VerticalAlignment.Top;
            t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            t.Height = height;
            return t;
        }

        public static ComboBox Combo(IEnumerable<string> items, string selected = null, bool editable = false, double width = double.NaN)
        {
            var c = new ComboBox
            {
                IsEditable = editable,
                Width = width,
                MinHeight = 24,
                HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The editable style is applied inside a try with an empty catch. If reading or
            // assigning it throws, the combo keeps its default look.
            if (editable)
                try { c.Style = GeoTheme.EditableComboStyle; } catch { }   // своя панель со стрелкой
            foreach (var it in items ?? Enumerable.Empty<string>())
                c.Items.Add(it);
            // For an editable combo the given text is shown even when it is not in the list. For a
            // non-editable one it is selected only if present.
            if (selected != null)
            {
                if (editable) c.Text = selected;
                else if (c.Items.Contains(selected)) c.SelectedItem = selected;
            }
            // A non-editable combo with items never starts empty: selected "X" with items A and B
            // falls back to A.
            if (c.SelectedIndex < 0 && !editable && c.Items.Count > 0) c.SelectedIndex = 0;
            return c;
        }

        public static CheckBox Check(string text, bool isChecked = false)
        {
            return new CheckBox { Content = text, IsChecked = isChecked };
        }

        public static RadioButton Radio(string text, string group, bool isChecked = false)
        {
            return new RadioButton { Content = text, GroupName = group, IsChecked = isChecked };
        }

        public static GroupBox Group(string header, UIElement content)
        {
            return new GroupBox
            {
                Header = header,
                Content = content,
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        public static StackPanel Stack(params UIElement[] items) { return Stack(Orientation.Vertical, items); }
        public static StackPanel Row(params UIElement[] items) { return Stack(Orientation.Horizontal, items); }

        /// <summary>
        /// Null items are skipped, so callers can pass a conditional element, as GeoChoose.Many
        /// does with its optional prompt.
        /// </summary>
        private static StackPanel Stack(Orientation o, UIElement[] items)
        {
            var p = new StackPanel { Orientation = o };
            foreach (var it in items) if (it != null) p.Children.Add(it);
            return p;
        }

        /// <summary>
        /// Setting multi switches to Extended selection, which allows Ctrl and Shift ranges.
        /// </summary>
        public static ListBox List(IEnumerable<string> items, bool multi = false, double height = 220)
        {
            var l = new ListBox { Height = height };
            l.SelectionMode = multi ? SelectionMode.Extended : SelectionMode.Single;
            foreach (var it in items ?? Enumerable.Empty<string>())
                l.Items.Add(it);
            return l;
        }

        // ------- таблицы -------

        /// <summary>Стиль редактирования ячейки в DataGrid: тот же фон поля, без белой рамки.</summary>
        public static Style CellEditStyle
        {
            // A new Style is built on every read, so each column gets its own instance.
            get
            {
                var s = new Style(typeof(TextBox));
                s.Setters.Add(new Setter(Control.BackgroundProperty, GeoTheme.Bg2));
                s.Setters.Add(new Setter(Control.ForegroundProperty, GeoTheme.Text));
                s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
                s.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                s.Setters.Add(new Setter(System.Windows.Controls.TextBox.TextAlignmentProperty, TextAlignment.Left));
                return s;
            }
        }

        /// <summary>Столбец с подходящим стилем редактирования.</summary>
        public static DataGridTextColumn TextColumn(string header, string path, double width, bool readOnly = false)
        {
            var c = new DataGridTextColumn();
            c.Header = header;
            // PropertyChanged pushes every keystroke to the bound item instead of waiting for the
            // cell to lose focus.
            c.Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            c.Width = new DataGridLength(width);
            c.IsReadOnly = readOnly;
            c.EditingElementStyle = CellEditStyle;
            return c;
        }

        /// <summary>Таблица в едином стиле: без линий сетки и заголовков строк.</summary>
        public static DataGrid Grid()
        {
            // Columns are not generated and users cannot add or delete rows, so callers must
            // supply columns themselves, for example through TextColumn.
            return new DataGrid
            {
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                AutoGenerateColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.None,
                RowHeaderWidth = 0
            };
        }
    }
}
