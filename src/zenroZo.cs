/*
 * Stores, per survey code, which output elements an AutoCAD drawing gets, and lets the user edit
 * those rules in a modal window. The rules live as one Xrecord per code in a named dictionary
 * under the drawing's named objects dictionary. Read loads and normalizes them, and Write replaces
 * the dictionary's whole contents. ShowEditor reads the rules, or uses the built-in defaults when
 * none are stored, and hands them to CodeAutomationPanel; it writes the panel's list back only
 * when the user saves. Values are stored as fixed keywords, and the helpers translate keywords to
 * display names and combo indexes by array position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using zenroZo.Ui;
using System.Windows.Controls;

namespace zenroZo
{
    internal static class CodeAutomation
    {
        /// <summary>
        /// Key under the named objects dictionary. Read and Write must use the same key, or saved
        /// rules would not be found again.
        /// </summary>
        private const string DictName = "GEODESAI_CODEAUTOMATION";
        /// <summary>
        /// Actions and ActionNames are parallel arrays: position i in one matches position i in the
        /// other, so their order and length must stay aligned. Entry 0 is the fallback used by
        /// Valid, ActionAt and ActionIndex.
        /// </summary>
        public static readonly string[] Actions = { "DEFAULT", "SHOW", "HIDE", "SKIP" };
        private static readonly string[] ActionNames = { "Как обычно", "Показать / создать", "Создать, но скрыть слой", "Не создавать" };
        public static readonly string[] LayerStates = { "DEFAULT", "OFF", "FREEZE" };
        private static readonly string[] LayerStateNames = { "Как обычно", "Выключить после импорта", "Заморозить после импорта" };
        /// <summary>
        /// An unknown keyword is returned as it is, with null becoming "", so an unexpected stored
        /// value still displays.
        /// </summary>
        public static string ActionName(string action)
        {
            int i = Array.IndexOf(Actions, action ?? "");
            return i < 0 ? action ?? "" : ActionNames[i];
        }
        /// <summary>
        /// In the reverse direction, any unrecognized display name falls back to "DEFAULT".
        /// </summary>
        public static string ActionFromName(string name)
        {
            int i = Array.IndexOf(ActionNames, name ?? "");
            return i < 0 ? "DEFAULT" : Actions[i];
        }
        public static string LayerStateName(string state)
        {
            int i = Array.IndexOf(LayerStates, state ?? "");
            return i < 0 ? state ?? "" : LayerStateNames[i];
        }
        public static string LayerStateFromName(string name)
        {
            int i = Array.IndexOf(LayerStateNames, name ?? "");
            return i < 0 ? "DEFAULT" : LayerStates[i];
        }
        /// <summary>
        /// Clamps the index into range. For example, -1 (a combo with no selection) gives
        /// "DEFAULT", and 9 gives "SKIP".
        /// </summary>
        public static string ActionAt(int index)
        {
            return Actions[Math.Max(0, Math.Min(Actions.Length - 1, index))];
        }
        public static string LayerStateAt(int index)
        {
            return LayerStates[Math.Max(0, Math.Min(LayerStates.Length - 1, index))];
        }
        /// <summary>
        /// An unknown keyword makes IndexOf return -1, which is clamped to 0, so the combo shows
        /// the default entry.
        /// </summary>
        public static int ActionIndex(string action)
        {
            return Math.Max(0, Array.IndexOf(Actions, action ?? ""));
        }
        public static int LayerStateIndex(string state)
        {
            return Math.Max(0, Array.IndexOf(LayerStates, state ?? ""));
        }
        /// <summary>
        /// SHOW and HIDE always create and SKIP never does; any other value defers to common. For
        /// example, ("DEFAULT", true) gives true, ("SKIP", true) gives false and ("HIDE", false)
        /// gives true.
        /// </summary>
        public static bool ShouldCreate(string action, bool common)
        {
            return action == "SHOW" || action == "HIDE" || (action != "SKIP" && common);
        }
        /// <summary>
        /// Arguments follow the field order number, elevation, code label, point, line; LayerState
        /// is not set here.
        /// </summary>
        private static CodeAutomationRule R(string code, string num, string z, string codeLabel, string pt, string line)
        { return new CodeAutomationRule { Code = code, Number = num, Elevation = z, CodeLabel = codeLabel, Point = pt, Line = line }; }
        /// <summary>
        /// Built-in rules keyed case-insensitively. Each code may appear only once, because
        /// ToDictionary throws on a duplicate key when the type initializes.
        /// </summary>
        private static readonly Dictionary<string, CodeAutomationRule> Std = new[] {
            R("B","HIDE","SKIP","HIDE","SHOW","SHOW"), R("FNC","HIDE","SKIP","HIDE","SHOW","SHOW"),
            R("OP","HIDE","SHOW","HIDE","SHOW","SKIP"), R("FP","HIDE","SHOW","HIDE","SHOW","SKIP"),
            R("KL","HIDE","SKIP","HIDE","SKIP","SHOW"), R("FN","HIDE","SKIP","HIDE","SHOW","DEFAULT"),
            R("DK","HIDE","SKIP","HIDE","DEFAULT","DEFAULT"), R("VK","HIDE","SHOW","HIDE","DEFAULT","DEFAULT"),
            R("KN","HIDE","SHOW","HIDE","DEFAULT","DEFAULT"), R("PN","HIDE","SKIP","HIDE","SHOW","SKIP"),
            R("PP","HIDE","SHOW","HIDE","DEFAULT","DEFAULT"), R("SH","HIDE","SHOW","HIDE","DEFAULT","DEFAULT"),
            R("PB","HIDE","SHOW","HIDE","DEFAULT","DEFAULT"), R("GH","HIDE","SHOW","HIDE","SHOW","DEFAULT"),
            R("RS","HIDE","SHOW","HIDE","SHOW","DEFAULT")
        }.ToDictionary(r => r.Code, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Codes with no entry here get CodeLabelFormat.Default from FormatFor.
        /// </summary>
        private static readonly Dictionary<string, CodeLabelFormat> StdFormat = new Dictionary<string, CodeLabelFormat>(StringComparer.OrdinalIgnoreCase)
        {
            { "RS", new CodeLabelFormat { ZDecimals = 2 } },
            { "NP", new CodeLabelFormat { ZDecimals = 2 } },
            { "VK", new CodeLabelFormat { ZDecimals = 2 } },
            { "KN", new CodeLabelFormat { ZDecimals = 2 } },
            { "GH", new CodeLabelFormat { DevCm = true, DevDecimals = 0 } },
            { "DK", new CodeLabelFormat { DevCm = true, DevDecimals = 0 } },
            { "PP", new CodeLabelFormat { DevCm = true, DevDecimals = 0 } },
            { "SH", new CodeLabelFormat { DevCm = true, DevDecimals = 0 } },
        };

        // Буквенная часть кода: хвостовые цифры отрезаются ("RSL3" -> "RSL").
        public static string Letters(string code)
        {
            string c = (code ?? "").Trim();
            // The loop stops at j = 1, so the first character always stays: "123" gives "1", and
            // an empty code stays empty.
            int j = c.Length;
            while (j > 1 && char.IsDigit(c[j - 1])) j--;
            return c.Substring(0, j);
        }

        // Действия кода по умолчанию.
        public static CodeAutomationRule DefaultFor(string code)
        {
            CodeAutomationRule r;
            // Tries the exact code first, then its letter part. For "RS2" the exact lookup misses,
            // Letters gives "RS", and that matches. Returns null when neither lookup matches.
            if (!Std.TryGetValue(code ?? "", out r) && !Std.TryGetValue(Letters(code), out r)) return null;
            return r.Clone();
        }

        // Формат подписи кода по умолчанию.
        public static CodeLabelFormat FormatFor(string code)
        {
            CodeLabelFormat f;
            // Uses the same two-step lookup as DefaultFor, but falls back to
            // CodeLabelFormat.Default instead of null.
            if (!StdFormat.TryGetValue(code ?? "", out f) && !StdFormat.TryGetValue(Letters(code), out f)) return CodeLabelFormat.Default;
            return f;
        }

        /// <summary>
        /// Returns clones of the built-in rules, ordered by code.
        /// </summary>
        public static IEnumerable<CodeAutomationRule> Defaults()
        { return Std.Values.Select(r => r.Clone()).OrderBy(r => r.Code); }

        public static CodeAutomationSet Read(Database db)
        {
            CodeAutomationSet set = new CodeAutomationSet();
            // A read-only pass, so an open-close transaction is used and no commit is needed.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                DBDictionary root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // A drawing that has never been saved with rules yields an empty set.
                if (!root.Contains(DictName)) return set;
                DBDictionary dict = (DBDictionary)tr.GetObject(root.GetAt(DictName), OpenMode.ForRead);
                foreach (DBDictionaryEntry e in dict)
                {
                    Xrecord xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                    if (xr == null || xr.Data == null) continue;
                    // Non-string values become "", which Valid then turns into the default
                    // keyword.
                    string[] values = xr.Data.AsArray().Select(t => t.Value as string ?? "").ToArray();
                    // Positions 0 to 5 must match the order Write stores them in. Missing
                    // positions and unknown keywords become "DEFAULT". The wildcard placeholder
                    // key maps back to "*".
                    set.Rules.Add(new CodeAutomationRule
                    {
                        Code = e.Key == "__ZENROZO_WILDCARD__" ? "*" : e.Key.ToUpperInvariant(),
                        Number = values.Length > 0 ? Valid(values[0], Actions) : "DEFAULT",
                        Elevation = values.Length > 1 ? Valid(values[1], Actions) : "DEFAULT",
                        CodeLabel = values.Length > 2 ? Valid(values[2], Actions) : "DEFAULT",
                        Point = values.Length > 3 ? Valid(values[3], Actions) : "DEFAULT",
                        Line = values.Length > 4 ? Valid(values[4], Actions) : "DEFAULT",
                        LayerState = values.Length > 5 ? Valid(values[5], LayerStates) : "DEFAULT"
                    });
                }
            }
            // Sorted case-insensitively by code so the editor lists the rules in code order.
            set.Rules.Sort((a, b) => string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase));
            return set;
            // Replaces any value outside the allowed list with allowed[0].
            string Valid(string value, string[] allowed) { return Array.Exists(allowed, v => v == value) ? value : allowed[0]; }
        }

        /// <summary>
        /// Replaces every stored rule with the given ones in a single transaction.
        /// </summary>
        public static void Write(Database db, IEnumerable<CodeAutomationRule> rules)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary dict;
                if (root.Contains(DictName))
                {
                    dict = (DBDictionary)tr.GetObject(root.GetAt(DictName), OpenMode.ForWrite);
                    // Entries are copied out first so that removing them does not change the
                    // dictionary while it is being enumerated. Each removed Xrecord is also
                    // erased.
                    List<DBDictionaryEntry> old = new List<DBDictionaryEntry>();
                    foreach (DBDictionaryEntry e in dict) old.Add(e);
                    foreach (DBDictionaryEntry e in old) { ObjectId id = e.Value; dict.Remove(e.Key); tr.GetObject(id, OpenMode.ForWrite).Erase(); }
                }
                else
                {
                    // A new dictionary must be registered with the transaction as well as added to
                    // the root.
                    dict = new DBDictionary();
                    root.SetAt(DictName, dict);
                    tr.AddNewlyCreatedDBObject(dict, true);
                }
                // Blank codes are skipped. Duplicates, compared after trimming and upper-casing,
                // keep only the first occurrence.
                HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (CodeAutomationRule r in rules ?? Enumerable.Empty<CodeAutomationRule>())
                {
                    string code = (r.Code ?? "").Trim().ToUpperInvariant();
                    if (code.Length == 0 || !codes.Add(code)) continue;
                    // Six strings with group code 1, in the fixed order whose indexes Read relies
                    // on.
                    Xrecord xr = new Xrecord { Data = new ResultBuffer(
                        new TypedValue(1, r.Number), new TypedValue(1, r.Elevation), new TypedValue(1, r.CodeLabel),
                        new TypedValue(1, r.Point), new TypedValue(1, r.Line), new TypedValue(1, r.LayerState)) };
                    // "*" is stored under a placeholder key, which Read turns back into "*".
                    dict.SetAt(code == "*" ? "__ZENROZO_WILDCARD__" : code, xr); tr.AddNewlyCreatedDBObject(xr, true);
                }
                // Nothing is saved without the commit; an exception before this point leaves the
                // stored rules as they were.
                tr.Commit();
            }
        }

        /// <summary>
        /// Opens the modal editor on the current stored rules and writes them back only on save.
        /// </summary>
        public static void ShowEditor(Database db)
        {
            CodeAutomationSet set = Read(db);
            // When nothing is stored, the built-in defaults are shown; they are written only if
            // the user saves.
            if (set.Rules.Count == 0) set.Rules.AddRange(Defaults());
            CodeAutomationPanel panel = new CodeAutomationPanel(set);
            TextBlock note = GeoUi.Label(
                "База кодов - реестр v2: элементы, слои, геометрия, аспекты и допуски. Правка реестра: файл "
                + zenroZo.Codes.CodeRegistry.UserPath + " (команда БИБЛИОТЕКАКОДОВ открывает папку). Здесь настраивается только вывод: что создавать по коду, что скрывать, какие слои гасить.", true);
            note.TextWrapping = TextWrapping.Wrap; note.MaxWidth = 820;
            GeoWindow w = new GeoWindow("Автоматизация кодов") { Width = 1120, Height=720, MinWidth=1000, MinHeight=600, Body = GeoUi.Stack(note, panel) };
            // The save callback returns true after a successful write, or shows the error and
            // returns false.
            w.AddOkCancel(() =>
            {
                try { Write(db, panel.Rules); return true; }
                catch (Exception ex) { GeoMessage.Error("Не удалось сохранить настройки: " + ex.Message); return false; }
            }, "Сохранить", "Отмена");
            w.ShowModal();
        }
    }

    /// <summary>
    /// A rule list on the left and an edit form on the right. Buttons change the working copy,
    /// which ShowEditor saves through Rules.
    /// </summary>
    internal sealed class CodeAutomationPanel : DockPanel
    {
        /// <summary>
        /// The list box items mirror _list by index; Refresh rebuilds them after each change to
        /// keep the two aligned.
        /// </summary>
        private readonly List<CodeAutomationRule> _list;
        private readonly ListBox _lb;
        private readonly TextBox _code = GeoUi.TextBox("", 110);
        private readonly ComboBox _number, _elevation, _codeLabel, _point, _line, _layerState;
        /// <summary>
        /// Items are built in CodeAutomation.Actions order, so SelectedIndex equals the keyword's
        /// position for ActionAt and ActionIndex.
        /// </summary>
        private static ComboBox Actions() { return GeoUi.Combo(CodeAutomation.Actions.Select(CodeAutomation.ActionName).ToArray(), CodeAutomation.ActionName("DEFAULT"), false, 235); }
        public CodeAutomationPanel(CodeAutomationSet set)
        {
            // Works on clones, so edits do not touch the passed set until the caller takes Rules.
            _list = (set != null && set.Rules != null ? set.Rules : new List<CodeAutomationRule>()).Select(r => r.Clone()).ToList();
            _number = Actions(); _elevation = Actions(); _codeLabel = Actions(); _point = Actions(); _line = Actions();
            _layerState = GeoUi.Combo(CodeAutomation.LayerStates.Select(CodeAutomation.LayerStateName).ToArray(), CodeAutomation.LayerStateName("DEFAULT"), false, 235);
            _lb = GeoUi.List(_list.Select(r => r.ToString()), false, 390); _lb.MinWidth=355;
            DockPanel.SetDock(_lb, Dock.Left); Children.Add(_lb);
            GeoForm form = new GeoForm(150);
            form.Add("Код", _code); form.Add("Номер точки", _number); form.Add("Отметка", _elevation);
            form.Add("Подпись кода", _codeLabel); form.Add("Точка", _point); form.Add("Линия", _line); form.Add("Слой объекта", _layerState);
            Button add = GeoUi.Button("Добавить", AddRule, 96), update = GeoUi.Button("Обновить", UpdateRule, 96), del = GeoUi.Button("Удалить", DeleteRule, 96);
            update.Margin = del.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            StackPanel buttons = GeoUi.Row(add, update, del); buttons.Margin = new System.Windows.Thickness(0, 8, 0, 8);
            TextBlock hint = GeoUi.Label("Код указывается без номера линии и суффикса: например PILU или FNC. Звёздочка * задаёт правило для всех кодов; точное правило имеет приоритет. «Скрыть слой» сохраняет объекты в DWG, «Не создавать» только не выводит их при построении — расчёты и отчёт не меняются.", true); hint.TextWrapping = TextWrapping.Wrap; hint.MaxWidth = 440;
            StackPanel right = GeoUi.Stack(form, buttons, hint); right.Margin = new System.Windows.Thickness(12, 0, 0, 0);
            Children.Add(right);
            // The handler is attached before the first selection so the form shows the first rule
            // on opening.
            _lb.SelectionChanged += (s, e) => ShowSelected();
            if (_list.Count > 0) _lb.SelectedIndex = 0;
        }
        /// <summary>
        /// Returns clones, so the caller cannot change the panel's working list.
        /// </summary>
        public List<CodeAutomationRule> Rules { get { return _list.Select(r => r.Clone()).ToList(); } }
        private void Refresh(int selected)
        {
            _lb.Items.Clear(); foreach (CodeAutomationRule r in _list) _lb.Items.Add(r.ToString());
            // An index of -1, or any index out of range, leaves nothing selected.
            if (selected >= 0 && selected < _list.Count) _lb.SelectedIndex = selected;
        }
        private void ShowSelected()
        {
            // Ignores cleared or out-of-range selections, such as while Refresh empties the list.
            int i = _lb.SelectedIndex; if (i < 0 || i >= _list.Count) return;
            CodeAutomationRule r = _list[i]; _code.Text = r.Code;
            _number.SelectedIndex = CodeAutomation.ActionIndex(r.Number);
            _elevation.SelectedIndex = CodeAutomation.ActionIndex(r.Elevation);
            _codeLabel.SelectedIndex = CodeAutomation.ActionIndex(r.CodeLabel);
            _point.SelectedIndex = CodeAutomation.ActionIndex(r.Point);
            _line.SelectedIndex = CodeAutomation.ActionIndex(r.Line);
            _layerState.SelectedIndex = CodeAutomation.LayerStateIndex(r.LayerState);
        }
        private bool FromFields(CodeAutomationRule r)
        {
            string code = (_code.Text ?? "").Trim().ToUpperInvariant();
            // Allows "*" or a code that starts with a Latin letter followed by up to 19 letters or
            // digits. "PILU" passes; "1AB" and "PI-LU" are rejected.
            if (code != "*" && !System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z][A-Z0-9]{0,19}$")) { GeoMessage.Warning("Укажите базовый код латинскими буквами, например PILU, или * для всех кодов."); return false; }
            r.Code = code; r.Number = CodeAutomation.ActionAt(_number.SelectedIndex); r.Elevation = CodeAutomation.ActionAt(_elevation.SelectedIndex);
            r.CodeLabel = CodeAutomation.ActionAt(_codeLabel.SelectedIndex); r.Point = CodeAutomation.ActionAt(_point.SelectedIndex);
            r.Line = CodeAutomation.ActionAt(_line.SelectedIndex);
            r.LayerState = CodeAutomation.LayerStateAt(_layerState.SelectedIndex);
            return true;
        }
        private void AddRule()
        {
            CodeAutomationRule r = new CodeAutomationRule(); if (!FromFields(r)) return;
            // Duplicate codes are compared case-insensitively. After sorting, IndexOf finds the
            // new rule so that it can be selected.
            if (_list.Any(x => string.Equals(x.Code, r.Code, StringComparison.OrdinalIgnoreCase))) { GeoMessage.Warning("Правило для этого кода уже есть. Выберите его и нажмите «Обновить»."); return; }
            _list.Add(r); _list.Sort((a, b) => string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase)); Refresh(_list.IndexOf(r));
        }
        private void UpdateRule()
        {
            int i = _lb.SelectedIndex; if (i < 0) { GeoMessage.Warning("Выберите правило в списке."); return; }
            CodeAutomationRule r = new CodeAutomationRule(); if (!FromFields(r)) return;
            // The selected rule itself is excluded, so saving it under its own code is not treated
            // as a duplicate.
            if (_list.Where((x, n) => n != i).Any(x => string.Equals(x.Code, r.Code, StringComparison.OrdinalIgnoreCase))) { GeoMessage.Warning("Правило для этого кода уже есть."); return; }
            _list[i] = r; Refresh(i);
        }
        /// <summary>
        /// Afterwards the same position stays selected, or the previous one when the last rule was
        /// removed; an empty list gives -1 and no selection.
        /// </summary>
        private void DeleteRule() { int i = _lb.SelectedIndex; if (i < 0) { GeoMessage.Warning("Выберите правило в списке."); return; } _list.RemoveAt(i); Refresh(Math.Min(i, _list.Count - 1)); }
    }

}
