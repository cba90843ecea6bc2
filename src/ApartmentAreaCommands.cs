/*
 * Computes the areas of flats, their rooms and common areas (МОП) from closed lightweight
 * polylines whose layer names follow a scheme, labels them with MText, and redraws the labels when
 * a tracked polyline changes. Run takes a selection and a text height, drops earlier markups that
 * share any of those polylines, builds the labels and summary, stores the markup and subscribes to
 * the drawing's events. ObjectModified and ObjectErased events queue the affected markups in
 * _pending. A queue is processed when a command ends, or on the next Idle when no command is
 * running, and each queued markup is erased and rebuilt. The static _busy flag is set while this
 * code edits the drawing, so its own edits are not queued and processing cannot re-enter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    /// <summary>
    /// Квартирография: площади квартир, помещений и МОП по именам слоёв замкнутых полилиний
    /// ({этаж}_{номер}-кв.[_название], ..._балкон x1/3, ..._лоджия x2/3, слой со словом МОП).
    /// Разметка пересчитывается целиком, когда отслеживаемая полилиния изменена или удалена.
    /// </summary>
    public class ApartmentAreaCommands
    {
        public const string HelpDescription = "Подсчёт площадей квартир/помещений/МОП по схеме имён слоёв (этаж_номер-кв., этаж_номер-кв._название, ..._балкон x1/3, ..._лоджия x2/3)";
        public const string HelpCommands = "КВАРТИРОГРАФИЯ, КВПЛОЩ, APARTMENTAREA";

        public static void PrintLoadMessage(Editor ed)
        {
            // With a null editor the ?. operator skips the message.
            ed?.WriteMessage($"\nЗагружено: {HelpDescription}. Команды: {HelpCommands}");
        }

        // {этаж}_{номер}-кв.[_{название}]; the flat is the prefix up to and including "-кв.".
        private static readonly Regex FlatLayer = new Regex(@"^(?<key>(?<floor>[^_]+)_(?<no>.+?)-кв\.)(?:_(?<name>.*))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>One closed polyline and what its layer name says about it.</summary>
        internal sealed class Room
        {
            /// <summary>
            /// Used to highlight the polyline and to name it by handle in overlap warnings.
            /// </summary>
            public ObjectId Id;
            public string Layer = "";
            /// <summary>
            /// Vertices as Ring returns them: consecutive duplicates and a repeated closing vertex
            /// removed.
            /// </summary>
            public List<Point2d> Ring = new List<Point2d>();
            /// <summary>
            /// The unweighted absolute area of the polyline; the balcony and loggia factors are
            /// applied only in FlatArea.
            /// </summary>
            public double Area;
            /// <summary>"1_1-кв." for a flat's room; "" for МОП.</summary>
            public string FlatKey = "";
            /// <summary>
            /// The number part of the key, e.g. "15" for "2_15-кв.", shown as "15-я кв.".
            /// </summary>
            public string FlatNo = "";
            /// <summary>The room's name ("" when the layer has none).</summary>
            public string Name = "";
            /// <summary>1, or 1/3 for a balcony, 2/3 for a loggia.</summary>
            public double Factor = 1.0;
            /// <summary>
            /// Set only when the layer fails the flat scheme but contains МОП; such rooms keep an
            /// empty FlatKey and are labelled one by one.
            /// </summary>
            public bool Mop;
        }

        /// <summary>One run's markup: the tracked polylines, the labels drawn for them, the height.</summary>
        private sealed class Markup
        {
            /// <summary>
            /// A markup belongs to one drawing; ProcessPending rebuilds only the markups of the
            /// document it is given.
            /// </summary>
            public Database Db;
            /// <summary>
            /// The selected ids; Build drops erased ones, and a markup whose list becomes empty is
            /// discarded.
            /// </summary>
            public List<ObjectId> Polys = new List<ObjectId>();
            /// <summary>
            /// The MText ids from the last Build, which EraseLabels removes before the next
            /// rebuild.
            /// </summary>
            public List<ObjectId> Labels = new List<ObjectId>();
            /// <summary>
            /// Kept so a recompute draws labels at the height the user chose.
            /// </summary>
            public double Height;
        }

        /// <summary>
        /// Every live markup of every open drawing.
        /// </summary>
        private static readonly List<Markup> _markups = new List<Markup>();
        /// <summary>
        /// A set, so many events on one markup queue it only once.
        /// </summary>
        private static readonly HashSet<Markup> _pending = new HashSet<Markup>();
        /// <summary>
        /// Databases that already have the two object handlers attached, so each is hooked once.
        /// </summary>
        private static readonly HashSet<Database> _subscribedDbs = new HashSet<Database>();
        /// <summary>
        /// Documents that already have the three command handlers attached.
        /// </summary>
        private static readonly HashSet<Document> _cmdHooked = new HashSet<Document>();
        /// <summary>
        /// True while labels are erased or drawn; Queue ignores events then and ProcessPending
        /// returns at once.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Guards against attaching OnIdle twice.
        /// </summary>
        private static bool _idleHooked;

        [CommandMethod("КВАРТИРОГРАФИЯ")]
        [CommandMethod("КВПЛОЩ")]
        [CommandMethod("APARTMENTAREA")]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var so = new PromptSelectionOptions { MessageForAdding = "\nВыберите полилинии помещений и МОП: " };
            // The filter keeps only LWPOLYLINE entities, which Build opens as Polyline.
            PromptSelectionResult sel = ed.GetSelection(so, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") }));
            if (sel.Status != PromptStatus.OK) return;

            var hOpt = new PromptDoubleOptions("\nВысота текста подписей <0.2>: ")
            {
                AllowNone = true, AllowNegative = false, AllowZero = false,
                DefaultValue = 0.2, UseDefaultValue = true,
            };
            PromptDoubleResult hr = ed.GetDouble(hOpt);
            // Enter returns None and takes the default; Esc or any other status cancels the
            // command.
            if (hr.Status != PromptStatus.OK && hr.Status != PromptStatus.None) return;
            double h = hr.Status == PromptStatus.OK ? hr.Value : 0.2;

            var mk = new Markup { Db = db, Height = h, Polys = sel.Value.GetObjectIds().ToList() };
            // Set before old labels are erased, so their erase events are not queued.
            _busy = true;
            try
            {
                // A polyline belongs to one markup only: an earlier markup sharing any of the
                // selected polylines is removed with its labels.
                foreach (Markup old in _markups.Where(m => m.Db == db && m.Polys.Intersect(mk.Polys).Any()).ToList())
                {
                    // The old markup also leaves _pending, so it is not rebuilt later.
                    EraseLabels(old);
                    _markups.Remove(old);
                    _pending.Remove(old);
                }
                Build(ed, mk, true);
            }
            finally { _busy = false; }

            // Stored only after Build, which has already dropped erased ids from mk.Polys.
            _markups.Add(mk);
            // Safe to repeat: handlers are attached once per database and per document.
            Subscribe(db);
        }

        /// <summary>
        /// Reads the markup's live polylines, draws its labels and writes the summary (full) or a
        /// one-line note (a recompute). Overlapping rooms are highlighted and named in a warning.
        /// </summary>
        private static void Build(Editor ed, Markup mk, bool full)
        {
            Database db = mk.Db;
            var rooms = new List<Room>();
            int notClosed = 0, otherLayer = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Deleted polylines leave the markup here, so it shrinks as the user erases them.
                mk.Polys.RemoveAll(id => id.IsNull || id.IsErased);
                foreach (ObjectId id in mk.Polys)
                {
                    // Objects that are not polylines are skipped and not counted in any message.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Polyline pl)) continue;
                    var ring = Ring(pl);
                    if (ring == null) { notClosed++; continue; }
                    Room r = Classify(pl.Layer);
                    if (r == null) { otherLayer++; continue; }
                    // Math.Abs keeps the stored area non-negative whatever sign pl.Area has.
                    r.Id = id; r.Ring = ring; r.Area = Math.Abs(pl.Area);
                    rooms.Add(r);
                }

                // Overlaps are checked over all rooms, МОП included.
                var overlaps = FindOverlaps(rooms);
                foreach (var (a, b) in overlaps)
                    foreach (Room r in new[] { a, b })
                        ((Entity)tr.GetObject(r.Id, OpenMode.ForRead)).Highlight();

                // The labels are drawn in the same transaction and their ids replace the markup's
                // list for the next EraseLabels.
                mk.Labels = DrawLabels(tr, db, rooms, mk.Height);
                tr.Commit();

                // Keys are grouped ignoring case, so rooms on "1_1-кв." and "1_1-КВ." form one
                // flat.
                var flats = rooms.Where(r => !r.Mop).GroupBy(r => r.FlatKey, StringComparer.OrdinalIgnoreCase).ToList();
                int mop = rooms.Count(r => r.Mop);
                if (full)
                {
                    // The room count includes balconies and loggias, everything that is not МОП.
                    ed.WriteMessage($"\nКвартирография: квартир {flats.Count}, помещений {rooms.Count - mop}, МОП {mop}.");
                    foreach (var f in flats)
                        ed.WriteMessage($"\n  {f.Key} помещений {f.Count()}, площадь {F(FlatArea(f))}");
                    // The МОП area is a plain sum, without factors.
                    if (mop > 0) ed.WriteMessage($"\n  МОП: площадь {F(rooms.Where(r => r.Mop).Sum(r => r.Area))}");
                    if (notClosed > 0) ed.WriteMessage($"\n  ! Пропущено незамкнутых полилиний: {notClosed}.");
                    if (otherLayer > 0) ed.WriteMessage($"\n  ! Пропущено полилиний на слоях не по схеме: {otherLayer}.");
                }
                else
                {
                    // A recompute does not report skipped polylines; overlap warnings below are
                    // printed in both modes.
                    ed.WriteMessage($"\nКвартирография пересчитана: квартир {flats.Count}, МОП {mop}.");
                }
                foreach (var (a, b) in overlaps)
                    ed.WriteMessage($"\n  ! ВНИМАНИЕ: помещения перекрываются - «{a.Layer}» ({a.Id.Handle}) и «{b.Layer}» ({b.Id.Handle}). Площади в таком чертеже считать нельзя.");
            }
        }

        /// <summary>Parses a layer name; null when it follows neither the flat scheme nor МОП.</summary>
        internal static Room Classify(string layer)
        {
            // Example: "2_15-кв._балкон" gives key "2_15-кв.", number "15", name "балкон" and
            // factor 1/3; "2_15-кв." gives name "" and factor 1. The floor part cannot contain
            // "_".
            Match m = FlatLayer.Match(layer ?? "");
            if (m.Success)
            {
                // The name is trimmed and compared ignoring case, so "Лоджия " still gets 2/3.
                string name = m.Groups["name"].Success ? m.Groups["name"].Value.Trim() : "";
                double k = name.Equals("балкон", StringComparison.OrdinalIgnoreCase) ? 1.0 / 3.0
                    : name.Equals("лоджия", StringComparison.OrdinalIgnoreCase) ? 2.0 / 3.0 : 1.0;
                return new Room { Layer = layer, FlatKey = m.Groups["key"].Value, FlatNo = m.Groups["no"].Value, Name = name, Factor = k };
            }
            // Tried only after the flat scheme fails, so a flat layer that contains МОП stays a
            // flat room.
            if ((layer ?? "").IndexOf("МОП", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Room { Layer = layer, Mop = true, Name = "МОП" };
            return null;
        }

        /// <summary>A flat's area: every room, the balcony and the loggia with their factors.</summary>
        internal static double FlatArea(IEnumerable<Room> flatRooms) => flatRooms.Sum(r => r.Area * r.Factor);

        /// <summary>
        /// Two decimals with a dot in every culture, e.g. 12.5 gives "12.50".
        /// </summary>
        private static string F(double v) => v.ToString("F2", CultureInfo.InvariantCulture);

        /// <summary>Vertices of a closed polyline (or one ending on its start); null when open.</summary>
        private static List<Point2d> Ring(Polyline pl)
        {
            var pts = new List<Point2d>();
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d p = pl.GetPoint2dAt(i);
                // Consecutive vertices closer than 1e-9 are merged.
                if (pts.Count == 0 || pts[^1].GetDistanceTo(p) > 1e-9) pts.Add(p);
            }
            // A last vertex lying on the first one counts as closing the ring even when the Closed
            // flag is off.
            bool endsOnStart = pts.Count > 2 && pts[0].GetDistanceTo(pts[^1]) <= 1e-9;
            if (endsOnStart) pts.RemoveAt(pts.Count - 1);
            // Bulges are not read: the ring is the chord polygon, used for placement and overlap
            // tests, while the area comes from pl.Area.
            if (!pl.Closed && !endsOnStart) return null;
            // Fewer than three distinct vertices also gives null, counted in Build as not closed.
            return pts.Count >= 3 ? pts : null;
        }

        /// <summary>
        /// Named rooms: the name and the area under it, inside the contour at its lower left.
        /// Each flat: "{номер}-я кв." and the flat's area at the centre of its largest polyline.
        /// МОП: "МОП" and the area at the centre. Every label goes on its polyline's layer.
        /// </summary>
        private static List<ObjectId> DrawLabels(Transaction tr, Database db, List<Room> rooms, double h)
        {
            var ids = new List<ObjectId>();
            // Labels go into the current space, which may be paper space.
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // The named style when the drawing has it, else the drawing's current text style.
            ObjectId style = tst.Has(zenroZoStyles.TextStyleName) ? tst[zenroZoStyles.TextStyleName] : db.Textstyle;

            void Put(string l1, string l2, Point2d at, AttachmentPoint attach, string layer)
            {
                var mt = new MText();
                mt.SetDatabaseDefaults(db);
                // "\P" is the MText paragraph break, so each label has two lines.
                mt.Contents = l1 + "\\P" + l2;
                mt.TextHeight = h;
                mt.TextStyleId = style;
                mt.Attachment = attach;
                mt.Location = new Point3d(at.X, at.Y, 0);
                mt.Layer = layer;
                ms.AppendEntity(mt);
                tr.AddNewlyCreatedDBObject(mt, true);
                ids.Add(mt.ObjectId);
            }

            // Unnamed flat rooms get no label of their own; they only add to the flat's total.
            foreach (Room r in rooms.Where(r => !r.Mop && r.Name.Length > 0))
            {
                string area = F(r.Area);
                // A rough width: longest line × height × 0.68; "лоджия" with "4.20" at h 0.2 gives
                // 6 × 0.2 × 0.68 = 0.816.
                double w = Math.Max(r.Name.Length, area.Length) * h * 0.68;
                Put(r.Name, area, LowerLeftInside(r.Ring, w, h * 2.8, h), AttachmentPoint.TopLeft, r.Layer);
            }
            foreach (var flat in rooms.Where(r => !r.Mop).GroupBy(r => r.FlatKey, StringComparer.OrdinalIgnoreCase))
            {
                // On equal areas the stable sort keeps the earlier room in selection order.
                Room largest = flat.OrderByDescending(r => r.Area).First();
                Put(largest.FlatNo + "-я кв.", F(FlatArea(flat)), CentreInside(largest.Ring), AttachmentPoint.MiddleCenter, largest.Layer);
            }
            // Each МОП polyline is labelled separately; МОП rooms are never grouped.
            foreach (Room r in rooms.Where(r => r.Mop))
                Put("МОП", F(r.Area), CentreInside(r.Ring), AttachmentPoint.MiddleCenter, r.Layer);
            return ids;
        }

        /// <summary>
        /// The top-left corner of a w x hgt label box lying wholly inside the ring, searched row by
        /// row from the bottom and from the left. When no box fits, a point inside the ring.
        /// </summary>
        internal static Point2d LowerLeftInside(List<Point2d> ring, double w, double hgt, double h)
        {
            double minX = ring.Min(p => p.X), minY = ring.Min(p => p.Y), maxX = ring.Max(p => p.X), maxY = ring.Max(p => p.Y);
            // The step is at least half the text height, or 1/200 of the larger extent; a 10 × 6
            // ring at h 0.2 gives max(0.1, 0.05) = 0.1.
            double step = Math.Max(h * 0.5, Math.Max(maxX - minX, maxY - minY) / 200.0);
            double pad = h * 0.5;
            for (double y = minY + pad; y + hgt <= maxY; y += step)
                for (double x = minX + pad; x + w <= maxX; x += step)
                {
                    var box = new[] { new Point2d(x, y), new Point2d(x + w, y), new Point2d(x + w, y + hgt), new Point2d(x, y + hgt) };
                    // Three tests: all corners strictly inside, no ring vertex inside the box (a
                    // notch), and no edge crossing through the box.
                    if (box.All(p => StrictlyInside(p, ring)) && !ring.Any(p => p.X > x && p.X < x + w && p.Y > y && p.Y < y + hgt)
                        && !EdgesCross(box.ToList(), ring))
                        return new Point2d(x, y + hgt);
                }
            // No position fitted, e.g. a room narrower than the label.
            return CentreInside(ring);
        }

        /// <summary>The area centroid when it lies inside the ring; else the middle of the first
        /// inside span of the horizontal line through the middle of the ring's extents.</summary>
        internal static Point2d CentreInside(List<Point2d> ring)
        {
            // Shoelace sums: a is twice the signed area. For the square (0,0),(2,0),(2,2),(0,2), a
            // = 8, cx = cy = 24, centroid (1,1).
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point2d p = ring[i], q = ring[(i + 1) % ring.Count];
                double c = p.X * q.Y - q.X * p.Y;
                a += c; cx += (p.X + q.X) * c; cy += (p.Y + q.Y) * c;
            }
            // A ring of zero area has no centroid, so the fallback is used.
            if (Math.Abs(a) > 1e-12)
            {
                var g = new Point2d(cx / (3 * a), cy / (3 * a));
                // The centroid of an L- or U-shaped room can fall outside it.
                if (StrictlyInside(g, ring)) return g;
            }
            double ym = (ring.Min(p => p.Y) + ring.Max(p => p.Y)) / 2.0;
            var xs = new List<double>();
            for (int i = 0; i < ring.Count; i++)
            {
                Point2d p = ring[i], q = ring[(i + 1) % ring.Count];
                // The half-open test skips horizontal edges, so the division never has a zero
                // denominator.
                if ((p.Y > ym) != (q.Y > ym)) xs.Add(p.X + (ym - p.Y) * (q.X - p.X) / (q.Y - p.Y));
            }
            xs.Sort();
            // Sorted crossings: the first two bound an inside span; with fewer than two the first
            // vertex is returned.
            return xs.Count >= 2 ? new Point2d((xs[0] + xs[1]) / 2.0, ym) : ring[0];
        }

        /// <summary>
        /// Pairs of rooms whose insides overlap. Rooms that only share walls or corners do not:
        /// the test is a proper crossing of edges, or a vertex, an edge middle or an inner point
        /// of one room strictly inside the other.
        /// </summary>
        internal static List<(Room, Room)> FindOverlaps(List<Room> rooms)
        {
            // Each unordered pair is tested once, so the cost grows with the square of the room
            // count.
            var res = new List<(Room, Room)>();
            for (int i = 0; i < rooms.Count; i++)
                for (int j = i + 1; j < rooms.Count; j++)
                    if (Overlap(rooms[i].Ring, rooms[j].Ring)) res.Add((rooms[i], rooms[j]));
            return res;
        }

        private static bool Overlap(List<Point2d> a, List<Point2d> b)
        {
            // Bounding boxes that only touch (<=) cannot overlap.
            if (a.Max(p => p.X) <= b.Min(p => p.X) || b.Max(p => p.X) <= a.Min(p => p.X)
                || a.Max(p => p.Y) <= b.Min(p => p.Y) || b.Max(p => p.Y) <= a.Min(p => p.Y)) return false;
            if (EdgesCross(a, b)) return true;
            foreach (var (p, q) in new[] { (a, b), (b, a) })
            {
                // Points lying on the other ring's boundary are not strictly inside, so shared
                // walls do not count.
                if (p.Any(v => StrictlyInside(v, q))) return true;
                for (int i = 0; i < p.Count; i++)
                {
                    // Edge midpoints catch overlaps whose vertices all lie on the other ring's
                    // boundary.
                    Point2d m = new Point2d((p[i].X + p[(i + 1) % p.Count].X) / 2.0, (p[i].Y + p[(i + 1) % p.Count].Y) / 2.0);
                    if (StrictlyInside(m, q)) return true;
                }
                // An inner point catches identical rings, where every vertex and midpoint lies on
                // the boundary.
                if (StrictlyInside(CentreInside(p), q)) return true;
            }
            return false;
        }

        private static bool EdgesCross(List<Point2d> a, List<Point2d> b)
        {
            static double Cross(Point2d o, Point2d p, Point2d q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
            for (int i = 0; i < a.Count; i++)
                for (int j = 0; j < b.Count; j++)
                {
                    Point2d p1 = a[i], p2 = a[(i + 1) % a.Count], p3 = b[j], p4 = b[(j + 1) % b.Count];
                    // Each d is the side of a point relative to the other segment, taken from the
                    // sign of a cross product.
                    double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
                    const double e = 1e-9;
                    // Both pairs must be on strictly opposite sides beyond e, so touching,
                    // collinear or endpoint-on-edge cases are not crossings.
                    if (((d1 > e && d2 < -e) || (d1 < -e && d2 > e)) && ((d3 > e && d4 < -e) || (d3 < -e && d4 > e))) return true;
                }
            return false;
        }

        /// <summary>Inside the ring and farther than 1e-6 from its boundary.</summary>
        private static bool StrictlyInside(Point2d pt, List<Point2d> ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Point2d a = ring[i], b = ring[j];
                Vector2d ab = b - a;
                // t is the clamped projection onto edge a–b; a zero-length edge uses a itself.
                double t = ab.Length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (pt - a).DotProduct(ab) / ab.DotProduct(ab)));
                // Within 1e-6 of any edge the point counts as on the wall, not inside.
                if ((a + ab * t).GetDistanceTo(pt) <= 1e-6) return false;
                // Even-odd ray casting; the division only runs when a.Y and b.Y differ.
                if ((a.Y > pt.Y) != (b.Y > pt.Y) && pt.X < (b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        // ---------------- recompute when a tracked polyline changes ----------------

        private static void Subscribe(Database db)
        {
            // HashSet.Add returns false when the database is already hooked.
            if (_subscribedDbs.Add(db))
            {
                db.ObjectModified += OnObjectModified;
                db.ObjectErased += OnObjectErased;
            }
            // Every open document on this database gets the handlers; cancelled and failed
            // commands are handled like ended ones.
            foreach (Document doc in Application.DocumentManager)
            {
                if (doc.Database != db || !_cmdHooked.Add(doc)) continue;
                doc.CommandEnded += OnCommandEnded;
                doc.CommandCancelled += OnCommandEnded;
                doc.CommandFailed += OnCommandEnded;
            }
        }

        private static void Queue(ObjectId id)
        {
            // Events raised by this code's own edits are ignored.
            if (_busy) return;
            // Only polyline ids are tracked, so changes to the labels queue nothing.
            foreach (Markup m in _markups.Where(m => m.Polys.Contains(id))) _pending.Add(m);
            // With no command running, e.g. an edit from outside a command, the queue is processed
            // on the next Idle; otherwise CommandEnded handles it.
            if (_pending.Count > 0 && string.IsNullOrEmpty(Application.DocumentManager.MdiActiveDocument?.CommandInProgress) && !_idleHooked)
            {
                Application.Idle += OnIdle;
                _idleHooked = true;
            }
        }

        private static void OnObjectModified(object sender, ObjectEventArgs e)
        {
            // Exceptions are swallowed so none leaves the event handler.
            try { Queue(e.DBObject.ObjectId); } catch { }
        }

        private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try { Queue(e.DBObject.ObjectId); } catch { }
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            // Only markups of the sending document are rebuilt.
            if (sender is Document doc) ProcessPending(doc);
        }

        private static void OnIdle(object? sender, EventArgs e)
        {
            // The handler detaches itself first, so it runs once per hook.
            Application.Idle -= OnIdle;
            _idleHooked = false;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // If a command has started meanwhile, nothing runs here; its CommandEnded processes
            // the queue.
            if (doc != null && string.IsNullOrEmpty(doc.CommandInProgress)) ProcessPending(doc);
        }

        /// <summary>Each queued markup of this drawing is erased and drawn again as a whole.</summary>
        private static void ProcessPending(Document doc)
        {
            // Guards against re-entry while a rebuild is drawing.
            if (_busy || _pending.Count == 0) return;
            _busy = true;
            try
            {
                // Idle and command events run outside a command, so the document is locked before
                // its database is edited.
                using (doc.LockDocument())
                    foreach (Markup mk in _pending.Where(m => m.Db == doc.Database).ToList())
                    {
                        // Removed before the rebuild, so a markup whose rebuild throws is not
                        // retried.
                        _pending.Remove(mk);
                        EraseLabels(mk);
                        Build(doc.Editor, mk, false);
                        // A markup with no polylines left is discarded; its labels are already
                        // erased.
                        if (mk.Polys.Count == 0) _markups.Remove(mk);
                    }
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\n[zenroZo] Квартирография не пересчитана: " + ex.Message); }
            finally { _busy = false; }
        }

        /// <summary>
        /// The markup's database is used, which may belong to a document other than the active one.
        /// </summary>
        private static void EraseLabels(Markup mk)
        {
            using (Transaction tr = mk.Db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in mk.Labels)
                    if (!id.IsNull && !id.IsErased) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            // Cleared so a second call erases nothing.
            mk.Labels.Clear();
        }
    }
}
