/*
 * Marks selected lightweight polylines with numbered vertex labels, coordinate leaders, a vertex
 * coordinate table and an area or length caption, then keeps those marks in step with later edits.
 * Run collects settings and calls GenerateMarkup for each polyline. Each result is kept as a
 * MarkRecord in the static _records map and as an Xrecord in the drawing through PlmarkStore.
 * Database modify and erase handlers queue polyline ids, and ProcessPending handles the queue when
 * a command ends or on Idle, with _busy set while it runs. Undo-type commands drop the drawing's
 * in-memory records and reload them from the stored Xrecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace zenroZo
{
    /// <summary>
    /// The instance methods are only command entry points; all state lives in static fields shared
    /// by every open drawing, so per-drawing code filters ids by their Database.
    /// </summary>
    public class PlmarkCommands
    {
        /// <summary>
        /// HelpDescription and HelpCommands are joined into the load message written by
        /// PrintLoadMessage.
        /// </summary>
        public const string HelpDescription = "Разметка полилинии: номера вершин, выноски координат, таблица";
        public const string HelpCommands = "УЧАСТКИ, PLMARK";

        /// <summary>
        /// Run prints this stamp at the start of every marking pass, so the console shows which
        /// leader-placement build drew the marks.
        /// </summary>
        public const string LeaderGeomBuildStamp = "2026-09-05 #17 (номер снова после подписи + расширенный поиск - линия не сечёт номер)";

        /// <summary>
        /// The null-conditional call means nothing is written when no editor is passed. The message
        /// also names the refresh commands, which are not part of HelpCommands.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands + ", ОБНОВУЧ (PLMARKREFRESH)");
        }

        /// <summary>
        /// When true, each leader's text side follows the leader direction (right when dir.X &gt;=
        /// 0) and an explicit text location is passed on. When false, ComputeLeaderEnd lengthens
        /// right-pointing leaders by the label width, and growRight is passed as null.
        /// </summary>
        private static readonly bool TextSideControllable = true;

        /// <summary>
        /// Holds what is needed to redraw one polyline's marks without prompting again. Generated
        /// lists every entity created for it so they can be erased together. LastPoints holds the
        /// deduplicated vertices from the last build, so RebuildOne can skip a rebuild when the
        /// geometry has not changed.
        /// </summary>
        private class MarkRecord
        {
            public double Height;
            public string Style;
            public string Title;
            public int Prec;
            public List<ObjectId> Generated = new List<ObjectId>();
            public List<Point2d> LastPoints;
        }

        /// <summary>
        /// Keyed by polyline ObjectId across all drawings. The event handlers react only to ids
        /// present here, so generated entities never trigger rebuilds themselves.
        /// </summary>
        private static readonly Dictionary<ObjectId, MarkRecord> _records = new Dictionary<ObjectId, MarkRecord>();
        /// <summary>
        /// A set, so several modify events for one polyline during a single command still produce
        /// one rebuild.
        /// </summary>
        private static readonly HashSet<ObjectId> _pendingRebuild = new HashSet<ObjectId>();
        /// <summary>
        /// Set only inside ProcessPending; both object event handlers return at once while it is
        /// true.
        /// </summary>
        private static bool _busy = false;
        /// <summary>
        /// Keeps the Idle handler attached at most once; OnIdle detaches itself and clears this
        /// flag.
        /// </summary>
        private static bool _idleHooked = false;
        /// <summary>
        /// Databases whose ObjectModified and ObjectErased events already have handlers, so
        /// EnsureDbSubscribed attaches them once per database.
        /// </summary>
        private static readonly HashSet<Database> _subscribedDbs = new HashSet<Database>();

        /// <summary>
        /// The last number given out by AutoTitle; ResetAutoTitles sets it back to 0 at the start
        /// of each Run.
        /// </summary>
        private static int _autoCounter = 0;
        /// <summary>
        /// Titles already taken in the current drawing. The comparison ignores case, so a typed
        /// title that differs only in letter case still blocks that auto number.
        /// </summary>
        private static readonly HashSet<string> _usedTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids of marked polylines that were erased. ProcessPending erases their marks before it
        /// handles any rebuilds.
        /// </summary>
        private static readonly HashSet<ObjectId> _pendingErase = new HashSet<ObjectId>();
        /// <summary>
        /// Documents whose CommandEnded, CommandCancelled and CommandFailed events already point to
        /// OnCommandEnded.
        /// </summary>
        private static readonly HashSet<Document> _cmdHooked = new HashSet<Document>();

        /// <summary>
        /// Compared after IsUndoCmd strips leading '_', '.' and '-' and upper-cases the name. For
        /// example "_.undo" becomes "UNDO" and matches.
        /// </summary>
        private static readonly string[] UndoCmds = { "U", "UNDO", "REDO", "MREDO", "OOPS" };

        /// <summary>
        /// Attaches the document that is active at load time as well, because DocumentActivated
        /// fires only for later switches.
        /// </summary>
        public static void Initialize()
        {
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            AttachTo(Application.DocumentManager.MdiActiveDocument);
        }

        /// <summary>
        /// Only the activation handler is detached; database and command handlers stay attached.
        /// </summary>
        public static void Cleanup()
        {
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            AttachTo(e?.Document);
        }

        /// <summary>
        /// Subscribes before loading, so records restored from the drawing are watched at once. Any
        /// exception is swallowed so activation continues.
        /// </summary>
        private static void AttachTo(Document doc)
        {
            if (doc == null) return;
            try
            {
                EnsureDbSubscribed(doc.Database);
                PlmarkStore.LoadAll(doc.Database);
            }
            catch { }
        }

        /// <summary>
        /// Both marking commands run the same interactive flow.
        /// </summary>
        [CommandMethod("PLMARK")]
        public void PlmarkCmd()
        {
            Run();
        }

        [CommandMethod("УЧАСТКИ")]
        [CommandMethod("PARCELS")]
        public void UchastkiCmd()
        {
            Run();
        }

        /// <summary>
        /// Alias that forwards to the refresh command.
        /// </summary>
        [CommandMethod("ОБНОВУЧ")]
        public void ObnovuchCmd()
        {
            PlmarkRefreshCmd();
        }

        /// <summary>
        /// Reloads stored records first, so a polyline marked in an earlier session is found, then
        /// rebuilds the picked one with force: true. The marks are then redrawn even when no vertex
        /// moved.
        /// </summary>
        [CommandMethod("PLMARKREFRESH")]
        [CommandMethod("ОБНОВИТЬУЧАСТОК")]
        [CommandMethod("PARCELREFRESH")]
        public void PlmarkRefreshCmd()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // LoadAll counts only records it adds; polylines already in _records are not counted
            // again.
            int restored = PlmarkStore.LoadAll(doc.Database);
            EnsureDbSubscribed(doc.Database);
            if (restored > 0)
                ed.WriteMessage($"\n[PLMARK] Поднято из чертежа размеченных полилиний: {restored}.");

            PromptEntityOptions peo = new PromptEntityOptions("\nВыберите полилинию для обновления разметки: ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nОбъект не выбран.");
                return;
            }
            // RebuildOne writes its own message when the picked object has no record.
            RebuildOne(doc.Database, per.ObjectId, force: true);
        }

        /// <summary>
        /// Run prompts for polylines and precision, gathers every boundary edge of the selection,
        /// and then asks for a title per polyline. It locks the text height from the first polyline
        /// and generates each polyline's marks in turn. Leader and text boxes placed for one
        /// polyline stay in shared lists that later polylines avoid.
        /// </summary>
        private void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            zenroZoStyles.EnsureAll(db);
            // Run attaches handlers and reloads stored records before marking, so re-marking an
            // existing polyline finds its old record and erases the old marks.
            EnsureDbSubscribed(db);

            PlmarkStore.LoadAll(db);

            // Rebuilds the used-title set from this drawing's records, so new auto numbers skip
            // titles that marked polylines already carry.
            ResetAutoTitles(db);

            ed.WriteMessage("\n[PLMARK] Версия геометрии выносок: " + LeaderGeomBuildStamp);

            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nВыберите одну или несколько полилиний (замкнутых/разомкнутых): "
            };
            // The DXF start filter limits selection to LWPOLYLINE entities; heavier polyline types
            // cannot be picked.
            TypedValue[] filterList = { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") };
            SelectionFilter filter = new SelectionFilter(filterList);
            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            if (psr.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nНичего не выбрано.");
                return;
            }

            ObjectId[] ids = psr.Value.GetObjectIds();
            // Enter or Esc gives the default of 3, and out-of-range values are clamped to 3. For
            // example, 5 becomes 3 and -1 becomes 3.
            int prec = GetIntDefault(ed, "\nСколько знаков после запятой (0-3) <3>: ", 3);
            if (prec < 0 || prec > 3) prec = 3;
            // Null until the first polyline is processed; after that ResolveHeight returns these
            // values without prompting or reading text.
            double? lockedH = null;
            string lockedS = null;

            int processed = 0, skipped = 0;

            // This first pass gathers the edges of every selected polyline, so leaders of each
            // polyline also avoid the others' edges. A closed polyline with 4 unique vertices adds
            // 4 edges (the last wraps to index 0); an open one adds 3. A polyline with fewer than
            // two unique vertices adds none.
            var allBoundarySegs = new List<(Point2d, Point2d)>();
            foreach (ObjectId polyId in ids)
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline pl = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
                    if (pl != null)
                    {
                        var tmp = new List<Point2d>();
                        for (int i = 0; i < pl.NumberOfVertices; i++) tmp.Add(pl.GetPoint2dAt(i));
                        tmp = DedupePts(tmp);
                        int vc = tmp.Count;
                        if (vc >= 2)
                        {
                            int n = pl.Closed ? vc : vc - 1;
                            for (int i = 0; i < n; i++) allBoundarySegs.Add((tmp[i], tmp[(i + 1) % vc]));
                        }
                    }
                    tr.Commit();
                }
            }
            // These lists live across all polylines of one run; each GenerateMarkup call appends
            // to them, so later polylines avoid earlier leaders, numbers, tables and labels.
            var allPlacedLeaderSegs = new List<(Point2d, Point2d)>();
            var allPlacedTextBoxes = new List<Point2d[]>();

            for (int i = 0; i < ids.Length; i++)
            {
                ObjectId polyId = ids[i];

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline pl = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
                    // Non-polyline ids are counted as skipped and get no prompt.
                    if (pl == null) { skipped++; tr.Commit(); continue; }
                    pl.Highlight();
                    tr.Commit();
                }

                PromptEntityOptions peo = new PromptEntityOptions(
                    $"\n[{i + 1}/{ids.Length}] Выберите текст (TEXT) или мтекст (MTEXT) для этой полилинии, [Ввести текст] <Пропустить>: ");
                peo.Keywords.Add("Ввести");
                // The prompt text already shows the keyword in brackets, so automatic keyword
                // appending is turned off.
                peo.AppendKeywordsToMessage = false;

                PromptEntityResult per = ed.GetEntity(peo);

                // There are three outcomes. A picked entity sets textId. The keyword leads to a
                // typed title. Enter or Esc leaves both empty, so ResolveTitle gives an auto
                // title.
                ObjectId textId = ObjectId.Null;
                string typedTitle = null;
                if (per.Status == PromptStatus.OK)
                {
                    textId = per.ObjectId;
                }
                else if (per.Status == PromptStatus.Keyword && string.Equals(per.StringResult, "Ввести", StringComparison.OrdinalIgnoreCase))
                {
                    PromptResult pr = ed.GetString(new PromptStringOptions("\nВведите текст заголовка участка: ") { AllowSpaces = true });
                    if (pr.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(pr.StringResult))
                        typedTitle = pr.StringResult.Trim();
                }

                // A typed title takes precedence; otherwise the title comes from the picked text
                // or from AutoTitle.
                string title = typedTitle ?? ResolveTitle(db, textId);

                // Only the first polyline's text (or prompt) decides height and style; every later
                // polyline reuses the locked pair.
                var heightInfo = ResolveHeight(db, textId, lockedH, lockedS);
                double height = heightInfo.height;
                string style = heightInfo.style;
                if (!lockedH.HasValue)
                {
                    lockedH = height;
                    lockedS = style;
                    ed.WriteMessage($"\n[PLMARK] Высота текста {height:0.##} запомнена и будет использована автоматически для остальных полилиний.");
                }

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline pl = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
                    pl?.Unhighlight();
                    tr.Commit();
                }

                // Re-marking a polyline that is already marked erases its old marks first. The
                // erased objects are not keys in _records, so the erase handler ignores them.
                if (_records.ContainsKey(polyId))
                {
                    EraseGenerated(db, polyId);
                    _records.Remove(polyId);
                }

                // The shared lists let this polyline's placement avoid all selected boundaries and
                // all marks placed so far in this run.
                var newGen = GenerateMarkup(db, polyId, height, style, title, prec, out var newPts,
                                            allBoundarySegs, allPlacedLeaderSegs, allPlacedTextBoxes);
                var rec = new MarkRecord
                {
                    Height = height,
                    Style = style,
                    Title = title,
                    Prec = prec,
                    Generated = newGen,
                    LastPoints = newPts
                };
                // Saved in memory and in the drawing, so the marks can be rebuilt after the
                // drawing is reopened.
                _records[polyId] = rec;
                PlmarkStore.Save(db, polyId, rec);
                processed++;
            }

            ed.WriteMessage($"\n[PLMARK] Обработано полилиний: {processed}" +
                            (skipped > 0 ? $", пропущено (не LWPOLYLINE): {skipped}" : ""));
        }

        /// <summary>
        /// A null id gives an auto title. For MText the raw Contents string is used, including any
        /// inline formatting codes. A picked entity that is neither TEXT nor MTEXT also falls back
        /// to an auto title.
        /// </summary>
        private static string ResolveTitle(Database db, ObjectId textId)
        {
            if (textId == ObjectId.Null)
                return AutoTitle();

            using Transaction tr = db.TransactionManager.StartTransaction();
            DBObject obj = tr.GetObject(textId, OpenMode.ForRead);
            string title;
            if (obj is DBText dt)
                title = dt.TextString;
            else if (obj is MText mt)
                title = mt.Contents;
            else
                title = AutoTitle();
            tr.Commit();
            return title;
        }

        /// <summary>
        /// Starts one above the counter and skips numbers whose title is taken. For example, with
        /// the counter at 0 and numbers 1 and 2 already used, it returns number 3 and sets the
        /// counter to 3. The returned title is recorded as used.
        /// </summary>
        private static string AutoTitle()
        {
            int n = _autoCounter + 1;
            while (_usedTitles.Contains("Участок №" + n)) n++;
            _autoCounter = n;
            string t = "Участок №" + n;
            _usedTitles.Add(t);
            return t;
        }

        /// <summary>
        /// Per-record errors (for example an id whose Database cannot be read) are ignored, so one
        /// bad record does not stop the reset.
        /// </summary>
        private static void ResetAutoTitles(Database db)
        {
            _autoCounter = 0;
            _usedTitles.Clear();
            foreach (var kv in _records)
            {
                try
                {
                    if (kv.Key.Database == db && !string.IsNullOrEmpty(kv.Value.Title))
                        _usedTitles.Add(kv.Value.Title);
                }
                catch { }
            }
        }

        /// <summary>
        /// The lookup order is: the locked values, then the picked TEXT or MTEXT height and its
        /// style name, then a prompt seeded from TEXTSIZE with TEXTSTYLE as the style. The style
        /// stays null when the text has no style id or the id does not open as a style record.
        /// </summary>
        private static (double height, string style) ResolveHeight(Database db, ObjectId textId, double? lockedH, string lockedS)
        {
            if (lockedH.HasValue) return (lockedH.Value, lockedS);

            if (textId != ObjectId.Null)
            {
                using Transaction tr = db.TransactionManager.StartTransaction();
                DBObject obj = tr.GetObject(textId, OpenMode.ForRead);
                (double h, ObjectId sid)? res =
                    obj is DBText dt ? (dt.Height, dt.TextStyleId) :
                    obj is MText mt ? (mt.TextHeight, mt.TextStyleId) : null;

                if (res.HasValue)
                {
                    string style = null;
                    if (res.Value.sid != ObjectId.Null)
                    {
                        if (tr.GetObject(res.Value.sid, OpenMode.ForRead) is TextStyleTableRecord tsr)
                            style = tsr.Name;
                    }
                    tr.Commit();
                    return (res.Value.h, style);
                }
                tr.Commit();
            }

            // Reached when no text was picked or the picked entity is not text; Enter at the
            // prompt keeps the TEXTSIZE value.
            double sysH = (double)Application.GetSystemVariable("TEXTSIZE");
            double h2 = GetDoubleDefault(Application.DocumentManager.MdiActiveDocument.Editor,
                                         $"\nВысота текста <{sysH:0.##}>: ", sysH);
            string style2 = (string)Application.GetSystemVariable("TEXTSTYLE");
            return (h2, style2);
        }

        /// <summary>
        /// Builds all marks for one polyline in a single transaction and returns the new entity
        /// ids, with the deduplicated vertices in pts. Each vertex gets a leader, then a number,
        /// then a dot. The table and area caption are drawn once at the end. When the shared lists
        /// are null (as in RebuildOne), only this polyline's own edges and marks are avoided.
        /// </summary>
        private static List<ObjectId> GenerateMarkup(Database db, ObjectId polyId, double height, string style, string title, int prec, out List<Point2d> pts,
                                                     List<(Point2d, Point2d)> allBoundarySegs = null,
                                                     List<(Point2d, Point2d)> allPlacedLeaderSegs = null,
                                                     List<Point2d[]> allPlacedTextBoxes = null)
        {
            var generated = new List<ObjectId>();
            pts = new List<Point2d>();

            using Transaction tr = db.TransactionManager.StartTransaction();

            Polyline pl = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
            // A non-polyline gives an empty id list and an empty pts.
            if (pl == null) { tr.Commit(); return generated; }

            string layer = pl.Layer;
            bool closed = pl.Closed;
            // Closed polylines report Area, open ones Length; the same flag later picks the
            // caption prefix and unit.
            double areaOrLength = closed ? pl.Area : pl.Length;

            for (int i = 0; i < pl.NumberOfVertices; i++)
                pts.Add(pl.GetPoint2dAt(i));

            // Duplicates are removed before counting, so repeated vertices get neither a number
            // nor a table row. An empty list returns with nothing drawn.
            pts = DedupePts(pts);
            int n = pts.Count;
            if (n == 0) { tr.Commit(); return generated; }

            // This is the plain average of the vertices, not the area centroid; the table is
            // centred on it and it caps leader length.
            Point2d centroid = Centroid(pts);

            // The first ring for vertex numbers lies 1.5 heights from the vertex; for example,
            // height 2.5 gives 3.75.
            double spacing = height * 1.5;

            var boundarySegs = allBoundarySegs ?? new List<(Point2d, Point2d)>();
            double offsetLeader = height * 3.0;

            // Shoelace sum, equal to twice the signed area over the closed vertex loop; positive
            // means counter-clockwise order. Only its sign is used, to read the turn direction at
            // each vertex.
            double signedArea = 0.0;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % n];
                signedArea += (a.X * b.Y) - (b.X * a.Y);
            }
            bool areaPositive = signedArea > 0.0;

            // Only a standalone call builds its own edge list; Run passes one that already covers
            // every selected polyline.
            if (allBoundarySegs == null)
            {
                int segCount = closed ? n : n - 1;
                for (int i = 0; i < segCount; i++)
                    boundarySegs.Add((pts[i], pts[(i + 1) % n]));
            }

            var placedLeaderSegs = allPlacedLeaderSegs ?? new List<(Point2d, Point2d)>();
            var placedTextBoxes = allPlacedTextBoxes ?? new List<Point2d[]>();
            // Marks go into the current space (model or the active layout), opened for write.
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            // The title row exists only for a non-empty title, and it shifts every data row down
            // by one.
            bool hasTitle = !string.IsNullOrEmpty(title);
            int headerRows = hasTitle ? 1 : 0;

            int totalRows = n + headerRows;
            double rowHeight = height * 2.0;
            List<string> idxCol = new List<string>();
            List<string> yCol = new List<string>();
            List<string> xCol = new List<string>();
            // Row text is the 1-based vertex number, then Y, then X, each with prec decimals; Y
            // comes before X in the table.
            foreach (Point2d p in pts)
            {
                idxCol.Add((idxCol.Count + 1).ToString());
                yCol.Add(p.Y.ToString($"F{prec}"));
                xCol.Add(p.X.ToString($"F{prec}"));
            }

            // Each column is the longest string in it plus two pads wide, where a pad is 0.9
            // heights. With height 2.5, "1234.567" (8 characters) gives 2.25 × 10 = 22.5. Math.Max
            // keeps a column at least three pads wide.
            double contentPad = height * 0.9;
            double colW0 = contentPad * (2 + Math.Max(1, idxCol.Max(str => str.Length)));
            double colW1 = contentPad * (2 + Math.Max(1, yCol.Max(str => str.Length)));
            double colW2 = contentPad * (2 + Math.Max(1, xCol.Max(str => str.Length)));
            double tableWidth = colW0 + colW1 + colW2;
            double blockHeight = totalRows * rowHeight;

            // Table position is its top-left corner, so subtracting half the width and adding half
            // the height centres the table on the centroid.
            Point3d tableInsertPt = new Point3d(centroid.X - tableWidth / 2.0,
                                                centroid.Y + blockHeight / 2.0,
                                                0.0);

            // Reserves a box around the table and the area caption: 0.5 heights of margin on all
            // sides, plus 3.5 heights below the estimated table bottom for the caption. It is
            // added before any vertex is placed, so leaders and numbers keep clear of it.
            double tbGap = height * 0.5;
            double tbLeft = tableInsertPt.X - tbGap;
            double tbRight = tableInsertPt.X + tableWidth + tbGap;
            double tbTop = tableInsertPt.Y + tbGap;
            double tbBottom = tableInsertPt.Y - blockHeight - height * 3.5 - tbGap;
            placedTextBoxes.Add(new Point2d[] {
                new Point2d(tbLeft, tbTop), new Point2d(tbRight, tbTop),
                new Point2d(tbRight, tbBottom), new Point2d(tbLeft, tbBottom)
            });

            for (int i = 0; i < n; i++)
            {
                Point2d pt = pts[i];
                int vertNum = i + 1;

                // A vertex has neighbours on both sides when the polyline is closed or the vertex
                // is interior, and only when there are at least 3 points. Open-polyline ends and
                // two-point shapes point toward the centroid instead.
                bool hasBow = (closed || (i > 0 && i < n - 1)) && n >= 3;
                Point2d prevPt = Point2d.Origin;
                Point2d nextPt = Point2d.Origin;
                Vector2d dir;
                if (hasBow)
                {
                    prevPt = pts[(i - 1 + n) % n];
                    nextPt = pts[(i + 1) % n];
                    Vector2d toPrev = UnitVec(pt, prevPt);
                    Vector2d toNext = UnitVec(pt, nextPt);
                    // The sum of the two unit edge directions bisects the smaller angle between
                    // the edges. It is near zero when the edges are opposite, as at a
                    // straight-through vertex, and then the centroid direction is used.
                    Vector2d sum = toPrev + toNext;
                    double sumLen = sum.Length;
                    if (sumLen > 1e-9)
                    {
                        Vector2d bisector = sum / sumLen;
                        // Cross(v1,v2).Z = v1.X*v2.Y - v1.Y*v2.X: sign of turn at pt,
                        // independent of centroid (which may not be inside for concave shapes)
                        Vector2d v1 = pt - prevPt;
                        Vector2d v2 = nextPt - pt;
                        double cz = v1.X * v2.Y - v1.Y * v2.X;
                        // For a convex corner the bisector already points inside the shape; for a
                        // reflex corner it is flipped, so dir points to the interior side. For
                        // example, with square (0,0),(10,0),(10,10),(0,10) at (0,0): v1 = (0,-10),
                        // v2 = (10,0), cz = 100, the area is positive, and dir = (0.707, 0.707).
                        bool bulgesOutward = areaPositive ? (cz > 0) : (cz < 0);
                        dir = bulgesOutward ? bisector : new Vector2d(-bisector.X, -bisector.Y);
                    }
                    else
                    {
                        dir = UnitVec(pt, centroid);
                    }
                }
                else
                {
                    dir = UnitVec(pt, centroid);
                }
                // Used by ComputeLeaderEnd to keep leaders short when the vertex is close to the
                // centroid.
                double distToCentroid = pt.GetDistanceTo(centroid);

                // The label writes the point's Y value after "X=" and its X value after "Y=", the
                // same order as the table's second and third columns. \P is the MText paragraph
                // break.
                string s1 = "X=" + pt.Y.ToString($"F{prec}");
                string s2 = "Y=" + pt.X.ToString($"F{prec}");
                string combinedText = s1 + @"\P" + s2;

                // Estimated width of the two-line label at 0.68 heights per character of the
                // longer line; for example, height 2.5 and "X=1234.567" give 17.
                double annoW = height * 0.68 * Math.Max(s1.Length, s2.Length);

                // The leader length is min(3 heights × scale, max(0.9 × distance to centroid, 1.5
                // heights + label width)). With height 2.5, scale 1 and distance 100 this is
                // min(7.5, 90) = 7.5. With scale 2.4, distance 10 and label width 17 it is min(18,
                // 20.5) = 18.
                Point2d ComputeLeaderEnd(Vector2d dir, double scale)
                {
                    double textPadFar = height * 0.4;
                    double L = Math.Min(
                        offsetLeader * scale + ((!TextSideControllable && dir.X >= 0) ? annoW + textPadFar : 0.0),
                        Math.Max(distToCentroid * 0.9, height * 1.5 + annoW));
                    return pt + (dir * L);
                }

                // Builds the estimated text rectangle beside the leader end, 2.9 heights tall,
                // with its top 1.4 heights above the end. It starts 0.4 heights to the right when
                // growRight is true and ends 0.4 heights to the left otherwise. Corners run
                // top-left, top-right, bottom-right, bottom-left in both cases.
                Point2d[] MakeTextBox(Point2d end, bool growRight)
                {
                    double blockTextRise = height * 2.9;
                    double textPadBtm = height * 0.3;
                    double textGap = height * 0.4;
                    double baseX0 = growRight ? end.X + textGap : end.X - textGap - annoW - textPadBtm;
                    double baseX1 = growRight ? end.X + textGap + annoW + textPadBtm : end.X - textGap;
                    double baseY0 = end.Y + height * 1.4;
                    Point2d p0 = new Point2d(baseX0, baseY0);
                    Point2d p1 = new Point2d(baseX1, baseY0);
                    Point2d p2 = new Point2d(baseX1, baseY0 - blockTextRise);
                    Point2d p3 = new Point2d(baseX0, baseY0 - blockTextRise);
                    return new Point2d[] { p0, p1, p2, p3 };
                }

                // A square 1.8 heights across around the vertex that no label or number may touch,
                // keeping the dot clear.
                var dotZone = new Point2d[] {
                    new Point2d(pt.X - height * 0.9, pt.Y + height * 0.9),
                    new Point2d(pt.X + height * 0.9, pt.Y + height * 0.9),
                    new Point2d(pt.X + height * 0.9, pt.Y - height * 0.9),
                    new Point2d(pt.X - height * 0.9, pt.Y - height * 0.9)
                };
                bool Intersects(Point2d segEnd, Point2d[] textBox)
                {
                    if (PolyOverlap(textBox, dotZone)) return true;
                    if (PolyOverlap(textBox, new[] { pt, segEnd })) return true;          // box ↔ leader segment
                    foreach (var (a, b) in boundarySegs)
                    {
                        // Edges that start or end at this vertex share the leader's start point,
                        // so they are left out of the crossing test. The box test below still
                        // applies to them.
                        bool atVertex = (a.GetDistanceTo(pt) < 1e-6) || (b.GetDistanceTo(pt) < 1e-6);
                        if (!atVertex && SegInt(pt, segEnd, a, b)) return true;   // leader ↔ boundary edge
                        if (PolyOverlap(textBox, new[] { a, b })) return true;    // box ↔ boundary edge
                    }
                    foreach (var (a, b) in placedLeaderSegs)
                    {
                        if (SegInt(pt, segEnd, a, b)) return true;                // leader crosses an earlier leader
                    }
                    foreach (var placedBox in placedTextBoxes)
                    {
                        if (PolyOverlap(textBox, placedBox)) return true;         // box overlap an earlier text block
                    }
                    return false;
                }

                // The number width is estimated at 0.7 heights per digit. MakeNumBox pads it by
                // 0.25 heights on each side; for vertex 12 at height 2.5 the half-extents are
                // 2.375 by 1.875.
                double numW = height * 0.7 * vertNum.ToString().Length;
                Point2d[] MakeNumBox(Point2d center)
                {
                    double numMargin = height * 0.25;
                    double halfW = numW / 2.0 + numMargin;
                    double halfH = height / 2.0 + numMargin;
                    return new Point2d[] {
                        new Point2d(center.X - halfW, center.Y + halfH),
                        new Point2d(center.X + halfW, center.Y + halfH),
                        new Point2d(center.X + halfW, center.Y - halfH),
                        new Point2d(center.X - halfW, center.Y - halfH)
                    };
                }
                // This vertex's own leader and text box are already in the placed lists, so a
                // number also keeps clear of them.
                bool NumBad(Point2d[] box)
                {
                    if (PolyOverlap(box, dotZone)) return true;                         // not on the dot
                    foreach (var (a, b) in boundarySegs)
                        if (PolyOverlap(box, new[] { a, b })) return true;              // not on the boundary line
                    foreach (var (a, b) in placedLeaderSegs)
                        if (PolyOverlap(box, new[] { a, b })) return true;              // not on an earlier leader
                    foreach (var placedBox in placedTextBoxes)
                        if (PolyOverlap(box, placedBox)) return true;                   // not on an earlier text block
                    return false;
                }

                // Scales form the outer loop and angles the inner one, widening to alternate
                // sides, so the shortest near-straight candidate is tried first. Pass 0 also needs
                // all four box corners inside the polygon; pass 1 drops that rule. If all 72
                // candidates fail, the straight scale-1 leader is kept anyway.
                var leaderScales = new double[] { 1.0, 1.4, 1.8, 2.4 };
                var leaderAngles = new double[] { 0, -25, 25, -50, 50, -75, 75, -90, 90 };
                bool leaderRight = TextSideControllable && dir.X >= 0;
                Point2d leaderEnd = ComputeLeaderEnd(dir, leaderScales[0]);
                var leaderBox = MakeTextBox(leaderEnd, leaderRight);
                bool leaderFound = false;
                for (int pass = 0; pass < 2 && !leaderFound; pass++)
                {
                    bool needInside = (pass == 0);
                    foreach (double placeScale in leaderScales)
                    {
                        foreach (double deg in leaderAngles)
                        {
                            Vector2d placeDir = RotDir(dir, deg);
                            bool candRight = TextSideControllable && placeDir.X >= 0;
                            Point2d candEnd = ComputeLeaderEnd(placeDir, placeScale);
                            Point2d[] candBox = MakeTextBox(candEnd, candRight);
                            if (needInside && !BoxInsidePoly(candBox, pts)) continue;
                            if (Intersects(candEnd, candBox)) continue;
                            leaderRight = candRight; leaderEnd = candEnd; leaderBox = candBox;
                            leaderFound = true;
                            break;
                        }
                        if (leaderFound) break;
                    }
                }
                {
                    // Added whether or not a clean spot was found, so later vertices and this
                    // vertex's number avoid it.
                    placedLeaderSegs.Add((pt, leaderEnd));
                    placedTextBoxes.Add(leaderBox);
                }
                // Numbers search up to 2 × 8 × 12 = 192 spots. The angles reach 180°, so a number
                // may end up on the side opposite dir. If none fits, the spot one spacing along
                // dir is used.
                var numScales = new double[] { 1.0, 1.4, 1.8, 2.4, 3.0, 3.6, 4.2, 5.0 };
                var numAngles = new double[] { 0, -30, 30, -60, 60, -90, 90, -120, 120, -150, 150, 180 };
                Point2d numPt = pt + (dir * spacing);
                var numBox = MakeNumBox(numPt);
                bool numFound = false;
                for (int pass = 0; pass < 2 && !numFound; pass++)
                {
                    bool needInside = (pass == 0);
                    foreach (double placeScale in numScales)
                    {
                        foreach (double deg in numAngles)
                        {
                            Vector2d placeDir = RotDir(dir, deg);
                            Point2d p2 = pt + (placeDir * (spacing * placeScale));
                            Point2d[] b2 = MakeNumBox(p2);
                            if (needInside && !BoxInsidePoly(b2, pts)) continue;
                            if (NumBad(b2)) continue;
                            numPt = p2; numBox = b2;
                            numFound = true;
                            break;
                        }
                        if (numFound) break;
                    }
                }
                // Added so numbers and leaders of later vertices keep clear of this number.
                placedTextBoxes.Add(numBox);

                DBText numText = new DBText
                {
                    Position = new Point3d(numPt.X, numPt.Y, 0),
                    Height = height,
                    TextString = vertNum.ToString(),
                    Layer = layer
                };
                ms.AppendEntity(numText);
                tr.AddNewlyCreatedDBObject(numText, true);
                // Alignment is set once the text is in the database, and AlignmentPoint is set
                // too, because centred text is placed by its alignment point rather than by
                // Position.
                numText.HorizontalMode = TextHorizontalMode.TextCenter;
                numText.VerticalMode = TextVerticalMode.TextVerticalMid;
                numText.AlignmentPoint = new Point3d(numPt.X, numPt.Y, 0);
                generated.Add(numText.ObjectId);

                Point2d? textLocation = null;
                // The x value is the leader end plus a 0.4-height pad plus the label width when
                // growing right, or the end minus the pad when growing left. The y value is 1.3
                // heights above the end. For height 2.5, a right-side label of width 17 and an end
                // at (100,50), this gives (118,53.25).
                if (TextSideControllable)
                {
                    double textPad = height * 0.4;
                    double tx = leaderRight
                        ? leaderEnd.X + textPad + annoW
                        : leaderEnd.X - textPad;
                    double ty = leaderEnd.Y + height * 1.3;
                    textLocation = new Point2d(tx, ty);
                }
                ObjectId leaderId = DrawCoordLeader(tr, ms, pt, leaderEnd, combinedText, height, layer,
                                                    TextSideControllable ? (bool?)leaderRight : null,
                                                    textLocation);
                // A null leader id is not recorded, so EraseGenerated never sees it.
                if (leaderId != ObjectId.Null) generated.Add(leaderId);

                // The dot size is passed as 0.45 heights, and every returned id is kept so the dot
                // is erased with the other marks.
                foreach (ObjectId dotId in zenroZoLeaders.DrawVertexDot(tr, ms, pt, height * 0.45, layer))
                    generated.Add(dotId);
            }

            int tableCols = 3;
            ObjectId tableId = ObjectId.Null;
            double tableActualH = blockHeight;
            // Any AutoCAD runtime error while building the table only prints a message. The
            // caption below then falls back to the estimated blockHeight for its position.
            try
            {
                Table table = new Table();
                table.TableStyle = zenroZoStyles.EnsureTableStyle(tr, db, "zenroZo_Таблицы");
                table.Position = tableInsertPt;
                table.Layer = layer;
                // Row count includes the title row, and every row gets the same height of 2
                // heights.
                table.SetSize(totalRows, tableCols);
                table.SetRowHeight(rowHeight);
                table.Columns[0].Width = colW0;
                table.Columns[1].Width = colW1;
                table.Columns[2].Width = colW2;

                if (hasTitle)
                {
                    // The title row's three cells are merged so the title spans the full table
                    // width.
                    table.MergeCells(CellRange.Create(table, 0, 0, 0, tableCols - 1));
                    SetCell(table, 0, 0, title, height, style);
                }
                for (int i = 0; i < n; i++)
                {
                    int row = headerRows + i;
                    SetCell(table, row, 0, idxCol[i], height, style);
                    SetCell(table, row, 1, yCol[i], height, style);
                    SetCell(table, row, 2, xCol[i], height, style);
                }
                // Height is read after layout and appending, so the caption sits under the table's
                // real height rather than the estimate.
                table.GenerateLayout();
                ms.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tableId = table.ObjectId;
                generated.Add(tableId);
                tableActualH = table.Height;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Application_WriteMessage("\n[PLMARK] Таблица не создана: "
                                         + ex.Message);
            }

            double tableTop = tableInsertPt.Y;
            double tableBottom = tableTop - tableActualH;

            // The prefix and unit follow the closed flag. For example, a closed area 1234.5 at
            // precision 2 gives "Sуч=1234.50 м²". The caption sits 2 heights below the table
            // bottom at the table's left edge.
            string areaStr = (closed ? "Sуч=" : "L=") + areaOrLength.ToString($"F{prec}") + (closed ? " м²" : " м");
            Point3d areaPt = new Point3d(tableInsertPt.X,
                                         tableBottom - height * 2.0,
                                         0.0);
            DBText areaText = new DBText
            {
                Position = areaPt,
                Height = height,
                TextString = areaStr,
                Layer = layer
            };
            ms.AppendEntity(areaText);
            tr.AddNewlyCreatedDBObject(areaText, true);
            generated.Add(areaText.ObjectId);

            tr.Commit();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The console message always uses three decimals, whatever precision the marks use.
            doc?.Editor.WriteMessage($"\n[PLMARK] Построено. Вершин: {n}, {(closed ? "площадь: " : "длина: ")}{areaOrLength:F3}");

            return generated;
        }

        /// <summary>
        /// Rotates counter-clockwise by deg degrees using the standard 2D rotation; for example,
        /// (1,0) turned by 90 gives about (0,1).
        /// </summary>
        private static Vector2d RotDir(Vector2d d, double deg)
        {
            double rad = deg * Math.PI / 180.0;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            return new Vector2d(d.X * c - d.Y * s, d.X * s + d.Y * c);
        }

        /// <summary>
        /// A missing style name yields ObjectId.Null from GetTextStyleId. Any exception while
        /// assigning the style is ignored, so the cell keeps its earlier style.
        /// </summary>
        private static void SetCell(Table table, int row, int col, string text, double height, string style)
        {
            Cell cell = table.Cells[row, col];
            cell.TextString = text;
            cell.TextHeight = height;
            if (!string.IsNullOrEmpty(style))
            {
                try
                {
                    cell.TextStyleId = GetTextStyleId(table.Database, style);
                }
                catch { }
            }
            cell.Alignment = CellAlignment.MiddleCenter;
        }

        /// <summary>
        /// Opened while GenerateMarkup's transaction is still active, so it runs as a nested
        /// transaction and only reads the style table.
        /// </summary>
        private static ObjectId GetTextStyleId(Database db, string styleName)
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            ObjectId id = tst.Has(styleName) ? tst[styleName] : ObjectId.Null;
            tr.Commit();
            return id;
        }

        /// <summary>
        /// Writes to the active document's editor when there is one; otherwise the message is
        /// dropped.
        /// </summary>
        private static void Application_WriteMessage(string msg)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage(msg);
        }

        private static ObjectId DrawCoordLeader(Transaction tr, BlockTableRecord ms, Point2d arrowPt, Point2d landingPt, string labelText, double txtH, string layerName, bool? growRight = null, Point2d? textLocation = null)
        {
            // Every coordinate leader goes through this one wrapper with the same fixed extra
            // arguments; only points, text, height, layer, side and location vary.
            return zenroZoLeaders.CreateLeader(tr, ms, arrowPt, landingPt, labelText, txtH, layerName, false, null, 0, null, growRight, textLocation, txtH * 0.01);
        }

        /// <summary>
        /// Ids already erased, or failing to open, are skipped; the record itself stays in _records.
        /// </summary>
        private static void EraseGenerated(Database db, ObjectId polyId)
        {
            // A polyline with no record returns at once; all erasures share one transaction.
            if (!_records.TryGetValue(polyId, out MarkRecord rec)) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in rec.Generated)
                {
                    // Null and already-erased ids are skipped, and a failing id is caught on its
                    // own so the rest are still erased.
                    if (id == ObjectId.Null || id.IsErased) continue;
                    try
                    {
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                    }
                    catch { }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Reads the polyline's current vertices and compares them with LastPoints. It then erases
        /// the old marks and regenerates them from the stored height, style, title and precision.
        /// It saves a fresh record both in memory and in the drawing.
        /// </summary>
        private static void RebuildOne(Database db, ObjectId polyId, bool force = false)
        {
            if (!_records.TryGetValue(polyId, out MarkRecord rec))
            {
                Application_WriteMessage("\n[PLMARK] Для этой полилинии разметки не найдено - ни в этом сеансе, ни в чертеже.");
                return;
            }

            List<Point2d> newPts;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline pl = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
                // An id that no longer opens as a polyline has its marks, its in-memory record and
                // its stored Xrecord removed.
                if (pl == null)
                {
                    tr.Commit();
                    EraseGenerated(db, polyId);
                    _records.Remove(polyId);
                    PlmarkStore.Remove(db, polyId);
                    return;
                }
                newPts = new List<Point2d>();
                for (int i = 0; i < pl.NumberOfVertices; i++) newPts.Add(pl.GetPoint2dAt(i));
                newPts = DedupePts(newPts);
                tr.Commit();
            }

            // Without force, a change that leaves every vertex within 1e-6 of its old place (such
            // as a colour change) causes no rebuild.
            if (!force && PtsEqual(newPts, rec.LastPoints)) return;

            EraseGenerated(db, polyId);
            // No shared lists are passed, so a rebuild avoids only this polyline's own edges and
            // marks, not those of other marked polylines.
            var newGen = GenerateMarkup(db, polyId, rec.Height, rec.Style, rec.Title, rec.Prec, out var newPts2);
            var newRec = new MarkRecord
            {
                Height = rec.Height,
                Style = rec.Style,
                Title = rec.Title,
                Prec = rec.Prec,
                Generated = newGen,
                LastPoints = newPts2
            };
            _records[polyId] = newRec;
            PlmarkStore.Save(db, polyId, newRec);
        }

        private static bool IsUndoCmd(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return false;
            // Prefix characters are stripped, so "_U", ".UNDO" and "-UNDO" all match.
            cmd = cmd.TrimStart('_', '.', '-').ToUpperInvariant();
            return Array.IndexOf(UndoCmds, cmd) >= 0;
        }

        /// <summary>
        /// True when the object reports IsUndoing, or when any space- or comma-separated word of
        /// the running command name is an undo-type command. Any exception gives false.
        /// </summary>
        private static bool UndoInProgress(DBObject o)
        {
            try
            {
                if (o != null && o.IsUndoing) return true;
                string ip = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.CommandInProgress ?? "";
                foreach (string tok in ip.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (IsUndoCmd(tok)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Database events are hooked once per database. Command events are hooked for every open
        /// document sharing this database that has not been hooked yet. Errors while walking the
        /// documents are ignored.
        /// </summary>
        private static void EnsureDbSubscribed(Database db)
        {
            if (db == null) return;
            if (!_subscribedDbs.Contains(db))
            {
                db.ObjectModified += OnObjectModified;
                db.ObjectErased += OnObjectErased;
                _subscribedDbs.Add(db);
            }
            try
            {
                foreach (Document doc in Application.DocumentManager)
                {
                    if (doc.Database != db) continue;
                    if (_cmdHooked.Contains(doc)) continue;
                    doc.CommandEnded += OnCommandEnded;
                    doc.CommandCancelled += OnCommandEnded;
                    doc.CommandFailed += OnCommandEnded;
                    _cmdHooked.Add(doc);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only ids with a record are queued. Outside a command the rebuild waits for Idle; inside
        /// one, OnCommandEnded handles it once the command finishes.
        /// </summary>
        private static void OnObjectModified(object sender, ObjectEventArgs e)
        {
            try
            {
                if (_busy) return;
                if (!_records.ContainsKey(e.DBObject.ObjectId)) return;
                if (UndoInProgress(e.DBObject)) return;

                _pendingRebuild.Add(e.DBObject.ObjectId);
                string cip = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.CommandInProgress;
                if (string.IsNullOrEmpty(cip))
                    HookIdle();
            }
            catch { }
        }

        /// <summary>
        /// e.Erased is false for an unerase, so only real erasures are queued. A pending rebuild
        /// for the same id is dropped, since there is nothing left to rebuild.
        /// </summary>
        private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try
            {
                if (_busy) return;
                if (!_records.ContainsKey(e.DBObject.ObjectId)) return;
                if (UndoInProgress(e.DBObject)) return;

                if (e.Erased)
                {
                    _pendingRebuild.Remove(e.DBObject.ObjectId);
                    _pendingErase.Add(e.DBObject.ObjectId);
                    string cip = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.CommandInProgress;
                    if (string.IsNullOrEmpty(cip))
                        HookIdle();
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancelled and failed commands come here too. An undo-type command clears both queues and
        /// this drawing's in-memory records and reloads them with cleanDead: false. Xrecords whose
        /// polyline is erased at that moment are therefore kept in the drawing.
        /// </summary>
        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            Document doc = sender as Document;
            if (doc == null) return;
            try
            {
                if (IsUndoCmd(e.GlobalCommandName))
                {
                    _pendingRebuild.Clear();
                    _pendingErase.Clear();
                    foreach (var id in new List<ObjectId>(_records.Keys))
                        if (id.Database == doc.Database) _records.Remove(id);
                    PlmarkStore.LoadAll(doc.Database, cleanDead: false);
                    return;
                }
                ProcessPending(doc);
            }
            catch { }
        }

        private static void HookIdle()
        {
            // The flag stops the same handler from being added twice when several events fire
            // before Idle.
            if (_idleHooked) return;
            Application.Idle += OnIdle;
            _idleHooked = true;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Detached first, so the handler runs once per HookIdle. If a command is running, the
            // queue is left for OnCommandEnded.
            Application.Idle -= OnIdle;
            _idleHooked = false;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!string.IsNullOrEmpty(doc.CommandInProgress)) return;
            ProcessPending(doc);
        }

        /// <summary>
        /// Erasures run before rebuilds, and items that belong to other drawings stay queued. The
        /// document is locked because this runs from events and Idle, outside a command's own lock.
        /// </summary>
        private static void ProcessPending(Document doc)
        {
            if (_busy) return;
            if (_pendingRebuild.Count == 0 && _pendingErase.Count == 0) return;
            _busy = true;
            try
            {
                Database db = doc.Database;
                using (doc.LockDocument())
                {
                    foreach (var id in new List<ObjectId>(_pendingErase))
                    {
                        if (id.Database != db) continue;
                        EraseGenerated(db, id);
                        _records.Remove(id);
                        _pendingErase.Remove(id);
                    }

                    foreach (var id in new List<ObjectId>(_pendingRebuild))
                    {
                        if (id.Database != db) continue;
                        _pendingRebuild.Remove(id);
                        if (id.IsErased) continue;
                        RebuildOne(db, id);
                    }
                }
            }
            catch { }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Drops each point within 1e-6 of the previous kept point, then drops a final point that
        /// repeats the first. For example, (0,0),(0,0),(5,0),(0,0) becomes (0,0),(5,0).
        /// </summary>
        private static List<Point2d> DedupePts(List<Point2d> pts)
        {
            var res = new List<Point2d>();
            foreach (var p in pts)
            {
                if (res.Count > 0 && res[res.Count - 1].GetDistanceTo(p) <= 1e-6) continue;
                res.Add(p);
            }
            if (res.Count > 1 && res[0].GetDistanceTo(res[res.Count - 1]) < 1e-6)
                res.RemoveAt(res.Count - 1);
            return res;
        }

        private static bool PtsEqual(List<Point2d> a, List<Point2d> b)
        {
            // A null list counts as different, so a record without LastPoints is always rebuilt.
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].GetDistanceTo(b[i]) > 1e-6) return false;
            }
            return true;
        }

        /// <summary>
        /// Divides by the count, so callers must pass at least one point; GenerateMarkup returns
        /// early when n is 0.
        /// </summary>
        private static Point2d Centroid(List<Point2d> pts)
        {
            double sx = 0, sy = 0;
            foreach (Point2d p in pts) { sx += p.X; sy += p.Y; }
            return new Point2d(sx / pts.Count, sy / pts.Count);
        }

        private static Vector2d UnitVec(Point2d from, Point2d to)
        {
            Vector2d d = to - from;
            double len = d.Length;
            // A zero-length direction gives (1,0), so callers always get a usable unit vector.
            if (len <= 1e-9) return new Vector2d(1, 0);
            return d / len;
        }

        /// <summary>
        /// Only the four corners are tested, so a box can pass while one of its edges cuts through
        /// a concave notch of the polygon.
        /// </summary>
        private static bool BoxInsidePoly(Point2d[] box, List<Point2d> poly)
        {
            foreach (Point2d p in box)
            {
                if (!PointInPoly(p, poly)) return false;
            }
            return true;
        }

        /// <summary>
        /// Even-odd ray casting toward +X; the first condition ensures pi.Y differs from pj.Y
        /// before the division. The list is treated as closed, even for an open polyline.
        /// </summary>
        private static bool PointInPoly(Point2d q, List<Point2d> poly)
        {
            bool inside = false;
            int count = poly.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                Point2d pi = poly[i];
                Point2d pj = poly[j];
                if (((pi.Y > q.Y) != (pj.Y > q.Y)) && (q.X < (pj.X - pi.X) * (q.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Parallel or collinear segments give false. Both parameters must lie strictly inside
        /// (0.001, 0.999), so shared or touching endpoints do not count. For (0,0)-(2,0) against
        /// (1,-1)-(1,1): cross = 4, t = 0.5, u = 0.5, so the result is true.
        /// </summary>
        private static bool SegInt(Point2d p1, Point2d p2, Point2d p3, Point2d p4)
        {
            Vector2d d1 = p2 - p1;
            Vector2d d2 = p4 - p3;
            double cross = d1.X * d2.Y - d1.Y * d2.X;

            if (Math.Abs(cross) < 1e-8) return false;

            Vector2d diff = p3 - p1;
            double t = (diff.X * d2.Y - diff.Y * d2.X) / cross;
            double u = (diff.X * d1.Y - diff.Y * d1.X) / cross;

            return (t > 1e-3 && t < 1.0 - 1e-3 && u > 1e-3 && u < 1.0 - 1e-3);
        }

        /// <summary>
        /// Separating-axis test for convex shapes. A two-point array acts as a segment, and shapes
        /// that only touch count as overlapping because the test uses strict comparisons.
        /// </summary>
        private static bool PolyOverlap(Point2d[] a, Point2d[] b)
        {
            return !HasSeparatingAxis(a, b) && !HasSeparatingAxis(b, a);
        }

        /// <summary>
        /// Uses each edge normal of a as an axis and skips degenerate edges. The normals are not
        /// normalised, which does not matter because both shapes are projected onto the same axis.
        /// </summary>
        private static bool HasSeparatingAxis(Point2d[] a, Point2d[] b)
        {
            int n = a.Length;
            for (int i = 0; i < n; i++)
            {
                var p0 = a[i];
                Vector2d edge = a[(i + 1) % n] - p0;
                if (edge.Length < 1e-9) continue;
                Vector2d axis = new Vector2d(-edge.Y, edge.X);

                double aMin = double.MaxValue, aMax = double.MinValue;
                foreach (var p in a)
                {
                    double proj = p.X * axis.X + p.Y * axis.Y;
                    if (proj < aMin) aMin = proj;
                    if (proj > aMax) aMax = proj;
                }
                double bMin = double.MaxValue, bMax = double.MinValue;
                foreach (var p in b)
                {
                    double proj = p.X * axis.X + p.Y * axis.Y;
                    if (proj < bMin) bMin = proj;
                    if (proj > bMax) bMax = proj;
                }
                if (aMax < bMin || bMax < aMin) return true;
            }
            return false;
        }

        private static int GetIntDefault(Editor ed, string msg, int def)
        {
            // AllowNone lets Enter return the default; Esc and any other non-OK status also return
            // it.
            PromptIntegerOptions pio = new PromptIntegerOptions(msg) { AllowNone = true };
            PromptIntegerResult pir = ed.GetInteger(pio);
            if (pir.Status != PromptStatus.OK) return def;
            return pir.Value;
        }

        private static double GetDoubleDefault(Editor ed, string msg, double def)
        {
            // Same rule as GetIntDefault: any non-OK result, including Enter, gives the default
            // value.
            PromptDoubleOptions pdo = new PromptDoubleOptions(msg) { AllowNone = true };
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status != PromptStatus.OK) return def;
            return pdr.Value;
        }

        // ==================== XRecord persistence ====================
        private static class PlmarkStore
        {
            /// <summary>
            /// Every marked polyline gets one Xrecord in this dictionary under the named objects
            /// dictionary, keyed by the polyline handle as a hex string.
            /// </summary>
            private const string RootDictName = "ZENROZO_PLMARK";

            /// <summary>
            /// Creates the dictionary when it is missing, even for read-only callers, so a LoadAll
            /// on a fresh drawing adds an empty one.
            /// </summary>
            private static DBDictionary Root(Transaction tr, Database db, bool forWrite)
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(RootDictName))
                {
                    nod.UpgradeOpen();
                    var d = new DBDictionary();
                    nod.SetAt(RootDictName, d);
                    tr.AddNewlyCreatedDBObject(d, true);
                }
                return (DBDictionary)tr.GetObject(nod.GetAt(RootDictName),
                                                 forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
            }

            /// <summary>
            /// Group codes hold, in order: 300 handle, 301 title, 302 style, 40 height, 90
            /// precision, then one 303 per generated entity handle. An existing entry is removed
            /// and erased, then replaced by a new Xrecord. Any failure is ignored, leaving only the
            /// in-memory record.
            /// </summary>
            public static void Save(Database db, ObjectId polyId, MarkRecord rec)
            {
                if (polyId.IsNull || rec == null) return;
                try
                {
                    string key = polyId.Handle.ToString();
                    var vals = new List<TypedValue>
                    {
                        new TypedValue(300, key),
                        new TypedValue(301, rec.Title ?? string.Empty),
                        new TypedValue(302, rec.Style ?? string.Empty),
                        new TypedValue(40, rec.Height),
                        new TypedValue(90, rec.Prec),
                    };
                    foreach (var g in rec.Generated)
                        if (!g.IsNull) vals.Add(new TypedValue(303, g.Handle.ToString()));

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var dict = Root(tr, db, forWrite: true);
                        if (dict.Contains(key))
                        {
                            var old = dict.GetAt(key);
                            dict.Remove(key);
                            tr.GetObject(old, OpenMode.ForWrite).Erase();
                        }
                        var xr = new Xrecord { Data = new ResultBuffer(vals.ToArray()) };
                        dict.SetAt(key, xr);
                        tr.AddNewlyCreatedDBObject(xr, true);
                        tr.Commit();
                    }
                }
                catch { }
            }

            public static void Remove(Database db, ObjectId polyId)
            {
                // Removing a key that does not exist changes nothing; errors are ignored.
                if (polyId.IsNull) return;
                try
                {
                    string key = polyId.Handle.ToString();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var dict = Root(tr, db, forWrite: true);
                        if (dict.Contains(key))
                        {
                            var old = dict.GetAt(key);
                            dict.Remove(key);
                            tr.GetObject(old, OpenMode.ForWrite).Erase();
                        }
                        tr.Commit();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Returns the number of records added. Polylines already in _records are left
            /// untouched and not counted. Entries whose handle does not resolve, or whose object is
            /// erased or not a polyline, are collected as dead and deleted afterwards when
            /// cleanDead is set. On an exception it returns early, skips that cleanup, and keeps
            /// any records already added.
            /// </summary>
            public static int LoadAll(Database db, bool cleanDead = true)
            {
                int restored = 0;
                var deadKeys = new List<string>();
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var dict = Root(tr, db, forWrite: false);
                        foreach (DBDictionaryEntry entry in dict)
                        {
                            if (!(tr.GetObject(entry.Value, OpenMode.ForRead) is Xrecord xr)) continue;
                            if (xr.Data == null) continue;

                            string key = null, title = null, style = null;
                            double height = 0;
                            int prec = 3;
                            var genStrs = new List<string>();
                            foreach (TypedValue tv in xr.Data)
                            {
                                switch (tv.TypeCode)
                                {
                                    case 300: key = tv.Value as string; break;
                                    case 301: title = tv.Value as string; break;
                                    case 302: style = tv.Value as string; break;
                                    // Convert accepts whichever numeric type the stored value
                                    // holds.
                                    case 40: height = Convert.ToDouble(tv.Value); break;
                                    case 90: prec = Convert.ToInt32(tv.Value); break;
                                    case 303: genStrs.Add(tv.Value as string); break;
                                }
                            }

                            if (!TryId(db, key, out ObjectId polyId) || polyId.IsErased)
                            {
                                deadKeys.Add(entry.Key);
                                continue;
                            }
                            var poly = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
                            if (poly == null) { deadKeys.Add(entry.Key); continue; }

                            if (_records.ContainsKey(polyId)) continue;

                            var gens = new List<ObjectId>();
                            // Generated handles that no longer resolve are dropped, so
                            // EraseGenerated only sees ids that exist.
                            foreach (string gs in genStrs)
                                if (TryId(db, gs, out ObjectId id)) gens.Add(id);

                            var pts = new List<Point2d>();
                            for (int i = 0; i < poly.NumberOfVertices; i++) pts.Add(poly.GetPoint2dAt(i));

                            // LastPoints takes the polyline's current vertices, so a later edit is
                            // compared with the geometry at load time. A height of 1e-9 or less
                            // becomes 2.5, and a precision outside 0..3 becomes 3.
                            var rec = new MarkRecord
                            {
                                Height = height > 1e-9 ? height : 2.5,
                                Style = style,
                                Title = title,
                                Prec = (prec < 0 || prec > 3) ? 3 : prec,
                                Generated = gens,
                                LastPoints = DedupePts(pts)
                            };
                            _records[polyId] = rec;
                            restored++;
                        }
                        tr.Commit();
                    }
                }
                catch
                {
                    return restored;
                }

                if (cleanDead)
                    foreach (string k in deadKeys) RemoveByKey(db, k);
                return restored;
            }

            /// <summary>
            /// Each dead key is removed in its own transaction, so one failure does not block the
            /// others.
            /// </summary>
            private static void RemoveByKey(Database db, string key)
            {
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var dict = Root(tr, db, forWrite: true);
                        if (dict.Contains(key))
                        {
                            var old = dict.GetAt(key);
                            dict.Remove(key);
                            tr.GetObject(old, OpenMode.ForWrite).Erase();
                        }
                        tr.Commit();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Parses the hex handle text written by Save. A handle that is not in the database
            /// returns false, and malformed text is caught and also returns false.
            /// </summary>
            private static bool TryId(Database db, string handleStr, out ObjectId id)
            {
                id = ObjectId.Null;
                if (string.IsNullOrWhiteSpace(handleStr)) return false;
                try
                {
                    Handle h = new Handle(Convert.ToInt64(handleStr, 16));
                    return db.TryGetObjectId(h, out id);
                }
                catch { return false; }
            }
        }
    }
}
