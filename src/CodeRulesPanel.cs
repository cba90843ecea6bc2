/*
 * Edits a set of code-suffix rules with a list and card, together with deviation and line
 * auto-close settings. The constructor copies suffix rules from the given set, or from the
 * defaults if it is null, and fills the shared settings fields from the same set. Add, Update and
 * Delete change only the private list and rebuild the list box. There is no cross-check between
 * rules beyond unique suffixes. Rules builds a new CodeRuleSet from the list and the fields each
 * time it is read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using zenroZo.Ui;

namespace zenroZo
{
    /// <summary>
    /// Редактор таблицы окончаний кодов.
    /// Слева — таблица, справа — карточка выбранного правила (окончание + действие).
    /// </summary>
    internal sealed class CodeRulesPanel : DockPanel
    {
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The index matters: index 1 maps to DESIGN_MINUS_FACT in both the constructor and Rules,
        /// and index 0 maps to everything else.
        /// </summary>
        private static readonly string[] DeltaNames =
            { "Факт − проект", "Проект − факт" };

        private readonly List<CodeSuffixRule> _list;
        private readonly ListBox _lb;
        private readonly ComboBox _delta;
        private readonly TextBox _negative;
        private readonly TextBox _positive;
        private readonly TextBox _autoClose;     // порог автозамыкания, м
        private readonly TextBox _autoCloseNear; // порог предупреждения «почти замкнуто», м
        private readonly TextBox _suffix = GeoUi.TextBox("", 100);
        private readonly ComboBox _action =
            GeoUi.Combo(CodeRules.Actions.Select(CodeRules.ActionName));

        public CodeRulesPanel(CodeRuleSet rules)
        {
            rules = rules ?? CodeRules.Defaults();
            // Only Suffix and Action are copied into new rule objects, so the caller's rules are
            // not changed by edits.
            _list = rules.Suffixes
                .Select(r => new CodeSuffixRule { Suffix = r.Suffix, Action = r.Action })
                .ToList();
            MinWidth = 700;

            _lb = GeoUi.List(_list.Select(r => r.ToString()), multi: false, height: 210);
            _lb.MinWidth = 285;
            DockPanel.SetDock(_lb, Dock.Left);
            Children.Add(_lb);

            var form = new GeoForm(135);
            form.Add("Окончание", _suffix);
            form.Add("Действие", _action);
            var add = GeoUi.Button("Добавить", AddRule, 96);
            var upd = GeoUi.Button("Обновить", UpdateRule, 96);
            var del = GeoUi.Button("Удалить", DeleteRule, 96);
            del.Margin = upd.Margin = new Thickness(8, 0, 0, 0);
            var actions = GeoUi.Row(add, upd, del);
            actions.Margin = new Thickness(0, 8, 0, 8);
            var right = GeoUi.Stack(form, actions);
            right.Margin = new Thickness(12, 0, 0, 0);

            // Расчёт отклонений — общий параметр, а не правило окончания.
            _delta = GeoUi.Combo(DeltaNames, rules.DeltaMode == "DESIGN_MINUS_FACT"
                ? DeltaNames[1] : DeltaNames[0]);
            _negative = GeoUi.TextBox(rules.EarthNegative, 180);
            _positive = GeoUi.TextBox(rules.EarthPositive, 180);
            var delta = new GeoForm(245);
            delta.Add("Формула отклонения Δ", _delta);
            var group = GeoUi.Group("Расчёт отклонений", delta);
            group.Margin = new Thickness(0, 10, 0, 0);
            // Panels docked to Bottom are placed in the order they are added, so this group sits
            // below the auto-close group added later.
            DockPanel.SetDock(group, Dock.Bottom);
            Children.Add(group);
            Children.Add(right);

            // A missing threshold shows the default, formatted with up to three decimals, such as
            // 0.05 giving "0.05".
            _autoClose = GeoUi.TextBox((rules.AutoCloseDist ?? CodeRules.DefaultAutoCloseDist)
                .ToString("0.###", Inv), 90);
            _autoCloseNear = GeoUi.TextBox((rules.AutoCloseWarnDist ?? CodeRules.DefaultAutoCloseWarnDist)
                .ToString("0.###", Inv), 90);
            var closeForm = new GeoForm(245);
            closeForm.Add("Замыкать линию, концы ближе, м", _autoClose);
            closeForm.Add("«Почти замкнуто» до, м", _autoCloseNear);
            var closeGroup = GeoUi.Group("Автозамыкание линий (окончания O/K)", closeForm);
            closeGroup.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(closeGroup, Dock.Bottom);
            Children.Add(closeGroup);

            _lb.SelectionChanged += (s, e) => ShowSelected();
            if (_list.Count > 0) _lb.SelectedIndex = 0;
        }

        /// <summary>Правила, собранные на форме: окончания + параметры расчёта отклонений.</summary>
        public CodeRuleSet Rules => new CodeRuleSet
        {
            Suffixes = _list.Select(r => new CodeSuffixRule { Suffix = r.Suffix, Action = r.Action }).ToList(),
            DeltaMode = _delta.SelectedIndex == 1 ? "DESIGN_MINUS_FACT" : "FACT_MINUS_DESIGN",
            EarthNegative = _negative.Text.Trim(),
            EarthPositive = _positive.Text.Trim(),
            AutoCloseDist = ParseDist(_autoClose.Text, CodeRules.DefaultAutoCloseDist),
            AutoCloseWarnDist = ParseDist(_autoCloseNear.Text, CodeRules.DefaultAutoCloseWarnDist)
        };

        // Порог в метрах: пусто = выключено; неверное число = прежнее значение по умолчанию.
        private static double? ParseDist(string text, double fallback)
        {
            // A comma is accepted as the decimal mark, so "0,15" reads as 0.15. Zero and negative
            // numbers fail the v > 0 test and give the fallback, just like text that is not a
            // number.
            var t = (text ?? "").Trim().Replace(',', '.');
            if (t == "") return null;
            return double.TryParse(t, System.Globalization.NumberStyles.Float,
                Inv, out var v) && v > 0
                ? v : fallback;
        }

        private void Refresh(int selected)
        {
            _lb.Items.Clear();
            foreach (var r in _list) _lb.Items.Add(r.ToString());
            if (selected >= 0 && selected < _list.Count) _lb.SelectedIndex = selected;
        }

        private void ShowSelected()
        {
            int i = _lb.SelectedIndex;
            if (i < 0 || i >= _list.Count) return;
            _suffix.Text = _list[i].Suffix;
            // The action code is shown through its display name, which must match one of the
            // combo's items.
            _action.SelectedItem = CodeRules.ActionName(_list[i].Action);
        }

        /// <summary>Проверяет карточку и переносит значения в правило (1–4 буквы/цифры, действие).</summary>
        private bool FromFields(CodeSuffixRule rule)
        {
            // The suffix is trimmed and upper-cased first, so "o" is stored as "O".
            string suffix = _suffix.Text.Trim().ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(suffix, "^[A-Z][A-Z0-9]{0,3}$"))
            {
                GeoMessage.Warning("Окончание — 1–4 латинские буквы или цифры, первый знак — буква.");
                return false;
            }
            string code = CodeRules.ActionFromName(_action.SelectedItem as string);
            // An empty result means no selection, or a name that ActionFromName does not know.
            if (code == "")
            {
                GeoMessage.Warning("Выберите действие окончания.");
                return false;
            }
            rule.Suffix = suffix;
            rule.Action = code;
            return true;
        }

        private void AddRule()
        {
            var rule = new CodeSuffixRule();
            if (!FromFields(rule)) return;
            // Suffixes are compared without regard to case, and no other check is run before
            // adding.
            if (_list.Any(x => string.Equals(x.Suffix, rule.Suffix, System.StringComparison.OrdinalIgnoreCase)))
            {
                GeoMessage.Warning("Окончание " + rule.Suffix + " уже есть. Выберите его и нажмите «Обновить».");
                return;
            }
            _list.Add(rule);
            Refresh(_list.Count - 1);
        }

        private void UpdateRule()
        {
            int i = _lb.SelectedIndex;
            if (i < 0) { GeoMessage.Warning("Выберите правило в списке."); return; }
            var rule = new CodeSuffixRule();
            if (!FromFields(rule)) return;
            // The rule being edited is left out, so saving it with the same suffix is allowed.
            if (_list.Where((x, n) => n != i)
                     .Any(x => string.Equals(x.Suffix, rule.Suffix, System.StringComparison.OrdinalIgnoreCase)))
            {
                GeoMessage.Warning("Окончание " + rule.Suffix + " уже есть.");
                return;
            }
            _list[i] = rule;
            Refresh(i);
        }

        private void DeleteRule()
        {
            int i = _lb.SelectedIndex;
            if (i < 0) { GeoMessage.Warning("Выберите правило в списке."); return; }
            _list.RemoveAt(i);
            // After deleting the last rule the index becomes -1, nothing is selected, and the card
            // keeps its old text.
            Refresh(System.Math.Min(i, _list.Count - 1));
        }
    }
}
