/*
 * Runs an interactive command that offsets a 3D polyline or line sideways in plan while keeping
 * every vertex's original elevation. Run asks once for a distance or the Through mode, then loops:
 * the user picks an entity, TryGetVertices reads its vertices, the user picks a point,
 * SideAndDistance turns that point into a side sign and a plan distance, and OffsetPlan builds the
 * new vertices. The result is appended to the source entity's owner block with the source's
 * properties. The last distance and mode live in static fields, so they become the defaults for
 * the next run in the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo;

/// <summary>
/// 3D смещение: смещает 3D-полилинию или отрезок в плане, сохраняя отметку
/// каждой вершины. Команда СМЕЩЕНИЕ3D / OFFSET3D. Смещение - в плане, вершины
/// углов - пересечение продолжений смещённых сегментов, высоты берутся из
/// исходных вершин.
/// </summary>
public class Offset3dCommands
{
    public const string CmdOffset3d = "OFFSET3D";

    public const string HelpDescription =
        "3D смещение: смещение 3D-полилинии в плане, отметки вершин сохраняются";

    public const string HelpCommands = "СМЕЩЕНИЕ3D / OFFSET3D";

    /// <summary>
    /// Shared tolerance for three checks: the minimum offset, the minimum plan length of a segment,
    /// and the test for parallel directions at a corner.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// Shown as the prompt default. In Through mode it is overwritten with each measured distance,
    /// so switching back to a typed distance reuses the last one.
    /// </summary>
    private static double _lastDistance = 1.0;
    private static bool _lastThrough;

    /// <summary>Сообщение в командную строку при загрузке.</summary>
    public static void PrintLoadMessage(Editor ed)
        => ed?.WriteMessage($"\nЗагружено: {HelpDescription}. Команды: {HelpCommands}");

    [CommandMethod("СМЕЩЕНИЕ3D")]
    [CommandMethod("OFFSET3D")]
    public static void Run()
    {
        var doc = Core.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;
        var ed = doc.Editor;
        var db = doc.Database;

        // 1. Величина смещения или Через.
        string defLabel = _lastThrough ? "Через" : _lastDistance.ToString("0.0000", CultureInfo.InvariantCulture);
        // AllowNone lets Enter accept the default. Zero and negative values are refused here,
        // because the side comes from the picked point.
        var distOpts = new PromptDistanceOptions($"\nВеличина смещения или [Через] <{defLabel}>: ")
        {
            AllowNone = true,
            AllowNegative = false,
            AllowZero = false,
            AppendKeywordsToMessage = false
        };
        distOpts.Keywords.Add("Through", "Через", "Через");
        PromptDoubleResult distRes = ed.GetDistance(distOpts);
        bool through;
        double base_d = _lastDistance;
        // Keyword selects Through. Enter (None) keeps the previous mode with base_d equal to
        // _lastDistance. OK takes the typed value. Esc or any other status ends the command.
        if (distRes.Status == PromptStatus.Keyword)
            through = true;
        else if (distRes.Status == PromptStatus.None)
            through = _lastThrough;
        else if (distRes.Status == PromptStatus.OK)
        {
            through = false;
            base_d = distRes.Value;
        }
        else
            return;
        _lastThrough = through;
        // A typed distance is remembered only outside Through mode; in Through mode the distance
        // is saved later, after each pick.
        if (!through)
            _lastDistance = base_d;

        // 2-4. Выбор линии, выбор стороны, построение; выход по Enter/Esc.
        while (true)
        {
            var entOpts = new PromptEntityOptions("\nВыберите 3D-полилинию для смещения или <Выход>: ")
            {
                AllowNone = true
            };
            entOpts.SetRejectMessage("\nНужна 3D-полилиния или отрезок.");
            entOpts.AddAllowedClass(typeof(Polyline3d), true);
            entOpts.AddAllowedClass(typeof(Line), true);
            PromptEntityResult entRes = ed.GetEntity(entOpts);
            if (entRes.Status != PromptStatus.OK)
                return;

            List<Point3d> verts;
            bool closed;
            // The entity is only read here, and the transaction is closed before the point prompt.
            // The write transaction below opens the entity again.
            using (var trG = db.TransactionManager.StartOpenCloseTransaction())
            {
                if (!TryGetVertices((Entity)trG.GetObject(entRes.ObjectId, OpenMode.ForRead),
                        trG, out verts, out closed, out string why))
                {
                    ed.WriteMessage($"\n{why}");
                    // An unsupported entity leads back to the entity prompt without losing the
                    // distance settings.
                    continue;
                }
            }

            string promptLabel = through
                ? "\nУкажите точку, через которую пройдёт смещение: "
                : "\nУкажите точку, определяющую сторону смещения: ";
            PromptPointResult ptRes = ed.GetPoint(new PromptPointOptions(promptLabel));
            if (ptRes.Status != PromptStatus.OK)
                return;

            // GetPoint returns UCS coordinates, and the vertices are in WCS, so the pick is
            // transformed before it is compared with them.
            Point3d pick = ptRes.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Fails when the pick lies exactly on the line through the nearest segment, where the
            // cross product and therefore the side are zero.
            if (!SideAndDistance(verts, closed, pick, out double side, out double dist))
            {
                ed.WriteMessage("\nТочка лежит на самой линии - сторона не определена.");
                continue;
            }

            // In Through mode the offset is the pick's perpendicular distance to the nearest
            // segment's line, so the new line passes through the pick.
            double d = through ? dist : base_d;
            if (through)
                _lastDistance = d;
            if (d < Eps)
            {
                ed.WriteMessage("\nНулевое смещение.");
                continue;
            }

            // A positive signed distance offsets to the left of the direction of travel, a
            // negative one to the right.
            var newVerts = OffsetPlan(verts, closed, side * d);
            if (newVerts == null)
            {
                ed.WriteMessage("\nУ линии нет ни одного сегмента ненулевой длины в плане - сместить нельзя.");
                continue;
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(entRes.ObjectId, OpenMode.ForRead);
                // The new entity goes into the same block that owns the source, whether that is
                // model space, a layout or a block definition.
                var space = (BlockTableRecord)tr.GetObject(ent.OwnerId, OpenMode.ForWrite);
                Entity result;
                if (ent is Line)
                {
                    // TryGetVertices returns exactly two points for a Line, so OffsetPlan returns
                    // two as well.
                    result = new Line(newVerts[0], newVerts[1]);
                }
                else
                {
                    var pts = new Point3dCollection();
                    foreach (Point3d p in newVerts)
                        pts.Add(p);
                    // The new polyline keeps the source's closed flag and has one vertex per
                    // simple vertex that was read.
                    result = new Polyline3d(Poly3dType.SimplePoly, pts, closed);
                }
                // Copies the source's common entity properties, such as layer and color, to the
                // new entity.
                result.SetPropertiesFrom(ent);
                space.AppendEntity(result);
                tr.AddNewlyCreatedDBObject(result, true);
                tr.Commit();
            }
        }
    }

    // ===== Чтение линии и геометрия =====

    /// <summary>Несглаженная 3D-полилиния или отрезок - иные виды (сглаженная
    /// 3D-полилиния) отвергаются.</summary>
    private static bool TryGetVertices(Entity ent, Transaction tr,
        out List<Point3d> verts, out bool closed, out string why)
    {
        // All out values are set first, so every return path leaves them defined.
        verts = [];
        closed = false;
        why = null;

        if (ent is Line line)
        {
            verts.Add(line.StartPoint);
            verts.Add(line.EndPoint);
            return true;
        }

        if (ent is Polyline3d pl)
        {
            if (pl.PolyType != Poly3dType.SimplePoly)
            {
                why = "Сглаженная (сплайновая) 3D-полилиния не поддерживается - уберите сглаживание (РЕДПЛИН / PEDIT, Убрать сглаживание).";
                return false;
            }
            closed = pl.Closed;
            foreach (ObjectId vid in pl)
            {
                var v = (PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead);
                // Only simple vertices become geometry; vertices of any other type are skipped.
                if (v.VertexType == Vertex3dType.SimpleVertex)
                    verts.Add(v.Position);
            }
            // With fewer than two simple vertices there is no segment to offset.
            if (verts.Count < 2)
            {
                why = "У 3D-полилинии меньше двух вершин.";
                return false;
            }
            return true;
        }

        why = "Нужна 3D-полилиния или отрезок.";
        return false;
    }

    /// <summary>Знак стороны (+1 левая, -1 правая) и расстояние в плане от точки
    /// указания до прямой ближайшего сегмента. False, если сторона не определена.</summary>
    private static bool SideAndDistance(List<Point3d> v, bool closed, Point3d pick,
        out double side, out double dist)
    {
        side = 0.0;
        dist = double.MaxValue;
        double best = double.MaxValue;
        int n = v.Count;
        // A closed polyline has one extra segment, from the last vertex back to the first, reached
        // through the modulo below.
        int segCount = closed ? n : n - 1;
        for (int i = 0; i < segCount; i++)
        {
            var a = new Vector2d(v[i].X, v[i].Y);
            var b = new Vector2d(v[(i + 1) % n].X, v[(i + 1) % n].Y);
            Vector2d ab = b - a;
            double len2 = ab.DotProduct(ab);
            // Segments with no plan length, such as vertical ones or repeated points, can define
            // neither a side nor a distance.
            if (len2 < 1e-18)
                continue;
            var ap = new Vector2d(pick.X, pick.Y) - a;
            // t is clamped to the segment, so the nearest segment is chosen by true segment
            // distance. Example: a=(0,0), b=(10,0), pick=(3,2) gives t=0.3, closest point (3,0)
            // and d=2.
            double t = Math.Max(0.0, Math.Min(1.0, ap.DotProduct(ab) / len2));
            Vector2d closest = a + ab * t;
            double d = (new Vector2d(pick.X, pick.Y) - closest).Length;
            // Strict less-than keeps the earlier segment on a tie.
            if (d < best)
            {
                best = d;
                double cross = ab.X * ap.Y - ab.Y * ap.X;
                side = Math.Sign(cross); // знак z векторного произведения
                // The distance is to the segment's line, so an offset by it passes through the
                // pick even beyond the segment's end.
                dist = Math.Abs(cross) / Math.Sqrt(len2);
            }
        }
        // False when every segment was skipped (best unchanged) or the cross product was zero. In
        // the example, cross=20, so side=+1 (left) and dist=20/10=2.
        return side != 0.0 && best < double.MaxValue;
    }

    /// <summary>Смещение в плане на <paramref name="signedD"/> (+ влево). Углы -
    /// пересечение продолжений смещённых сегментов, высота - исходная вершины.
    /// Сегменты нулевой длины пропускаются при поиске направлений. null, если
    /// в линии все сегменты нулевой длины.</summary>
    private static List<Point3d> OffsetPlan(List<Point3d> v, bool closed, double signedD)
    {
        int n = v.Count;
        int segCount = closed ? n : n - 1;
        // Holds each segment's unit plan direction, or null for a segment of zero length. Incoming
        // and Outgoing step past the null entries, and wrap around the ends only on a closed line.
        Vector2d?[] dirs = new Vector2d?[segCount];
        Vector2d? Incoming(int vi)
        {
            // Segment vi-1 ends at vertex vi, so the search runs backward from there. On an open
            // line, vertex 0 has no incoming direction.
            for (int k = 1; k <= segCount; k++)
            {
                int j = vi - k;
                if (j < 0)
                {
                    if (!closed)
                        return null;
                    j += segCount;
                }
                if (dirs[j].HasValue)
                    return dirs[j];
            }
            return null;
        }
        Vector2d? Outgoing(int vi)
        {
            // Segment vi starts at vertex vi, so the search runs forward from there. On an open
            // line, the last vertex (vi equal to segCount) has no outgoing direction.
            for (int k = 0; k < segCount; k++)
            {
                int j = vi + k;
                if (j >= segCount)
                {
                    if (!closed)
                        return null;
                    j -= segCount;
                }
                if (dirs[j].HasValue)
                    return dirs[j];
            }
            return null;
        }
        bool any = false;
        for (int i = 0; i < segCount; i++)
        {
            Vector2d seg = new Vector2d(v[(i + 1) % n].X - v[i].X, v[(i + 1) % n].Y - v[i].Y);
            if (seg.Length > Eps)
            {
                dirs[i] = seg.GetNormal();
                any = true;
            }
        }
        if (!any)
            return null;
        var res = new List<Point3d>(n);
        for (int i = 0; i < n; i++)
        {
            var v2 = new Vector2d(v[i].X, v[i].Y);
            Vector2d? d1 = Incoming(i);
            Vector2d? d2 = Outgoing(i);
            Vector2d plan;
            // This is the case at the ends of an open line. Because at least one direction exists,
            // at least one of d1 and d2 is found, and the vertex moves along that direction's
            // normal.
            if (d1 == null || d2 == null)
            {
                plan = v2 + LeftNormal((d1 ?? d2)!.Value) * signedD;
            }
            else
            {
                Vector2d u1 = d1.Value, u2 = d2.Value;
                double cross = u1.X * u2.Y - u1.Y * u2.X;
                // Parallel directions, whether straight on or reversing, have no intersection, so
                // the vertex just moves along the first normal.
                if (Math.Abs(cross) < Eps)
                {
                    plan = v2 + LeftNormal(u1) * signedD; // коллинеарно
                }
                else
                {
                    Vector2d p1 = v2 + LeftNormal(u1) * signedD;
                    Vector2d p2 = v2 + LeftNormal(u2) * signedD;
                    Vector2d w = p2 - p1;
                    // Solves p1 + u1·t = p2 + u2·s by taking the cross product with u2. Example:
                    // vertex (10,0), u1=(1,0), u2=(0,1), signedD=2 gives p1=(10,2), p2=(8,0),
                    // w=(-2,-2), t=-2 and plan=(8,2).
                    double t = (w.X * u2.Y - w.Y * u2.X) / cross;
                    plan = p1 + u1 * t;
                }
            }
            // Z comes from the source vertex, so the output has the same vertex count and the same
            // elevations as the input.
            res.Add(new Point3d(plan.X, plan.Y, v[i].Z));
        }
        return res;
    }

    /// <summary>Левая нормаль (поворот на +90°).</summary>
    private static Vector2d LeftNormal(Vector2d u) => new Vector2d(-u.Y, u.X);
}
