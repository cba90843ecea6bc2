/*
 * Keeps a per-drawing table of survey codes in the AutoCAD named objects dictionary, with one
 * Xrecord per code whose text columns hold name, geometry, group, design elevation, tolerance,
 * layer, formula and then triples for extra levels. Read loads the records, sorts them by code and
 * resolves design formulas. Write resolves formulas first, throws on any error, and otherwise
 * replaces every record. ResolveDesignFormulas flattens main and extra levels into one list for
 * CodeDesignFormula.Resolve and copies the results back by position. Overlay pushes the table into
 * a code library, and MergeDesign with SaveDesign carries object design values back into the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using zenroZo.Codes;

namespace zenroZo
{
    /// <summary>
    /// Код-словарь съёмки в чертеже.
    ///
    /// Формат: Xrecord (0 Имя, 1 Геометрия, 2 Группа, 3 Проектная отметка, 4 Допуск мм,
    /// 5 Слой, 6 Формула проектной отметки, далее тройки доп. уровней) в именованном
    /// словаре чертежа, по записи на строку кода.
    /// </summary>
    internal static class CodeDict
    {
        /// <summary>
        /// Invariant culture keeps stored numbers independent of the machine's decimal separator,
        /// so text written by D parses back in P.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Key in the named objects dictionary that Exists, Read and Write all look up.
        /// </summary>
        const string DictName = "GEODESAI_CODEDICT";

        /// <summary>
        /// Null is stored as an empty string. Otherwise the "R" round-trip format is used, so P
        /// reads back the same double.
        /// </summary>
        static string D(double? v) => v == null ? "" : v.Value.ToString("R", Inv);

        /// <summary>Число (точка или запятая); не число - null.</summary>
        internal static double? P(string s)
        {
            // A comma becomes a dot so "-5,750" parses like "-5.750". Null input becomes empty and
            // fails the parse.
            s = (s ?? "").Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, Inv, out var z) ? z : null;
        }

        /// <summary>
        /// Fills the main design fields of the entry and, when the text holds several values, its
        /// extra levels. Returns false with a message when a value is neither a number nor a
        /// formula.
        /// </summary>
        internal static bool SetDesignText(Entry e, string text, out string error)
        {
            text = (text ?? "").Trim();
            // Extra levels are cleared up front, so a single-value text drops any earlier extra
            // levels.
            e.Alts = null;
            // Несколько отметок через ';' - первая главная, остальные доп. уровни.
            if (text.Contains(";"))
            {
                // Empty pieces are dropped, so "10;;11;" gives two parts.
                var parts = text.Split(';').Select(s => s.Trim()).Where(s => s != "").ToArray();
                var alts = new List<CodeAltElev>();
                // A bad part sets ok to false but the loop continues, so later valid parts are
                // still stored. The error keeps only the message of the last bad part.
                var ok = true; error = "";
                for (int i = 0; i < parts.Length; i++)
                {
                    var a = new CodeAltElev();
                    var p = parts[i];
                    // A leading "=" marks a formula, which is stored with the sign and left for
                    // ResolveDesignFormulas to evaluate.
                    if (p.StartsWith("=")) a.DesignExpr = p;
                    else if (P(p) is { } d) a.DesignZ = d;
                    else { error = $"дополнительная отметка «{p}» - нужно число или формула (=FP-1.200)"; ok = false; continue; }
                    // Only index 0 fills the main fields. If that part was rejected, the main
                    // fields keep their previous values and the later valid parts all become extra
                    // levels.
                    if (i == 0) { e.DesignExpr = a.DesignExpr; e.DesignZ = a.DesignZ; e.DesignError = ""; }
                    else alts.Add(a);
                }
                // Text like "5;" takes this branch but leaves no extra levels, so Alts ends as
                // null rather than an empty list.
                e.Alts = alts.Count > 0 ? alts : null;
                return ok;
            }
            // A number is tried before a formula. For example, "-5.750" sets DesignZ to -5.75 and
            // clears the expression.
            if (P(text) is { } z) { e.DesignExpr = ""; e.DesignZ = z; e.DesignError = ""; error = ""; return true; }
            if (text.StartsWith("=")) { e.DesignExpr = text; e.DesignZ = null; e.DesignError = ""; error = ""; return true; }
            // Empty text clears the design elevation and counts as success.
            if (text == "") { e.DesignExpr = ""; e.DesignZ = null; e.DesignError = ""; error = ""; return true; }
            error = "проектная отметка — число (-5.750) или формула (=FP-1.200); несколько отметок через ;";
            return false;
        }

        internal static bool SetDesignText(CodeObject o, string text, out string error)
        {
            // Parsing into a scratch Entry means the object changes only on success, and it
            // receives cloned extra levels.
            var e = new Entry();
            var ok = SetDesignText(e, text, out error);
            if (ok) { o.DesignExpr = e.DesignExpr; o.DesignZ = e.DesignZ; o.Alts = e.Alts?.Select(a => a.Clone()).ToList(); }
            return ok;
        }

        /// <summary>Разворачивает проектные формулы всех записей и их доп. уровней,
        ///  затем заполняет DesignZ/DesignError. Возвращает все ошибки - пусто = ок.</summary>
        public static List<string> ResolveDesignFormulas(IList<Entry> entries)
        {
            // A null list is treated as empty.
            entries = entries ?? new List<Entry>();
            // The first entries.Count items of all mirror the entries in order. Extra levels are
            // appended after them, so index i below Count maps straight back to entry i.
            var all = entries.Select(e => new CodeDesignFormula.Item
            {
                Code = e.Code,
                Value = e.DesignZ,
                Expression = e.DesignExpr
            }).ToList();
            // Each extra level is remembered as (entry index, level index, item) so its result can
            // be copied back after Resolve. It carries its entry's code.
            var links = new List<Tuple<int, int, CodeDesignFormula.Item>>();
            for (int i = 0; i < entries.Count; i++)
            {
                var alts = entries[i].Alts;
                if (alts == null) continue;
                for (int j = 0; j < alts.Count; j++)
                {
                    var item = new CodeDesignFormula.Item
                    {
                        Code = entries[i].Code,
                        Value = alts[j].DesignZ,
                        Expression = alts[j].DesignExpr
                    };
                    links.Add(Tuple.Create(i, j, item));
                    all.Add(item);
                }
            }

            // Values and errors are read back from these same item objects after the call, and the
            // returned list holds every message.
            var errors = CodeDesignFormula.Resolve(all);
            for (int i = 0; i < entries.Count; i++)
            {
                entries[i].DesignZ = all[i].Value;
                entries[i].DesignError = all[i].Error;
            }
            foreach (var link in links)
            {
                entries[link.Item1].Alts[link.Item2].DesignZ = link.Item3.Value;
                entries[link.Item1].Alts[link.Item2].DesignError = link.Item3.Error;
            }
            return errors;
        }

        public static bool Exists(Database db)
        {
            // This read-only transaction is never committed.
            using var t = db.TransactionManager.StartOpenCloseTransaction();
            var nod = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            return nod.Contains(DictName);
        }

        /// <summary>Коды журнала по умолчанию, когда словаря в чертеже ещё нет.</summary>
        static readonly string[] DefaultJournalCodes =
        {
            "RS","GH","NP","VK","DK","EXC","PP","SH","PB","FP","OP",
            "VP","PIT","KL","FN","TMP","PIL","PILR","WLB","COL"
        };

        /// <summary>Читает словарь; если его нет - строки кодов по умолчанию из реестра кодов.</summary>
        public static List<Entry> ReadOrDefaults(Database db)
        {
            // Read returns an empty list when the dictionary is absent, so defaults are appended
            // to nothing. An existing but empty dictionary gets no defaults.
            var read = Read(db);
            if (Exists(db)) return read;

            // Default codes that the registry cannot find are skipped. Added rows carry no design
            // elevation or tolerance.
            var reg = CodeRegistry.LoadCached();
            foreach (var code in DefaultJournalCodes)
            {
                var f = reg.FindElement(code);
                if (f != null) read.Add(new Entry { Code = f.Code, Name = f.Name, Geom = f.Geometry, Group = f.Group, Layer = f.Layer });
            }

            return read;
        }

        public static List<Entry> Read(Database db)
        {
            var list = new List<Entry>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // An absent dictionary yields an empty list, not null.
                if (!nod.Contains(DictName)) return list;
                var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
                foreach (DBDictionaryEntry e in dict)
                {
                    // Entries that are not Xrecords, or that hold no data, are skipped.
                    if (!(tr.GetObject(e.Value, OpenMode.ForRead) is Xrecord x) || x.Data == null) continue;
                    // Every column is taken as text, since Write stores only strings. Any
                    // non-string value becomes empty.
                    var v = x.Data.AsArray().Select(t => (t.Value as string) ?? "").ToArray();
                    // Columns past the end read as empty, so shorter records still load.
                    string G(int i) => i < v.Length ? v[i] : "";
                    var entry = new Entry
                    {
                        Code = e.Key, Name = G(0), Geom = G(1), Group = G(2),
                        DesignZ = P(G(3)), TolMm = P(G(4)), Layer = G(5), DesignExpr = G(6)
                    };
                    // Доп. уровни - тройки (формула, z, допуск) с колонки 7.
                    for (int i = 7; i + 2 < v.Length; i += 3)
                    {
                        // With 11 columns the loop reads the triple at 7 to 9 and stops at 10,
                        // because 12 is not below 11. A trailing incomplete triple is ignored, and
                        // an all-empty triple is skipped.
                        if (G(i) == "" && G(i + 1) == "" && G(i + 2) == "") continue;
                        (entry.Alts ??= new List<CodeAltElev>()).Add(new CodeAltElev
                        {
                            DesignExpr = G(i), DesignZ = P(G(i + 1)), TolMm = P(G(i + 2))
                        });
                    }
                    list.Add(entry);
                }
                tr.Commit();
            }
            // Entries are sorted by code ignoring case before resolution, so the caller gets a
            // stable order.
            var sorted = list.OrderBy(e => e.Code, StringComparer.OrdinalIgnoreCase).ToList();
            // Resolution errors are not returned here. They stay in DesignError on each entry and
            // extra level.
            ResolveDesignFormulas(sorted);
            return sorted;
        }

        /// <summary>Перезаписывает словарь. Если формулы не разрешаются - исключение, ничего не пишет.</summary>
        public static void Write(Database db, IEnumerable<Entry> entries)
        {
            // The entries are materialised once. Resolution then updates DesignZ and DesignError
            // on the caller's Entry objects themselves.
            var list = (entries ?? Enumerable.Empty<Entry>()).ToList();
            var errors = ResolveDesignFormulas(list);
            // The exception is thrown before any transaction opens, so the drawing is left
            // untouched.
            if (errors.Count > 0) throw new InvalidOperationException(string.Join("\n", errors));

            using var tr = db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary dict;
            if (nod.Contains(DictName))
            {
                dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
                var old = new List<DBDictionaryEntry>();
                // Entries are collected first so the dictionary is not changed while it is being
                // enumerated.
                foreach (DBDictionaryEntry e in dict) old.Add(e);
                // Each old record is unlinked and erased, so the whole table is replaced rather
                // than merged.
                foreach (var e in old) { var id = e.Value; dict.Remove(e.Key); tr.GetObject(id, OpenMode.ForWrite).Erase(); }
            }
            else
            {
                dict = new DBDictionary();
                nod.SetAt(DictName, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            foreach (var e in list)
            {
                // Rows with a blank code are not written.
                if (string.IsNullOrWhiteSpace(e.Code)) continue;
                // Columns 0 to 6 must keep the order Read expects. All of them are stored under
                // DXF group code 1 as text.
                var data = new List<TypedValue>
                {
                    new TypedValue(1, e.Name ?? ""), new TypedValue(1, e.Geom ?? ""),
                    new TypedValue(1, e.Group ?? ""), new TypedValue(1, D(e.DesignZ)),
                    new TypedValue(1, D(e.TolMm)), new TypedValue(1, e.Layer ?? ""),
                    new TypedValue(1, e.DesignExpr ?? "")
                };
                // Доп. уровни - тройками (формула, z, допуск).
                if (e.Alts != null)
                    foreach (var a in e.Alts)
                        data.AddRange(new[]
                        {
                            new TypedValue(1, a.DesignExpr ?? ""), new TypedValue(1, D(a.DesignZ)), new TypedValue(1, D(a.TolMm))
                        });
                var rec = new Xrecord { Data = new ResultBuffer(data.ToArray()) };
                // The key is upper-cased, so two entries differing only in case share one record
                // and the later entry wins.
                dict.SetAt(e.Code.ToUpperInvariant(), rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            tr.Commit();
        }

        /// <summary>Накладывает словарь чертежа на библиотеку кодов: заполненные поля
        /// (имя, группа, слой, геометрия) и проектные отметки записи переносятся в объекты
        /// библиотеки; неизвестные коды добавляются.</summary>
        public static void Overlay(CodeLibrary lib, Database db)
        {
            List<Entry> entries;
            // Any read failure leaves the library unchanged.
            try { entries = Read(db); } catch { return; }
            foreach (var d in entries)
            {
                if (d.DesignError != "") lib.Warnings.Add($"Журнал кодов, {d.Code}: {d.DesignError}");
                var key = d.Code.ToUpperInvariant();
                var ln = lib.Find(CodeObjKind.Line, key);
                var pt = lib.Find(CodeObjKind.Point, key);
                // Whether the stored geometry is one the library knows decides the branch below.
                var geomKnown = CodeLibrary.GeomFlags.Contains(d.Geom);
                // Тип геометрии - тот, что записан в словаре.
                var list = new List<CodeObject>();
                if (ln == null && pt == null)
                {
                    // An unknown code becomes a new object with colour 7, layer "74_КОД_" plus the
                    // code unless a layer is given, and geometry NONE when the stored one is
                    // unknown.
                    list.Add(new CodeObject { Code = key, Layer = string.IsNullOrWhiteSpace(d.Layer) ? "74_КОД_" + key : d.Layer, Color = 7, Geom = geomKnown ? d.Geom : "NONE" });
                }
                else if (geomKnown)
                {
                    // Вид объекта (линия или точка) определяет геометрия записи;
                    // объект переносится в соответствующий список библиотеки.
                    var probe = new CodeObject { Geom = d.Geom };
                    CodeLibrary.ApplyGeom(probe);
                    // A probe object gives the kind implied by the geometry. An existing object of
                    // that kind is preferred, else the other one is taken. For example, a code
                    // known only as a point, now stored as a line, uses the point object.
                    var target = probe.Kind == CodeObjKind.Line ? (ln ?? pt) : (pt ?? ln);
                    // The chosen object is removed from its old list and re-added below under its
                    // new kind. When both kinds exist, the other object is left alone.
                    if (target == ln) lib.Lines.Remove(key); else lib.Points.Remove(key);
                    list.Add(target);
                }
                else
                {
                    // With unknown geometry, every existing object for the code is updated.
                    if (ln != null) list.Add(ln);
                    if (pt != null) list.Add(pt);
                }
                foreach (var o in list)
                {
                    // Blank fields in the drawing table do not overwrite library values.
                    if (!string.IsNullOrWhiteSpace(d.Name)) o.Name = d.Name;
                    if (!string.IsNullOrWhiteSpace(d.Group)) o.Group = d.Group;
                    if (!string.IsNullOrWhiteSpace(d.Layer)) o.Layer = d.Layer;
                    if (geomKnown) { o.Geom = d.Geom; CodeLibrary.ApplyGeom(o); }
                    else if (o.Geom == "NONE") CodeLibrary.ApplyGeom(o);
                    // Design values are always copied, including nulls, so the drawing table
                    // overrides the library.
                    o.DesignZ = d.DesignZ; o.DesignExpr = d.DesignExpr; o.TolMm = d.TolMm;
                    o.Alts = d.Alts?.Select(a => a.Clone()).ToList();
                    (o.Kind == CodeObjKind.Line ? lib.Lines : lib.Points)[key] = o;
                }
                // Отметки ближе допуска - предупреждение в журнал.
                foreach (var w in ElevationWarnings(d))
                    lib.Warnings.Add($"Журнал кодов, {w}");
            }
        }

        internal sealed class Entry
        {
            /// <summary>
            /// Text fields start empty rather than null, which Write and ToString rely on.
            /// </summary>
            public string Code = "", Name = "", Geom = "", Group = "", Layer = "";
            public double? DesignZ, TolMm;
            public string DesignExpr = "";
            public string DesignError = "";
            /// <summary>Доп. уровни помимо главной проектной отметки.</summary>
            public List<CodeAltElev> Alts;

            public override string ToString()
            {
                // A row with code FP, name Floor, DesignZ 10 and tolerance 5 prints "FP - Floor
                // проект 10.000  ±5 мм".
                var main = FormatElev(DesignExpr, DesignZ);
                if (Alts != null && Alts.Count > 0)
                    main = (main == "" ? "" : main + ";  ") + string.Join(";  ", Alts.Select(a => FormatElev(a.DesignExpr, a.DesignZ)));
                if (main != "") main = "   проект " + main;
                return Code + " - " + Name + main + (TolMm != null ? $"  ±{TolMm.Value.ToString("0.#", Inv)} мм" : "");
            }
            /// <summary>
            /// A formula shows its computed value, as in "=FP-1.200 → 8.800". A plain number shows
            /// only the value.
            /// </summary>
            internal static string FormatElev(string expr, double? z) => expr != ""
                ? expr + (z != null ? " → " + z.Value.ToString("0.000", Inv) : "")
                : (z != null ? z.Value.ToString("0.000", Inv) : "");

            /// <summary>Все проектные отметки строки кода: главная первой, затем доп. уровни.</summary>
            public IEnumerable<(double Z, double? Tol)> Elevations()
            {
                // Levels without a value, such as an unresolved formula, are skipped.
                if (DesignZ != null) yield return (DesignZ.Value, TolMm);
                if (Alts != null)
                    foreach (var a in Alts) if (a.DesignZ != null) yield return (a.DesignZ.Value, a.TolMm);
            }
        }

        /// <summary>Больший из двух допусков; если один не задан - другой.</summary>
        internal static double? WiderTol(double? a, double? b)
        {
            // WiderTol(null, 5) gives 5, (3, 5) gives 5, and (null, null) gives null.
            if (a == null || b == null) return a ?? b;
            return Math.Max(a.Value, b.Value);
        }

        /// <summary>Две отметки строки ближе допуска - Δ распознавания запрыгнет между ними.</summary>
        internal static IEnumerable<string> ElevationWarnings(Entry e)
        {
            var elev = e.Elevations().ToList();
            for (int i = 0; i < elev.Count; i++)
                for (int j = i + 1; j < elev.Count; j++)
                {
                    // Metres are converted to millimetres. Levels 10.000 and 10.004 with tolerance
                    // 5 give d = 4 < 5, so a warning is raised.
                    var d = Math.Abs(elev[i].Z - elev[j].Z) * 1000.0;
                    var tol = WiderTol(elev[i].Tol, elev[j].Tol);
                    // The 1e-9 margin keeps a gap equal to the tolerance from being flagged
                    // through floating-point error. Pairs with no tolerance at all are never
                    // flagged.
                    if (tol != null && d < tol.Value - 1e-9)
                        yield return $"{e.Code}: отметки {elev[i].Z.ToString("0.000", Inv)} и {elev[j].Z.ToString("0.000", Inv)} " +
                                     $"ближе допуска ±{tol.Value.ToString("0.#", Inv)} мм - Δ будет прыгать между ними, уточните список";
                }
        }

        /// <summary>Переносит проектные отметки, формулы, допуски и доп. уровни объектов
        /// в записи словаря; для новых кодов добавляет записи. Возвращает таблицу для записи.</summary>
        public static List<Entry> MergeDesign(Database db, IEnumerable<CodeObject> objs)
        {
            // Read has already resolved formulas. Existing rows are matched by code ignoring case.
            var all = Read(db);
            foreach (var o in objs)
            {
                var e = all.FirstOrDefault(x => string.Equals(x.Code, o.Code, StringComparison.OrdinalIgnoreCase));
                if (e == null)
                {
                    // New rows take the descriptive fields from the object.
                    e = new Entry { Code = o.Code, Name = o.Name, Geom = o.Geom, Group = o.Group, Layer = o.Layer };
                    all.Add(e);
                }
                // On existing rows only the design fields are replaced, while name, group, layer
                // and geometry stay as stored.
                e.DesignZ = o.DesignZ;
                e.DesignExpr = o.DesignExpr;
                e.TolMm = o.TolMm;
                e.Alts = o.Alts?.Select(a => a.Clone()).ToList();
            }
            return all;
        }

        public static void SaveDesign(Database db, IEnumerable<CodeObject> objs)
        {
            // Write throws if the merged formulas do not resolve, leaving the drawing unchanged.
            Write(db, MergeDesign(db, objs));
        }
    }
}
