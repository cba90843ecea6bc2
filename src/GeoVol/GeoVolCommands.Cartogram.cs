/*
 * Builds an earthwork cartogram in the active AutoCAD drawing from two registered surfaces, using
 * end elevation minus start elevation as the working height. The command first asks for a name,
 * the two surfaces, the grid step, the grid rotation and a merge threshold. It then reads the
 * surfaces' plan extents and the work boundary, and erases any earlier geometry on this
 * cartogram's layers. One transaction then draws the clipped grid and the node elevation labels,
 * and splits each composite-mesh triangle into grid cells for fill and cut volumes. The same
 * transaction merges small partial cells, labels each cell's volumes, and adds a summary text and
 * a column table. Every placement goes through a rotated local u/v frame, which the local
 * functions at the end share with the main body through captured variables.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DbApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ZenroZo.GeoVol;

public partial class GeoVolCommands
{
    /// <summary>
    /// Картограмма земляных масс между двумя поверхностями (стартовой и конечной): сетка квадратов
    /// с заданным шагом и углом поворота, обрезанная границей работ, рабочие отметки в узлах,
    /// объёмы насыпи и выемки по квадратам (по точной составной триангуляции обеих поверхностей),
    /// присоединение мелких неполных квадратов к соседним, сводная таблица по столбцам и итог.
    /// </summary>
    public static void BuildGradingCartogramInteractive()
    {
        // With no active document there is nothing to draw into, so the command exits without any
        // message.
        Document? doc = DbApp.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        // The document lock is held for the whole command, including the interactive prompts and
        // every transaction below, and it is released before the surface list refresh at the end.
        using (doc.LockDocument())
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Shared styles are ensured first, so the text styles looked up by name further down
            // can exist by the time labels are created.
            zenroZo.zenroZoStyles.EnsureAll(db);

            PromptStringOptions nameOpts = new("\nИмя картограммы (используется для именования слоёв): ")
            {
                AllowSpaces = true,
            };
            PromptResult nameRes = ed.GetString(nameOpts);
            if (nameRes.Status != PromptStatus.OK)
            {
                WriteLine("[GEOVOL] Отменено.");
                return;
            }
            // The name is trimmed before the emptiness check, so an answer made only of spaces is
            // rejected like an empty one.
            string? cartName = nameRes.StringResult?.Trim();
            if (string.IsNullOrEmpty(cartName))
            {
                WriteLine("[GEOVOL] Имя не может быть пустым.");
                return;
            }

            List<string> names;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only top-level surface names are offered, and a separate short transaction is
                // enough here because only the name list is carried out of it.
                names = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db);
                tr.Commit();
            }
            // Both a start surface and a different end surface are needed, so fewer than two names
            // make the cartogram impossible.
            if (names.Count < 2)
            {
                WriteLine("[GEOVOL] Нужно как минимум две построенные поверхности (стартовая и конечная).");
                return;
            }

            // The sign convention printed here is the one the volume loop uses later: a positive
            // end-minus-start difference counts as fill and a negative one as cut.
            WriteLine("[GEOVOL] Рабочая отметка считается как (конечная − стартовая): плюс — насыпь, минус — выемка.");
            WriteLine("[GEOVOL] Укажите СТАРТОВУЮ поверхность (исходный рельеф, «чёрные» отметки):");
            // A null result means the user cancelled the pick, and the method leaves silently
            // because the picker handles its own feedback.
            string? startSurf = PickTargetSurface(ed, db, names, null, "Стартовая", null, false);
            if (startSurf == null)
            {
                return;
            }
            WriteLine("[GEOVOL] Укажите КОНЕЧНУЮ поверхность (проектный рельеф, «красные» отметки):");
            // The start surface name is passed in the position the first call left null, and the
            // pick is made against the same name list.
            string? endSurf = PickTargetSurface(ed, db, names, startSurf, "Конечная", null, false);
            if (endSurf == null)
            {
                return;
            }

            double meshStep;
            double ixMin, iyMin, ixMax, iyMax;
            double uxMin, uyMin, uxMax, uyMax;
            using (Transaction trBounds = db.TransactionManager.StartTransaction())
            {
                // The surface handles are re-read inside this transaction, because a surface can
                // be registered but currently hold no faces, and then neither bounds nor sampling
                // would work.
                List<string> startHandles = SurfaceRegistry.GetSurfaceHandles(trBounds, db, startSurf);
                List<string> endHandles = SurfaceRegistry.GetSurfaceHandles(trBounds, db, endSurf);
                // Both transaction exits in this block commit before returning, even though only
                // reads have happened.
                if (startHandles.Count == 0 || endHandles.Count == 0)
                {
                    WriteLine("[GEOVOL] У одной из выбранных поверхностей сейчас нет геометрии (0 треугольников) — расчёт невозможен.");
                    trBounds.Commit();
                    return;
                }
                // The second bounds call runs only if the first one succeeds, because of the
                // short-circuit ||, so the end-surface out values are used only when both calls
                // returned true.
                if (!SurfaceSampling.TryComputeBounds(trBounds, db, startHandles, out double sXMin, out double sYMin, out double sXMax, out double sYMax)
                    || !SurfaceSampling.TryComputeBounds(trBounds, db, endHandles, out double eXMin, out double eYMin, out double eXMax, out double eYMax))
                {
                    WriteLine("[GEOVOL] Не удалось определить габариты одной из поверхностей.");
                    trBounds.Commit();
                    return;
                }
                WriteLine($"[GEOVOL] ДИАГНОСТИКА габаритов: «{startSurf}» (стартовая) — граней в реестре {startHandles.Count}, " +
                    $"X [{sXMin:0.##} .. {sXMax:0.##}] ({sXMax - sXMin:0.##} м), Y [{sYMin:0.##} .. {sYMax:0.##}] ({sYMax - sYMin:0.##} м).");
                WriteLine($"[GEOVOL] ДИАГНОСТИКА габаритов: «{endSurf}» (конечная) — граней в реестре {endHandles.Count}, " +
                    $"X [{eXMin:0.##} .. {eXMax:0.##}] ({eXMax - eXMin:0.##} м), Y [{eYMin:0.##} .. {eYMax:0.##}] ({eYMax - eYMin:0.##} м).");
                // These calls only print face diagnostics for each surface. They run before the
                // commit, while the transaction that reads the faces is still open.
                LogSurfaceFaceDiagnostics(trBounds, db, startSurf);
                LogSurfaceFaceDiagnostics(trBounds, db, endSurf);
                trBounds.Commit();

                // The intersection box is the larger of the minima and the smaller of the maxima.
                // For example, start X 0..500 and end X 100..600 give X 100..500, and the grid and
                // its frame origin are built on this box.
                ixMin = Math.Max(sXMin, eXMin);
                iyMin = Math.Max(sYMin, eYMin);
                ixMax = Math.Min(sXMax, eXMax);
                iyMax = Math.Min(sYMax, eYMax);
                // The union box covers both surfaces. Only its lowest v value is used later, to
                // place the column table below everything either surface occupies.
                uxMin = Math.Min(sXMin, eXMin);
                uyMin = Math.Min(sYMin, eYMin);
                uxMax = Math.Max(sXMax, eXMax);
                uyMax = Math.Max(sYMax, eYMax);
                WriteLine($"[GEOVOL] ДИАГНОСТИКА габаритов: зона ПЕРЕСЕЧЕНИЯ (по ней строится сетка) — " +
                    $"X [{ixMin:0.##} .. {ixMax:0.##}] ({ixMax - ixMin:0.##} м), Y [{iyMin:0.##} .. {iyMax:0.##}] ({iyMax - iyMin:0.##} м).");
                // An empty or inverted intersection means the surfaces do not overlap in plan.
                // This return leaves the using block, so the already committed transaction is
                // simply disposed.
                if (ixMax <= ixMin || iyMax <= iyMin)
                {
                    WriteLine($"[GEOVOL] «{startSurf}» и «{endSurf}» не пересекаются в плане — картограмму строить не по чему.");
                    return;
                }

                // The step of the exact composite mesh is derived from the intersection size and
                // does not depend on the user's grid step.
                double areaInter = (ixMax - ixMin) * (iyMax - iyMin);
                double diag = new Point2d(ixMin, iyMin).GetDistanceTo(new Point2d(ixMax, iyMax));
                // The mesh step is the larger of two values: one gives about 4000 cells over the
                // area, the other gives 500 steps along the diagonal. For a 400 x 300 m box,
                // sqrt(120000/4000) = 5.48 and 500/500 = 1.0, so meshStep is 5.48 m. Degenerate
                // tiny boxes fall back to 1 m.
                meshStep = Math.Max(Math.Sqrt(areaInter / 4000.0), diag / 500.0);
                if (meshStep < 1e-6)
                {
                    meshStep = 1.0;
                }
            }

            PromptDoubleOptions stepOpts = new("\nШаг сетки картограммы (м) <20>: ")
            {
                AllowNegative = false,
                AllowZero = false,
                AllowNone = true,
                DefaultValue = 20.0,
                UseDefaultValue = true,
            };
            PromptDoubleResult stepRes = ed.GetDouble(stepOpts);
            if (stepRes.Status != PromptStatus.OK && stepRes.Status != PromptStatus.None)
            {
                WriteLine("[GEOVOL] Отменено.");
                return;
            }
            // Both OK and None continue, and None is given the same 20 m default that the prompt
            // advertises. Zero and negative steps are refused by the prompt options.
            double gridStep = stepRes.Status == PromptStatus.None ? 20.0 : stepRes.Value;

            // The angle prompt is anchored at the centre of the intersection box, so an angle
            // picked with a screen point is measured from there.
            Point3d center = new((ixMin + ixMax) / 2.0, (iyMin + iyMax) / 2.0, 0.0);
            PromptAngleOptions angleOpts = new("\nУгол поворота сетки картограммы (можно указать точкой на экране) <0>: ")
            {
                BasePoint = center,
                UseBasePoint = true,
                AllowNone = true,
                DefaultValue = 0.0,
                UseDefaultValue = true,
            };
            PromptDoubleResult angleRes = ed.GetAngle(angleOpts);
            if (angleRes.Status != PromptStatus.OK && angleRes.Status != PromptStatus.None)
            {
                WriteLine("[GEOVOL] Отменено.");
                return;
            }
            // The angle is in radians, as the editor returns it. It is used directly in Cos/Sin
            // for the grid axes and as the text rotation, and it is converted to degrees only for
            // display.
            double gridAngle = angleRes.Status == PromptStatus.None ? 0.0 : angleRes.Value;

            // The last used merge percentage is read with 25 as the fallback and offered as the
            // prompt default. After the prompt, whatever value results is written back under the
            // same key.
            double mergePct = KartRegGetDouble("MergePct", 25.0);
            PromptDoubleOptions mergeOpts = new($"\nПрисоединять к соседнему неполные квадраты меньше, % площади квадрата (0 - нет) <{mergePct:0.##}>: ")
            {
                AllowNegative = false,
                AllowZero = true,
                AllowNone = true,
                DefaultValue = mergePct,
                UseDefaultValue = true,
            };
            PromptDoubleResult mergeRes = ed.GetDouble(mergeOpts);
            if (mergeRes.Status != PromptStatus.OK && mergeRes.Status != PromptStatus.None)
            {
                WriteLine("[GEOVOL] Отменено.");
                return;
            }
            if (mergeRes.Status == PromptStatus.OK)
            {
                // A typed value is capped at 99 %, so a cell of at least 99 % of a full square is
                // never merged. Zero turns merging off entirely.
                mergePct = Math.Min(mergeRes.Value, 99.0);
            }
            KartRegSetDouble("MergePct", mergePct);

            List<List<Point2d>>? boundaryLoops;
            bool drawBoundary;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The boundary resolver decides the work boundary from the two surfaces. A failure
                // prints its error and stops, while an informational message is only printed.
                if (!TryResolveWorkBoundaryDomain(tr, db, startSurf, endSurf, out boundaryLoops, out drawBoundary, out string info, out string error))
                {
                    WriteLine("[GEOVOL] " + error);
                    tr.Commit();
                    return;
                }
                if (!string.IsNullOrEmpty(info))
                {
                    WriteLine("[GEOVOL] " + info);
                }
                tr.Commit();
            }
            // A successful resolve can still return no loops, and then the user has to define a
            // boundary before a cartogram can be built.
            if (boundaryLoops == null)
            {
                WriteLine("[GEOVOL] Задайте границу работ (кнопка «Границы» в палитре) и постройте картограмму снова.");
                return;
            }

            // The local frame starts at the intersection's lower-left corner, with u along the
            // rotated grid direction and v perpendicular to it. At angle 0, dirU = (1,0) and dirV
            // = (0,1), so u = x − ixMin and v = y − iyMin.
            Point2d origin0 = new(ixMin, iyMin);
            Vector2d dirU = new(Math.Cos(gridAngle), Math.Sin(gridAngle));
            Vector2d dirV = new(-Math.Sin(gridAngle), Math.Cos(gridAngle));

            // Projecting all four corners of the intersection box onto the rotated axes gives the
            // u/v range that the grid must cover. At a 45° angle this range is wider than the box
            // itself.
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (Point2d corner in new[] { new Point2d(ixMin, iyMin), new Point2d(ixMax, iyMin), new Point2d(ixMax, iyMax), new Point2d(ixMin, iyMax) })
            {
                double cu = (corner.X - origin0.X) * dirU.X + (corner.Y - origin0.Y) * dirU.Y;
                double cv = (corner.X - origin0.X) * dirV.X + (corner.Y - origin0.Y) * dirV.Y;
                if (cu < uMin) uMin = cu;
                if (cu > uMax) uMax = cu;
                if (cv < vMin) vMin = cv;
                if (cv > vMax) vMax = cv;
            }

            // Only the lowest v of the union box is needed. It marks the lower edge in grid
            // direction under which the column table is placed.
            double unionVMin = double.MaxValue;
            foreach (Point2d corner in new[] { new Point2d(uxMin, uyMin), new Point2d(uxMax, uyMin), new Point2d(uxMax, uyMax), new Point2d(uxMin, uyMax) })
            {
                double cv = (corner.X - origin0.X) * dirV.X + (corner.Y - origin0.Y) * dirV.Y;
                if (cv < unionVMin) unionVMin = cv;
            }

            // The counts are rounded up so that the cells fully cover the range. For example, 400
            // m at a 20 m step gives 20 columns, while 401 m gives ceil(20.05) = 21.
            int colCount = (int)Math.Ceiling((uMax - uMin) / gridStep);
            int rowCount = (int)Math.Ceiling((vMax - vMin) / gridStep);
            // A count below one can only come from a zero-length range, since the step itself is
            // positive.
            if (colCount < 1 || rowCount < 1)
            {
                WriteLine("[GEOVOL] Шаг сетки слишком крупный для общей области поверхностей — не получается ни одного квадрата.");
                return;
            }

            // All layer names share a prefix built from the cleaned cartogram name. This is what
            // lets a rerun with the same name find and erase its own earlier objects.
            string layerPrefix = KartogrammaLayerPrefix + SanitizeFragment(cartName) + "_";
            string gridLayer = layerPrefix + "СЕТКА";
            string marksLayer = layerPrefix + "ОТМЕТКИ";
            string cutLayer = layerPrefix + "ВЫЕМКА";
            string fillLayer = layerPrefix + "НАСЫПЬ";
            string zeroLayer = layerPrefix + "НУЛЕВАЯ";
            string totalsLayer = layerPrefix + "ИТОГО";
            string tablesLayer = layerPrefix + "ТАБЛИЦЫ";
            string boundaryLayer = layerPrefix + "ГРАНИЦА";
            // These are ACI colours applied to the layers after they are ensured: 8 grey grid, 1
            // red cut, 3 green fill, 6 magenta zero line, 4 cyan boundary, 7 for the rest.
            Dictionary<string, short> layerColors = new()
            {
                [gridLayer] = 8,
                [marksLayer] = 7,
                [cutLayer] = 1,
                [fillLayer] = 3,
                [zeroLayer] = 6,
                [totalsLayer] = 7,
                [tablesLayer] = 7,
                [boundaryLayer] = 4,
            };

            // The layer table is only checked for existence here. The erase happens in its own
            // transaction after this one has committed, based on a drawing-wide selection.
            using (Transaction trLayers = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)trLayers.GetObject(db.LayerTableId, OpenMode.ForRead);
                bool anyExists = false;
                foreach (string layerName in new[] { gridLayer, marksLayer, cutLayer, fillLayer, zeroLayer, totalsLayer, tablesLayer, boundaryLayer })
                {
                    if (lt.Has(layerName))
                    {
                        anyExists = true;
                        break;
                    }
                }
                trLayers.Commit();
                if (anyExists)
                {
                    // The filter is an OR group over the layer-name DXF code, so SelectAll returns
                    // any entity on any of the eight cartogram layers.
                    List<TypedValue> filter = new() { new TypedValue((int)DxfCode.Operator, "<OR") };
                    foreach (string layerName in new[] { gridLayer, marksLayer, cutLayer, fillLayer, zeroLayer, totalsLayer, tablesLayer, boundaryLayer })
                    {
                        filter.Add(new TypedValue((int)DxfCode.LayerName, layerName));
                    }
                    filter.Add(new TypedValue((int)DxfCode.Operator, "OR>"));
                    PromptSelectionResult sel = ed.SelectAll(new SelectionFilter(filter.ToArray()));
                    int erased = 0;
                    if (sel.Status == PromptStatus.OK)
                    {
                        using (Transaction trErase = db.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in sel.Value.GetObjectIds())
                            {
                                // Objects that are already erased are skipped, and only the ones
                                // actually erased are counted for the message.
                                if (!id.IsErased)
                                {
                                    trErase.GetObject(id, OpenMode.ForWrite).Erase();
                                    erased++;
                                }
                            }
                            trErase.Commit();
                        }
                    }
                    WriteLine(erased > 0
                        ? $"[GEOVOL] Слои картограммы «{cartName}» уже были в чертеже — старая геометрия ({erased} объектов) стёрта, строится заново."
                        : "[GEOVOL] Слои картограммы «" + cartName + "» уже есть в чертеже, но объектов на них не найдено — строится заново.");
                }
            }

            // The SurfaceWatcher.Suppress scope is opened before the building transaction and
            // disposed after it, so it spans every change made in the drawing below.
            using (SurfaceWatcher.Suppress())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Face handles are read again inside the building transaction, so sampling and
                // meshing use the faces that this transaction sees.
                List<string> facesStart = SurfaceRegistry.GetSurfaceHandles(tr, db, startSurf);
                List<string> facesEnd = SurfaceRegistry.GetSurfaceHandles(tr, db, endSurf);

                // Обрезка сетки ведётся по самому большому по площади контуру границы работ.
                List<Point2d> largestLoop = boundaryLoops[0];
                double largestArea = 0.0;
                foreach (List<Point2d> loop in boundaryLoops)
                {
                    // This is the shoelace formula: the sum of cross products around the closed
                    // loop, halved and taken as an absolute value. For a 10 x 10 square the sum is
                    // ±200 and the area is 100, so loop orientation does not matter.
                    double loopArea = 0.0;
                    int count = loop.Count;
                    for (int k = 0; k < count; k++)
                    {
                        Point2d a = loop[k];
                        Point2d b = loop[(k + 1) % count];
                        loopArea += a.X * b.Y - b.X * a.Y;
                    }
                    loopArea = Math.Abs(loopArea) / 2.0;
                    if (loopArea > largestArea)
                    {
                        largestArea = loopArea;
                        largestLoop = loop;
                    }
                }
                // The chosen loop is converted once into u/v coordinates. All inside tests and
                // clipping of grid lines are then done in the grid's own frame.
                List<Point2d> boundaryLocalPoly = new(largestLoop.Count);
                foreach (Point2d bp in largestLoop)
                {
                    (double bu, double bv) = WorldToUv(new Point3d(bp.X, bp.Y, 0.0));
                    boundaryLocalPoly.Add(new Point2d(bu, bv));
                }

                // The first/last markers start outside the valid index range, so the first node
                // that has data on both surfaces sets all four of them.
                int sampledNodes = 0;
                int colFirst = colCount + 1;
                int colLast = -1;
                int rowFirst = rowCount + 1;
                int rowLast = -1;
                // Every grid node is sampled on both surfaces, and only nodes where both return an
                // elevation widen the column and row range. The elevations themselves are
                // discarded here.
                for (int iu = 0; iu <= colCount; iu++)
                {
                    double u = uMin + iu * gridStep;
                    for (int iv = 0; iv <= rowCount; iv++)
                    {
                        double vv = vMin + iv * gridStep;
                        Point2d world = UvToWorld2d(new Point2d(u, vv));
                        bool hasBlack = SurfaceSampling.TrySampleElevation(tr, db, facesStart, world, out _);
                        bool hasRed = SurfaceSampling.TrySampleElevation(tr, db, facesEnd, world, out _);
                        if (hasBlack && hasRed)
                        {
                            sampledNodes++;
                            if (iu < colFirst) colFirst = iu;
                            if (iu > colLast) colLast = iu;
                            if (iv < rowFirst) rowFirst = iv;
                            if (iv > rowLast) rowLast = iv;
                        }
                    }
                }
                // When no node hits both surfaces, the range falls back to the whole grid. Drawing
                // and placement still have valid indices, and the volume calculation does not
                // depend on these nodes.
                if (sampledNodes == 0)
                {
                    WriteLine($"[GEOVOL] Ни один узел ОТОБРАЖАЕМОЙ сетки (шаг {gridStep:0.##} м) не попал одновременно в обе поверхности — линии сетки и подписи в узлах не будут нарисованы. " +
                        "Совместная граница между поверхностями для расчёта не обязательна: если зона пересечения просто УЗКАЯ, попробуйте уменьшить шаг сетки картограммы, чтобы её увидеть на чертеже. Расчёт объёма и таблица продолжаются по точной сетке ниже.");
                    colFirst = 0;
                    colLast = colCount;
                    rowFirst = 0;
                    rowLast = rowCount;
                }

                // The composite mesh combines both surfaces, restricted by the boundary loops,
                // into shared points. Each point carries a start and an end elevation, and its
                // triangles index into meshPts, startZ and endZ.
                if (!TryBuildCompositeMesh(tr, db, facesStart, facesEnd, meshStep, out List<Point3d> meshPts, out List<double> startZ,
                    out List<double> endZ, out List<DelaunayTriangulator.Triangle> triangles, out string meshError, boundaryLoops))
                {
                    WriteLine("[GEOVOL] Не удалось построить точную сетку для картограммы: " + meshError);
                    tr.Commit();
                    return;
                }

                // Layers are created only after the mesh succeeds, so a failed mesh leaves no new
                // layers behind. The colours are then forced on every cartogram layer that exists.
                foreach (string layerName in new[] { gridLayer, marksLayer, cutLayer, fillLayer, zeroLayer, totalsLayer, tablesLayer, boundaryLayer })
                {
                    SurfaceBuilder.EnsureLayer(tr, db, layerName);
                }
                LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (KeyValuePair<string, short> pair in layerColors)
                {
                    if (layerTable.Has(pair.Key))
                    {
                        LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layerTable[pair.Key], OpenMode.ForWrite);
                        ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, pair.Value);
                    }
                }

                // A null ObjectId means the named style is missing. Each label below then keeps
                // the drawing's default style instead.
                ObjectId textStyleId = ObjectId.Null;
                TextStyleTable styleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (styleTable.Has("ГОСТ"))
                {
                    textStyleId = styleTable["ГОСТ"];
                }
                ObjectId obliqueStyleId = ObjectId.Null;
                if (styleTable.Has("ГОСТ (наклонный)"))
                {
                    obliqueStyleId = styleTable["ГОСТ (наклонный)"];
                }

                // All cartogram entities go into the current space, whether model or paper, opened
                // for write once for the whole build.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // All boundary loops are drawn when requested, although clipping uses only the
                // largest loop.
                if (drawBoundary)
                {
                    foreach (List<Point2d> loop in boundaryLoops)
                    {
                        AddClosedLoopPolyline(tr, space, loop, boundaryLayer, 6);
                    }
                }

                // The summary text is anchored at the first row and last column that have data on
                // both surfaces, or at the full grid range after the fallback above.
                double totalsV = vMin + rowFirst * gridStep;
                double totalsU = uMin + colLast * gridStep;
                List<ObjectId> gridLineIds = new();
                // Label sizes scale with the step. At 20 m the text height is max(1.2, 0.08) =
                // 1.2, and the node label offset is also 1.2.
                double textHeight = Math.Max(gridStep * 0.06, 0.08);
                double labelOffset = gridStep * 0.06;
                // This tolerance, 1 m at a 20 m step, is passed to node labelling together with
                // the shared list of placed positions, so the same node reached twice is not
                // labelled twice.
                double dedupTol = Math.Max(gridStep * 0.05, 0.05);
                List<Point2d> placedPositions = new();

                // Линии сетки рисуются по габариту границы работ, у границы — обрезаются по ней.
                double boxUMin = double.MaxValue, boxUMax = double.MinValue, boxVMin = double.MaxValue, boxVMax = double.MinValue;
                foreach (Point2d bp in boundaryLocalPoly)
                {
                    if (bp.X < boxUMin) boxUMin = bp.X;
                    if (bp.X > boxUMax) boxUMax = bp.X;
                    if (bp.Y < boxVMin) boxVMin = bp.Y;
                    if (bp.Y > boxVMax) boxVMax = bp.Y;
                }
                // The drawn index range is widened to the boundary's bounding box, in u/v, so grid
                // lines reach the boundary even where one surface has no data.
                int drawColFrom = Math.Min(colFirst, (int)Math.Floor((boxUMin - uMin) / gridStep));
                int drawColTo = Math.Max(colLast, (int)Math.Ceiling((boxUMax - uMin) / gridStep));
                int drawRowFrom = Math.Min(rowFirst, (int)Math.Floor((boxVMin - vMin) / gridStep));
                int drawRowTo = Math.Max(rowLast, (int)Math.Ceiling((boxVMax - vMin) / gridStep));

                // Vertical lines are drawn one cell side at a time, from each node to the next
                // node in v. That is why the inner loop stops one row short of drawRowTo.
                for (int iu = drawColFrom; iu <= drawColTo; iu++)
                {
                    double u = uMin + iu * gridStep;
                    for (int iv = drawRowFrom; iv < drawRowTo; iv++)
                    {
                        double v0 = vMin + iv * gridStep;
                        double v1 = vMin + (iv + 1) * gridStep;
                        bool in0 = IsInsideBoundary(new Point2d(u, v0), boundaryLocalPoly);
                        bool in1 = IsInsideBoundary(new Point2d(u, v1), boundaryLocalPoly);
                        // A side with both ends inside the largest loop is drawn in full. A side
                        // with both ends outside is skipped.
                        if (in0 && in1)
                        {
                            Line gl = new(UvToWorld3d(u, v0), UvToWorld3d(u, v1)) { Layer = gridLayer, ColorIndex = 256 };
                            gridLineIds.Add(space.AppendEntity(gl));
                            tr.AddNewlyCreatedDBObject(gl, true);
                        }
                        else if (in0 != in1)
                        {
                            // When exactly one end is inside, the segment is cut at the boundary.
                            // The crossing point also gets node elevation labels, so the clipped
                            // edge of the grid carries marks.
                            Point2d inside = new(u, in0 ? v0 : v1);
                            Point2d outside = new(u, in0 ? v1 : v0);
                            Point2d edge = ClipToBoundary(inside, outside, boundaryLocalPoly);
                            Line gl = new(UvPointToWorld3d(inside), UvPointToWorld3d(edge)) { Layer = gridLayer, ColorIndex = 256 };
                            gridLineIds.Add(space.AppendEntity(gl));
                            tr.AddNewlyCreatedDBObject(gl, true);
                            MarkNode(edge);
                        }
                    }
                }
                // Horizontal sides follow the same rules with the roles of u and v swapped, and
                // they stop one column short of drawColTo.
                for (int iv = drawRowFrom; iv <= drawRowTo; iv++)
                {
                    double vv = vMin + iv * gridStep;
                    for (int iu = drawColFrom; iu < drawColTo; iu++)
                    {
                        double u0 = uMin + iu * gridStep;
                        double u1 = uMin + (iu + 1) * gridStep;
                        bool in0 = IsInsideBoundary(new Point2d(u0, vv), boundaryLocalPoly);
                        bool in1 = IsInsideBoundary(new Point2d(u1, vv), boundaryLocalPoly);
                        if (in0 && in1)
                        {
                            Line gl = new(UvToWorld3d(u0, vv), UvToWorld3d(u1, vv)) { Layer = gridLayer, ColorIndex = 256 };
                            gridLineIds.Add(space.AppendEntity(gl));
                            tr.AddNewlyCreatedDBObject(gl, true);
                        }
                        else if (in0 != in1)
                        {
                            Point2d inside = new(in0 ? u0 : u1, vv);
                            Point2d outside = new(in0 ? u1 : u0, vv);
                            Point2d edge = ClipToBoundary(inside, outside, boundaryLocalPoly);
                            Line gl = new(UvPointToWorld3d(inside), UvPointToWorld3d(edge)) { Layer = gridLayer, ColorIndex = 256 };
                            gridLineIds.Add(space.AppendEntity(gl));
                            tr.AddNewlyCreatedDBObject(gl, true);
                            MarkNode(edge);
                        }
                    }
                }
                // Every node of the drawn range that lies inside the largest loop gets its
                // elevation labels. Positions already labelled at boundary crossings are
                // de-duplicated through placedPositions.
                for (int iu = drawColFrom; iu <= drawColTo; iu++)
                {
                    double u = uMin + iu * gridStep;
                    for (int iv = drawRowFrom; iv <= drawRowTo; iv++)
                    {
                        double vv = vMin + iv * gridStep;
                        if (IsInsideBoundary(new Point2d(u, vv), boundaryLocalPoly))
                        {
                            MarkNode(new Point2d(u, vv));
                        }
                    }
                }

                // Объёмы по квадратам: каждый треугольник составной сетки режется по квадратам
                // и по нулевой линии, части интегрируются отдельно для насыпи и выемки.
                double[,] fillVol = new double[colCount, rowCount];
                // All per-cell arrays are indexed [column, row] over the full grid. The Cx/Cy
                // arrays hold area-weighted centroid sums, not centroids, so they can be added
                // together when cells merge.
                double[,] cutVol = new double[colCount, rowCount];
                double[,] fillArea = new double[colCount, rowCount];
                double[,] cutArea = new double[colCount, rowCount];
                double[,] fillCx = new double[colCount, rowCount];
                double[,] fillCy = new double[colCount, rowCount];
                double[,] cutCx = new double[colCount, rowCount];
                double[,] cutCy = new double[colCount, rowCount];
                // These running totals add every positive part volume and are not reduced when
                // cells merge, because merging only moves volume between cells.
                double totalFill = 0.0;
                double totalCut = 0.0;
                int trianglesUsed = 0;
                // Triangles are handled in u/v coordinates with the end-minus-start difference as
                // the third value. Fill and cut are therefore integrated on the thickness between
                // the surfaces.
                foreach (DelaunayTriangulator.Triangle tri in triangles)
                {
                    (double au, double av) = WorldToUv(meshPts[tri.A]);
                    (double bu, double bv) = WorldToUv(meshPts[tri.B]);
                    (double cu, double cv) = WorldToUv(meshPts[tri.C]);
                    double dzA = endZ[tri.A] - startZ[tri.A];
                    double dzB = endZ[tri.B] - startZ[tri.B];
                    double dzC = endZ[tri.C] - startZ[tri.C];
                    double tuMin = Math.Min(au, Math.Min(bu, cu));
                    double tuMax = Math.Max(au, Math.Max(bu, cu));
                    double tvMin = Math.Min(av, Math.Min(bv, cv));
                    double tvMax = Math.Max(av, Math.Max(bv, cv));
                    // Triangles whose u/v bounding box does not overlap the grid rectangle are
                    // skipped before any clipping is done.
                    if (tuMax <= uMin || tuMin >= uMin + colCount * gridStep || tvMax <= vMin || tvMin >= vMin + rowCount * gridStep)
                    {
                        continue;
                    }
                    // The bounding box is mapped to an index range clamped to the grid. For
                    // example, tuMin − uMin = 45 at a 20 m step gives column floor(2.25) = 2.
                    int c0 = Math.Max(0, (int)Math.Floor((tuMin - uMin) / gridStep));
                    int c1 = Math.Min(colCount - 1, (int)Math.Floor((tuMax - uMin) / gridStep));
                    int r0 = Math.Max(0, (int)Math.Floor((tvMin - vMin) / gridStep));
                    int r1 = Math.Min(rowCount - 1, (int)Math.Floor((tvMax - vMin) / gridStep));
                    if (c1 < c0 || r1 < r0)
                    {
                        continue;
                    }
                    // The triangle is clipped separately against each cell in its index range.
                    // Parts from neighbouring cells meet along the cell lines, so no area is
                    // counted twice.
                    List<(double, double, double)> triPoly = new() { (au, av, dzA), (bu, bv, dzB), (cu, cv, dzC) };
                    bool contributed = false;
                    for (int ic = c0; ic <= c1; ic++)
                    {
                        double cellU0 = uMin + ic * gridStep;
                        double cellU1 = cellU0 + gridStep;
                        for (int ir = r0; ir <= r1; ir++)
                        {
                            double cellV0 = vMin + ir * gridStep;
                            double cellV1 = cellV0 + gridStep;
                            // The four half-plane cuts are at the cell's lower and upper u bounds
                            // and then its lower and upper v bounds. Fewer than three vertices
                            // left means the triangle misses this cell.
                            List<(double, double, double)> clipped = ClipHalfPlane(triPoly, true, cellU0, true);
                            clipped = ClipHalfPlane(clipped, true, cellU1, false);
                            clipped = ClipHalfPlane(clipped, false, cellV0, true);
                            clipped = ClipHalfPlane(clipped, false, cellV1, false);
                            if (clipped.Count < 3)
                            {
                                continue;
                            }
                            // Splitting at the zero line gives parts that each lie wholly on one
                            // side. Each part's area, signed volume and centroid come from
                            // FanIntegrateFull.
                            foreach (List<(double, double, double)> part in SplitPolygonByZeroLine(clipped).Item1)
                            {
                                (double partArea, double partVol, double partCx, double partCy) = FanIntegrateFull(part);
                                if (partArea < 1e-9)
                                {
                                    continue;
                                }
                                // A part's sign is taken from its first vertex with a non-zero
                                // difference. If every vertex is zero the part counts as fill, and
                                // its near-zero volume is then dropped by the check below.
                                double signDz = 0.0;
                                foreach ((double, double, double) pt in part)
                                {
                                    if (Math.Abs(pt.Item3) > 1e-9)
                                    {
                                        signDz = pt.Item3;
                                        break;
                                    }
                                }
                                // Volumes are stored as magnitudes in separate fill and cut
                                // arrays. The sign survives only in which array a part goes to.
                                bool isFill = signDz >= 0.0;
                                double absVol = Math.Abs(partVol);
                                if (absVol < 1e-9)
                                {
                                    continue;
                                }
                                if (isFill)
                                {
                                    // Area and area-weighted centroid sums are kept per side, so a
                                    // cell's labels can later sit at the centroid of its fill part
                                    // and of its cut part separately.
                                    fillVol[ic, ir] += absVol;
                                    totalFill += absVol;
                                    fillArea[ic, ir] += partArea;
                                    fillCx[ic, ir] += partArea * partCx;
                                    fillCy[ic, ir] += partArea * partCy;
                                }
                                else
                                {
                                    cutVol[ic, ir] += absVol;
                                    totalCut += absVol;
                                    cutArea[ic, ir] += partArea;
                                    cutCx[ic, ir] += partArea * partCx;
                                    cutCy[ic, ir] += partArea * partCy;
                                }
                                contributed = true;
                            }
                        }
                    }
                    // A triangle counts as used once any of its clipped parts added volume to a
                    // cell. This count appears only in the final report.
                    if (contributed)
                    {
                        trianglesUsed++;
                    }
                }

                if (mergePct > 0.0)
                {
                    // The threshold is a share of a full square's area. For a 20 m step at 25 % it
                    // is 400 × 0.25 = 100 m², and cells whose covered area is above zero but below
                    // that are merged.
                    double mergeLimit = gridStep * gridStep * mergePct / 100.0;
                    List<(int Col, int Row, double Area)> smallCells = new();
                    for (int ic = 0; ic < colCount; ic++)
                    {
                        for (int ir = 0; ir < rowCount; ir++)
                        {
                            double cellArea = fillArea[ic, ir] + cutArea[ic, ir];
                            if (cellArea > 1e-9 && cellArea < mergeLimit)
                            {
                                smallCells.Add((ic, ir, cellArea));
                            }
                        }
                    }
                    // The smallest cells are merged first. Each candidate's area is read again in
                    // the loop, because earlier merges may have emptied it or made it larger.
                    smallCells.Sort((x, y) => x.Area.CompareTo(y.Area));
                    List<(bool Vertical, double Pos, double From, double To)> removedEdges = new();
                    int mergedCount = 0;
                    foreach ((int Col, int Row, double Area) cell in smallCells)
                    {
                        int sc = cell.Col;
                        int sr = cell.Row;
                        double cellArea = fillArea[sc, sr] + cutArea[sc, sr];
                        if (cellArea < 1e-9 || cellArea >= mergeLimit)
                        {
                            continue;
                        }
                        int nc = -1;
                        int nr = -1;
                        double bestArea = 0.0;
                        // The receiving neighbour is the one of the four sides with the largest
                        // covered area, tried in the order +u, −u, +v, −v. The comparison is
                        // strict, so the first of equal neighbours wins and empty neighbours are
                        // never chosen.
                        foreach ((int dc, int dr) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                        {
                            int tc = sc + dc;
                            int trr = sr + dr;
                            if (tc >= 0 && trr >= 0 && tc < colCount && trr < rowCount)
                            {
                                double neighborArea = fillArea[tc, trr] + cutArea[tc, trr];
                                if (neighborArea > bestArea)
                                {
                                    bestArea = neighborArea;
                                    nc = tc;
                                    nr = trr;
                                }
                            }
                        }
                        if (nc < 0)
                        {
                            continue;
                        }
                        // Volumes, areas and centroid sums all move into the neighbour, and the
                        // small cell is zeroed. The grand totals stay unchanged.
                        fillVol[nc, nr] += fillVol[sc, sr];
                        cutVol[nc, nr] += cutVol[sc, sr];
                        fillArea[nc, nr] += fillArea[sc, sr];
                        cutArea[nc, nr] += cutArea[sc, sr];
                        fillCx[nc, nr] += fillCx[sc, sr];
                        fillCy[nc, nr] += fillCy[sc, sr];
                        cutCx[nc, nr] += cutCx[sc, sr];
                        cutCy[nc, nr] += cutCy[sc, sr];
                        fillVol[sc, sr] = cutVol[sc, sr] = 0.0;
                        fillArea[sc, sr] = cutArea[sc, sr] = 0.0;
                        fillCx[sc, sr] = fillCy[sc, sr] = cutCx[sc, sr] = cutCy[sc, sr] = 0.0;
                        // The edge to hide is the side the two cells share. For horizontal
                        // neighbours it is the vertical line at max(nc, sc) × step: merging column
                        // 3 into 4 removes the line at u = uMin + 4·step, spanning that row.
                        if (nc != sc)
                        {
                            double edgeU = uMin + Math.Max(nc, sc) * gridStep;
                            removedEdges.Add((true, edgeU, vMin + sr * gridStep, vMin + (sr + 1) * gridStep));
                        }
                        else
                        {
                            double edgeV = vMin + Math.Max(nr, sr) * gridStep;
                            removedEdges.Add((false, edgeV, uMin + sc * gridStep, uMin + (sc + 1) * gridStep));
                        }
                        mergedCount++;
                    }

                    if (removedEdges.Count > 0)
                    {
                        // A grid line matches a removed edge when both its ends lie on the edge's
                        // line and within its span, up to a tolerance of 0.0001 step. Clipped
                        // partial segments of that side match too.
                        double tol = gridStep * 0.0001;
                        foreach (ObjectId lineId in gridLineIds)
                        {
                            if (lineId.IsErased)
                            {
                                continue;
                            }
                            if (tr.GetObject(lineId, OpenMode.ForRead) is not Line gridLine)
                            {
                                continue;
                            }
                            (double su, double sv) = WorldToUv(gridLine.StartPoint);
                            (double eu, double ev) = WorldToUv(gridLine.EndPoint);
                            foreach ((bool Vertical, double Pos, double From, double To) edge in removedEdges)
                            {
                                bool matches = edge.Vertical
                                    ? Math.Abs(su - edge.Pos) < tol && Math.Abs(eu - edge.Pos) < tol
                                        && Math.Min(sv, ev) >= edge.From - tol && Math.Max(sv, ev) <= edge.To + tol
                                    : Math.Abs(sv - edge.Pos) < tol && Math.Abs(ev - edge.Pos) < tol
                                        && Math.Min(su, eu) >= edge.From - tol && Math.Max(su, eu) <= edge.To + tol;
                                if (matches)
                                {
                                    // The line was opened for read to test it, so it is upgraded
                                    // for write before erasing. The break stops a second match
                                    // from trying to erase it again.
                                    gridLine.UpgradeOpen();
                                    gridLine.Erase();
                                    break;
                                }
                            }
                        }
                    }
                    if (mergedCount > 0)
                    {
                        WriteLine($"[GEOVOL] Мелких неполных квадратов (< {mergePct:0.##}% площади) присоединено к соседним: {mergedCount}.");
                    }
                }

                // Подписи объёмов в квадратах: в неполных — в центре тяжести своей части, в полных — в центре.
                double labelShift = gridStep * 0.15;
                // Labels come from the per-cell arrays after merging, so a merged cell's volumes
                // appear only in the cell that received them.
                double fullCellArea = gridStep * gridStep;
                for (int ic = 0; ic < colCount; ic++)
                {
                    for (int ir = 0; ir < rowCount; ir++)
                    {
                        double fill = fillVol[ic, ir];
                        double cut = cutVol[ic, ir];
                        bool hasFill = fill > 1e-6;
                        bool hasCut = cut > 1e-6;
                        if (!hasFill && !hasCut)
                        {
                            continue;
                        }
                        double centerU = uMin + (ic + 0.5) * gridStep;
                        double centerV = vMin + (ir + 0.5) * gridStep;
                        // A cell counts as full when at least 99.9 % of a square is covered. At a
                        // 20 m step that is 399.6 m².
                        bool isFull = fillArea[ic, ir] + cutArea[ic, ir] >= fullCellArea * 0.999;
                        if (hasFill)
                        {
                            // In a partial cell the fill label goes to its fill part's centroid.
                            // In a full cell it goes to the centre, raised by 0.15 step when a cut
                            // label also has to fit.
                            Point2d pos = !isFull && fillArea[ic, ir] > 1e-9
                                ? new Point2d(fillCx[ic, ir] / fillArea[ic, ir], fillCy[ic, ir] / fillArea[ic, ir])
                                : new Point2d(centerU, hasCut ? centerV + labelShift : centerV);
                            MText fillText = new()
                            {
                                Contents = $"{fill:0.#}",
                                Location = UvPointToWorld3d(pos),
                                TextHeight = textHeight * 1.2,
                                Rotation = gridAngle,
                                Attachment = AttachmentPoint.MiddleCenter,
                                Layer = fillLayer,
                                ColorIndex = 256,
                            };
                            if (textStyleId != ObjectId.Null)
                            {
                                fillText.TextStyleId = textStyleId;
                            }
                            space.AppendEntity(fillText);
                            tr.AddNewlyCreatedDBObject(fillText, true);
                        }
                        if (hasCut)
                        {
                            // The cut label mirrors the fill rules, lowered by 0.15 step when both
                            // appear. Its text carries a leading minus, for example -4.5, although
                            // the stored value is positive.
                            Point2d pos = !isFull && cutArea[ic, ir] > 1e-9
                                ? new Point2d(cutCx[ic, ir] / cutArea[ic, ir], cutCy[ic, ir] / cutArea[ic, ir])
                                : new Point2d(centerU, hasFill ? centerV - labelShift : centerV);
                            MText cutText = new()
                            {
                                Contents = $"-{cut:0.#}",
                                Location = UvPointToWorld3d(pos),
                                TextHeight = textHeight * 1.2,
                                Rotation = gridAngle,
                                Attachment = AttachmentPoint.MiddleCenter,
                                Layer = cutLayer,
                                ColorIndex = 256,
                            };
                            if (textStyleId != ObjectId.Null)
                            {
                                cutText.TextStyleId = textStyleId;
                            }
                            space.AppendEntity(cutText);
                            tr.AddNewlyCreatedDBObject(cutText, true);
                        }
                    }
                }

                // Column totals add each column's rows after merging. A merge across rows stays
                // inside the column, while a merge across columns moves volume to the neighbouring
                // column.
                double[] colFill = new double[colCount];
                double[] colCut = new double[colCount];
                for (int ic = 0; ic < colCount; ic++)
                {
                    double sumFill = 0.0;
                    double sumCut = 0.0;
                    for (int ir = 0; ir < rowCount; ir++)
                    {
                        sumFill += fillVol[ic, ir];
                        sumCut += cutVol[ic, ir];
                    }
                    colFill[ic] = sumFill;
                    colCut[ic] = sumCut;
                }
                // The table covers the continuous span from the first to the last column with any
                // volume. Empty columns in the middle are kept so the columns line up with the
                // grid.
                int firstCol = -1;
                int lastCol = -1;
                for (int ic = 0; ic < colCount; ic++)
                {
                    if (colFill[ic] > 1e-6 || colCut[ic] > 1e-6)
                    {
                        if (firstCol < 0)
                        {
                            firstCol = ic;
                        }
                        lastCol = ic;
                    }
                }
                List<int> columns = new();
                if (firstCol >= 0)
                {
                    for (int ic = firstCol; ic <= lastCol; ic++)
                    {
                        columns.Add(ic);
                    }
                }

                // A positive balance means more fill than cut.
                double balance = totalFill - totalCut;
                double angleDeg = gridAngle * 180.0 / Math.PI;
                // In MText, \P starts a new paragraph and \C7; sets colour index 7 for the text
                // that follows.
                string summary = $"Картограмма «{cartName}»\\P{startSurf} (стартовая/чёрная) / {endSurf} (конечная/красная)\\P" +
                    $"Шаг {gridStep:0.##} м, угол {angleDeg:0.##}°\\P" +
                    $"\\C7;Насыпь: {totalFill:0.###} м3\\P" +
                    $"\\C7;Выемка: {totalCut:0.###} м3\\P" +
                    $"\\C7;Баланс (насыпь-выемка): {balance:0.###} м3";
                // The summary sits 1.75 steps to the right of the last column with node data, at
                // the lower row, rotated with the grid.
                MText summaryText = new()
                {
                    Contents = summary,
                    Location = UvToWorld3d(totalsU + gridStep * 1.75, totalsV),
                    TextHeight = Math.Max(gridStep * 0.08, 0.15),
                    Rotation = gridAngle,
                    Layer = totalsLayer,
                };
                if (textStyleId != ObjectId.Null)
                {
                    summaryText.TextStyleId = textStyleId;
                }
                space.AppendEntity(summaryText);
                tr.AddNewlyCreatedDBObject(summaryText, true);
                // The totals are also recorded as a volume record linked to the summary text, with
                // the kind set to cartogram and the grid step and angle included.
                zenroZo.ProjectData.AddVolume(tr, summaryText, new zenroZo.ProjectData.VolumeRec
                {
                    Kind = "cartogram",
                    Name = cartName,
                    From = startSurf,
                    To = endSurf,
                    Cut = totalCut,
                    Fill = totalFill,
                    Balance = balance,
                    Step = gridStep,
                    AngleDeg = angleDeg,
                });

                if (columns.Count > 0)
                {
                    // The table starts at the u position of its first column, and at first it is
                    // placed at the lowest v of the union box.
                    double tableU = uMin + columns[0] * gridStep;
                    double tableV = unionVMin;
                    // Таблица не должна налезать на итоговые подписи объёма, если они уже стоят ниже сетки.
                    PromptSelectionResult totalsSel = ed.SelectAll(new SelectionFilter(new[] { new TypedValue((int)DxfCode.LayerName, "OBEM_ИТОГО") }));
                    // Any entity on that layer lying no more than one step above the union box
                    // bottom pushes the table down. For example, an entity reaching down to v =
                    // −10 at a 20 m step moves the table to v = −16.
                    if (totalsSel.Status == PromptStatus.OK)
                    {
                        foreach (ObjectId id in totalsSel.Value.GetObjectIds())
                        {
                            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent)
                            {
                                continue;
                            }
                            Extents3d ext;
                            try
                            {
                                ext = ent.GeometricExtents;
                            }
                            catch
                            {
                                continue;
                            }
                            double entVMin = double.MaxValue;
                            double entVMax = double.MinValue;
                            foreach (Point3d corner in new[] { ext.MinPoint, ext.MaxPoint, new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0.0), new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, 0.0) })
                            {
                                double cv = WorldToUv(corner).V;
                                if (cv < entVMin) entVMin = cv;
                                if (cv > entVMax) entVMax = cv;
                            }
                            // Extents are projected into v through all four corners, because a
                            // rotated grid changes which corner is lowest.
                            if (entVMax <= unionVMin + gridStep && entVMin < tableV)
                            {
                                tableV = entVMin - Math.Max(gridStep * 0.3, 0.5);
                            }
                        }
                    }
                    // Values for the table are passed as parallel per-column arrays indexed by
                    // grid column, together with the grand totals and the grid's origin and angle.
                    BuildColumnTotalsTable(tr, space, db, tablesLayer, origin0, gridAngle, tableU, tableV, gridStep, columns, colFill, colCut,
                        totalFill, totalCut, textHeight * 1.2, cartName, obliqueStyleId);
                }
                else
                {
                    WriteLine("[GEOVOL] Ни один столбец сетки не содержит объёмов насыпи или выемки — сводная таблица не строится.");
                }

                // The cartogram name and layer prefix are registered in the same transaction, so
                // the drawing gets them only if the commit succeeds.
                CartogramRegistry.RegisterCartogram(tr, db, cartName, layerPrefix);
                tr.Commit();
                // The node count in the report counts every node of the full grid, while the
                // sampled count includes only nodes with data on both surfaces.
                WriteLine($"[GEOVOL] Картограмма «{cartName}» построена: {startSurf} (стартовая) / {endSurf} (конечная), шаг {gridStep:0.##} м, угол {angleDeg:0.##}°.");
                WriteLine($"    Узлов сетки: {(colCount + 1) * (rowCount + 1)}, из них с данными на обеих поверхностях: {sampledNodes}.");
                WriteLine($"    Точная составная сетка (та же методика, что и «Рассчитать объём...»): {triangles.Count} треугольников, из них попало в сетку картограммы: {trianglesUsed}.");
                WriteLine($"    Насыпь: {totalFill:0.###} м³");
                WriteLine($"    Выемка: {totalCut:0.###} м³");
                WriteLine($"    Баланс (насыпь − выемка): {balance:0.###} м³");
                WriteLine("    Контуров на чертеже (2D полилиния + заливка, уровень 0): выемка — 0, насыпь — 0.");
                WriteLine("[GEOVOL] Объём картограммы посчитан ТОЧНО (составная триангуляция по обеим поверхностям, разложенная по квадратам сетки), отдельная сверка не требуется — сумма по квадратам всегда равна точному итогу по всей области.");

                // Node labels sample both surfaces at the node's world position. The
                // de-duplication list is shared across all calls in this transaction, so a node is
                // labelled only once.
                void MarkNode(Point2d uv)
                {
                    (bool hasBlack, double black, bool hasRed, double red) = SampleNodeElevations(tr, db, facesStart, facesEnd, UvToWorld2d(uv));
                    PlaceNodeElevationLabels(tr, space, marksLayer, textStyleId, UvPointToWorld3d(uv), gridAngle, uv,
                        hasBlack, black, hasRed, red, textHeight, labelOffset, dedupTol, placedPositions);
                }
            }

            // A u/v point maps back to the world by adding the two scaled axis vectors to the
            // origin. Because dirU and dirV are unit vectors at right angles, WorldToUv (two dot
            // products with the axes) is its exact inverse.
            Point2d UvToWorld2d(Point2d uv) => origin0 + dirU * uv.X + dirV * uv.Y;

            // World points are placed on Z = 0 whatever the surface elevations, so the grid and
            // labels lie flat in plan.
            Point3d UvToWorld3d(double u, double v)
            {
                Point2d w = UvToWorld2d(new Point2d(u, v));
                return new Point3d(w.X, w.Y, 0.0);
            }

            // This wrapper takes a u/v point in place of two separate coordinates.
            Point3d UvPointToWorld3d(Point2d uv) => UvToWorld3d(uv.X, uv.Y);

            (double U, double V) WorldToUv(Point3d p) =>
                ((p.X - origin0.X) * dirU.X + (p.Y - origin0.Y) * dirU.Y,
                 (p.X - origin0.X) * dirV.X + (p.Y - origin0.Y) * dirV.Y);
        }

        // The surface list is refreshed after the document lock has been released.
        RefreshSurfaceList();
    }
}
