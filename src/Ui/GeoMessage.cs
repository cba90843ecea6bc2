/*
 * Shows a themed modal message with a coloured strip beside the text and returns whether the user
 * confirmed it. Info, Warning and Error differ only in caption and strip colour. Ask shows Yes and
 * No buttons and returns true only for Yes.
 */
using System.Windows;

namespace zenroZo.Ui
{
    /// <summary>Информационное сообщение в виде плашки zenroZo вместо MessageBox из Windows.</summary>
    public static class GeoMessage
    {
        public static void Info(string text) { Show(text, GeoMessageKind.Info); }
        public static void Warning(string text) { Show(text, GeoMessageKind.Warning); }
        public static void Error(string text) { Show(text, GeoMessageKind.Error); }
        public static bool Ask(string text) { return Show(text, GeoMessageKind.Question); }

        public static bool Show(string text, GeoMessageKind kind)
        {
            // Info, and any kind not listed, gets the generic caption.
            string caption = kind == GeoMessageKind.Error ? "Ошибка"
                : kind == GeoMessageKind.Warning ? "Внимание"
                : kind == GeoMessageKind.Question ? "Вопрос" : "Сообщение";

            var w = new GeoWindow(caption) { ResizeMode = ResizeMode.NoResize, MaxWidth = 560 };

            // цветная полоса-индикатор слева от текста
            var accent = new System.Windows.Controls.Border
            {
                Width = 4,
                Background = kind == GeoMessageKind.Error ? System.Windows.Media.Brushes.IndianRed
                    : kind == GeoMessageKind.Warning ? System.Windows.Media.Brushes.Goldenrod
                    : GeoTheme.Active,
                Margin = new Thickness(0, 0, 12, 0)
            };
            var t = new System.Windows.Controls.TextBlock
            {
                Text = text ?? "",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 480,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var row = new System.Windows.Controls.DockPanel { MinWidth = 300 };
            System.Windows.Controls.DockPanel.SetDock(accent, System.Windows.Controls.Dock.Left);
            row.Children.Add(accent);
            row.Children.Add(t);
            w.Body = row;
            if (kind == GeoMessageKind.Question)
            {
                // No has no click action. As a cancel button it closes the modal window with a
                // false result, so Ask returns false.
                w.AddButton("Да", () => w.DialogResult = true, isDefault: true);
                w.AddButton("Нет", null, isCancel: true);
            }
            else
            {
                // One button is both default and cancel, so Enter returns true and Esc closes the
                // window with false.
                w.AddButton("ОК", () => w.DialogResult = true, isDefault: true, isCancel: true);
            }
            // If showing the themed window throws, a standard MessageBox titled with the product
            // name is shown instead. Its result counts as true only for Yes on a question, or OK
            // otherwise.
            try { return w.ShowModal(); }
            catch
            {
                // без диалоговой системы AutoCAD — обычное окно
                return System.Windows.MessageBox.Show(text, Product,
                    kind == GeoMessageKind.Question ? System.Windows.MessageBoxButton.YesNo : System.Windows.MessageBoxButton.OK)
                    == (kind == GeoMessageKind.Question ? System.Windows.MessageBoxResult.Yes : System.Windows.MessageBoxResult.OK);
            }
        }

        private static string Product { get { return "zenroZo"; } }
    }
}
