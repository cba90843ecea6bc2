/*
 * Keeps dialog values in a name-to-value map that is filled from the current user's registry key
 * and written back to it. Load builds an instance from whatever values the key holds. The typed
 * getters read the map with caller defaults, the setters store strings or string arrays, and Save
 * writes the whole map back. FormatRows and ParseRows turn SheetRow lists into tab-separated
 * lines, which SetLines and Lines keep as one multi-string value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    // Запоминание введённых в диалоги основной надписи значений между запусками
    // AutoCAD — в реестре пользователя, в ветке HKCU\Software\zenroZo\Stamp.
    public sealed class StampMemory
    {
        const string RegPath = @"Software\zenroZo\Stamp";

        /// <summary>
        /// Scalars are held as strings and line lists as string arrays; any other registry value
        /// kind stays as the object GetValue returned, and the getters then fall back to their
        /// defaults.
        /// </summary>
        readonly Dictionary<string, object> _v = new Dictionary<string, object>();

        public static StampMemory Load()
        {
            var m = new StampMemory();
            // If opening or reading fails, the instance keeps whatever values were read before the
            // failure, possibly none.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                    if (key != null)
                        foreach (var name in key.GetValueNames())
                            m._v[name] = key.GetValue(name);
            }
            catch { /* память — не обязательна, без неё диалог открывается пустым */ }
            return m;
        }

        public void Save()
        {
            try
            {
                // CreateSubKey opens the key or creates it. Only names present in the map are
                // written, so other values already in the key are left as they are.
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                    foreach (var kv in _v)
                    {
                        var lines = kv.Value as string[];
                        if (lines != null)
                            key.SetValue(kv.Key, lines, RegistryValueKind.MultiString);
                        else
                            key.SetValue(kv.Key, Convert.ToString(kv.Value,
                                CultureInfo.InvariantCulture) ?? "", RegistryValueKind.String);
                    }
            }
            catch { /* не смогли записать — просто не запомнили */ }
        }

        public string Str(string name, string def) =>
            _v.TryGetValue(name, out var v) && v is string s ? s : def;

        public int Int(string name, int def) =>
            int.TryParse(Str(name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;

        public bool Bool(string name, bool def) =>
            Str(name, null) is string s ? s == "1" : def;

        public string[] Lines(string name) =>
            _v.TryGetValue(name, out var v) && v is string[] a ? a : new string[0];

        public void Set(string name, string v) => _v[name] = v ?? "";
        public void Set(string name, int v) =>
            _v[name] = v.ToString(CultureInfo.InvariantCulture);
        public void Set(string name, bool v) => _v[name] = v ? "1" : "0";
        /// <summary>
        /// Stores the sequence as an array so that Save writes it as a multi-string value; null
        /// stores an empty array.
        /// </summary>
        public void SetLines(string name, IEnumerable<string> lines) => _v[name] = (lines ?? new string[0]).ToArray();

        /// <summary>
        /// Tabs and line breaks inside a field would split the tab-separated row or the
        /// multi-string line, so they become spaces.
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        // Строка ведомости в строку реестра (поля разделены табуляцией) и обратно.
        public static IEnumerable<string> FormatRows(IEnumerable<SheetRow> rows) =>
            rows.Select(r => string.Join("\t", new[] { r.Use ? "1" : "0", Clean(r.Kind), Clean(r.Text),
                Clean(r.Unit), Clean(r.Tol), Clean(r.Doc) }));

        public static List<SheetRow> ParseRows(IEnumerable<string> lines)
        {
            var result = new List<SheetRow>();
            foreach (var line in lines ?? new string[0])
            {
                var f = line.Split('\t');
                // For example "1\tuser\tA\tмм\t\t" splits into six fields and becomes an active
                // user row; lines with fewer fields are skipped, and fields past the sixth are
                // ignored.
                if (f.Length >= 6)
                    result.Add(new SheetRow { Use = f[0] == "1", Kind = f[1], Text = f[2],
                        Unit = f[3], Tol = f[4], Doc = f[5] });
            }
            return result;
        }
    }
}
