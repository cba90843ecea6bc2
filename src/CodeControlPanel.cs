/*
 * Gathers the per-drawing code settings into one tabbed modal window, writes them back to the
 * drawing, and can open the import command afterwards. Each panel is filled from the drawing when
 * the window opens. Saving first checks the journal's design-elevation formulas and writes nothing
 * while any is broken. CodeDesignFormula evaluates those formulas: plus, minus, parentheses,
 * numbers and references to other codes. It stores each result or error on its item and detects
 * circular references.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using zenroZo.Codes;
using zenroZo.Ui;

namespace zenroZo
{
    internal static class CodeControlPanel
    {
        public static void Show(Document doc)
        {
            if (doc == null) return;
            var db = doc.Database;
            try
            {
                // Each panel starts from what is currently stored in the drawing, so unsaved edits
                // are lost on Cancel.
                var journal = new CodeDictPanel(CodeDict.ReadOrDefaults(db));
                var automation = new CodeAutomationPanel(CodeAutomation.Read(db));
                var rules = new CodeRulesPanel(CodeRules.Read(db));
                var tabs = new TabControl();
                tabs.Items.Add(new TabItem { Header = "Начало работы", Content = StartPage(tabs) });
                tabs.Items.Add(new TabItem { Header = "Журнал и отметки", Content = journal });
                tabs.Items.Add(new TabItem { Header = "Вывод по кодам", Content = automation });
                tabs.Items.Add(new TabItem { Header = "Суффиксы и расчёты", Content = rules });

                var w = new GeoWindow("Пульт кодов zenroZo") { Width = 1200, Height = 760, MinWidth = 1080, MinHeight = 650 };
                w.Body = GeoUi.Stack(
                    GeoUi.Label("Один вход для всех настроек. Сначала проверьте коды и отметки, затем сохраните и перейдите к импорту. В окне импорта используйте «Проверить» перед «Построить».", true),
                    tabs);
                // The flag is set inside the button callback but acted on only after ShowModal
                // returns, so the import command starts once this window has closed.
                bool openImport = false;
                w.AddButton("Сохранить и перейти к импорту", () =>
                {
                    // A failed save returns before DialogResult is set, so the window stays open
                    // for correction.
                    if (!Save(db, doc, tabs, journal, automation, rules, false)) return;
                    openImport = true;
                    w.DialogResult = true;
                }, false, false);
                // Unlike the import button, this path passes announce as true, so the user sees a
                // confirmation after a successful save.
                w.AddOkCancel(() => Save(db, doc, tabs, journal, automation, rules, true), "Сохранить", "Отмена");
                w.ShowModal();
                if (openImport) new CodeImportCommands().CodesCommand();
            }
            catch (System.Exception ex) { GeoMessage.Error("Пульт кодов: " + ex.Message); }
        }

        /// <summary>
        /// The step buttons jump to tabs 1, 2 and 3, which must match the order in which Show adds
        /// the journal, automation and rules tabs.
        /// </summary>
        private static System.Windows.Controls.Control StartPage(TabControl tabs)
        {
            var nav = GeoUi.Stack(
                GeoUi.Label("Порядок настройки", true),
                Action(tabs, "① Проверьте алиасы, номера, формы и отметки", 1),
                Action(tabs, "② Настройте датасеты и пост-расчёты", 2),
                Action(tabs, "③ Сохраните настройки", 3),
                GeoUi.Label("База кодов — реестр v2. Правка: файл\n" + CodeRegistry.UserPath + "\n(команда БИБЛИОТЕКАКОДОВ открывает папку).", true));
            nav.MinWidth = 420;
            var reference = GeoUi.Stack(
                GeoUi.Label("Короткая шпаргалка", true),
                GeoUi.Label("Код = ЭЛЕМЕНТ + НОМЕР + .АСПЕКТ + РЕЖИМ.\n\nGRV — одиночная точка (алиас SH.T).\nFNC1 — точки линии № 1, снимаются подряд.\nWLB1.V / WLB1.N — верх и низ стены подвала 1.\nPIL7.S — свая 7 после срезки.\n\nO — замкнуть; K — закончить; D — дуга.\nH — отметка важна; P — только план; HK — вспомогательная.\n\nПроектная отметка: -5.750 или =FP-1.200.\nПустая отметка означает построение без расчёта Δ.\n\nЖурнал, вывод и суффиксы хранятся в этом DWG.\nБаза кодов — общий реестр v2.", true));
            reference.Margin = new Thickness(35, 0, 0, 0);
            var root = GeoUi.Row(nav, reference);
            root.Margin = new Thickness(12, 18, 12, 12);
            return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        private static Button Action(TabControl tabs, string text, int tab)
        {
            var b = GeoUi.Button(text, () => { tabs.SelectedIndex = tab; }, 390);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0,3,0,3);
            return b;
        }

        /// <summary>
        /// Validation runs before any write, so a broken formula leaves all three stores untouched.
        /// Errors are reported to the user and turned into false; nothing is rethrown.
        /// </summary>
        private static bool Save(Database db, Document doc, TabControl tabs, CodeDictPanel journal, CodeAutomationPanel automation, CodeRulesPanel rules, bool announce)
        {
            var entries = journal.Entries;
            var broken = CodeDict.ResolveDesignFormulas(entries);
            if (broken.Count > 0)
            {
                // Index 1 is the journal tab, where the formulas are edited.
                tabs.SelectedIndex = 1;
                GeoMessage.Warning("Проверьте формулы проектных отметок:\n" + string.Join("\n", broken));
                return false;
            }
            try
            {
                // All three writes happen under one document lock. An exception partway through
                // can still leave earlier stores written.
                using (doc.LockDocument())
                {
                    CodeDict.Write(db, entries);
                    CodeAutomation.Write(db, automation.Rules);
                    CodeRules.Write(db, rules.Rules);
                }
                if (announce) GeoMessage.Info("Настройки сохранены.\nЖурнал, вывод и суффиксы — в текущем DWG; база кодов — реестр v2 (правка файла — команда БИБЛИОТЕКАКОДОВ).");
                return true;
            }
            catch (System.Exception ex) { GeoMessage.Error("Не удалось сохранить настройки: " + ex.Message); return false; }
        }
    }
    internal static class CodeDesignFormula
    {
        /// <summary>
        /// For an item with an empty Expression, Value is an input literal. For a formula item,
        /// Value is cleared and then filled with the computed result, or left null with Error set.
        /// </summary>
        internal sealed class Item { public string Code = ""; public string Expression = ""; public double? Value; public string Error = ""; }
        public static List<string> Resolve(IList<Item> items)
        {
            items = items ?? new List<Item>();
            var byCode = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            // Codes are trimmed and matched without regard to case. If a code repeats, references
            // resolve to its first item, but every duplicate's own formula is still evaluated.
            foreach (var i in items) { if (i == null) continue; i.Error = ""; if (!string.IsNullOrWhiteSpace(i.Expression)) i.Value = null; if (!string.IsNullOrWhiteSpace(i.Code) && !byCode.ContainsKey(i.Code.Trim())) byCode.Add(i.Code.Trim(), i); }
            var state = new Dictionary<Item, int>();
            var stack = new List<string>();
            // The failure is already recorded on the item, so the exception is swallowed here and
            // evaluation moves on to the next formula.
            foreach (var item in items) if (item != null && !string.IsNullOrWhiteSpace(item.Expression)) try { Value(item); } catch (InvalidOperationException) { }
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(items, x => x != null && x.Error != ""), x => x.Code + ": " + x.Error));

            // state holds 1 while an item is being evaluated and 2 once it is finished. The result
            // is memoised, so each formula is parsed at most once per Resolve. stack holds the
            // chain of codes currently being evaluated.
            double Value(Item item)
            {
                // Reaching an item still in state 1 means a cycle. The message is cut from the
                // first occurrence of that code. Example: A = B+1 and B = A-1. Evaluating A pushes
                // A, then B; B references A, giving "A → B → A". A finished item with an error
                // rethrows that message, so dependents report the dependency's error.
                if (state.TryGetValue(item, out int old)) { if (old == 2) { if (item.Error != "") throw new InvalidOperationException(item.Error); if (item.Value.HasValue) return item.Value.Value; } int start = stack.FindIndex(x => string.Equals(x, item.Code, StringComparison.OrdinalIgnoreCase)); throw new InvalidOperationException("циклическая ссылка: " + string.Join(" → ", System.Linq.Enumerable.Concat(System.Linq.Enumerable.Skip(stack, Math.Max(0, start)), new[] { item.Code }))); }
                state[item] = 1; stack.Add(item.Code);
                // The reference callback returns literal values directly and recurses only into
                // formula items, which is how chains such as C = B+1 and B = FP-1.2 resolve in any
                // list order.
                try { var p = new Parser(item.Expression, code => { if (!byCode.TryGetValue(code, out var r)) throw new InvalidOperationException("неизвестный код " + code); if (string.IsNullOrWhiteSpace(r.Expression)) { if (!r.Value.HasValue) throw new InvalidOperationException("у кода " + r.Code + " не задана проектная отметка"); return r.Value.Value; } return Value(r); }); double v = p.Evaluate(); item.Value = v; state[item] = 2; return v; }
                catch (InvalidOperationException ex) { item.Value = null; item.Error = ex.Message; state[item] = 2; throw; }
                finally { stack.RemoveAt(stack.Count - 1); }
            }
        }
        /// <summary>
        /// Recursive descent parser. Expression is Primary followed by any number of plus or minus
        /// Primary. Primary is a signed Primary, a parenthesised Expression, a number, or a code
        /// reference. There is no multiplication or division.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _s; private readonly Func<string, double> _reference; private int _pos;
            /// <summary>
            /// Commas become dots throughout, and one leading '=' is dropped. For example,
            /// "=FP-1,200" is parsed as "FP-1.200".
            /// </summary>
            public Parser(string expression, Func<string, double> reference) { _s = (expression ?? "").Trim().Replace(',', '.'); if (_s.StartsWith("=")) _s = _s.Substring(1); _reference = reference; }
            /// <summary>
            /// Leftover characters after a complete expression are rejected, as are NaN and
            /// infinite results.
            /// </summary>
            public double Evaluate() { if (_s.Trim().Length == 0) throw Error("пустая формула"); double r = Expression(); Skip(); if (_pos != _s.Length) throw Error("неожиданный знак «" + _s[_pos] + "»"); if (double.IsNaN(r) || double.IsInfinity(r)) throw Error("результат не является числом"); return r; }
            /// <summary>
            /// Evaluation is left-associative: "5-2-1" gives 3-1 = 2.
            /// </summary>
            private double Expression() { double v = Primary(); while (true) { Skip(); if (_pos >= _s.Length || (_s[_pos] != '+' && _s[_pos] != '-')) return v; char op = _s[_pos++]; double r = Primary(); v = op == '+' ? v + r : v - r; } }
            /// <summary>
            /// Unary signs recurse, so "--1" gives 1 and "-(2+3)" gives -5.
            /// </summary>
            private double Primary() { Skip(); if (_pos >= _s.Length) throw Error("ожидалось число или код"); if (_s[_pos] == '+' || _s[_pos] == '-') { bool neg = _s[_pos++] == '-'; double n = Primary(); return neg ? -n : n; } if (_s[_pos] == '(') { _pos++; double v = Expression(); Skip(); if (_pos >= _s.Length || _s[_pos] != ')') throw Error("не хватает закрывающей скобки"); _pos++; return v; } if (char.IsDigit(_s[_pos]) || _s[_pos] == '.') return Number(); if (char.IsLetter(_s[_pos])) return Reference(); throw Error("ожидалось число или код"); }
            /// <summary>
            /// At most one dot is consumed. In "1.2.3" the second dot ends the number, and Evaluate
            /// then rejects the dot as an unexpected character. A lone "." fails TryParse and
            /// raises the invalid-number error.
            /// </summary>
            private double Number() { int start = _pos; bool dot = false; while (_pos < _s.Length) { char ch = _s[_pos]; if (ch == '.') { if (dot) break; dot = true; _pos++; } else if (char.IsDigit(ch)) _pos++; else break; } string text = _s.Substring(start, _pos - start); if (!double.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double v)) throw Error("неверное число «" + text + "»"); return v; }
            /// <summary>
            /// A name starts with a letter and continues over letters and digits only. So "WLB1.V"
            /// reads WLB1, and the remaining ".V" is rejected as an unexpected character.
            /// </summary>
            private double Reference() { int start = _pos; _pos++; while (_pos < _s.Length && char.IsLetterOrDigit(_s[_pos])) _pos++; string code = _s.Substring(start, _pos - start); return _reference(code); }
            private void Skip() { while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++; }
            private InvalidOperationException Error(string message) { return new InvalidOperationException(message); }
        }
    }
}
