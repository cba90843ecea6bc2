/*
 * Builds a WPF dialog for deviation-mark settings, seeded from DeviationSettings after
 * EnsureLoaded, and writes the edited values back when confirmed. In run mode (forRun) it also
 * offers four result kinds and two layer checklists, one for project layers and one for survey
 * point layers. RefreshState enables only the tolerance rows that fit the chosen kind and
 * verticality mode. TryApply is passed to AddOkCancel; it validates each field in order and
 * returns false on the first failure, leaving DeviationSettings unchanged until every check has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using zenroZo.Ui;

namespace zenroZo
{
    public class DeviationSettingsForm : GeoWindow
    {
        readonly ComboBox _units;
        readonly RadioButton _rbSide, _rbBehind;
        readonly TextBox _offsetK;
        /// <summary>
        /// Each tolerance-table row owns a layer combo, a text-height box and one or two tolerance
        /// boxes; the Pts row serves kind 0, Centers kind 1, He kind 3, and both Vd rows kind 2.
        /// </summary>
        readonly ComboBox _lPts, _lCenters, _lVdO, _lVd;
        readonly TextBox _hPts, _hCenters, _hVdO, _hVd;
        readonly TextBox _tPts, _tCenters, _tVdOLow, _tVdOTilt, _tVd, _tVdUp;
        readonly RadioButton _rbTwoLines, _rbSlash;
        readonly RadioButton _rbModeAsIs, _rbModeNV, _rbModeVN;
        readonly TextBox _splitZ, _pairDist;
        /// <summary>
        /// Set from forRun; it decides whether the kind radios and checklists exist and whether
        /// TryApply stores RunKind and the checked layer lists.
        /// </summary>
        readonly bool _run;
        /// <summary>
        /// The index of each radio equals the RunKind value it represents; outside run mode the
        /// array stays full of nulls, so RefreshState is only wired up in run mode.
        /// </summary>
        readonly RadioButton[] _rbKind = new RadioButton[4];
        readonly ComboBox _lHe;
        readonly TextBox _hHe, _tHeUp, _tHeDown;
        readonly GeoCheckList _lbProj, _lbPts;
        readonly GroupBox _gVdBox;

        public DeviationSettingsForm(IEnumerable<string> layerNames, bool forRun = false)
            : base(forRun ? "Отклонения" : "Исполнительные схемы — настройки")
        {
            _run = forRun;
            // Called before any DeviationSettings value is read below, so every control is seeded
            // from the loaded values.
            DeviationSettings.EnsureLoaded();
            // Sorted once, case-insensitively; the same list feeds both checklists and every layer
            // combo in the tolerance table.
            var layers = layerNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            var body = new StackPanel { Width = 620 };

            if (forRun)
            {
                var kind = new StackPanel();
                var kinds = new[] { "Точки от проекта (план)", "По двум осям (центры)", "Вертикальность", "Высота" };
                var kindRow = new WrapPanel();
                // All four radios share the "devkind" group, and the one whose index equals the
                // saved RunKind starts checked.
                for (int k = 0; k < 4; k++)
                {
                    _rbKind[k] = GeoUi.Radio(kinds[k], "devkind", DeviationSettings.RunKind == k);
                    kindRow.Children.Add(_rbKind[k]);
                }
                kind.Children.Add(kindRow);

                var lists = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                lists.ColumnDefinitions.Add(new ColumnDefinition());
                lists.ColumnDefinitions.Add(new ColumnDefinition());
                _lbProj = new GeoCheckList(layers, DeviationSettings.RunProjLayers, 140) { Margin = new Thickness(0, 0, 6, 0) };
                _lbPts = new GeoCheckList(layers, DeviationSettings.RunPtLayers, 140) { Margin = new Thickness(6, 0, 0, 0) };
                var p = GeoUi.Stack(GeoUi.Label("Слои проекта (линии, окружности, блоки, полилинии):"), _lbProj);
                var s = GeoUi.Stack(GeoUi.Label("Слои съёмки (точки POINT):"), _lbPts);
                s.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(s, 1);
                lists.Children.Add(p);
                lists.Children.Add(s);
                kind.Children.Add(lists);
                kind.Children.Add(GeoUi.Label("Объекты берутся с отмеченных слоёв сами, вопросов нет (у \"по двум осям\" - только ось здания).", true));
                body.Children.Add(GeoUi.Group("Что получить и откуда брать объекты", kind));
            }

            var form = new GeoForm(190);
            _units = GeoUi.Combo(new[] { "ММ", "СМ" }, DeviationSettings.Units, false, 80);
            // Fmt uses the current culture, so the box may show a comma decimal separator; Num
            // later accepts either a comma or a dot.
            _offsetK = GeoUi.TextBox(Fmt(DeviationSettings.LabelOffsetK), 80);
            form.Add("Единицы отклонений:", _units);
            form.Add("Отступ, в высотах текста:", _offsetK);
            _rbSide = GeoUi.Radio("сбоку от наконечника", "devlabel", !DeviationSettings.LabelBehindArrow);
            _rbBehind = GeoUi.Radio("за наконечником, в линию", "devlabel", DeviationSettings.LabelBehindArrow);
            form.Add("Подпись у стрелки:", GeoUi.Row(_rbSide, _rbBehind));
            body.Children.Add(GeoUi.Group("Общее", form));

            // Four fixed-width columns hold the title, layer, text height and tolerance boxes; row
            // 0 is the header, and U appends each data row by advancing the captured row counter.
            var tol = new Grid();
            foreach (double w in new[] { 200, 180, 90, 120 }) tol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
            int row = 0;
            tol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            T(GeoUi.Label("Команда", true), 0, 0);
            T(GeoUi.Label("Слой меток", true), 0, 1);
            T(GeoUi.Label("Высота текста", true), 0, 2);
            T(GeoUi.Label("Допуск, мм", true), 0, 3);

            // Tolerance boxes are created before U because U takes them as params and lays them
            // side by side in the last column; two-box rows use width 52 so that 2 × (52 + 6
            // margin) = 116 fits the 120 column.
            _tPts = V(DeviationSettings.PtsTolMm);
            U("Отклонения", DeviationSettings.PtsLayer, DeviationSettings.PtsTxtH, out _lPts, out _hPts, _tPts);
            _tCenters = V(DeviationSettings.CentersTolMm);
            U("Отклонения 2", DeviationSettings.CentersLayer, DeviationSettings.CentersTxtH, out _lCenters, out _hCenters, _tCenters);
            _tHeUp = V(DeviationSettings.ElevTolUpMm, 52);
            _tHeDown = V(DeviationSettings.ElevTolDownMm, 52);
            U("Высота (вверх/вниз)", DeviationSettings.ElevLayer, DeviationSettings.ElevTxtH, out _lHe, out _hHe, _tHeUp, _tHeDown);
            _tVdOLow = V(DeviationSettings.VdOTolLowMm, 52);    // Допуск внизу
            _tVdOTilt = V(DeviationSettings.VdOTolTiltMm, 52); // Допуск на вертикальность
            U("Вертикальность (верх от низа)", DeviationSettings.VdOLayer, DeviationSettings.VdOTxtH, out _lVdO, out _hVdO, _tVdOLow, _tVdOTilt);
            _tVd = V(DeviationSettings.VdTolMm, 52);            // Допуск внизу
            _tVdUp = V(DeviationSettings.VdUpTolMm, 52);        // Допуск вверху
            U("Вертикальность (верх/низ)", DeviationSettings.VdLayer, DeviationSettings.VdTxtH, out _lVd, out _hVd, _tVd, _tVdUp);
            _tVdOLow.ToolTip = "Допуск по отклонению внизу, мм";
            _tVdOTilt.ToolTip = "Допуск на вертикальность (верх от низа), мм";
            _tVd.ToolTip = "Допуск внизу, мм";
            _tVdUp.ToolTip = "Допуск вверху, мм";
            body.Children.Add(GeoUi.Group("Допуски", tol));

            var vd = new StackPanel();
            vd.Children.Add(GeoUi.Label("Что показывать:"));
            // AsIs is checked whenever the saved VdMode is neither "НиВ" nor "ВотН", so an empty
            // or unknown value falls back to it, and it is saved as "КакЕсть".
            _rbModeAsIs = GeoUi.Radio("отклонения в плане с отметками", "vdmode", DeviationSettings.VdMode != "НиВ" && DeviationSettings.VdMode != "ВотН");
            _rbModeNV = GeoUi.Radio("верх и низ (Н и В - отклонения нижней и верхней точки от проекта)", "vdmode", DeviationSettings.VdMode == "НиВ");
            _rbModeVN = GeoUi.Radio("верх от низа (Н от проекта, значок вертикальности - верх от низа)", "vdmode", DeviationSettings.VdMode == "ВотН");
            vd.Children.Add(_rbModeAsIs);
            vd.Children.Add(_rbModeNV);
            vd.Children.Add(_rbModeVN);
            // A NaN split height shows as an empty box, meaning automatic; TryApply turns an empty
            // box back into NaN.
            _splitZ = GeoUi.TextBox(double.IsNaN(DeviationSettings.VdSplitZ) ? "" : Fmt(DeviationSettings.VdSplitZ), 80);
            _pairDist = GeoUi.TextBox(Fmt(DeviationSettings.VdPairDist), 80);
            var lr = GeoUi.Label("Радиус пары, м:");
            lr.Margin = new Thickness(20, 3, 8, 3);
            vd.Children.Add(GeoUi.Row(GeoUi.Label("Граница низ/верх, м (пусто = авто):"), _splitZ, lr, _pairDist));
            // Any saved VdFormat other than "ЧерезСлеш" selects the two-line layout.
            _rbTwoLines = GeoUi.Radio("Оформление: в две строки", "vdfmt", DeviationSettings.VdFormat != "ЧерезСлеш");
            _rbSlash = GeoUi.Radio("в одну строку (за торцом стрелки)", "vdfmt", DeviationSettings.VdFormat == "ЧерезСлеш");
            vd.Children.Add(GeoUi.Row(_rbTwoLines, _rbSlash));
            _gVdBox = GeoUi.Group("Вертикальность", vd);
            body.Children.Add(_gVdBox);

            Body = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };
            AddOkCancel(TryApply, forRun ? "Посчитать" : "ОК", "Отмена");

            // Both Checked and Unchecked refresh the enabled states, so they follow every switch
            // of kind or mode; outside run mode no handlers are attached and every row stays
            // enabled.
            if (forRun)
                foreach (var rb in _rbKind.Concat(new[] { _rbModeAsIs, _rbModeNV, _rbModeVN }))
                {
                    rb.Checked += (s, e) => RefreshState();
                    rb.Unchecked += (s, e) => RefreshState();
                }
            // Sets the enabled states for the loaded selection before the dialog is first shown.
            if (forRun) RefreshState();

            // Local helper that captures tol, row and layers; row is incremented before use, so
            // the first data row is 1, directly below the header.
            void U(string title, string layer, double txtH, out ComboBox layerBox, out TextBox heightBox, params TextBox[] tolBoxes)
            {
                int r = ++row;
                tol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                T(GeoUi.Label(title), r, 0);
                layerBox = GeoUi.Combo(layers, null, true);
                // The saved layer name is written into Text instead of being chosen as a selected
                // item.
                layerBox.Text = layer;
                layerBox.Margin = new Thickness(0, 2, 8, 2);
                T(layerBox, r, 1);
                heightBox = GeoUi.TextBox(Fmt(txtH), 80);
                T(heightBox, r, 2);
                var cell = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var b in tolBoxes)
                {
                    b.Margin = new Thickness(0, 2, 6, 2);
                    cell.Children.Add(b);
                }
                T(cell, r, 3);
            }
            // Places an element in the given cell of the tolerance grid.
            void T(UIElement el, int r, int c)
            {
                Grid.SetRow(el, r);
                Grid.SetColumn(el, c);
                tol.Children.Add(el);
            }
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, e.g. 2.5 gives "2.5" and 1.23456 gives
        /// "1.235", or "2,5" in a comma-decimal culture.
        /// </summary>
        static string Fmt(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        internal static TextBox V(double v, double w = 110) => GeoUi.TextBox(Fmt(v), w);

        /// <summary>
        /// The kind falls back to 0 when none of radios 1–3 is checked. The project list is
        /// disabled only for kind 3, matching TryApply, which does not require project layers for
        /// that kind. Example: kind 2 in AsIs mode enables the Vd layer, height and lower
        /// tolerance, but leaves the upper tolerance, split height and pair radius disabled.
        /// </summary>
        void RefreshState()
        {
            int kind = _rbKind[1].IsChecked == true ? 1 : _rbKind[2].IsChecked == true ? 2 : _rbKind[3].IsChecked == true ? 3 : 0;
            _lbProj.IsEnabled = kind != 3;
            _lHe.IsEnabled = _hHe.IsEnabled = _tHeUp.IsEnabled = _tHeDown.IsEnabled = kind == 3;
            _lPts.IsEnabled = _hPts.IsEnabled = _tPts.IsEnabled = kind == 0;
            _lCenters.IsEnabled = _hCenters.IsEnabled = _tCenters.IsEnabled = kind == 1;
            // "vn" is true in the top-from-bottom mode. That mode uses the VdO row, while the
            // top/bottom row is used otherwise.
            bool vn = _rbModeVN.IsChecked == true;
            _lVd.IsEnabled = _hVd.IsEnabled = _tVd.IsEnabled = kind == 2 && !vn;
            _tVdUp.IsEnabled = kind == 2 && _rbModeNV.IsChecked == true;
            _lVdO.IsEnabled = _hVdO.IsEnabled = _tVdOLow.IsEnabled = _tVdOTilt.IsEnabled = kind == 2 && vn;
            _gVdBox.IsEnabled = kind == 2;
            // The split height and pair radius only take part in the two paired modes, NV and VN.
            bool pair = _rbModeNV.IsChecked == true || _rbModeVN.IsChecked == true;
            _splitZ.IsEnabled = _pairDist.IsEnabled = kind == 2 && pair;
        }

        /// <summary>
        /// A comma is replaced by a dot before an invariant parse, so "1,5" becomes 1.5, while
        /// "1,234.5" becomes "1.234.5" and fails. Zero, negative values and NaN fail the v &gt; 0
        /// test. On failure the user is warned and the box is focused.
        /// </summary>
        static bool Num(TextBox tb, string what, out double v)
        {
            if (double.TryParse((tb.Text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                return true;
            GeoMessage.Warning("Поле «" + what + "»: нужно число больше нуля.");
            tb.Focus();
            return false;
        }

        /// <summary>
        /// The trimmed name must be non-empty and contain none of the listed characters, e.g.
        /// "Отклонения" passes and "a/b" fails.
        /// </summary>
        static bool Layer(ComboBox cb, string what, out string name)
        {
            name = (cb.Text ?? "").Trim();
            if (name.Length > 0 && name.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) < 0)
                return true;
            GeoMessage.Warning("Слой для «" + what + "»: пустое имя или недопустимые символы.");
            cb.Focus();
            return false;
        }

        /// <summary>
        /// Disabled rows are still validated, so a bad value in a greyed-out field still blocks
        /// confirmation. Checks run top to bottom and stop at the first failure, with focus left on
        /// that field.
        /// </summary>
        bool TryApply()
        {
            List<string> projChecked = null, ptChecked = null;
            int kind = 0;
            // слои проекта (линии, окружности, блоки, полилинии) и слои съёмки (точки)
            if (_run)
            {
                projChecked = _lbProj.CheckedItems;
                ptChecked = _lbPts.CheckedItems;
                // The radios share one group, so at most one is checked; if none is, kind stays 0.
                for (int k = 0; k < 4; k++)
                    if (_rbKind[k].IsChecked == true) kind = k;
                // Survey point layers are always required; project layers are required for every
                // kind except 3 (height).
                string miss = ptChecked.Count == 0 ? "Отметьте слои съёмки (точки)."
                    : projChecked.Count == 0 && kind != 3 ? "Отметьте слои проекта." : null;
                if (miss != null)
                {
                    GeoMessage.Warning(miss);
                    return false;
                }
            }

            if (!Num(_offsetK, "Отступ подписи", out double off)) return false;

            if (!Layer(_lPts, "Отклонения", out string lpts)
                || !Num(_hPts, "Отклонения: высота текста", out double hpts)
                || !Num(_tPts, "Отклонения: допуск", out double tpts)) return false;

            if (!Layer(_lCenters, "Отклонения 2", out string lctr)
                || !Num(_hCenters, "Отклонения 2: высота текста", out double hctr)
                || !Num(_tCenters, "Отклонения 2: допуск", out double tctr)) return false;

            if (!Layer(_lHe, "Высота", out string lhe)
                || !Num(_hHe, "Высота: высота текста", out double hhe)
                || !Num(_tHeUp, "Высота: допуск вверх", out double heUp)
                || !Num(_tHeDown, "Высота: допуск вниз", out double heDown)) return false;

            if (!Layer(_lVdO, "Вертикальность (верх от низа)", out string lvdo)
                || !Num(_hVdO, "Вертикальность (верх от низа): высота текста", out double hvdo)
                || !Num(_tVdOLow, "Вертикальность (верх от низа): допуск внизу", out double tvdoLow)
                || !Num(_tVdOTilt, "Вертикальность (верх от низа): допуск на вертикальность", out double tvdoTilt)) return false;

            if (!Layer(_lVd, "Вертикальность (верх/низ)", out string lvd)
                || !Num(_hVd, "Вертикальность (верх/низ): высота текста", out double hvd)
                || !Num(_tVd, "Вертикальность (верх/низ): допуск внизу", out double tvd)
                || !Num(_tVdUp, "Вертикальность (верх/низ): допуск вверху", out double tvdUp)) return false;

            double splitZ = double.NaN; // NaN = авто
            string szText = (_splitZ.Text ?? "").Trim().Replace(',', '.');
            // "авто" is also accepted as automatic. Short-circuit evaluation skips TryParse for
            // empty or "авто", so splitZ keeps its NaN. Unlike Num, any parsed number is accepted
            // here, including zero or a negative.
            if (szText.Length > 0 && !szText.Equals("авто", StringComparison.OrdinalIgnoreCase)
                && !double.TryParse(szText, NumberStyles.Float, CultureInfo.InvariantCulture, out splitZ))
            {
                GeoMessage.Warning("Поле «Граница низ/верх»: число (в метрах) или пусто для автоматического выбора.");
                _splitZ.Focus();
                return false;
            }
            // The pair radius is validated even when the mode does not use it, and it must be
            // greater than zero.
            if (!Num(_pairDist, "Радиус пары", out double pairDist)) return false;

            // Any selection other than "СМ", including none, is stored as "ММ".
            DeviationSettings.Units = (string)_units.SelectedItem == "СМ" ? "СМ" : "ММ";
            DeviationSettings.LabelBehindArrow = _rbBehind.IsChecked == true;
            DeviationSettings.LabelOffsetK = off;
            DeviationSettings.PtsLayer = lpts; DeviationSettings.PtsTxtH = hpts; DeviationSettings.PtsTolMm = tpts;
            DeviationSettings.CentersLayer = lctr; DeviationSettings.CentersTxtH = hctr; DeviationSettings.CentersTolMm = tctr;
            DeviationSettings.ElevLayer = lhe; DeviationSettings.ElevTxtH = hhe; DeviationSettings.ElevTolUpMm = heUp; DeviationSettings.ElevTolDownMm = heDown;
            DeviationSettings.VdOLayer = lvdo; DeviationSettings.VdOTxtH = hvdo;
            DeviationSettings.VdOTolLowMm = tvdoLow; DeviationSettings.VdOTolTiltMm = tvdoTilt; // модель: низ / на вертикальность
            DeviationSettings.VdLayer = lvd; DeviationSettings.VdTxtH = hvd;
            DeviationSettings.VdTolMm = tvd; DeviationSettings.VdUpTolMm = tvdUp; // две строки: низ / верх
            DeviationSettings.VdFormat = _rbSlash.IsChecked == true ? "ЧерезСлеш" : "ДвеСтроки";
            DeviationSettings.VdMode = _rbModeNV.IsChecked == true ? "НиВ"
                : _rbModeVN.IsChecked == true ? "ВотН"
                : "КакЕсть";
            DeviationSettings.VdSplitZ = splitZ;
            DeviationSettings.VdPairDist = pairDist;
            // The run-only values are stored only from the run dialog; the plain settings dialog
            // leaves the saved kind and layer lists untouched.
            if (_run)
            {
                DeviationSettings.RunKind = kind;
                DeviationSettings.RunProjLayers = projChecked;
                DeviationSettings.RunPtLayers = ptChecked;
            }
            return true;
        }
    }
}
