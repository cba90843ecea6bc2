/*
 * Builds a TIN surface from selected POINT entities, then lets the user add, exclude or move its
 * source points and join other surfaces into it as parts. It also deletes a surface together with
 * its parts, and carries helpers for layer picking, slope offsets, work boundaries and grid-node
 * labels. Each command reads and checks the registry in a short transaction and prompts the user
 * outside it. It then writes in a single transaction under SurfaceWatcher.Suppress and calls
 * RefreshSurfaceList once that write is done. Rebuilds dispatch on the registered kind, and
 * ReuniteWithMembers then puts the faces of joined parts back into the parent's face list and
 * group. RewriteSurfaceFaces re-reads every other registry field so that only the faces, group or
 * members change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    // ------------------------------------------------------- построение и правка по точкам

    /// <summary>
    /// ПОСТРОИТЬПОВЕРХНОСТЬ: TIN по выбранным точкам (POINT). Поверхность регистрируется под
    /// введённым именем вместе с группой граней и хендлами исходных точек, поэтому наблюдатель
    /// и команды правки могут её перестроить.
    /// </summary>
    public static void BuildSurfaceInteractive()
    {
        // With no open drawing MdiActiveDocument is null, and the command returns without a
        // message.
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        // The lock spans every prompt and both transactions below, so each database write in this
        // command happens while the document is locked.
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // AllowSpaces lets the name contain spaces; Enter without text still returns OK and is
            // caught by the empty-name check after trimming.
            var nameRes = ed.GetString(new PromptStringOptions("\nИмя новой поверхности: ") { AllowSpaces = true });
            if (nameRes.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            string name = nameRes.StringResult?.Trim();
            if (string.IsNullOrEmpty(name)) { WriteLine("[GEOVOL] Имя поверхности не может быть пустым."); return; }
            // The registry's own naming rules decide validity, and its error text is printed as
            // returned.
            if (!SurfaceRegistry.ValidateSurfaceName(name, out string nameErr))
            {
                WriteLine($"[GEOVOL] Ошибка в имени «{name}»: {nameErr}");
                return;
            }
            // A separate read-only transaction checks that the name is free and is closed before
            // the selection prompt, so no transaction stays open while the user picks points.
            using (var trN = db.TransactionManager.StartTransaction())
            {
                bool taken = SurfaceRegistry.SurfaceExists(trN, db, name);
                trN.Commit();
                if (taken)
                {
                    WriteLine($"[GEOVOL] Поверхность «{name}» уже существует. Выберите другое имя или сначала удалите существующую.");
                    return;
                }
            }

            // Null means the selection was cancelled. The list holds distinct handles, not
            // distinct positions, so two coincident POINTs still count as two.
            List<string> handles = SelectPointHandles(ed, "\nВыберите точки поверхности (POINT): ");
            if (handles == null) { WriteLine("[GEOVOL] Ничего не выбрано."); return; }
            // Three points are the minimum for a single triangle. The check runs before anything
            // is written, so a rejected selection leaves the registry untouched.
            if (handles.Count < 3)
            {
                WriteLine($"[GEOVOL] Ошибка: для поверхности нужно не меньше 3 точек (выбрано {handles.Count}).");
                return;
            }

            // A null triangle count is read by the messages below as "registered, but no mesh";
            // the point count is reported in both cases.
            int? tris;
            int pts;
            // A new surface has no applied boundaries yet, hence the empty list. It also has no
            // parts, so ReuniteWithMembers is not called here.
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                (tris, pts) = RebuildSurfaceGeometry(tr, db, name, handles, new List<string>());
                tr.Commit();
            }
            if (tris.HasValue)
                WriteLine($"[GEOVOL] Поверхность «{name}» построена: точек {pts}, треугольников {tris}.");
            else
                WriteLine($"[GEOVOL] Поверхность «{name}» зарегистрирована, но сетку построить не удалось (точек {pts}) — см. сообщение выше.");
            // The surface list is refreshed only after the commit, so it reads the new registry
            // record.
            RefreshSurfaceList();
        }
    }

    /// <summary>Добавить выбранные точки в исходные точки поверхности и перестроить её.</summary>
    public static void AddPointsInteractive(string surfaceName)
    {
        // An empty name means nothing is selected in the surface list; the command stops before
        // touching the document.
        if (string.IsNullOrEmpty(surfaceName))
        {
            WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
            return;
        }
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // CheckPointSurface rejects a missing surface, a line-based one and one without source
            // points, printing the reason itself.
            if (!CheckPointSurface(db, surfaceName, "Добавить точки")) return;

            // The selection prompt runs before the write transaction is opened; cancel (null) and
            // an empty set end the command the same way.
            List<string> picked = SelectPointHandles(ed, "\nВыберите точки, добавляемые в поверхность «" + surfaceName + "»: ");
            if (picked == null || picked.Count == 0) { WriteLine("[GEOVOL] Ничего не выбрано."); return; }

            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Picked handles are appended to the stored list only if absent. Example: stored
                // [A, B, C], picked [B, D] gives [A, B, C, D] and added = 1.
                List<string> handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName);
                int added = 0;
                foreach (string h in picked)
                    if (!handles.Contains(h)) { handles.Add(h); added++; }
                // When every picked point is already a source, nothing is rebuilt; the transaction
                // is still committed so that it ends normally.
                if (added == 0)
                {
                    WriteLine($"[GEOVOL] Все выбранные точки уже входят в поверхность «{surfaceName}».");
                    tr.Commit();
                    return;
                }
                // The surface's applied boundaries are passed unchanged, so the rebuild uses the
                // same boundary list as before the edit.
                var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName);
                // The own rebuild comes first and ReuniteWithMembers second; the counts it returns
                // are totals over the surface and all its joined parts.
                var (tris, pts) = RebuildSurfaceGeometry(tr, db, surfaceName, handles, applied);
                (tris, pts) = ReuniteWithMembers(tr, db, surfaceName, tris, pts);
                tr.Commit();
                WriteLine($"[GEOVOL] В поверхность «{surfaceName}» добавлено точек: {added}. " +
                          (tris.HasValue ? $"Перестроена: точек {pts}, треугольников {tris}." : $"Сетку построить не удалось (точек {pts})."));
            }
            RefreshSurfaceList();
        }
    }

    /// <summary>
    /// Исключить из поверхности ближайшую к указанию исходную точку и перестроить её.
    /// Сам объект POINT остаётся в чертеже.
    /// </summary>
    public static void DeletePointInteractive(string surfaceName)
    {
        if (string.IsNullOrEmpty(surfaceName))
        {
            WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
            return;
        }
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (!CheckPointSurface(db, surfaceName, "Удалить точку")) return;

            // The picked location does not have to hit a point exactly; the nearest live source
            // point to it is chosen below.
            var pr = ed.GetPoint(new PromptPointOptions("\nУкажите удаляемую точку поверхности «" + surfaceName + "»: "));
            if (pr.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }

            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Stored handles may include points erased from the drawing; only the resolved
                // live ones, with their positions, are candidates for exclusion.
                List<string> handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName);
                var live = SurfaceRegistry.ResolveLiveSourcePoints(tr, db, handles);
                if (live.Count == 0)
                {
                    WriteLine($"[GEOVOL] У поверхности «{surfaceName}» нет живых исходных точек.");
                    tr.Commit();
                    return;
                }
                // FindNearestPair returns both the handle and the position of the chosen point;
                // the position is used only in the message.
                var (h, p) = FindNearestPair(pr.Value, live.Select(l => (l.handle, l.position)).ToList());
                // Only the handle leaves the surface's source list. The POINT entity is not
                // erased, so it can be added back later.
                handles.Remove(h);
                var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, surfaceName);
                var (tris, pts) = RebuildSurfaceGeometry(tr, db, surfaceName, handles, applied);
                (tris, pts) = ReuniteWithMembers(tr, db, surfaceName, tris, pts);
                tr.Commit();
                // The printed coordinates are those of the excluded source point, formatted by
                // Fmt3.
                WriteLine($"[GEOVOL] Точка {h} ({Fmt3(p.X)}, {Fmt3(p.Y)}, {Fmt3(p.Z)}) исключена из поверхности «{surfaceName}». " +
                          (tris.HasValue ? $"Перестроена: точек {pts}, треугольников {tris}." : $"Сетку построить не удалось (точек {pts})."));
            }
            RefreshSurfaceList();
        }
    }

    /// <summary>
    /// Переместить ближайшую к указанию исходную точку поверхности в новое положение
    /// (отметка — введённая, Enter — прежняя) и перестроить поверхность.
    /// </summary>
    public static void MovePointInteractive(string surfaceName)
    {
        if (string.IsNullOrEmpty(surfaceName))
        {
            WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
            return;
        }
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (!CheckPointSurface(db, surfaceName, "Переместить точку")) return;

            var pr = ed.GetPoint(new PromptPointOptions("\nУкажите перемещаемую точку поверхности «" + surfaceName + "»: "));
            if (pr.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }

            string handle;
            Point3d from;
            // This transaction only reads the live source points, and it is committed before the
            // second and third prompts run.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var live = SurfaceRegistry.ResolveLiveSourcePoints(tr, db, SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName));
                tr.Commit();
                if (live.Count == 0)
                {
                    WriteLine($"[GEOVOL] У поверхности «{surfaceName}» нет живых исходных точек.");
                    return;
                }
                (handle, from) = FindNearestPair(pr.Value, live.Select(l => (l.handle, l.position)).ToList());
            }

            // BasePoint = from draws a rubber band from the current point position to the cursor.
            var toRes = ed.GetPoint(new PromptPointOptions("\nНовое положение точки: ") { UseBasePoint = true, BasePoint = from });
            if (toRes.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            // The current elevation is shown as the default. AllowNone lets Enter keep it, and
            // zero or negative elevations are accepted.
            var zOpts = new PromptDoubleOptions($"\nОтметка точки <{Fmt3(from.Z)}>: ")
            {
                AllowNone = true, AllowNegative = true, AllowZero = true, DefaultValue = from.Z, UseDefaultValue = true
            };
            var zRes = ed.GetDouble(zOpts);
            // Any status other than OK or None (Enter) counts as a cancel, and nothing has been
            // written yet at that point.
            if (zRes.Status != PromptStatus.OK && zRes.Status != PromptStatus.None) { WriteLine("[GEOVOL] Отменено."); return; }
            // Example: the old Z is 12.5. Pressing Enter keeps 12.5, while typing 13 gives 13.
            double z = zRes.Status == PromptStatus.None ? from.Z : zRes.Value;
            // X and Y come from the picked point and Z from the elevation prompt, so the picked
            // point's own Z is ignored.
            var to = new Point3d(toRes.Value.X, toRes.Value.Y, z);

            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The POINT entity itself is moved. When that fails, the surface is left unbuilt
                // and the transaction still commits.
                if (!SurfaceRegistry.TryMoveSourcePoint(tr, db, handle, to))
                {
                    WriteLine($"[GEOVOL] Точку {handle} переместить не удалось (объект не найден или не POINT).");
                    tr.Commit();
                    return;
                }
                // RebuildAnySurface rebuilds the named surface and then reunites its parts.
                var (tris, pts) = RebuildAnySurface(tr, db, surfaceName);
                tr.Commit();
                WriteLine($"[GEOVOL] Точка {handle} перемещена в ({Fmt3(to.X)}, {Fmt3(to.Y)}, {Fmt3(to.Z)}). " +
                          (tris.HasValue ? $"Поверхность «{surfaceName}» перестроена: точек {pts}, треугольников {tris}." : $"Сетку построить не удалось (точек {pts})."));
            }
            RefreshSurfaceList();
        }
    }

    // Hex handles of the selected DBPoints; null when the selection is cancelled.
    private static List<string> SelectPointHandles(Editor ed, string message)
    {
        // The filter on DXF code 0 (entity type) lets only POINT entities into the selection.
        var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") });
        var res = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message }, filter);
        if (res.Status != PromptStatus.OK) return null;
        // Handles are stored as their hex strings; Distinct keeps an object picked twice from
        // being listed twice.
        return res.Value.GetObjectIds().Select(id => id.Handle.ToString()).Distinct().ToList();
    }

    // The point-editing commands work only on a registered surface built from points.
    private static bool CheckPointSurface(Database db, string surfaceName, string action)
    {
        // The transaction only reads and is committed in the finally block on every return path.
        using var tr = db.TransactionManager.StartTransaction();
        try
        {
            if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
            {
                WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                return false;
            }
            // A true result from WarnIfLineSurface ends the check, and the message it prints
            // stands as the reason.
            if (WarnIfLineSurface(tr, db, surfaceName, action)) return false;
            // The kind must be the points kind and the source list must not be empty; either
            // failure prints the same message.
            if (SurfaceRegistry.GetSurfaceKind(tr, db, surfaceName) != SurfaceRegistry.KindPoints
                || SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, surfaceName).Count == 0)
            {
                WriteLine($"[GEOVOL] «{action}»: поверхность «{surfaceName}» построена не по точкам — исходных точек у неё нет.");
                return false;
            }
            return true;
        }
        finally { tr.Commit(); }
    }

    // ------------------------------------------------------- объединение

    /// <summary>
    /// ОБЪЕДИНИТЬПОВЕРХНОСТИ: к поверхности присоединяются другие (со своими частями). Они
    /// остаются в реестре как части (с родителем), их грани входят в грани и группу родителя.
    /// </summary>
    public static void MergeSurfacesInteractive(string targetName)
    {
        // The target comes from the tree selection; with none selected the command stops at once.
        if (string.IsNullOrEmpty(targetName))
        {
            WriteLine("[GEOVOL] Сначала выберите в дереве поверхность, к которой присоединять другие.");
            return;
        }
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            List<string> candidates;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Only the target's existence is checked here. The candidate list is read once, in
                // the same transaction, before the pick loop starts.
                if (!SurfaceRegistry.SurfaceExists(tr, db, targetName))
                {
                    WriteLine($"[GEOVOL] Поверхность «{targetName}» не найдена в реестре.");
                    tr.Commit();
                    return;
                }
                candidates = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                tr.Commit();
            }

            var sources = new List<string>();
            while (true)
            {
                // Each round excludes the target and surfaces already picked. Example: candidates
                // [T, A, B] with target T offer [A, B]; after A, [B]; after B the list is empty
                // and the loop ends.
                var left = candidates.Where(n => n != targetName && !sources.Contains(n)).ToList();
                if (left.Count == 0) break;
                // The first prompt names the target, and later ones tell the user that Esc
                // finishes the list.
                string pick = PickTargetSurface(ed, db, left, null, "Присоединяемая",
                    sources.Count == 0 ? "Какую поверхность присоединить к «" + targetName + "»" : "Ещё одну (Esc — закончить)");
                // A null pick (Esc) ends the loop with the surfaces picked so far.
                if (pick == null) break;
                sources.Add(pick);
            }
            if (sources.Count == 0) { WriteLine("[GEOVOL] Ничего не присоединено."); return; }

            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var newMembers = new List<string>();
                // Each source and each of its parts are added to the target's members and get the
                // target as parent. Example: joining A with part A1 to T adds [A, A1], and both
                // now have parent T.
                foreach (string s in sources)
                {
                    newMembers.Add(s);
                    // Parts of a joined surface become parts of the target directly.
                    foreach (string m in SurfaceRegistry.GetSurfaceMemberNames(tr, db, s))
                    {
                        newMembers.Add(m);
                        SurfaceRegistry.SetAbsorbedParent(tr, db, m, targetName);
                    }
                    SurfaceRegistry.SetAbsorbedParent(tr, db, s, targetName);
                }
                // Members are added only after every parent link is set, and the target is rebuilt
                // in the same transaction, so its group and faces include all new parts.
                SurfaceRegistry.AddMemberNames(tr, db, targetName, newMembers);
                var (tris, pts) = RebuildAnySurface(tr, db, targetName);
                tr.Commit();
                WriteLine($"[GEOVOL] К поверхности «{targetName}» присоединены: {string.Join(", ", newMembers)}. " +
                          (tris.HasValue ? $"Итого точек {pts}, треугольников {tris}." : $"Сетку построить не удалось (точек {pts})."));
            }
            RefreshSurfaceList();
        }
    }

    /// <summary>
    /// После перестройки поверхности возвращает в неё присоединённые части: каждая часть
    /// перестраивается (или её стёртые перестройкой родителя грани восстанавливаются), и её
    /// грани добавляются в грани и группу родителя. Возвращает суммарные (треугольники, точки).
    /// </summary>
    private static (int? Triangles, int Points) ReuniteWithMembers(Transaction tr, Database db, string name, int? tris, int pts)
    {
        // A surface without parts keeps the counts it was given.
        List<string> members = SurfaceRegistry.GetSurfaceMemberNames(tr, db, name);
        if (members.Count == 0) return (tris, pts);

        var joined = new List<string>();
        int memberTris = 0, memberPts = 0;
        foreach (string m in members)
        {
            // Member names with no registry record are skipped and add nothing to the counts.
            if (!SurfaceRegistry.SurfaceExists(tr, db, m)) continue;
            // The parent's rebuild erased the faces it listed, the parts' faces among them.
            var (mt, mp) = RebuildAnySurfaceOwn(tr, db, m, restoreFaces: true);
            // A part whose mesh failed (null triangles) adds 0 triangles but still adds its
            // points.
            memberTris += mt ?? 0;
            memberPts += mp;
            // Only faces that resolve to live objects after the part's rebuild are joined into the
            // parent.
            foreach (string h in SurfaceRegistry.GetSurfaceHandles(tr, db, m))
                if (TryHandleToId(db, h, out ObjectId id) && !id.IsErased) joined.Add(h);
        }
        if (joined.Count > 0)
        {
            // The union keeps the parent's own faces first, then the parts' faces in member order,
            // each handle once.
            var own = SurfaceRegistry.GetSurfaceHandles(tr, db, name);
            var all = new List<string>(own);
            foreach (string h in joined) if (!all.Contains(h)) all.Add(h);
            string group = SurfaceRegistry.GetSurfaceGroupHandle(tr, db, name);
            // If the parent's group still exists, the parts' faces are appended to it. Otherwise a
            // new group is created from the whole union, and its handle goes into the record.
            if (group != null && TryHandleToId(db, group, out ObjectId gid) && !gid.IsErased
                && tr.GetObject(gid, OpenMode.ForWrite) is Group g)
            {
                foreach (string h in joined)
                    if (TryHandleToId(db, h, out ObjectId fid)) g.Append(fid);
            }
            else
            {
                group = SurfaceRegistry.CreateSurfaceGroup(tr, db, name, all);
            }
            // The record is rewritten with the union, so later reads of the parent's faces include
            // the parts.
            RewriteSurfaceFaces(tr, db, name, all, group);
        }
        // Example: own 100 and parts 40 give 140. Own null and parts 40 give 40, and own null with
        // parts 0 stays null, so null means no triangles anywhere.
        int total = (tris ?? 0) + memberTris;
        return (tris.HasValue || memberTris > 0 ? total : (int?)null, pts + memberPts);
    }

    // Rewrites the record with another face list and group, every other field passed through.
    private static void RewriteSurfaceFaces(Transaction tr, Database db, string name, List<string> faces, string group)
    {
        // WriteSurfaceRecord takes the whole record, so every other field is read first and passed
        // back as it was.
        var (lineA, lineB) = SurfaceRegistry.GetSurfaceLineHandles(tr, db, name);
        var (elev, ratio, side) = SurfaceRegistry.GetSlopeToElevationParams(tr, db, name);
        var (target, dRatio, dSide) = SurfaceRegistry.GetDaylightParams(tr, db, name);
        var (extTarget, extRatio, extAuto) = SurfaceRegistry.GetExtendDaylightParams(tr, db, name);
        var (topSrc, bottomSrc) = SurfaceRegistry.GetPerimeterSourceParams(tr, db, name);
        var (volA, volB) = SurfaceRegistry.GetVolumeSourceNames(tr, db, name);
        string kind = SurfaceRegistry.GetSurfaceKind(tr, db, name);
        // Point surfaces are written with a null kind; every other kind is written back as read.
        SurfaceRegistry.WriteSurfaceRecord(tr, db, name, faces,
            SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, name),
            SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, name),
            group, SurfaceRegistry.GetVisibilityMode(tr, db, name),
            kind == SurfaceRegistry.KindPoints ? null : kind, lineA, lineB,
            SurfaceRegistry.GetSurfaceMemberNames(tr, db, name), SurfaceRegistry.GetAbsorbedParent(tr, db, name),
            elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto,
            SurfaceRegistry.GetExtendDaylightPointHandles(tr, db, name),
            SurfaceRegistry.GetDaylightInteriorStep(tr, db, name), SurfaceRegistry.GetExtendInteriorStep(tr, db, name),
            topSrc, bottomSrc, SurfaceRegistry.GetPinnedEdges(tr, db, name), volA, volB);
    }

    /// <summary>
    /// Удаляет поверхность и все её присоединённые части: грани, группы, записи реестра и
    /// правки рёбер. Возвращает число удалённых частей.
    /// </summary>
    private static int DeleteSurfaceCascade(Transaction tr, Database db, string name)
    {
        // Deletion is depth-first: each part, with its own parts, goes before the surface itself.
        // Example: T with parts A (holding A1) and B returns 1 + 1 for A and 0 + 1 for B, 3 in
        // all.
        int detached = 0;
        foreach (string m in SurfaceRegistry.GetSurfaceMemberNames(tr, db, name))
        {
            // A member name with no registry record is skipped and not counted.
            if (!SurfaceRegistry.SurfaceExists(tr, db, m)) continue;
            detached += DeleteSurfaceCascade(tr, db, m) + 1;
        }
        // A part deleted on its own leaves its parent's member list.
        string parent = SurfaceRegistry.GetAbsorbedParent(tr, db, name);
        // Entities go first, then the registry record, then the edge edits stored under the same
        // name.
        SurfaceRegistry.EraseSurfaceEntities(tr, db, name);
        SurfaceRegistry.DeleteSurface(tr, db, name);
        EdgeEditRegistry.Delete(tr, db, name);
        // The parent's record is updated only if the parent still exists, for instance when a
        // single part is deleted rather than the parent.
        if (parent != null && SurfaceRegistry.SurfaceExists(tr, db, parent))
        {
            // The faces are filtered to live ones because the erase above has just removed this
            // part's faces from the parent's list.
            var left = SurfaceRegistry.GetSurfaceMemberNames(tr, db, parent).Where(n => n != name).ToList();
            var faces = SurfaceRegistry.GetSurfaceHandles(tr, db, parent)
                .Where(h => TryHandleToId(db, h, out ObjectId id) && !id.IsErased).ToList();
            RewriteSurfaceFacesAndMembers(tr, db, parent, faces, left);
        }
        return detached;
    }

    /// <summary>
    /// Writes the faces with the current group through RewriteSurfaceFaces, then writes the record
    /// a second time when the member list differs.
    /// </summary>
    private static void RewriteSurfaceFacesAndMembers(Transaction tr, Database db, string name, List<string> faces, List<string> members)
    {
        string group = SurfaceRegistry.GetSurfaceGroupHandle(tr, db, name);
        RewriteSurfaceFaces(tr, db, name, faces, group);
        // The member list is replaced through the pass-through writers: clear then re-add.
        if (SurfaceRegistry.GetSurfaceMemberNames(tr, db, name).SequenceEqual(members)) return;
        var (lineA, lineB) = SurfaceRegistry.GetSurfaceLineHandles(tr, db, name);
        string kind = SurfaceRegistry.GetSurfaceKind(tr, db, name);
        var (elev, ratio, side) = SurfaceRegistry.GetSlopeToElevationParams(tr, db, name);
        var (target, dRatio, dSide) = SurfaceRegistry.GetDaylightParams(tr, db, name);
        var (extTarget, extRatio, extAuto) = SurfaceRegistry.GetExtendDaylightParams(tr, db, name);
        var (topSrc, bottomSrc) = SurfaceRegistry.GetPerimeterSourceParams(tr, db, name);
        var (volA, volB) = SurfaceRegistry.GetVolumeSourceNames(tr, db, name);
        // The group handle read at the start is reused, so both writes carry the same group.
        SurfaceRegistry.WriteSurfaceRecord(tr, db, name, faces,
            SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, name),
            SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, name),
            group, SurfaceRegistry.GetVisibilityMode(tr, db, name),
            kind == SurfaceRegistry.KindPoints ? null : kind, lineA, lineB,
            members, SurfaceRegistry.GetAbsorbedParent(tr, db, name),
            elev, ratio, side, target, dRatio, dSide, extTarget, extRatio, extAuto,
            SurfaceRegistry.GetExtendDaylightPointHandles(tr, db, name),
            SurfaceRegistry.GetDaylightInteriorStep(tr, db, name), SurfaceRegistry.GetExtendInteriorStep(tr, db, name),
            topSrc, bottomSrc, SurfaceRegistry.GetPinnedEdges(tr, db, name), volA, volB);
    }

    /// <summary>
    /// Перестраивает поверхность любого вида (по точкам, по линиям, средняя поверхность объёма)
    /// вместе с её присоединёнными частями. Поверхность без исходных точек (из граней, из файла,
    /// из LandXML) не опустошается: её грани остаются как есть.
    /// </summary>
    private static (int? Triangles, int Points) RebuildAnySurface(Transaction tr, Database db, string name)
    {
        // Rebuilds the surface alone first, then ReuniteWithMembers puts its parts back and adds
        // their counts.
        var (tris, pts) = RebuildAnySurfaceOwn(tr, db, name);
        return ReuniteWithMembers(tr, db, name, tris, pts);
    }

    // The surface alone, without its parts. restoreFaces brings back erased faces of a surface
    // without source points (a part whose faces the parent's rebuild erased).
    private static (int? Triangles, int Points) RebuildAnySurfaceOwn(Transaction tr, Database db, string name, bool restoreFaces = false)
    {
        // Line surfaces are rebuilt from their two stored line handles and volume-mid surfaces by
        // their own builder; every other kind falls through to the source points.
        string kind = SurfaceRegistry.GetSurfaceKind(tr, db, name);
        if (kind == SurfaceRegistry.KindLines)
        {
            var (a, b) = SurfaceRegistry.GetSurfaceLineHandles(tr, db, name);
            return RebuildSlopeSurfaceGeometry(tr, db, name, a, b);
        }
        if (kind == SurfaceRegistry.KindVolumeMid)
        {
            return RebuildMidSurfaceGeometry(tr, db, name);
        }
        List<string> handles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, name);
        // Without source points nothing can be retriangulated, so the stored faces are only
        // counted.
        if (handles.Count == 0)
        {
            // Faces read from 3D faces, a file or LandXML stay as they are.
            int live = 0;
            foreach (string h in SurfaceRegistry.GetSurfaceHandles(tr, db, name))
            {
                if (!TryHandleToId(db, h, out ObjectId id)) continue;
                // Opening an erased object with openErased and calling Erase(false) unerases it.
                // If this fails, the face is skipped and not counted.
                if (id.IsErased)
                {
                    if (!restoreFaces) continue;
                    try { tr.GetObject(id, OpenMode.ForWrite, true).Erase(false); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                }
                live++;
            }
            // With no live faces the triangle count is null; the point count is always 0 for this
            // kind.
            return (live > 0 ? live : (int?)null, 0);
        }
        // A point surface is rebuilt from all stored handles with its applied boundaries.
        return RebuildSurfaceGeometry(tr, db, name, handles, SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, name));
    }

    // ------------------------------------------------------- выбор слоёв (командная строка)

    /// <summary>
    /// Выбор слоёв в командной строке: список слоёв чертежа с номерами, ответ — номера или имена
    /// через запятую. null — отмена или пустой ответ.
    /// </summary>
    private static List<string> PickLayers(Database db)
    {
        // All layer names are read in one transaction and then sorted case-insensitively, so the
        // printed numbers match the indexes used when parsing the answer.
        var names = new List<string>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in lt)
                names.Add(((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
            tr.Commit();
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        WriteLine("[GEOVOL] Слои чертежа:");
        for (int i = 0; i < names.Count; i++) WriteLine($"  {i + 1}. {names[i]}");
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        var res = ed.GetString(new PromptStringOptions("\nНомера или имена слоёв через запятую: ") { AllowSpaces = true });
        // Cancel, or an answer with only spaces, returns null before anything is parsed.
        if (res.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(res.StringResult)) return null;
        var chosen = new List<string>();
        // Commas and semicolons both separate entries, and empty entries are dropped.
        foreach (string part in res.StringResult.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string p = part.Trim();
            // An integer from 1 to Count is taken as a printed index; anything else is matched by
            // name ignoring case. A layer named with an in-range number is therefore read as an
            // index.
            string layer = int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k) && k >= 1 && k <= names.Count
                ? names[k - 1]
                : names.FirstOrDefault(n => string.Equals(n, p, StringComparison.OrdinalIgnoreCase));
            if (layer == null) { WriteLine($"[GEOVOL] Слой «{p}» не найден — пропущен."); continue; }
            // Repeated entries, by number or by name, give one layer in the result.
            if (!chosen.Contains(layer)) chosen.Add(layer);
        }
        // If no entry matched, the result is null, the same as a cancel.
        return chosen.Count == 0 ? null : chosen;
    }

    // ------------------------------------------------------- геометрия откосов

    /// <summary>
    /// Единичная нормаль отрезка в плане, справа по ходу a→b (наружу у контура против часовой,
    /// как OutwardSegmentNormal); нулевая для совпадающих точек.
    /// </summary>
    private static Vector2d SegmentNormal(Point3d a, Point3d b)
    {
        // Only the plan components are used; Z does not affect the normal.
        var d = new Vector2d(b.X - a.X, b.Y - a.Y);
        // Segments shorter than 1e-9 give a zero vector instead of a failed normalisation.
        if (d.Length < 1e-9) return new Vector2d(0, 0);
        d = d.GetNormal();
        // Rotating the unit direction clockwise gives the right side. Example: a = (0,0), b =
        // (1,0) gives (0,-1).
        return new Vector2d(d.Y, -d.X);
    }

    /// <summary>
    /// +1, если указанная точка лежит со стороны нормалей (справа по ходу линии), иначе −1:
    /// по ближайшему в плане отрезку линии (для одной вершины — по её нормали).
    /// </summary>
    private static double SignOfSide(List<Point3d> source, Vector2d[] normals, Point3d sidePoint, bool closed)
    {
        // An empty source line always reports the positive side.
        int n = source.Count;
        if (n == 0) return 1.0;
        if (n == 1)
        {
            // For one vertex the sign is that of the dot product of its normal with the vector to
            // the picked point; an empty normals array gives +1.
            var v = new Vector2d(sidePoint.X - source[0].X, sidePoint.Y - source[0].Y);
            return normals.Length > 0 && normals[0].DotProduct(v) < 0 ? -1.0 : 1.0;
        }
        var p = new Point2d(sidePoint.X, sidePoint.Y);
        double best = double.MaxValue;
        double sign = 1.0;
        // A closed line adds the segment from the last vertex back to the first.
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            Point3d a = source[i], b = source[(i + 1) % n];
            var a2 = new Point2d(a.X, a.Y);
            var ab = new Vector2d(b.X - a.X, b.Y - a.Y);
            double len2 = ab.DotProduct(ab);
            // Zero-length segments are skipped so the projection below never divides by zero.
            if (len2 < 1e-18) continue;
            // The projection parameter is clamped to [0, 1], so the closest point always lies on
            // the segment, its ends included.
            double t = Math.Max(0, Math.Min(1, (p - a2).DotProduct(ab) / len2));
            var closest = a2 + ab * t;
            double d = p.GetDistanceTo(closest);
            // The comparison is strict, so among segments at equal distance the first one decides.
            if (d >= best) continue;
            best = d;
            // Example: segment (0,0)–(10,0) and picked point (5,-2) give closest (5,0), normal
            // (0,-1) and dot 2, so the sign is +1.
            double side = SegmentNormal(a, b).DotProduct(p - closest);
            // On the segment's own line the vertex normal of the nearer end decides.
            if (Math.Abs(side) < 1e-12)
                side = normals[t < 0.5 ? i : (i + 1) % n].DotProduct(p - closest);
            sign = side < 0 ? -1.0 : 1.0;
        }
        return sign;
    }

    /// <summary>
    /// Нижняя линия откоса до отметки: каждая вершина верхней линии сдвигается по своей нормали
    /// (с выбранной стороны) на |отметка − Z| / уклон и получает заданную отметку.
    /// </summary>
    private static List<Point3d> ComputeSlopeToElevationPointsFromSign(List<Point3d> topPoints, double targetElevation,
        double ratio, double sideSign, bool closed)
    {
        // The vertex normals come from ComputeVertexNormals with the same closed flag, one per top
        // point.
        var normals = ComputeVertexNormals(topPoints, closed);
        var result = new List<Point3d>(topPoints.Count);
        for (int i = 0; i < topPoints.Count; i++)
        {
            Point3d p = topPoints[i];
            // Example: Z = 105, target 100, ratio 0.5 gives a horizontal offset of 10. A ratio of
            // zero or less gives no offset, so points drop straight to the target.
            double horizontal = ratio > 0 ? Math.Abs(targetElevation - p.Z) / ratio : 0.0;
            // sideSign is expected to be ±1 (as from SignOfSide); it flips the normal to the
            // chosen side.
            Vector2d dir = normals[i] * sideSign;
            // Every result point has the target elevation, whatever the Z of the top point was.
            result.Add(new Point3d(p.X + dir.X * horizontal, p.Y + dir.Y * horizontal, targetElevation));
        }
        return result;
    }

    // ------------------------------------------------------- границы

    /// <summary>
    /// Действующая граница работ поверхности: первая по порядку применения зарегистрированная
    /// WORK-граница с живым замкнутым контуром. Остальные WORK-границы применяются как
    /// внутренние; при report об этом сообщается.
    /// </summary>
    private static string? ResolveEffectiveWorkBoundary(Transaction tr, Database db, List<string> appliedBoundaries, bool report)
    {
        // Boundaries are checked in application order, so the first qualifying one wins.
        string effective = null;
        foreach (string b in appliedBoundaries)
        {
            // Unknown boundaries and those of a type other than WORK are skipped without a
            // message.
            if (!BoundaryRegistry.Exists(tr, db, b) || BoundaryRegistry.GetType(tr, db, b) != "WORK") continue;
            var live = BoundaryRegistry.GetLiveGeometry(tr, db, b);
            // A boundary with no live geometry is skipped without a message.
            if (live == null) continue;
            // An open contour, or one with fewer than 3 ring points, is reported when report is
            // set and never becomes the effective boundary.
            if (!live.Value.Closed || live.Value.Ring.Count < 3)
            {
                if (report)
                    WriteLine($"[GEOVOL] Граница работ «{b}» не замкнута — поверхность по ней не обрезается (применена как внутренняя).");
                continue;
            }
            // Example: applied [W1 open, W2 closed, W3 closed] gives W2. With report set, W1 is
            // reported as open and W3 as applied internally.
            if (effective == null) { effective = b; continue; }
            if (report)
                WriteLine($"[GEOVOL] Границ работ несколько: действует «{effective}», «{b}» применена как внутренняя.");
        }
        return effective;
    }

    /// <summary>Контур с точками пересечения, вставленными по порядку вдоль каждого ребра.</summary>
    private static List<Point2d> BuildAugmented(List<Point2d> poly, List<(double t, Point2d p)>[] crossings)
    {
        var result = new List<Point2d>();
        // Add drops a point within 1e-9 of the previous one, so a crossing that falls on a vertex
        // is not doubled.
        void Add(Point2d p)
        {
            if (result.Count > 0 && result[^1].GetDistanceTo(p) < 1e-9) return;
            result.Add(p);
        }
        // crossings[i] is read as the list for the edge starting at poly[i], so the array needs at
        // least poly.Count entries.
        for (int i = 0; i < poly.Count; i++)
        {
            Add(poly[i]);
            // Each edge's crossings are inserted sorted by their parameter t, in the order they
            // occur along the edge.
            foreach (var (t, p) in crossings[i].OrderBy(c => c.t)) Add(p);
        }
        // A last point equal to the first is removed, so the ring is stored without a closing
        // duplicate.
        if (result.Count > 1 && result[^1].GetDistanceTo(result[0]) < 1e-9) result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>Точка внутри контура или на его ребре.</summary>
    private static bool IsInsideBoundary(Point2d p, List<Point2d> poly)
        => poly != null && poly.Count >= 3 && (PointOnLoopEdge(p, poly) || PointInPolygon(p, poly));

    /// <summary>Точка, где отрезок от внутренней точки к внешней пересекает контур (ближайшая к внутренней).</summary>
    private static Point2d ClipToBoundary(Point2d inside, Point2d outside, List<Point2d> poly)
    {
        double bestT = double.MaxValue;
        Point2d best = outside;
        // j trails i by one, starting at the last vertex, so the closing edge from the last to the
        // first vertex is tested too.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // Of all edge crossings, the one with the smallest t from TrySegSegIntersect is kept.
            if (TrySegSegIntersect(inside, outside, poly[j], poly[i], out double t, out _, out Point2d pt) && t < bestT)
            {
                bestT = t;
                best = pt;
            }
        }
        // If no edge is crossed, the outside point is returned unchanged.
        return best;
    }

    // ------------------------------------------------------- картограмма: отметки в узлах

    /// <summary>Отметки начальной (чёрная) и конечной (красная) поверхностей в точке плана.</summary>
    private static (bool HasBlack, double Black, bool HasRed, double Red) SampleNodeElevations(
        Transaction tr, Database db, List<string> facesStart, List<string> facesEnd, Point2d world)
    {
        // Both surfaces are sampled on their own; a false flag means that side's value is not used
        // by the labels.
        bool hasBlack = SurfaceSampling.TrySampleElevation(tr, db, facesStart, world, out double black);
        bool hasRed = SurfaceSampling.TrySampleElevation(tr, db, facesEnd, world, out double red);
        return (hasBlack, black, hasRed, red);
    }

    /// <summary>
    /// Подписи узла картограммы: справа сверху — проектная (красная) отметка, справа снизу —
    /// существующая (чёрная), слева сверху — рабочая отметка (красная − чёрная, со знаком).
    /// Узел, уже подписанный ближе dedupTol, пропускается.
    /// </summary>
    private static void PlaceNodeElevationLabels(Transaction tr, BlockTableRecord space, string layer, ObjectId textStyleId,
        Point3d world, double gridAngle, Point2d uv, bool hasBlack, double black, bool hasRed, double red,
        double textHeight, double labelOffset, double dedupTol, List<Point2d> placedPositions)
    {
        // A node with neither elevation gets no labels and is not recorded as placed.
        if (!hasBlack && !hasRed) return;
        // Nodes are compared in grid (uv) coordinates against every label placed so far.
        foreach (Point2d q in placedPositions)
            if (q.GetDistanceTo(uv) < dedupTol) return;
        // The position is recorded before any text is created, so later nodes within dedupTol are
        // skipped.
        placedPositions.Add(uv);

        // dirU runs along the grid and dirV across it, so the offsets below follow the grid's
        // rotation.
        var dirU = new Vector3d(Math.Cos(gridAngle), Math.Sin(gridAngle), 0);
        var dirV = new Vector3d(-Math.Sin(gridAngle), Math.Cos(gridAngle), 0);
        // The labels are placed at Z = 0 whatever the node's elevation.
        var basePt = new Point3d(world.X, world.Y, 0);

        void Put(string text, Point3d at, AttachmentPoint attach, short color)
        {
            var mt = new MText
            {
                Contents = text,
                Location = at,
                TextHeight = textHeight,
                Rotation = gridAngle,
                Attachment = attach,
                Layer = layer,
                ColorIndex = color,
            };
            // A null style id keeps the MText's default style.
            if (textStyleId != ObjectId.Null) mt.TextStyleId = textStyleId;
            space.AppendEntity(mt);
            tr.AddNewlyCreatedDBObject(mt, true);
        }

        // The design elevation goes up and right of the node in color index 1, attached at its
        // bottom-left corner.
        if (hasRed)
            Put(red.ToString("0.00", CultureInfo.InvariantCulture), basePt + dirU * labelOffset + dirV * labelOffset, AttachmentPoint.BottomLeft, 1);
        // The existing elevation goes down and right, using color index 256 (ByLayer) and attached
        // at its top-left corner.
        if (hasBlack)
            Put(black.ToString("0.00", CultureInfo.InvariantCulture), basePt + dirU * labelOffset - dirV * labelOffset, AttachmentPoint.TopLeft, 256);
        if (hasBlack && hasRed)
        {
            // Example: red 102.35 and black 101.80 give "+0.55". Negative values carry their own
            // minus sign, and a positive value that rounds to zero still prints as "+0.00".
            double work = red - black;
            string s = (work > 0 ? "+" : "") + work.ToString("0.00", CultureInfo.InvariantCulture);
            Put(s, basePt - dirU * labelOffset + dirV * labelOffset, AttachmentPoint.BottomRight, 256);
        }
    }

    /// <summary>Диагностика граней поверхности: сколько записано, живых, стёртых, вырожденных, диапазон Z.</summary>
    private static void LogSurfaceFaceDiagnostics(Transaction tr, Database db, string name)
    {
        // Every stored handle falls into exactly one of live or lost; the degenerate count is a
        // subset of live.
        var handles = SurfaceRegistry.GetSurfaceHandles(tr, db, name);
        int live = 0, lost = 0, degenerate = 0;
        double zMin = double.MaxValue, zMax = double.MinValue;
        foreach (string h in handles)
        {
            // A handle that does not resolve, or resolves to an erased object, counts as lost.
            if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) { lost++; continue; }
            // A live object that is not a Face also counts as lost.
            if (tr.GetObject(id, OpenMode.ForRead) is not Face f) { lost++; continue; }
            live++;
            // Only the first three vertices are read, so a fourth vertex of a quad face is
            // ignored.
            Point3d a = f.GetVertexAt(0), b = f.GetVertexAt(1), c = f.GetVertexAt(2);
            // This is twice the signed plan area; below 1e-12 the face is flagged degenerate but
            // still counted live and in the Z range.
            if (Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) < 1e-12) degenerate++;
            foreach (var p in new[] { a, b, c })
            {
                zMin = Math.Min(zMin, p.Z);
                zMax = Math.Max(zMax, p.Z);
            }
        }
        // The Z range is printed only when at least one face is live.
        WriteLine($"[GEOVOL] ДИАГНОСТИКА граней «{name}»: в реестре {handles.Count}, живых {live}, стёрто/не найдено {lost}, вырожденных в плане {degenerate}" +
                  (live > 0 ? $", Z [{zMin:0.###} .. {zMax:0.###}]." : "."));
    }
}
