/*
 * Makes the GOST 2.303-68 linetypes available in each open document and in each document created
 * later. Embedded LIN and SHX resources are extracted to a per-user folder, a runtime copy of the
 * LIN is rewritten to point at the extracted SHX by absolute path, and each document's linetype
 * table is checked and filled in from that file. Initialize does the first pass and subscribes to
 * DocumentCreated once; Shutdown removes the subscription. Errors are written to the document's
 * command line instead of being thrown to the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;

namespace zenroZo
{
    internal static class zenroZoLineTypes
    {
        private const string LinFileName = "GOST_2.303-68.lin";
        private const string ShxFileName = "GOST_2.303-68.shx";
        /// <summary>
        /// Only the names missing from a document's linetype table are loaded, so existing
        /// definitions with these names are left as they are.
        /// </summary>
        private static readonly string[] TypeNames =
        {
            "GOST_2.303_3",
            "GOST_2.303_4",
            "GOST_2.303_5",
            "GOST_2.303_6",
            "GOST_2.303_7",
            "GOST_2.303_8",
            "GOST_2.303_9"
        };

        /// <summary>
        /// Sync guards extraction; _resourceDir and _linPath hold its result and are reused while
        /// both files still exist on disk.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keeps Initialize from attaching the DocumentCreated handler more than once.
        /// </summary>
        private static bool _subscribed;
        private static string _resourceDir;
        private static string _linPath;

        /// <summary>
        /// Can be called more than once: files are extracted again only when missing, and the
        /// handler is attached only once.
        /// </summary>
        internal static void Initialize()
        {
            try
            {
                EnsureResources();

                foreach (Document doc in Application.DocumentManager)
                    EnsureInDocument(doc);

                if (!_subscribed)
                {
                    Application.DocumentManager.DocumentCreated += OnDocumentCreated;
                    _subscribed = true;
                }
            }
            catch (System.Exception ex)
            {
                // If there is no active document, WriteMessage prints nothing.
                WriteMessage(Application.DocumentManager.MdiActiveDocument,
                    "[zenroZo] Не удалось подготовить типы линий ГОСТ: " + ex.Message);
            }
        }

        internal static void Shutdown()
        {
            if (!_subscribed) return;
            try { Application.DocumentManager.DocumentCreated -= OnDocumentCreated; }
            catch { }
            _subscribed = false;
        }

        internal static void EnsureInDocument(Document doc)
        {
            // Documents without a database are skipped.
            if (doc?.Database == null) return;
            try
            {
                EnsureResources();
                var missing = new List<string>();
                // The document lock covers both the check and the loading, since LoadLineTypeFile
                // changes the database and this method also runs from the DocumentCreated event.
                using (doc.LockDocument())
                {
                    var db = doc.Database;
                    // The check uses a short read-only transaction that is committed before any
                    // loading, so LoadLineTypeFile runs outside it.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                        foreach (string name in TypeNames)
                            if (!lt.Has(name)) missing.Add(name);
                        tr.Commit();
                    }
                    if (missing.Count == 0) return;

                    int loaded = 0;
                    var failed = new List<string>();
                    string failure = null;
                    // The working directory is process-wide, so the finally block restores it even
                    // when a load throws.
                    string oldDir = Directory.GetCurrentDirectory();
                    try
                    {
                        // LoadLineTypeFile resolves the SHX-only font from the current base directory.
                        Directory.SetCurrentDirectory(_resourceDir);
                        // Each name is loaded on its own, so one failure does not stop the rest,
                        // and only the first error text is kept. If 7 names are missing and 2
                        // fail, the report is 5 loaded plus those 2 names and the first message.
                        foreach (string name in missing)
                        {
                            try
                            {
                                db.LoadLineTypeFile(name, _linPath);
                                loaded++;
                            }
                            catch (System.Exception ex)
                            {
                                failed.Add(name);
                                if (failure == null) failure = ex.Message;
                            }
                        }
                    }
                    finally { Directory.SetCurrentDirectory(oldDir); }

                    if (loaded > 0)
                        WriteMessage(doc, $"[zenroZo] Загружено типов линий ГОСТ 2.303-68: {loaded}.");
                    if (failed.Count > 0)
                        WriteMessage(doc, "[zenroZo] Не загружены типы линий: "
                            + string.Join(", ", failed) + ". " + failure);
                }
            }
            catch (System.Exception ex)
            {
                WriteMessage(doc, "[zenroZo] Ошибка загрузки типов линий ГОСТ: " + ex.Message);
            }
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try { EnsureInDocument(e?.Document); }
            catch { }
        }

        private static void EnsureResources()
        {
            lock (Sync)
            {
                // Fast path: nothing is extracted while both the runtime LIN and the SHX still
                // exist.
                if (!string.IsNullOrEmpty(_linPath) && File.Exists(_linPath) &&
                    !string.IsNullOrEmpty(_resourceDir) && File.Exists(Path.Combine(_resourceDir, ShxFileName)))
                    return;

                // Falls back to the temp folder if LocalApplicationData is empty; the files go to
                // zenroZo/LineTypes under that base.
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = Path.GetTempPath();
                var dir = Path.Combine(baseDir, "zenroZo", "LineTypes");
                Directory.CreateDirectory(dir);
                ExtractResource(LinFileName, dir);
                ExtractResource(ShxFileName, dir);
                // Both fields are set only after both files are in place, so a failed extraction
                // leaves the fast path closed.
                _resourceDir = dir;
                _linPath = PrepareRuntimeLin(dir);
            }
        }

        // The runtime LIN is the same GOST definition with an absolute SHX path.
        private static string PrepareRuntimeLin(string dir)
        {
            string sourcePath = Path.Combine(dir, LinFileName);
            string runtimePath = Path.Combine(dir, "zenroZo_GOST_2.303-68.lin");
            // Backslashes become forward slashes, and every occurrence of the bare SHX file name
            // in the LIN text is replaced with this full path.
            string shxPath = Path.Combine(dir, ShxFileName).Replace('\\', '/');
            string content = File.ReadAllText(sourcePath).Replace(ShxFileName, shxPath);
            // The file is written only when its content differs. If writing throws an IOException
            // while a copy exists, for example because the copy is held open, the existing copy is
            // used.
            if (!File.Exists(runtimePath) || !string.Equals(File.ReadAllText(runtimePath), content, StringComparison.Ordinal))
            {
                try { File.WriteAllText(runtimePath, content); }
                catch (IOException) when (File.Exists(runtimePath)) { }
            }
            return runtimePath;
        }

        private static void ExtractResource(string fileName, string dir)
        {
            var asm = Assembly.GetExecutingAssembly();
            // Resources are named assembly name + ".LineTypes." + file name; a missing one throws,
            // and the callers' handlers report it.
            string resourceName = asm.GetName().Name + ".LineTypes." + fileName;
            string dst = Path.Combine(dir, fileName);
            using (var src = asm.GetManifestResourceStream(resourceName))
            {
                if (src == null)
                    throw new FileNotFoundException("Не найден встроенный ресурс: " + resourceName);
                // A byte-identical file is kept as it is. SameContent reads the stream forward, so
                // the stream is rewound before copying.
                if (File.Exists(dst) && SameContent(src, dst)) return;
                src.Position = 0;
                // FileMode.Create truncates any existing file; an IOException is ignored when a
                // file is already there.
                try { using (var f = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.Read)) src.CopyTo(f); }
                catch (IOException) when (File.Exists(dst)) { }
            }
        }

        private static bool SameContent(Stream source, string existingPath)
        {
            using (var existing = new FileStream(existingPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Files of different length fail at once; otherwise bytes are compared one by one
                // from the stream's start.
                if (source.Length != existing.Length) return false;
                int a;
                while ((a = source.ReadByte()) >= 0)
                    if (a != existing.ReadByte()) return false;
                return true;
            }
        }

        private static void WriteMessage(Document doc, string message)
        {
            // Leading and trailing newlines keep the message on its own line of the command line.
            try { doc?.Editor?.WriteMessage("\n" + message + "\n"); }
            catch { }
        }
    }
}
