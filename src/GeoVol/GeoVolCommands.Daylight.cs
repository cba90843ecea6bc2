/*
 * Interactive surface commands that copy a surface with a vertical offset, build a slope from a
 * line or surface edge down to a ground surface, and extend or trim an existing surface to a
 * ground surface. Each command follows the same pattern. It locks the active document, runs
 * read-only checks in a short transaction, prompts for input, and then does all writes in one
 * transaction opened inside a SurfaceWatcher.Suppress scope. The surface list is refreshed after
 * the lock is released. SyncExtendedDaylightPoints is also internal, so other code can rerun the
 * extend step for a surface without prompting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZenroZo.Core;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        /// <summary>
        /// Copies the registered surface sourceName into a new surface. New point objects are
        /// placed at the source mesh's unique vertices, raised by a user-entered offset, and the
        /// source's applied boundaries are carried over. An empty name only prints a hint, and an
        /// unknown name stops after the registry check.
        /// </summary>
        public static void CopySurfaceInteractive(string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                WriteLine("[GEOVOL] Сначала выберите в дереве поверхность, которую нужно скопировать.");
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;

                // This read-only existence check runs before any prompt, so the user is never
                // asked for an offset for a surface that is not registered.
                using (Transaction trCheck = db.TransactionManager.StartTransaction())
                {
                    if (!SurfaceRegistry.SurfaceExists(trCheck, db, sourceName))
                    {
                        WriteLine("[GEOVOL] Поверхность «" + sourceName + "» не найдена в реестре.");
                        trCheck.Commit();
                        return;
                    }
                    trCheck.Commit();
                }

                // Смещение — любое число (0 = точная копия), Enter принимается как 0.
                PromptDoubleOptions offsetOpts = new PromptDoubleOptions(
                    "\nСмещение копии по высоте относительно «" + sourceName + "» (+ выше, − ниже, 0 — точная копия) <0>: ");
                offsetOpts.AllowNegative = true;
                offsetOpts.AllowZero = true;
                offsetOpts.AllowNone = true;
                offsetOpts.DefaultValue = 0.0;
                offsetOpts.UseDefaultValue = true;
                PromptDoubleResult offsetResult = ed.GetDouble(offsetOpts);
                // An empty Enter comes back as PromptStatus.None, and that is accepted here
                // alongside OK; any other status, such as Escape, cancels the command.
                bool offsetAccepted = offsetResult.Status == PromptStatus.OK
                    || offsetResult.Status == PromptStatus.None;
                if (!offsetAccepted)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                double offset = offsetResult.Status == PromptStatus.None ? 0.0 : offsetResult.Value;

                using (SurfaceWatcher.Suppress())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The copy is built from the source's current mesh faces, not from its
                    // registered source points. A source with no built mesh therefore has nothing
                    // to copy.
                    List<string> faceHandles = SurfaceRegistry.GetSurfaceHandles(tr, db, sourceName);
                    List<Point3d> sourceVerts = CollectUniqueFaceVertices(tr, db, faceHandles);
                    // At least three distinct vertices are needed for a triangle, so a mesh that
                    // is missing or degenerate stops the command here before any name or layer is
                    // created.
                    if (sourceVerts.Count < 3)
                    {
                        WriteLine("[GEOVOL] У поверхности «" + sourceName + "» сейчас нет построенной сетки "
                            + "(или меньше 3 вершин) — копировать нечего. Постройте/перестройте исходную "
                            + "поверхность и повторите.");
                        tr.Commit();
                        return;
                    }

                    string copyName = sourceName + " copy";
                    // Picks the first free name: "X copy" first, then "X copy 2", "X copy 3" and
                    // so on. For example, if both "X copy" and "X copy 2" exist, the loop tests 2
                    // (taken), then 3 (free), and the copy becomes "X copy 3".
                    if (SurfaceRegistry.SurfaceExists(tr, db, copyName))
                    {
                        int n = 2;
                        string candidate;
                        do
                        {
                            candidate = sourceName + " copy " + n.ToString(CultureInfo.InvariantCulture);
                            n++;
                        } while (SurfaceRegistry.SurfaceExists(tr, db, candidate));
                        copyName = candidate;
                    }

                    string reason;
                    // The generated name is still checked against the registry naming rules,
                    // because appending a suffix to a valid source name can still break them.
                    if (!SurfaceRegistry.ValidateSurfaceName(copyName, out reason))
                    {
                        WriteLine("[GEOVOL] Не удалось подобрать имя копии («" + copyName + "»): " + reason);
                        tr.Commit();
                        return;
                    }

                    // Each copy gets its own layer, derived from the sanitized copy name, and
                    // every new point is placed on it.
                    string layerName = SurfaceBuilder.SanitizeLayerName(copyName);
                    SurfaceBuilder.EnsureLayer(tr, db, layerName);
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    List<string> memberPointHandles = new List<string>(sourceVerts.Count);
                    foreach (Point3d v in sourceVerts)
                    {
                        // Only Z is shifted, so the copy keeps the source's plan shape exactly.
                        // For example, a vertex (10, 20, 5) with offset −1.5 becomes (10, 20,
                        // 3.5).
                        Point3d pos = new Point3d(v.X, v.Y, v.Z + offset);
                        DBPoint dbPt = new DBPoint(pos) { Layer = layerName };
                        space.AppendEntity(dbPt);
                        tr.AddNewlyCreatedDBObject(dbPt, true);
                        // Handles are read after AppendEntity and AddNewlyCreatedDBObject, once
                        // the point belongs to the database. These handle strings are the member
                        // list the new surface is rebuilt from.
                        memberPointHandles.Add(dbPt.Handle.ToString());
                    }

                    // Границы применения исходной поверхности наследуются копией.
                    List<string> appliedBoundaries = SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, sourceName);
                    (int? triangles, int pointCount) built = RebuildSurfaceGeometry(
                        tr,
                        db,
                        copyName,
                        memberPointHandles,
                        appliedBoundaries);
                    // Null means the mesh could not be built.
                    int? triangles = built.triangles;
                    // A null triangles value is still followed by ReuniteWithMembers and a commit,
                    // so the registry entry and points of the copy remain even when meshing fails.
                    int pointCount = built.pointCount;

                    (triangles, pointCount) = ReuniteWithMembers(tr, db, copyName, triangles, pointCount);

                    // The commit happens before the message is written. The final report lists the
                    // point and triangle counts from ReuniteWithMembers, not the raw counts from
                    // the rebuild.
                    tr.Commit();
                    // Positive offsets get an explicit plus sign, negative ones keep their own
                    // minus. For example, 2 gives "смещение +2" and −0.5 gives "смещение -0.5".
                    string offsetDesc = offset == 0.0 ? "без смещения" : "смещение " + (offset > 0 ? "+" : "") + offset.ToString(CultureInfo.InvariantCulture);
                    if (triangles.HasValue)
                    {
                        WriteLine("[GEOVOL] Поверхность «" + copyName + "» создана как копия «" + sourceName + "» (" + offsetDesc + "): "
                            + "точек " + pointCount + ", треугольников " + triangles.Value + ".");
                    }
                    else
                    {
                        WriteLine("[GEOVOL] Поверхность «" + copyName + "» создана в реестре как копия «" + sourceName + "», но "
                            + "построить сетку не удалось (точек " + pointCount + ") — см. сообщение выше.");
                    }
                }
            }

            // The refresh runs outside the document lock, and also after the mesh-failure branch.
            // It does not run on the early returns before this point.
            RefreshSurfaceList();
        }

        /// <summary>
        /// Собирает уникальные вершины (по округлённым до 6 знаков координатам) из указанных граней в порядке следования.
        /// Дубли у ребер общих для нескольких граней убираются. Используется командой копирования поверхности — порядок вершин
        /// определяется порядком граней и порядком вершин внутри каждой грани.
        /// </summary>
        private static List<Point3d> CollectUniqueFaceVertices(Transaction tr, Database db, List<string> faceHandles)
        {
            // The string key merges vertices that match after rounding each coordinate to six
            // decimals. For example, X = 1.0000001 and X = 0.9999999 both round to 1, so they
            // produce the same key and only the first one is kept.
            HashSet<string> seen = new HashSet<string>();
            List<Point3d> result = new List<Point3d>();
            foreach (string handle in faceHandles)
            {
                ObjectId id;
                // Handles that no longer resolve, or that point to erased objects, are skipped
                // without any message. The result can therefore be shorter than the face list
                // suggests.
                if (!TryHandleToId(db, handle, out id) || id.IsErased)
                {
                    continue;
                }
                // Objects that are not Face entities are skipped by the as-cast.
                Face face = tr.GetObject(id, OpenMode.ForRead) as Face;
                if (face == null)
                {
                    continue;
                }
                // Only vertex indices 0–2 are read, so each face counts as a triangle.
                for (short i = 0; i < 3; i++)
                {
                    Point3d v = face.GetVertexAt(i);
                    string key = Math.Round(v.X, 6).ToString(CultureInfo.InvariantCulture)
                        + "|" + Math.Round(v.Y, 6).ToString(CultureInfo.InvariantCulture)
                        + "|" + Math.Round(v.Z, 6).ToString(CultureInfo.InvariantCulture);
                    if (seen.Add(key))
                    {
                        result.Add(v);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a new slope surface that runs from a crest line, or from the outline of a chosen
        /// surface, out to a ground surface. If ground elevations along the crest split it into
        /// several runs, a slope is built for each run. Otherwise the user gives one slope ratio
        /// and a side, and a single slope is built.
        /// </summary>
        public static void BuildDaylightToSurfaceInteractive()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;

                PromptStringOptions nameOpts = new PromptStringOptions("\nИмя новой поверхности (откос до поверхности земли): ");
                nameOpts.AllowSpaces = true;
                PromptResult nameResult = ed.GetString(nameOpts);
                if (nameResult.Status != PromptStatus.OK)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                // The name is trimmed before validation and the existence check, so leading and
                // trailing spaces never become part of the surface name.
                string name = nameResult.StringResult?.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    WriteLine("[GEOVOL] Имя поверхности не может быть пустым.");
                    return;
                }
                string reason;
                if (!SurfaceRegistry.ValidateSurfaceName(name, out reason))
                {
                    WriteLine("[GEOVOL] Ошибка в имени «" + name + "»: " + reason);
                    return;
                }

                List<string> existingNames;
                using (Transaction trCheck = db.TransactionManager.StartTransaction())
                {
                    if (SurfaceRegistry.SurfaceExists(trCheck, db, name!))
                    {
                        WriteLine("[GEOVOL] Поверхность «" + name + "» уже существует. Выберите другое имя или сначала удалите существующую.");
                        trCheck.Commit();
                        return;
                    }
                    // The list of top-level names is taken in the same transaction as the
                    // duplicate check. It is the list the target surface is then picked from.
                    existingNames = SurfaceRegistry.ListTopLevelSurfaceNames(trCheck, db);
                    trCheck.Commit();
                }

                // Целевая поверхность (земля).
                string? targetName = PickTargetSurface(ed, db, existingNames, null, "Целевая",
                    "К какой поверхности (земле) строится откос", true);
                if (targetName == null)
                {
                    return;
                }

                (string? curveHandle, string? perimeterHandle) = PickLineOrPerimeterSource(
                    ed, db, doc, name!,
                    "\nУкажите линию (бровку), от которой строится откос: ",
                    targetName!,
                    "\nОткос строится от [Линия/Поверхность] <Линия>: ",
                    "От какой поверхности строится откос (её контур - бровка)");
                // Only curveHandle is tested. When a surface was picked instead of a line, its
                // outline is expected to come back as curveHandle, with perimeterHandle set as
                // well.
                if (curveHandle == null)
                {
                    return;
                }

                List<Point3d> crestPoints;
                bool closedLoop;
                List<ZeroRun> loopRuns;
                int totalUnits;
                int noDataUnits;
                using (Transaction trz = db.TransactionManager.StartTransaction())
                {
                    crestPoints = ReadCurveVertices(trz, db, curveHandle);
                    // A perimeter source always counts as a closed loop. A plain line counts as
                    // closed only when the curve itself is closed.
                    closedLoop = !string.IsNullOrEmpty(perimeterHandle) || IsCurveClosed(trz, db, curveHandle);
                    List<string> faces = SurfaceRegistry.GetSurfaceHandles(trz, db, targetName!);
                    // The sampler returns null wherever the target surface gives no elevation at
                    // that XY. SplitByZeroLine uses these samples to cut the crest into runs and
                    // reports the total and no-data unit counts.
                    loopRuns = SplitByZeroLine(crestPoints, closedLoop,
                        xy => SurfaceSampling.TrySampleElevation(trz, db, faces, xy, out double z) ? (double?)z : null,
                        false, out totalUnits, out noDataUnits);
                    trz.Commit();
                }
                // With zero or one run, the reason is reported and the command goes on to the
                // single-slope path below. Only more than one run takes the per-run branch.
                if (loopRuns.Count <= 1)
                {
                    ReportNoZeroSplit(loopRuns, crestPoints.Count, noDataUnits);
                }
                if (loopRuns.Count > 1)
                {
                    // The per-run branch passes the curve handle only for a perimeter source. Each
                    // run is rebuilt through the callback using the ratio and side that
                    // BuildZeroSplitSlopes supplies for it, with a setback of 0.0. It returns
                    // before the ratio and side prompts.
                    BuildZeroSplitSlopes(ed, db, name!, crestPoints, closedLoop, loopRuns,
                        totalUnits, perimeterHandle != null ? curveHandle : null,
                        (tr, runName, runHandle, r, side) => RebuildSlopeSurfaceGeometry(tr, db, runName, runHandle, "",
                            null, (targetName!, r, side, 0.0), null, null));
                    RefreshSurfaceList();
                    return;
                }

                // A null ratio means the prompt was cancelled, and the command ends without a
                // message here.
                double? ratioOrNull = PromptSlopeRatio(ed, "");
                if (ratioOrNull == null) return;
                double ratio = ratioOrNull.Value;

                // The clicked point only sets the side the slope goes out to. DetermineSideSign
                // turns it into the sign used in the slope tuple.
                PromptPointOptions sideOpts = new PromptPointOptions("\nУкажите сторону, в которую строится откос (клик сбоку от линии, в сторону поверхности «" + targetName + "»): ");
                PromptPointResult sideResult = ed.GetPoint(sideOpts);
                if (sideResult.Status != PromptStatus.OK)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                Point3d sidePoint = sideResult.Value;

                // Отступ откоса от бровки не спрашивается.
                double setback = 0.0;

                using (SurfaceWatcher.Suppress())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The crest vertices are read again inside the write transaction, not reused
                    // from the earlier read-only one. The slope is then built from the curve as it
                    // is at this moment.
                    List<Point3d> alignmentVerts = ReadCurveVertices(tr, db, curveHandle);
                    if (alignmentVerts.Count < 2)
                    {
                        WriteLine("[GEOVOL] Ошибка: у указанной линии меньше 2 вершин — нечего откладывать откос.");
                        tr.Commit();
                        return;
                    }
                    bool closedAlignment = !string.IsNullOrEmpty(perimeterHandle) || IsCurveClosed(tr, db, curveHandle);
                    // Per-vertex normals depend on whether the alignment is closed, so closure is
                    // worked out in the same way as at the split check.
                    Vector2d[] normals = ComputeVertexNormals(alignmentVerts, closedAlignment);
                    double sideSign = DetermineSideSign(alignmentVerts, normals, sidePoint, closedAlignment);

                    (int? triangles, int pointCount) built = RebuildSlopeSurfaceGeometry(tr, db, name!, curveHandle, "", null,
                        (targetName!, ratio, sideSign, setback),
                        perimeterHandle, null);
                    int? triangles = built.triangles;
                    int pointCount = built.pointCount;

                    tr.Commit();
                    // A null triangle count means the mesh could not be built. The surface and its
                    // points are committed anyway, and the reason is left in messages printed by
                    // the rebuild.
                    if (triangles.HasValue)
                    {
                        WriteLine($"[GEOVOL] Поверхность «{name}» (откос до «{targetName}») построена: "
                            + $"точек {pointCount}, треугольников {triangles.Value}.");
                    }
                    else
                    {
                        WriteLine($"[GEOVOL] Поверхность «{name}»: не удалось построить сетку (точек: {pointCount}) — см. сообщение(-я) выше.");
                    }
                }
            }

            // As in the copy command, the list is refreshed outside the lock and only on paths
            // that reached the build step.
            RefreshSurfaceList();
        }

        /// <summary>
        /// Продлить уже построенную поверхность до целевой поверхности (земли) с заданным откосом
        /// и опцией автопересчёта при изменении цели. «Продлить» означает и продление, и укорочение.
        /// </summary>
        public static void ExtendSurfaceToDaylightInteractive(string targetName)
        {
            // The surface picked in the tree, targetName, is the one being changed. The ground it
            // is extended or trimmed to is asked for below as otherName.
            if (string.IsNullOrEmpty(targetName))
            {
                WriteLine("[GEOVOL] Сначала выберите в дереве поверхность, которую нужно продлить/укоротить до другой поверхности.");
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            using (doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;

                List<string> existingNames;
                using (Transaction trCheck = db.TransactionManager.StartTransaction())
                {
                    if (!SurfaceRegistry.SurfaceExists(trCheck, db, targetName!))
                    {
                        WriteLine("[GEOVOL] Поверхность «" + targetName + "» не найдена в реестре.");
                        trCheck.Commit();
                        return;
                    }
                    // Surfaces flagged by WarnIfLineSurface are refused here, inside the check
                    // transaction, before any prompt.
                    if (WarnIfLineSurface(trCheck, db, targetName!, "Продлить/укоротить до другой поверхности"))
                    {
                        trCheck.Commit();
                        return;
                    }
                    existingNames = SurfaceRegistry.ListTopLevelSurfaceNames(trCheck, db);
                    trCheck.Commit();
                }

                string? otherName = PickTargetSurface(ed, db, existingNames, targetName, "Целевая",
                    "До какой поверхности (земли) продлить/укоротить", true);
                if (otherName == null)
                {
                    return;
                }

                double? ratioOrNull = PromptSlopeRatio(ed, "");
                if (ratioOrNull == null) return;
                double ratio = ratioOrNull.Value;

                PromptKeywordOptions autoRebuildOpts = new PromptKeywordOptions("\nАвтоматически пересчитывать при изменении «" + otherName + "»? [Да/Нет] <Да>: ");
                autoRebuildOpts.Keywords.Add("Да");
                autoRebuildOpts.Keywords.Add("Нет");
                autoRebuildOpts.Keywords.Default = "Да";
                autoRebuildOpts.AllowNone = true;
                autoRebuildOpts.AppendKeywordsToMessage = false;
                PromptResult autoRebuildResult = ed.GetKeywords(autoRebuildOpts);
                if (autoRebuildResult.Status != PromptStatus.OK && autoRebuildResult.Status != PromptStatus.None)
                {
                    WriteLine("[GEOVOL] Отменено.");
                    return;
                }
                // Enter takes the default "Да", which turns auto-rebuild on. Only the keyword
                // "Нет" turns it off.
                bool autoRebuild = (autoRebuildResult.Status == PromptStatus.None
                    ? "Да" : autoRebuildResult.StringResult) == "Да";

                // The interior step is fixed at 0.0 for this command. SyncExtendedDaylightPoints
                // passes it on to TryComputeDaylightPoints and to every rebuild tuple.
                double interiorStep = 0.0;

                using (SurfaceWatcher.Suppress())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    (int? triangles, int pointCount) built = SyncExtendedDaylightPoints(tr, db, targetName!, otherName!, ratio, autoRebuild, interiorStep);
                    int? triangles = built.triangles;
                    int pointCount = built.pointCount;

                    (triangles, pointCount) = ReuniteWithMembers(tr, db, targetName!, triangles, pointCount);

                    tr.Commit();
                    if (triangles.HasValue)
                    {
                        WriteLine($"[GEOVOL] «{targetName}»: продлена/укорочена до «{otherName}» " +
                                  $"(автопересчёт при изменении цели: {(autoRebuild ? "включён" : "выключен")}) — " +
                                  $"точек {pointCount}, треугольников {triangles.Value}.");
                    }
                    else
                    {
                        WriteLine($"[GEOVOL] «{targetName}»: не удалось построить сетку после изменения (точек {pointCount}) — см. сообщение выше.");
                    }
                }
            }

            RefreshSurfaceList();
        }

        /// <summary>
        /// Пересчитывает точки продления поверхности targetName до поверхности otherName по текущей геометрии:
        /// убирает прежние точки продления, строит новые от собственного края поверхности, регистрирует
        /// 3D-полилинию продления как границу и перестраивает саму поверхность. Если цель не найдена или
        /// продление не удалось, поверхность перестраивается только по базовым точкам.
        /// </summary>
        internal static (int? issueId, int pointCount) SyncExtendedDaylightPoints(Transaction tr, Database db,
            string targetName, string otherName, double ratio, bool autoRebuild, double interiorStep = 0.0)
        {
            List<string> memberPointHandles = SurfaceRegistry.GetSurfaceSourcePointHandles(tr, db, targetName);
            List<string> oldExtensionHandles = SurfaceRegistry.GetExtendDaylightPointHandles(tr, db, targetName);
            // Starts from the surface's source point handles and takes out the handles of previous
            // extension points. List.Remove drops one occurrence per call.
            List<string> newMemberPointHandles = new List<string>(memberPointHandles);
            foreach (string h in oldExtensionHandles)
            {
                newMemberPointHandles.Remove(h);
            }
            List<string> newAppliedBoundaries = new List<string>(SurfaceRegistry.GetSurfaceAppliedBoundaries(tr, db, targetName));
            string extensionBoundaryName = "Авто_продление_" + targetName;
            // The auto boundary is taken out of the applied list here and added back once at the
            // end. Repeated syncs therefore never list it twice, and failed syncs leave it off.
            newAppliedBoundaries.Remove(extensionBoundaryName);

            // A missing ground surface is not an error. The surface is rebuilt from its base
            // points only, and the ground name, ratio and auto flag are kept in the tuple.
            if (!SurfaceRegistry.SurfaceExists(tr, db, otherName))
            {
                WriteLine($"[GEOVOL] «{targetName}»: целевая поверхность «{otherName}» для продления/автопересчёта " +
                          "больше не найдена — оставлены только базовые точки (без продления).");
                return RebuildSurfaceGeometry(tr, db, targetName, newMemberPointHandles, newAppliedBoundaries,
                    (otherName, ratio, autoRebuild, new List<string>(), interiorStep));
            }

            // This rebuild from base points only has to come first, and its result is thrown away.
            // The outer edge below is read from the faces this rebuild produces, so a new
            // extension always starts from the surface's own edge and never from an old extension.
            RebuildSurfaceGeometry(tr, db, targetName, newMemberPointHandles, newAppliedBoundaries,
                (otherName, ratio, autoRebuild, new List<string>(), interiorStep));

            List<string> targetFaces = SurfaceRegistry.GetSurfaceHandles(tr, db, targetName);
            // If no outer edge can be extracted from the new faces, the surface is rebuilt again
            // from its base points and returned without an extension.
            if (!SurfaceSampling.TryExtractOuterBoundary(tr, db, targetFaces, out List<Point3d> edge, out string? edgeReason))
            {
                WriteLine($"[GEOVOL] «{targetName}»: продление/автопересчёт до «{otherName}» пропущено — " +
                          $"не удалось определить собственный край ({edgeReason}).");
                return RebuildSurfaceGeometry(tr, db, targetName, newMemberPointHandles, newAppliedBoundaries,
                    (otherName, ratio, autoRebuild, new List<string>(), interiorStep));
            }

            {
                // Writes a diagnostic line with the vertex count and XY bounding box of the edge
                // before extension, plus the Z of its first vertex.
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var p in edge)
                {
                    if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                }
                WriteLine($"[GEOVOL] ВРЕМ-ДИАГ: собственный край «{targetName}» ДО продления — вершин {edge.Count}, " +
                          $"X [{minX:0.###} .. {maxX:0.###}], Y [{minY:0.###} .. {maxY:0.###}], Z[0]={edge[0].Z:0.###}.");
            }

            // Outward normals of the closed edge are worked out once and reused by the corridor
            // test below, so the strip is measured against the same edge the daylight points came
            // from.
            Vector2d[] edgeOutwardNormals = ComputeClosedLoopOutwardNormals(edge);
            List<string> otherFaces = SurfaceRegistry.GetSurfaceHandles(tr, db, otherName);
            // The ratio, the 1.0 factor and interiorStep go to TryComputeDaylightPoints along with
            // the ground faces. The second out value is discarded. A failure falls back to a
            // base-points-only rebuild with the reason printed.
            if (!TryComputeDaylightPoints(tr, db, edge, otherFaces, ratio, 1.0, true,
                out List<Point3d> daylightPoints, out _, out string? buildReason, interiorStep))
            {
                WriteLine($"[GEOVOL] «{targetName}»: продление/автопересчёт до «{otherName}» не удался — {buildReason}. " +
                          "Оставлены только базовые точки.");
                return RebuildSurfaceGeometry(tr, db, targetName, newMemberPointHandles, newAppliedBoundaries,
                    (otherName, ratio, autoRebuild, new List<string>(), interiorStep));
            }

            {
                // Diagnostic bounding box of the computed daylight points, written in the same
                // format as the edge box above.
                double tMinX = double.MaxValue, tMinY = double.MaxValue, tMaxX = double.MinValue, tMaxY = double.MinValue;
                foreach (var p in daylightPoints)
                {
                    if (p.X < tMinX) tMinX = p.X; if (p.X > tMaxX) tMaxX = p.X;
                    if (p.Y < tMinY) tMinY = p.Y; if (p.Y > tMaxY) tMaxY = p.Y;
                }
                WriteLine($"[GEOVOL] ВРЕМ-ДИАГ: daylightPoints «{targetName}»→«{otherName}» — точек {daylightPoints.Count}, " +
                          $"X [{tMinX:0.###} .. {tMaxX:0.###}], Y [{tMinY:0.###} .. {tMaxY:0.###}].");
                // Prints up to the first four daylight points next to the edge vertex with the
                // same index. The modulo keeps the edge index inside its range; for example, with
                // a 3-vertex edge, i = 3 pairs with edge[0].
                for (int i = 0; i < Math.Min(4, daylightPoints.Count); i++)
                {
                    WriteLine($"[GEOVOL] ВРЕМ-ДИАГ: daylightPoints[{i}] = ({daylightPoints[i].X:0.###}, {daylightPoints[i].Y:0.###}, {daylightPoints[i].Z:0.###}); " +
                              $"source[{i}] = ({edge[i % edge.Count].X:0.###}, {edge[i % edge.Count].Y:0.###}, {edge[i % edge.Count].Z:0.###}).");
                }
            }

            // Базовые точки, попавшие в полосу между краем и линией продления, в поверхность не входят.
            var currentCoords = SurfaceRegistry.ResolveLiveSourcePoints(tr, db, newMemberPointHandles);
            List<string> memberIdsToRebuild = new List<string>();
            foreach (var (memberHandle, memberCoord) in currentCoords)
            {
                // Each base point is tested at its current position, resolved from its live
                // handle. Points inside the strip are dropped from the member list but not erased,
                // and every other base point is kept.
                if (!IsInsideCorridorStrip(edge, edgeOutwardNormals, daylightPoints, 1.0, memberCoord))
                {
                    memberIdsToRebuild.Add(memberHandle);
                }
            }

            string layerName = SurfaceBuilder.SanitizeLayerName(targetName);
            SurfaceBuilder.EnsureLayer(tr, db, layerName);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            List<string> newPointHandles = new List<string>();
            // Each daylight point becomes a new point object on the surface's layer. Their handles
            // become both new members and the extension list stored in the final tuple.
            foreach (Point3d dp in daylightPoints)
            {
                DBPoint dbPt = new DBPoint(dp) { Layer = layerName };
                space.AppendEntity(dbPt);
                tr.AddNewlyCreatedDBObject(dbPt, true);
                newPointHandles.Add(dbPt.Handle.ToString());
            }

            List<string> rebuildMembers = new List<string>(memberIdsToRebuild);
            rebuildMembers.AddRange(newPointHandles);

            // An empty handle is passed when no extension boundary is registered yet.
            // SyncPolyline3dPoints returns the handle of the 3D polyline that now follows the
            // daylight points, and that handle is registered under the fixed auto name.
            string prevExtensionHandle = BoundaryRegistry.GetHandle(tr, db, extensionBoundaryName) ?? "";
            string polyHandle = SyncPolyline3dPoints(tr, db, layerName, prevExtensionHandle, daylightPoints, true);
            BoundaryRegistry.Register(tr, db, extensionBoundaryName, polyHandle, "WORK");

            var appliedBoundaries = new List<string>(newAppliedBoundaries) { extensionBoundaryName };

            // The final rebuild uses the kept base points plus the new daylight points, together
            // with the applied boundaries now including the auto extension boundary. The new point
            // handles are passed in the tuple, so the next sync can strip them at its start.
            return RebuildSurfaceGeometry(tr, db, targetName, rebuildMembers, appliedBoundaries,
                (otherName, ratio, autoRebuild, newPointHandles, interiorStep));
        }
    }
}
