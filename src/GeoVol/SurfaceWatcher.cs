/*
 * Records which entities change in one watched drawing and, when a command finishes or the
 * application goes idle, rebuilds every registered surface that depends on them. Database events
 * add ids to a static dirty set. Command and idle handlers take a snapshot of that set, clear it,
 * and find the surfaces whose stored handles resolve to those ids. They then widen the list with
 * absorbed parents and with surfaces whose daylight, perimeter or volume sources are already in
 * it, and rebuild the list outside the transaction. Undo-type commands and suppressed periods add
 * nothing, and only one document is watched at a time: AttachTo moves every subscription to the
 * new document.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.GeoVol
{
    // Watches the active document and rebuilds affected surfaces after every
    // other command completes.
    internal static class SurfaceWatcher
    {
        /// <summary>
        /// A set, so an entity changed many times still appears once. It is cleared on detach,
        /// after each processing pass, and whenever a handler throws, so pending changes are
        /// dropped rather than retried.
        /// </summary>
        private static readonly HashSet<ObjectId> DirtySinceLastCommand = new HashSet<ObjectId>();
        /// <summary>
        /// These are compared only after leading underscores, dots and hyphens are stripped and the
        /// name is upper-cased.
        /// </summary>
        private static readonly string[] UndoCmds = { "U", "UNDO", "REDO", "MREDO", "OOPS" };
        private static bool _suppressed;

        // While an internal full rebuild is in progress, ObjectModified/Erased
        // events are ignored so the rebuild doesn't trigger its own follow-up.
        public static IDisposable Suppress()
        {
            // Saving the previous value lets Suppress calls nest: an inner Restorer puts back
            // true, so only the outermost Dispose turns suppression off. Disposing them out of
            // order would restore the wrong value.
            bool prev = _suppressed;
            _suppressed = true;
            return new Restorer(prev);
        }

        private sealed class Restorer : IDisposable
        {
            private readonly bool _prev;
            private bool _disposed;
            public Restorer(bool prev) { _prev = prev; }
            public void Dispose()
            {
                // A second Dispose would otherwise reapply a stale value after a later Suppress
                // had already changed the flag.
                if (_disposed) return;
                _disposed = true;
                _suppressed = _prev;
            }
        }

        private static Document _watchedDoc;
        private static Database _watchedDb;

        public static void AttachTo(Document doc)
        {
            if (doc == null) return;
            // Attaching the same document again would subscribe each handler twice, so every
            // command boundary would be processed twice.
            if (ReferenceEquals(_watchedDoc, doc)) return;
            // Unhooks the previous document and clears its dirty ids, because ids from that
            // database mean nothing in the new one.
            DetachCurrent();
            // Ended, cancelled and failed commands all go to one handler, so changes made by a
            // cancelled or failed command are still processed.
            doc.CommandEnded += OnCommandBoundary;
            doc.CommandCancelled += OnCommandBoundary;
            doc.CommandFailed += OnCommandBoundary;
            doc.Database.ObjectModified += OnObjectModified;
            doc.Database.ObjectErased += OnObjectErased;
            _watchedDoc = doc;
            // The database is stored separately so DetachCurrent can unhook its events even if the
            // document cannot be reached.
            _watchedDb = doc.Database;
        }

        public static void DetachCurrent()
        {
            if (_watchedDoc != null)
            {
                try
                {
                    _watchedDoc.CommandEnded -= OnCommandBoundary;
                    _watchedDoc.CommandCancelled -= OnCommandBoundary;
                    _watchedDoc.CommandFailed -= OnCommandBoundary;
                }
                catch
                {
                    // Document may already be closing.
                }
            }
            if (_watchedDb != null)
            {
                try
                {
                    _watchedDb.ObjectModified -= OnObjectModified;
                    _watchedDb.ObjectErased -= OnObjectErased;
                }
                catch
                {
                    // Database may already be disposed.
                }
            }
            _watchedDoc = null;
            _watchedDb = null;
            DirtySinceLastCommand.Clear();
        }

        private static bool IsUndoCmd(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return false;
            // AutoCAD prefixes script commands with "_" and may add "." or "-" at the start
            cmd = cmd.TrimStart('_', '.', '-').ToUpperInvariant();
            return Array.IndexOf(UndoCmds, cmd) >= 0;
        }

        private static bool UndoInProgress(DBObject o)
        {
            try
            {
                // Two checks are made: the object's own IsUndoing flag, and each name in
                // CommandInProgress split on spaces and commas. The second catches an undo command
                // that is running nested inside another command.
                if (o != null && o.IsUndoing) return true;
                string cip = _watchedDoc?.CommandInProgress ?? "";
                foreach (string tok in cip.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (IsUndoCmd(tok)) return true;
                }
            }
            catch
            {
                // Defensive: any reflection/COM issue → just don't skip
            }
            // This is also reached after an exception, so the change is recorded rather than
            // silently skipped.
            return false;
        }

        private static void OnObjectModified(object sender, Autodesk.AutoCAD.DatabaseServices.ObjectEventArgs e)
        {
            if (_suppressed) return;
            // Dictionaries and other non-entity objects are ignored.
            if (!(e.DBObject is Entity)) return;
            if (UndoInProgress(e.DBObject)) return;

            ObjectId id = e.DBObject?.ObjectId ?? ObjectId.Null;
            if (!id.IsNull) DirtySinceLastCommand.Add(id);
        }

        private static void OnObjectErased(object sender, Autodesk.AutoCAD.DatabaseServices.ObjectErasedEventArgs e)
        {
            if (_suppressed) return;
            if (!(e.DBObject is Entity)) return;
            if (UndoInProgress(e.DBObject)) return;
            // This event also fires when an object is unerased; only real erasures, where Erased
            // is true, are recorded.
            if (!e.Erased) return;

            ObjectId id = e.DBObject?.ObjectId ?? ObjectId.Null;
            if (!id.IsNull) DirtySinceLastCommand.Add(id);
        }

        internal static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Unlike a command boundary, the surface list is refreshed here only when
                // something was actually rebuilt.
                if (ProcessDirtySet()) GeoVolCommands.RefreshSurfaceList();
            }
            catch
            {
                // Clearing the set stops a failing change from being retried on every following
                // idle event.
                DirtySinceLastCommand.Clear();
            }
        }

        internal static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                // Closing any other document leaves the subscriptions as they are.
                if (e?.Document != null && ReferenceEquals(e.Document, _watchedDoc))
                    DetachCurrent();
            }
            catch
            {
            }
        }

        private static void OnCommandBoundary(object sender, CommandEventArgs e)
        {
            try
            {
                // Host Undo/Redo restores surfaces itself; only the list needs refreshing.
                if (IsUndoCmd(e?.GlobalCommandName))
                {
                    // Ids collected during the undo are thrown away instead of being rebuilt. A
                    // null argument gives a null name, which IsUndoCmd treats as not an undo.
                    DirtySinceLastCommand.Clear();
                    GeoVolCommands.RefreshSurfaceList();
                    return;
                }
                OnCommandBoundaryCore();
            }
            catch
            {
                DirtySinceLastCommand.Clear();
            }
        }

        private static void OnCommandBoundaryCore()
        {
            ProcessDirtySet();
            // The list is refreshed even when the dirty set was empty and nothing was rebuilt.
            GeoVolCommands.RefreshSurfaceList();
        }

        // Returns true when the drawing has registered surfaces, or when that
        // cannot be determined.
        private static bool HasRegisteredSurfaces(Database db)
        {
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    DBDictionary ns = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,
                        OpenMode.ForRead);
                    // A missing GEOVOL_SURFACES entry, or an empty one, returns false, and
                    // ProcessDirtySet stops without opening a write transaction.
                    if (!ns.Contains("GEOVOL_SURFACES")) return false;
                    DBDictionary root = tr.GetObject(ns.GetAt("GEOVOL_SURFACES"),
                        OpenMode.ForRead) as DBDictionary;
                    return root != null && root.Count > 0;
                }
            }
            catch
            {
                // Returning true when the check fails means the full scan still runs rather than
                // changes being skipped.
                return true;
            }
        }

        // Process the dirty set accumulated since the last command completed:
        // rebuild every surface that references a changed entity, plus the
        // surfaces derived from those.
        // Returns true when at least one surface was rebuilt.
        private static bool ProcessDirtySet()
        {
            if (DirtySinceLastCommand.Count == 0) return false;
            // The set is copied and then cleared, so any ids added while the rebuilds run go into
            // a fresh set rather than the one being scanned.
            HashSet<ObjectId> dirty = new HashSet<ObjectId>(DirtySinceLastCommand);
            DirtySinceLastCommand.Clear();

            Document doc = _watchedDoc;
            if (doc == null) return false;
            bool docOpen = false;
            // If the watched document is no longer in the DocumentManager, the handlers are
            // detached and the snapshot is discarded.
            foreach (Document open in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (ReferenceEquals(open, doc)) { docOpen = true; break; }
            }
            if (!docOpen)
            {
                DetachCurrent();
                return false;
            }
            Database db = doc.Database;
            if (!HasRegisteredSurfaces(db)) return false;

            var toRebuild = new List<string>();
            // The lock and the transaction cover only the reading of registry data; the rebuilds
            // themselves run after both are released.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (string name in SurfaceRegistry.ListSurfaceNames(tr, db))
                    {
                        if (SurfaceIntersectsDirtySet(tr, db, name, dirty)) toRebuild.Add(name);
                    }
                    // Walks upward from each directly affected surface to its absorbed parent,
                    // queuing each parent it adds, so whole chains are included. For example, if A
                    // is dirty, A is absorbed into B, and B into C, the list becomes [A, B, C].
                    // The Contains check ends the walk at a surface already listed.
                    var absorbQ = new Queue<string>(toRebuild);
                    while (absorbQ.Count > 0)
                    {
                        string childName = absorbQ.Dequeue();
                        string parent = SurfaceRegistry.GetAbsorbedParent(tr, db, childName);
                        if (parent != null && SurfaceRegistry.SurfaceExists(tr, db, parent)
                            && !toRebuild.Contains(parent))
                        {
                            toRebuild.Add(parent);
                            absorbQ.Enqueue(parent);
                        }
                    }
                    var allNames = SurfaceRegistry.ListSurfaceNames(tr, db);
                    // Breadth-first pass over dependents. A candidate is added when its daylight
                    // source, its extended-daylight source (only when Item3 is true), either
                    // perimeter source, or either volume source equals the dequeued surface. The
                    // tests run in that order and stop at the first match. Each added surface is
                    // queued, so dependents of dependents follow.
                    var dlQ = new Queue<string>(toRebuild);
                    while (dlQ.Count > 0)
                    {
                        string source = dlQ.Dequeue();
                        foreach (string candidate in allNames)
                        {
                            if (toRebuild.Contains(candidate)) continue;
                            if (SurfaceRegistry.GetDaylightParams(tr, db, candidate).Item1 == source)
                            {
                                toRebuild.Add(candidate);
                                dlQ.Enqueue(candidate);
                            }
                            else
                            {
                                var extP = SurfaceRegistry.GetExtendDaylightParams(tr, db, candidate);
                                if (extP.Item1 == source && extP.Item3)
                                {
                                    toRebuild.Add(candidate);
                                    dlQ.Enqueue(candidate);
                                }
                                else
                                {
                                    var perim = SurfaceRegistry.GetPerimeterSourceParams(tr, db, candidate);
                                    if (perim.Item1 == source || perim.Item2 == source)
                                    {
                                        toRebuild.Add(candidate);
                                        dlQ.Enqueue(candidate);
                                    }
                                    else
                                    {
                                        var vol = SurfaceRegistry.GetVolumeSourceNames(tr, db, candidate);
                                        if (vol.Item1 == source || vol.Item2 == source)
                                        {
                                            toRebuild.Add(candidate);
                                            dlQ.Enqueue(candidate);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            // Rebuilds run in list order: directly affected surfaces first, then absorbed parents,
            // then dependents in the order the breadth-first pass reached them.
            foreach (string name in toRebuild)
                GeoVolCommands.AutoRebuildSurface(name);
            return toRebuild.Count > 0;
        }

        // A surface is affected when any of its entities, source points or
        // lines is in the dirty set.
        private static bool SurfaceIntersectsDirtySet(Transaction tr, Database db, string name, HashSet<ObjectId> dirty)
        {
            // A handle that fails to resolve is skipped; it neither matches nor stops the check.
            foreach (string handleStr in SurfaceRegistry.GetSurfaceHandles(tr, db, name))
            {
                if (TryHandleToId(db, handleStr, out ObjectId id) && dirty.Contains(id))
                    return true;
            }
            foreach (string handleStr in SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, name))
            {
                if (TryHandleToId(db, handleStr, out ObjectId id) && dirty.Contains(id))
                    return true;
            }
            // Either line handle may be null, and only the non-null ones are checked.
            var (lineA, lineB) = SurfaceRegistry.GetSurfaceLineHandles(tr, db, name);
            if (lineA != null && LineIntersectsDirtySet(tr, db, lineA, dirty)) return true;
            if (lineB != null && LineIntersectsDirtySet(tr, db, lineB, dirty)) return true;
            return false;
        }

        // A line counts as changed when the polyline itself or any of its vertices is dirty.
        private static bool LineIntersectsDirtySet(Transaction tr, Database db, string handleStr, HashSet<ObjectId> dirty)
        {
            if (!TryHandleToId(db, handleStr, out ObjectId lineId)) return false;
            if (dirty.Contains(lineId)) return true;
            // An erased line that is not itself dirty is not opened. A line that is not a
            // Polyline3d counts as unchanged.
            if (lineId.IsErased) return false;
            if (!(tr.GetObject(lineId, OpenMode.ForRead) is Polyline3d poly)) return false;
            // Enumerating a Polyline3d yields its vertex ids, so an edit recorded only on a vertex
            // still marks the line as changed.
            foreach (ObjectId vid in poly)
            {
                if (dirty.Contains(vid)) return true;
            }
            return false;
        }

        private static bool TryHandleToId(Database db, string handleStr, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                // Handles are stored as hexadecimal text; for example, "2A3F" parses to 10815. A
                // malformed string throws, is caught, and gives false.
                Handle h = new Handle(Convert.ToInt64(handleStr, 16));
                return db.TryGetObjectId(h, out id);
            }
            catch
            {
                return false;
            }
        }

    }
}
