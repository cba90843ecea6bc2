// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput (not AutoCAD): prompts answered from the host's
// input lines, entity picks by point or handle, selection sets with DXF filters.
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Hosting;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool IsReadOnly => false;
    }

    public partial class KeywordCollection : IEnumerable<Keyword>, IEnumerable
    {
        private readonly List<Keyword> _k = new();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _k.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => _k.Add(new Keyword(globalName, localName, displayName) { Visible = visible, Enabled = enabled });
        public void Clear() => _k.Clear();
        public int Count => _k.Count;
        public Keyword this[int i] => _k[i];
        public string Default { get; set; }
        public string GetDisplayString(bool showNoDefault) => _k.Count == 0 ? "" : "[" + string.Join("/", _k.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";
        public IEnumerator<Keyword> GetEnumerator() => _k.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The keyword that a typed answer names, as AutoCAD accepts it: the local or the
        /// _global name, or a prefix that names one keyword alone.</summary>
        internal Keyword Match(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var t = s.Trim();
            if (t.StartsWith("_"))
            {
                var g = t.Substring(1);
                var hit = _k.FirstOrDefault(k => k.Enabled && string.Equals(k.GlobalName, g, StringComparison.OrdinalIgnoreCase));
                var pg = _k.Where(k => k.Enabled && g.Length > 0 && k.GlobalName.StartsWith(g, StringComparison.OrdinalIgnoreCase)).ToList();
                return hit ?? (pg.Count == 1 ? pg[0] : null);
            }
            var exact = _k.FirstOrDefault(k => k.Enabled && (string.Equals(k.LocalName, t, StringComparison.OrdinalIgnoreCase) || string.Equals(k.GlobalName, t, StringComparison.OrdinalIgnoreCase) || string.Equals(k.DisplayName, t, StringComparison.OrdinalIgnoreCase)));
            if (exact != null) return exact;
            var pre = _k.Where(k => k.Enabled && k.LocalName.StartsWith(t, StringComparison.OrdinalIgnoreCase)).ToList();
            return pre.Count == 1 ? pre[0] : null;
        }
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        protected PromptOptions(string messageAndKeywords, string globalKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            // "Message [A/B] <A>: " with global names "A B": the bracket list gives the local names.
            Message = messageAndKeywords;
            var g = (globalKeywords ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int a = messageAndKeywords.IndexOf('['), b = messageAndKeywords.IndexOf(']');
            var l = a >= 0 && b > a ? messageAndKeywords.Substring(a + 1, b - a - 1).Split('/') : g;
            for (int i = 0; i < g.Length; i++) Keywords.Add(g[i], i < l.Length ? l[i] : g[i], i < l.Length ? l[i] : g[i]);
            AppendKeywordsToMessage = false;
        }
        // A message that already lists its keywords in brackets is shown as it is.
        internal string FullMessage => AppendKeywordsToMessage && Keywords.Count > 0 && !Message.Contains('[') ? Message.TrimEnd(' ', ':') + " " + Keywords.GetDisplayString(true) + ": " : Message;
    }

    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public partial class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public partial class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        protected PromptNumericalOptions(string m, string g) : base(m, g) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string m, string g) : base(m, g) { }
        private double _def;
        public double DefaultValue { get => _def; set { _def = value; UseDefaultValue = true; } }
    }

    public partial class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public PromptDistanceOptions(string m, string g) : base(m, g) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public partial class PromptAngleOptions : PromptDoubleOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public PromptAngleOptions(string m, string g) : base(m, g) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public partial class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string m, string g) : base(m, g) { }
        public PromptIntegerOptions(string message, int defaultValue, int lowerLimit, int upperLimit) : base(message) { DefaultValue = defaultValue; LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        private int _def;
        public int DefaultValue { get => _def; set { _def = value; UseDefaultValue = true; } }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public partial class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type t, bool exact)> Allowed = new();
        internal string Reject;
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string m, string g) : base(m, g) { }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) => Reject = message;
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
        internal bool Accepts(Entity e) => Allowed.Count == 0 || Allowed.Any(a => a.exact ? e.GetType() == a.t : a.t.IsInstanceOfType(e));
    }

    public partial class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseNonInteractivePickPoint { get; set; }
        public Point3d NonInteractivePickPoint { get; set; }
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Выберите объекты: ";
        public bool SingleOnly { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public event SelectionTextInputEventHandler KeywordInput;
        internal bool RaiseKeyword(string kw)
        {
            if (KeywordInput == null) return false;
            KeywordInput(this, new SelectionTextInputEventArgs(kw));
            return true;
        }
    }

    public partial class SelectionTextInputEventArgs : EventArgs
    {
        internal SelectionTextInputEventArgs(string input) { Input = input; }
        public string Input { get; }
        internal readonly List<ObjectId> Added = new();
    }
    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus s, string str) { Status = s; StringResult = str ?? ""; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => $"({Status},{StringResult})";
    }
    public partial class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, string str, Point3d v) : base(s, str) { Value = v; } public Point3d Value { get; } }
    public partial class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, string str, double v) : base(s, str) { Value = v; } public double Value { get; } }
    public partial class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, string str, int v) : base(s, str) { Value = v; } public int Value { get; } }
    public partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, string str, ObjectId id, Point3d p) : base(s, str) { ObjectId = id; PickedPoint = p; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }
    public partial class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptStatus s, string str, ObjectId id, Point3d p, ObjectId[] containers, Matrix3d xf) : base(s, str, id, p) { _c = containers; Transform = xf; }
        private readonly ObjectId[] _c;
        public Matrix3d Transform { get; }
    }
    public partial class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) : base(s, "") { Value = v; }
        public SelectionSet Value { get; }
    }

    public partial class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
        /// <summary>
        /// This is always PickPoint here, even for objects taken by SelectAll, a window or a fence,
        /// while AutoCAD reports the method that chose each object.
        /// </summary>
        public SelectionMethod SelectionMethod => SelectionMethod.PickPoint;
    }
    public enum SelectionMethod { NonGraphical = 0, PickPoint = 1, Window = 2, Crossing = 3, Fence = 4, SubEntity = 5, Unavailable = -1 }

    public partial class SelectionSet : IEnumerable
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.Distinct().ToList(); }
        public int Count => _ids.Count;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public IEnumerator GetEnumerator() => _ids.Select(i => new SelectedObject(i)).ToList().GetEnumerator();
    }

    public partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Value = value ?? Array.Empty<TypedValue>(); }
        internal TypedValue[] Value { get; }

        internal bool Accepts(Entity e)
        {
            int i = 0;
            return EvalAll(e, ref i, null);
        }

        // Evaluates conditions up to the closing operator of the current group.
        private bool EvalAll(Entity e, ref int i, string group)
        {
            var results = new List<bool>();
            while (i < Value.Length)
            {
                var tv = Value[i];
                if (tv.TypeCode == -4)
                {
                    var op = ((string)tv.Value).Trim().ToUpperInvariant();
                    if (op.EndsWith(">")) { i++; break; }
                    if (op.StartsWith("<")) { i++; results.Add(EvalAll(e, ref i, op.Substring(1))); continue; }
                    i++; results.Add(Compare(e, op, ref i)); continue;
                }
                if (tv.TypeCode == -3) { i++; results.Add(HasXData(e, ref i)); continue; }
                results.Add(Test(e, tv)); i++;
            }
            return group switch
            {
                "OR" => results.Any(r => r),
                "NOT" => !results.All(r => r),
                "XOR" => results.Count(r => r) == 1,
                _ => results.All(r => r),
            };
        }

        private bool HasXData(Entity e, ref int i)
        {
            bool ok = true;
            while (i < Value.Length && Value[i].TypeCode == 1001)
            {
                var app = (string)Value[i].Value; i++;
                ok &= e.XDataValue != null && e.XDataValue.Any(t => t.TypeCode == 1001 && Runtime.Wildcard.Match((string)t.Value, app));
            }
            return ok;
        }

        private bool Compare(Entity e, string op, ref int i)
        {
            var tv = Value[i]; i++;
            // Relational tests read only group codes 38, 40 and 62, and a condition on any other
            // code is always false. AutoCAD compares any numeric group code this way.
            double? v = tv.TypeCode switch { 38 => (e as Polyline)?.Elevation, 40 => (e as Circle)?.Radius ?? (e as DBText)?.Height, 62 => e.ColorIndex, _ => null };
            if (v == null) return false;
            double x = Convert.ToDouble(tv.Value, CultureInfo.InvariantCulture);
            return op switch { "=" => v == x, "!=" or "/=" or "<>" => v != x, "<" => v < x, "<=" => v <= x, ">" => v > x, ">=" => v >= x, "*" => true, _ => false };
        }

        private static bool Test(Entity e, TypedValue tv)
        {
            string s = Convert.ToString(tv.Value, CultureInfo.InvariantCulture);
            switch (tv.TypeCode)
            {
                case 0: return Runtime.Wildcard.Match(e.DxfName, s);
                case 8: return Runtime.Wildcard.Match(e.Layer, s);
                case 2: return e is BlockReference br && Runtime.Wildcard.Match(br.Name, s);
                case 1: return (e is DBText t && Runtime.Wildcard.Match(t.TextString, s)) || (e is MText m && Runtime.Wildcard.Match(m.Contents, s));
                case 6: return Runtime.Wildcard.Match(e.Linetype, s);
                case 7: return (e is DBText t2 && Runtime.Wildcard.Match(t2.TextStyleName, s));
                case 62: return e.ColorIndex == Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture);
                case 67: return (((e.OwnerIdValue.Obj as BlockTableRecord)?.Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase) ?? false) ? 1 : 0) == Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture);
                case 410:
                    var lay = (e.OwnerIdValue.Obj as BlockTableRecord)?.LayoutId.Obj as Layout;
                    return lay != null && Runtime.Wildcard.Match(lay.LayoutName, s);
                // For a Polyline the test passes when every bit of the value is set in the closed
                // flag. A value of 0 therefore matches open and closed polylines alike, and any
                // bit other than 1 never matches. AutoCAD compares the whole flag value with the
                // value given.
                case 70: return e is Polyline p && ((p.Closed ? 1 : 0) & Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture)) == Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture)
                              || e is Polyline3d p3 && ((p3.Closed ? 1 : 0) | 8) == Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture);
                case 100: return Runtime.Wildcard.Match(Runtime.RXClass.GetClass(e.GetType()).Name, s);
                // Any group code not listed above passes every entity, so a condition on such a
                // code excludes nothing. AutoCAD tests the condition against the entity's own
                // data.
                default: return true;
            }
        }
    }

    public partial class Editor
    {
        private readonly Document _doc;
        private ObjectId[] _implied = Array.Empty<ObjectId>();
        internal Editor(Document doc) { _doc = doc; }
        public Document Document => _doc;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => Host.Write(message);
        public void WriteMessage(string message, params object[] parameter) => Host.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        /// <summary>
        /// Regen and UpdateScreen do nothing in this stub, while AutoCAD redraws the drawing on
        /// screen.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public ViewTableRecord GetCurrentView() => Host.View;
        public void SetCurrentView(ViewTableRecord v) => Host.View = v;
        public void Command(params object[] parameter) => Host.RunSynchronous(parameter);

        // ----- prompts -----
        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                var a = Host.Ask(o.FullMessage); if (a == null) return new PromptPointResult(PromptStatus.Cancel, "", default);
                if (a.Length == 0) return new PromptPointResult(PromptStatus.None, "", default);
                var kw = o.Keywords.Match(a); if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw.GlobalName, default);
                if (Host.TryPoint(a, o.UseBasePoint ? o.BasePoint : (Point3d?)null, out var p)) return new PromptPointResult(PromptStatus.OK, "", p);
                if (o.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, a, default);
                Host.Write("\nТребуется точка или ключевое слово.");
            }
        }
        /// <summary>
        /// The corner prompt becomes a plain point prompt on the base point, so the keywords set on
        /// PromptCornerOptions are never offered or matched. AutoCAD's GetCorner still accepts
        /// those keywords.
        /// </summary>
        public PromptPointResult GetCorner(PromptCornerOptions o) => GetPoint(new PromptPointOptions(o.Message) { BasePoint = o.BasePoint, UseBasePoint = true });
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));

        private PromptDoubleResult GetNumber(PromptDoubleOptions o, Func<string, double?> parse, Func<double, double> scale)
        {
            while (true)
            {
                var a = Host.Ask(o.FullMessage); if (a == null) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
                if (a.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", o.DefaultValue);
                    if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None, "", 0);
                    Host.Write("\nТребуется число."); continue;
                }
                var kw = o.Keywords.Match(a); if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw.GlobalName, 0);
                var v = parse(a);
                if (v == null) { if (o.AllowArbitraryInput) return new PromptDoubleResult(PromptStatus.Keyword, a, 0); Host.Write("\nТребуется число."); continue; }
                double d = scale(v.Value);
                if (!o.AllowZero && d == 0) { Host.Write("\nЗначение должно быть ненулевым."); continue; }
                if (!o.AllowNegative && d < 0) { Host.Write("\nЗначение должно быть положительным."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, "", d);
            }
        }
        private static double? Num(string a) => double.TryParse(a.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o) => GetNumber(o, Num, d => d);
        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
        public PromptDoubleResult GetDistance(PromptDistanceOptions o) => GetNumber(o, a =>
        {
            // A distance may be typed, or given by two points.
            if (Num(a) is double d) return d;
            if (Host.TryPoint(a, null, out var p1))
            {
                if (o.UseBasePoint) return o.BasePoint.GetDistanceTo(p1);
                var b = Host.Ask("Вторая точка: ");
                if (b != null && Host.TryPoint(b, p1, out var p2)) return p1.GetDistanceTo(p2);
            }
            return null;
        }, d => d);
        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        /// <summary>
        /// A typed angle is always read as degrees here and turned into radians, for example 90
        /// gives about 1.5708. Two picked points are not accepted as an angle. AutoCAD reads the
        /// typed value by the AUNITS setting and also lets the user show an angle with points.
        /// </summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions o) => GetNumber(o, Num, d => d * Math.PI / 180);
        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            while (true)
            {
                var a = Host.Ask(o.FullMessage); if (a == null) return new PromptIntegerResult(PromptStatus.Cancel, "", 0);
                if (a.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", o.DefaultValue);
                    if (o.AllowNone) return new PromptIntegerResult(PromptStatus.None, "", 0);
                    Host.Write("\nТребуется целое число."); continue;
                }
                var kw = o.Keywords.Match(a); if (kw != null) return new PromptIntegerResult(PromptStatus.Keyword, kw.GlobalName, 0);
                if (!int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) { if (o.AllowArbitraryInput) return new PromptIntegerResult(PromptStatus.Keyword, a, 0); Host.Write("\nТребуется целое число."); continue; }
                if (v < o.LowerLimit || v > o.UpperLimit || (!o.AllowZero && v == 0) || (!o.AllowNegative && v < 0)) { Host.Write("\nЗначение вне допустимого диапазона."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, "", v);
            }
        }
        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            var a = Host.Ask(o.FullMessage, o.AllowSpaces); if (a == null) return new PromptResult(PromptStatus.Cancel, "");
            if (a.Length == 0 && o.UseDefaultValue) return new PromptResult(PromptStatus.OK, o.DefaultValue);
            if (!o.AllowSpaces && a.Contains(' ')) a = a.Substring(0, a.IndexOf(' '));
            return new PromptResult(PromptStatus.OK, a);
        }
        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message); foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var a = Host.Ask(o.FullMessage); if (a == null) return new PromptResult(PromptStatus.Cancel, "");
                if (a.Length == 0)
                {
                    if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None, "");
                }
                var kw = o.Keywords.Match(a); if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                if (o.AllowArbitraryInput && a.Length > 0) return new PromptResult(PromptStatus.OK, a);
                Host.Write("\nНеверное ключевое слово.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var a = Host.Ask(o.FullMessage); if (a == null) return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null, default);
                if (a.Length == 0) return new PromptEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, "", ObjectId.Null, default);
                var kw = o.Keywords.Match(a); if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, kw.GlobalName, ObjectId.Null, default);
                var hit = Host.Pick(a, e => o.Accepts(e) && (o.AllowObjectOnLockedLayer || !e.OnLockedLayer()), out var pt);
                if (hit != null) return new PromptEntityResult(PromptStatus.OK, "", hit.ObjectId, pt);
                var any = Host.Pick(a, e => true, out _);
                Host.Write(any != null && o.Reject != null ? o.Reject : "\nОбъекты не найдены.");
            }
        }
        public PromptNestedEntityResult GetNestedEntity(string message) => GetNestedEntity(new PromptNestedEntityOptions(message));
        /// <summary>
        /// Keywords are never matched here, and only one level of block is entered. The result is
        /// the entity inside the picked block reference whose pick distance to the point is
        /// smallest, with that reference as its only container, so a block nested inside comes back
        /// as a whole. AutoCAD descends through every nesting level and lists each block reference
        /// on the way.
        /// </summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions o)
        {
            var a = o.UseNonInteractivePickPoint ? $"{o.NonInteractivePickPoint.X.ToString(CultureInfo.InvariantCulture)},{o.NonInteractivePickPoint.Y.ToString(CultureInfo.InvariantCulture)}" : Host.Ask(o.Message);
            if (a == null) return new PromptNestedEntityResult(PromptStatus.Cancel, "", ObjectId.Null, default, Array.Empty<ObjectId>(), Matrix3d.Identity);
            if (a.Length == 0) return new PromptNestedEntityResult(PromptStatus.None, "", ObjectId.Null, default, Array.Empty<ObjectId>(), Matrix3d.Identity);
            var hit = Host.Pick(a, e => true, out var pt);
            if (hit == null) return new PromptNestedEntityResult(PromptStatus.Error, "", ObjectId.Null, default, Array.Empty<ObjectId>(), Matrix3d.Identity);
            if (hit is BlockReference br)
            {
                // The nearest entity inside the block, and the block as its container.
                var inv = br.BlockTransform.Inverse(); var lp = pt.TransformBy(inv);
                var inner = br.BlockEntities().OrderBy(e => e.PickDistance(lp)).FirstOrDefault();
                if (inner != null) return new PromptNestedEntityResult(PromptStatus.OK, "", inner.ObjectId, pt, new[] { br.ObjectId }, br.BlockTransform);
            }
            return new PromptNestedEntityResult(PromptStatus.OK, "", hit.ObjectId, pt, Array.Empty<ObjectId>(), Matrix3d.Identity);
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        /// <summary>
        /// Each answer adds at most one entity, picked from the host line, or every entity of the
        /// current space for "ALL". Window, crossing, fence, remove and the other selection modes
        /// of AutoCAD's prompt are not offered in this stub.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            var picked = new List<ObjectId>();
            while (true)
            {
                var a = Host.Ask(o.MessageForAdding);
                if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (a.Length == 0) break;
                var kw = o.Keywords.Match(a);
                if (kw != null)
                {
                    var args = new SelectionTextInputEventArgs(kw.GlobalName);
                    if (!o.RaiseKeyword(kw.GlobalName)) return new PromptSelectionResult(PromptStatus.Keyword, null);
                    continue;
                }
                if (a.Equals("ALL", StringComparison.OrdinalIgnoreCase) || a.Equals("ВСЕ", StringComparison.OrdinalIgnoreCase))
                    picked.AddRange(Host.SpaceEntities().Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId));
                else
                {
                    var hit = Host.Pick(a, e => (filter == null || filter.Accepts(e)) && !(o.RejectObjectsOnLockedLayers && e.OnLockedLayer()), out _);
                    if (hit == null) { Host.Write("\nОбъекты не найдены."); continue; }
                    picked.Add(hit.ObjectId);
                }
                if (o.SingleOnly && picked.Count > 0) break;
            }
            picked = picked.Distinct().ToList();
            Host.Write($"\nНайдено: {picked.Count}");
            return picked.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(picked));
        }
        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = Host.AllLayoutEntities().Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public void SetImpliedSelection(ObjectId[] ids) => _implied = ids ?? Array.Empty<ObjectId>();
        public void SetImpliedSelection(SelectionSet ss) => _implied = ss?.GetObjectIds() ?? Array.Empty<ObjectId>();
        internal void ClearImplied() => _implied = Array.Empty<ObjectId>();

        private PromptSelectionResult InArea(Func<Entity, bool> test, SelectionFilter filter)
        {
            var ids = Host.SpaceEntities().Where(e => test(e) && (filter == null || filter.Accepts(e))).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        private static bool Inside(Point3d p, Point3d a, Point3d b) => p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
        public PromptSelectionResult SelectWindow(Point3d a, Point3d b) => SelectWindow(a, b, null);
        /// <summary>
        /// Window, crossing, polygon and fence selections here judge an entity only by its
        /// KeyPoints. They search the whole current space whatever the view shows, while AutoCAD
        /// selects only objects visible on screen and tests their drawn geometry.
        /// </summary>
        public PromptSelectionResult SelectWindow(Point3d a, Point3d b, SelectionFilter f) => InArea(e => e.KeyPoints().All(p => Inside(p, a, b)), f);
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b) => SelectCrossingWindow(a, b, null);
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b, SelectionFilter f) => InArea(e => e.KeyPoints().Any(p => Inside(p, a, b)) || Crosses(e, new[] { a, new Point3d(b.X, a.Y, 0), b, new Point3d(a.X, b.Y, 0) }), f);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection poly) => SelectWindowPolygon(poly, null);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection poly, SelectionFilter f) => InArea(e => e.KeyPoints().All(p => InPoly(p, poly)), f);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection poly) => SelectCrossingPolygon(poly, null);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection poly, SelectionFilter f) => InArea(e => e.KeyPoints().Any(p => InPoly(p, poly)) || Crosses(e, poly.ToArray()), f);
        public PromptSelectionResult SelectFence(Point3dCollection fence) => SelectFence(fence, null);
        public PromptSelectionResult SelectFence(Point3dCollection fence, SelectionFilter f) => InArea(e => CrossesOpen(e, fence.ToArray()), f);
        private static bool InPoly(Point3d p, IList<Point3d> poly)
        {
            bool c = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) && (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)) c = !c;
            return c;
        }
        private static bool Crosses(Entity e, Point3d[] ring) => CrossesOpen(e, ring.Append(ring[0]).ToArray());
        private static bool CrossesOpen(Entity e, Point3d[] path)
        {
            var k = e.KeyPoints();
            for (int i = 0; i + 1 < k.Count; i++)
                for (int j = 0; j + 1 < path.Length; j++)
                    if (new LineSegment2d(new Point2d(k[i].X, k[i].Y), new Point2d(k[i + 1].X, k[i + 1].Y)).IntersectWith(new LineSegment2d(new Point2d(path[j].X, path[j].Y), new Point2d(path[j + 1].X, path[j + 1].Y))) != null) return true;
            return false;
        }
    }
}
