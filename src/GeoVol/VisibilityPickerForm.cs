/*
 * Asks the user to pick one of six visibility mode keys, shown as radio buttons, with the button
 * for the current mode checked at the start. SelectedMode starts as the value passed in and is
 * overwritten only inside the OK callback, with the key of the checked button.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using zenroZo.Ui;

namespace ZenroZo.GeoVol
{
    public class VisibilityPickerForm : GeoWindow
    {
        public string SelectedMode { get; private set; }

        /// <summary>
        /// Pairs each radio button with its mode key so the OK callback can map the checked button
        /// back to a key.
        /// </summary>
        private readonly List<(string Mode, RadioButton Radio)> _options = new List<(string, RadioButton)>();

        public VisibilityPickerForm(string currentMode)
            : base("Видимость поверхности")
        {
            SelectedMode = currentMode;

            var pnl = new StackPanel { MaxWidth = 420 };
            pnl.Children.Add(GeoUi.Label("Что показывать на чертеже для этой поверхности:", false));

            var stack = new StackPanel { Margin = new System.Windows.Thickness(8, 4, 8, 4) };
            var options = new[]
            {
                ("ALL",
                    "Показать всё (треугольники сетки + граница)"),
                ("HIDDEN",
                    "Скрыть полностью"),
                ("BOUNDARY",
                    "Оставить видимой только границу"),
                ("BOUNDARY_CONTOURS",
                    "Оставить видимой границу и горизонтали (горизонтали ещё не реализованы)"),
                ("BOUNDARY_SLOPE",
                    "Оставить видимой границу и откос (откос ещё не реализован)"),
                ("BOUNDARY_CONTOURS_SLOPE",
                    "Оставить видимой границу, горизонтали и откос (пока не реализованы)"),
            };
            foreach (var (mode, label) in options)
            {
                // Every button is created with the same group name, "VisibilityMode".
                var rb = GeoUi.Radio(label, "VisibilityMode", mode == currentMode);
                stack.Children.Add(rb);
                _options.Add((mode, rb));
            }
            // If the caller passed a mode we don't recognize, default to All.
            bool anyChecked = false;
            foreach (var (_, r) in _options) anyChecked |= r.IsChecked == true;
            // The first entry is "ALL". SelectedMode still holds the unrecognized value until OK
            // is pressed.
            if (!anyChecked) _options[0].Radio.IsChecked = true;

            pnl.Children.Add(stack);
            Body = pnl;

            AddOkCancel(() =>
            {
                // If more than one button reported checked, the last one in list order would win.
                foreach (var (mode, r) in _options)
                    if (r.IsChecked == true) SelectedMode = mode;
                return true;
            }, "ОК", "Отмена");
        }
    }
}
