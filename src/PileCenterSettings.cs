/*
 * Holds the settings as static fields that EnsureLoaded reads once from the current user's
 * registry and Save writes back. The elevation table is stored as a single string of CODE=value
 * pairs. TryElevation answers from this table, trying the numbered code before the bare one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace zenroZo;

/// <summary>
/// Настройки «Буровые центры»: имена слоёв изысканий/факта и
/// справочник кода основания → отметка Z ТВ.
/// </summary>
internal static class PileCenterSettings
{
    private const string RegPath = @"Software\zenroZo\PileCenters";

    private static bool _loaded;

    /// <summary>Слой изысканий.</summary>
    public static string SurveyLayer = "";

    /// <summary>Слой метки факта.</summary>
    public static string FactLayer = "СВАИ_ФАКТ";

    /// <summary>Код основания → Z ТВ; значение кода с номером («ЯР17»)
    /// перекрывает голый код («ЯР»).</summary>
    public static Dictionary<string, double> Elevations = new(StringComparer.OrdinalIgnoreCase);

    public static void EnsureLoaded()
    {
        if (_loaded)
            return;
        // The flag is set before reading, so a missing key or a failed read is not retried, and
        // the defaults or any values already read remain.
        _loaded = true;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key == null)
                return;
            SurveyLayer = key.GetValue("SurveyLayer") as string ?? SurveyLayer;
            FactLayer = key.GetValue("FactLayer") as string ?? FactLayer;
            var el = key.GetValue("Elevations") as string;
            // The table is replaced only when the key exists. Pairs with no '=' or an empty code
            // are skipped, unparsable values are dropped, codes are upper-cased, and a later
            // duplicate overwrites an earlier one. Example: "ЯР=-12.5;ЯР17=-13" gives two entries.
            Elevations.Clear();
            if (!string.IsNullOrEmpty(el))
                foreach (var pair in el.Split(new[] { '\n', ';' },
                             StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    string k = pair[..eq].Trim().ToUpperInvariant();
                    if (double.TryParse(pair[(eq + 1)..].Trim(),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double z))
                        Elevations[k] = z;
                }
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            if (key == null)
                return;
            key.SetValue("SurveyLayer", SurveyLayer);
            key.SetValue("FactLayer", FactLayer);
            // Entries are sorted by code and separated by ';'. Values are rounded to four
            // decimals, so -12.34567 is saved as -12.3457.
            key.SetValue("Elevations", string.Join(";",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(Elevations,
                        e => e.Key, StringComparer.OrdinalIgnoreCase),
                    e => e.Key + "=" + e.Value.ToString("0.####",
                        System.Globalization.CultureInfo.InvariantCulture))));
        }
        catch { }
    }

    /// <summary>Z основания по коду с номером, затем по голому коду.
    /// Возвращает false, если код не в справочнике.</summary>
    public static bool TryElevation(string codeBase, string number, out double z)
    {
        z = 0;
        // Example: codeBase "ЯР" with number "17" tries "ЯР17" first, then "ЯР". Case is ignored,
        // and z is 0 when neither code is found.
        if (!string.IsNullOrEmpty(number)
            && Elevations.TryGetValue(codeBase + number, out z))
            return true;
        return Elevations.TryGetValue(codeBase, out z);
    }
}
