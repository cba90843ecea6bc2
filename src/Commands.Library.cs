/*
 * Keeps one shared library of survey codes as a semicolon-separated CSV file and provides a WPF
 * panel for editing it. The panel copies every line and point object from a CodeLibrary into a
 * private list sorted by code and then by kind. It shows that list in a list box and rebuilds the
 * list-box text after each add, update or delete, so list indexes and list-box indexes stay
 * aligned. Objects hands out fresh copies of the list. UserCodeLibraryStore.Save serializes them,
 * compares the result with the file on disk, and writes only when the content differs, first
 * copying the old file to a timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using zenroZo.Ui;

namespace zenroZo
{
    // Пользовательская библиотека кодов — общая для всех чертежей.
    // Проектная отметка и допуск к коду задаются отдельно в каждом DWG.
    internal static class UserCodeLibraryStore
    {
        /// <summary>
        /// Invariant culture keeps colour numbers free of locale-specific formatting.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// The byte-order mark gives the Cyrillic text an explicit UTF-8 marker; Normalize strips
        /// it again before comparing.
        /// </summary>
        private static readonly Encoding Utf8Bom = new UTF8Encoding(true);

        /// <summary>
        /// Emits a header row plus one nine-column row per object, sorted case-insensitively by
        /// code and then by kind. The same set of objects therefore always produces the same text,
        /// whatever the input order, which lets Save skip saves that change nothing. Null input
        /// yields only the header.
        /// </summary>
        public static string Serialize(IEnumerable<CodeObject> objects)
        {
            var rows = new List<string>
            {
                "Тип;Код объекта;Что снимаем;Слой;Номер обязателен;Цвет;Форма;Геометрия;Группа"
            };
            foreach (CodeObject o in (objects ?? Enumerable.Empty<CodeObject>()).OrderBy(x => x.Code, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Kind))
            {
                // Null text fields become empty, and the code is upper-cased. In the shape column
                // Rect wins over Round, and an empty field means neither is set. FromFields
                // rejects semicolons in the name and layer, so those fields cannot shift the
                // columns.
                rows.Add(string.Join(";",
                    o.Kind == CodeObjKind.Line ? "Линия" : "Точка",
                    o.Code.ToUpperInvariant(),
                    o.Name ?? "",
                    o.Layer ?? "",
                    o.NumberRequired ? "Да" : "Нет",
                    o.Color.ToString(Inv),
                    o.Rect ? "Прямоугольник" : (o.Round ? "Круг" : ""),
                    o.Geom ?? "",
                    o.Group ?? ""));
            }
            // Rows use CRLF, and the text ends with a final CRLF.
            return string.Join("\r\n", rows) + "\r\n";
        }

        public static void Save(IEnumerable<CodeObject> objects)
        {
            string text = Serialize(objects), path = CodeImportCommands.LibraryPath;
            // Creates the library folder when it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path))
            {
                string old;
                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing, and BOM detection is on for the existing text.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true)) old = sr.ReadToEnd();
                // When only line endings, a leading BOM or trailing whitespace differ, nothing is
                // written and no backup is made.
                if (string.Equals(Normalize(old), Normalize(text), StringComparison.Ordinal)) return;
                // The backup name is the path without its extension, plus "_", the local time to
                // the second, and ".bak.csv". Because overwrite is false, an existing backup with
                // the same name makes File.Copy throw, and the new text is then not written.
                string backup = Path.ChangeExtension(path, null) + "_" +
                                DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", Inv) + ".bak.csv";
                File.Copy(path, backup, overwrite: false);
            }
            File.WriteAllText(path, text, Utf8Bom);
        }

        /// <summary>
        /// Turns null into "", converts CRLF and lone CR to LF, drops leading BOM characters and
        /// trims trailing whitespace.
        /// </summary>
        private static string Normalize(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF').TrimEnd();
        }
    }

    internal sealed class UserCodeLibraryPanel : DockPanel
    {
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Index 0 means line and index 1 means point in ShowSelected and FromFields.
        /// </summary>
        private static readonly string[] KindNames = { "Линия", "Точка" };
        /// <summary>
        /// Index 0 means no shape, 1 means rectangle, 2 means circle; ShowSelected and FromFields
        /// rely on this order.
        /// </summary>
        private static readonly string[] ShapeNames = { "(без формы)", "Прямоугольник", "Круг" };
        /// <summary>
        /// Index 0 is a placeholder for no exact geometry; the remaining entries follow
        /// CodeLibrary.GeomNames, so SelectedIndex &gt; 0 means a geometry was chosen.
        /// </summary>
        private static readonly string[] GeometryNames = new[] { "(по типу и форме)" }
            .Concat(CodeLibrary.GeomNames).ToArray();
        /// <summary>
        /// The working set being edited; position n here is item n in _lb.
        /// </summary>
        private readonly List<CodeObject> _list;
        private readonly ListBox _lb;
        private readonly TextBox _code = GeoUi.TextBox("", 100), _name = GeoUi.TextBox("", 270),
                                 _layer = GeoUi.TextBox("", 230), _color = GeoUi.TextBox("7", 80);
        private readonly ComboBox _kind = GeoUi.Combo(KindNames, KindNames[0], false, 235);
        private readonly ComboBox _shape = GeoUi.Combo(ShapeNames, ShapeNames[0], false, 235);
        private readonly ComboBox _geometry = GeoUi.Combo(GeometryNames, GeometryNames[0], false, 235);
        private readonly CheckBox _number = GeoUi.Check("Номер обязателен", false);
        /// <summary>
        /// The last argument makes the combo editable, so a group outside the preset list can be
        /// typed.
        /// </summary>
        private readonly ComboBox _group = GeoUi.Combo(new[] { "", "EARTH", "CONCRETE", "PIT", "POINTOBJ" }, "", true, 180);

        public UserCodeLibraryPanel(CodeLibrary library)
        {
            // A null library gives an empty panel.
            IEnumerable<CodeObject> source = library == null
                ? Enumerable.Empty<CodeObject>()
                : library.Lines.Values.Concat(library.Points.Values);
            // Copies are edited here, so the library's own objects are not touched by the panel.
            _list = source.Select(Copy).OrderBy(o => o.Code, StringComparer.OrdinalIgnoreCase).ThenBy(o => o.Kind).ToList();

            // Слева — список кодов с полным описанием, справа — одна колонка
            // полей ввода. MinWidth — чтобы список кодов не сжимался в полоску.
            MinWidth = 940;
            _lb = GeoUi.List(_list.Select(Description), false, 360);
            _lb.MinWidth = 340;
            SetDock(_lb, Dock.Left);
            Children.Add(_lb);

            var form = new GeoForm(180);
            form.Add("Код", _code);
            form.Add("Что снимаем", _name);
            form.Add("Слой", _layer);
            form.Add("Тип объекта", _kind);
            form.Add("Форма элемента", _shape);
            form.Add("Точная геометрия", _geometry);
            form.Add("", _number);
            form.Add("Цвет AutoCAD, 1–255", _color);
            var addButton = GeoUi.Button("Добавить", AddObject, 96);
            var updateButton = GeoUi.Button("Обновить", UpdateObject, 96);
            var deleteButton = GeoUi.Button("Удалить", DeleteObject, 96);
            updateButton.Margin = deleteButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            // Кнопки — горизонтальная полоса под формой; правая колонка:
            // форма + полоса кнопок + подсказка.
            var buttons = GeoUi.Row(addButton, updateButton, deleteButton);
            buttons.Margin = new System.Windows.Thickness(0, 8, 0, 8);
            var hint = GeoUi.Label("База общая для всех чертежей. Код вводится без номера линии и суффикса. " +
                                   "«Точная геометрия» имеет приоритет над типом и формой. Проектная отметка и допуск " +
                                   "задаются в журнале кодов конкретного DWG.", true);
            hint.TextWrapping = System.Windows.TextWrapping.Wrap;
            hint.MaxWidth = 520;
            var right = GeoUi.Stack(form, buttons, hint);
            right.Margin = new System.Windows.Thickness(12, 0, 0, 0);
            Children.Add(right);
            // Subscribing before setting index 0 makes the form show the first code right away.
            _lb.SelectionChanged += (s, e) => ShowSelected();
            if (_list.Count > 0) _lb.SelectedIndex = 0;
        }

        /// <summary>
        /// Each call returns new copies, so callers cannot change the panel's list.
        /// </summary>
        public List<CodeObject> Objects => _list.Select(Copy).ToList();

        /// <summary>
        /// Also carries DesignZ, DesignExpr and TolMm, which the form does not show.
        /// </summary>
        private static CodeObject Copy(CodeObject o) => new CodeObject
        {
            Kind = o.Kind, Code = o.Code, Name = o.Name, Layer = o.Layer,
            NumberRequired = o.NumberRequired, Color = o.Color, Rect = o.Rect,
            Round = o.Round, Geom = o.Geom,
            Group = o.Group, DesignZ = o.DesignZ, DesignExpr = o.DesignExpr, TolMm = o.TolMm
        };

        private static string Description(CodeObject o) =>
            o.Code + " — " + o.Name + "   [" + (o.Kind == CodeObjKind.Line ? "линия" : "точка") +
            "; " + o.Layer + "]";

        /// <summary>
        /// Rebuilds every item from _list. An out-of-range index, such as -1 after the last code is
        /// deleted, leaves nothing selected.
        /// </summary>
        private void Refresh(int selected)
        {
            _lb.Items.Clear();
            foreach (CodeObject o in _list) _lb.Items.Add(Description(o));
            if (selected >= 0 && selected < _list.Count) _lb.SelectedIndex = selected;
        }

        private void ShowSelected()
        {
            int i = _lb.SelectedIndex;
            if (i < 0 || i >= _list.Count) return;
            CodeObject o = _list[i];
            _code.Text = o.Code;
            _name.Text = o.Name;
            _layer.Text = o.Layer;
            _kind.SelectedIndex = o.Kind == CodeObjKind.Line ? 0 : 1;
            _shape.SelectedIndex = o.Rect ? 1 : (o.Round ? 2 : 0);
            // GeomName returning "" selects the placeholder entry.
            string gname = zenroZo.CodeLibrary.GeomName(o.Geom);
            _geometry.SelectedItem = gname == "" ? GeometryNames[0] : gname;
            _number.IsChecked = o.NumberRequired;
            _color.Text = o.Color.ToString(Inv);
            _group.Text = o.Group ?? "";
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure with a warning and false. The
        /// target object is only written after every check passes.
        /// </summary>
        private bool FromFields(CodeObject o)
        {
            string code = (_code.Text ?? "").Trim().ToUpperInvariant();
            // Example: "a12 " becomes "A12" and passes; "1A" and any code longer than 12
            // characters fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z][A-Z0-9]{0,11}$"))
            {
                GeoMessage.Warning("Код — 1–12 латинских букв и цифр, первый знак — буква.");
                return false;
            }
            string name = (_name.Text ?? "").Trim(), layer = (_layer.Text ?? "").Trim();
            if (name.Length == 0) { GeoMessage.Warning("Заполните, что снимается этим кодом."); return false; }
            if (name.IndexOfAny(new[] { ';', '\r', '\n' }) >= 0) { GeoMessage.Warning("В описании кода нельзя использовать точку с запятой и перевод строки."); return false; }
            if (layer.Length == 0 || layer.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0) { GeoMessage.Warning("Укажите допустимый слой без знаков < > / \\ \" : ; ? * | , = `"); return false; }
            // Example: "0" and "256" are rejected, as is any non-integer text.
            if (!short.TryParse((_color.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer, Inv, out short color) || color < 1 || color > 255)
            { GeoMessage.Warning("Цвет AutoCAD — целое число от 1 до 255."); return false; }
            o.Code = code; o.Name = name; o.Layer = layer; o.Color = color;
            o.NumberRequired = _number.IsChecked == true;
            o.Group = (_group.Text ?? "").Trim().ToUpperInvariant();
            // Точная геометрия имеет приоритет над типом и формой из _kind/_shape.
            o.Geom = _geometry.SelectedIndex > 0
                ? zenroZo.CodeLibrary.GeomFlag(_geometry.SelectedItem as string)
                : "";
            if (o.Geom != "") zenroZo.CodeLibrary.ApplyGeom(o);
            else
            {
                o.Kind = _kind.SelectedIndex == 1 ? CodeObjKind.Point : CodeObjKind.Line;
                o.Rect = _shape.SelectedIndex == 1; o.Round = _shape.SelectedIndex == 2;
            }
            return true;
        }

        private void AddObject()
        {
            var o = new CodeObject();
            if (!FromFields(o)) return;
            // Duplicates are judged by kind plus case-insensitive code, so a line and a point may
            // share a code.
            if (_list.Any(x => x.Kind == o.Kind && string.Equals(x.Code, o.Code, StringComparison.OrdinalIgnoreCase)))
            { GeoMessage.Warning("Такой код этого типа уже есть. Выберите его и нажмите «Обновить»."); return; }
            _list.Add(o);
            // Uses the same order as the constructor, then selects the new object at its sorted
            // position.
            _list.Sort((a, b) => { int c = string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase); return c == 0 ? a.Kind.CompareTo(b.Kind) : c; });
            Refresh(_list.IndexOf(o));
        }

        private void UpdateObject()
        {
            int i = _lb.SelectedIndex;
            if (i < 0) { GeoMessage.Warning("Выберите код в списке."); return; }
            var o = new CodeObject();
            if (!FromFields(o)) return;
            // The selected entry itself is skipped, so saving an unchanged code is allowed.
            if (_list.Where((x, n) => n != i).Any(x => x.Kind == o.Kind && string.Equals(x.Code, o.Code, StringComparison.OrdinalIgnoreCase)))
            { GeoMessage.Warning("Такой код этого типа уже есть."); return; }
            // The selected entry is replaced by the newly built object, not edited in place.
            _list[i] = o; Refresh(i);
        }

        private void DeleteObject()
        {
            int i = _lb.SelectedIndex;
            if (i < 0) { GeoMessage.Warning("Выберите код в списке."); return; }
            // Selects the item that slid into the same position, or the previous one if the last
            // item was removed; an empty list gives -1 and no selection.
            _list.RemoveAt(i); Refresh(Math.Min(i, _list.Count - 1));
        }
    }
}
