/*
 * The AutoCAD load and unload entry point. Initialize stores the instance in Current, subscribes
 * to document activation, document destruction and idle events, and attaches SurfaceWatcher to the
 * active document. Cleanup reverses each subscription, detaches the watcher, disposes the palette
 * and clears Current.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace ZenroZo.GeoVol;

/// <summary>
/// Инструменты геодезии и проектирования — GeoVol.
/// </summary>
public class GeoVolExtensionApplication : IExtensionApplication
{
    /// <summary>
    /// Set in Initialize and cleared in Cleanup, so it is null while the extension is not loaded.
    /// </summary>
    internal static GeoVolExtensionApplication? Current { get; private set; }

    public void Initialize()
    {
        Current = this;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocumentActivated;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += SurfaceWatcher.OnDocumentToBeDestroyed;
        // The document already open at load time is attached directly instead of waiting for an
        // activation event.
        SurfaceWatcher.AttachTo(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += SurfaceWatcher.OnIdle;
    }

    public void Terminate()
    {
        Cleanup();
    }

    internal void Cleanup()
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= SurfaceWatcher.OnDocumentToBeDestroyed;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= SurfaceWatcher.OnIdle;
        SurfaceWatcher.DetachCurrent();
        GeoVolCommands.DisposePalette();
        Current = null;
    }

    private void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
    {
        // Exceptions from rebinding or refreshing are swallowed so they never leave the event
        // handler.
        try { OnDocumentActivatedCore(e); }
        catch { }
    }

    private void OnDocumentActivatedCore(DocumentCollectionEventArgs e)
    {
        // Перепривязка наблюдателя на новую активную вкладку и обновление списка поверхностей.
        SurfaceWatcher.AttachTo(e.Document);
        // The watcher is attached first, so the list refresh runs with the new document already
        // watched.
        GeoVolCommands.RefreshSurfaceList();
    }
}
