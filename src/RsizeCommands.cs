using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    /// <summary>
    /// Коробки: размеры прямоугольных/квадратных полилиний, проставленные выносками. Место
    /// каждой выноски подбирается так, чтобы подпись не наезжала на объекты и на другие подписи.
    /// </summary>
    public class RsizeCommands
    {
        public const string HelpDescription = "Простановка размеров выносками для прямоугольных/квадратных полилиний";
        public const string HelpCommands = "КОРОБКИ, RSIZE";

        public static void PrintLoadMessage(Editor ed)
        {
            // A null editor prints nothing.
            ed?.WriteMessage($"\nЗагружено: {HelpDescription}. Команды: {HelpCommands}");
        }

        /// <summary>Label boxes and obstacle boxes are axis-aligned rectangles in plan.</summary>
        internal readonly struct Box
        {
            public readonly double X0, Y0, X1, Y1;
            public Box(double x0, double y0, double x1, double y1) { X0 = Math.Min(x0, x1); Y0 = Math.Min(y0, y1); X1 = Math.Max(x0, x1); Y1 = Math.Max(y0, y1); }
            public bool Overlaps(Box b) => X0 < b.X1 && b.X0 < X1 && Y0 < b.Y1 && b.Y0 < Y1;
            public bool Contains(Point2d p) => p.X > X0 && p.X < X1 && p.Y > Y0 && p.Y < Y1;
        }

        [CommandMethod("КОРОБКИ")]
        [CommandMethod("RSIZE")]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var so = new PromptSelectionOptions { MessageForAdding = "\nВыберите прямоугольные полилинии: " };
            PromptSelectionResult sel = ed.GetSelection(so, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") }));
            if (sel.Status != PromptStatus.OK) return;

            var hOpt = new PromptDoubleOptions("\nВысота текста <0.25>: ")
            {
                AllowNone = true, AllowNegative = false, AllowZero = false,
                DefaultValue = 0.25, UseDefaultValue = true,
            };
            PromptDoubleResult hr = ed.GetDouble(hOpt);
            if (hr.Status != PromptStatus.OK && hr.Status != PromptStatus.None) return;
            double h = hr.Status == PromptStatus.OK ? hr.Value : 0.25;

            int placed = 0, skipped = 0, crowded = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var boxes = new List<(ObjectId Id, Point2d[] Corners, string Layer)>();
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    Point2d[] c = pl == null ? null : RectangleCorners(pl);
                    if (c == null) { skipped++; continue; }
                    boxes.Add((id, c, pl.Layer));
                }

                // Everything already in the space is an obstacle: curves by their segments, other
                // objects by their extents. Each placed label is added as it is placed.
                var segs = new List<(Point2d A, Point2d B)>();
                var solids = new List<Box>();
                foreach (ObjectId id in ms)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    CollectObstacle(tr, e, segs, solids);
                }

                int decimals = Math.Max(0, Math.Min(8, db.Luprec));
                foreach (var b in boxes)
                {
                    string label = SizeLabel(b.Corners, decimals);
                    if (!TryPlace(b.Corners, label, h, segs, solids, out Point2d arrow, out Point2d landing, out bool right, out Box textBox))
                        crowded++;
                    Point2d textAt = new Point2d(textBox.X0, textBox.Y1);
                    zenroZoLeaders.CreateLeader(tr, ms, arrow, landing, label, h, b.Layer,
                        growRight: right, textLocation: textAt);
                    solids.Add(textBox);
                    segs.Add((arrow, landing));
                    placed++;
                }
                tr.Commit();
            }

            ed.WriteMessage($"\nКоробки: размеров проставлено {placed}" +
                (skipped > 0 ? $", пропущено не прямоугольных {skipped}" : "") + ".");
            if (crowded > 0)
                ed.WriteMessage($"\n  ! Свободного места не нашлось для {crowded} выносок - они поставлены в первое место, проверьте их.");
        }

        /// <summary>
        /// The four corners of a polyline that is a rectangle: closed (or ending on its start), of
        /// straight segments, four distinct vertices with right angles. Null otherwise.
        /// </summary>
        internal static Point2d[] RectangleCorners(Polyline pl)
        {
            if (pl.HasBulges) return null;
            var pts = new List<Point2d>();
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d p = pl.GetPoint2dAt(i);
                if (pts.Count == 0 || pts[^1].GetDistanceTo(p) > 1e-9) pts.Add(p);
            }
            bool closesOnStart = pts.Count > 1 && pts[0].GetDistanceTo(pts[^1]) <= 1e-9;
            if (closesOnStart) pts.RemoveAt(pts.Count - 1);
            if (!pl.Closed && !closesOnStart) return null;
            if (pts.Count != 4) return null;
            for (int i = 0; i < 4; i++)
            {
                Vector2d u = pts[(i + 1) % 4] - pts[i], v = pts[(i + 2) % 4] - pts[(i + 1) % 4];
                if (u.Length < 1e-9 || v.Length < 1e-9) return null;
                // Right angle within about 0.06 degrees.
                if (Math.Abs(u.DotProduct(v)) / (u.Length * v.Length) > 1e-3) return null;
            }
            return pts.ToArray();
        }

        /// <summary>
        /// "width×height": the side nearer to the X axis first, in drawing units with the
        /// drawing's linear precision.
        /// </summary>
        internal static string SizeLabel(Point2d[] c, int decimals)
        {
            Vector2d s1 = c[1] - c[0], s2 = c[2] - c[1];
            bool firstHorizontal = Math.Abs(s1.X) >= Math.Abs(s1.Y);
            double w = firstHorizontal ? s1.Length : s2.Length;
            double hgt = firstHorizontal ? s2.Length : s1.Length;
            string f = "F" + decimals.ToString(CultureInfo.InvariantCulture);
            return w.ToString(f, CultureInfo.InvariantCulture) + "×" + hgt.ToString(f, CultureInfo.InvariantCulture);
        }

        private static void CollectObstacle(Transaction tr, Entity e, List<(Point2d, Point2d)> segs, List<Box> solids)
        {
            static Point2d P(Point3d p) => new Point2d(p.X, p.Y);
            switch (e)
            {
                case Line l:
                    segs.Add((P(l.StartPoint), P(l.EndPoint)));
                    return;
                case Polyline pl:
                    int n = pl.NumberOfVertices;
                    for (int i = 0; i + 1 < n || (pl.Closed && i < n && n > 1); i++)
                        segs.Add((pl.GetPoint2dAt(i), pl.GetPoint2dAt((i + 1) % n)));
                    return;
                case Polyline3d p3:
                    var v = p3.Cast<ObjectId>().Select(id => P(((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position)).ToList();
                    for (int i = 0; i + 1 < v.Count; i++) segs.Add((v[i], v[i + 1]));
                    if (p3.Closed && v.Count > 2) segs.Add((v[^1], v[0]));
                    return;
            }
            Extents3d? ext = e.Bounds;
            if (ext.HasValue)
                solids.Add(new Box(ext.Value.MinPoint.X, ext.Value.MinPoint.Y, ext.Value.MaxPoint.X, ext.Value.MaxPoint.Y));
        }

        /// <summary>
        /// Chooses the leader of one rectangle. The arrow is at the rectangle's centre; the
        /// landing point is tried in eight directions (up-right first) at growing distances
        /// outside the rectangle. A place is free when the label box crosses no segment, holds
        /// no segment end, overlaps no other box, and the leader line crosses no label box. When
        /// no place is free the first one is returned with false.
        /// </summary>
        internal static bool TryPlace(Point2d[] c, string label, double h,
            List<(Point2d A, Point2d B)> segs, List<Box> solids,
            out Point2d arrow, out Point2d landing, out bool right, out Box textBox)
        {
            arrow = new Point2d((c[0].X + c[2].X) / 2.0, (c[0].Y + c[2].Y) / 2.0);
            double halfDiag = c[0].GetDistanceTo(c[2]) / 2.0;
            // Text width as PLMARK estimates it: 0.68 heights per character.
            double w = label.Length * h * 0.68;
            // Dogleg (0.8 h) plus landing gap (0.4 h), as zenroZoLeaders.CreateLeader sets them.
            double gap = h * 1.2;
            double[] angles = { 45, 135, 315, 225, 90, 0, 270, 180 };
            bool first = true;
            landing = arrow; right = true; textBox = default;
            for (int ring = 1; ring <= 6; ring++)
            {
                double dist = halfDiag + h * 2.0 * ring;
                foreach (double deg in angles)
                {
                    double a = deg * Math.PI / 180.0;
                    var end = new Point2d(arrow.X + Math.Cos(a) * dist, arrow.Y + Math.Sin(a) * dist);
                    // Straight up and down grow to the right.
                    bool toRight = Math.Cos(a) > -1e-9;
                    Box box = toRight
                        ? new Box(end.X + gap, end.Y, end.X + gap + w, end.Y + h * 1.4)
                        : new Box(end.X - gap - w, end.Y, end.X - gap, end.Y + h * 1.4);
                    if (first) { landing = end; right = toRight; textBox = box; first = false; }
                    if (!IsFree(box, arrow, end, segs, solids)) continue;
                    landing = end; right = toRight; textBox = box;
                    return true;
                }
            }
            return false;
        }

        private static bool IsFree(Box box, Point2d arrow, Point2d end, List<(Point2d A, Point2d B)> segs, List<Box> solids)
        {
            foreach (var s in segs)
                if (box.Contains(s.A) || box.Contains(s.B) || SegmentCrossesBox(s.A, s.B, box)) return false;
            foreach (Box b in solids)
                if (box.Overlaps(b) || SegmentCrossesBox(arrow, end, b)) return false;
            return true;
        }

        private static bool SegmentCrossesBox(Point2d a, Point2d b, Box box)
        {
            if (box.Contains(a) || box.Contains(b)) return true;
            var corners = new[] { new Point2d(box.X0, box.Y0), new Point2d(box.X1, box.Y0), new Point2d(box.X1, box.Y1), new Point2d(box.X0, box.Y1) };
            for (int i = 0; i < 4; i++)
                if (SegmentsCross(a, b, corners[i], corners[(i + 1) % 4])) return true;
            return false;
        }

        private static bool SegmentsCross(Point2d p1, Point2d p2, Point2d p3, Point2d p4)
        {
            static double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
    }
}
