/*
 * Edits a dictionary of codes, holding a private list of copied entries with a list box on the
 * left and an edit card on the right. Selecting a row fills the card through ShowSelected. Add,
 * Update and Delete each rebuild an entry from the card in FromFields, then try the change on a
 * copied list with ResolveOrWarn before changing the live list. Formulas are then resolved again
 * on the live list and the list box is rebuilt. Entries hands back a fresh copy, so the caller
 * never holds the panel's own list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// Редактор словаря кодов. Слева список кодов со значениями, справа карточка выбранного.
    /// Проектную отметку можно отдать формулой, ссылающейся на другие коды: =FP-1.200.
    /// </summary>
    internal sealed class CodeDictPanel : DockPanel
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly List<CodeDict.Entry> _list;
        private readonly ListBox _lb;
        private readonly TextBox _code = GeoUi.TextBox("", 90);
        private readonly TextBox _name = GeoUi.TextBox("", 250);
        private readonly TextBox _z = GeoUi.TextBox("", 180);
        private readonly TextBlock _zValue = GeoUi.Label("", true); // рассчитанные отметки или ошибка формулы
        private readonly TextBox _tol = GeoUi.TextBox("", 80);
        private readonly ComboBox _geom = GeoUi.Combo(CodeLibrary.GeomNames, CodeLibrary.GeomNames[0]);
        private readonly ComboBox _group = GeoUi.Combo(new[] { "", "EARTH", "CONCRETE", "PIT", "POINTOBJ" }, "", true, 150);
        private readonly TextBox _layer = GeoUi.TextBox("", 210);

        public CodeDictPanel(IEnumerable<CodeDict.Entry> entries)
        {
            // A null argument gives an empty dictionary. Each entry is rebuilt through Copy, so
            // edits go to new Entry objects, and formulas are resolved once so the first card
            // shows computed values.
            _list = (entries ?? Enumerable.Empty<CodeDict.Entry>()).Select(Copy).ToList();
            CodeDict.ResolveDesignFormulas(_list);
            MinWidth = 790;

            _lb = GeoUi.List(_list.Select(e => e.ToString()), multi: false, height: 330);
            _lb.MinWidth = 315;
            DockPanel.SetDock(_lb, Dock.Left);
            Children.Add(_lb);

            var form = new GeoForm(190);
            form.Add("Код", _code);
            form.Add("Название", _name);
            form.Add("Отметка / формула, м (несколько через ;)", _z);
            form.Add("Рассчитано, м", _zValue);
            form.Add("Допуск, ± мм (через ; к отметкам)", _tol);
            form.Add("Тип геометрии", _geom);
            form.Add("Группа (необязательно)", _group);
            form.Add("Слой (необязательно)", _layer);
            var add = GeoUi.Button("Добавить", AddEntry, 96);
            var upd = GeoUi.Button("Обновить", UpdateEntry, 96);
            var del = GeoUi.Button("Удалить", DeleteEntry, 96);
            del.Margin = upd.Margin = new Thickness(8, 0, 0, 0);
            var actions = GeoUi.Row(add, upd, del);
            actions.Margin = new Thickness(0, 8, 0, 0);
            var right = GeoUi.Stack(
                form, actions,
                GeoUi.Label("Примеры: -5.750 или =FP-1.200. " +
                            "Допускаются ссылки на коды, скобки, + и −. " +
                            "Сначала нажмите «Добавить» / «Обновить», затем «ОК» / «Сохранить».", true));
            right.Margin = new Thickness(12, 0, 0, 0);
            Children.Add(right);

            _lb.SelectionChanged += (s, e) => ShowSelected();
            // The handler is attached first, so selecting row 0 here also fills the card.
            if (_list.Count > 0) _lb.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a new Entry field by field, with its Alts list rebuilt through Clone; a null Alts
        /// stays null.
        /// </summary>
        private static CodeDict.Entry Copy(CodeDict.Entry e) => new CodeDict.Entry
        {
            Code = e.Code, Name = e.Name, Geom = e.Geom, Group = e.Group, Layer = e.Layer,
            DesignZ = e.DesignZ, DesignExpr = e.DesignExpr, DesignError = e.DesignError, TolMm = e.TolMm,
            Alts = e.Alts?.Select(a => a.Clone()).ToList()
        };

        /// <summary>Копия словаря кодов с формулами.</summary>
        public List<CodeDict.Entry> Entries => _list.Select(Copy).ToList();

        /// <summary>Проверка формул проектных отметок на копии словаря.</summary>
        private static bool ResolveOrWarn(List<CodeDict.Entry> entries)
        {
            // Runs on a candidate list, so formula errors only block the change and the live list
            // is left as it was.
            var errors = CodeDict.ResolveDesignFormulas(entries);
            if (errors.Count == 0) return true;
            GeoMessage.Warning("Проверьте формулы проектных отметок:\n" + string.Join("\n", errors));
            return false;
        }

        /// <summary>
        /// Rebuilds the rows from _list. An out-of-range index, such as -1 after the last entry is
        /// deleted, leaves nothing selected.
        /// </summary>
        private void Refresh(int selected)
        {
            _lb.Items.Clear();
            foreach (var e in _list) _lb.Items.Add(e.ToString());
            if (selected >= 0 && selected < _list.Count) _lb.SelectedIndex = selected;
        }

        private void ShowSelected()
        {
            // Shows the formula text if there is one, else the value with three decimals, else an
            // empty string; for example, an empty formula with Z = -5.75 gives "-5.750".
            string One(string expr, double? z) => expr != "" ? expr
                : z.HasValue ? z.Value.ToString("0.000", Inv) : "";
            int i = _lb.SelectedIndex;
            if (i < 0 || i >= _list.Count) return;
            var e = _list[i];
            _code.Text = e.Code;
            _name.Text = e.Name;
            // Основное значение и доп. отметки — через «;».
            var all = new List<string> { One(e.DesignExpr, e.DesignZ) };
            if (e.Alts != null) foreach (var a in e.Alts) all.Add(One(a.DesignExpr, a.DesignZ));
            // Empty parts are dropped, so an entry with no elevations shows an empty field.
            _z.Text = string.Join("; ", all.Where(s => s != ""));
            // Ошибка формулы — в «Рассчитано».
            var errs = new List<string>();
            if (e.DesignError != "") errs.Add(e.DesignError);
            if (e.Alts != null) errs.AddRange(e.Alts.Where(a => a.DesignError != "").Select(a => a.DesignError));
            // If the main or any extra elevation has an error, only the errors are shown, joined
            // by " | ", and none of the computed values.
            if (errs.Count > 0) _zValue.Text = string.Join(" | ", errs);
            else
            {
                // Проектные отметки, рассчитанные по текущему словарю (с учётом =формул).
                var done = new List<string>();
                if (e.DesignZ.HasValue) done.Add(e.DesignZ.Value.ToString("0.000", Inv));
                if (e.Alts != null)
                    foreach (var a in e.Alts) if (a.DesignZ.HasValue) done.Add(a.DesignZ.Value.ToString("0.000", Inv));
                _zValue.Text = done.Count > 0 ? string.Join("; ", done) : "—";
            }
            // Допуск у основной отметки и у каждой дополнительной — через «;».
            var tols = new List<string>();
            tols.Add(e.TolMm.HasValue ? e.TolMm.Value.ToString("0.#", Inv) : "");
            if (e.Alts != null) foreach (var a in e.Alts)
                    tols.Add(a.TolMm.HasValue ? a.TolMm.Value.ToString("0.#", Inv) : "");
            while (tols.Count > 1 && tols[tols.Count - 1] == "") tols.RemoveAt(tols.Count - 1);
            _tol.Text = string.Join(";", tols);
            string g = CodeLibrary.GeomName(e.Geom);
            // An unknown geometry flag, for which GeomName returns "", falls back to the first
            // name in the list.
            _geom.SelectedItem = g != "" ? g : CodeLibrary.GeomNames[0];
            _group.Text = e.Group ?? "";
            _layer.Text = e.Layer ?? "";
        }

        private bool FromFields(CodeDict.Entry e)
        {
            // The code is trimmed and upper-cased before the check, so " fnc1 " passes as "FNC1".
            // The pattern allows one letter followed by up to 11 letters or digits.
            string code = _code.Text.Trim().ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z][A-Z0-9]{0,11}$"))
            {
                GeoMessage.Warning("Код — 1–12 латинских букв и цифр. Новая запись: буквы, " +
                                   "затем необязательный номер, без суффикса (GRV, FNC1, PILU2).");
                return false;
            }
            string tol0 = (_tol.Text ?? "").Split(';')[0].Trim();
            double? tol = CodeDict.P(tol0);
            // An empty first tolerance is allowed and stored as null; zero passes too, because
            // only negative values are refused.
            if (tol0 != "" && (tol == null || tol.Value < 0))
            {
                GeoMessage.Warning("Допуск — положительное число в миллиметрах.");
                return false;
            }
            string layer = _layer.Text.Trim();
            if (layer.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
            {
                GeoMessage.Warning("В имени слоя нельзя использовать < > / \\ \" : ; ? * | , = `");
                return false;
            }
            e.Code = code;
            e.Name = _name.Text.Trim();
            // Code and Name are written first, but e is always a fresh object in the callers, so a
            // failure here leaves the list untouched.
            string problem;
            if (!CodeDict.SetDesignText(e, _z.Text, out problem))
            {
                GeoMessage.Warning(problem);
                return false;
            }
            e.TolMm = tol;
            // Допуска у дополнительных отметок — через «;», по порядку, как и отметки.
            var tolParts = (_tol.Text ?? "").Split(';').Select(s => s.Trim()).ToArray();
            int altsCount = e.Alts?.Count ?? 0;
            // The count of extra tolerances must be 0 or equal to the count of extra elevations
            // set by SetDesignText. For example, "20;15" passes with two elevations, but with
            // three it warns "Допусков 2 при отметках 3".
            if (tolParts.Length - 1 > 0 && tolParts.Length - 1 != altsCount)
            {
                GeoMessage.Warning($"Допусков {tolParts.Length} при отметках {altsCount + 1} - чисел " +
                                   "через «;» должно быть 1 или столько, сколько отметок.");
                return false;
            }
            for (int i = 0; i + 1 < tolParts.Length; i++)
            {
                double? t2 = CodeDict.P(tolParts[i + 1]);
                if (t2 == null || t2.Value < 0)
                {
                    GeoMessage.Warning($"Допуск №{i + 2} — положительное число в миллиметрах.");
                    return false;
                }
                // Alts is not null here, because any extra tolerance part already required
                // altsCount to equal that number of parts.
                e.Alts[i].TolMm = t2;
            }
            var warnings = CodeDict.ElevationWarnings(e).ToList();
            // Elevation warnings are only shown; they do not stop the entry from being saved.
            if (warnings.Count > 0) GeoMessage.Warning(string.Join("\n", warnings));
            e.Geom = CodeLibrary.GeomFlag(_geom.SelectedItem as string);
            e.Group = (_group.Text ?? "").Trim().ToUpperInvariant();
            e.Layer = layer;
            return true;
        }

        private void AddEntry()
        {
            var e = new CodeDict.Entry();
            if (!FromFields(e)) return;
            // The duplicate check ignores case, but codes are already upper-cased by FromFields.
            if (_list.Any(x => string.Equals(x.Code, e.Code, System.StringComparison.OrdinalIgnoreCase)))
            {
                GeoMessage.Warning("Код " + e.Code + " уже есть. Выберите его и нажмите «Обновить».");
                return;
            }
            var candidate = _list.Select(Copy).ToList();
            candidate.Add(e);
            if (!ResolveOrWarn(candidate)) return;
            _list.Add(e);
            // The candidate's resolved values belong to the copies, so resolving again updates the
            // live entries, including any that refer to the new code.
            CodeDict.ResolveDesignFormulas(_list);
            Refresh(_list.Count - 1);
        }

        private void UpdateEntry()
        {
            int i = _lb.SelectedIndex;
            if (i < 0) { GeoMessage.Warning("Выберите код в списке."); return; }
            var e = new CodeDict.Entry();
            if (!FromFields(e)) return;
            // The row being edited is left out of the check, so keeping the same code is allowed.
            if (_list.Where((x, n) => n != i)
                     .Any(x => string.Equals(x.Code, e.Code, System.StringComparison.OrdinalIgnoreCase)))
            {
                GeoMessage.Warning("Код " + e.Code + " уже есть.");
                return;
            }
            var candidate = _list.Select(Copy).ToList();
            candidate[i] = e;
            if (!ResolveOrWarn(candidate)) return;
            // The whole entry is replaced with the new object built from the card.
            _list[i] = e;
            CodeDict.ResolveDesignFormulas(_list);
            Refresh(i);
        }

        private void DeleteEntry()
        {
            int i = _lb.SelectedIndex;
            if (i < 0) { GeoMessage.Warning("Выберите код в списке."); return; }
            var candidate = _list.Select(Copy).ToList();
            candidate.RemoveAt(i);
            // Deletion is refused whenever the remaining list reports formula errors.
            if (!ResolveOrWarn(candidate)) return;
            _list.RemoveAt(i);
            CodeDict.ResolveDesignFormulas(_list);
            // Selects the next row, or the previous one if the last row was deleted; for example,
            // deleting index 4 of 5 selects 3.
            Refresh(System.Math.Min(i, _list.Count - 1));
        }
    }
}
