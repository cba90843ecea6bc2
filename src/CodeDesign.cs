/*
 * Puts questions to the operator in modal windows and then compares surveyed heights with design
 * elevations. AskHeightSystem can shift every point's Z by an entered zero elevation, and it
 * returns a note. AskDesign lets the operator edit each code's design elevations and tolerances in
 * a grid, resolves the formulas against the object card, saves them and remembers the input per
 * code. Compute takes the note as heightNote, appends one deviation pair per measured point to the
 * result, and then adds split suggestions through ProposeElevations. Registry values under the
 * current user keep the last answers, and registry errors are swallowed so they never block a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using CA_Cloud;
using zenroZo.Ui;
using Microsoft.Win32;

namespace zenroZo
{
    // Окно вопросов по кодам/отметкам.
    internal static class CodeDesign
    {
        /// <summary>
        /// Invariant culture makes every stored and displayed number use '.' as the decimal
        /// separator, whatever the system locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private const string RegPath = @"Software\zenroZo\Codes";
        /// <summary>
        /// Returns "" rather than null when the key or value is missing, is not a string, or access
        /// throws, so callers compare against "".
        /// </summary>
        private static string RegGet(string name)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(RegPath)) return k?.GetValue(name) as string ?? ""; }
            catch { return ""; }
        }

        // Память для повторного прогона импорта: отметки и допуски, введённые
        // для кода, подставляются в окно, если у кода ещё ничего не задано.
        // Сохраняется при нажатии «Далее».
        private const string DesignMemPath = @"Software\zenroZo\Codes\Design";

        /// <summary>
        /// Value names are upper-cased here and in DesignMemSet, so lookups ignore case. Null, not
        /// "", means nothing is stored, which lets the caller chain a second lookup with ??.
        /// </summary>
        private static string DesignMemGet(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(DesignMemPath))
                    return k?.GetValue(code.ToUpperInvariant()) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it; any failure is ignored and the memory is
        /// simply not written.
        /// </summary>
        private static void DesignMemSet(string code, string value)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(DesignMemPath))
                    k.SetValue(code.ToUpperInvariant(), value ?? "");
            }
            catch { }
        }
        /// <summary>
        /// Same pattern as DesignMemSet for the general settings key: null is stored as "", and
        /// errors are ignored.
        /// </summary>
        private static void RegSet(string name, string value)
        {
            try { using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue(name, value ?? ""); }
            catch { }
        }

        // Система высот файла. Ничего не угадываем: оператор знает, снимал в БСВ или нет.
        public static string AskHeightSystem(Database db, List<FieldPoint> pts)
        {
            // A card that cannot be read counts as empty.
            string card; try { card = CardStore.Get(db, "ZERO") ?? ""; } catch { card = ""; }
            // Takes the first signed number in the card text, with '.' or ',' as the decimal
            // separator; for example "отм. 12,40" yields "12,40".
            double? fromCard = CodeDict.P(Regex.Match(card, @"-?\d+(?:[.,]\d+)?").Value);
            string remembered = RegGet("HsZero");
            // A value from the card wins over the remembered one and is shown with three decimals.
            string initial = fromCard?.ToString("0.000", Inv) ?? remembered;

            var w = new GeoWindow("Система высот съёмки");
            // Both radios share the group "hs", so they are mutually exclusive; the choice is
            // restored from HsMode.
            var rUnknown = GeoUi.Radio("Не указана - отметки как в файле", "hs", RegGet("HsMode") != "BSV");
            var rBsv = GeoUi.Radio("Балтийская система высот (БСВ)", "hs", RegGet("HsMode") == "BSV");
            // Conversion is on by default and is off only when "0" was stored.
            var cConv = GeoUi.Check("Пересчитать в строительную систему (отметка 0,000)", RegGet("HsConv") != "0");
            var tZero = GeoUi.TextBox(initial, 110);
            var src = GeoUi.Label(fromCard != null ? "из карточки объекта"
                : (remembered != "" ? "последнее значение (в карточке объекта не указано)" : "в карточке объекта не указано"), true);
            src.Margin = new Thickness(8, 0, 0, 0);
            var form = new GeoForm(190);
            form.Add("", rUnknown);
            form.Add("", rBsv);
            form.Add("", cConv);
            form.Add("0,000 = абс. отметка (БСВ), м", GeoUi.Row(tZero, src));
            // The local function can be subscribed before its declaration. Unchecking rBsv needs
            // no handler because rUnknown.Checked fires in the same group.
            rUnknown.Checked += (s, e) => syncH(); rBsv.Checked += (s, e) => syncH();
            cConv.Checked += (s, e) => syncH(); cConv.Unchecked += (s, e) => syncH();
            void syncH()
            {
                // Conversion applies only to BSV heights, and the zero field is editable only when
                // both options are on.
                cConv.IsEnabled = rBsv.IsChecked == true;
                tZero.IsEnabled = rBsv.IsChecked == true && cConv.IsChecked == true;
            }
            // Sets the initial enabled state from the restored choices.
            syncH();
            w.Body = GeoUi.Stack(
                GeoUi.Label("В какой системе высот снимали?", false),
                form,
                GeoUi.Label("Строительная отметка = отметка БСВ - отметка 0,000. Отклонения от проекта считаются уже в строительной системе.", true));
            // Stays null on cancel; "" means the height system was not specified.
            string result = null;
            w.AddButton("Далее", () =>
            {
                if (rBsv.IsChecked == true && cConv.IsChecked == true)
                {
                    double? z = CodeDict.P(tZero.Text);
                    // Returning without setting DialogResult keeps the window open for correction.
                    if (z == null) { GeoMessage.Warning("Введите абсолютную отметку 0,000, например 3.150"); return; }
                    RegSet("HsZero", z.Value.ToString("0.000", Inv));
                    foreach (var p in pts)
                    {
                        // Keeps the original precision: "12.34" gives 2 decimals, text without a
                        // dot gives 3, and the result is clamped to 1..4. With zero 3.150, 12.34
                        // becomes 9.19 and is printed as "9.19".
                        int dec = p.ZStr.Contains('.') ? p.ZStr.Length - p.ZStr.IndexOf('.') - 1 : 3;
                        // The points are changed in place, and only when "Далее" passes
                        // validation.
                        p.Z -= z.Value;
                        p.ZStr = p.Z.ToString("0." + new string('0', Math.Max(1, Math.Min(4, dec))), Inv);
                    }
                    result = "Снято в БСВ, пересчитано в строительную систему: 0,000 = " + z.Value.ToString("0.000", Inv) + " (БСВ)";
                }
                else result = rBsv.IsChecked == true ? "Снято в БСВ, отметки не пересчитывались" : "";
                // Both choices are remembered whether or not a conversion happened.
                RegSet("HsMode", rBsv.IsChecked == true ? "BSV" : "");
                RegSet("HsConv", cConv.IsChecked == true ? "1" : "0");
                w.DialogResult = true;
            }, isDefault: true);
            w.AddButton("Отмена", null, isCancel: true);
            // Returns null on cancel, otherwise the note built above.
            return w.ShowModal() ? result : null;
        }

        // «Что строится» одной строкой: формулы непустых отметок и допуски через ;
        private static string DesignListText(CodeObject o)
        {
            // A formula text is preferred over the numeric value; the result is empty when neither
            // is set.
            string One(string expr, double? z) => expr != "" ? expr : (z.HasValue ? z.Value.ToString("0.000", Inv) : "");
            var parts = new List<string> { One(o.DesignExpr, o.DesignZ) };
            if (o.Alts != null) foreach (var a in o.Alts) parts.Add(One(a.DesignExpr, a.DesignZ));
            // Empty entries are dropped, so the joined list can be shorter than the main elevation
            // plus its alternatives.
            return string.Join("; ", parts.Where(s => s != ""));
        }

        // Допуски списка. Основной первый, остальные по своим отметкам. Пустые в хвосте
        // отбрасываются.
        private static string TolListText(CodeObject o)
        {
            // The main tolerance comes first, then one entry per alternative in order, so
            // positions match the elevations.
            var parts = new List<string>();
            parts.Add(o.TolMm.HasValue ? o.TolMm.Value.ToString("0.#", Inv) : "");
            if (o.Alts != null) foreach (var a in o.Alts) parts.Add(a.TolMm.HasValue ? a.TolMm.Value.ToString("0.#", Inv) : "");
            while (parts.Count > 1 && parts[parts.Count - 1] == "") parts.RemoveAt(parts.Count - 1);
            return string.Join(";", parts);
        }

        /// <summary>
        /// One grid row per code object. The string properties are bound by name to the grid
        /// columns; Obj carries the object that ApplyGrid writes into.
        /// </summary>
        public sealed class DesignRow
        {
            // Объект кода, к которому относится строка.
            public CodeObject Obj;
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Count { get; set; } = "";
            public string Design { get; set; } = "";
            public string Calculated { get; set; } = "";
            public string Tol { get; set; } = "";
        }

        /// <summary>
        /// Returns true when no code needs elevations or when "Далее" succeeded, and false on
        /// cancel.
        /// </summary>
        public static bool AskDesign(Database db, CodeImportResult r)
        {
            // Вспомогательные и только плановые коды проектных отметок не требуют.
            var groups = r.Points.Where(p => p.Obj != null && (p.Fc == null || (!p.Fc.Aux && !p.Fc.PlanOnly)))
                .GroupBy(p => p.Obj).OrderBy(g => g.Key.Code, StringComparer.OrdinalIgnoreCase).ToList();
            if (groups.Count == 0) return true;
            // Builds one row per CodeObject, sorted by code ignoring case. "Calculated" shows only
            // the main DesignZ.
            var rows = groups.Select(g => new DesignRow { Obj = g.Key,
                Code = g.Key.Code, Name = g.Key.Name, Count = g.Count().ToString(Inv),
                Design = DesignListText(g.Key),
                Calculated = g.Key.DesignZ.HasValue ? g.Key.DesignZ.Value.ToString("0.000", Inv) : "",
                Tol = TolListText(g.Key) }).ToList();

            // Пустые строки заполняются из памяти: сначала по полному коду, затем по его буквенной части.
            foreach (var row in rows)
            {
                // Only rows with neither a design nor a tolerance take remembered values, stored
                // as "design<TAB>tolerance". The full code is tried first, then the key that
                // CodeAutomation.Letters gives.
                if (row.Design == "" && row.Tol == "")
                {
                    string remembered = DesignMemGet(row.Code) ?? DesignMemGet(CodeAutomation.Letters(row.Code));
                    if (remembered != null)
                    {
                        var pt = remembered.Split('\t');
                        row.Design = pt[0]; row.Tol = pt.Length > 1 ? pt[1] : "";
                    }
                }
            }

            var w = new GeoWindow("Проектные отметки по кодам");
            var grid = GeoUi.Grid();
            grid.Columns.Add(GeoUi.TextColumn("Код", "Code", 70));
            grid.Columns.Add(GeoUi.TextColumn("Что снимали", "Name", 200));
            grid.Columns.Add(GeoUi.TextColumn("Точек", "Count", 55));
            // Design and Tol are the only columns passed the extra false argument, and they are
            // the values ApplyGrid reads back.
            grid.Columns.Add(GeoUi.TextColumn("Отметка или формула, м (несколько через ;)", "Design", 200, false));
            grid.Columns.Add(GeoUi.TextColumn("Рассчитано, м", "Calculated", 105));
            grid.Columns.Add(GeoUi.TextColumn("Допуск, ± мм (через ;)", "Tol", 110, false));
            grid.ItemsSource = rows;
            // The height grows by 26 per row and is capped at 420; for example, 5 rows give 170.
            grid.Height = Math.Min(420, 40 + 26 * rows.Count);

            // Подсказка о правилах расчёта объекта: знак отклонения и окончания кодов.
            var set = CodeRules.Read(db);
            var deltaWord = set.DeltaMode == "DESIGN_MINUS_FACT" ? "проект - факт" : "факт - проект";
            var endings = string.Join(", ", set.Suffixes.Select(x => x.Suffix + " - " + CodeRules.ActionName(x.Action).ToLowerInvariant()));
            w.Body = GeoUi.Stack(
                GeoUi.Label("Пустая отметка - код рисуется без расчёта. Число или формула: =FP-1.200. Δ = " + deltaWord + ".\nНесколько проектных отметок у одного кода (дно котлована -5.750; -6.100) - через «;», допуски тоже через «;» в те же позиции. Точка считается от ближайшей отметки.\nОкончания: " + endings + ". Настройка: карточка проекта → «Правила расчёта».", true),
                grid);
            // Only "Далее" sets this, so closing the window any other way returns false.
            bool ok = false;
            // Пересчитать — применяет ввод оператора и пересчитывает в окне, НЕ закрывая его.
            w.AddButton("Пересчитать", () => ApplyGrid(), isDefault: false);

            // Validates and applies every row, resolves formulas, and refreshes the Calculated
            // column. It shows a warning and returns false on the first problem. "Пересчитать" and
            // "Далее" both use it.
            bool ApplyGrid()
            {
                // Commits the cell and the row being edited first; otherwise the text still in the
                // editor would not reach the row.
                grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
                foreach (var row in rows)
                {
                    // Через ; — допуск каждой отметки по порядку. Пустой = без допуска.
                    string[] tols = (row.Tol ?? "").Split(';').Select(s => s.Trim()).ToArray();
                    double? tol = CodeDict.P(tols[0]);
                    if (!CodeDict.SetDesignText(row.Obj, row.Design, out string problem))
                    { GeoMessage.Warning(row.Code + ": " + problem); return false; }
                    // An empty first tolerance means no tolerance; unparsable or negative text is
                    // rejected.
                    if (tols[0] != "" && (tol == null || tol.Value < 0))
                    { GeoMessage.Warning(row.Code + ": допуск - положительное число, мм"); return false; }
                    row.Obj.TolMm = tol;
                    // Read after SetDesignText, so the count reflects the design text just
                    // entered.
                    int altCount = row.Obj.Alts?.Count ?? 0;
                    int extra = tols.Length - 1;
                    // One tolerance is accepted for any number of elevations; otherwise there must
                    // be one per elevation. With "-5.750; -6.100", "20" and "20;15" pass but
                    // "20;15;10" fails.
                    if (extra > 0 && extra != altCount)
                    { GeoMessage.Warning(row.Code + ": допусков " + tols.Length + " при отметках " + (altCount + 1) + " - числа через ; должно быть 1 или столько, сколько отметок"); return false; }
                    for (int i = 0; i < extra; i++)
                    {
                        double? t = CodeDict.P(tols[i + 1]);
                        if (t == null || t.Value < 0) { GeoMessage.Warning(row.Code + ": допуск №" + (i + 2) + " - положительное число, мм"); return false; }
                        row.Obj.Alts[i].TolMm = t;
                    }
                }
                // Формулы разрешаются по записям карточки, объединённым с вводом окна.
                var entries = CodeDict.MergeDesign(db, rows.Select(x => x.Obj));
                var bad = CodeDict.ResolveDesignFormulas(entries);
                if (bad.Count > 0)
                { GeoMessage.Warning("Проверьте проектные отметки:\n" + string.Join("\n", bad)); return false; }
                foreach (var row in rows)
                {
                    // Запись карточки для строки — по коду без учёта регистра.
                    var en = entries.First(x => string.Equals(x.Code, row.Code, StringComparison.OrdinalIgnoreCase));
                    row.Obj.DesignZ = en.DesignZ;
                    row.Obj.DesignExpr = en.DesignExpr;
                    // The alternatives are cloned so the object and the card entry do not share
                    // instances.
                    row.Obj.Alts = en.Alts?.Select(a => a.Clone()).ToList();
                    // Без проектных отметок допуск не нужен.
                    row.Obj.TolMm = en.Elevations().Any() ? row.Obj.TolMm : null;
                    // Tolerances are copied back into the card entry, up to the shorter of the two
                    // alternative lists.
                    en.TolMm = row.Obj.TolMm;
                    if (en.Alts != null && row.Obj.Alts != null)
                        for (int i = 0; i < Math.Min(en.Alts.Count, row.Obj.Alts.Count); i++) en.Alts[i].TolMm = row.Obj.Alts[i].TolMm;
                    row.Calculated = en.DesignZ.HasValue ? en.DesignZ.Value.ToString("0.000", Inv) : "";
                }
                // The rows raise no change notifications, so the grid must be refreshed to show
                // the new Calculated values.
                grid.Items.Refresh();
                return true;
            }
            w.AddButton("Далее", () =>
            {
                if (!ApplyGrid()) return;
                // Сохраняем проектные отметки в карточку.
                try { CodeDict.SaveDesign(db, rows.Select(x => x.Obj)); }
                catch (System.Exception ex) { GeoMessage.Error("Не удалось сохранить проектные отметки: " + ex.Message); return; }
                // Память повторного прогона — то, что оператор ввёл в окне.
                foreach (var row in rows)
                {
                    // Tab-separated, matching the Split('\t') used when the rows are prefilled.
                    string v = (row.Design ?? "").Trim() + "\t" + (row.Tol ?? "").Trim();
                    DesignMemSet(row.Code, v);
                    // Also stored under the Letters key, so other codes that map to the same key
                    // get these values as defaults.
                    DesignMemSet(CodeAutomation.Letters(row.Code), v);
                }
                ok = true; w.DialogResult = true;
            }, isDefault: true);
            w.AddButton("Отмена", null, isCancel: true);
            return w.ShowModal() && ok;
        }

        // Сравнение с проектными отметками: факт каждой точки против проекта
        // ближайшей по высоте проектной отметки.
        public static void Compute(CodeImportResult r, string heightNote, CodeRuleSet rules = null)
        {
            // Without explicit rules, the defaults decide the sign of the deviation.
            rules = rules ?? CodeRules.Defaults();
            // The height note becomes the first pair.
            if (!string.IsNullOrEmpty(heightNote)) r.Pairs.Insert(0, new CodePair { Kind = "Система высот", Note = heightNote });

            // Знак: «проект − факт» или «факт − проект».
            bool projectMinusFact = rules.DeltaMode == "DESIGN_MINUS_FACT";
            foreach (var pi in r.Points)
            {
                if (pi.Obj == null || pi.Pt.Synthetic) continue;
                // Skips the same auxiliary and plan-only codes that AskDesign leaves out.
                if (pi.Fc != null && (pi.Fc.Aux || pi.Fc.PlanOnly)) continue;
                var cands = new List<(double Z, double? Tol)>();
                if (pi.Obj.DesignZ != null) cands.Add((pi.Obj.DesignZ.Value, pi.Obj.TolMm));
                if (pi.Obj.Alts != null)
                    foreach (var a in pi.Obj.Alts)
                        if (a.DesignZ != null) cands.Add((a.DesignZ.Value, a.TolMm));
                if (cands.Count == 0) continue;
                // Sorts candidates by distance from the measured Z. For Z = -5.800 and elevations
                // -5.750 and -6.100, the distances are 0.05 and 0.30, so -5.750 is chosen.
                cands.Sort((x, y) => Math.Abs(pi.Pt.Z - x.Z).CompareTo(Math.Abs(pi.Pt.Z - y.Z)));
                double design = cands[0].Z;
                var (_, tolN) = cands[0];
                // NaN marks a missing tolerance, and such a point always counts as in tolerance.
                double tol = tolN ?? double.NaN;
                double dz = projectMinusFact ? design - pi.Pt.Z : pi.Pt.Z - design;
                // Converts metres to millimetres rounded to 0.1; for example, 0.01234 m becomes
                // 12.3.
                double dzMm = Math.Round(dz * 1000.0, 1);
                pi.DzMm = dzMm;
                // The small epsilon lets a deviation exactly equal to the tolerance pass, for
                // example 20.0 with ±20.
                pi.DzOk = double.IsNaN(tol) || Math.Abs(dzMm) <= tol + 1e-9;
                string note = "";
                // Точка примерно посередине между двух отметок — выбор ближайшей неоднозначен.
                if (cands.Count > 1 && Math.Abs(cands[1].Z - pi.Pt.Z) < 2 * Math.Abs(dz) + 1e-9)
                    note = "проверьте список отметок: точка почти посередине между отметками";
                string verdict = double.IsNaN(tol) ? "допуск не задан" : ((pi.DzOk ? "в допуске ±" : "ВНЕ допуска ±") + tol.ToString("0.#", Inv) + " мм");
                r.Pairs.Add(new CodePair
                {
                    Kind = "Проект/факт " + pi.Obj.Code,
                    Number = pi.Pt.Num,
                    A = "факт " + pi.Pt.ZStr,
                    B = "проект " + design.ToString("0.000", Inv) + (cands.Count > 1 ? " (ближайшая из " + cands.Count + ")" : ""),
                    DZ = (dzMm / 1000.0).ToString("+0.000;-0.000;0.000", Inv),
                    Note = note != "" ? note + ", " + verdict : verdict
                });
            }
            ProposeElevations(r);
        }

        // Код с одной проектной отметкой, точки которого по высоте явно делятся
        // на две группы, — предлагаем задать две отметки.
        private static void ProposeElevations(CodeImportResult r)
        {
            // Uses only points that Compute gave a deviation, grouped by code object.
            foreach (var g in r.Points.Where(p => p.DzMm.HasValue && !p.Pt.Synthetic && p.Obj != null).GroupBy(p => p.Obj))
            {
                bool hasDesign = g.Key.DesignZ != null;
                var alts = g.Key.Alts;
                int designCount = (hasDesign ? 1 : 0) + (alts != null ? alts.Count(a => a.DesignZ != null) : 0);
                // Applies only when exactly one design elevation is set across the main and
                // alternative values.
                if (designCount != 1) continue;
                var zs = new List<double>();
                foreach (var p in g) zs.Add(p.Pt.Z);
                zs = zs.OrderBy(z => z).ToList();
                if (zs.Count < 4) continue;
                // The gap threshold is three times the tolerance in metres, with 30 mm assumed
                // when none is set, so 0.09 m; it is never below 0.05 m.
                double step = Math.Max(3.0 * (g.Key.TolMm.GetValueOrDefault(30) / 1000.0), 0.05);
                int split = -1; double bestGap = step;
                for (int i = 0; i + 1 < zs.Count; i++)
                {
                    double gap = zs[i + 1] - zs[i];
                    // Chooses the largest gap above the threshold that leaves at least two points
                    // on each side. For -6.11, -6.09, -5.76, -5.74, the split comes after the
                    // second point, giving averages -6.100 and -5.750.
                    if (gap > bestGap && i + 1 >= 2 && zs.Count - (i + 1) >= 2) { bestGap = gap; split = i + 1; }
                }
                if (split < 0) continue;
                var lo = zs.Take(split).ToList(); var hi = zs.Skip(split).ToList();
                r.Pairs.Add(new CodePair
                {
                    Kind = "Предложение: " + g.Key.Code,
                    Number = "—",
                    A = "похоже, проектных отметок две: " + lo.Average().ToString("0.000", Inv) + " м (" + lo.Count + " т.)",
                    B = "и " + hi.Average().ToString("0.000", Inv) + " м (" + hi.Count + " т.)",
                    Note = "задайте список отметок в карточке проекта через ; — расчёт пойдёт от ближайшей",
                });
            }
        }

        /// <summary>
        /// Whole millimetres with an explicit sign; values that round to zero use the third section
        /// and print "0".
        /// </summary>
        public static string DzText(double dzMm) => dzMm.ToString("+0;-0;0", Inv);

        // Печать отклонения по формату кода: в мм или см, с заданным числом знаков;
        // половина округляется от нуля (MidpointRounding.AwayFromZero).
        public static string DzText(double dzMm, CodeLabelFormat f)
        {
            // Falls back to whole millimetres when there is no format or the format asks for
            // millimetres with no decimals.
            if (f == null || (!f.DevCm && f.DevDecimals == 0)) return DzText(dzMm);
            double v = f.DevCm ? dzMm / 10.0 : dzMm;
            string one = f.DevDecimals > 0 ? "0." + new string('0', f.DevDecimals) : "0";
            // For example, 12.5 mm in centimetres with one decimal is 1.25, which rounds away from
            // zero to "+1.3".
            double r = Math.Round(v, f.DevDecimals, MidpointRounding.AwayFromZero);
            return r.ToString("+" + one + ";-" + one + ";" + one, Inv);
        }
    }
}
