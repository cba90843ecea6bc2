/*
 * Two modal WPF dialogs built on GeoWindow for VD_OTK marks: one sets the label layer and label
 * format, the other edits one mark's two texts, format, layer, tolerance flag and text height.
 * Both sort the given layer names case-insensitively into an editable combo, so the returned layer
 * may be typed text that is not in the list. The caller reads the public properties after the
 * dialog closes; most read the controls directly, while TxtHeight is a stored value that only the
 * OK handler updates.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using zenroZo.Ui;
using UApp = System.Windows.Application;
using UControl = System.Windows.Controls.Control;
using UElement = System.Windows.UIElement;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace zenroZo;

/// <summary>
/// WPF: настройки экземпляра «Вертикальность (VD_OTK)» — слой и формат подписи.
/// </summary>
public class VdOtkSettingsForm : GeoWindow
{
    readonly ComboBox _layerCombo;
    readonly RadioButton _rbTwoLines, _rbSlash;

    /// <summary>
    /// Trimmed because the combo is editable; the result can be empty if the user clears it.
    /// </summary>
    public string SelectedLayer => _layerCombo.Text.Trim();
    /// <summary>
    /// Only one of two strings ever comes out: "ЧерезСлеш" when the slash radio is checked and
    /// "ДвеСтроки" otherwise, so any other incoming format is normalised to two lines.
    /// </summary>
    public string SelectedFormat => _rbSlash.IsChecked == true ? "ЧерезСлеш" : "ДвеСтроки";

    public VdOtkSettingsForm(IEnumerable<string> layerNames, string currentLayer, string currentFormat)
        : base("Вертикальность (VD_OTK) — настройки")
    {
        _layerCombo = GeoUi.Combo(layerNames.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase), currentLayer, editable: true, 340);

        // Both radios share group "vdfmt" and their initial conditions are complements, so exactly
        // one starts checked, and unknown formats start on two lines.
        _rbTwoLines = GeoUi.Radio("В две строки (мм над стрелкой, отметка под стрелкой)", "vdfmt", isChecked: currentFormat != "ЧерезСлеш");
        _rbSlash = GeoUi.Radio("Одной строкой через слеш, у торца стрелки (\"25/145.67м\")", "vdfmt", isChecked: currentFormat == "ЧерезСлеш");

        // Children are label, combo and group, in this order; the margin statement right after
        // casts Body to StackPanel and relies on index 2 being the group.
        Body = GeoUi.Stack(
            GeoUi.Label("Слой меток:", secondary: false),
            _layerCombo,
            GeoUi.Group("Формат подписи метки",
                GeoUi.Stack(_rbTwoLines, _rbSlash)));
        ((System.Windows.FrameworkElement)((StackPanel)Body).Children[2]).Margin = new System.Windows.Thickness(0, 10, 0, 0);

        AddOkCancel();
    }
}

/// <summary>
/// WPF: редактор одной метки ВД — тексты «мм» и отметки, формат подписи, слой,
/// признак превышения допуска и высота текста.
/// </summary>
public class VdOtkMarkEditForm : GeoWindow
{
    readonly TextBox _mmBox, _elevBox;
    readonly RadioButton _rbTwoLines, _rbSlash;
    readonly ComboBox _layerCombo;
    readonly CheckBox _exceedBox;
    readonly TextBox _txtHBox;

    public string MmText => _mmBox.Text;
    public string ElevText => _elevBox.Text;
    public string SelectedFormat => _rbSlash.IsChecked == true ? "ЧерезСлеш" : "ДвеСтроки";
    public string SelectedLayer => _layerCombo.Text.Trim();
    public bool ExceedTolerance => _exceedBox.IsChecked == true;
    public double TxtHeight { get; private set; }

    public VdOtkMarkEditForm(IEnumerable<string> layerNames, string currentLayer,
        string currentMmText, string currentElevText, string currentFormat, bool currentExceed,
        double currentTxtH) : base("Вертикальность (VD_OTK) — редактор метки")
    {
        TxtHeight = currentTxtH;

        var form = new GeoForm(labelWidth: 130) { MinWidth = 440 };
        _mmBox = form.Add<TextBox>("Текст \"мм\":", GeoUi.TextBox(currentMmText));
        _elevBox = form.Add<TextBox>("Текст отметки:", GeoUi.TextBox(currentElevText));

        _rbTwoLines = GeoUi.Radio("В две строки (мм над стрелкой, отметка под стрелкой)", "vdfmt", isChecked: currentFormat != "ЧерезСлеш");
        _rbSlash = GeoUi.Radio("Одной строкой через слеш, у торца стрелки", "vdfmt", isChecked: currentFormat == "ЧерезСлеш");
        form.Add<StackPanel>("Формат подписи:", GeoUi.Stack(_rbTwoLines, _rbSlash));

        _layerCombo = form.Add<ComboBox>("Слой:", GeoUi.Combo(
            layerNames.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase), currentLayer, editable: true));
        _exceedBox = form.Add<CheckBox>("", GeoUi.Check("Допуск превышен (цвет)", currentExceed));
        // Formatted with up to three decimals in invariant culture, e.g. 1.23456 shows as "1.235",
        // which matches the invariant parse in the OK handler.
        _txtHBox = form.Add<TextBox>("Высота текста:",
            GeoUi.TextBox(currentTxtH.ToString("0.###", CultureInfo.InvariantCulture), width: 90));

        Body = form;

        AddOkCancel(onOk: () =>
        {
            // Text that fails invariant parsing, such as "2,5", or a value of zero or less leaves
            // the previous height unchanged without any message.
            if (double.TryParse(_txtHBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var th) && th > 0)
                TxtHeight = th;
            // Returns true in every case, including when the height was rejected.
            return true;
        });
    }
}
