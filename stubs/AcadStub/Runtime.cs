// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime (not AutoCAD): command and extension attributes,
// RXClass type information, AutoCAD's exception with its error status, and wildcard matching.
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Attributes only store the values they are given; RXClass hands out one cached instance per
    /// .NET type and compares by that type; Exception carries an ErrorStatus; Wildcard tries each
    /// comma-separated part of a pattern as an anchored, case-insensitive regular expression and
    /// succeeds on the first part that matches, or, for a part starting with ~, on the first part
    /// that does not match.
    /// </summary>
    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16, NoTileMode = 32, NoPaperSpace = 64,
        NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048, NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288,
        DocExclusiveLock = 1048576, Session = 2097152, Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216, NoBlockEditor = 33554432,
        NoActionRecording = 67108864, ActionMacro = 134217728, NoInferConstraint = 1073741824
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GroupName = groupName; GlobalName = globalName; Flags = flags; }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags) { GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags; }
        public string GlobalName { get; }
        public string GroupName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public partial class RXObject : DatabaseServices.DisposableWrapper { }

    public sealed partial class RXClass
    {
        private static readonly Dictionary<Type, RXClass> Cache = new();
        private readonly Type _t;
        private RXClass(Type t) { _t = t; }
        public static RXClass GetClass(Type t) { lock (Cache) { if (!Cache.TryGetValue(t, out var c)) Cache[t] = c = new RXClass(t); return c; } }
        /// <summary>
        /// The name is "AcDb" plus the .NET type name, so a type whose native class name differs
        /// gets another name here: DBText gives AcDbDBText in this stub, while AutoCAD reports
        /// AcDbText.
        /// </summary>
        public string Name => "AcDb" + _t.Name;
        public string DxfName
        {
            get
            {
                if (!typeof(DatabaseServices.DBObject).IsAssignableFrom(_t) || _t.IsAbstract || _t.ContainsGenericParameters) return "";
                try { return ((DatabaseServices.DBObject)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(_t)).DxfName; }
                catch { return ""; }
            }
        }
        public bool IsDerivedFrom(RXClass other) => other._t.IsAssignableFrom(_t);
        internal Type Type => _t;
        public override bool Equals(object obj) => obj is RXClass c && c._t == _t;
        public override int GetHashCode() => _t.GetHashCode();
        public static bool operator ==(RXClass a, RXClass b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        public static bool operator !=(RXClass a, RXClass b) => !(a == b);
    }

    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet = 1, NotApplicable = 2, InvalidInput = 3, NotOpenForWrite = 31, KeyNotFound = 100, DuplicateKey = 101, InvalidIndex = 102,
        DuplicateRecordName = 160, NullObjectId = 2, WasErased = 88, NotInDatabase = 52, AlreadyInDb = 91, OnLockedLayer = 81, NoActiveTransactions = 221,
        TransactionNotActive = 222, UnknownHandle = 72, NullExtents = 137, PointNotOnEntity = 120, FileNotFound = 128, UndefinedLineType = 129,
        RegisteredApplicationIdNotFound = 196, InvalidLayer = 157, NotThatKindOfClass = 33, UserBreak = 205, WrongObjectType = 35, DegenerateGeometry = 139,
        GeneralModelingFailure = 154, InvalidExtents = 138, BadDxfSequence = 46, NullEntityPointer = 67
    }

    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public Exception() : base("eNotApplicable") { ErrorStatus = ErrorStatus.NotApplicable; }
        public ErrorStatus ErrorStatus { get; }
        public override string Message => "e" + ErrorStatus;
    }

    /// <summary>AutoCAD wildcards: comma lists, *, ?, #, @, ., ~ negation, [..] classes, ` escape.</summary>
    public static partial class Wildcard
    {
        public static bool Match(string value, string pattern)
        {
            value ??= "";
            foreach (var part in Split(pattern ?? ""))
            {
                bool neg = part.StartsWith("~");
                var p = neg ? part.Substring(1) : part;
                bool m = Regex.IsMatch(value, "^" + ToRegex(p) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (neg ? !m : m) return true;
            }
            return false;
        }
        private static IEnumerable<string> Split(string pattern)
        {
            var cur = new System.Text.StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '`' && i + 1 < pattern.Length) { cur.Append(pattern[i]).Append(pattern[++i]); continue; }
                if (pattern[i] == ',') { yield return cur.ToString(); cur.Clear(); continue; }
                cur.Append(pattern[i]);
            }
            yield return cur.ToString();
        }
        private static string ToRegex(string p)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                switch (c)
                {
                    case '`': if (i + 1 < p.Length) sb.Append(Regex.Escape(p[++i].ToString())); break;
                    case '*': sb.Append(".*"); break;
                    case '?': sb.Append('.'); break;
                    case '#': sb.Append("[0-9]"); break;
                    case '@': sb.Append("\\p{L}"); break;
                    case '.': sb.Append("[^\\p{L}\\p{N}]"); break;
                    case '[':
                        int j = p.IndexOf(']', i + 1);
                        if (j < 0) { sb.Append("\\["); break; }
                        var body = p.Substring(i + 1, j - i - 1);
                        sb.Append('[').Append(body.StartsWith("~") ? "^" + body.Substring(1) : body).Append(']'); i = j; break;
                    default: sb.Append(Regex.Escape(c.ToString())); break;
                }
            }
            return sb.ToString();
        }
    }
}
