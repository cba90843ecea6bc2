/*
 * Loads the survey code registry from JSON, either a per-user file or an embedded resource, into
 * elements, aliases and pairs, then checks it. Parse turns the JsonLite tree into objects, records
 * structural problems and calls Validate, which rebuilds Errors from those parse errors plus
 * consistency checks across elements, pairs and aliases. LoadDefault prefers the user file but
 * falls back to the embedded copy when the user file has errors. LoadCached wraps LoadDefault with
 * a static cache keyed by the user file's path, write time and length. Lookups are
 * case-insensitive, and the field code parser refuses a registry with any entry in Errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace zenroZo.Codes
{
    /// <summary>
    /// Единый реестр кодов полевой съёмки: элемент, геометрия, слои,
    /// взаимодействующие пары, точности и нормативы. Источник - JSON-реестр;
    /// менять коды можно без пересборки программы.
    /// </summary>
    internal sealed class CodeRegistry
    {
        /// <summary>
        /// Header values are copied as text from the top-level object; absent keys become empty
        /// strings.
        /// </summary>
        public string Schema = "";
        public string Version = "";
        public string Updated = "";
        public string Note = "";
        /// <summary>
        /// Replaced only when the JSON gives exactly one character; any other length keeps the
        /// period.
        /// </summary>
        public string AspectSeparator = ".";

        /// <summary>
        /// Every parsed element in file order, duplicates included, whereas ByCode keeps only the
        /// first element for each code.
        /// </summary>
        public readonly List<CodeElement> Elements = new List<CodeElement>();
        /// <summary>
        /// Case-insensitive, so lookups by lowercase input still hit the upper-cased codes stored
        /// by Parse.
        /// </summary>
        public readonly Dictionary<string, CodeElement> ByCode = new Dictionary<string, CodeElement>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the upper-cased alias name; the same comparer makes lookups case-insensitive.
        /// </summary>
        public readonly Dictionary<string, CodeAlias> Aliases = new Dictionary<string, CodeAlias>(StringComparer.OrdinalIgnoreCase);
        public readonly List<CodePairDef> Pairs = new List<CodePairDef>();
        /// <summary>
        /// Filled by Parse and rebuilt by each Validate call; a non-empty list means the parser
        /// will not use this registry.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Structural errors met while parsing, kept apart so Validate can clear Errors and start
        /// again from them without losing them.
        /// </summary>
        private readonly List<string> _parseErrors = new List<string>();

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Allowed values checked by Validate; an element's geometry must be one of these, with
        /// NONE going together with kind point.
        /// </summary>
        public static readonly string[] Geometries = { "NONE", "LINE_3D", "LINE_3D2D", "LINE_2D", "RECT_3D", "RECT_2D", "CIRCLE_3PT" };
        /// <summary>
        /// The single-letter aspects accepted for elements, pairs and aliases, and after the dot in
        /// a field code.
        /// </summary>
        public static readonly string[] AspectNames = { "V", "N", "S", "C", "A", "T" };
        /// <summary>
        /// Allowed values of an element's number field; an empty value is turned into optional
        /// during parsing.
        /// </summary>
        public static readonly string[] NumberModes = { "none", "optional", "required" };

        public int Count { get { return Elements.Count; } }

        public CodeElement FindElement(string code)
        {
            CodeElement e;
            // A null code yields null instead of reaching the dictionary, which would throw.
            return code != null && ByCode.TryGetValue(code, out e) ? e : null;
        }

        public CodeAlias FindAlias(string name)
        {
            CodeAlias a;
            return name != null && Aliases.TryGetValue(name, out a) ? a : null;
        }

        /// <summary>
        /// Element codes come first, duplicates included, then alias keys; Suggest keeps the first
        /// name met on ties, so this order decides them.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> AllNames()
        {
            foreach (CodeElement e in Elements) yield return e.Code;
            foreach (string key in Aliases.Keys) yield return key;
        }

        /// <summary>Слой для элемента с учётом аспекта. Неизвестный аспект - базовый слой.</summary>
        public string ResolveLayer(CodeElement element, string aspect)
        {
            if (element == null) return "";
            string layer;
            // A per-aspect layer wins only when the aspect is non-empty and has an entry;
            // otherwise, for example with aspect "" or one without a mapping, the base Layer is
            // returned.
            if (!string.IsNullOrEmpty(aspect) && element.LayerByAspect.TryGetValue(aspect, out layer)) return layer;
            return element.Layer;
        }

        // --- загрузка ---

        public static CodeRegistry LoadFile(string path)
        {
            // A missing or unreadable file throws from File.ReadAllText; only a FormatException
            // from the JSON parser becomes an entry in Errors.
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Пользовательский реестр: «AppData/zenroZo/Коды/Реестр_кодов_v2.json».
        /// </summary>
        public static string UserPath
        {
            get
            {
                // Resolves under the current user's application data folder; the folders are not
                // created here.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "zenroZo", "Коды",
                    "Реестр_кодов_v2.json");
            }
        }

        /// <summary>
        /// Chooses in order: a user file without errors, else the embedded copy with a note about
        /// the rejected user file, else the faulty user file itself; with no user file it returns
        /// the embedded copy or an empty registry carrying one error.
        /// </summary>
        public static CodeRegistry LoadDefault()
        {
            string user = UserPath;
            if (File.Exists(user))
            {
                CodeRegistry u = LoadFile(user);
                // Any error, including one added by Validate, rejects the user file.
                if (u.Errors.Count == 0) return u;
                CodeRegistry emb0 = LoadEmbedded();
                if (emb0 != null)
                {
                    // Inserted first so the reason for the fallback is the first message seen,
                    // ahead of any errors of the embedded registry itself.
                    emb0.Errors.Insert(0, "пользовательский реестр " + user + " с ошибками - взят встроенный");
                    return emb0;
                }
                // No embedded resource exists, so the user registry is returned with its errors
                // and the parser will refuse it.
                return u;
            }
            CodeRegistry emb = LoadEmbedded();
            if (emb != null) return emb;
            CodeRegistry none = new CodeRegistry();
            none.Errors.Add("реестр кодов не найден: нет встроенного и нет файла " + user);
            return none;
        }

        /// <summary>
        /// Реестр с кэшем по отпечатку файла: JSON не разбирается при каждом
        /// обращении. Изменился файл - реестр перечитывается.
        /// </summary>
        private static CodeRegistry _cache;
        /// <summary>
        /// Fingerprint belonging to _cache, compared against CacheStamp on each LoadCached call.
        /// </summary>
        private static string _cacheStamp;

        /// <summary>
        /// A changed stamp, for example a newer write time or a different size of the user file,
        /// triggers a full LoadDefault; deleting the file switches the stamp to "embedded" and also
        /// reloads.
        /// </summary>
        public static CodeRegistry LoadCached()
        {
            string stamp = CacheStamp();
            if (_cache != null && _cacheStamp == stamp) return _cache;
            // The stamp was taken before loading, so a file written during the load gives a
            // different stamp and is reloaded on the next call.
            _cache = LoadDefault();
            _cacheStamp = stamp;
            return _cache;
        }

        /// <summary>Сбросить кэш.</summary>
        public static void InvalidateCache()
        {
            // Clearing both forces the next LoadCached to reload even when the stamp is unchanged.
            _cache = null;
            _cacheStamp = null;
        }

        private static string CacheStamp()
        {
            try
            {
                string user = UserPath;
                if (File.Exists(user))
                {
                    FileInfo fi = new FileInfo(user);
                    // The stamp changes only when the full path, the UTC write time in ticks or
                    // the length changes.
                    return fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks.ToString() + "|" + fi.Length.ToString();
                }
            }
            catch { }
            // A failure reading the file info falls through to the same stamp as when there is no
            // user file.
            return "embedded";
        }

        /// <summary>Встроенный реестр. Логическое имя ресурса фиксированное.</summary>
        public static CodeRegistry LoadEmbedded()
        {
            // Returns null rather than an empty registry when the resource is missing; LoadDefault
            // uses that null to choose its fallback.
            string text = EmbeddedText();
            return text != null ? Parse(text) : null;
        }

        /// <summary>Записать копию встроенного реестра в файл.</summary>
        public static bool SaveEmbeddedCopy(string path)
        {
            // Writes the raw resource text, not a re-serialised registry, so the copy matches the
            // embedded file exactly.
            string text = EmbeddedText();
            if (text == null) return false;
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // UTF-8 without a byte order mark; an existing file is overwritten.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return true;
        }

        private static string EmbeddedText()
        {
            // Manifest resource name; if no resource has exactly this name, the stream is null and
            // null is returned.
            const string name = "zenroZo.Codes.Registry.json";
            using (Stream s = typeof(CodeRegistry).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds a registry in one pass over elements, aliases and pairs; a JSON syntax error or a
        /// non-object root returns an empty registry with one error, while other structural
        /// problems are recorded and parsing continues.
        /// </summary>
        public static CodeRegistry Parse(string json)
        {
            CodeRegistry reg = new CodeRegistry();
            object root;
            try { root = JsonLite.Parse(json); }
            catch (FormatException ex)
            {
                reg.Errors.Add("Реестр: " + ex.Message);
                return reg;
            }
            Dictionary<string, object> top = root as Dictionary<string, object>;
            if (top == null)
            {
                reg.Errors.Add("Реестр: корень файла должен быть объектом");
                return reg;
            }
            reg.Schema = Text(Get(top, "schema"));
            reg.Version = Text(Get(top, "version"));
            reg.Updated = Text(Get(top, "updated"));
            reg.Note = Text(Get(top, "note"));
            string sep = Text(Get(top, "aspect_separator"));
            // For example "::" or "" keeps the default ".".
            if (sep.Length == 1) reg.AspectSeparator = sep;

            foreach (object item in Items(Get(top, "elements")))
            {
                Dictionary<string, object> o = AsObject(item);
                // A non-object entry is reported and skipped; parsing goes on with the next entry.
                if (o == null) { reg.Errors.Add("Реестр: элемент не объект"); continue; }
                CodeElement e = new CodeElement();
                // Code, group and geometry are upper-cased and kind and number lower-cased, so
                // later comparisons with the fixed tables match whatever case the JSON used.
                e.Code = Text(Get(o, "code")).ToUpperInvariant();
                e.Name = Text(Get(o, "name"));
                e.Class = Text(Get(o, "class"));
                e.Group = Text(Get(o, "group")).ToUpperInvariant();
                e.Kind = Text(Get(o, "kind")).ToLowerInvariant();
                e.Geometry = Text(Get(o, "geometry")).ToUpperInvariant();
                e.Number = Text(Get(o, "number")).ToLowerInvariant();
                // Without a tolerance object the tolerance fields keep CodeElement's own defaults.
                Dictionary<string, object> tol = AsObject(Get(o, "tolerance"));
                if (tol != null)
                {
                    e.PlanMm = Num(Get(tol, "plan_mm"));
                    e.ZMm = Num(Get(tol, "z_mm"));
                    e.VerticalMmPerM = Num(Get(tol, "vertical_mm_per_m"));
                    e.Norm = Text(Get(tol, "norm"));
                }
                e.Layer = Text(Get(o, "layer"));
                e.LayerTarget = Text(Get(o, "layer_target"));
                // A missing or non-numeric color becomes 7; a value such as 7.6 rounds to 8 before
                // the short cast, and the range is checked later by Validate.
                e.Color = (short)Int(Get(o, "color"), 7);
                e.Aspects.AddRange(Strings(Get(o, "aspects")));
                e.Pairs.AddRange(Strings(Get(o, "pairs")));
                Dictionary<string, object> layers = AsObject(Get(o, "layers"));
                if (layers != null)
                    foreach (KeyValuePair<string, object> kv in layers) e.LayerByAspect[kv.Key] = Text(kv.Value);
                e.Report = Text(Get(o, "report"));
                e.Note = Text(Get(o, "note"));
                // Defaults are applied after reading: empty geometry means NONE and empty number
                // means optional, which Validate then checks against kind.
                if (e.Geometry.Length == 0) e.Geometry = "NONE";
                if (e.Number.Length == 0) e.Number = "optional";
                reg.Elements.Add(e);
                // The first element wins for a repeated code; the repeat stays in Elements and
                // Validate reports it.
                if (!reg.ByCode.ContainsKey(e.Code)) reg.ByCode[e.Code] = e;
            }

            Dictionary<string, object> als = AsObject(Get(top, "aliases"));
            if (als != null)
            {
                foreach (KeyValuePair<string, object> kv in als)
                {
                    Dictionary<string, object> o = AsObject(kv.Value);
                    if (o == null) { reg.Errors.Add("Реестр: алиас " + kv.Key + " не объект"); continue; }
                    CodeAlias a = new CodeAlias();
                    // Names that differ only in case collapse to one key, and whichever is visited
                    // later overwrites the earlier one.
                    a.Name = kv.Key.ToUpperInvariant();
                    a.Code = Text(Get(o, "code")).ToUpperInvariant();
                    a.Aspect = Text(Get(o, "aspect")).ToUpperInvariant();
                    reg.Aliases[kv.Key.ToUpperInvariant()] = a;
                }
            }

            foreach (object item in Items(Get(top, "pairs")))
            {
                Dictionary<string, object> o = AsObject(item);
                // Non-object pair entries are dropped without an error, unlike elements and
                // aliases.
                if (o == null) continue;
                CodePairDef p = new CodePairDef();
                p.Id = Text(Get(o, "id"));
                p.Name = Text(Get(o, "name"));
                Dictionary<string, object> a = AsObject(Get(o, "a"));
                Dictionary<string, object> b = AsObject(Get(o, "b"));
                if (a != null) { p.ACode = Text(Get(a, "code")).ToUpperInvariant(); p.AAspect = Text(Get(a, "aspect")).ToUpperInvariant(); }
                if (b != null) { p.BCode = Text(Get(b, "code")).ToUpperInvariant(); p.BAspect = Text(Get(b, "aspect")).ToUpperInvariant(); }
                object result = Get(o, "result");
                List<object> rl = result as List<object>;
                // An array result is joined with plus signs, for example ["A","B"] gives "A+B"; a
                // scalar is taken as text.
                p.Result = rl != null ? string.Join("+", rl.Select(Text).ToArray()) : Text(result);
                reg.Pairs.Add(p);
            }

            // Snapshot of the errors so far; Validate starts each run from this copy.
            reg._parseErrors.AddRange(reg.Errors);
            reg.Validate();
            return reg;
        }

        /// <summary>Проверка целостности реестра; ошибки попадают в Errors.</summary>
        public void Validate()
        {
            // Errors is rebuilt from the parse errors on every call, so repeated calls do not pile
            // up duplicate messages.
            Errors.Clear();
            Errors.AddRange(_parseErrors);
            HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> pairIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Pair ids are collected first so element pair references below can be resolved; an
            // empty id is reported and not collected.
            foreach (CodePairDef p in Pairs)
            {
                if (p.Id.Length == 0) Errors.Add("Реестр: у пары нет id");
                else if (!pairIds.Add(p.Id)) Errors.Add("Реестр: пара " + p.Id + " повторяется");
            }

            foreach (CodeElement e in Elements)
            {
                // Codes must be 2 to 4 letters; a malformed code is not also checked for
                // duplicates.
                if (e.Code.Length < 2 || e.Code.Length > 4 || !e.Code.All(char.IsLetter))
                    Errors.Add("Реестр: код «" + e.Code + "» - 2–4 латинские буквы");
                else if (!codes.Add(e.Code))
                    Errors.Add("Реестр: код " + e.Code + " повторяется");
                if (!Geometries.Contains(e.Geometry)) Errors.Add("Реестр: " + e.Code + " - неизвестная геометрия «" + e.Geometry + "»");
                // Geometry NONE and kind point must come together: a point with LINE_3D, or a
                // non-point kind with NONE, is an error.
                if ((e.Geometry == "NONE") != (e.Kind == "point"))
                    Errors.Add("Реестр: " + e.Code + " - вид «" + e.Kind + "» не совпадает с геометрией " + e.Geometry);
                if (!NumberModes.Contains(e.Number)) Errors.Add("Реестр: " + e.Code + " - номер «" + e.Number + "»: нужно none/optional/required");
                if (e.Color < 1 || e.Color > 255) Errors.Add("Реестр: " + e.Code + " - цвет " + e.Color.ToString(Inv) + " вне 1–255");
                foreach (string asp in e.Aspects)
                    if (!AspectNames.Contains(asp)) Errors.Add("Реестр: " + e.Code + " - неизвестный аспект «" + asp + "»");
                if (!ValidLayer(e.Layer)) Errors.Add("Реестр: " + e.Code + " - недопустимый слой «" + e.Layer + "»");
                // The target layer may be empty, unlike the base layer, which must always pass
                // ValidLayer.
                if (e.LayerTarget.Length > 0 && !ValidLayer(e.LayerTarget)) Errors.Add("Реестр: " + e.Code + " - недопустимый слой v2 «" + e.LayerTarget + "»");
                foreach (KeyValuePair<string, string> kv in e.LayerByAspect)
                {
                    // A layer mapping for an aspect missing from the aspects list is reported.
                    if (!e.Allows(kv.Key)) Errors.Add("Реестр: " + e.Code + " - слой для аспекта " + kv.Key + ", которого нет в aspects");
                    if (!ValidLayer(kv.Value)) Errors.Add("Реестр: " + e.Code + " - недопустимый слой аспекта «" + kv.Value + "»");
                }
                foreach (string pid in e.Pairs)
                {
                    if (!pairIds.Contains(pid)) { Errors.Add("Реестр: " + e.Code + " - неизвестная пара «" + pid + "»"); continue; }
                    // pairIds contained pid, so First always finds a match here.
                    CodePairDef p = Pairs.First(x => string.Equals(x.Id, pid, StringComparison.OrdinalIgnoreCase));
                    // A pair side's aspect constrains this element only when that side names no
                    // code or names this element; for example a side with code "" and aspect "V"
                    // requires every element listing the pair to allow V.
                    if (p.AAspect.Length > 0 && (p.ACode.Length == 0 || string.Equals(p.ACode, e.Code, StringComparison.OrdinalIgnoreCase)))
                        if (!e.Allows(p.AAspect)) Errors.Add("Реестр: " + e.Code + " - пара " + pid + " требует аспект " + p.AAspect);
                    if (p.BAspect.Length > 0 && (p.BCode.Length == 0 || string.Equals(p.BCode, e.Code, StringComparison.OrdinalIgnoreCase)))
                        if (!e.Allows(p.BAspect)) Errors.Add("Реестр: " + e.Code + " - пара " + pid + " требует аспект " + p.BAspect);
                }
            }

            // Each side must name an existing code and a known aspect, when given.
            foreach (CodePairDef p in Pairs)
            {
                if (p.ACode.Length > 0 && FindElement(p.ACode) == null) Errors.Add("Реестр: пара " + p.Id + " - нет кода " + p.ACode);
                if (p.BCode.Length > 0 && FindElement(p.BCode) == null) Errors.Add("Реестр: пара " + p.Id + " - нет кода " + p.BCode);
                if (p.AAspect.Length > 0 && !AspectNames.Contains(p.AAspect)) Errors.Add("Реестр: пара " + p.Id + " - неизвестный аспект " + p.AAspect);
                if (p.BAspect.Length > 0 && !AspectNames.Contains(p.BAspect)) Errors.Add("Реестр: пара " + p.Id + " - неизвестный аспект " + p.BAspect);
            }

            foreach (KeyValuePair<string, CodeAlias> kv in Aliases)
            {
                CodeAlias a = kv.Value;
                // Alias names must be 1 to 12 letters or digits.
                if (a.Name.Length > 12 || a.Name.Length == 0 || !a.Name.All(char.IsLetterOrDigit))
                    Errors.Add("Реестр: алиас «" + a.Name + "» - до 12 латинских букв и цифр");
                CodeElement e = FindElement(a.Code);
                // Without a target element the remaining alias checks are skipped.
                if (e == null) { Errors.Add("Реестр: алиас " + a.Name + " - нет элемента " + a.Code); continue; }
                // An alias may not match an element code, since the parser tries element codes
                // first and the alias would never be reached.
                if (ByCode.ContainsKey(a.Name)) Errors.Add("Реестр: алиас " + a.Name + " совпадает с кодом элемента");
                if (a.Aspect.Length > 0 && !e.Allows(a.Aspect)) Errors.Add("Реестр: алиас " + a.Name + " - аспект " + a.Aspect + " не предусмотрен для " + a.Code);
            }
        }

        /// <summary>
        /// Characters rejected anywhere in a layer name.
        /// </summary>
        private static readonly char[] BadLayerChars = "<>/\\\":;?*|,=`".ToCharArray();

        /// <summary>
        /// Accepts 1 to 200 characters, none from BadLayerChars, and no leading or trailing
        /// whitespace; for example " Road" fails the trim check.
        /// </summary>
        private static bool ValidLayer(string layer)
        {
            if (string.IsNullOrEmpty(layer) || layer.Length > 200) return false;
            for (int i = 0; i < layer.Length; i++) if (Array.IndexOf(BadLayerChars, layer[i]) >= 0) return false;
            return layer.Trim().Length == layer.Length;
        }

        // --- маленький помощник над Dictionary/List из JsonLite ---

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary and a missing key both give null, so callers chain lookups without
            // checks.
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        private static Dictionary<string, object> AsObject(object o) { return o as Dictionary<string, object>; }

        /// <summary>
        /// Non-arrays, including null, become an empty list, so loops over absent sections do
        /// nothing.
        /// </summary>
        private static IEnumerable<object> Items(object o)
        {
            List<object> list = o as List<object>;
            return list ?? new List<object>();
        }

        private static string Text(object o)
        {
            // Null becomes "", so every string field filled through Text is non-null.
            if (o == null) return "";
            string s = o as string;
            if (s != null) return s;
            // Non-string values such as numbers or booleans are formatted with the invariant
            // culture, so 1.5 becomes "1.5".
            return Convert.ToString(o, Inv);
        }

        /// <summary>
        /// Keeps non-empty items as upper-cased text, for example ["v", "", 3] gives ["V", "3"].
        /// </summary>
        private static List<string> Strings(object o)
        {
            List<string> r = new List<string>();
            List<object> list = o as List<object>;
            if (list == null) return r;
            foreach (object item in list)
            {
                string s = Text(item);
                if (s.Length > 0) r.Add(s.ToUpperInvariant());
            }
            return r;
        }

        /// <summary>
        /// Boxed long and double are unboxed directly; other values are parsed as text with a comma
        /// accepted as decimal point, so "1,5" gives 1.5; anything unparseable gives null.
        /// </summary>
        private static double? Num(object o)
        {
            if (o == null) return null;
            if (o is long) return (long)o;
            if (o is double) return (double)o;
            double d;
            if (double.TryParse(Text(o).Replace(',', '.'), NumberStyles.Float, Inv, out d)) return d;
            return null;
        }

        private static int Int(object o, int fallback)
        {
            double? d = Num(o);
            // Math.Round rounds halves to even here, so 2.5 becomes 2 and 3.5 becomes 4.
            return d.HasValue ? (int)Math.Round(d.Value) : fallback;
        }

    }
}
