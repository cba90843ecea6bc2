// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (not AutoCAD): the application with its
// system variables and events, the document manager and documents. The host (Hosting.Host) drives it.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => ApplicationServices.Application.SetSystemVariable(name, value);
        public static void ShowAlertDialog(string message) => ApplicationServices.Application.ShowAlertDialog(message);
        public static event EventHandler Idle { add => ApplicationServices.Application.Idle += value; remove => ApplicationServices.Application.Idle -= value; }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add => ApplicationServices.Application.SystemVariableChanged += value; remove => ApplicationServices.Application.SystemVariableChanged -= value; }
        public static object AcadApplication => ApplicationServices.Application.AcadApplication;
        public static Version Version => ApplicationServices.Application.Version;
        public static Windows.Window MainWindow => ApplicationServices.Application.MainWindow;
        public static bool? ShowModalWindow(System.Windows.Window window) => ApplicationServices.Application.ShowModalWindow(window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window) => ApplicationServices.Application.ShowModalWindow(owner, window);
        public static void ShowModelessWindow(System.Windows.Window window) => ApplicationServices.Application.ShowModelessWindow(window);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public static partial class Application
    {
        // Application-wide variables; the drawing's own ones live in its Database.
        private static readonly Dictionary<string, object> AppVars = new(StringComparer.OrdinalIgnoreCase)
        {
            ["UNDOCTL"] = 5, ["GRIDMODE"] = 1, ["FILEDIA"] = 1, ["CMDECHO"] = 1, ["OSMODE"] = 4133, ["PICKFIRST"] = 1, ["PICKADD"] = 2,
            ["DIMASSOC"] = 2, ["SECURELOAD"] = 1, ["ACADVER"] = "25.0s (LMS Tech)", ["PRODUCT"] = "AutoCAD", ["LOCALE"] = "RUS", ["SDI"] = 0,
            ["TILEMODE"] = 1, ["CVPORT"] = 2, ["NOMUTT"] = 0, ["MENUBAR"] = 0, ["ORTHOMODE"] = 0, ["SNAPMODE"] = 0, ["VIEWSIZE"] = 100.0,
            ["VIEWCTR"] = new Geometry.Point3d(0, 0, 0), ["SCREENSIZE"] = new Geometry.Point2d(1600, 900), ["DWGNAME"] = "Drawing1.dwg", ["DWGPREFIX"] = "",
            ["TEXTEVAL"] = 0, ["PDMODE"] = 0, ["QAFLAGS"] = 0, ["LISPSYS"] = 1, ["ROAMABLEROOTPREFIX"] = "", ["MYDOCUMENTSPREFIX"] = "",
        };
        private static readonly HashSet<string> DbVarNames = new(StringComparer.OrdinalIgnoreCase)
        { "PDMODE", "PDSIZE", "LTSCALE", "CELTSCALE", "TEXTSIZE", "LUNITS", "LUPREC", "AUNITS", "AUPREC", "ANGBASE", "ANGDIR", "INSUNITS", "LWDISPLAY", "TILEMODE" };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static object AcadApplication { get; set; }
        /// <summary>
        /// Fixed at 25.0 in this stub, whereas AutoCAD reports the release that is actually
        /// running.
        /// </summary>
        public static Version Version => new Version(25, 0);
        public static Windows.Window MainWindow { get; } = new Windows.Window();
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler BeginQuit;
        public static event EventHandler QuitWillStart;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseQuit() { BeginQuit?.Invoke(null, EventArgs.Empty); QuitWillStart?.Invoke(null, EventArgs.Empty); }
        internal static bool IsVariable(string name) => AppVars.ContainsKey(name) || DbVarNames.Contains(name) || IsDbSpecial(name) || name.StartsWith("DIM", StringComparison.OrdinalIgnoreCase) && DimVars.Defaults.ContainsKey(name);
        private static bool IsDbSpecial(string n) => n.Equals("CLAYER", StringComparison.OrdinalIgnoreCase) || n.Equals("TEXTSTYLE", StringComparison.OrdinalIgnoreCase)
            || n.Equals("DIMSTYLE", StringComparison.OrdinalIgnoreCase) || n.Equals("CMLEADERSTYLE", StringComparison.OrdinalIgnoreCase) || n.Equals("CELTYPE", StringComparison.OrdinalIgnoreCase);

        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            if (db != null)
            {
                switch (name.ToUpperInvariant())
                {
                    case "CLAYER": return (db.Clayer.Obj as SymbolTableRecord)?.Name;
                    case "TEXTSTYLE": return (db.Textstyle.Obj as SymbolTableRecord)?.Name;
                    case "DIMSTYLE": return (db.Dimstyle.Obj as SymbolTableRecord)?.Name;
                    case "CELTYPE": return (db.Celtype.Obj as SymbolTableRecord)?.Name;
                    case "CMLEADERSTYLE": return (db.MLeaderstyle.Obj as MLeaderStyle)?.Name;
                    case "PDMODE": return db.Pdmode;
                    case "PDSIZE": return db.Pdsize;
                    case "LTSCALE": return db.Ltscale;
                    case "INSUNITS": return (int)db.Insunits;
                    case "LUPREC": return db.Luprec;
                    case "AUNITS": return db.Aunits;
                    case "AUPREC": return db.Auprec;
                    case "LUNITS": return db.Lunits;
                    case "TEXTSIZE": return db.Textsize;
                    case "TILEMODE": return db.TileMode ? 1 : 0;
                }
                if (DimVars.Defaults.ContainsKey(name)) return DimVars.Get(db, name);
            }
            if (AppVars.TryGetValue(name, out var v)) return v;
            throw new ArgumentException("Неизвестная системная переменная: " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            string up = name.ToUpperInvariant();
            if (db != null)
            {
                SymbolTable T(ObjectId id) => (SymbolTable)id.Obj;
                ObjectId Lookup(ObjectId tableId) => T(tableId).Has(value?.ToString()) ? T(tableId)[value.ToString()] : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
                bool handled = true;
                switch (up)
                {
                    case "CLAYER": db.Clayer = Lookup(db.LayerTableId); break;
                    case "TEXTSTYLE": db.Textstyle = Lookup(db.TextStyleTableId); break;
                    case "CELTYPE": db.Celtype = Lookup(db.LinetypeTableId); break;
                    case "DIMSTYLE": throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
                    case "CMLEADERSTYLE":
                        var d = (DBDictionary)db.MLeaderStyleDictionaryId.Obj;
                        db.MLeaderstyle = d.Contains(value?.ToString()) ? d.GetAt(value.ToString()) : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
                        break;
                    default:
                        if (DbVarNames.Contains(up)) db.Vars[up] = ConvertLike(AppVars.TryGetValue(up, out var old) ? old : 0.0, value);
                        else if (DimVars.Defaults.ContainsKey(up)) DimVars.Set(db, up, value);
                        else handled = false;
                        break;
                }
                if (handled) { SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(up, true)); return; }
            }
            if (!AppVars.ContainsKey(up)) throw new ArgumentException("Неизвестная системная переменная: " + name);
            AppVars[up] = ConvertLike(AppVars[up], value);
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(up, true));
        }

        internal static object ConvertLike(object like, object value)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                return like switch
                {
                    int or short => value is string s ? (object)int.Parse(s, inv) : Convert.ToInt32(value, inv),
                    double => value is string s2 ? double.Parse(s2, inv) : Convert.ToDouble(value, inv),
                    string => value?.ToString(),
                    _ => value,
                };
            }
            catch (FormatException) { throw new ArgumentException("Недопустимое значение: " + value); }
        }

        /// <summary>
        /// Writes the message to the host's output instead of showing AutoCAD's modal alert box, so
        /// it does not wait for the user.
        /// </summary>
        public static void ShowAlertDialog(string message) => Hosting.Host.Out.WriteLine("\n[ALERT] " + message);
        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
        /// <summary>
        /// The owner handle is ignored in this stub.
        /// </summary>
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window) => window.ShowDialog();
        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();
        /// <summary>
        /// Empty body: AutoCAD repaints the display, but this stub does nothing.
        /// </summary>
        public static void UpdateScreen() { }
        public static UserConfigurationManager UserConfigurationManager { get; } = new UserConfigurationManager();
    }

    public partial class UserConfigurationManager { }

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new();
        public Document MdiActiveDocument { get; set; }
        public int Count => _docs.Count;
        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>Opens a new drawing and makes it current (the host's start and NEW).</summary>
        public Document Add(string template)
        {
            // The template argument is ignored, so every new drawing starts from the same fresh
            // Database. The name comes from the current count, so after a close a name can repeat.
            var doc = new Document(new Database(true, false), $"Drawing{_docs.Count + 1}.dwg");
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }
        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (MdiActiveDocument == doc) MdiActiveDocument = _docs.LastOrDefault();
        }
        internal void CloseAll() { foreach (var d in _docs.ToList()) Close(d); }
    }


    public partial class DocumentLock : IDisposable
    {
        /// <summary>
        /// Releasing does nothing here, and LockDocument hands out a new empty lock on each call,
        /// unlike AutoCAD, which takes and releases a real document lock.
        /// </summary>
        public void Dispose() { }
    }

    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public partial class Document
    {
        internal Document(Database db, string name)
        {
            Database = db; Name = name; db.Filename = name;
            Editor = new Editor(this);
        }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        /// <summary>
        /// Always false in this stub, whatever the drawing.
        /// </summary>
        public bool IsReadOnly => false;
        public TransactionManager TransactionManager => Database.TransactionManager;
        public string CommandInProgress => Hosting.Host.CurrentCommand ?? "";
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// The activate, wrap-up and echo flags are ignored; the string only goes to the host's
        /// queue.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Hosting.Host.Queue(command);

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        internal void RaiseWillStart(string n) => CommandWillStart?.Invoke(this, new CommandEventArgs(n));
        internal void RaiseEnded(string n) => CommandEnded?.Invoke(this, new CommandEventArgs(n));
        internal void RaiseCancelled(string n) => CommandCancelled?.Invoke(this, new CommandEventArgs(n));
        internal void RaiseFailed(string n) => CommandFailed?.Invoke(this, new CommandEventArgs(n));
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static partial class HostApplicationServices
    {
        public static Database WorkingDatabase
        {
            get => ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database;
            // Setting is ignored in this stub, unlike AutoCAD, where it switches the working
            // database; the getter always follows the active document and gives null when there is
            // none.
            set { }
        }
        public static HostApplicationServicesImpl Current { get; } = new HostApplicationServicesImpl();
    }
    public partial class HostApplicationServicesImpl
    {
        public string UserRegistryProductRootKey => @"Software\Autodesk\AutoCAD\R25.0\ACAD-8101:419";
    }
}
