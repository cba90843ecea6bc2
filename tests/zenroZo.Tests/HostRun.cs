using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zenroZo.Tests;

/// <summary>Runs scripts through the host's dispatch, with the plug-in loaded once as the host loads it.</summary>
internal static class HostRun
{
    private static readonly object Gate = new();
    private static bool _loaded;

    public static Database Db => Host.Doc.Database;

    /// <summary>What the plug-in's start (its ExtensionApplication's Initialize) printed.</summary>
    public static string StartOutput { get; private set; }

    /// <summary>Loads the plug-in and runs its start, as the host does; again after a Terminate.</summary>
    public static void Start()
    {
        lock (Gate)
        {
            var sw = new StringWriter();
            Host.Out = sw;
            // The plug-in installs its fonts into the user's local data folder: keep that under temp.
            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenroZo.Tests.data")).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // ... and the user's code registry into its config folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", data);
            Host.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "zenroZo.dll")));
            StartOutput = sw.ToString();
            _loaded = true;
        }
    }

    /// <summary>Runs a script on a new drawing (unless keep) and returns what the host printed.</summary>
    public static string Run(string script, bool keep = false)
    {
        lock (Gate)
        {
            if (!_loaded) Start();
            var sw = new StringWriter();
            Host.Out = sw;
            if (!keep) Host.NewDrawing();
            Host.Run(script);
            return sw.ToString();
        }
    }

    /// <summary>Entities of model space of the current drawing.</summary>
    public static List<Entity> Entities()
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var list = ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        tr.Commit();
        return list;
    }

    public static T Open<T>(ObjectId id) where T : DBObject
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var o = (T)tr.GetObject(id, OpenMode.ForRead);
        tr.Commit();
        return o;
    }

    public static T Record<T>(ObjectId tableId, string name) where T : DBObject
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var t = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead);
        var r = t.Has(name) ? (T)tr.GetObject(t[name], OpenMode.ForRead) : null;
        tr.Commit();
        return r;
    }
}
