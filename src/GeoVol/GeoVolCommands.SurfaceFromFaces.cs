/*
 * Builds and maintains terrain surfaces made of 3DFACE entities in the active AutoCAD drawing, and
 * keeps the GeoVol panel tree in step with the drawing's registries. RebuildSurfaceGeometry is the
 * shared core, and it runs inside a transaction the caller already opened. It erases the old faces
 * and triangulates the live source points. It then inserts pinned edges, applies the recorded
 * boundaries and the edge edits, makes new faces and a group, and rewrites the registry record.
 * The interactive commands all follow the same order: lock the document, start a transaction,
 * suppress SurfaceWatcher around any edits, commit, and only then print messages and call
 * RefreshSurfaceList. BuildSurfaceFromFaces registers existing faces per layer without re-creating
 * them, and TriKey gives a vertex-order-independent key for a triangle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;

namespace ZenroZo.GeoVol;

/// <summary>
/// Команды по проекту «ГеоВол» — пространственная (3D) обработка: цифровые
/// модели поверхностей, их контуры, переформирование для сравнительного анализа.
/// </summary>
public partial class GeoVolCommands
{
    // ------------------------------------------------------- общее ядро

    /// <summary>
    /// Пересобирает геометрию поверхности (грани, группу, запись реестра) по текущему
    /// состоянию исходных точек и применённых границ. Вызывается при открытой транзакции.
    /// Возвращает (треугольники, точек); треугольники null — грани не строились
    /// (меньше 3 точек, триангуляция не удалась или после границ/правок не осталось треугольников).
    /// </summary>
    private static (int? Triangles, int Points) RebuildSurfaceGeometry(
        Transaction tr,
        Database db,
        string name,
        List<string> sourcePointHandles,
        List<string> appliedBoundaries,
        (string ExtendMode, double Tolerance, bool HasPolygon, List<string> PolyHandles, double Step)? newExtendParams = null)
    {
        // The sanitized name becomes the layer tag that EnsureLayer creates and MakeFaces assigns
        // to the new faces.
        string tag = SurfaceBuilder.SanitizeLayerName(name);

        // Параметры достраивания: если вызывающий код передал новые — берём их из аргументов,
        // иначе читаем из реестра.
        string extendMode;
        double? extendTolerance;
        bool extendHasPoly;
        List<string> extendPolyNow;
        double extendStep;
        // Extend parameters passed by the caller replace the registry values, and because they are
        // written back at the record write below, passing them also stores them.
        if (newExtendParams.HasValue)
        {
            var ep = newExtendParams.Value;
            extendMode      = ep.ExtendMode;
            extendTolerance = ep.Tolerance;
            extendHasPoly   = ep.HasPolygon;
            extendPolyNow   = ep.PolyHandles;
            extendStep      = ep.Step;
        }
        else
        {
            (extendMode, extendTolerance, extendHasPoly) =
                SurfaceRegistry.GetExtendDaylightParams(tr, db, name);
            extendPolyNow    = SurfaceRegistry.GetExtendDaylightPointHandles(tr, db, name);
            extendStep       = SurfaceRegistry.GetExtendInteriorStep(tr, db, name);
        }
        // These registry values are read before the surface's entities are erased and are passed
        // back unchanged into WriteSurfaceRecord, so the rewritten record keeps them.
        string visibilityMode = SurfaceRegistry.GetVisibilityMode(tr, db, name);
        var memberNames = SurfaceRegistry.GetSurfaceMemberNames(tr, db, name);
        string? absorbedParent = SurfaceRegistry.GetAbsorbedParent(tr, db, name);
        var pinnedEdges = SurfaceRegistry.GetPinnedEdges(tr, db, name);

        // Живые исходные точки.
        var resolvedPoints = SurfaceRegistry.ResolveLiveSourcePoints(tr, db, sourcePointHandles);
        var livePointHandles = new List<string>(resolvedPoints.Count);
        var worldPoints = new List<Point3d>(resolvedPoints.Count);
        foreach (var (h, p) in resolvedPoints) { livePointHandles.Add(h); worldPoints.Add(p); }

        // These defaults (no triangle count, no faces, no group) are what gets written to the
        // record whenever any failure branch below is taken.
        int? triCount = null;
        var faceHandles = new List<string>();
        string? groupHandle = null;
        var appliedBoundariesEff = new List<string>();
        var pinnedEffective = new List<(string MinHandle, string MaxHandle)>();
        // Erasing, creating faces, writing the record and applying visibility all happen while
        // SurfaceWatcher is suppressed.
        using (SurfaceWatcher.Suppress())
        {
            // The old entities are erased before any check, so a failed rebuild leaves the surface
            // registered but with no faces.
            SurfaceRegistry.EraseSurfaceEntities(tr, db, name);
            // With fewer than 3 points no triangle can exist. Boundaries and pinned edges are
            // copied unchanged so that a later rebuild with more points still has them.
            if (worldPoints.Count < 3)
            {
                WriteLine($"[GEOVOL] Ошибка: точек для построения сетки меньше 3 (сейчас {worldPoints.Count}) — " +
                          $"поверхность сохранена в реестре без геометрии, добавьте ещё точек.");
                appliedBoundariesEff = new List<string>(appliedBoundaries);
                pinnedEffective = new List<(string, string)>(pinnedEdges);
            }
            else
            {
                var tris = DelaunayTriangulator.Triangulate(worldPoints);
                if (tris == null || tris.Count == 0)
                {
                    WriteLine("[GEOVOL] Ошибка: триангуляция не удалась — возможно, все точки лежат на одной линии.");
                    appliedBoundariesEff = new List<string>(appliedBoundaries);
                    pinnedEffective = new List<(string, string)>(pinnedEdges);
                }
                else
                {
                    // Закреплённые рёбра — до границ: каждое вставляется в сетку как отрезок между
                    // двумя живыми точками. Пары, у которых точка потеряна, отбрасываются.
                    var handleIndex = new Dictionary<string, int>();
                    for (int hi = 0; hi < livePointHandles.Count; hi++)
                        handleIndex[livePointHandles[hi]] = hi;
                    foreach (var (eMin, eMax) in pinnedEdges)
                    {
                        // A self-edge, or an edge whose endpoint is no longer live, is skipped and
                        // left out of pinnedEffective, so the rewritten record drops it.
                        if (eMin == eMax || !handleIndex.TryGetValue(eMin, out int idxMin)
                            || !handleIndex.TryGetValue(eMax, out int idxMax)) continue;
                        pinnedEffective.Add((eMin, eMax));
                        // Each pinned edge is applied as a two-point contour with both flags
                        // false, the same way as an INNER boundary.
                        tris = BoundaryGeometry.ApplyWorkOrInner(
                            worldPoints, tris, new List<Point3d> { worldPoints[idxMin], worldPoints[idxMax] }, false, false);
                    }

                    // Применение границ в порядке записи: WORK/INNER — через ApplyWorkOrInner,
                    // HOLE — через ApplyHole. Объединяющей применяется только действующая WORK.
                    string? effectiveWork = ResolveEffectiveWorkBoundary(tr, db, appliedBoundaries, true);
                    // Boundaries are applied in recorded order. A HOLE replaces worldPoints, so
                    // every boundary after it works on the changed point list.
                    foreach (var boundaryName in appliedBoundaries)
                    {
                        // An unregistered boundary is not added to appliedBoundariesEff, so it
                        // disappears from the record.
                        if (!BoundaryRegistry.Exists(tr, db, boundaryName))
                        {
                            WriteLine($"[GEOVOL] Граница «{boundaryName}» больше не зарегистрирована — снята с поверхности «{name}».");
                            continue;
                        }
                        // The boundary is added before the geometry check, so a boundary whose
                        // source entity is missing stays recorded and is applied again on a later
                        // rebuild.
                        appliedBoundariesEff.Add(boundaryName);
                        var liveGeo = BoundaryRegistry.GetLiveGeometry(tr, db, boundaryName);
                        if (liveGeo == null)
                        {
                            WriteLine($"[GEOVOL] Граница «{boundaryName}»: объект-источник сейчас не найден/стёрт — " +
                                      $"пропущена при этой перестройке (запись о применении сохранена).");
                            continue;
                        }
                        string boundaryType = BoundaryRegistry.GetType(tr, db, boundaryName);
                        switch (boundaryType)
                        {
                            case "WORK":
                                if (boundaryName == effectiveWork)
                                    tris = BoundaryGeometry.ApplyWorkOrInner(worldPoints, tris, liveGeo.Value.Item1, true, true);
                                else
                                    tris = BoundaryGeometry.ApplyWorkOrInner(worldPoints, tris, liveGeo.Value.Item1, false, false);
                                break;
                            case "INNER":
                                tris = BoundaryGeometry.ApplyWorkOrInner(worldPoints, tris, liveGeo.Value.Item1, false, false);
                                break;
                            // ApplyHole returns both points and triangles. The new point list is
                            // what faces are built from and what gets counted in the return value.
                            case "HOLE":
                                (worldPoints, tris) = BoundaryGeometry.ApplyHole(
                                    worldPoints, tris, liveGeo.Value.Item1);
                                break;
                            default:
                                WriteLine($"[GEOVOL] Граница «{boundaryName}»: неизвестный тип «{boundaryType}» — пропущена.");
                                break;
                        }

                        // An empty mesh stops the boundary loop, and the tris.Count checks below
                        // then skip edge edits and face creation.
                        if (tris.Count == 0)
                        {
                            WriteLine($"[GEOVOL] После применения границы «{boundaryName}» не осталось ни одного " +
                                      $"треугольника — проверьте, что контур действительно охватывает точки поверхности.");
                            break;
                        }
                    }

                    if (tris.Count > 0)
                    {
                        // Edge edits can replace both the point list and the triangles. The out
                        // counts are used only in the messages below.
                        var edited = EdgeEditRegistry.Apply(
                            tr, db, name, worldPoints, tris, out int pinnedCount, out int trisRemoved,
                            out int edgeLost);
                        worldPoints = edited.Item1;
                        tris = edited.Item2;

                        if (edgeLost > 0)
                            WriteLine($"[GEOVOL] Поверхность «{name}»: правок рёбер потеряно {edgeLost} — " +
                                      $"точки, на которые они опирались, удалены из чертежа.");
                        if (tris.Count == 0)
                            WriteLine($"[GEOVOL] Поверхность «{name}»: после правок рёбер не осталось ни одного " +
                                      $"треугольника (закреплено рёбер {pinnedCount}, удалено треугольников {trisRemoved}).");
                    }

                    // Faces, the group and the triangle count are produced only when triangles
                    // remain. Otherwise the empty defaults set above are recorded.
                    if (tris.Count > 0)
                    {
                        SurfaceBuilder.EnsureLayer(tr, db, tag);
                        // New faces go into the drawing's current space, which is opened for write
                        // here.
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        faceHandles = SurfaceBuilder.MakeFaces(tr, space, worldPoints, tris, tag);
                        triCount = tris.Count;
                        // The group is built from the freshly made face handles, so it never
                        // refers to the erased faces.
                        groupHandle = SurfaceRegistry.CreateSurfaceGroup(tr, db, name, faceHandles);
                    }
                }
            }

            // Positional record write. Only the arguments given as variables carry state from this
            // method, and the remaining slots receive null or zero.
            SurfaceRegistry.WriteSurfaceRecord(
                tr, db, name,
                faceHandles, livePointHandles, appliedBoundariesEff,
                groupHandle, visibilityMode,
                null, null, null,
                memberNames, absorbedParent,
                null, null, null, null, null, null,
                extendMode, extendTolerance, extendHasPoly, extendPolyNow, 0d, extendStep,
                null, null, pinnedEffective, null, null);

            // Visibility is reapplied to the new faces and to the boundaries that stayed applied.
            ApplyVisibilityToEntities(tr, db, visibilityMode, faceHandles, appliedBoundariesEff);
        }

        // The point count comes from worldPoints after holes and edge edits, so it can differ from
        // livePointHandles.Count.
        return (triCount, worldPoints.Count);
    }

    // -------------------------------------------------- взвешенное притяжение

    /// <summary>
    /// Ближайшая к точке указания пара (по расстоянию в плане, XY).
    /// pairs не должен быть пуст.
    /// </summary>
    private static (string SourceHandle, Point3d SourcePoint) FindNearestPair(
        Point3d pick, List<(string Handle, Point3d Point)> pairs)
    {
        // Seeding with pairs[0] means an empty list throws ArgumentOutOfRangeException. Squared
        // planar distance is compared, Z is ignored, and a tie keeps the earlier pair. Example:
        // with a pick at (0,0), a point at (3,4) gives 25 and a point at (1,1) gives 2, so the
        // second pair wins.
        var best = pairs[0];
        double bestD2 = double.MaxValue;
        foreach (var p in pairs)
        {
            double dx = p.Point.X - pick.X, dy = p.Point.Y - pick.Y;
            double d2 = dx * dx + dy * dy;
            if (d2 < bestD2) { bestD2 = d2; best = p; }
        }
        return best;
    }

    // ---------------------------------------------------------------- команды

    /// <summary>Удалить поверхность вместе с присоединёнными частями.</summary>
    public static void DeleteSurfaceInteractive(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
            return;
        }

        // Without an active document the method returns silently.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        using (doc.LockDocument())
        {
            var db = doc.Database;

            // The count is declared outside the transaction so the message can be chosen after the
            // commit.
            int detached = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (!SurfaceRegistry.SurfaceExists(tr, db, name))
                {
                    WriteLine($"[GEOVOL] Поверхность «{name}» не найдена в реестре.");
                    // Committing rather than disposing the read-only transaction ends it normally,
                    // because an AutoCAD transaction disposed without Commit is aborted.
                    tr.Commit();
                    return;
                }

                using (SurfaceWatcher.Suppress())
                {
                    // DeleteSurfaceCascade returns how many attached parts were removed along with
                    // the surface, and it runs while SurfaceWatcher is suppressed.
                    detached = DeleteSurfaceCascade(tr, db, name);
                    tr.Commit();
                }
            }

            WriteLine(detached > 0
                         ? $"[GEOVOL] Поверхность «{name}» удалена вместе с присоединёнными частями " +
                           $"({detached}) — 3DFACE стёрты, записи реестра удалены."
                         : $"[GEOVOL] Поверхность «{name}» удалена (3DFACE стёрты, запись реестра удалена).");
        }
        // The panel refresh runs after the document lock is released, and RefreshSurfaceList takes
        // its own lock.
        RefreshSurfaceList();
    }


    /// <summary>Переименовать поверхность.</summary>
    public static void RenameSurfaceInteractive(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
            return;
        }

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        using (doc.LockDocument())
        {
            var ed = doc.Editor;
            var db = doc.Database;

            // The new name is prompted for before any transaction is opened, and AllowSpaces lets
            // the user enter names with spaces.
            var opts = new PromptStringOptions($"\nНовое имя для «{name}»: ") { AllowSpaces = true };
            var result = ed.GetString(opts);
            if (result.Status != PromptStatus.OK)
            {
                WriteLine("[GEOVOL] Отменено.");
                return;
            }
            // A null result string becomes empty and is then rejected by the length check.
            string newName = result.StringResult?.Trim() ?? "";
            if (newName.Length == 0)
            {
                WriteLine("[GEOVOL] Имя поверхности не может быть пустым.");
                return;
            }
            if (!SurfaceRegistry.ValidateSurfaceName(newName, out string nameError))
            {
                WriteLine($"[GEOVOL] Ошибка в имени «{newName}»: {nameError}");
                return;
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (!SurfaceRegistry.SurfaceExists(tr, db, name))
                {
                    WriteLine($"[GEOVOL] Поверхность «{name}» не найдена в реестре.");
                    tr.Commit();
                    return;
                }

                // When the two names are equal ignoring case, the collision check is skipped, so a
                // rename that only changes letter case goes straight to RenameSurface.
                if (!string.Equals(name, newName, StringComparison.OrdinalIgnoreCase)
                    && SurfaceRegistry.SurfaceExists(tr, db, newName))
                {
                    WriteLine($"[GEOVOL] Поверхность «{newName}» уже существует — выберите другое имя.");
                    tr.Commit();
                    return;
                }

                SurfaceRegistry.RenameSurface(tr, db, name, newName);
                tr.Commit();
            }
            WriteLine($"[GEOVOL] Поверхность «{name}» переименована в «{newName}».");
        }
        RefreshSurfaceList();
    }

    /// <summary>
    /// Переносит 3DFACE всех поверхностей верхнего уровня текущего чертежа на задний план.
    /// </summary>
    internal static void BackfillDrawOrder()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using (doc.LockDocument())
        {
            var db = doc.Database;
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var faceIds = new HashSet<ObjectId>();
                // A HashSet collects face ids across all top-level surfaces, so a shared face is
                // sent to the back only once. Handles that do not resolve, or point to erased
                // objects, are skipped.
                foreach (string name in SurfaceRegistry.ListTopLevelSurfaceNames(tr, db))
                    foreach (string h in SurfaceRegistry.GetSurfaceHandles(tr, db, name))
                        if (TryHandleToId(db, h, out var id) && !id.IsErased) faceIds.Add(id);
                // SendFacesToBack is only called with a non-empty set.
                if (faceIds.Count > 0)
                    SurfaceBuilder.SendFacesToBack(tr, faceIds);
                tr.Commit();
            }
        }
    }

    /// <summary>Автоперестроение поверхности после прямых изменений в чертеже.</summary>
    public static void AutoRebuildSurface(string name)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        using (doc.LockDocument())
        {
            var db = doc.Database;
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (!SurfaceRegistry.SurfaceExists(tr, db, name))
                {
                    tr.Commit();
                    return;
                }
                // RebuildAnySurface returns the same pair as the core rebuild. The messages are
                // printed after the commit.
                var (triCount, pointsCount) = RebuildAnySurface(tr, db, name);
                tr.Commit();
                // A null triangle count means the rebuild printed its own error earlier, which is
                // why this message points to the message above.
                if (triCount.HasValue)
                    WriteLine($"[GEOVOL] Поверхность «{name}» перестроена автоматически " +
                              $"(обнаружены изменения, внесённые напрямую в чертеже): " +
                              $"точек {pointsCount}, треугольников {triCount}.");
                else
                    WriteLine($"[GEOVOL] Поверхность «{name}»: обнаружены прямые изменения в чертеже, " +
                              $"но автоматическая перестройка не удалась (точек сейчас {pointsCount}) — " +
                              $"см. сообщение выше.");
            }
        }
        RefreshSurfaceList();
    }



    /// <summary>
    /// Обновить дерево панели ГеоВол: поверхности, границы и картограммы из реестра чертежа.
    /// </summary>
    public static void RefreshSurfaceList()
    {
        // Nothing is gathered until the panel exists.
        if (_panel == null) return;

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var surfaces = new List<(string Name, IReadOnlyList<string> AppliedBoundaries,
                                  string VisibilityLabel, bool IsShowAll)>();
        var boundaries = new List<(string Name, string TypeLabel, string SourceDescription,
                                   bool IsVisible, IReadOnlyList<string> UsedBy)>();
        var cartograms = new List<string>();

        using (doc.LockDocument())
        {
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Поверхности верхнего уровня — без поглотившего родителя.
                var names = SurfaceRegistry.ListSurfaceNames(tr, db);
                var appByName = new Dictionary<string, List<string>>();
                foreach (string n in names)
                {
                    var applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, n);
                    appByName[n] = applied;
                    if (SurfaceRegistry.GetAbsorbedParent(tr, db, n) == null)
                    {
                        string mode = SurfaceRegistry.GetVisibilityMode(tr, db, n);
                        // IsShowAll is true only for the visibility mode "ALL".
                        surfaces.Add((n, applied, SurfaceRegistry.VisibilityModeLabel(mode), mode == "ALL"));
                    }
                }

                foreach (string cn in BoundaryRegistry.ListNames(tr, db))
                {
                    string typeLabel = BoundaryRegistry.TypeLabel(BoundaryRegistry.GetType(tr, db, cn));
                    string src = BoundaryRegistry.DescribeSource(tr, db, cn);
                    bool vis = BoundaryRegistry.IsVisible(tr, db, cn);
                    var used = new List<string>();
                    foreach (string sn in names)
                        if (appByName[sn].Contains(cn)) used.Add(sn);
                    boundaries.Add((cn, typeLabel, src, vis, used));
                }

                cartograms = CartogramRegistry.ListCartogramNames(tr, db);
                tr.Commit();
            }
        }

        // The tree is updated after the lock is released and the transaction is committed.
        _panel.SetTreeData(surfaces, boundaries, cartograms);
        // Focus returns to the main AutoCAD window after the panel is updated.
        AcadApp.MainWindow?.Focus();
    }

    // ----------------------------------------------- поверхность по граням

    /// <summary>«Поверхность из 3D-граней» (GEOVOLSURFFROMFACES).</summary>
    [CommandMethod("GEOVOLSURFFROMFACES")]
    [CommandMethod("ПОВЕРХНОСТЬИЗГРАНЕЙ")]
    public void CmdSurfaceFromFaces()
    {
        // SafeRun runs BuildSurfaceFromFaces under the given title.
        SafeRun("Поверхность из 3D-граней", BuildSurfaceFromFaces);
    }

    /// <summary>
    /// Заводит поверхности по уже существующим 3DFACE текущего пространства: по одной на слой
    /// (слои с числом граней меньше 20 пропускаются). Грани не пересоздаются — регистрируются как есть.
    /// </summary>
    public static void BuildSurfaceFromFaces()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var db = doc.Database;

        // Layers are grouped ignoring case, so faces on "Terrain" and "TERRAIN" form one surface.
        var facesByLayer = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var zMin = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var zMax = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                // Only Face entities (3DFACE) are collected, and every other entity type is
                // skipped.
                if (tr.GetObject(id, OpenMode.ForRead) is not Face face) continue;

                // A null layer name is grouped under "0".
                string layer = face.Layer ?? "0";
                if (!facesByLayer.TryGetValue(layer, out var layerFaces))
                {
                    facesByLayer[layer] = layerFaces = new List<string>();
                    // MaxValue and MinValue sentinels make the first vertex set both bounds.
                    zMin[layer] = double.MaxValue;
                    zMax[layer] = double.MinValue;
                }
                layerFaces.Add(face.Handle.ToString());
                // The elevation range is taken from vertex indices 0, 1 and 2.
                for (short vi = 0; vi < 3; vi++)
                {
                    double z = face.GetVertexAt(vi).Z;
                    if (z < zMin[layer]) zMin[layer] = z;
                    if (z > zMax[layer]) zMax[layer] = z;
                }
            }
            // The read pass commits before any record is written, and each surface then gets its
            // own transaction.
            tr.Commit();
        }

        if (facesByLayer.Count == 0)
        {
            WriteLine("[GEOVOL] В текущем пространстве нет 3D-граней (3DFACE).");
            return;
        }

        int created = 0;
        int index = 0;
        // Layers are ordered by face count descending, so every layer below 20 faces comes after
        // all kept layers. The kept surfaces are therefore numbered S1, S2 and so on without gaps.
        // Example: layers with 50, 30 and 10 faces become S1 and S2, and the third is skipped.
        foreach (var kv in facesByLayer.OrderByDescending(k => k.Value.Count))
        {
            index++;
            if (kv.Value.Count < 20)
            {
                WriteLine($"[GEOVOL] слой «{kv.Key}»: граней {kv.Value.Count} — пропущен (меньше 20).");
                continue;
            }

            // The index prefix keeps names apart even when two layer names sanitize to the same
            // text.
            string surfaceName = $"S{index}_{SurfaceBuilder.SanitizeLayerName(kv.Key)}";
            using (SurfaceWatcher.Suppress())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The group is made from the existing face handles, so these faces are tied to the
                // surface through the group.
                string? groupHandle = SurfaceRegistry.CreateSurfaceGroup(tr, db, surfaceName, kv.Value);
                // The face list, source point list and boundary list are written empty or null,
                // and every other slot is null or zero.
                SurfaceRegistry.WriteSurfaceRecord(
                    tr, db, surfaceName,
                    new List<string>(), new List<string>(), null,
                    groupHandle, null,
                    null, null, null,
                    null, null,
                    null, null, null, null, null, null,
                    null, null, null, null, 0d, 0d,
                    null, null, null, null, null);
                tr.Commit();
                // Elevations use invariant "F2" formatting, so 101.4 prints as "101.40" whatever
                // the user's culture.
                WriteLine($"[GEOVOL] «{surfaceName}»: граней {kv.Value.Count}, группа {groupHandle ?? "не создана"}, " +
                          $"отметки {zMin[kv.Key].ToString("F2", CultureInfo.InvariantCulture)}…" +
                          $"{zMax[kv.Key].ToString("F2", CultureInfo.InvariantCulture)} м.");
            }
            created++;
        }

        // Reports surfaces created against all layers that had faces, skipped ones included.
        WriteLine($"[GEOVOL] Заведено поверхностей: {created} из слоёв {facesByLayer.Count}. " +
                  "Грани не пересоздавались — зарегистрированы существующие.");
    }

    /// <summary>
    /// Ключ треугольника, не зависящий от порядка вершин: координаты округлены до 0,001.
    /// </summary>
    private static string TriKey(ContourTri t)
    {
        // Each vertex becomes a string rounded to three decimals with Math.Round's default to-even
        // rule, and interpolation formats it in the current culture. Sorting the three strings
        // ordinally makes the key independent of vertex order, so triangles ABC and CAB give the
        // same key.
        string[] p =
        {
            $"{Math.Round(t.A.X, 3)}|{Math.Round(t.A.Y, 3)}|{Math.Round(t.A.Z, 3)}",
            $"{Math.Round(t.B.X, 3)}|{Math.Round(t.B.Y, 3)}|{Math.Round(t.B.Z, 3)}",
            $"{Math.Round(t.C.X, 3)}|{Math.Round(t.C.Y, 3)}|{Math.Round(t.C.Z, 3)}",
        };
        Array.Sort(p, StringComparer.Ordinal);
        return string.Join(";", p);
    }

    /// <summary>
    /// «Горизонтали по 3D-граням» (GEOVOLCONTOURSFROMFACES).
    /// </summary>
    [CommandMethod("GEOVOLCONTOURSFROMFACES")]
    [CommandMethod("ГОРИЗОНТАЛИПОГРАНЯМ")]
    public void CmdContoursFromFaces()
    {
        // SafeRun runs BuildContoursFromFaces under the given title.
        SafeRun("Горизонтали по 3D-граням", BuildContoursFromFaces);
    }
}
