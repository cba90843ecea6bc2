/*
 * Runs an AutoCAD command that finds the first number in each chosen single-line or multiline
 * text, applies a user-built chain of operations to it and writes the result back with the text's
 * own decimal separator and sign. The chain can add, subtract, multiply, divide, round, move the
 * text to a layer or set its text style. Run loads the shared State (kept in the registry and in a
 * static field) and lists the drawing's layers and styles. It then shows CalcForm in a loop,
 * because the form closes itself whenever the user wants to pick texts or layers on screen. On OK,
 * the form's BuildOps and target lookup give Execute a list of Op records and object ids. Execute
 * creates any missing layers and calls ApplyChain for each entity in one transaction. ApplyChain
 * uses FindNum to locate the number, and NumToStr and WithSign to format the new value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AppWin = System.Windows;
using Wpf = System.Windows.Controls;
using WpfMedia = System.Windows.Media;

namespace zenroZo
{
    public class TxtCalcCommands
    {
        public const string CmdTxtCalc = "GEODESAI_TXTCALC";
        public const string HelpDescription = "Текстовый калькулятор: цепочка операций (+ - * /, округлить, слой, стиль) над числом в выбранных текстах";
        public const string HelpCommands = CmdTxtCalc;

        /// <summary>
        /// Separator used only when neither the text's number nor any arithmetic operand carries a
        /// comma or point of its own.
        /// </summary>
        const string DefSep = ",";
        const int DefRows = 10;
        /// <summary>
        /// Caps the row count loaded from the registry, the number of rows saved, and the choices
        /// in the row-count dropdown.
        /// </summary>
        const int MaxRows = 30;
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds every setting, each written as a string value.
        /// </summary>
        const string RegPath = @"Software\zenroZo\TxtCalc";

        /// <summary>
        /// Loaded from the registry on the first Run only, then reused for the session, so unsaved
        /// edits made in the form carry over between runs.
        /// </summary>
        static State _state;

        /// <summary>
        /// The index into this array is the operation code stored in State.Op and tested by number
        /// elsewhere: 0 none, 1-4 arithmetic, 5 round, 6 layer, 7 style. Reordering it would change
        /// the meaning of saved rows and of the checks in RowUi and BuildOps.
        /// </summary>
        static readonly string[] OpNames = {
            "(нет)", "+  Прибавить", "-  Вычесть", "*  Умножить", "/  Разделить",
            "Округлить (знаков)", "Слой", "Стиль"
        };

        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }

        /// <summary>
        /// One validated table row: Value and Dec (digits after the point in the operand) serve
        /// arithmetic, Dec alone serves rounding, and Name serves layer and style rows.
        /// </summary>
        class Op
        {
            public string Kind;   // "" "+" "-" "*" "/" "R" "L" "S"
            public double Value;
            public int Dec;
            public string Name;
            public string Sep; // разделитель из введённого числа (запятая/точка), если был
        }

        /// <summary>
        /// The lists Op, Val, Name and Comment are parallel, indexed by row, and can be longer than
        /// Count. Rows beyond Count are kept, so lowering and then raising the count brings their
        /// contents back.
        /// </summary>
        class State
        {
            public bool ModeLayer = true;    // true - все тексты на слоях, false - выбранные
            public string LayerName = "";
            public List<string> Layers = new List<string>();
            public int Count = DefRows;
            public List<int> Op = new List<int>();
            public List<string> Val = new List<string>();
            public List<string> Name = new List<string>();
            public List<string> Comment = new List<string>();
            public int LayerIndex;
            public bool Plus;   // знак "+" перед положительными числами
            public ObjectId[] Selected;

            /// <summary>
            /// Pads all four lists together so they always share one length; it never shrinks them.
            /// </summary>
            public void Ensure(int n)
            {
                while (Op.Count < n) { Op.Add(0); Val.Add(""); Name.Add(""); Comment.Add(""); }
            }

            /// <summary>
            /// Any registry error is swallowed and leaves the defaults. Count is clamped to
            /// 1..MaxRows, so a stored "50" becomes 30 and "0" becomes 1. ModeLayer is true unless
            /// the stored value is exactly "0", so a missing value means layer mode.
            /// </summary>
            public static State Load()
            {
                var s = new State();
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                    {
                        if (key != null)
                        {
                            if (int.TryParse(key.GetValue("Count") as string, out int c))
                                s.Count = Math.Max(1, Math.Min(MaxRows, c));
                            s.ModeLayer = (key.GetValue("ModeLayer") as string) != "0";
                            s.LayerName = (key.GetValue("Layer") as string) ?? "";
                            s.Layers = ((key.GetValue("Layers") as string) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            s.Plus = (key.GetValue("Plus") as string) == "1";
                            // Stored can be larger than Count, so the lists are padded to the
                            // larger of the two before rows are indexed. A negative Stored leaves
                            // the loop empty.
                            int stored = int.TryParse(key.GetValue("Stored") as string, out int m)
                                ? Math.Min(MaxRows, m) : 0;
                            s.Ensure(Math.Max(s.Count, stored));
                            for (int i = 0; i < stored; i++)
                            {
                                // A failed parse leaves o at 0, so an unreadable or out-of-range
                                // code becomes "none" instead of an invalid index.
                                int.TryParse(key.GetValue("Op" + i) as string, out int o);
                                s.Op[i] = (o >= 0 && o < OpNames.Length) ? o : 0;
                                s.Val[i] = (key.GetValue("Val" + i) as string) ?? "";
                                s.Name[i] = (key.GetValue("Name" + i) as string) ?? "";
                                s.Comment[i] = (key.GetValue("Comment" + i) as string) ?? "";
                            }
                        }
                    }
                }
                catch { }
                // Runs even when the key is missing or reading failed part way through, so the
                // lists always cover Count rows.
                s.Ensure(s.Count);
                return s;
            }

            /// <summary>
            /// Writes every list row up to MaxRows, not only the first Count rows, so hidden rows
            /// survive a restart. Layers are joined with ';' to match the split in Load.
            /// </summary>
            public void Save()
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                    {
                        key.SetValue("Count", Count.ToString(CultureInfo.InvariantCulture));
                        key.SetValue("ModeLayer", ModeLayer ? "1" : "0");
                        key.SetValue("Layer", LayerName ?? "");
                        key.SetValue("Layers", string.Join(";", Layers ?? new List<string>()));
                        key.SetValue("Plus", Plus ? "1" : "0");
                        int stored = Math.Min(Op.Count, MaxRows);
                        key.SetValue("Stored", stored.ToString(CultureInfo.InvariantCulture));
                        for (int i = 0; i < stored; i++)
                        {
                            key.SetValue("Op" + i, Op[i].ToString(CultureInfo.InvariantCulture));
                            key.SetValue("Val" + i, Val[i] ?? "");
                            key.SetValue("Name" + i, Name[i] ?? "");
                            key.SetValue("Comment" + i, Comment[i] ?? "");
                        }
                    }
                }
                catch { }
            }
        }

        // ---------------------------------------------------------------- число внутри строки

        class NumInfo
        {
            /// <summary>
            /// Start and Length cover the sign character when one was taken, so replacing that span
            /// also replaces the sign.
            /// </summary>
            public int Start, Length;
            public string Text;     // без знака
            public char Sign;       // '-', '+', '±' или 0
            public string Sep;      // разделитель из строки: "," "." или null
            public int Dec;         // знаков после запятой в строке
        }

        static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        /// <summary>
        /// A letter is any character whose upper and lower case forms differ. For example, 'Д'
        /// counts as a letter, while '_' and ';' do not.
        /// </summary>
        static bool IsAlnum(char c) { return IsDigit(c) || char.ToUpperInvariant(c) != char.ToLowerInvariant(c); }

        /// <summary>Первое число в строке (со знаком, если он стоит вплотную).
        /// mt=true - строка форматирования MText (\A1; \f... пропускаются)</summary>
        static NumInfo FindNum(string s, bool mt)
        {
            // Returns '\0' outside the string, so look-ahead and look-behind need no bounds
            // checks.
            int n = s.Length;
            Func<int, char> At = k => (k >= 0 && k < n) ? s[k] : '\0';
            int i = 0;
            while (i < n)
            {
                char c = s[i];
                // A backslash as the last character is not treated as a code; it falls through as
                // an ordinary non-digit.
                if (mt && c == '\\' && i < n - 1)
                {
                    char nx = s[i + 1];
                    // These MText codes carry an argument ended by ';', so the whole code up to
                    // the ';' is skipped and digits inside it, such as a height or font value, are
                    // not taken as the number. A Unicode escape \U+XXXX is skipped whole. Any
                    // other backslash escape skips only two characters.
                    if ("ACcFfHhQqTtWwpS".IndexOf(nx) >= 0) { int e = s.IndexOf(';', i + 1); i = e >= 0 ? e + 1 : n; continue; }
                    else if (nx == 'U' && At(i + 2) == '+') { i = Math.Min(n, i + 7); continue; }
                    else { i += 2; continue; }
                }
                // The scan stops at the first digit; a sign is then looked for one character back.
                if (!IsDigit(c)) { i++; continue; }
                int start = i; string sep = null; int dec = 0;
                char sign = '\0';
                // A sign counts only if it touches the digit and stands at the start or after a
                // character that is not a letter or digit. In "Н-12" the dash follows a letter, so
                // the number is "12" with no sign. In "отм. -1,2" the dash follows a space, so it
                // becomes Sign '-'.
                if (i > 0 && (s[i - 1] == '-' || s[i - 1] == '+' || s[i - 1] == '±')
                    && (i == 1 || !IsAlnum(s[i - 2])))
                {
                    start = i - 1; sign = s[i - 1];
                }
                while (IsDigit(At(i))) i++;
                // A separator is taken only when a digit follows it, so "12." gives 12 with no
                // separator. Only one separator is read, so "1.234.5" stops at 1.234.
                if ((At(i) == '.' || At(i) == ',') && IsDigit(At(i + 1)))
                {
                    sep = At(i).ToString();
                    i++;
                    while (IsDigit(At(i))) { i++; dec++; }
                }
                // For "Отм. -1,250" this gives Start at the dash, Length 6, Text "1,250", Sign
                // '-', Sep "," and Dec 3.
                return new NumInfo { Start = start, Length = i - start,
                    Text = s.Substring(sign == 0 ? start : start + 1, i - start - (sign != 0 ? 1 : 0)),
                    Sign = sign, Sep = sep, Dec = dec };
            }
            // Null means the text has no digit outside skipped MText codes.
            return null;
        }

        static string NumToStr(double v, int? dec)
        {
            string t;
            if (dec.HasValue)
            {
                // Nudges the value away from zero before fixed-point formatting so a binary value
                // just below a rounding midpoint rounds up. For example, 1.005 is stored slightly
                // below 1.005, but 1.005 plus 1e-9 formats with F2 as "1.01".
                double r = v + (v < 0 ? -1e-9 : 1e-9);
                t = r.ToString("F" + dec.Value, CultureInfo.InvariantCulture);
            }
            else
            {
                // Without a precision the value gets up to 8 decimals, then trailing zeros and the
                // point are trimmed: 2.5 gives "2.5" and 3 gives "3". The Contains check keeps
                // "100" from losing its zeros.
                t = v.ToString("F8", CultureInfo.InvariantCulture);
                if (t.Contains(".")) t = t.TrimEnd('0').TrimEnd('.');
            }
            // For example, -0.0001 with 2 decimals formats as "-0.00" and is returned as "0.00".
            if (t.StartsWith("-") && ParseD(t) == 0) t = t.Substring(1);   // минус без смысла для нуля
            return t;
        }

        static double ParseD(string s)
        {
            double d;
            // Accepts either comma or point as the decimal mark. Unparsable input returns 0, not
            // an error.
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        // ---------------------------------------------------------------- форма

        class CalcForm : GeoWindow
        {
            readonly State _st;
            readonly List<string> _layers, _styles;
            readonly Database _db;
            readonly Wpf.RadioButton _rbLay, _rbSel;
            readonly Wpf.ComboBox _lay;
            readonly Wpf.Button _pick, _pickLay, _plus;
            readonly Wpf.TextBlock _cnt, _error, _layInfo, _plusInfo;
            /// <summary>
            /// Set while LayersUi changes the combo's selection, so the SelectionChanged handler
            /// does not treat that change as a user pick and overwrite State.Layers.
            /// </summary>
            bool _layFromCode;
            readonly Wpf.Grid _opsGrid;
            readonly Wpf.ComboBox _count;
            /// <summary>
            /// Per-row controls indexed like the State lists; BuildRows clears and refills them.
            /// </summary>
            readonly List<Wpf.ComboBox> _op = new List<Wpf.ComboBox>(), _name = new List<Wpf.ComboBox>();
            readonly List<Wpf.TextBox> _val = new List<Wpf.TextBox>(), _com = new List<Wpf.TextBox>();

            /// <summary>
            /// Read by Run after the dialog closes; they are set only when DlgOk accepts.
            /// </summary>
            public List<Op> ResultOps { get; private set; }
            public ObjectId[] ResultTargets { get; private set; }
            /// <summary>
            /// These flags close the dialog with a false result, so Run must check them to tell an
            /// on-screen pick from a cancel.
            /// </summary>
            public bool PickRequested { get; private set; }      // запрос выбора текстов на экране
            public bool PickLayersRequested { get; private set; } // запрос выбора слоёв объектами на экране

            /// <summary>Разбор операции: число, необходимая точность, разделитель.</summary>
            static System.Tuple<double, int, string> ParseArg(string s)
            {
                // Only spaces are trimmed. Thousands separators and exponents are rejected by the
                // number styles, and a lone comma is read as a decimal point.
                s = s.Trim(' ');
                // The separator is recorded before commas are replaced, so ApplyChain can give it
                // to a text that has none of its own.
                string sep = s.Contains(",") ? "," : (s.Contains(".") ? "." : null);
                s = s.Replace(',', '.');
                // An empty value returns null, which BuildOps reports as an invalid number.
                if (s == "") return null;
                double d;
                if (!double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out d)) return null;
                // Precision is the count of characters after the point: "0.50" gives 2 and "-3"
                // gives 0.
                int p = s.IndexOf('.');
                return System.Tuple.Create(d, p >= 0 ? s.Length - p - 1 : 0, sep);
            }

            public CalcForm(State st, List<string> layers, List<string> styles, Database db)
                : base("Текстовый калькулятор")
            {
                // The form edits the shared State directly, so changes persist even when the
                // dialog is cancelled; Run saves State after every close.
                _st = st; _layers = layers; _styles = styles; _db = db;
                var root = new Wpf.StackPanel();

                var body = new GeoForm(190);

                _rbLay = GeoUi.Radio("Все тексты на слоях:", "txtcalc", false);
                _rbSel = GeoUi.Radio("Выбранные тексты:", "txtcalc", false);
                _lay = GeoUi.Combo(layers, null, false, 280);
                _pick = GeoUi.Button("Выбрать <", null, 96);
                _pickLay = GeoUi.Button("С экрана <", null, 96);
                _pickLay.Margin = new AppWin.Thickness(8, 0, 0, 0);
                _pickLay.ToolTip = "Указать на экране объекты - их слои войдут в расчёт (можно несколько слоёв)";
                _cnt = GeoUi.Label("", true);
                _cnt.Margin = new AppWin.Thickness(10, 0, 0, 0);
                _layInfo = GeoUi.Label("", true);
                _layInfo.TextWrapping = AppWin.TextWrapping.Wrap; _layInfo.MaxWidth = 560;
                body.Add("", GeoUi.Row(_rbLay, _lay, _pickLay));
                body.Add("", _layInfo);
                body.Add("", GeoUi.Row(_rbSel, _pick, _cnt));
                _rbLay.MinWidth = _rbSel.MinWidth = 180;
                root.Children.Add(GeoUi.Group("Какие тексты обработать", body));

                // напоминание об условном 0 / абс.отметке из карточки
                string zero = "", bsv = "";
                // Only the ZERO and BSV entries of the record are used, and only for the reminder
                // line below.
                var rec = CardStore.ReadOrLast(db);
                if (rec != null) foreach (var kv in rec)
                {
                    if (kv.Key == "ZERO") zero = kv.Value; else if (kv.Key == "BSV") bsv = kv.Value;
                }
                var lnZero = GeoUi.Label(zero != "" ? "Условный «0»: отметка 0,000 = абс. " + zero + (bsv != "" ? " · " + bsv : "")
                    : "Условный «0» не задан - заполните карточку проекта (команда КАРТОЧКА)", true);
                lnZero.Margin = new AppWin.Thickness(4, 6, 0, 0);
                root.Children.Add(lnZero);

                // таблица операций
                var tBody = new Wpf.StackPanel();
                _count = GeoUi.Combo(Enumerable.Range(1, MaxRows).Select(n => n.ToString()), null, false, 70);
                // Set before SelectionChanged is subscribed, so the initial value does not trigger
                // a rebuild.
                _count.SelectedIndex = Math.Max(1, Math.Min(MaxRows, st.Count)) - 1;
                tBody.Children.Add(GeoUi.Row(GeoUi.Label("Количество операций:", false), _count));
                _plus = GeoUi.Button("+", null, 40);
                _plus.FontWeight = AppWin.FontWeights.Bold;
                _plus.ToolTip = "Ставить «+» перед положительным результатом (ГОСТ 21.101). Ноль - без знака, отрицательные - с «-».";
                _plusInfo = GeoUi.Label("", true);
                _plusInfo.Margin = new AppWin.Thickness(8, 0, 0, 0);
                _plusInfo.VerticalAlignment = AppWin.VerticalAlignment.Center;
                var plusRow = GeoUi.Row(_plus, _plusInfo);
                plusRow.Margin = new AppWin.Thickness(0, 6, 0, 0);
                tBody.Children.Add(plusRow);
                PlusUi();
                // The toggle writes State at once and only repaints the button and its label.
                _plus.Click += (s, e) => { _st.Plus = !_st.Plus; PlusUi(); };

                // таблица со столбцами фиксированной ширины
                _opsGrid = new Wpf.Grid();
                _opsGrid.Margin = new AppWin.Thickness(0, 6, 0, 0);
                double[] colW = { 30, 180, 110, 240, 230 };
                foreach (var w in colW) _opsGrid.ColumnDefinitions.Add(new Wpf.ColumnDefinition { Width = new AppWin.GridLength(w) });
                // The operations area can use the work-area height minus the space for the rest of
                // the dialog, but never less than 180.
                double maxH = Math.Max(180, AppWin.SystemParameters.WorkArea.Height - 430);
                tBody.Children.Add(new Wpf.ScrollViewer { Content = _opsGrid, MaxHeight = maxH,
                    VerticalScrollBarVisibility = Wpf.ScrollBarVisibility.Auto });
                root.Children.Add(GeoUi.Group("Операции (выполняются сверху вниз, пустые строки пропускаются)", tBody));
                BuildRows();
                _count.SelectionChanged += (s, e) => { _st.Count = _count.SelectedIndex + 1; BuildRows(); };

                root.Children.Add(GeoUi.Label("Число: 0,5 или 0.5.  Округлить: знаков после запятой (0-9).", true));
                root.Children.Add(GeoUi.Label("Слой: выберите из списка или введите имя нового слоя в поле Значение.", true));
                _error = GeoUi.Label("", false);
                _error.Foreground = WpfMedia.Brushes.IndianRed;
                root.Children.Add(_error);

                Body = root;
                AddButton("ОК", DlgOk, true, false);
                AddButton("Отмена", null, false, true);

                // The layer combo and radio buttons are set before their handlers are attached, so
                // the initial values do not write back into State.
                LayersUi();
                _rbLay.IsChecked = st.ModeLayer; _rbSel.IsChecked = !st.ModeLayer;
                // A count is shown only in selected-texts mode; otherwise the label reads as not
                // selected.
                _cnt.Text = (st.Selected != null && !st.ModeLayer) ? "Выбрано: " + st.Selected.Length : "Не выбрано";
                ModeUi();
                _rbLay.Checked += (s, e) => { _st.ModeLayer = true; ModeUi(); };
                _rbSel.Checked += (s, e) => { _st.ModeLayer = false; ModeUi(); };
                _lay.SelectionChanged += (s, e) =>
                {
                    // Ignores changes made by LayersUi and cleared selections. A user pick
                    // replaces any multi-layer set with that single layer.
                    if (_layFromCode || _lay.SelectedIndex < 0) return;
                    _st.LayerIndex = _lay.SelectedIndex;
                    _st.Layers = new List<string> { _layers[_lay.SelectedIndex] };
                    LayersUi();
                };
                // Both pick buttons close the dialog; Run performs the selection and opens a new
                // form with the updated State.
                _pick.Click += (s, e) => { PickRequested = true; DialogResult = false; };
                _pickLay.Click += (s, e) => { PickLayersRequested = true; DialogResult = false; };
            }

            /// <summary>
            /// Rebuilds the whole grid from State each time the row count changes. Values survive
            /// because they live in the State lists, not in the controls.
            /// </summary>
            void BuildRows()
            {
                _st.Ensure(_st.Count);
                _opsGrid.Children.Clear(); _opsGrid.RowDefinitions.Clear();
                _op.Clear(); _val.Clear(); _name.Clear(); _com.Clear();

                void Cell(AppWin.UIElement el, int r, int k)
                {
                    Wpf.Grid.SetRow(el, r); Wpf.Grid.SetColumn(el, k);
                    _opsGrid.Children.Add(el);
                }

                _opsGrid.RowDefinitions.Add(new Wpf.RowDefinition { Height = AppWin.GridLength.Auto });
                string[] heads = { "№", "Действие", "Значение", "Слой / стиль", "Комментарий" };
                for (int k = 0; k < heads.Length; k++) Cell(GeoUi.Label(heads[k], true), 0, k);

                for (int i = 0; i < _st.Count; i++)
                {
                    // The for variable is shared by every closure made in this loop, so each row's
                    // handlers capture this copy instead.
                    int row = i;
                    _opsGrid.RowDefinitions.Add(new Wpf.RowDefinition { Height = AppWin.GridLength.Auto });
                    var opC = GeoUi.Combo(OpNames, null, false, double.NaN);
                    var valT = GeoUi.TextBox(_st.Val[i], double.NaN);
                    var nameC = GeoUi.Combo(new string[0], null, false, double.NaN);
                    var comT = GeoUi.TextBox(_st.Comment[i], double.NaN);
                    foreach (AppWin.FrameworkElement c in new AppWin.FrameworkElement[] { opC, valT, nameC })
                        c.Margin = new AppWin.Thickness(0, 2, 6, 2);
                    _op.Add(opC); _val.Add(valT); _name.Add(nameC); _com.Add(comT);
                    Cell(GeoUi.Label((i + 1).ToString(), true), i + 1, 0);
                    Cell(opC, i + 1, 1); Cell(valT, i + 1, 2); Cell(nameC, i + 1, 3); Cell(comT, i + 1, 4);

                    // The selection is set before the handler is attached, so RowUi is called
                    // directly for the initial layout.
                    opC.SelectedIndex = Math.Max(0, Math.Min(OpNames.Length - 1, _st.Op[i]));
                    RowUi(i);
                    opC.SelectionChanged += (s, e) => { _st.Op[row] = _op[row].SelectedIndex; RowUi(row); };
                    valT.TextChanged += (s, e) => _st.Val[row] = _val[row].Text;
                    nameC.SelectionChanged += (s, e) =>
                    {
                        // SelectedItem becomes null while RowUi clears the items, and this check
                        // keeps that moment from wiping the stored name.
                        if (_name[row].SelectedItem != null) _st.Name[row] = (string)_name[row].SelectedItem;
                    };
                    comT.TextChanged += (s, e) => _st.Comment[row] = _com[row].Text;
                }
            }

            void ModeUi()
            {
                _lay.IsEnabled = _st.ModeLayer; _pickLay.IsEnabled = _st.ModeLayer; _pick.IsEnabled = !_st.ModeLayer;
            }

            void LayersUi()
            {
                _layFromCode = true;
                // With exactly one layer, the combo shows it (or nothing if the name is not in the
                // list). With several layers, the combo is left empty and the label below lists
                // them.
                _lay.SelectedIndex = _st.Layers.Count == 1 ? _layers.IndexOf(_st.Layers[0]) : -1;
                _layFromCode = false;
                _layInfo.Text = _st.Layers.Count > 1 ? "Выбрано слоёв: " + _st.Layers.Count + " - " + string.Join(", ", _st.Layers) : "";
                _layInfo.Visibility = _st.Layers.Count > 1 ? AppWin.Visibility.Visible : AppWin.Visibility.Collapsed;
            }

            void PlusUi()
            {
                _plus.Background = _st.Plus ? GeoTheme.Active : GeoTheme.Bg3;
                _plusInfo.Text = _st.Plus ? "«+» перед положительным результатом (ГОСТ 21.101): ВКЛЮЧЕНО" : "«+» перед положительным результатом (ГОСТ 21.101): выключено";
            }

            /// <summary>
            /// Shows the value box for ops 1-6 (operand, digit count or a new layer name) and the
            /// name combo for ops 6-7. The comment is hidden only for "none". The combo is refilled
            /// with styles for op 7, layers for op 6, or a single blank otherwise.
            /// </summary>
            void RowUi(int i)
            {
                int op = _st.Op[i];
                bool hasVal = op >= 1 && op <= 6;   // +, -, *, /, округлить, слой
                bool isL = op == 6 || op == 7;
                var vt = _val[i]; vt.IsEnabled = hasVal; vt.Visibility = hasVal ? AppWin.Visibility.Visible : AppWin.Visibility.Collapsed;
                var nm = _name[i]; nm.IsEnabled = isL; nm.Visibility = isL ? AppWin.Visibility.Visible : AppWin.Visibility.Collapsed;
                var co = _com[i]; co.Visibility = op == 0 ? AppWin.Visibility.Collapsed : AppWin.Visibility.Visible;

                var list = op == 7 ? _styles : (op == 6 ? _layers : new List<string> { "" });
                _name[i].Items.Clear();
                foreach (var it in list) _name[i].Items.Add(it);
                // Layer and style rows keep their stored name if it is still in the list,
                // otherwise they take the first entry. Every other op clears Name.
                if (op >= 6)
                {
                    int idx = list.IndexOf(_st.Name[i]);
                    if (idx < 0) idx = 0;
                    if (list.Count > 0) { _st.Name[i] = list[idx]; _name[i].SelectedIndex = idx; }
                }
                else _st.Name[i] = "";
            }

            /// <summary>
            /// Returns null at the first bad row with a message such as "Строка 3: ...". Rows set
            /// to "none" are skipped, and rows beyond Count are ignored even though they stay in
            /// State.
            /// </summary>
            List<Op> BuildOps(out string err)
            {
                err = null;
                var list = new List<Op>();
                string[] symbols = { "", "+", "-", "*", "/" };
                for (int i = 0; i < _st.Count; i++)
                {
                    int op = _st.Op[i];
                    string val = (_st.Val[i] ?? "").Trim(' ');
                    string rowErr = "Строка " + (i + 1) + ": ";
                    if (op == 0) continue;
                    if (op >= 1 && op <= 4)
                    {
                        var arg = ParseArg(val);
                        if (arg == null)
                        {
                            err = rowErr + "неверное число."; return null;
                        }
                        // Division by zero is rejected here, so ApplyChain never divides by zero.
                        if (op == 4 && arg.Item1 == 0) { err = rowErr + "деление на ноль."; return null; }
                        list.Add(new Op { Kind = symbols[op], Value = arg.Item1, Dec = arg.Item2, Sep = arg.Item3 });
                    }
                    else if (op == 5)
                    {
                        // Rounding needs exactly one digit: "2" is accepted, while "10" or "2.0"
                        // is an error.
                        if (val.Length == 1 && IsDigit(val[0])) list.Add(new Op { Kind = "R", Dec = val[0] - '0' });
                        else { err = rowErr + "укажите число знаков 0-9."; return null; }
                    }
                    else if (op == 6)
                    {
                        // A name typed in the value box takes precedence over the combo and may
                        // name a layer that does not exist yet; Execute creates it.
                        if (val == "") list.Add(new Op { Kind = "L", Name = _st.Name[i] });
                        else if (ValidName(val)) list.Add(new Op { Kind = "L", Name = val });
                        else { err = rowErr + "недопустимое имя слоя."; return null; }
                    }
                    else if (op == 7) list.Add(new Op { Kind = "S", Name = _st.Name[i] });
                }
                return list;
            }

            static bool ValidName(string v)
            {
                // ValidateSymbolName throws on an invalid name, which is turned into false here.
                try { SymbolUtilityServices.ValidateSymbolName(v, false); return true; }
                catch { return false; }
            }

            void DlgOk()
            {
                string err;
                var ops = BuildOps(out err);
                if (err != null) { _error.Text = err; return; }
                // An empty chain is allowed when the "+" option is on, because that alone re-signs
                // positive numbers.
                if (ops.Count == 0 && !_st.Plus) { _error.Text = "Не задано ни одной операции."; return; }

                if (_st.ModeLayer)
                {
                    if (_st.Layers.Count == 0) { _error.Text = "Не выбран слой."; return; }
                    // The layer list is resolved to object ids only at OK, so texts added while
                    // the form was open are included.
                    var ids = TextsOnLayers(_st.Layers);
                    if (ids.Length == 0) { _error.Text = (_st.Layers.Count == 1) ? "На слое \"" + _st.Layers[0] + "\" нет текстов." : "На выбранных слоях нет текстов."; return; }
                    ResultTargets = ids;
                }
                else
                {
                    if (_st.Selected == null || _st.Selected.Length == 0)
                    { _error.Text = "Тексты не выбраны - нажмите \"Выбрать <\"."; return; }
                    ResultTargets = _st.Selected;
                }
                ResultOps = ops;
                DialogResult = true;
            }

            /// <summary>
            /// Scans only the block of the current layout (model space or the active paper space
            /// layout), not nested blocks. It keeps single-line and multiline texts whose layer
            /// matches any name in the list, ignoring case.
            /// </summary>
            ObjectId[] TextsOnLayers(List<string> lays)
            {
                var ids = new List<ObjectId>();
                using (var tr = _db.TransactionManager.StartOpenCloseTransaction())
                {
                    string ctab = (string)Application.GetSystemVariable("CTAB");
                    ObjectId layoutId = LayoutManager.Current.GetLayoutId(ctab);
                    Layout lay = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                    var ms = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(DBText))) &&
                            !id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(MText)))) continue;
                        // AttributeDefinition derives from DBText, so it passes the check above
                        // and has to be excluded here.
                        if (id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(AttributeDefinition)))) continue;
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        if (lays.Any(lay => string.Equals(ent.Layer, lay, StringComparison.OrdinalIgnoreCase))) ids.Add(id);
                    }
                }
                return ids.ToArray();
            }
        }

        /// <summary>
        /// Returns true when the entity's layer, style or text was set. Layer and style ops apply
        /// even when the text has no number; arithmetic and rounding are then skipped.
        /// </summary>
        static bool ApplyChain(Entity ent, List<Op> ops, Transaction tr, Database db, bool plus)
        {
            bool isM = ent is MText;
            string text = isM ? ((MText)ent).Contents : ((DBText)ent).TextString;
            NumInfo num = FindNum(text, isM);
            double val = 0;
            int? dec = null;
            string sep = DefSep;
            if (num != null)
            {
                val = ParseD(num.Text);
                // Only '-' makes the value negative; '+' and '±' leave it positive and are handled
                // again by WithSign.
                if (num.Sign == '-') val = -val;
                dec = num.Dec;
                // The text's own separator wins; otherwise the first operand that had a comma or
                // point supplies it; otherwise DefSep is used.
                sep = num.Sep ?? ops.Where(o => o.Sep != null).Select(o => o.Sep).FirstOrDefault() ?? DefSep;
            }

            // With "+" on, the number is rewritten even when no arithmetic runs, so signs can be
            // normalized.
            bool calc = plus && num != null;
            bool changed = false;
            foreach (Op o in ops)
            {
                if (o.Kind == "L") { ent.Layer = o.Name; changed = true; continue; }
                if (o.Kind == "S")
                {
                    ObjectId sid = ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))[o.Name];
                    if (ent is MText) ((MText)ent).TextStyleId = sid; else ((DBText)ent).TextStyleId = sid;
                    changed = true; continue;
                }
                if (num == null) continue;
                // Rounding fixes the precision and also rounds the value itself, so later
                // operations work on the rounded number. For example, a text "10" rounded to 2
                // becomes "10,00".
                if (o.Kind == "R") { dec = o.Dec; val = ParseD(NumToStr(val, dec)); calc = true; continue; }
                switch (o.Kind)
                {
                    case "+": val += o.Value; break;
                    case "-": val -= o.Value; break;
                    case "*": val *= o.Value; break;
                    case "/": val /= o.Value; break;
                }
                // Addition and subtraction keep the larger decimal count: "1,25" + "0,5" gives
                // 1.75 with 2 decimals, "1,75". Multiplication and division drop the precision to
                // trimmed output: "2,5" * 3 gives "7,5". Once dropped, later additions keep it
                // dropped.
                if (dec.HasValue && (o.Kind == "+" || o.Kind == "-")) dec = Math.Max(dec.Value, o.Dec); else dec = null;
                calc = true;
            }
            if (calc)
            {
                // The span from Start includes the original sign, so WithSign decides the sign
                // again. "+" is not added when the number follows a hyphen or letter, as in
                // "Н-12".
                string s = text.Substring(0, num.Start)
                    + WithSign(NumToStr(val, dec).Replace(".", sep), plus && !HyphenBefore(text, num), num.Sign)
                    + text.Substring(num.Start + num.Length);
                // An unchanged result does not count as a change, so the entity is reported as not
                // changed.
                if (s != text)
                {
                    if (ent is MText) ((MText)ent).Contents = s; else ((DBText)ent).TextString = s;
                    changed = true;
                }
            }
            return changed;
        }

        static bool HyphenBefore(string s, NumInfo r)
        {
            // True only for an unsigned number glued to a preceding '-', '+' or letter or digit.
            // Adding '+' there would give something like "Н-+12".
            return r.Sign == 0 && r.Start > 0 && (s[r.Start - 1] == '-' || s[r.Start - 1] == '+' || IsAlnum(s[r.Start - 1]));
        }

        /// <summary>Знак у готового значения: отрицательное - с «-», положительное
        /// при включённом «+» - с «+», ноль - всегда без знака, исходный знак текста (± и т.п.) сохраняется.</summary>
        internal static string WithSign(string numText, bool plus, char origSign)
        {
            bool neg = numText.StartsWith("-");
            // Zero loses any minus and keeps only a '±' from the original text: "-0.00" with
            // origSign '±' gives "±0.00".
            if (ParseD(numText) == 0) return (origSign == '±' ? "±" : "") + (neg ? numText.Substring(1) : numText);
            if (neg) return numText;
            // A positive value gets '+' when the option is on or the original text had '+'. A '±'
            // on a nonzero value is dropped.
            return (plus || origSign == '+' ? "+" : "") + numText;
        }

        static void Execute(Database db, Editor ed, ObjectId[] ids, List<Op> ops, bool plus)
        {
            // ok counts changed entities, skip counts unchanged ones and bad counts entities whose
            // opening or editing threw.
            int ok = 0, skip = 0, bad = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Missing layers named by layer ops are created before any entity is touched, so
                // ApplyChain can assign them.
                foreach (Op o in ops.Where(o => o.Kind == "L"))
                    if (!lt.Has(o.Name))
                    {
                        lt.UpgradeOpen();
                        var rec = new LayerTableRecord { Name = o.Name };
                        lt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                        ed.WriteMessage("\nСоздан слой \"" + o.Name + "\".");
                    }
                foreach (ObjectId id in ids)
                {
                    // Each entity has its own try block, so one failure is counted and the rest
                    // are still processed; the transaction is committed regardless.
                    try
                    {
                        var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        if (ApplyChain(ent, ops, tr, db, plus)) ok++; else skip++;
                    }
                    catch (System.Exception) { bad++; }
                }
                tr.Commit();
            }
            ed.WriteMessage("\nИзменено: " + ok + (skip > 0 ? ", не изменено (нет числа): " + skip : "") + (bad > 0 ? ", ошибок (заблокированный слой?): " + bad : ""));
        }

        /// <summary>
        /// Three command names start the same Run.
        /// </summary>
        [CommandMethod(CmdTxtCalc)]
        [CommandMethod("ТЕКСТКАЛЬК")]
        [CommandMethod("TEXTCALC")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            List<string> layers = TableNames(db, db.LayerTableId);
            List<string> styles = TableNames(db, db.TextStyleTableId);

            // State is read from the registry once per session and then reused.
            if (_state == null) _state = State.Load();
            State st = _state;
            // Picked ids from an earlier run are dropped, so selected-texts mode always needs a
            // new pick.
            st.Selected = null;

            string cur = (string)Application.GetSystemVariable("CLAYER");
            int li = layers.IndexOf(st.LayerName);
            // Starts from the remembered layer, then the current layer, then index 0 when neither
            // exists in the drawing.
            st.LayerIndex = li >= 0 ? li : Math.Max(0, layers.IndexOf(cur));
            // Saved names are matched to existing layers ignoring case and take the drawing's
            // casing. Missing layers are dropped and duplicates removed.
            st.Layers = st.Layers.Select(n => layers.FirstOrDefault(l => string.Equals(l, n, StringComparison.OrdinalIgnoreCase)))
                                  .Where(n => n != null).Distinct().ToList();
            // If no saved layer survives, the single layer at LayerIndex is used, clamped to the
            // list.
            if (st.Layers.Count == 0 && layers.Count > 0) st.Layers.Add(layers[Math.Min(st.LayerIndex, layers.Count - 1)]);

            List<Op> ops = null;
            ObjectId[] targets = null;
            // Each pass shows a new form; a pick request loops back to reopen it with the updated
            // State, and OK or Cancel ends the loop.
            while (true)
            {
                var form = new CalcForm(st, layers, styles, db);
                bool ok = form.ShowModal();
                if (ok) { ops = form.ResultOps; targets = form.ResultTargets; }
                // State is saved after every close, including Cancel and pick requests, with the
                // first layer as the remembered single layer.
                if (st.Layers.Count > 0) st.LayerName = st.Layers[0];
                st.Save();

                if (!ok && form.PickLayersRequested)
                {
                    var picked = PickLayers(doc);
                    // A cancelled or empty pick keeps the previous layers and mode.
                    if (picked != null && picked.Count > 0) { st.Layers = picked; st.ModeLayer = true; }
                    continue;
                }
                if (!ok && form.PickRequested)
                {
                    // Limits selection to TEXT and MTEXT entities by DXF type name. A cancelled
                    // selection leaves Selected null, and DlgOk then reports that nothing is
                    // selected.
                    var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT,MTEXT") });
                    var res = ed.GetSelection(filter);
                    st.Selected = res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : null;
                    st.ModeLayer = false;
                    continue;
                }
                break;
            }

            // Ops stay null after a cancel, so nothing is written.
            if (ops == null || targets == null || targets.Length == 0) return;

            // Edits happen under a document lock, inside Execute's single transaction.
            using (doc.LockDocument())
            {
                Execute(db, ed, targets, ops, st.Plus);
            }
        }

        /// <summary>Выбор слоёв указанием объектов на экране: слои указанных объектов становятся составом расчёта.</summary>
        static List<string> PickLayers(Document doc)
        {
            // Any entity type can be picked; only its layer is collected.
            Editor ed = doc.Editor;
            var o = new PromptSelectionOptions { MessageForAdding = "\nУкажите на экране объекты на нужных слоях: " };
            var res = ed.GetSelection(o);
            if (res.Status != PromptStatus.OK) return null;
            var found = new List<string>();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            foreach (ObjectId id in res.Value.GetObjectIds())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                // Duplicates are removed ignoring case, keeping the first spelling seen.
                if (!found.Any(n => string.Equals(n, ent.Layer, StringComparison.OrdinalIgnoreCase))) found.Add(ent.Layer);
            }
            found.Sort(StringComparer.CurrentCultureIgnoreCase);
            ed.WriteMessage("\nВыбрано слоёв: " + found.Count + " (" + string.Join(", ", found) + ")");
            // Returns null on a cancelled prompt and a sorted, possibly empty list otherwise.
            return found;
        }

        static List<string> TableNames(Database db, ObjectId tableId)
        {
            var list = new List<string>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    string n = ((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
                    // Empty names and names containing '|' (symbols that come from external
                    // references) are left out of the lists offered to the user.
                    if (n != "" && !n.Contains("|")) list.Add(n);
                }
            }
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }
    }
}
