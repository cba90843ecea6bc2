/*
 * Interactive commands for hand-editing a surface's triangulation, plus a visibility toggle for
 * its triangles. The three edge commands share one path: check the surface name, lock the active
 * document, then read the current triangulation in a short transaction that is committed before
 * any prompt. Next the user picks mesh vertices or an edge, and the result goes to RecordEdgeEdit
 * as point coordinates, not vertex indices. The toggle command reads nothing from the
 * triangulation: it opens the surface's registered entities and flips their Visible flag inside a
 * SurfaceWatcher.Suppress scope.
 */
#nullable enable
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using static ZenroZo.GeoVol.DelaunayTriangulator;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZenroZo.GeoVol
{
    /// <summary>
    /// Команды ручного редактирования триангуляции. На поверхности-линии показывается WarnIfLineSurface.
    /// </summary>
    public partial class GeoVolCommands
    {
        /// <summary>
        /// Дорисовать ребро: выбор двух вершин сетки. Каждый щелчок снапится к ближайшей точке сетки —
        /// так дорисованное ребро всегда идёт от узла сетки до узла сетки.
        /// </summary>
        public static void DrawEdgeInteractive(string surfaceName)
        {
            // An empty name means no surface is selected in the list, so the command stops before
            // it touches any document.
            if (string.IsNullOrEmpty(surfaceName))
            {
                WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
                return;
            }
            // With no active document the command returns silently, with no message.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The lock is held for the whole command, across the vertex prompts and the final
            // RecordEdgeEdit call.
            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;

                List<Point3d>? mesh;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
                    {
                        WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                        // The transaction is committed on every exit path, early returns included,
                        // so it is never left to abort on dispose.
                        tr.Commit();
                        return;
                    }
                    // When WarnIfLineSurface returns true, the command ends here.
                    if (WarnIfLineSurface(tr, db, surfaceName, "Дорисовать ребро")) { tr.Commit(); return; }
                    (List<Point3d> mesh, List<Triangle> tris)? tri = GetCurrentTriangulation(tr, db, surfaceName);
                    tr.Commit();
                    // A null triangulation ends the command before any prompt, so the picks below
                    // always have a mesh to snap to.
                    if (tri == null)
                    {
                        WriteLine($"[GEOVOL] У поверхности «{surfaceName}» сейчас нет сетки (меньше 3 точек или триангуляция не удалась).");
                        return;
                    }
                    mesh = tri.Value.mesh;
                }

                // Each pick returns the index of the mesh vertex nearest the click, or null if the
                // user cancels.
                int? a = PickMeshVertex(ed, mesh, "Укажите ПЕРВУЮ точку сетки (ближе к нужной существующей точке): ");
                if (a == null) { WriteLine("[GEOVOL] Отменено."); return; }
                int? c = PickMeshVertex(ed, mesh, "Укажите ВТОРУЮ точку сетки: ");
                if (c == null) { WriteLine("[GEOVOL] Отменено."); return; }
                // Two clicks near the same node snap to the same index, for example both to 5,
                // which would give a zero-length edge, so nothing is recorded.
                if (a.Value == c.Value) { WriteLine("[GEOVOL] Обе точки совпали (ближайшая точка сетки — одна и та же) — дорисовывать нечего."); return; }

                // The edge is recorded by its two endpoint coordinates. The flag is false here, as
                // in the flip command; the delete command passes true with a four-point group.
                RecordEdgeEdit(db, surfaceName, "Дорисовать ребро", new List<Point3d> { mesh[a.Value], mesh[c.Value] }, false);
            }
        }

        /// <summary>
        /// Перевернуть ребро: выбрать ребро, общее для двух соседних треугольников; общее ребро пойдёт
        /// между двумя противоположными вершинами этой пары.
        /// </summary>
        public static void FlipEdgeInteractive(string surfaceName)
        {
            // Same guard as in DrawEdgeInteractive.
            if (string.IsNullOrEmpty(surfaceName))
            {
                WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
                return;
            }
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;

                (List<Point3d> mesh, List<Triangle> tris)? tri;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
                    {
                        WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                        tr.Commit();
                        return;
                    }
                    if (WarnIfLineSurface(tr, db, surfaceName, "Перевернуть ребро")) { tr.Commit(); return; }
                    tri = GetCurrentTriangulation(tr, db, surfaceName);
                    tr.Commit();
                }
                // The null check comes after the transaction is closed, because only the captured
                // tuple is used from here on.
                if (tri == null)
                {
                    WriteLine($"[GEOVOL] У поверхности «{surfaceName}» сейчас нет сетки.");
                    return;
                }
                List<Point3d> mesh = tri.Value.mesh;
                List<Triangle> tris = tri.Value.tris;

                (int a, int b)? edge = PickMeshEdge(ed, mesh, tris, "Укажите ребро для переворота (кликните рядом с общим ребром двух треугольников): ");
                if (edge == null) { WriteLine("[GEOVOL] Отменено."); return; }
                // A null result means the picked edge has fewer than two adjacent triangles, so
                // there is no pair to flip.
                var pair = BoundaryGeometry.FindTrianglesSharingEdge(tris, edge.Value.a, edge.Value.b);
                if (pair == null) { WriteLine("[GEOVOL] Это ребро — на краю сетки (только один смежный треугольник), переворачивать нечего."); return; }

                // For example, an edge (2,7) shared by triangles (2,7,4) and (7,2,9) gives
                // opposite vertices 4 and 9. Edge 4–9 is then recorded exactly as a drawn edge
                // would be, so a flip is stored as the other diagonal of the quadrilateral.
                int oppA = BoundaryGeometry.OppositeVertex(tris[pair.Value.Item1], edge.Value.a, edge.Value.b);
                int oppB = BoundaryGeometry.OppositeVertex(tris[pair.Value.Item2], edge.Value.a, edge.Value.b);
                RecordEdgeEdit(db, surfaceName, "Перевернуть ребро", new List<Point3d> { mesh[oppA], mesh[oppB] }, false);
            }
        }

        /// <summary>
        /// Удалить ребро: выбрать внутреннее ребро — смежная пара треугольников объединится в один.
        /// </summary>
        public static void DeleteEdgeInteractive(string surfaceName)
        {
            // Same guard as in the other edge commands.
            if (string.IsNullOrEmpty(surfaceName))
            {
                WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
                return;
            }
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;

                (List<Point3d> mesh, List<Triangle> tris)? tri;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
                    {
                        WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                        tr.Commit();
                        return;
                    }
                    if (WarnIfLineSurface(tr, db, surfaceName, "Удалить ребро")) { tr.Commit(); return; }
                    tri = GetCurrentTriangulation(tr, db, surfaceName);
                    tr.Commit();
                }
                if (tri == null)
                {
                    WriteLine($"[GEOVOL] У поверхности «{surfaceName}» сейчас нет сетки.");
                    return;
                }
                List<Point3d> mesh = tri.Value.mesh;
                List<Triangle> tris = tri.Value.tris;

                (int a, int b)? edge = PickMeshEdge(ed, mesh, tris, "Укажите ребро для удаления (кликните рядом с общим ребром двух треугольников): ");
                if (edge == null) { WriteLine("[GEOVOL] Отменено."); return; }
                var pair = BoundaryGeometry.FindTrianglesSharingEdge(tris, edge.Value.a, edge.Value.b);
                // Only an edge with two adjacent triangles has a quadrilateral to merge.
                if (pair == null) { WriteLine("[GEOVOL] Это ребро — на краю сетки (только один смежный треугольник), удалять как внутреннее нечего."); return; }

                int oppA = BoundaryGeometry.OppositeVertex(tris[pair.Value.Item1], edge.Value.a, edge.Value.b);
                int oppB = BoundaryGeometry.OppositeVertex(tris[pair.Value.Item2], edge.Value.a, edge.Value.b);
                // The order alternates between the opposite vertices and the edge endpoints, so
                // consecutive points run around the quadrilateral's outline. In the example above
                // the group is 4, 2, 9, 7, and neither diagonal is a side of it.
                List<Point3d> groupPoints = new List<Point3d> { mesh[oppA], mesh[edge.Value.a], mesh[oppB], mesh[edge.Value.b] };
                // The true flag marks this four-point group as a merge, unlike the two-point edits
                // above.
                RecordEdgeEdit(db, surfaceName, "Удалить ребро", groupPoints, true);
            }
        }

        /// <summary>
        /// Переключить видимость объектов поверхности, не меняя данные и не создавая ревизии.
        /// </summary>
        public static void ToggleTrianglesInteractive(string surfaceName)
        {
            if (string.IsNullOrEmpty(surfaceName))
            {
                WriteLine("[GEOVOL] Сначала выберите поверхность в списке.");
                return;
            }
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                Database db = doc.Database;
                // The Suppress scope wraps the whole transaction, including its commit, so it is
                // still in effect when the visibility changes are written.
                using (SurfaceWatcher.Suppress())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (!SurfaceRegistry.SurfaceExists(tr, db, surfaceName))
                    {
                        WriteLine($"[GEOVOL] Поверхность «{surfaceName}» не найдена в реестре.");
                        tr.Commit();
                        return;
                    }
                    // Each registered handle is resolved to an entity. Handles that do not
                    // resolve, or that point to erased objects, are skipped without a message.
                    var handles = SurfaceRegistry.GetSurfaceHandles(tr, db, surfaceName);
                    List<Entity> tris = new List<Entity>();
                    foreach (string h in handles)
                    {
                        if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
                        // Entities are opened for write here because every one of them may have
                        // its Visible flag set below.
                        Entity e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        tris.Add(e);
                    }
                    // The count is zero when no handle is registered or every handle is stale. The
                    // transaction is still committed before returning.
                    if (tris.Count == 0)
                    {
                        WriteLine($"[GEOVOL] У поверхности «{surfaceName}» сейчас нет треугольников — переключать нечего.");
                        tr.Commit();
                        return;
                    }
                    // Решаем по текущему состоянию: если треугольники видны — скрываем, иначе показываем.
                    bool anyVisible = false;
                    foreach (Entity t in tris) { if (t.Visible) { anyVisible = true; break; } }
                    // A mixed state counts as visible. For example, if 3 of 10 triangles are
                    // visible, all 10 are hidden; they are all shown only when none was visible.
                    bool newVisible = !anyVisible;
                    foreach (Entity t in tris) t.Visible = newVisible;
                    tr.Commit();
                    // The count reported is the number of entities whose flag was set, which
                    // excludes any skipped handles.
                    WriteLine(newVisible
                        ? $"[GEOVOL] «Триангуляция» для «{surfaceName}»: треугольники показаны ({tris.Count})."
                        : $"[GEOVOL] «Триангуляция» для «{surfaceName}»: треугольники скрыты ({tris.Count}).");
                }
            }
        }
    }
}
