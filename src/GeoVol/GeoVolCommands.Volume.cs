/*
 * Computes earthwork cut and fill between two chosen surfaces of the drawing and records the
 * result. The interactive command lists the surfaces and asks for the initial one and the final
 * one. It intersects their plan extents to derive a densify step and resolves a shared integration
 * domain. It then runs two integrations over that domain: an exact one over a composite mesh, and
 * a grid-of-points check. The composite mesh merges both surfaces' face vertices, a regular grid
 * and domain and free-edge seeds, keeps the nodes where both surfaces have heights, triangulates
 * them and subdivides triangles along the edge of the shared area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using zenroZo;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        // Доля шага уплотнения (и нижний предел) для минимальной длины ребра при уточнении сетки.
        private const double SimplifyTol = 0.02;

        /// <summary>ОБЪЁМ: точный расчёт земляных масс между двумя поверхностями — начальной и конечной.</summary>
        public static void CalculateVolumeInteractive(string firstName)
        {
            // Without an active document there is no editor or database to work with, so the
            // command returns at once.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The lock covers the whole command, because later steps add layers, polylines and
            // MText to the current space.
            using (DocumentLock l = doc.LockDocument())
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;
                zenroZo.zenroZoStyles.EnsureAll(db);

                List<string> surfaces;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The names are read in a short transaction of their own, and the list
                    // outlives it. The initial and final picks need at least two entries, hence
                    // the count check below.
                    surfaces = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                    tr.Commit();
                }
                if (surfaces.Count < 2)
                {
                    WriteLine("[GEOVOL] Нужно как минимум две построенные поверхности (начальная и конечная).");
                    return;
                }

                WriteLine("[GEOVOL] Рабочая отметка считается как (конечная − начальная): плюс — насыпь, минус — выемка.");
                WriteLine("[GEOVOL] Укажите НАЧАЛЬНУЮ поверхность (исходный рельеф):");
                // The second pick passes the first name as exclude, so the same surface is not
                // offered as both initial and final. A null from either pick ends the command.
                string? first = PickTargetSurface(ed, db, surfaces, exclude: null, label: "Начальная");
                if (first == null) return;
                WriteLine("[GEOVOL] Укажите КОНЕЧНУЮ поверхность (проектный рельеф):");
                string? second = PickTargetSurface(ed, db, surfaces, exclude: first, label: "Конечная");
                if (second == null) return;

                // These values are filled inside the diagnostic transaction and used afterwards.
                // The step drives both integrations, and the box positions the summary text.
                double step, xMin, yMin, xMax, yMax;

                // Диагностика: какие границы применены к каждой из поверхностей и каковы их габариты в плане.
                using (Transaction trBounds = db.TransactionManager.StartTransaction())
                {
                    // Local helper that captures trBounds. For each boundary applied to a surface
                    // it prints the type, vertex count, handle and plan extents of the live ring,
                    // or notes that the source object is gone.
                    void PrintAppliedBoundaries(string surfName)
                    {
                        List<string> applied = SurfaceRegistry.GetSurfaceAppliedBoundaries(trBounds, db, surfName);
                        if (applied.Count == 0)
                        {
                            WriteLine($"[GEOVOL] Границы: у «{surfName}» не применено ни одной границы.");
                            return;
                        }
                        foreach (string boundaryName in applied)
                        {
                            string typeLabel = BoundaryRegistry.TypeLabel(BoundaryRegistry.GetType(trBounds, db, boundaryName));
                            var live = BoundaryRegistry.GetLiveGeometry(trBounds, db, boundaryName);
                            if (live == null)
                            {
                                WriteLine($"[GEOVOL] Границы: у «{surfName}» применена «{boundaryName}» ({typeLabel}) — объект-источник не найден/стёрт.");
                                continue;
                            }
                            // A running min/max over the ring vertices gives the boundary's
                            // axis-aligned plan box for the printout.
                            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                            foreach (Point3d p in live.Value.Ring)
                            {
                                if (p.X < minX) minX = p.X;
                                if (p.X > maxX) maxX = p.X;
                                if (p.Y < minY) minY = p.Y;
                                if (p.Y > maxY) maxY = p.Y;
                            }
                            string handle = BoundaryRegistry.GetHandle(trBounds, db, boundaryName) ?? "?";
                            WriteLine($"[GEOVOL] Границы: у «{surfName}» применена «{boundaryName}» ({typeLabel}, {live.Value.Ring.Count} вершин, хендл {handle}) — " +
                                      $"X [{minX:0.##} .. {maxX:0.##}], Y [{minY:0.##} .. {maxY:0.##}].");
                        }
                    }
                    // Face handles come from the registry. An empty list means the surface has no
                    // triangles at the moment, and no volume can be taken from it.
                    var handlesFirst = SurfaceRegistry.GetSurfaceHandles(trBounds, db, first);
                    var handlesSecond = SurfaceRegistry.GetSurfaceHandles(trBounds, db, second);
                    if (handlesFirst.Count == 0 || handlesSecond.Count == 0)
                    {
                        WriteLine("[GEOVOL] У одной из выбранных поверхностей сейчас нет геометрии (0 треугольников) — расчёт невозможен.");
                        trBounds.Commit();
                        return;
                    }
                    double minXA, minYA, maxXA, maxYA, minXB, minYB, maxXB, maxYB;
                    if (!SurfaceSampling.TryComputeBounds(trBounds, db, handlesFirst, out minXA, out minYA, out maxXA, out maxYA) ||
                        !SurfaceSampling.TryComputeBounds(trBounds, db, handlesSecond, out minXB, out minYB, out maxXB, out maxYB))
                    {
                        WriteLine("[GEOVOL] Не удалось определить габариты одной из поверхностей.");
                        trBounds.Commit();
                        return;
                    }
                    // Boundary diagnostics are printed only after both surfaces have been shown to
                    // have faces and extents.
                    PrintAppliedBoundaries(first);
                    PrintAppliedBoundaries(second);
                    trBounds.Commit();
                    // The common area is the intersection of the two extents boxes: the larger of
                    // the minimums and the smaller of the maximums. For example, boxes X [0..100]
                    // and X [60..150] give X [60..100].
                    xMin = Math.Max(minXA, minXB); yMin = Math.Max(minYA, minYB); xMax = Math.Min(maxXA, maxXB); yMax = Math.Min(maxYA, maxYB);
                    // An empty or zero-width intersection means the surfaces do not overlap in
                    // plan at all.
                    if (xMax <= xMin || yMax <= yMin)
                    {
                        WriteLine($"[GEOVOL] «{first}» и «{second}» не пересекаются в плане (нет общей области по габаритам) — объём считать не по чему.");
                        return;
                    }
                    // Шаг уплотнения сетки считается автоматически — по площади и диагонали общей области габаритов.
                    double planArea = (xMax - xMin) * (yMax - yMin);
                    double diagonal = new Point2d(xMin, yMin).GetDistanceTo(new Point2d(xMax, yMax));
                    // The step is the larger of two estimates: about 4000 cells over the area, or
                    // 1/500 of the diagonal. For a 100 × 50 m box, sqrt(5000/4000) ≈ 1.118 and
                    // 111.8/500 ≈ 0.224, so the step is 1.118 m.
                    step = Math.Max(Math.Sqrt(planArea / 4000.0), diagonal / 500.0);
                    // A vanishing box would give a near-zero step and a huge number of seeds, so
                    // the step falls back to 1 m.
                    if (step < 1e-6) step = 1.0;
                }
                // The check grid reuses the same spacing as the densify step of the exact method.
                double checkStep = step;

                // Подавление реакции наблюдателя поверхностей на собственные изменения чертежа.
                using (SurfaceWatcher.Suppress())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The handles are read again inside the transaction that all the following
                    // reads and writes use.
                    var handlesFirst = SurfaceRegistry.GetSurfaceHandles(tr, db, first);
                    var handlesSecond = SurfaceRegistry.GetSurfaceHandles(tr, db, second);
                    if (handlesFirst.Count == 0 || handlesSecond.Count == 0)
                    {
                        WriteLine("[GEOVOL] У одной из выбранных поверхностей сейчас нет геометрии (0 треугольников) — расчёт невозможен.");
                        tr.Commit();
                        return;
                    }

                    // Only handles that resolve to a non-erased object are counted. These numbers
                    // are printed for diagnosis and do not affect the calculation.
                    int liveA = 0, liveB = 0;
                    foreach (string h in handlesFirst)
                        if (TryHandleToId(db, h, out ObjectId idA) && !idA.IsErased) liveA++;
                    foreach (string h in handlesSecond)
                        if (TryHandleToId(db, h, out ObjectId idB) && !idB.IsErased) liveB++;
                    WriteLine($"[GEOVOL] ДИАГНОСТИКА: у «{first}» граней в реестре {handlesFirst.Count} (живых {liveA}), у «{second}» граней в реестре {handlesSecond.Count} (живых {liveB}).");

                    // Единая область интегрирования — одна и та же для точного расчёта и для проверочной сетки.
                    List<List<Point2d>> domainLoopsWorld;
                    bool domainIsRegionClip;
                    string domainNote, domainFail;
                    // The resolved loops can be null. In that case nodes and check points are
                    // limited only by coverage of both surfaces. A false result carries its reason
                    // in domainFail.
                    if (!TryResolveWorkBoundaryDomain(tr, db, first, second, out domainLoopsWorld, out domainIsRegionClip, out domainNote, out domainFail))
                    {
                        WriteLine("[GEOVOL] " + domainFail);
                        tr.Commit();
                        return;
                    }
                    if (!string.IsNullOrEmpty(domainNote)) WriteLine("[GEOVOL] " + domainNote);
                    // The domain loops are drawn only when the domain comes from clipping. Each
                    // loop becomes one closed polyline on the layer ensured just above.
                    if (domainIsRegionClip && domainLoopsWorld != null)
                    {
                        SurfaceBuilder.EnsureLayer(tr, db, "OBEM_ГРАНИЦА_ПЕРЕСЕЧЕНИЯ");
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        foreach (List<Point2d> loop in domainLoopsWorld)
                            AddClosedLoopPolyline(tr, space, loop, "OBEM_ГРАНИЦА_ПЕРЕСЕЧЕНИЯ", 6);
                    }
                    double cutVolume, fillVolume, cutArea, fillArea;
                    int trianglesUsed, trianglesSkipped;
                    string preciseError;
                    // The densify step sets both the grid seed spacing and the minimum edge length
                    // for refinement. The same domain loops restrict which mesh nodes and
                    // triangles count.
                    if (!TryCalculatePreciseVolume(tr, db, handlesFirst, handlesSecond, step,
                            out cutVolume, out fillVolume, out cutArea, out fillArea, out trianglesUsed, out trianglesSkipped, out preciseError,
                            domainLoopsWorld))
                    {
                        WriteLine("[GEOVOL] Точный расчёт не удался: " + preciseError);
                        tr.Commit();
                        return;
                    }

                    double checkCut, checkFill;
                    int checkPoints;
                    // The check receives the same domain, so differences between the two results
                    // come from discretization and not from different areas.
                    CalculateGridVolume(tr, db, handlesFirst, handlesSecond, checkStep, out checkCut, out checkFill, out checkPoints, domainLoopsWorld);

                    // Balance is fill minus cut, so a positive value means more fill than cut.
                    double balance = fillVolume - cutVolume;
                    double checkBalance = checkFill - checkCut;
                    WriteLine($"[GEOVOL] Объём: «{first}» (начальная) → «{second}» (конечная):");
                    WriteLine($"    Точный метод (шаг уплотнения сетки {step:0.##} м, авто — не зависит от шага " +
                              $"проверки ниже; тот же шаг и та же составная сетка, что использует картограмма земляных " +
                              $"масс для тех же двух поверхностей, поэтому итоги совпадают; {trianglesUsed} треугольников" +
                              (trianglesSkipped > 0 ? $", {trianglesSkipped} вырожденных пропущено" : "") + "):");
                    WriteLine($"        Выемка (где «{first}» выше «{second}»): {cutVolume:0.###} м³");
                    WriteLine($"        Насыпь (где «{second}» выше «{first}»): {fillVolume:0.###} м³");
                    WriteLine($"        Баланс (насыпь − выемка): {balance:0.###} м³");
                    WriteLine($"    Проверка по сетке точек (шаг {checkStep:0.##} м, {checkPoints} точек в общей области):");
                    WriteLine($"        Выемка: {checkCut:0.###} м³");
                    WriteLine($"        Насыпь: {checkFill:0.###} м³");
                    WriteLine($"        Баланс: {checkBalance:0.###} м³");
                    // The relative difference is taken against the larger absolute balance. When
                    // both balances are practically zero the ratio is skipped, which avoids
                    // dividing by zero.
                    double maxAbsBal = Math.Max(Math.Abs(balance), Math.Abs(checkBalance));
                    if (maxAbsBal > 1e-6)
                    {
                        double relDiff = Math.Abs(balance - checkBalance) / maxAbsBal;
                        // The threshold is 10%. Balances of 100 and 95 m³ give 5/100 = 5% and are
                        // reported as agreement; 100 and 85 give 15% and produce the warning.
                        if (relDiff > 0.10)
                            WriteLine("[GEOVOL] ВНИМАНИЕ: точный и проверочный баланс расходятся на " + (relDiff * 100.0).ToString("0.#") +
                                      "% — стоит присмотреться к геометрии (редкое облако точек, узкие вытянутые треугольники на краю пересечения и т.п.) или попробовать более мелкий шаг проверки.");
                        else
                            WriteLine("[GEOVOL] Точный и проверочный расчёт сходятся (расхождение баланса " + (relDiff * 100.0).ToString("0.#") + "%).");
                    }

                    // Сводка выемки и насыпи — текстом на чертеже и в список объёмов проекта.
                    bool hasCut = cutArea > 1e-6 || cutVolume > 1e-6;
                    bool hasFill = fillArea > 1e-6 || fillVolume > 1e-6;
                    if (hasCut || hasFill)
                    {
                        var lines = new List<string>();
                        // The lines use MText control codes. \U+2192 is a Unicode escape for the
                        // arrow, \C with a number and a semicolon switches the colour index for
                        // the line, and the lines are later joined with \P paragraph breaks.
                        lines.Add($"Объём: «{first}» (начальная) \\U+2192 «{second}» (конечная)");
                        if (hasCut)
                        {
                            // Average height is volume divided by plan area; for example, 120 m³
                            // over 40 m² gives 3 m. A near-zero area reports 0 instead of
                            // dividing.
                            double avg = cutArea > 1e-9 ? cutVolume / cutArea : 0.0;
                            lines.Add($"\\C1;Выемка: площадь {cutArea:0.##} м², средняя высота {avg:0.##} м, объём {cutVolume:0.###} м³");
                        }
                        if (hasFill)
                        {
                            double avgF = fillArea > 1e-9 ? fillVolume / fillArea : 0.0;
                            lines.Add($"\\C5;Насыпь: площадь {fillArea:0.##} м², средняя высота {avgF:0.##} м, объём {fillVolume:0.###} м³");
                        }
                        if (hasCut && hasFill)
                            lines.Add($"\\C7;Баланс (насыпь − выемка): {balance:0.###} м³");
                        SurfaceBuilder.EnsureLayer(tr, db, "OBEM_ИТОГО");
                        ObjectId gostTextStyleId = ObjectId.Null;
                        TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        // The ГОСТ text style is applied only if the table has it; otherwise the
                        // MText keeps its default style.
                        if (tst.Has("ГОСТ")) gostTextStyleId = tst["ГОСТ"];
                        BlockTableRecord msp = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // The text is placed below the common box by the larger of the step and 5%
                        // of the box height. A 50 m tall box with a 1.118 m step puts the text 2.5
                        // m below yMin.
                        double pad = Math.Max(step, (yMax - yMin) * 0.05);
                        Point3d tPos = new Point3d(xMin, yMin - pad, 0.0);
                        // Text height scales with the step, with 0.15 as the floor; a step of
                        // 1.118 gives 0.894.
                        MText mt = new MText { Contents = string.Join("\\P", lines), Location = tPos, TextHeight = Math.Max(step * 0.8, 0.15), Layer = "OBEM_ИТОГО" };
                        if (gostTextStyleId != ObjectId.Null) mt.TextStyleId = gostTextStyleId;
                        msp.AppendEntity(mt);
                        tr.AddNewlyCreatedDBObject(mt, true);
                        // The record is passed the new MText along with the step used. The areas
                        // are nullable, so a side that was not reported stores null.
                        ProjectData.AddVolume(tr, mt, new ProjectData.VolumeRec
                        {
                            Kind = "calc", From = first, To = second,
                            Cut = cutVolume, Fill = fillVolume, Balance = balance,
                            CutArea = hasCut ? (double?)cutArea : null,
                            FillArea = hasFill ? (double?)fillArea : null,
                            Step = step
                        });
                    }

                    // Every exit from this transaction commits. Domain loops drawn before a failed
                    // exact calculation therefore stay in the drawing, while the summary text and
                    // record exist only on this path.
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Составная сетка по совмещению двух поверхностей: вершины граней обеих поверхностей, регулярная сетка по общей
        /// области, точки контуров области интегрирования и свободных краёв. Узлы, где определены обе поверхности,
        /// триангулируются и уточняются вдоль границы общей области. <paramref name="error"/> заполняется при неудаче.
        /// </summary>
        private static bool TryBuildCompositeMesh(Transaction tr, Database db, List<string> facesA, List<string> facesB,
                                                  double densifyStep,
                                                  out List<Point3d> validPoints, out List<double> zA, out List<double> zB,
                                                  out List<DelaunayTriangulator.Triangle> triangles, out string error,
                                                  List<List<Point2d>>? domainLoopsWorld = null)
        {
            // The outputs start empty and error starts empty. Each false return sets error.
            validPoints = new List<Point3d>();
            zA = new List<double>();
            zB = new List<double>();
            triangles = new List<DelaunayTriangulator.Triangle>();
            error = "";

            // Candidates are keyed by XY rounded to six decimals, so each plan location is stored
            // once. A second-surface vertex replaces a first-surface one at the same key, while
            // grid seeds are added only for missing keys.
            Dictionary<string, Point3d> candidates = GetDistinctFaceVerticesXY(tr, db, facesA);
            foreach (var kv in GetDistinctFaceVerticesXY(tr, db, facesB)) candidates[kv.Key] = kv.Value;
            AddGridSeedPoints(tr, db, facesA, facesB, densifyStep, candidates);
            // Точки контуров области интегрирования.
            AddDomainLoopSeedPoints(domainLoopsWorld, densifyStep, candidates);
            // Точки свободных краёв каждой из поверхностей.
            AddFreeEdgeSeedPoints(tr, db, facesA, densifyStep, candidates);
            AddFreeEdgeSeedPoints(tr, db, facesB, densifyStep, candidates);

            // A candidate is kept only where both surfaces give a height and, if a domain is set,
            // where it lies inside a loop. The candidate's own Z is never used for volume, which
            // relies on the sampled za and zb.
            foreach (Point3d c in candidates.Values)
            {
                var xy = new Point2d(c.X, c.Y);
                if (!TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, xy, out double za, out double zb)) continue;
                validPoints.Add(c);
                zA.Add(za); zB.Add(zb);
            }
            // Three kept nodes are the minimum for a single triangle.
            if (validPoints.Count < 3)
            {
                error = "меньше трёх вершин одной поверхности попадают в другую — общая область слишком мала (или поверхности почти не пересекаются в плане).";
                return false;
            }
            // The returned triangles index into validPoints, which is why the refinement below
            // looks up each corner by A, B and C.
            var baseTris = DelaunayTriangulator.Triangulate(validPoints);
            if (baseTris == null || baseTris.Count == 0)
            {
                error = "не удалось построить составную сетку по общей области (точки почти все на одной линии).";
                return false;
            }
            var outPts = new List<Point3d>();
            var outZa = new List<double>();
            var outZb = new List<double>();
            var outTris = new List<DelaunayTriangulator.Triangle>();
            // This is the smallest edge still allowed to be split: 2% of the step, never below
            // 0.02. A 1.118 m step gives 0.0224, and a 0.5 m step gives 0.02.
            double minLen = Math.Max(densifyStep * SimplifyTol, SimplifyTol);
            // Each base triangle is refined to at most six levels. Output vertices are not shared:
            // every kept triangle appends its own three points and heights, so outPts holds three
            // entries per triangle.
            foreach (var t in baseTris)
                RefineBridgeTriangle(tr, db, facesA, facesB, validPoints[t.A], validPoints[t.B], validPoints[t.C], 6, minLen, outPts, outZa, outZb, outTris, domainLoopsWorld);
            if (outTris.Count == 0)
            {
                error = "после уточнения границы не осталось ни одного пригодного треугольника — попробуйте уменьшить шаг уплотнения сетки.";
                return false;
            }
            // The refined mesh replaces the base one, so callers see only the refined points and
            // the indices into them.
            validPoints = outPts;
            zA = outZa;
            zB = outZb;
            triangles = outTris;
            return true;
        }

        /// <summary>Высоты обеих поверхностей в точке; true, только если точку покрывают обе поверхности.</summary>
        private static bool TrySampleBoth(Transaction tr, Database db, List<string> facesA, List<string> facesB, Point2d xy,
                                          out double za, out double zb)
        {
            // Both samples are always taken, even when the first fails, so za and zb are each
            // assigned by the sampler. The result is true only when each surface covers the point.
            bool okA = SurfaceSampling.TrySampleElevation(tr, db, facesA, xy, out za);
            bool okB = SurfaceSampling.TrySampleElevation(tr, db, facesB, xy, out zb);
            return okA && okB;
        }

        /// <summary>
        /// Один узел результирующей сетки: высоты обеих поверхностей и (если задана) единая область интегрирования.
        /// </summary>
        private static bool TryValidateNode(Transaction tr, Database db, List<string> facesA, List<string> facesB,
                                            List<List<Point2d>>? domainLoopsWorld, Point2d xy,
                                            out double za, out double zb)
        {
            // Heights are sampled before the domain test. A point outside the domain returns false
            // even though za and zb are already filled.
            if (!TrySampleBoth(tr, db, facesA, facesB, xy, out za, out zb)) return false;
            if (domainLoopsWorld != null && !PointInAnyLoop(xy, domainLoopsWorld)) return false;
            return true;
        }

        /// <summary>
        /// Рекурсивное деление треугольника на четыре по серединам рёбер, пока вершины, середины рёбер и центр по-разному
        /// попадают в общую область (и не исчерпаны глубина и минимальная длина ребра). В результат идут только
        /// треугольники, у которых центр и все вершины внутри общей области.
        /// </summary>
        private static void RefineBridgeTriangle(Transaction tr, Database db, List<string> facesA, List<string> facesB,
                                                 Point3d a, Point3d b, Point3d c,
                                                 int depth, double minEdge,
                                                 List<Point3d> pts, List<double> zA, List<double> zB,
                                                 List<DelaunayTriangulator.Triangle> outTris,
                                                 List<List<Point2d>>? domainLoopsWorld = null)
        {
            // Seven probes decide the case: the centroid, the three edge midpoints and the three
            // vertices. Each probe checks coverage by both surfaces and membership in the domain.
            var centroid = new Point2d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0);
            var midAB = new Point2d((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            var midBC = new Point2d((b.X + c.X) / 2.0, (b.Y + c.Y) / 2.0);
            var midCA = new Point2d((c.X + a.X) / 2.0, (c.Y + a.Y) / 2.0);
            bool inCentroid = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, centroid, out _, out _);
            bool inAB = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, midAB, out _, out _);
            bool inBC = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, midBC, out _, out _);
            bool inCA = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, midCA, out _, out _);
            // The vertex probes also supply the heights kept for output. Heights at the midpoints
            // are discarded, because the child calls sample those points again as their own
            // vertices.
            bool iA = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, new Point2d(a.X, a.Y), out double za, out double zb);
            bool iB = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, new Point2d(b.X, b.Y), out double zaAtB, out double zbAtB);
            bool inC = TryValidateNode(tr, db, facesA, facesB, domainLoopsWorld, new Point2d(c.X, c.Y), out double zaAtC, out double zbAtC);
            // allAgree is true when all seven probes are inside or all are outside. Only a mixed
            // result means the triangle straddles the edge of the common area and is split.
            bool allAgree = (inCentroid == inAB && inAB == inBC && inBC == inCA
                              && inCA == iA && iA == iB && iB == inC);

            // Recursion stops when depth is used up, the longest edge is at most minEdge, or the
            // probes agree. With a 1.118 m edge and minEdge 0.0224, edges are 0.035 after five
            // splits and 0.0175 after six, so both limits end at the sixth level.
            double maxEdge = Math.Max(a.DistanceTo(b), Math.Max(b.DistanceTo(c), c.DistanceTo(a)));
            if (depth <= 0 || maxEdge <= minEdge || allAgree)
            {
                // At a leaf, the triangle is kept only if its centroid and all three vertices
                // pass. An all-outside agreement is dropped here, and a mixed leaf at the limit is
                // kept or dropped by these four probes.
                if (!inCentroid) return; // центр вне общей области
                if (!iA || !iB || !inC) return; // вершина вне общей области
                // Each leaf appends its own three vertices, so ia, ib and ic are the next three
                // positions in pts, zA and zB.
                int ia = pts.Count; pts.Add(a); zA.Add(za); zB.Add(zb);
                int ib = pts.Count; pts.Add(b); zA.Add(zaAtB); zB.Add(zbAtB);
                int ic = pts.Count; pts.Add(c); zA.Add(zaAtC); zB.Add(zbAtC);
                outTris.Add(new DelaunayTriangulator.Triangle(ia, ib, ic));
                return;
            }

            // The midpoints get Z = 0. That Z is never read, because heights come from the probes
            // in the child call.
            var mAB = new Point3d(midAB.X, midAB.Y, 0);
            var mBC = new Point3d(midBC.X, midBC.Y, 0);
            var mCA = new Point3d(midCA.X, midCA.Y, 0);
            // Splitting at the edge midpoints gives three corner triangles and the middle one,
            // each a quarter of the parent's area, so the pieces cover the parent exactly.
            RefineBridgeTriangle(tr, db, facesA, facesB, a, mAB, mCA, depth - 1, minEdge, pts, zA, zB, outTris, domainLoopsWorld);
            RefineBridgeTriangle(tr, db, facesA, facesB, mAB, b, mBC, depth - 1, minEdge, pts, zA, zB, outTris, domainLoopsWorld);
            RefineBridgeTriangle(tr, db, facesA, facesB, mCA, mBC, c, depth - 1, minEdge, pts, zA, zB, outTris, domainLoopsWorld);
            RefineBridgeTriangle(tr, db, facesA, facesB, mAB, mBC, mCA, depth - 1, minEdge, pts, zA, zB, outTris, domainLoopsWorld);
        }

        /// <summary>
        /// Объём между двумя наборами граней по составной сетке: для каждого треугольника — площадь в плане, умноженная
        /// на среднюю разность высот вершин; положительная разность идёт в выемку, отрицательная — в насыпь.
        /// Возвращает false, если сетку построить не удалось или в ней нет невырожденных треугольников.
        /// </summary>
        private static bool TryCalculatePreciseVolume(Transaction tr, Database db,
                                                      List<string> facesA, List<string> facesB,
                                                      double densifyStep,
                                                      out double cutVolume, out double fillVolume,
                                                      out double cutArea, out double fillArea,
                                                      out int trianglesUsed, out int trianglesSkipped,
                                                      out string error,
                                                      List<List<Point2d>>? domainLoopsWorld = null)
        {
            // The totals start at zero so they are defined on every return path.
            cutVolume = 0.0; fillVolume = 0.0; cutArea = 0.0; fillArea = 0.0; trianglesUsed = 0; trianglesSkipped = 0;

            if (!TryBuildCompositeMesh(tr, db, facesA, facesB, densifyStep,
                    out List<Point3d> validPoints, out List<double> zA, out List<double> zB,
                    out List<DelaunayTriangulator.Triangle> triangles, out error, domainLoopsWorld))
                return false;

            foreach (var tri in triangles)
            {
                var p0 = validPoints[tri.A];
                var p1 = validPoints[tri.B];
                var p2 = validPoints[tri.C];

                // Plan area comes from the cross product of two edges, halved. For (0,0), (2,0),
                // (0,2) this is |2·2 − 0·0| / 2 = 2.
                double area = Math.Abs((p1.X - p0.X) * (p2.Y - p0.Y) - (p2.X - p0.X) * (p1.Y - p0.Y)) / 2.0;
                // Near-degenerate triangles are counted as skipped, and the command reports that
                // count.
                if (area < 1e-9) { trianglesSkipped++; continue; }

                // The differences are initial minus final height (zA − zB), so a positive value
                // means the initial surface is higher, which is cut.
                double d0 = zA[tri.A] - zB[tri.A];
                double d1 = zA[tri.B] - zB[tri.B];
                double d2 = zA[tri.C] - zB[tri.C];
                // Volume is the area times the mean of the three vertex differences. With area 2
                // and differences 1, 1 and −0.5, the result is 2 · 1.5 / 3 = 1.0 m³, added to cut.
                // A triangle whose differences change sign goes entirely to the side of its net
                // sign.
                double triVolume = area * (d0 + d1 + d2) / 3.0;
                trianglesUsed++;
                if (triVolume >= 0.0) { cutVolume += triVolume; cutArea += area; }
                else { fillVolume += -triVolume; fillArea += area; }
            }

            // The mesh builder returns at least one triangle, but all of them can be degenerate,
            // so this case is checked separately.
            if (trianglesUsed == 0)
            {
                error = "составная сетка по общей области не дала ни одного пригодного (невырожденного) треугольника.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Проверочный расчёт по сетке точек в общей прямоугольной области обеих поверхностей (с учётом области
        /// интегрирования, если она задана) — независимый от точного расчёта результат для сравнения.
        /// <paramref name="step"/>: шаг сетки по XY (м); cutVolume/fillVolume — объёмы выемки и насыпи (абсолютные значения);
        /// pointsUsed — число точек, где определены обе поверхности.
        /// </summary>
        private static void CalculateGridVolume(Transaction tr, Database db, List<string> facesA, List<string> facesB,
                                               double step,
                                               out double cutVolume, out double fillVolume, out int pointsUsed,
                                               List<List<Point2d>>? domainLoopsWorld = null)
        {
            // An empty box or a non-positive step returns these zeros with no points used.
            cutVolume = 0.0; fillVolume = 0.0; pointsUsed = 0;
            SurfaceSampling.TryComputeBounds(tr, db, facesA, out double xMinA, out double yMinA, out double xMaxA, out double yMaxA);
            SurfaceSampling.TryComputeBounds(tr, db, facesB, out double xMinB, out double yMinB, out double xMaxB, out double yMaxB);
            // The same extents intersection as in the command is recomputed here from the faces.
            double xMin = Math.Max(xMinA, xMinB), yMin = Math.Max(yMinA, yMinB);
            double xMax = Math.Min(xMaxA, xMaxB), yMax = Math.Min(yMaxA, yMaxB);
            if (xMax <= xMin || yMax <= yMin || step <= 0.0) return;
            // Each sample stands for one square cell of step × step around it.
            double cellArea = step * step;
            // Samples sit at cell centres, starting half a step inside the box. For X [0..10] with
            // step 3 they are 1.5, 4.5 and 7.5; 10.5 is not below 10, so the loop ends.
            for (double x = xMin + step / 2.0; x < xMax; x += step)
                for (double y = yMin + step / 2.0; y < yMax; y += step)
                {
                    var xy = new Point2d(x, y);
                    // The domain test runs before the two surface samples.
                    if (domainLoopsWorld != null && !PointInAnyLoop(xy, domainLoopsWorld)) continue;
                    if (!SurfaceSampling.TrySampleElevation(tr, db, facesA, xy, out double zA)) continue;
                    if (!SurfaceSampling.TrySampleElevation(tr, db, facesB, xy, out double zB)) continue;
                    pointsUsed++;
                    // The sign convention matches the exact method: zA above zB is cut, below is
                    // fill, and both totals are kept positive.
                    double diff = zA - zB;
                    if (diff >= 0.0) cutVolume += diff * cellArea;
                    else fillVolume += (-diff) * cellArea;
                }
        }

        /// <summary>
        /// Вершины всех граней набора в плане без повторов — ключ дедупликации из координат, округлённых до 1e-6.
        /// </summary>
        private static Dictionary<string, Point3d> GetDistinctFaceVerticesXY(Transaction tr, Database db, List<string> faceHandles)
        {
            var result = new Dictionary<string, Point3d>();
            foreach (string h in faceHandles)
            {
                // Handles that do not resolve, erased objects and anything that is not a Face are
                // skipped.
                if (!TryHandleToId(db, h, out ObjectId id) || id.IsErased) continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is Face f)) continue;
                // Only vertices 0 to 2 are read, so each face is taken as a triangle.
                for (short i = 0; i < 3; i++)
                {
                    Point3d v = f.GetVertexAt(i);
                    // The key is X and Y rounded to six decimals and joined with '|'. The first
                    // vertex seen at a key is kept, and Z plays no part.
                    string key = Math.Round(v.X, 6) + "|" + Math.Round(v.Y, 6);
                    if (!result.ContainsKey(key)) result[key] = v;
                }
            }
            return result;
        }

        /// <summary>Регулярная сетка по общей области габаритов обеих поверхностей — семена для плотного покрытия; проверку по самим поверхностям вызывающий код делает отдельно.</summary>
        private static void AddGridSeedPoints(Transaction tr, Database db, List<string> facesA, List<string> facesB, double step, Dictionary<string, Point3d> candidates)
        {
            // A non-positive step, a failure to get either extents box, or an empty intersection
            // adds no seeds.
            if (step <= 0.0) return;
            if (!SurfaceSampling.TryComputeBounds(tr, db, facesA, out double minXA, out double minYA, out double maxXA, out double maxYA)) return;
            if (!SurfaceSampling.TryComputeBounds(tr, db, facesB, out double minXB, out double minYB, out double maxXB, out double maxYB)) return;
            double xMin = Math.Max(minXA, minXB), yMin = Math.Max(minYA, minYB);
            double xMax = Math.Min(maxXA, maxXB), yMax = Math.Min(maxYA, maxYB);
            if (xMax <= xMin || yMax <= yMin) return;

            // Cell counts round up, so the spacing never exceeds the step. The −1e-9 keeps an
            // exact multiple from gaining an extra cell through rounding error. For X [0..10] with
            // step 3, 10/3 ≈ 3.33 becomes 4 cells of 2.5.
            int nx = Math.Max(1, (int)Math.Ceiling((xMax - xMin) / step - 1e-9));
            int ny = Math.Max(1, (int)Math.Ceiling((yMax - yMin) / step - 1e-9));
            double dx = (xMax - xMin) / nx, dy = (yMax - yMin) / ny;
            // The loops are inclusive, giving nx + 1 columns: 0, 2.5, 5, 7.5 and 10 in the
            // example.
            for (int i = 0; i <= nx; i++)
            {
                // The last column and row are set to exactly xMax and yMax instead of xMin +
                // nx·dx, so rounding cannot move them off the box edge.
                double x = (i == nx) ? xMax : xMin + i * dx;
                for (int j = 0; j <= ny; j++)
                {
                    double y = (j == ny) ? yMax : yMin + j * dy;
                    string key = Math.Round(x, 6) + "|" + Math.Round(y, 6);
                    // Grid seeds never replace an existing candidate, so a face vertex at the same
                    // rounded XY keeps its place.
                    if (!candidates.ContainsKey(key)) candidates[key] = new Point3d(x, y, 0);
                }
            }
        }
    }
}
