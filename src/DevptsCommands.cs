/*
 * Measures how far each selected survey point lies in plan from the nearest curve of a chosen
 * design set, and draws a deviation mark for it. Run picks the geometry and explodes block
 * references into temporary entities in the current space. It keeps only curves, reads settings
 * and picks the points. It then passes each point through NearestInSet, NearVertex and InsertMark
 * in one transaction, and finally erases the temporary entities. Each mark is a new block
 * definition with a generated name, holding an arrow polyline and a text label; it is inserted at
 * the origin and registered through ProjectData.AddMark. The static _last* fields carry values
 * that Run reads from settings into InsertMark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace zenroZo;

/// <summary>
/// 3.0.11. Отклонения точек исполнительной съёмки от проектной геометрии.
/// Та же механика вставки марки, что в ОТКЛ, но ближайший объект ищется в
/// выбранном НАБОРЕ геометрии (отрезки проектного контура), а не во всём
/// чертеже.
/// </summary>
public static class DevptsCommands
{
    /// <summary>
    /// 3.0.18. Описание команды для справки графического интерфейса.
    /// </summary>
    public const string HelpDescription =
        "Отклонения точек исполнительной съёмки от проектной геометрии (линии, полилинии, дуги, окружности).";

    /// <summary>
    /// Lists two of the four command names registered on Run.
    /// </summary>
    public const string HelpCommands = "ОТКЛ1, DEVPTS";

    /// <summary>
    /// 3.0.18. Сводка в командную строку при загрузке плагина.
    /// </summary>
    public static void PrintLoadMessage(Editor ed)
    {
        // With a null editor nothing is written.
        ed?.WriteMessage($"\nЗагружено: {HelpDescription} Команды: {HelpCommands}");
    }

    /// <summary>3.0.16. Слой читается из настроек в момент работы команды
    /// (DeviationSettings.EnsureLoaded вызывается в начале Run).</summary>
    private static string LayerName
    {
        get { return DeviationSettings.PtsLayer; }
    }

    /// <summary>
    /// Used only when the layer does not exist yet; an existing layer keeps its own colour.
    /// </summary>
    private const short LayerColorIndex = 7;
    /// <summary>
    /// 3.0.13.2. Минимальный диаметр окружности, участвующей в построении
    /// отклонения (0.05 м). Он же - допуск совпадения основания перпендикуляра
    /// с вершиной полилинии и признак замкнутости по совпадению концов.
    /// </summary>
    private const double MinCircleDiameter = 0.05;
    /// <summary>
    /// 3.0.14.1. Если удаление точки от основания перпендикуляра меньше
    /// OnLineTol (0.0005 м = 0.5 мм), направление стрелки берётся по нормали
    /// к геометрии, а не на точку.
    /// </summary>
    private const double OnLineTol = 0.0005;

    /// <summary>
    /// These start values are overwritten from settings on every Run before any mark is built.
    /// Being static, they persist between runs in the same session.
    /// </summary>
    private static double _lastTolMm = 20.0;
    private static string _lastUnits = "ММ";
    private static double _lastTxtH = 0.3;
    /// <summary>
    /// Assigned only in InsertMark, from the arrow direction of the last mark whose point was off
    /// its foot.
    /// </summary>
    private static Vector3d _lastDir = Vector3d.XAxis;

    [CommandMethod("DEVPTS")]
    [CommandMethod("ОТКЛ1")]
    [CommandMethod("ОТКЛТОЧЕК")]
    [CommandMethod("POINTDEVIATIONS")]
    public static void Run()
    {
        Document doc = AcApp.DocumentManager.MdiActiveDocument;
        // Without an active document the command ends silently.
        if (doc == null) return;
        Database db = doc.Database;
        Editor ed = doc.Editor;

        zenroZoStyles.EnsureAll(db);

        // INSERT is accepted here so that block references can be flattened into their parts by
        // ExplodeInserts.
        List<ObjectId> geoIds = SelectSet(ed, db, "Выберите проектную геометрию",
            new[] { "LINE", "LWPOLYLINE", "POLYLINE", "ARC", "CIRCLE", "INSERT" });
        if (geoIds == null || geoIds.Count == 0)
        {
            ed.WriteMessage("\nГеометрия не выбрана. Выход.");
            return;
        }

        List<ObjectId> tempExploded;
        // The exploded parts are committed to the database so that later transactions can read
        // them by ObjectId. Every return after this point must pass tempExploded to CleanupTemp,
        // or the parts stay in the drawing.
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Opened for write because ExplodeInserts appends the exploded parts to the current
            // space.
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            (geoIds, tempExploded) = ExplodeInserts(tr, ms, geoIds);
            // Filtering runs after explosion, so non-curve parts from blocks, such as text, are
            // dropped. They are still listed in tempExploded and get erased at cleanup.
            geoIds = FilterGeo(tr, geoIds);
            tr.Commit();
        }

        DeviationSettings.EnsureLoaded();
        _lastUnits = DeviationSettings.Units;
        double unitMult = DeviationSettings.UnitMult;
        _lastTolMm = DeviationSettings.PtsTolMm;
        _lastTxtH = DeviationSettings.PtsTxtH;
        ed.WriteMessage(
            $"\n[DEVPTS] Настройки: единицы {_lastUnits}, допуск {_lastTolMm:0.###} мм, " +
            $"высота текста {_lastTxtH:0.###}, слой {LayerName} (менять - кнопка \"Настройки\").");

        // In the one-by-one mode SelectSet applies no type filter, so the list can contain
        // non-points; the loop below skips them.
        List<ObjectId> points = SelectSet(ed, db, "Выберите точки исполнительной съёмки (POINT)", new[] { "POINT" });
        if (points == null || points.Count == 0)
        {
            ed.WriteMessage("\nТочки не выбраны. Выход.");
            // The temporary block parts are removed on this early exit as well.
            CleanupTemp(db, tempExploded);
            return;
        }

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The layer must exist before marks are assigned to it.
            EnsureLayer(tr, db, LayerName, LayerColorIndex);
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Null when the style is missing; InsertMark then leaves the text with the default
            // style.
            ObjectId textStyleId = GetTextStyleId(tr, db, "ГОСТ");

            // Called once per run, before any new mark is registered.
            ProjectData.PurgeMarks(tr, db);

            int ok = 0;
            foreach (ObjectId pid in points)
            {
                var dp = tr.GetObject(pid, OpenMode.ForRead) as DBPoint;
                // Skips anything picked that is not a DBPoint.
                if (dp == null) continue;
                ProcessPoint(tr, ms, dp.Position, geoIds,
                    _lastTolMm, unitMult, LayerName, _lastTxtH, textStyleId, ed);
                // Counts every point handed to ProcessPoint, including those for which no curve
                // was found or an error was reported.
                ok++;
            }
            tr.Commit();
            ed.WriteMessage($"\n[DEVPTS] Обработано точек: {ok}.");
        }
        // Runs in its own transaction, after the marks are committed.
        CleanupTemp(db, tempExploded);
    }

    /// <summary>
    /// 3.0.15. Выбор набора объектов: автоматически по настройкам, либо по слоям,
    /// рамкой на экране или по одному.
    /// </summary>
    internal static List<ObjectId> SelectSet(Editor ed, Database db, string promptMsg, string[] typeFilter)
    {
        // When the settings supply a selection, no prompt is shown.
        if (DeviationSettings.TryAutoSelect(ed, typeFilter, out List<ObjectId> autoIds))
            return autoIds;

        var pko = new PromptKeywordOptions("\n" + promptMsg + " [поСлою/наЭкране/поШтучно] <поСлою>: ");
        pko.Keywords.Add("поСлою");
        pko.Keywords.Add("наЭкране");
        pko.Keywords.Add("поШтучно");
        pko.Keywords.Default = "поСлою";
        pko.AllowNone = true;
        PromptResult kw = ed.GetKeywords(pko);
        // Enter, cancel or any other non-OK status falls back to the layer mode.
        string mode = kw.Status == PromptStatus.OK && kw.StringResult != null ? kw.StringResult : "поСлою";
        // A comma-joined type list acts as an OR in the selection filter, for example
        // "LINE,ARC,CIRCLE".
        string types = string.Join(",", typeFilter);

        if (mode == "поСлою")
        {
            List<string> layers = zenroZoDialogs.ChooseLayersDialog(db, null, "Выбор слоёв");
            if (layers == null || layers.Count == 0)
            {
                ed.WriteMessage("\nСлои не выбраны.");
                return null;
            }
            // An entity must match both one of the types and one of the comma-joined layer names.
            var filter = new[]
            {
                new TypedValue((int)DxfCode.Start, types),
                new TypedValue((int)DxfCode.LayerName, string.Join(",", layers))
            };
            PromptSelectionResult all = ed.SelectAll(new SelectionFilter(filter));
            if (all.Status != PromptStatus.OK) return null;
            return all.Value.GetObjectIds().ToList();
        }

        if (mode == "наЭкране")
        {
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n" + promptMsg + " (укажите на экране, можно несколько объектов, Enter - завершить): "
            };
            var filter = new[] { new TypedValue((int)DxfCode.Start, types) };
            PromptSelectionResult sel = ed.GetSelection(pso, new SelectionFilter(filter));
            if (sel.Status != PromptStatus.OK) return null;
            return sel.Value.GetObjectIds().ToList();
        }

        // This mode has no type filter and accepts the same entity twice. A point picked twice is
        // processed twice and gets two sets of marks.
        var picked = new List<ObjectId>();
        var peo = new PromptEntityOptions("\n" + promptMsg + " (по одному, Enter - завершить): ");
        while (true)
        {
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) break;
            picked.Add(per.ObjectId);
        }
        // Null rather than an empty list, so callers treat a selection with no picks as nothing
        // chosen.
        return picked.Count > 0 ? picked : null;
    }

    /// <summary>
    /// Раскладывает вставки блоков (в том числе вложенные) на примитивы,
    /// добавляя их во временное пространство. Возвращает итоговый набор и
    /// список временно созданных объектов для последующей очистки.
    /// </summary>
    internal static (List<ObjectId>, List<ObjectId>) ExplodeInserts(
        Transaction tr, BlockTableRecord ms, List<ObjectId> ids)
    {
        // Each pass replaces every block reference with its exploded parts and keeps other ids.
        // The loop repeats while a pass found a reference, so nesting is flattened level by level.
        // For a Line L and an insert B containing an insert C with an arc, pass one gives {L, C'},
        // pass two gives {L, Arc'}, and pass three finds no reference and stops. temp then holds
        // both C' and Arc'.
        var current = new List<ObjectId>(ids);
        var temp = new List<ObjectId>();
        bool again = true;
        while (again)
        {
            again = false;
            var next = new List<ObjectId>();
            foreach (ObjectId id in current)
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null)
                {
                    again = true;
                    var parts = new DBObjectCollection();
                    // A reference that fails to explode is dropped from the result, because
                    // continue skips adding its id.
                    try { br.Explode(parts); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    foreach (DBObject obj in parts)
                    {
                        if (obj is Entity part)
                        {
                            ms.AppendEntity(part);
                            tr.AddNewlyCreatedDBObject(part, true);
                            next.Add(part.ObjectId);
                            temp.Add(part.ObjectId);
                        }
                        else
                        {
                            // Parts that are not entities are never added to the database, so they
                            // are disposed here.
                            obj.Dispose();
                        }
                    }
                    continue;
                }
                next.Add(id);
            }
            current = next;
        }
        return (current, temp);
    }

    /// <summary>
    /// Keeps only curves, dropping circles below MinCircleDiameter. A radius of 0.02 gives a
    /// diameter of 0.04, which is below 0.05, so that circle is dropped. Null or non-curve objects
    /// are dropped as well.
    /// </summary>
    private static List<ObjectId> FilterGeo(Transaction tr, List<ObjectId> ids)
    {
        var res = new List<ObjectId>();
        foreach (ObjectId id in ids)
        {
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            var c = ent as Circle;
            if (c != null && c.Radius * 2 < MinCircleDiameter) continue;
            if (ent is Curve) res.Add(id);
        }
        return res;
    }

    internal static void CleanupTemp(Database db, List<ObjectId> tempExploded)
    {
        // A null or empty list needs no transaction.
        if (tempExploded == null || tempExploded.Count == 0) return;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in tempExploded)
            {
                if (id.IsErased) continue;
                // A failure on one id is swallowed, so the remaining ids are still erased.
                try { tr.GetObject(id, OpenMode.ForWrite).Erase(); }
                catch { }
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Ignores Z, so every deviation is a plan distance.
    /// </summary>
    private static double Dist2D(Point3d a, Point3d b)
    {
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    /// <summary>
    /// Ближайший к точке элемент набора: id, основание перпендикуляра и
    /// расстояние в плане.
    /// </summary>
    private static (ObjectId, Point3d, double)? NearestInSet(Transaction tr, List<ObjectId> ids, Point3d pt)
    {
        ObjectId best = ObjectId.Null;
        Point3d bestPt = default;
        double bestDist = double.MaxValue;
        bool found = false;
        foreach (ObjectId id in ids)
        {
            // The foot is found with extension off, so it always lies on the curve itself.
            var cur = tr.GetObject(id, OpenMode.ForRead) as Curve;
            if (cur == null) continue;
            Point3d ptW;
            // The closest point is taken by the curve in 3D, but the candidates are ranked by
            // their plan distance. On a tie the earlier id wins because the comparison is strict.
            try { ptW = cur.GetClosestPointTo(pt, false); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            double d = Dist2D(pt, ptW);
            if (d < bestDist)
            {
                bestDist = d;
                bestPt = ptW;
                best = id;
                found = true;
            }
        }
        // Null when the set is empty or every curve threw.
        if (!found) return null;
        return (best, bestPt, bestDist);
    }

    /// <summary>
    /// Замкнутый контур (по флагу или по совпадению концов): число сегментов.
    /// </summary>
    private static bool TryGetLoopInfo(Transaction tr, ObjectId entId, out int segCount)
    {
        segCount = 0;
        var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
        if (ent == null) return false;
        var cur = ent as Curve;
        if (cur == null) return false;

        bool closed = false;
        // Only the three polyline types have a closed flag. Other curves count as loops only when
        // their ends lie within MinCircleDiameter of each other.
        if (ent is Polyline pl) closed = pl.Closed;
        else if (ent is Polyline2d pl2) closed = pl2.Closed;
        else if (ent is Polyline3d pl3) closed = pl3.Closed;

        Point3d start, end;
        try
        {
            start = cur.StartPoint;
            end = cur.EndPoint;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }

        bool endsMatch = !closed && start.DistanceTo(end) < MinCircleDiameter;
        if (!closed && !endsMatch) return false;

        double endParam;
        try { endParam = cur.EndParam; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }

        // For a Polyline the parameter advances by one per segment, so a closed polyline with four
        // vertices has EndParam 4 and segCount 4. Rounding absorbs small floating-point error.
        segCount = (int)(endParam + 0.5);
        return segCount > 0;
    }

    /// <summary>
    /// Вершина полилинии рядом с основанием перпендикуляра и её индекс.
    /// </summary>
    private static (Point3d, int)? NearVertex(Transaction tr, ObjectId entId, Point3d foot)
    {
        var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
        if (!(ent is Polyline) && !(ent is Polyline2d) && !(ent is Polyline3d)) return null;
        var cur = ent as Curve;
        if (cur == null) return null;

        double param;
        try { param = cur.GetParameterAtPoint(foot); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        // Rounds the foot's parameter to the nearest vertex index: 2.97 becomes 3 and 2.4 becomes
        // 2.
        int idx = (int)(param + 0.5);

        double endParam;
        try { endParam = cur.EndParam; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        int last = (int)(endParam + 0.5);

        bool loop = TryGetLoopInfo(tr, entId, out _);
        // On a loop the last vertex coincides with vertex 0, so it is folded there. On an open
        // polyline the first and last vertices are ends, not corners.
        if (loop && idx >= last) idx = 0;
        if (!loop && (idx <= 0 || idx >= last)) return null;

        Point3d vertex;
        try { vertex = cur.GetPointAtParameter(idx); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }

        // The rounded vertex must be within MinCircleDiameter of the foot. Parameter 2.97 on a 10
        // m segment lies 0.3 m away, so no vertex is returned.
        if (!(vertex.DistanceTo(foot) < MinCircleDiameter)) return null;
        return (vertex, idx);
    }

    private static bool SegStraight(Transaction tr, ObjectId entId, int idx)
    {
        // Only lightweight polylines are tested, so Polyline2d and Polyline3d never yield a corner
        // in ProcessPoint.
        var pl = tr.GetObject(entId, OpenMode.ForRead) as Polyline;
        if (pl == null) return false;
        if (idx < 0 || idx >= pl.NumberOfVertices) return false;
        return Math.Abs(pl.GetBulgeAt(idx)) < 1e-9;
    }

    /// <summary>Основание перпендикуляра из точки на отрезок (в плане).</summary>
    private static Point3d SegmentFoot(Point3d p0, Point3d p1, Point3d pt)
    {
        // Projects the point onto the segment and clamps t to [0,1], so the foot never leaves the
        // segment; Z is taken from p0. With p0 (0,0), p1 (10,0) and pt (12,3): dot is 120, len2 is
        // 100 and t is 1.2, clamped to 1, giving foot (10,0). A zero-length segment gives p0.
        double dx = p1.X - p0.X;
        double dy = p1.Y - p0.Y;
        double dot = (pt.X - p0.X) * dx + (pt.Y - p0.Y) * dy;
        double len2 = dx * dx + dy * dy;
        double t = len2 > 1e-9 ? dot / len2 : 0.0;
        t = Math.Max(0.0, Math.Min(1.0, t));
        return new Point3d(p0.X + t * dx, p0.Y + t * dy, p0.Z);
    }

    private static Vector3d GetArrowDirection(Transaction tr, ObjectId entId, Point3d footW, Point3d ptW)
    {
        // Returns the unit plan vector from the foot toward the survey point. It switches to the
        // curve normal only when the two are closer than OnLineTol, where that vector becomes
        // unreliable.
        double dx = ptW.X - footW.X;
        double dy = ptW.Y - footW.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len >= OnLineTol)
            return new Vector3d(dx / len, dy / len, 0.0);
        return CurveNormalAt(tr, entId, footW);
    }

    /// <summary>
    /// Нормаль к геометрии в точке основания; направлена вверх (при горизонтальной
    /// касательной - вправо).
    /// </summary>
    private static Vector3d CurveNormalAt(Transaction tr, ObjectId entId, Point3d foot)
    {
        // The tangent comes from the line direction, or from the nearest straight segment of a
        // Polyline (arc segments are skipped). Otherwise it is the first derivative at the foot.
        // When none can be had, the result is (0,1).
        double tx = 0.0;
        double ty = 0.0;
        bool ok = false;
        if (entId != ObjectId.Null)
        {
            try
            {
                DBObject obj = tr.GetObject(entId, OpenMode.ForRead);
                if (obj is Line line)
                {
                    tx = line.EndPoint.X - line.StartPoint.X;
                    ty = line.EndPoint.Y - line.StartPoint.Y;
                    ok = Math.Abs(tx) + Math.Abs(ty) > 1e-9;
                }
                else if (obj is Polyline pl)
                {
                    int cnt = pl.NumberOfVertices;
                    // A closed polyline has one more segment, wrapping from the last vertex to
                    // vertex 0 through the modulo below.
                    int segs = pl.Closed ? cnt : cnt - 1;
                    double bestD = double.MaxValue;
                    for (int i = 0; i < segs; i++)
                    {
                        if (pl.GetSegmentType(i) != SegmentType.Line) continue;
                        Point2d a = pl.GetPoint2dAt(i);
                        Point2d b = pl.GetPoint2dAt((i + 1) % cnt);
                        double sx = b.X - a.X;
                        double sy = b.Y - a.Y;
                        if (Math.Abs(sx) + Math.Abs(sy) < 1e-9) continue;
                        Point3d f = SegmentFoot(new Point3d(a.X, a.Y, 0.0), new Point3d(b.X, b.Y, 0.0), foot);
                        double d = Math.Sqrt((f.X - foot.X) * (f.X - foot.X) + (f.Y - foot.Y) * (f.Y - foot.Y));
                        if (d < bestD)
                        {
                            bestD = d;
                            tx = sx;
                            ty = sy;
                            ok = true;
                        }
                    }
                }

                if (!ok && obj is Curve cur)
                {
                    double param = cur.GetParameterAtPoint(foot);
                    Vector3d der = cur.GetFirstDerivative(param);
                    tx = der.X;
                    ty = der.Y;
                    ok = Math.Abs(tx) + Math.Abs(ty) > 1e-9;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                ok = false;
            }
        }

        if (!ok) return new Vector3d(0.0, 1.0, 0.0);

        double len = Math.Sqrt(tx * tx + ty * ty);
        // Rotating the tangent a quarter turn gives (-ty, tx). It is then flipped to point to +Y,
        // or to +X when it is horizontal. Tangent (-1,0) gives (0,-1), flipped to (0,1); tangent
        // (0,1) gives (-1,0), flipped to (1,0).
        double nx = -ty / len;
        double ny = tx / len;
        if (ny < -1e-9 || (Math.Abs(ny) <= 1e-9 && nx < 0.0))
        {
            nx = -nx;
            ny = -ny;
        }
        return new Vector3d(nx, ny, 0.0);
    }

    private static double NormalizeAngle(double ang)
    {
        while (ang < 0.0) ang += 2 * Math.PI;
        while (ang > 2 * Math.PI) ang -= 2 * Math.PI;
        return ang;
    }

    private static BlockTableRecord BeginMark(Database db, Transaction tr, string prefix)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // The name is the prefix plus the first 12 hex digits of a new GUID, which gives each mark
        // its own definition.
        string name = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var def = new BlockTableRecord { Name = name };
        bt.Add(def);
        tr.AddNewlyCreatedDBObject(def, true);
        return def;
    }

    private static ObjectId EndMark(Transaction tr, BlockTableRecord modelSpace, BlockTableRecord markDef, string layer)
    {
        bool hasContent = false;
        foreach (ObjectId id in markDef)
        {
            hasContent = true;
            break;
        }
        // An empty definition is erased and Null is returned instead of inserting a reference to
        // nothing.
        if (!hasContent)
        {
            markDef.Erase();
            return ObjectId.Null;
        }
        // The block contents are built in world coordinates, so inserting the reference at the
        // origin places them in their true position.
        var br = new BlockReference(Point3d.Origin, markDef.ObjectId) { Layer = layer };
        modelSpace.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        return br.ObjectId;
    }

    /// <summary>
    /// Марка отклонения: стрелка от основания перпендикуляра и подпись
    /// величины. При превышении допуска - красным, иначе ПОСЛОЮ.
    /// </summary>
    private static void InsertMark(Transaction tr, BlockTableRecord ms, ObjectId entId, Point3d footW, Point3d ptW,
        double distMm, double unitMult, bool exceedFlag, string layer, double txtH, ObjectId textStyleId)
    {
        BlockTableRecord markDef = BeginMark(ms.Database, tr, "DEVPTS");
        // Rounds half away from zero with no decimals: 12.5 mm with multiplier 1 gives "13".
        string label = Math.Round(distMm * unitMult, MidpointRounding.AwayFromZero).ToString("F0");
        // Colour 1 marks an exceeded tolerance. 256 is ByLayer.
        short color = (short)(exceedFlag ? 1 : 256);
        // Arrow sizes scale with text height: txtH 0.3 gives a 0.6 shaft and a 0.45 head.
        double shaftLen = 2.0 * txtH;
        double headLen = 1.5 * txtH;
        double headHalfW = headLen * 0.17633;
        Vector3d dir = GetArrowDirection(tr, entId, footW, ptW);
        double ang = NormalizeAngle(Math.Atan2(dir.Y, dir.X));

        // Maps local coordinates, with x along the arrow and y to its left, to world points
        // rotated by ang about the foot. Z is forced to 0.
        Point3d L2W(double x, double y)
        {
            double wx = footW.X + (x * Math.Cos(ang) - y * Math.Sin(ang));
            double wy = footW.Y + (x * Math.Sin(ang) + y * Math.Cos(ang));
            return new Point3d(wx, wy, 0.0);
        }

        // Inside this range the text is turned by π so that it is not drawn upside down.
        bool flipped = ang > 1.5707973267948965 && ang <= 4.71238998038469;
        double textRot = flipped ? NormalizeAngle(ang + Math.PI) : ang;
        Point3d p0 = L2W(0.0, 0.0);
        Point3d p1 = L2W(shaftLen, 0.0);
        Point3d p2 = L2W(shaftLen + headLen, 0.0);
        bool behind = DeviationSettings.LabelBehindArrow;
        double offK = DeviationSettings.LabelOffsetK;
        // A label behind the arrow sits on its axis past the tip. Otherwise it is centred beside
        // the head, offset by offK·txtH. The offset's sign is negated when flipped because the
        // text's own up direction is then local -y.
        Point3d textPos = behind
            ? L2W(shaftLen + headLen + offK * txtH, 0.0)
            : flipped
                ? L2W(shaftLen + 0.5 * headLen, -offK * txtH)
                : L2W(shaftLen + 0.5 * headLen, offK * txtH);

        // Segment 0 is the zero-width shaft. Segment 1 tapers from the full head width to 0,
        // forming the arrowhead with its tip at p2.
        using (var arrow = new Polyline())
        {
            arrow.AddVertexAt(0, new Point2d(p0.X, p0.Y), 0.0, 0.0, 0.0);
            arrow.AddVertexAt(1, new Point2d(p1.X, p1.Y), 0.0, 0.0, 0.0);
            arrow.AddVertexAt(2, new Point2d(p2.X, p2.Y), 0.0, 0.0, 0.0);
            arrow.SetStartWidthAt(0, 0.0);
            arrow.SetEndWidthAt(0, 0.0);
            arrow.SetStartWidthAt(1, 2.0 * headHalfW);
            arrow.SetEndWidthAt(1, 0.0);
            arrow.ColorIndex = color;
            arrow.Layer = layer;
            markDef.AppendEntity(arrow);
            tr.AddNewlyCreatedDBObject(arrow, true);
        }

        var text = new DBText
        {
            Position = textPos,
            Height = txtH,
            TextString = label,
            Rotation = textRot,
            ColorIndex = color,
            Layer = layer
        };
        if (textStyleId != ObjectId.Null)
            text.TextStyleId = textStyleId;
        markDef.AppendEntity(text);
        tr.AddNewlyCreatedDBObject(text, true);
        // With a non-left alignment the text is anchored by AlignmentPoint rather than Position,
        // so both are set to textPos. When flipped, right alignment makes the rotated text run
        // away from the arrow tip.
        text.HorizontalMode = behind
            ? (flipped ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft)
            : TextHorizontalMode.TextCenter;
        text.VerticalMode = TextVerticalMode.TextVerticalMid;
        text.AlignmentPoint = textPos;

        if (ptW.DistanceTo(footW) > 1e-6)
            _lastDir = dir;

        ObjectId markId = EndMark(tr, ms, markDef, layer);
        // Registers the mark with kind "plan", the point's name, its single distance and the
        // tolerance held in _lastTolMm.
        ProjectData.AddMark(tr, markId, "plan", ProjectData.PointName(tr, ms.Database, ptW),
            new double[] { distMm }, _lastTolMm, exceedFlag, null, null);
    }

    /// <summary>
    /// Отклонение одной точки. Если основание попало в вершину между двумя
    /// прямыми сегментами полилинии - строятся две марки, к каждому сегменту.
    /// </summary>
    private static void ProcessPoint(Transaction tr, BlockTableRecord ms, Point3d pt, List<ObjectId> geoIds,
        double tolMm, double unitMult, string layer, double txtH, ObjectId textStyleId, Editor ed)
    {
        try
        {
            var nearest = NearestInSet(tr, geoIds, pt);
            if (!nearest.HasValue) return;
            (ObjectId entId, Point3d foot, double dist) = nearest.Value;
            // Converts drawing units to millimetres by treating them as metres, as
            // MinCircleDiameter and OnLineTol do.
            double distMm = dist * 1000.0;
            // The test is strictly greater, so a deviation equal to the tolerance is not flagged.
            // Each corner mark is checked the same way with its own side distance.
            bool exceed = distMm > tolMm;

            var vertex = NearVertex(tr, entId, foot);
            bool corner = false;
            Point3d vertexPt = default;
            int vi = 0;
            int prev = -1;
            if (vertex.HasValue)
            {
                (vertexPt, vi) = vertex.Value;
                // The segment ending at the vertex has index vi-1. For vertex 0 on a loop it is
                // the last segment.
                prev = vi - 1;
                if (vi == 0 && TryGetLoopInfo(tr, entId, out int segCount))
                    prev = segCount - 1;
                // A corner needs both adjoining segments to be straight. A vertex next to an arc
                // gets the single ordinary mark.
                if (prev >= 0 && SegStraight(tr, entId, prev) && SegStraight(tr, entId, vi))
                    corner = true;
            }

            if (corner)
            {
                var cur = (Curve)tr.GetObject(entId, OpenMode.ForRead);
                Point3d before = cur.GetPointAtParameter(prev);
                Point3d after = cur.GetPointAtParameter(vi + 1);
                // Each side gets its own clamped foot and distance. With the corner at (0,0),
                // before (-10,0), after (0,10) and pt (-0.01,0.02), footA is (-0.01,0) at 20 mm
                // and footB is (0,0.02) at 10 mm. With a tolerance of 15, only the first mark
                // turns red.
                Point3d footA = SegmentFoot(before, vertexPt, pt);
                Point3d footB = SegmentFoot(vertexPt, after, pt);
                double mmA = Dist2D(pt, footA) * 1000.0, mmB = Dist2D(pt, footB) * 1000.0;
                InsertMark(tr, ms, entId, footA, pt, mmA, unitMult, mmA > tolMm, layer, txtH, textStyleId);
                InsertMark(tr, ms, entId, footB, pt, mmB, unitMult, mmB > tolMm, layer, txtH, textStyleId);
            }
            else
            {
                InsertMark(tr, ms, entId, foot, pt, distMm, unitMult, exceed, layer, txtH, textStyleId);
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            // Only AutoCAD runtime errors are reported, per point, and the loop in Run moves on to
            // the next point; other exceptions propagate.
            ed.WriteMessage($"\nТочка ({pt.X:F3},{pt.Y:F3}) - ошибка: {ex.Message}");
        }
    }

    internal static ObjectId GetTextStyleId(Transaction tr, Database db, string styleName)
    {
        var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // Null when the style is missing, which InsertMark treats as keeping the default style.
        if (!tst.Has(styleName)) return ObjectId.Null;
        return tst[styleName];
    }

    internal static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is left as it is. The table is upgraded to write only when a layer is
        // created.
        if (lt.Has(name)) return;
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
        };
        lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
    }

    private static double GetDoubleDefault(Editor ed, string msg, double def)
    {
        var pdo = new PromptDoubleOptions(msg) { AllowNone = true };
        PromptDoubleResult res = ed.GetDouble(pdo);
        // Enter or cancel returns the given default.
        if (res.Status != PromptStatus.OK) return def;
        return res.Value;
    }
}
