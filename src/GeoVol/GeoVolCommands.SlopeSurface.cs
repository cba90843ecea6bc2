/*
 * Builds a slope surface in AutoCAD as a band of triangles between a top line (the crest) and a
 * bottom line (the toe), and rebuilds that band later from stored registry parameters. The
 * interactive command checks the new name, picks two line sources and runs the rebuild inside one
 * transaction. The rebuild works out the final top and bottom point lists: either line can be
 * regenerated from another surface's outer contour, and the bottom line can be computed by
 * slope-to-elevation or daylight rules. It then aligns, trims and triangulates the two point
 * lists, replaces the old faces and rewrites the registry record. The helpers read curve vertices,
 * check closure and keep the generated 3D polylines in step.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    /// <summary>
    /// Строит поверхность-откос по двум линиям: верхней (бровка) и нижней (подошва). Источником
    /// каждой линии может быть существующая линия/полилиния или контур другой поверхности.
    /// Между линиями строится полоса треугольников.
    /// </summary>
    public static void BuildSlopeSurfaceFromLinesInteractive()
    {
        // With no active document there is nothing to lock or prompt in, so the command quits
        // without output.
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        // The lock is held for every prompt and write below and is released before the surface
        // list is refreshed.
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var nameOpts = new PromptStringOptions("\nИмя новой поверхности (откос): ") { AllowSpaces = true };
            PromptResult nameRes = ed.GetString(nameOpts);
            if (nameRes.Status != PromptStatus.OK) { WriteLine("[GEOVOL] Отменено."); return; }
            // The trimmed name is checked twice: first for emptiness, then against the registry's
            // naming rules, which also supply the reason text shown on failure.
            string name = nameRes.StringResult?.Trim() ?? "";
            if (string.IsNullOrEmpty(name)) { WriteLine("[GEOVOL] Имя поверхности не может быть пустым."); return; }
            if (!SurfaceRegistry.ValidateSurfaceName(name, out string why)) { WriteLine($"[GEOVOL] Ошибка в имени «{name}»: {why}"); return; }

            // This short transaction only reads whether the name is taken. It is committed at once
            // so that the picks below can open their own transactions.
            using (Transaction ntr = db.TransactionManager.StartTransaction())
            {
                bool exists = SurfaceRegistry.SurfaceExists(ntr, db, name);
                ntr.Commit();
                if (exists) { WriteLine($"[GEOVOL] Поверхность «{name}» уже существует. Выберите другое имя или сначала удалите существующую."); return; }
            }

            // Each pick returns a curve handle and, when a surface contour was chosen, that
            // surface's name. A null handle means the user cancelled or the contour could not be
            // built.
            var (topHandle, topSource) = PickLineOrPerimeterSource(ed, db, doc, name, "\nУкажите ВЕРХНЮЮ линию откоса (бровка): ", null,
                "\nВерхняя линия откоса (бровка) - взять [Линия/Поверхность] <Линия>: ", "Контур какой поверхности - верхняя линия откоса");
            if (topHandle == null) return;
            var (bottomHandle, bottomSource) = PickLineOrPerimeterSource(ed, db, doc, name, "\nУкажите НИЖНЮЮ линию откоса (подошва): ", null,
                "\nНижняя линия откоса (подошва) - взять [Линия/Поверхность] <Линия>: ", "Контур какой поверхности - нижняя линия откоса");
            if (bottomHandle == null) return;
            // Handles are compared ordinally, so the same picked entity chosen twice is rejected.
            // Two contour picks always produce two new polylines with different handles, which is
            // why the next check compares source names instead.
            if (string.Equals(topHandle, bottomHandle, StringComparison.Ordinal))
            {
                WriteLine("[GEOVOL] Ошибка: указана одна и та же линия дважды — нужны две разные линии.");
                return;
            }
            // Both sources are null when both lines were picked directly. The null test stops two
            // direct picks from being mistaken for the same surface source.
            if (topSource != null && topSource == bottomSource)
            {
                WriteLine($"[GEOVOL] Ошибка: периметр поверхности «{topSource}» указан источником для ОБЕИХ линий — нужны два разных источника.");
                return;
            }

            // The Suppress scope is opened before the transaction and disposed after it, so the
            // commit happens while suppression is still active.
            using (SurfaceWatcher.Suppress())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // No slope or daylight parameters are passed here. The rebuild falls back to
                // whatever the registry already holds for this name, and it takes the picked
                // perimeter sources as overrides.
                var (count, pointsUsed) = RebuildSlopeSurfaceGeometry(tr, db, name, topHandle, bottomHandle, default, null, topSource, bottomSource);

                // The commit follows even when no mesh could be built, because the rebuild has
                // already written the registry record and any new polylines.
                tr.Commit();

                // A null count means the rebuild wrote the record without faces and has already
                // printed the reason. The points figure is reported in both cases.
                if (count.HasValue)
                {
                    WriteLine($"[GEOVOL] Поверхность «{name}» (откос) построена: точек {pointsUsed}, треугольников {count}.");
                }
                else
                {
                    WriteLine($"[GEOVOL] Поверхность «{name}»: не удалось построить сетку (точек на двух линиях: {pointsUsed}) — см. сообщение выше.");
                }
            }
        }

        // The refresh runs only after the lock is released and only on this path. Every earlier
        // cancel or validation return skips it.
        RefreshSurfaceList();
    }

    /// <summary>
    /// Перестраивает сетку поверхности, построенной по линиям (LINES). Верхняя линия при заданном
    /// источнике-периметре пересчитывается по контуру этой поверхности; нижняя — по режиму
    /// «наклон до отметки», по линии врезки в целевую поверхность или по периметру источника.
    /// Параметры <paramref name="newComputedParams"/>/<paramref name="newDaylightParams"/>/
    /// <paramref name="newTopPerimeterSource"/>/<paramref name="newBottomPerimeterSource"/>
    /// заменяют сохранённые в реестре значения. Запись в реестре обновляется всегда, даже если
    /// сетку построить не удалось.
    /// </summary>
    private static (int? Count, int PointsUsed) RebuildSlopeSurfaceGeometry(
        Transaction tr, Database db, string name, string topLineHandle, string bottomLineHandle,
        (double targetElevation, double ratio, double sideSign)? newComputedParams = default,
        (string targetSurfaceName, double ratio, double sideSign, double interiorStep)? newDaylightParams = default,
        string? newTopPerimeterSource = null, string? newBottomPerimeterSource = null)
    {
        // Layer name, visibility mode, previous members and absorbed parent are read before
        // anything is erased. They are carried over unchanged into the rewritten record.
        string layerName = SurfaceBuilder.SanitizeLayerName(name);
        string visMode = SurfaceRegistry.GetVisibilityMode(tr, db, name);
        List<string> oldMembers = SurfaceRegistry.GetSurfaceMemberNames(tr, db, name);
        string? absorbedParent = SurfaceRegistry.GetAbsorbedParent(tr, db, name);

        // Текущие параметры вычислений (перезаписанные новыми, если переданы).
        double? slopeElevation, slopeRatio, slopeSign;
        // A passed parameter tuple replaces the stored values and is saved again at the end.
        // Without one, the registry values are used, and any of them may be null, which turns the
        // mode off.
        if (newComputedParams != null)
        {
            slopeElevation = newComputedParams.Value.targetElevation;
            slopeRatio = newComputedParams.Value.ratio;
            slopeSign = newComputedParams.Value.sideSign;
        }
        else
        {
            (slopeElevation, slopeRatio, slopeSign) = SurfaceRegistry.GetSlopeToElevationParams(tr, db, name);
        }
        // Daylight settings follow the same override-or-registry rule. The interior step is read
        // separately when no override is given.
        string? daylightTarget; double? daylightRatio, daylightSign; double interiorStep;
        if (newDaylightParams != null)
        {
            daylightTarget = newDaylightParams.Value.targetSurfaceName;
            daylightRatio = newDaylightParams.Value.ratio;
            daylightSign = newDaylightParams.Value.sideSign;
            interiorStep = newDaylightParams.Value.interiorStep;
        }
        else
        {
            (daylightTarget, daylightRatio, daylightSign) = SurfaceRegistry.GetDaylightParams(tr, db, name);
            interiorStep = SurfaceRegistry.GetDaylightInteriorStep(tr, db, name);
        }

        // Верхняя линия: пересоздаётся по периметру источника, если он задан.
        string? topPerimeterSource = newTopPerimeterSource
            ?? SurfaceRegistry.GetPerimeterSourceParams(tr, db, name).Item1;
        // The ?? fallback means a null argument can never clear a stored top source; only a
        // non-empty name in either place turns on contour mode.
        bool topFromBoundary = !string.IsNullOrEmpty(topPerimeterSource);
        if (topFromBoundary)
        {
            // On failure the existing top line handle stays in use and only a message is printed.
            var (nh, err) = SyncComputedPerimeterLine(tr, db, name, topLineHandle, topPerimeterSource!);
            if (nh != null) topLineHandle = nh;
            else WriteLine($"[GEOVOL] «{name}»: не удалось пересчитать верхнюю линию по периметру «{topPerimeterSource}» — {err}");
        }

        // Нижняя линия: по порядку — наклон до отметки, линия врезки, периметр источника.
        string? bottomPerimeterSource = newBottomPerimeterSource
            ?? SurfaceRegistry.GetPerimeterSourceParams(tr, db, name).Item2;

        // Points are read after the top line may have been regenerated, so they reflect the
        // refreshed contour.
        List<Point3d> topPoints = ReadCurveVertices(tr, db, topLineHandle);
        // A contour-based top line is always treated as closed, whatever the polyline's own flag
        // says.
        bool topClosed = topFromBoundary || IsCurveClosed(tr, db, topLineHandle);
        bool? daylightClosed = null;
        // The bottom line is chosen in a fixed priority order: slope-to-elevation when all three
        // values are set, then daylight, then the bottom perimeter source. Both computed modes
        // need at least two top points.
        if (slopeElevation != null && slopeRatio != null && slopeSign != null && topPoints.Count >= 2)
        {
            bottomLineHandle = SyncComputedSecondLine(tr, db, name, topPoints, bottomLineHandle, slopeElevation.Value, slopeRatio.Value, slopeSign.Value, topClosed);
        }
        else if (!string.IsNullOrEmpty(daylightTarget) && daylightRatio != null && daylightSign != null && topPoints.Count >= 2)
        {
            // Only a successful daylight sync records closure in daylightClosed. On failure the
            // old bottom handle is kept and daylightClosed stays null.
            var (nh, err, closedR) = SyncComputedDaylightLine(tr, db, name, topPoints, bottomLineHandle, daylightTarget!, daylightRatio!.Value, daylightSign!.Value, topClosed, interiorStep);
            if (nh != null) { bottomLineHandle = nh; daylightClosed = closedR; }
            else WriteLine($"[GEOVOL] «{name}»: не удалось пересчитать линию врезки в «{daylightTarget}» — {err}");
        }
        else if (!string.IsNullOrEmpty(bottomPerimeterSource))
        {
            var (nh, err) = SyncComputedPerimeterLine(tr, db, name, bottomLineHandle, bottomPerimeterSource!);
            if (nh != null) bottomLineHandle = nh;
            else WriteLine($"[GEOVOL] «{name}»: не удалось пересчитать нижнюю линию по периметру «{bottomPerimeterSource}» — {err}");
        }
        // Vertices and the closed flag are read from whichever handle survived the branch above.
        List<Point3d> bottomPoints = ReadCurveVertices(tr, db, bottomLineHandle);
        bool bottomClosed = IsCurveClosed(tr, db, bottomLineHandle);

        // This repeats the branch conditions, so it is true whenever a computed mode was selected,
        // even if that mode's sync failed.
        bool bottomLineWasModified = (slopeElevation != null && slopeRatio != null && slopeSign != null && topPoints.Count >= 2)
            || (!string.IsNullOrEmpty(daylightTarget) && daylightRatio != null && daylightSign != null && topPoints.Count >= 2)
            || !string.IsNullOrEmpty(bottomPerimeterSource);
        bool topTrimmed = false;
        bool bottomTrimmed = false;

        // Замкнутая линия при разном числе вершин обрезается до участка, ближайшего к другой линии.
        if (topPoints.Count != bottomPoints.Count && !bottomLineWasModified && !topFromBoundary)
        {
            List<Point3d> fullTop = topPoints;
            List<Point3d> fullBottom = bottomPoints;
            // The top loop is trimmed against the ends of the untrimmed bottom list. Trimming the
            // top first therefore does not change the ends used for the bottom below.
            if (fullTop.Count >= 2 && fullBottom.Count >= 2 && topClosed)
            {
                // Example: an 8-point closed top and a 3-point bottom keep only the top stretch
                // between the vertices nearest the bottom's two ends.
                List<Point3d> arc = TrimClosedLineToNearestArc(fullTop, fullBottom[0], fullBottom[fullBottom.Count - 1]);
                topTrimmed = arc.Count != fullTop.Count;
                if (topTrimmed)
                {
                    WriteLine($"[GEOVOL] «{name}»: верхняя линия замкнута и заметно длиннее нижней — используется только ближайший к нижней линии участок контура ({arc.Count} из {fullTop.Count} точек).");
                }
                topPoints = arc;
            }
            if (fullBottom.Count >= 2 && fullTop.Count >= 2 && bottomClosed)
            {
                List<Point3d> arc = TrimClosedLineToNearestArc(fullBottom, fullTop[0], fullTop[fullTop.Count - 1]);
                bottomTrimmed = arc.Count != fullBottom.Count;
                if (bottomTrimmed)
                {
                    WriteLine($"[GEOVOL] «{name}»: нижняя линия замкнута и заметно длиннее верхней — используется только ближайший к верхней линии участок контура ({arc.Count} из {fullBottom.Count} точек).");
                }
                bottomPoints = arc;
            }
        }

        // && binds tighter than ||. Without a daylight result, the bottom counts as closed when it
        // was computed, or when it is a closed user line that was not trimmed.
        bool bottomClosedEff = daylightClosed ?? (bottomLineWasModified || bottomClosed && !bottomTrimmed);
        // A strip is closed only when both sides are effectively closed. Example: a closed
        // untrimmed top with a slope-to-elevation bottom gives a closed strip; an open top never
        // does.
        bool closedStrip = (topFromBoundary || topClosed && !topTrimmed) && bottomClosedEff;

        // Alignment runs after trimming so it compares the ends that will actually be joined.
        bottomPoints = AlignStripDirection(topPoints, bottomPoints);
        // Example: 5 top points and 7 bottom points give 12. The top points fill indices 0–4 of
        // the combined list and the bottom points fill 5–11.
        int pointsUsed = topPoints.Count + bottomPoints.Count;

        int? count = null;
        List<string> newMembers = new List<string>();
        string? groupName = null;

        using (SurfaceWatcher.Suppress())
        {
            // Удаление прежних граней поверхности перед построением.
            SurfaceRegistry.EraseSurfaceEntities(tr, db, name);

            // Old faces are already gone at this point, so a degenerate line leaves the surface
            // empty rather than stale.
            if (topPoints.Count < 2 || bottomPoints.Count < 2)
            {
                WriteLine($"[GEOVOL] Ошибка: на одной из линий меньше 2 вершин (верхняя: {topPoints.Count}, нижняя: {bottomPoints.Count}) — " +
                          "поверхность сохранена в реестре без геометрии. Проверьте, что обе линии — не точки/не стёрты.");
            }
            else
            {
                var allPoints = new List<Point3d>(pointsUsed);
                allPoints.AddRange(topPoints);
                allPoints.AddRange(bottomPoints);
                // The combined list and both counts are passed to TriangulateStrip, which uses
                // them to tell top points from bottom points.
                var triangles = TriangulateStrip(topPoints.Count, bottomPoints.Count, allPoints, closedStrip);
                if (triangles.Count == 0)
                {
                    WriteLine("[GEOVOL] Ошибка: полосовая триангуляция не дала ни одного треугольника.");
                }
                else
                {
                    SurfaceBuilder.EnsureLayer(tr, db, layerName);
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // The face handles returned here become the new member list and the group
                    // contents.
                    newMembers = SurfaceBuilder.MakeFaces(tr, space, allPoints, triangles, layerName);
                    count = triangles.Count;
                    groupName = SurfaceRegistry.CreateSurfaceGroup(tr, db, name, newMembers);
                }
            }

            // The record is written on every path, with an empty member list and a null group when
            // no faces were made. The resolved line handles and all mode parameters are saved so
            // the next rebuild can reproduce this one.
            SurfaceRegistry.WriteSurfaceRecord(tr, db, name, newMembers, new List<string>(), new List<string>(),
                groupName, visMode, "LINES", topLineHandle, bottomLineHandle, oldMembers, absorbedParent,
                slopeElevation, slopeRatio, slopeSign, daylightTarget, daylightRatio, daylightSign,
                null, null, null, null, interiorStep, 0d, topPerimeterSource, bottomPerimeterSource, null, null, null);
            ApplyVisibilityToEntities(tr, db, visMode, newMembers, new List<string>());
        }

        return (count, pointsUsed);
    }

    /// <summary>
    /// Пересчитывает нижнюю линию режима «наклон до отметки» по точкам верхней линии и
    /// синхронизирует её 3D-полилинию.
    /// </summary>
    /// <returns>Хендл синхронизированной или заново созданной линии.</returns>
    private static string SyncComputedSecondLine(
        Transaction tr, Database db, string name, List<Point3d> topPoints,
        string bottomLineHandle, double targetElevation, double ratio,
        double sideSign, bool topClosed)
    {
        // The closed flag of the top line is passed both to the point computation and to the
        // polyline, so the bottom ring matches the top.
        List<Point3d> points = ComputeSlopeToElevationPointsFromSign(topPoints, targetElevation, ratio, sideSign, topClosed);
        string layerName = SurfaceBuilder.SanitizeLayerName(name);
        return SyncPolyline3dPoints(tr, db, layerName, bottomLineHandle, points, topClosed);
    }

    /// <summary>
    /// Пересчитывает нижнюю линию режима «линия врезки» в целевую поверхность по точкам верхней
    /// линии и синхронизирует её 3D-полилинию.
    /// </summary>
    /// <returns>(хендл линии либо null при ошибке, причина ошибки, замкнут ли вычисленный контур)</returns>
    private static (string? newHandle, string reason, bool closed) SyncComputedDaylightLine(
        Transaction tr, Database db, string name, List<Point3d> topPoints,
        string bottomLineHandle, string targetSurfaceName, double ratio,
        double sideSign, bool topClosed, double interiorStep = 0d)
    {
        // A target that has since been removed is reported as a reason instead of an exception,
        // and no line is touched.
        if (!SurfaceRegistry.SurfaceExists(tr, db, targetSurfaceName))
            return (null, $"целевая поверхность «{targetSurfaceName}» больше не зарегистрирована.", false);
        List<string> targetFaces = SurfaceRegistry.GetSurfaceHandles(tr, db, targetSurfaceName);
        if (!TryComputeDaylightPoints(tr, db, topPoints, targetFaces, ratio, sideSign, topClosed,
                out List<Point3d> points, out bool closed, out string why, interiorStep))
            return (null, why, false);
        string layerName = SurfaceBuilder.SanitizeLayerName(name);
        // The closure found by the daylight computation, not the top line's closure, decides
        // whether the polyline is closed. The same value is returned to the caller.
        return (SyncPolyline3dPoints(tr, db, layerName, bottomLineHandle, points, closed), "", closed);
    }

    /// <summary>
    /// Синхронизирует линию с хендлом <paramref name="lineHandle"/> с внешним контуром
    /// поверхности-источника (замкнутая 3D-полилиния).
    /// </summary>
    /// <returns>(хендл линии либо null, если контур получить не удалось, причина ошибки)</returns>
    private static (string? newHandle, string why) SyncComputedPerimeterLine(
        Transaction tr, Database db, string name, string lineHandle, string sourceSurfaceName)
    {
        if (!SurfaceRegistry.SurfaceExists(tr, db, sourceSurfaceName))
            return (null, $"поверхность-источник «{sourceSurfaceName}» больше не зарегистрирована.");
        List<string> faceHandles = SurfaceRegistry.GetSurfaceHandles(tr, db, sourceSurfaceName);
        // The outer boundary is built from the source surface's face handles. The resulting line
        // is always written as a closed polyline.
        if (!SurfaceSampling.TryExtractOuterBoundary(tr, db, faceHandles, out List<Point3d> polygon, out string why))
            return (null, why);
        string layerName = SurfaceBuilder.SanitizeLayerName(name);
        return (SyncPolyline3dPoints(tr, db, layerName, lineHandle, polygon, closed: true), "");
    }

    /// <summary>
    /// Запрашивает источник для линии (Линия или Поверхность) и возвращает handle выбранной или построенной линии либо null при отмене.
    /// </summary>
    /// <param name="ed">Редактор</param>
    /// <param name="db">База данных</param>
    /// <param name="doc">Документ</param>
    /// <param name="name">Имя строящейся поверхности</param>
    /// <param name="pickMessage">Сообщение для выбора</param>
    /// <param name="exclude">Имя поверхности для исключения (если есть)</param>
    /// <param name="sourcePrompt">Запрос источника линии</param>
    /// <param name="surfaceQuestion">Вопрос для выбора поверхности</param>
    /// <returns>Handle линии и имя поверхности-источника (null, если выбрана линия), либо (null, null) при отмене</returns>
    private static (string? handle, string? sourceSurfaceName) PickLineOrPerimeterSource(Editor ed, Database db, Document doc, string name, string pickMessage, string? exclude = null, string sourcePrompt = "\nЛиния откоса - взять [Линия/Поверхность] <Линия>: ", string surfaceQuestion = "От какой поверхности (её контур станет линией)")
    {
        // The keywords are already written inside the prompt text, so AutoCAD is told not to
        // append them again.
        var ko = new PromptKeywordOptions(sourcePrompt);
        ko.Keywords.Add("Линия"); ko.Keywords.Add("Поверхность");
        ko.Keywords.Default = "Линия"; ko.AllowNone = true;
        ko.AppendKeywordsToMessage = false;
        var kr = ed.GetKeywords(ko);
        // Pressing Enter gives None and selects the default; any other non-OK status counts as a
        // cancel.
        if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) { WriteLine("[GEOVOL] Отменено."); return (null, null); }
        string mode = kr.Status == PromptStatus.None ? "Линия" : kr.StringResult!;

        if (mode is "Периметр" or "Поверхность")
        {
            List<string> picks;
            // Surface names are read in a short committed transaction before prompting, so no
            // transaction stays open during user input.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                picks = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                tr.Commit();
            }
            string? src = PickTargetSurface(ed, db, picks, exclude, "Целевая", surfaceQuestion, true);
            if (src == null) return (null, null);
            string? res;
            string why;
            using (SurfaceWatcher.Suppress())
            using (Transaction tr3 = db.TransactionManager.StartTransaction())
            {
                (res, why) = SyncComputedPerimeterLine(tr3, db, name, "", src);
                tr3.Commit();
            }
            if (res == null) { WriteLine($"[GEOVOL] Не удалось построить линию по периметру «{src}» — {why}"); return (null, null); }
            return (res, src);
        }

        // The inner block ends the hiding scope as soon as the pick returns, before any message is
        // printed.
        ObjectId? picked;
        {
            using var pickHider = HideTrianglesForPicking(doc);  // скрытие треугольников на время выбора, чтобы выбор попадал в линию, а не в грань поверхности
            picked = PickSingleCurve(ed, db, pickMessage);
        }
        if (!picked.HasValue) { WriteLine("[GEOVOL] Отменено."); return (null, null); }
        return (picked.Value.Handle.ToString(), null);
    }

    /// <summary>
    /// Синхронизирует 3D-полилинию с хендлом <paramref name="lineHandle"/> с координатами
    /// <paramref name="newPoints"/>: при совпадении числа вершин и замкнутости вершины сдвигаются
    /// на месте (хендл сохраняется), иначе старая линия удаляется и создаётся новая.
    /// </summary>
    /// <returns>Хендл синхронизированной или новой линии.</returns>
    private static string SyncPolyline3dPoints(Transaction tr, Database db, string layerName,
        string lineHandle, List<Point3d> newPoints, bool closed = false)
    {
        // Only a live Polyline3d can be reused. Any other entity under this handle is left as it
        // is, and a new polyline is created.
        if (TryHandleToId(db, lineHandle, out ObjectId entityId) && !entityId.IsErased)
        {
            if (tr.GetObject(entityId, OpenMode.ForWrite) is Polyline3d oldPoly)
            {
                var vertexIds = new List<ObjectId>();
                foreach (ObjectId vid in oldPoly) { vertexIds.Add(vid); }
                // In-place editing keeps the handle stable for the registry. It needs the same
                // vertex count and the same closed flag, because this loop moves existing vertices
                // and never adds or removes any.
                if (vertexIds.Count == newPoints.Count && oldPoly.Closed == closed)
                {
                    for (int i = 0; i < vertexIds.Count; i++)
                    {
                        if (tr.GetObject(vertexIds[i], OpenMode.ForWrite) is PolylineVertex3d v) { v.Position = newPoints[i]; }
                    }
                    return lineHandle;
                }
                // When the shape has changed, the old polyline is erased so the new one replaces
                // it rather than sitting beside it.
                oldPoly.Erase();
            }
        }
        SurfaceBuilder.EnsureLayer(tr, db, layerName);
        var pts = new Point3dCollection();
        foreach (Point3d p in newPoints) { pts.Add(p); }
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // A SimplePoly keeps exactly the given vertices. The closed flag adds the closing segment,
        // so the first point is not repeated.
        var poly = new Polyline3d(Poly3dType.SimplePoly, pts, closed) { Layer = layerName };
        space.AppendEntity(poly);
        tr.AddNewlyCreatedDBObject(poly, true);
        return poly.Handle.ToString();
    }

    /// <summary>
    /// Сообщает, что действие не применяется к поверхностям по линиям (откос) и к средним
    /// поверхностям объёма.
    /// </summary>
    /// <returns>true, если поверхность такого вида и действие выполнять не нужно.</returns>
    internal static bool WarnIfLineSurface(Transaction tr, Database db, string name, string action)
    {
        // The kind string is compared case-sensitively. Every kind other than the two below
        // passes.
        string kind = SurfaceRegistry.GetSurfaceKind(tr, db, name);
        if (kind == "LINES")
        {
            WriteLine($"[GEOVOL] «{name}» построена по линиям (откос) — «{action}» к таким поверхностям пока не применяется.");
            return true;
        }
        if (kind == "VOLUMEMID")
        {
            WriteLine($"[GEOVOL] «{name}» — средняя поверхность объёма (считается по двум другим поверхностям) — «{action}» к таким поверхностям пока не применяется.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Читает вершины линии, полилинии или 3D-полилинии по хендлу.
    /// </summary>
    /// <returns>Список вершин; пустой, если объект не найден или не поддерживается.</returns>
    internal static List<Point3d> ReadCurveVertices(Transaction tr, Database db, string handleStr)
    {
        var points = new List<Point3d>();
        // An unknown or erased handle yields an empty list. Callers treat fewer than two points as
        // a missing line.
        if (!TryHandleToId(db, handleStr, out ObjectId id) || id.IsErased) return points;

        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
        if (obj is Polyline pl)
        {
            // A lightweight polyline gives 3D points through GetPoint3dAt. A closed one does not
            // repeat its first vertex.
            for (int i = 0; i < pl.NumberOfVertices; i++) points.Add(pl.GetPoint3dAt(i));
        }
        else if (obj is Line ln)
        {
            points.Add(ln.StartPoint);
            points.Add(ln.EndPoint);
        }
        else if (obj is Polyline3d p3d)
        {
            foreach (ObjectId vid in p3d)
            {
                if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v) points.Add(v.Position);
            }
        }
        return points;
    }

    /// <summary>
    /// Разворачивает нижнюю линию, если её концы ближе к противоположным концам верхней линии.
    /// </summary>
    private static List<Point3d> AlignStripDirection(List<Point3d> topPoints, List<Point3d> bottomPoints)
    {
        // With either list empty there is nothing to compare, so the bottom list is returned as it
        // is.
        if (topPoints.Count == 0 || bottomPoints.Count == 0) return bottomPoints;

        Point3d topStart = topPoints[0];
        Point3d topEnd = topPoints[topPoints.Count - 1];
        Point3d bottomStart = bottomPoints[0];
        Point3d bottomEnd = bottomPoints[bottomPoints.Count - 1];
        double direct = topStart.DistanceTo(bottomStart) + topEnd.DistanceTo(bottomEnd);
        // Example: top (0,0)→(10,0) and bottom (10,5)→(0,5). The direct pairing sums to about
        // 22.36 and the crossed pairing to 10, so the bottom is reversed. On a tie the original
        // order is kept.
        if (topStart.DistanceTo(bottomEnd) + topEnd.DistanceTo(bottomStart) >= direct) return bottomPoints;

        // A reversed copy is returned and the caller's list is left unchanged.
        var reversed = new List<Point3d>(bottomPoints);
        reversed.Reverse();
        return reversed;
    }

    /// <summary>
    /// Проверяет, является ли линия замкнутой.
    /// </summary>
    /// <returns>true, если линия замкнута.</returns>
    internal static bool IsCurveClosed(Transaction tr, Database db, string handleStr)
    {
        // Line entities and unsupported types count as open, as do unresolved or erased handles.
        if (!TryHandleToId(db, handleStr, out ObjectId id) || id.IsErased) return false;

        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
        if (obj is Polyline pl) return pl.Closed;
        if (obj is Polyline3d p3d) return p3d.Closed;
        return false;
    }

    /// <summary>
    /// Из замкнутого контура <paramref name="loop"/> выделяет более короткий из двух участков
    /// между вершинами, ближайшими к концам другой линии.
    /// </summary>
    private static List<Point3d> TrimClosedLineToNearestArc(List<Point3d> loop, Point3d otherA, Point3d otherB)
    {
        int n = loop.Count;

        // This sums only the segments along the arc; the loop's closing segment is never counted.
        double Length(List<Point3d> arc)
        {
            double total = 0d;
            for (int i = 0; i < arc.Count - 1; i++) total += arc[i].DistanceTo(arc[i + 1]);
            return total;
        }

        // The first vertex at the minimum distance wins, so ties resolve to the lower index.
        int NearestIndex(Point3d p)
        {
            int best = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double dist = loop[i].DistanceTo(p);
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            return best;
        }

        // The walk goes forward with wrap-around and includes both ends. Example: with n=6, from 4
        // to 1 it yields 4, 5, 0, 1.
        List<Point3d> Extract(int from, int to)
        {
            var arc = new List<Point3d>();
            int idx = from;
            while (true)
            {
                arc.Add(loop[idx]);
                if (idx == to) break;
                idx = (idx + 1) % n;
            }
            return arc;
        }

        // A loop with fewer than three vertices has no separate arcs, so it is returned whole.
        if (n < 3) return loop;

        int ia = NearestIndex(otherA);
        int ib = NearestIndex(otherB);
        // When both ends snap to the same vertex, the result is that vertex and its two
        // neighbours. With at least three vertices, these are three distinct points.
        if (ia == ib)
        {
            return new List<Point3d> { loop[(ia - 1 + n) % n], loop[ia], loop[(ia + 1) % n] };
        }

        List<Point3d> forward = Extract(ia, ib);
        // Reversing the backward walk makes both candidates start at ia and end at ib. Example:
        // n=6, ia=1, ib=4 gives 1,2,3,4 or 1,0,5,4, and the shorter by length is chosen, the
        // forward one on a tie.
        List<Point3d> backward = Extract(ib, ia);
        backward.Reverse();
        return Length(forward) <= Length(backward) ? forward : backward;
    }
}
