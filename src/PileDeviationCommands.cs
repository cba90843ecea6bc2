/*
 * Runs a command that asks the user to pick one design block and one survey point and takes the
 * working layers from those two picks. It collects design pile centers from the design layer,
 * descending through nested block references, and reads coded survey points from the survey layer.
 * It groups the survey points into sets of three or four, fits a circle to each set, and compares
 * the fitted center with the nearest design center. For each accepted group it draws the fitted
 * circle, a generated mark block with X and Y arrows labelled in centimetres, and an elevation
 * text, then tags the points so a later run skips them. All writes happen inside one transaction
 * that is committed only at the end of RunOnLayers. Labels of the new marks are finally shifted by
 * a ring search so they do not overlap other mark labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo;
using GeometryException = Autodesk.AutoCAD.Runtime.Exception;

namespace zenroZo
{
    /// <summary>
    /// Отклонения центров и отметок круглых свай, снятых точками съёмки, от проектных блоков.
    /// </summary>
    public sealed class PileDeviationCommands
    {
        public const string CmdPileDev = "PILEDEV";
        public const string HelpDescription = "Отклонения круглых свай SV/SW, PILC/PILU, PT_ и BOP; две стрелки X/Y, подписи в см";
        public const string HelpCommands = "ОТКЛСВАИ / PILEDEV";

        /// <summary>
        /// Group 1 is the base code and group 2 the optional digits used as the group number; a
        /// trailing "#digits" part and trailing letters are accepted but dropped. For example,
        /// "PT_SV12#3A" gives base SV and group 12, while "bop" matches with base BOP and no group.
        /// </summary>
        private static readonly Regex CodeRx = new Regex(
            @"^(?:PT_)?(SV|SW|PILC|PILU|BOP)(?:([0-9]+))?(?:#[0-9]+)?[A-Z]*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Points without extended data under this application are ignored. Among its string
        /// values, the first is read as the point number and the second as the code.
        /// </summary>
        private const string PointXApp = "ZENROZO_PT";
        /// <summary>
        /// Its presence on a point means the point was already consumed. The same application also
        /// tags the circles and height texts that the command creates.
        /// </summary>
        private const string ProcessedXApp = "ZENROZO_PILEDEV";
        /// <summary>
        /// Names of generated mark block definitions carry this prefix. References with it are
        /// excluded from design piles and are the only ones label placement looks at.
        /// </summary>
        private const string MarkPrefix = "PILEDEV_";

        private sealed class SurveyPoint
        {
            public ObjectId Id;
            public Point3d P;
            public string Number = "";
            public string Code = "";
            public string CodeBase = "";
            public string Kind = "";
            public string Group = "";
            public int Order;
        }

        /// <summary>
        /// Depth is the nesting level, 0 for references placed directly in the current space.
        /// CenterSource records whether the center came from the insertion point or from a circle
        /// in the block.
        /// </summary>
        private sealed class DesignPile
        {
            public ObjectId Id;
            public Point3d Center;
            public string Name = "";
            public string CenterSource = "";
            public int Depth;
        }

        /// <summary>
        /// MaxResidualMm is the largest absolute difference, in millimetres, between a point's plan
        /// distance to the center and the radius. Note is set only by the BOP fallback that treats
        /// one point as the center.
        /// </summary>
        private sealed class CircleFit
        {
            public Point3d Center;
            public double Radius;
            public double MaxResidualMm;
            public string Note = "";
        }

        private const double MaxSurveyResidualMm = 50.0;
        /// <summary>
        /// With a typical radius of 0.4, any fitted radius above 0.6 or below about 0.267 is
        /// rejected.
        /// </summary>
        private const double RadiusOutlierFactor = 1.5;
        private const int MaxDesignDepth = 32;
        /// <summary>
        /// Plan distance in drawing units. Points chain into one cluster when each lies within this
        /// distance of some other member.
        /// </summary>
        private const double SurveyClusterDistance = 0.65;

        /// <summary>
        /// Fit stays null when the candidate points could not be fitted. Order is the highest point
        /// Order in the group and is used to keep the most recent repeat survey.
        /// </summary>
        private sealed class AutoPileGroup
        {
            public List<SurveyPoint> Points;
            public CircleFit Fit;
            public DesignPile Project;
            public int Order;
        }

        /// <summary>
        /// Two fitted groups tied to the same design pile whose centers lie within this plan
        /// distance are treated as repeat surveys of one pile.
        /// </summary>
        private const double RepeatCenterDistance = 0.65;
        /// <summary>
        /// Preferred is the label's current anchor point. Width and Height are estimated extents
        /// used to build overlap boxes.
        /// </summary>
        private sealed class PlanLabelItem
        {
            public ObjectId Id;
            public Point3d Preferred;
            public double Width;
            public double Height;
            public double TextHeight;
        }
        private struct LabelRect
        {
            public double MinX, MinY, MaxX, MaxY;
        }

        /// <summary>
        /// The null-conditional call lets this be invoked without an editor and do nothing.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage(
                "\nЗагружено: Отклонения круглых свай SV/SW, PILC/PILU, PT_ и BOP; две стрелки X/Y, подписи в см. Команды: ОТКЛСВАИ / PILEDEV.");
        }

        [CommandMethod("ОТКЛСВАИ")]
        [CommandMethod("PILEDEV")]
        public static void Run()
        {
            // Without an active document there is no database or editor, so the command ends
            // silently.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            zenroZoStyles.EnsureAll(db);
            DeviationSettings.EnsureLoaded();

            var designOptions = new PromptEntityOptions("\nУкажите блок на слое проектных свай: ");
            designOptions.SetRejectMessage("\nНужно указать блок проектной сваи.");
            designOptions.AddAllowedClass(typeof(BlockReference), exactMatch: false);
            // A cancelled or failed pick ends the command before any transaction opens, so nothing
            // changes.
            PromptEntityResult selectedDesign = ed.GetEntity(designOptions);
            if (selectedDesign.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n[ОТКЛСВАИ] Слой проектных свай не указан. Выход.");
                return;
            }

            var surveyOptions = new PromptEntityOptions("\nУкажите точку на слое снятых свай: ");
            surveyOptions.SetRejectMessage("\nНужно указать точку POINT на слое съёмки.");
            surveyOptions.AddAllowedClass(typeof(DBPoint), exactMatch: false);
            PromptEntityResult selectedSurvey = ed.GetEntity(surveyOptions);
            if (selectedSurvey.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n[ОТКЛСВАИ] Слой точек съёмки не указан. Выход.");
                return;
            }

            string designLayer;
            string surveyLayer;
            // This transaction only reads the two layer names and is disposed without commit,
            // since nothing in it is written.
            using (Transaction probe = db.TransactionManager.StartTransaction())
            {
                designLayer = ((BlockReference)probe.GetObject(selectedDesign.ObjectId, OpenMode.ForRead)).Layer;
                surveyLayer = ((DBPoint)probe.GetObject(selectedSurvey.ObjectId, OpenMode.ForRead)).Layer;
            }

            // The picked design id is passed on so CollectDesignPiles can decide whether to expand
            // only that group.
            RunOnLayers(doc, designLayer, surveyLayer, selectedDesign.ObjectId);
        }

        /// <summary>
        /// When no design id is given, every block reference in the current space is visited and
        /// filtered by layer only. The code dictionary is read before the write transaction opens.
        /// </summary>
        private static void RunOnLayers(Document doc, string designLayer, string surveyLayer, ObjectId selectedDesignId = default(ObjectId))
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            List<CodeDict.Entry> codeEntries = CodeDict.Read(db);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The current space is opened for write because circles, mark references and texts
                // are appended to it.
                var space = (BlockTableRecord)tr.GetObject(
                    db.CurrentSpaceId, OpenMode.ForWrite);

                var design = CollectDesignPiles(tr, space, designLayer, selectedDesignId);
                // Returning here, and at the next early return, leaves the transaction
                // uncommitted, so the drawing is not changed.
                if (design.Count == 0)
                {
                    ed.WriteMessage($"\n[ОТКЛСВАИ] На указанном слое и внутри выбранного блока " +
                                    $"не удалось определить центры проектных свай.");
                    return;
                }

                int alreadyProcessed;
                // alreadyProcessed counts only points whose code matched and that already carry
                // the processed tag.
                List<SurveyPoint> survey = ReadSurveyPoints(tr, space, surveyLayer, out alreadyProcessed);
                if (survey.Count == 0)
                {
                    ed.WriteMessage($"\n[ОТКЛСВАИ] На слое «{surveyLayer}» нет новых точек SV/SW. " +
                                    $"Уже рассчитанных пропущено: {alreadyProcessed}. Проверьте слой и импорт по кодам.");
                    return;
                }
                ed.WriteMessage($"\n[ОТКЛСВАИ] Слой проекта «{designLayer}»: свай {design.Count}, " +
                                $"из них внутри вложенных блоков {design.Count(d => d.Depth > 0)}. " +
                                $"Слой съёмки «{surveyLayer}»: новых точек {survey.Count}, " +
                                $"уже рассчитанных пропущено {alreadyProcessed}.");

                List<SurveyPoint> superseded;
                // GroupPoints writes group keys into the points themselves and fills superseded
                // with older repeat surveys that will not be drawn.
                var groups = GroupPoints(survey, design, out superseded);
                // The median radius is taken before any group is filtered, so outlier groups also
                // feed it; the median keeps a single outlier from moving it.
                double typicalRadius = TypicalRadius(groups);
                // The layers and the registered application must exist before entities on those
                // layers, or XData naming that application, are written below.
                EnsureLayer(tr, db, DeviationSettings.CentersLayer, 7);
                EnsureLayer(tr, db, DeviationSettings.ElevLayer, 7);
                EnsureLayer(tr, db, "Откл_окружности", 7);
                EnsureRegApp(tr, db, ProcessedXApp);
                // Superseded points get the processed tag too, so the next run skips them even
                // though they are never drawn.
                MarkProcessed(tr, superseded);
                if (superseded.Count > 0)
                    ed.WriteMessage($"\n[ОТКЛСВАИ] Прежних повторных съёмок пропущено: {superseded.Count} точек; " +
                                    $"используются последние комплекты.");
                ObjectId gostId = GetTextStyle(tr, db, "ГОСТ");
                ObjectId gostTiltedId = GetTextStyle(tr, db, "ГОСТ (наклонный)");
                ProjectData.PurgeMarks(tr, db);

                int drawn = 0, skipped = 0;
                var designUse = new Dictionary<ObjectId, int>();
                var placementQueue = new List<ObjectId>();
                // Groups are handled in case-insensitive key order, which fixes the order of
                // output messages and of label placement.
                foreach (var g in groups.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var pts = g.ToList();
                    string label = GroupLabel(g.Key, pts);
                    // Skipped groups are never tagged as processed, so their points are offered
                    // again on the next run.
                    if (pts.Count != 3 && pts.Count != 4)
                    {
                        skipped++;
                        ed.WriteMessage($"\n[ОТКЛСВАИ] {label}: найдено точек {pts.Count}, нужны 3 или 4 - расчёт пропущен.");
                        continue;
                    }
                    CircleFit fit;
                    string failureReason;
                    if (!TryFitSurveyCircle(pts, out fit, out failureReason))
                    {
                        skipped++;
                        ed.WriteMessage($"\n[ОТКЛСВАИ] {label}: {failureReason} - расчёт пропущен.");
                        continue;
                    }
                    // A residual above 50 mm means the points do not lie on one circle, and that
                    // group is rejected.
                    if (fit.MaxResidualMm > MaxSurveyResidualMm)
                    {
                        skipped++;
                        ed.WriteMessage($"\n[ОТКЛСВАИ] {label}: точки не лежат на одной окружности, " +
                                        $"расхождение {fit.MaxResidualMm:0.#} мм > {MaxSurveyResidualMm:0.#} мм — решение не строится.");
                        continue;
                    }
                    // A typical radius of 0 means no group could be fitted, and the radius check
                    // is then turned off.
                    if (typicalRadius > 0 && (fit.Radius > typicalRadius * RadiusOutlierFactor ||
                                              fit.Radius < typicalRadius / RadiusOutlierFactor))
                    {
                        skipped++;
                        ed.WriteMessage($"\n[ОТКЛСВАИ] {label}: подозрительный радиус {fit.Radius:0.000} м " +
                                        $"при типовом {typicalRadius:0.000} м — проверьте исходные точки, решение не строится.");
                        continue;
                    }

                    // The design pile is chosen again by nearest fitted center, not by the pile
                    // stored during grouping. Multiplying by 1000 turns drawing units into
                    // millimetres, so coordinates are treated as metres. For example, a fitted
                    // center at (100.012, 50.000) against a design center at (100.000, 50.005)
                    // gives X = 12 mm, Y = -5 mm, and a total of 13 mm.
                    DesignPile target = Nearest(design, fit.Center);
                    double dxMm = (fit.Center.X - target.Center.X) * 1000.0;
                    double dyMm = (fit.Center.Y - target.Center.Y) * 1000.0;
                    double radial = Math.Sqrt(dxMm * dxMm + dyMm * dyMm);

                    // Empty point numbers are left out of the list shown in brackets.
                    string groupLabel = $"{label} ({string.Join(",", pts.Select(p => p.Number).Where(n => n != ""))})";
                    // Drawing comes first; the points are tagged only after the circle, the mark
                    // and the height text exist.
                    InsertActualCircle(tr, space, fit);
                    ObjectId markId = InsertMark(tr, space, target.Center, dxMm, dyMm, groupLabel, gostId);
                    placementQueue.Add(markId);
                    string heightText = InsertHeightMark(tr, space, fit.Center, pts, groupLabel, codeEntries, gostTiltedId);
                    MarkProcessed(tr, pts);
                    int used;
                    // Counts how many groups land on each design pile so duplicates can be
                    // reported after the loop.
                    designUse[target.Id] = designUse.TryGetValue(target.Id, out used) ? used + 1 : 1;
                    drawn++;
                    string fitNote = string.IsNullOrEmpty(fit.Note) ? "" : fit.Note + "; ";
                    ed.WriteMessage($"\n[ОТКЛСВАИ] {label}: точек {pts.Count}, R={fit.Radius:0.000} м, " +
                                    $"проект «{target.Name}» ({target.CenterSource}), " +
                                    $"X={dxMm:0.#} мм, Y={dyMm:0.#} мм, суммарно {radial:0.#} мм, " +
                                    $"расхождение точек с окружностью до {fit.MaxResidualMm:0.#} мм; " +
                                    $"{fitNote}{heightText}.");
                }

                int autoPlaced, unresolved;
                // Placement runs after every mark exists, so new labels avoid both older marks and
                // each other.
                autoPlaced = AutoPlacePlanLabels(tr, space, placementQueue, out unresolved);
                if (autoPlaced > 0 || unresolved > 0)
                    ed.WriteMessage($"\n[ОТКЛСВАИ] Авторазнос подписей: перемещено {autoPlaced}, " +
                                    $"без свободного места {unresolved}.");
                foreach (var kv in designUse.Where(x => x.Value > 1))
                {
                    DesignPile item = design.First(x => x.Id == kv.Key);
                    ed.WriteMessage($"\n[ОТКЛСВАИ] Внимание: к проектной свае «{item.Name}» привязано " +
                                    $"{kv.Value} фактических групп. Проверьте номера и расположение точек.");
                }

                // Everything drawn and tagged above becomes permanent only here.
                tr.Commit();
                ed.WriteMessage($"\n[ОТКЛСВАИ] Построено отклонений: {drawn}; групп пропущено: {skipped}. " +
                                $"Допуск {DeviationSettings.CentersTolMm:0.###} мм, " +
                                $"слой {DeviationSettings.CentersLayer}, высота текста {DeviationSettings.CentersTxtH:0.###}. " +
                                $"Высотные выноски: слой {DeviationSettings.ElevLayer}, ΔH=(средняя отметка − проект) × 100 см; " +
                                $"для SW/PILU — н.с.");
            }
        }

        /// <summary>
        /// Проектные сваи собираются по слою выбранного блока, включая вложенные блоки.
        /// </summary>
        private static List<DesignPile> CollectDesignPiles(Transaction tr, BlockTableRecord space,
            string designLayer, ObjectId selectedDesignId)
        {
            // Piles are collected in space order and de-duplicated by center in AddDesignPile.
            var result = new List<DesignPile>();
            // Restricted mode turns on when the picked block itself contains nested block
            // references; it is then treated as a group whose children are the piles.
            bool onlySelected = false;
            if (selectedDesignId != ObjectId.Null)
            {
                var selected = tr.GetObject(selectedDesignId, OpenMode.ForRead) as BlockReference;
                if (selected != null)
                    onlySelected = HasChildBlocks(tr, selected.BlockTableRecord);
            }
            foreach (ObjectId id in space)
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null || br.Name.StartsWith(MarkPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                bool selectedBranch = id == selectedDesignId;
                // In restricted mode only the picked reference and references on the design layer
                // are walked. Otherwise every reference is walked, and the layer test happens
                // inside VisitDesignBlock.
                if (onlySelected && !selectedBranch &&
                    !string.Equals(br.Layer, designLayer, StringComparison.OrdinalIgnoreCase))
                    continue;
                // In restricted mode each walked reference counts as design content whatever the
                // layers of its nested references are.
                bool designContext = onlySelected;
                bool forceChildren = onlySelected && HasChildBlocks(tr, br.BlockTableRecord);
                // The identity matrix starts each walk at current-space coordinates, and a fresh
                // path set is used for each top-level reference.
                VisitDesignBlock(tr, br, Matrix3d.Identity, "0", designLayer,
                    designContext, forceChildren, 0, new HashSet<ObjectId>(), result);
            }
            return result;
        }

        private static void VisitDesignBlock(Transaction tr, BlockReference br, Matrix3d parentTransform,
            string inheritedLayer, string designLayer, bool designContext, bool forceChildren, int depth,
            HashSet<ObjectId> path, List<DesignPile> result)
        {
            // The depth limit and the path of ancestor definitions stop endless recursion through
            // self-referencing blocks, and generated marks are never treated as piles.
            if (depth > MaxDesignDepth || path.Contains(br.BlockTableRecord) ||
                br.Name.StartsWith(MarkPrefix, StringComparison.OrdinalIgnoreCase)) return;
            // Composing the parent transform with this reference's transform maps nested geometry
            // into current-space coordinates.
            Matrix3d world = parentTransform * br.BlockTransform;
            // A reference on layer "0" takes its parent's layer, so a pile nested on layer 0
            // inside a design-layer block still counts as design.
            string layer = br.Layer == "0" ? inheritedLayer : br.Layer;
            bool inDesignLayer = designContext ||
                string.Equals(layer, designLayer, StringComparison.OrdinalIgnoreCase);
            ObjectId defId = br.BlockTableRecord;
            // The definition is removed from the path in finally, so only ancestors block
            // recursion; sibling references to the same definition are still visited.
            path.Add(defId);
            try
            {
                bool hasChildBlocks = HasChildBlocks(tr, defId);
                bool hasCircles = HasDirectCircle(tr, defId);
                bool expandSelectedGroup = forceChildren && hasChildBlocks;
                // A reference becomes a pile when it is design content and either draws its own
                // circle or has no nested blocks. A group that is being forced open is never a
                // pile itself. For example, a design-layer block holding both a circle and a
                // nested block becomes one pile and is not descended into.
                if (inDesignLayer && !expandSelectedGroup && (hasCircles || !hasChildBlocks))
                    AddDesignPile(tr, br, world, depth, result);
                // The walk goes deeper when the reference is not yet design content, when it has
                // no circle of its own and so acts as a container, or when it is being forced
                // open.
                if (hasChildBlocks && (!inDesignLayer || !hasCircles || expandSelectedGroup))
                {
                    var def = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                    foreach (ObjectId childId in def)
                    {
                        var child = tr.GetObject(childId, OpenMode.ForRead) as BlockReference;
                        if (child != null)
                            VisitDesignBlock(tr, child, world, layer, designLayer,
                                inDesignLayer, false, depth + 1, path, result);
                    }
                }
            }
            finally { path.Remove(defId); }
        }

        /// <summary>
        /// Looks only at entities directly in the definition; block references nested further down
        /// are not inspected.
        /// </summary>
        private static bool HasChildBlocks(Transaction tr, ObjectId defId)
        {
            return ((BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead)).Cast<ObjectId>()
                .Any(id => tr.GetObject(id, OpenMode.ForRead) is BlockReference);
        }

        /// <summary>
        /// Only circles directly in the definition count, so a circle inside a nested block does
        /// not make its parent a pile.
        /// </summary>
        private static bool HasDirectCircle(Transaction tr, ObjectId defId)
        {
            return ((BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead)).Cast<ObjectId>()
                .Any(id => tr.GetObject(id, OpenMode.ForRead) is Circle);
        }

        private static void AddDesignPile(Transaction tr, BlockReference br, Matrix3d world,
            int depth, List<DesignPile> result)
        {
            DesignPile pile = ReadDesign(tr, br, world, depth);
            // A pile whose center matches an existing one within 1e-7 in plan and elevation is
            // dropped, so a center reached along two paths is listed once.
            if (result.Any(p => Dist2D(p.Center, pile.Center) < 1e-7 &&
                                Math.Abs(p.Center.Z - pile.Center.Z) < 1e-7)) return;
            result.Add(pile);
        }

        private static DesignPile ReadDesign(Transaction tr, BlockReference br, Matrix3d world, int depth)
        {
            // Transforming the block origin gives the insertion point in current-space
            // coordinates, which serves as the fallback center.
            Point3d insert = Point3d.Origin.TransformBy(world);
            var pile = new DesignPile
            {
                Id = br.ObjectId, Center = insert, Name = br.Name,
                CenterSource = "точка вставки", Depth = depth
            };
            try
            {
                var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                Point3d? best = null;
                double bestDist = double.MaxValue;
                // Among the circles in the definition, the one whose transformed center lies
                // nearest the insertion point in plan becomes the pile center.
                foreach (ObjectId id in def)
                {
                    var circle = tr.GetObject(id, OpenMode.ForRead) as Circle;
                    if (circle == null) continue;
                    Point3d c = circle.Center.TransformBy(world);
                    double d = Dist2D(c, insert);
                    if (d < bestDist) { best = c; bestDist = d; }
                }
                if (best.HasValue)
                {
                    pile.Center = best.Value;
                    pile.CenterSource = "окружность блока";
                }
            }
            catch (GeometryException) { }
            return pile;
        }

        private static List<SurveyPoint> ReadSurveyPoints(
            Transaction tr, BlockTableRecord space, string layer, out int alreadyProcessed)
        {
            var result = new List<SurveyPoint>();
            alreadyProcessed = 0;
            foreach (ObjectId id in space)
            {
                var point = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                if (point == null || !string.Equals(point.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
                // Only points carrying the import application's data are candidates.
                ResultBuffer xd = point.GetXDataForApplication(PointXApp);
                if (xd == null) continue;
                // Only type-1000 values are kept, which drops the application-name entry, so
                // vals[0] is the number and vals[1] is the code.
                string[] vals = xd.AsArray().Where(v => v.TypeCode == 1000)
                    .Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "").ToArray();
                if (vals.Length < 2) continue;
                string code = vals[1].Trim();
                Match m = CodeRx.Match(code);
                if (!m.Success) continue;
                // The processed test comes after the code test, so points with unrelated codes are
                // not counted as already processed.
                if (point.GetXDataForApplication(ProcessedXApp) != null)
                {
                    alreadyProcessed++;
                    continue;
                }
                // Order equals the count before this point is added, which makes it a 0-based
                // index over the kept points only.
                result.Add(new SurveyPoint
                {
                    Id = id, P = point.Position, Number = vals[0],
                    Code = code.ToUpperInvariant(),
                    CodeBase = m.Groups[1].Value.ToUpperInvariant(),
                    Kind = m.Groups[1].Value.Equals("PILC", StringComparison.OrdinalIgnoreCase) ? "SV" :
                           m.Groups[1].Value.Equals("PILU", StringComparison.OrdinalIgnoreCase) ? "SW" :
                           m.Groups[1].Value.ToUpperInvariant(),
                    Group = m.Groups[2].Success ? m.Groups[2].Value : "",
                    Order = result.Count
                });
            }
            return result;
        }

        private static void MarkProcessed(Transaction tr, List<SurveyPoint> points)
        {
            foreach (SurveyPoint point in points)
            {
                var dbPoint = (DBPoint)tr.GetObject(point.Id, OpenMode.ForWrite);
                // Only the presence of this application's data matters to ReadSurveyPoints; the
                // stored value is the local time in sortable ISO format.
                dbPoint.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, ProcessedXApp),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                        DateTime.Now.ToString("s", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Points that already carry a numbered group keep it and are never checked for repeats.
        /// Unnumbered points are clustered per base code, trimmed, fitted and tied to their nearest
        /// design pile, and repeat surveys of one pile collapse to the latest. The result is keyed
        /// by base code plus group, so SV12 and SW12 stay separate groups.
        /// </summary>
        private static List<IGrouping<string, SurveyPoint>> GroupPoints(
            List<SurveyPoint> points, List<DesignPile> design, out List<SurveyPoint> superseded)
        {
            superseded = new List<SurveyPoint>();
            var autoGroups = new List<AutoPileGroup>();
            foreach (var byCode in points.Where(p => p.Group == "").GroupBy(p => p.CodeBase))
            {
                foreach (List<SurveyPoint> rawCluster in MergeIncompleteSurveyGroups(ClusterSurveyPoints(byCode.ToList())))
                {
                    List<SurveyPoint> candidate = rawCluster;
                    // A large cluster whose size is a multiple of three and whose spread is at
                    // most 1.0 is read as repeated three-point surveys. For example, six points
                    // with Orders 10 to 15 keep 13, 14 and 15, while 10, 11 and 12 go to
                    // superseded.
                    if (candidate.Count > 4 && candidate.Count % 3 == 0 && MaxGroupDistance(candidate) <= 1.0)
                    {
                        candidate = candidate.OrderBy(p => p.Order).ToList();
                        superseded.AddRange(candidate.Take(candidate.Count - 3));
                        candidate = candidate.Skip(candidate.Count - 3).ToList();
                    }
                    CircleFit fit;
                    string fitError;
                    bool complete = TryFitCircle(candidate.Select(p => p.P).ToList(), out fit, out fitError);
                    // When the fit fails, the centroid stands in as the expected center for
                    // choosing the nearest design pile.
                    Point3d expected = complete ? fit.Center : new Point3d(
                        candidate.Average(p => p.P.X), candidate.Average(p => p.P.Y), candidate.Average(p => p.P.Z));
                    autoGroups.Add(new AutoPileGroup
                    {
                        Points = candidate, Fit = complete ? fit : null,
                        Project = Nearest(design, expected), Order = candidate.Max(p => p.Order)
                    });
                }
            }

            var units = new List<AutoPileGroup>();
            foreach (var cand in autoGroups)
            {
                // A repeat needs both groups fitted, the same design pile, centers within 0.65,
                // and either the same Kind or neither being BOP, so SV and SW may replace each
                // other but BOP only replaces BOP. Unfitted candidates are always kept as their
                // own unit.
                int hit = cand.Fit == null ? -1 : units.FindIndex(p => p.Fit != null &&
                    p.Project.Id == cand.Project.Id &&
                    (p.Points[0].Kind == cand.Points[0].Kind ||
                     (p.Points[0].CodeBase != "BOP" && cand.Points[0].CodeBase != "BOP")) &&
                    Dist2D(p.Fit.Center, cand.Fit.Center) <= RepeatCenterDistance);
                if (hit < 0) { units.Add(cand); continue; }
                // The group with the higher Order wins, and on a tie the newer candidate replaces
                // the stored unit.
                if (cand.Order >= units[hit].Order)
                {
                    superseded.AddRange(units[hit].Points);
                    units[hit] = cand;
                }
                else superseded.AddRange(cand.Points);
            }
            var existing = points.Where(p => p.Group != "").ToList();
            int nextGroup = 1;
            foreach (var u in units)
            {
                // The counter runs across all units, so each synthetic key is unique even when
                // several units share one design pile.
                string group = "@" + u.Project.Id.Handle + "_" + nextGroup++;
                foreach (var p in u.Points) { p.Group = group; existing.Add(p); }
            }
            return existing.GroupBy(p => p.CodeBase + p.Group).ToList();
        }

        private static List<List<SurveyPoint>> ClusterSurveyPoints(List<SurveyPoint> source)
        {
            // Builds single-linkage clusters with a depth-first walk. For example, points at 0,
            // 0.6 and 1.2 along a line form one cluster even though the end points are 1.2 apart.
            var unvisited = new HashSet<SurveyPoint>(source);
            var clusters = new List<List<SurveyPoint>>();
            while (unvisited.Count > 0)
            {
                // Starting each cluster from the earliest unvisited point and sorting the result
                // by Order makes the clustering independent of hash set order.
                SurveyPoint first = unvisited.OrderBy(p => p.Order).First();
                unvisited.Remove(first);
                var stack = new Stack<SurveyPoint>();
                stack.Push(first);
                var cluster = new List<SurveyPoint>();
                while (stack.Count > 0)
                {
                    SurveyPoint point = stack.Pop();
                    cluster.Add(point);
                    foreach (SurveyPoint next in unvisited.Where(p =>
                                 Dist2D(point.P, p.P) <= SurveyClusterDistance).OrderBy(p => p.Order).ToList())
                    {
                        unvisited.Remove(next);
                        stack.Push(next);
                    }
                }
                clusters.Add(cluster.OrderBy(p => p.Order).ToList());
            }
            // Clusters come back ordered by their earliest point, which
            // MergeIncompleteSurveyGroups relies on when it joins neighbours.
            return clusters.OrderBy(g => g[0].Order).ToList();
        }

        /// <summary>
        /// Joins a cluster smaller than three with the next clusters in order while the total stays
        /// at most three. Because TryFitCircle refuses two points, only merges that reach exactly
        /// three succeed; for example, 2 + 1 merges, but 1 + 1 stops. The merged points must also
        /// fit a circle of radius at most 1.0.
        /// </summary>
        private static List<List<SurveyPoint>> MergeIncompleteSurveyGroups(List<List<SurveyPoint>> source)
        {
            var merged = new List<List<SurveyPoint>>();
            for (int i = 0; i < source.Count; i++)
            {
                List<SurveyPoint> current = new List<SurveyPoint>(source[i]);
                while (current.Count < 3 && i + 1 < source.Count &&
                       current.Count + source[i + 1].Count <= 3)
                {
                    List<SurveyPoint> withNext = current.Concat(source[i + 1]).ToList();
                    CircleFit tentative;
                    string ignored;
                    if (!TryFitCircle(withNext.Select(p => p.P).ToList(), out tentative, out ignored) ||
                        tentative.Radius > 1.0) break;
                    current = withNext;
                    // Skipping the absorbed cluster keeps it from being emitted a second time.
                    i++;
                }
                merged.Add(current);
            }
            return merged;
        }

        /// <summary>
        /// Largest pairwise plan distance, checking every pair once.
        /// </summary>
        private static double MaxGroupDistance(List<SurveyPoint> points)
        {
            double max = 0.0;
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    max = Math.Max(max, Dist2D(points[i].P, points[j].P));
            return max;
        }

        private static string GroupLabel(string key, List<SurveyPoint> pts)
        {
            // When the code itself starts with base plus group, as in "SV12", that text is the
            // label. Otherwise the group is synthetic, and the label shows it with the '@'
            // stripped.
            if (pts.Count > 0 && pts[0].Code.StartsWith(pts[0].CodeBase + pts[0].Group, StringComparison.OrdinalIgnoreCase))
                return pts[0].CodeBase + pts[0].Group;
            return pts[0].CodeBase + " без номера / проектная группа " + pts[0].Group.TrimStart('@');
        }

        private static DesignPile Nearest(List<DesignPile> design, Point3d point)
        {
            // The list must not be empty, which RunOnLayers ensures by returning early. On equal
            // distances the earlier pile in the list wins, because OrderBy is stable.
            return design.OrderBy(d => Dist2D(d.Center, point)).First();
        }

        private static double Dist2D(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Radii from three-point groups are used first; four-point groups are used only when no
        /// three-point group could be fitted. The median is returned, for example 0.41 from 0.40,
        /// 0.41 and 0.60, or 0.41 from 0.40 and 0.42, and 0 when nothing fits.
        /// </summary>
        private static double TypicalRadius(List<IGrouping<string, SurveyPoint>> groups)
        {
            var radii = new List<double>();
            foreach (int expected in new[] { 3, 4 })
            {
                foreach (var group in groups)
                {
                    var pts = group.ToList();
                    if (pts.Count != expected) continue;
                    CircleFit fit;
                    string ignoredError;
                    if (TryFitCircle(pts.Select(p => p.P).ToList(), out fit, out ignoredError) &&
                        fit.Radius > 0.0 && !double.IsInfinity(fit.Radius) && !double.IsNaN(fit.Radius))
                        radii.Add(fit.Radius);
                }
                if (radii.Count > 0) break;
            }
            if (radii.Count == 0) return 0.0;
            radii.Sort();
            int mid = radii.Count / 2;
            if (radii.Count % 2 == 1) return radii[mid];
            return (radii[mid - 1] + radii[mid]) * 0.5;
        }

        private static bool TryFitSurveyCircle(List<SurveyPoint> points, out CircleFit fit, out string error)
        {
            bool complete = TryFitCircle(points.Select(p => p.P).ToList(), out fit, out error);
            // The fallback is tried only for four BOP points whose plain fit failed or exceeds the
            // residual limit; every other case returns the plain result.
            if (points.Count != 4 || points[0].CodeBase != "BOP" ||
                (complete && fit.MaxResidualMm <= MaxSurveyResidualMm)) return complete;

            // Для четырёх точек BOP одна из них может оказаться центральной:
            // окружность тогда строится по остальным трём.
            CircleFit bestFit = null;
            SurveyPoint center = null;
            double bestRatio = double.MaxValue;
            double bestCenterDistance = 0.0;
            // Each point in turn is left out and the other three are fitted. The ratio is the
            // left-out point's distance from that center divided by the radius; the two millimetre
            // factors cancel. For example, a point 0.03 from the center of a 0.5 radius circle
            // gives 0.06.
            for (int centerIndex = 0; centerIndex < points.Count; centerIndex++)
            {
                CircleFit candidate;
                string ignoredError;
                if (!TryFitCircle(points.Where((_, index) => index != centerIndex)
                                  .Select(p => p.P).ToList(), out candidate, out ignoredError) ||
                    candidate.Radius <= 0.0) continue;
                double distanceMm = Dist2D(points[centerIndex].P, candidate.Center) * 1000.0;
                double ratio = distanceMm / (candidate.Radius * 1000.0);
                if (ratio < bestRatio)
                {
                    bestRatio = ratio;
                    bestCenterDistance = distanceMm;
                    bestFit = candidate;
                    center = points[centerIndex];
                }
            }
            // The smallest ratio wins only if it is at most 0.45. Otherwise the plain result is
            // returned, which may be true with a large residual, and the caller then rejects it.
            if (bestFit != null && bestRatio <= 0.45)
            {
                bestFit.Note = $"BOP: точка {center.Number} принята как центральная " +
                               $"(отступ от расчётного центра {bestCenterDistance:0.#} мм), " +
                               "окружность построена по остальным трём";
                fit = bestFit; error = ""; return true;
            }
            return complete;
        }

        /// <summary>
        /// Algebraic least-squares fit of x² + y² = 2ax + 2by + c, where c = r² − a² − b². With
        /// three points the circle passes through all of them, so the residual is about 0; for
        /// example, (0,0), (2,0) and (0,2) give center (1,1) and radius √2 ≈ 1.414.
        /// </summary>
        private static bool TryFitCircle(List<Point3d> points, out CircleFit fit, out string error)
        {
            fit = null;
            error = "";
            if (points.Count != 3 && points.Count != 4)
            {
                error = "нужны 3 или 4 точки";
                return false;
            }

            var unique = new List<Point3d>();
            foreach (Point3d p in points)
                if (!unique.Any(q => Dist2D(p, q) < 1e-7)) unique.Add(p);
            if (unique.Count != points.Count)
            {
                error = "есть совпадающие точки";
                return false;
            }

            // Shifting coordinates to the mean keeps the normal-equation terms small; the shift is
            // added back to the center. The center's Z is the mean elevation.
            double ox = points.Average(p => p.X);
            double oy = points.Average(p => p.Y);
            double z = points.Average(p => p.Z);
            var ata = new double[3, 3];
            var atb = new double[3];

            // Accumulates the normal equations AᵀA and Aᵀb from the rows [2x, 2y, 1] with right
            // side x² + y².
            foreach (Point3d p in points)
            {
                double x = p.X - ox;
                double y = p.Y - oy;
                var row = new[] { 2.0 * x, 2.0 * y, 1.0 };
                double rhs = x * x + y * y;
                for (int r = 0; r < 3; r++)
                {
                    atb[r] += row[r] * rhs;
                    for (int c = 0; c < 3; c++) ata[r, c] += row[r] * row[c];
                }
            }

            double[] solution;
            // A singular system means the points are collinear or nearly coincide.
            if (!Solve3(ata, atb, out solution))
            {
                error = "точки лежат на одной прямой или почти совпадают";
                return false;
            }

            double centerX = solution[0];
            double centerY = solution[1];
            // The solved c gives r² = c + a² + b², in shifted coordinates.
            double radiusSquared = solution[2] + centerX * centerX + centerY * centerY;
            if (radiusSquared <= 1e-12)
            {
                error = "не удалось определить радиус";
                return false;
            }

            var fitted = new CircleFit
            {
                Center = new Point3d(ox + centerX, oy + centerY, z),
                Radius = Math.Sqrt(radiusSquared)
            };
            // Residuals are plan-only and converted to millimetres.
            fitted.MaxResidualMm = points.Max(p => Math.Abs(Dist2D(p, fitted.Center) - fitted.Radius)) * 1000.0;
            fit = fitted;
            return true;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting on copies, so the caller's arrays stay
        /// unchanged. A pivot below 1e-10 is treated as singular.
        /// </summary>
        private static bool Solve3(double[,] source, double[] rhs, out double[] result)
        {
            var m = (double[,])source.Clone();
            var b = (double[])rhs.Clone();
            result = new double[3];
            for (int col = 0; col < 3; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 3; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
                if (Math.Abs(m[pivot, col]) < 1e-10) return false;
                if (pivot != col)
                {
                    // Swapping can start at col because the entries to its left are already zero
                    // in both rows.
                    for (int c = col; c < 3; c++)
                    {
                        double tmp = m[col, c]; m[col, c] = m[pivot, c]; m[pivot, c] = tmp;
                    }
                    double tv = b[col]; b[col] = b[pivot]; b[pivot] = tv;
                }
                for (int r = col + 1; r < 3; r++)
                {
                    double factor = m[r, col] / m[col, col];
                    for (int c = col; c < 3; c++) m[r, c] -= factor * m[col, c];
                    b[r] -= factor * b[col];
                }
            }
            for (int row = 2; row >= 0; row--)
            {
                double sum = b[row];
                for (int c = row + 1; c < 3; c++) sum -= m[row, c] * result[c];
                result[row] = sum / m[row, row];
            }
            // Also rejects results that overflowed to infinity or NaN despite passing the pivot
            // test.
            return result.All(v => !double.IsNaN(v) && !double.IsInfinity(v));
        }

        private static string InsertHeightMark(Transaction tr, BlockTableRecord space, Point3d center,
            List<SurveyPoint> pts, string pointName, List<CodeDict.Entry> entries, ObjectId textStyle)
        {
            // The actual elevation is the mean Z of every point in the group.
            double average = pts.Average(p => p.P.Z);
            // Uncut piles get a fixed text and are neither compared with a design elevation nor
            // registered through ProjectData.
            if (pts[0].Kind == "SW")
            {
                InsertHeightText(tr, space, center, "н.с.", false, textStyle);
                return "несрезанная свая — н.с.";
            }
            CodeDict.Entry rule = FindHeightRule(entries, pts[0]);
            // Without a design elevation no text is drawn; only the message part is returned, and
            // it names the formula error when the rule has one.
            if (rule == null || !rule.DesignZ.HasValue)
            {
                string key = pts[0].CodeBase + pts[0].Group;
                string reason = !string.IsNullOrEmpty(rule == null ? null : rule.DesignError) ?
                    "ошибка формулы " + key + ": " + rule.DesignError :
                    "в журнале кодов не задана проектная отметка " + key;
                return "Hср=" + average.ToString("0.000000", CultureInfo.InvariantCulture) +
                       " м; " + reason + ", ΔH не рассчитано";
            }
            double design = rule.DesignZ.Value;
            // Отклонение в см: (Hфакт − Hпроект) × 100.
            double devCm = (average - design) * 100.0;
            // A rule's own tolerance applies in both directions; otherwise the separate up and
            // down settings are used. Math.Abs makes the sign of either tolerance irrelevant.
            double upTol = rule.TolMm ?? DeviationSettings.ElevTolUpMm;
            double downTol = rule.TolMm ?? DeviationSettings.ElevTolDownMm;
            double deviationMm = (average - design) * 1000.0;
            bool exceed = deviationMm > Math.Abs(upTol) || deviationMm < -Math.Abs(downTol);
            // Exceeding the tolerance turns the text red (colour 1); otherwise its colour is
            // ByLayer (256).
            ObjectId id = InsertHeightText(tr, space, center, HeightDeviationText(devCm), exceed, textStyle);
            ProjectData.AddMark(tr, id, "height", pointName, new[] { deviationMm }, Math.Abs(upTol), exceed,
                average, Math.Abs(downTol));
            return "Hср=" + average.ToString("0.000000", CultureInfo.InvariantCulture) +
                   " м, " +
                   "Hпроект=" + design.ToString("0.000000", CultureInfo.InvariantCulture) +
                   " м, " +
                   "ΔH=" + HeightDeviationText(devCm) + " см";
        }

        private static CodeDict.Entry FindHeightRule(List<CodeDict.Entry> entries, SurveyPoint point)
        {
            // Keys run from most specific to least. For a PILC12 point they are PILC12, SV12, PILC
            // and SV. With an empty group the duplicate keys collapse through Distinct.
            string[] keys = new[] { point.CodeBase + point.Group, point.Kind + point.Group, point.CodeBase, point.Kind };
            foreach (string key in keys.Where(k => k != "").Distinct(StringComparer.OrdinalIgnoreCase))
            {
                CodeDict.Entry rule = entries.FirstOrDefault(e =>
                    string.Equals(e.Code, key, StringComparison.OrdinalIgnoreCase));
                if (rule != null) return rule;
            }
            return null;
        }

        /// <summary>Подпись высотного отклонения: значение в см, округлённое до 0.1 см.
        /// Нулевое отклонение выводится как «±0».</summary>
        private static string HeightDeviationText(double valueCm)
        {
            // For example, 4.46 becomes "+4.5", -0.04 rounds to 0.0 and becomes "±0", and -12.05
            // becomes "-12.1" where midpoint rounding applies.
            double rounded = Math.Round(valueCm, 1, MidpointRounding.AwayFromZero);
            if (Math.Abs(rounded) < 0.05) return "±0";
            return (rounded > 0 ? "+" : "-") +
                   Math.Abs(rounded).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>Текст высотного отклонения ставится правее и ниже фактического центра сваи.</summary>
        private static ObjectId InsertHeightText(Transaction tr, BlockTableRecord space, Point3d center,
            string value, bool exceed, ObjectId textStyle)
        {
            // The text's elevation is set to 0, whatever the pile elevation is.
            double txtH = DeviationSettings.ElevTxtH;
            double centerR = 0.75 * txtH;
            Point3d p = new Point3d(center.X + centerR, center.Y - 1.5 * txtH, 0.0);
            var res = new DBText
            {
                Position = p, Height = txtH, TextString = value, Rotation = 0,
                ColorIndex = exceed ? (short)1 : (short)256, Layer = DeviationSettings.ElevLayer
            };
            if (textStyle != ObjectId.Null) res.TextStyleId = textStyle;
            space.AppendEntity(res);
            tr.AddNewlyCreatedDBObject(res, true);
            // With a justification other than left-baseline, AutoCAD places text by
            // AlignmentPoint, so it is set to the same point after the modes.
            res.HorizontalMode = TextHorizontalMode.TextLeft;
            res.VerticalMode = TextVerticalMode.TextBottom;
            res.AlignmentPoint = p;
            // The HEIGHT tag marks this text as command output under the processed application.
            res.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, ProcessedXApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "HEIGHT"));
            return res.ObjectId;
        }

        private static void InsertActualCircle(Transaction tr, BlockTableRecord space, CircleFit fit)
        {
            // The circle is flattened to elevation 0 with ByLayer colour.
            var circle = new Circle(new Point3d(fit.Center.X, fit.Center.Y, 0.0), Vector3d.ZAxis, fit.Radius)
            {
                Layer = "Откл_окружности", ColorIndex = 256
            };
            space.AppendEntity(circle);
            tr.AddNewlyCreatedDBObject(circle, true);
            circle.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, ProcessedXApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "ACTUAL_CIRCLE"));
        }

        /// <summary>
        /// Each mark gets its own block definition named with 12 hex characters of a new GUID. The
        /// arrows are drawn in that definition at the design center, and the reference is inserted
        /// at the origin with no rotation or scale, so they appear at the design center in space.
        /// </summary>
        private static ObjectId InsertMark(Transaction tr, BlockTableRecord space, Point3d project,
            double dxMm, double dyMm, string pointName, ObjectId textStyle)
        {
            double txtH = DeviationSettings.CentersTxtH;
            string layer = DeviationSettings.CentersLayer;
            var blockTable = (BlockTable)tr.GetObject(space.Database.BlockTableId, OpenMode.ForWrite);
            var markDef = new BlockTableRecord
            {
                Name = MarkPrefix + Guid.NewGuid().ToString("N").Substring(0, 12)
            };
            blockTable.Add(markDef);
            tr.AddNewlyCreatedDBObject(markDef, true);
            DrawPileAxisArrow(tr, markDef, project, new Vector2d(1.0, 0.0), dxMm, layer, txtH, textStyle);
            DrawPileAxisArrow(tr, markDef, project, new Vector2d(0.0, 1.0), dyMm, layer, txtH, textStyle);
            var mark = new BlockReference(Point3d.Origin, markDef.ObjectId) { Layer = layer };
            space.AppendEntity(mark);
            tr.AddNewlyCreatedDBObject(mark, true);
            // The mark counts as exceeding when either axis alone is over tolerance, and both
            // absolute values are passed to ProjectData.
            bool exceed = Math.Abs(dxMm) > DeviationSettings.CentersTolMm ||
                          Math.Abs(dyMm) > DeviationSettings.CentersTolMm;
            ProjectData.AddMark(tr, mark.ObjectId, "axes", pointName,
                new[] { Math.Abs(dxMm), Math.Abs(dyMm) }, DeviationSettings.CentersTolMm, exceed,
                null, null);
            return mark.ObjectId;
        }

        private static void DrawPileAxisArrow(Transaction tr, BlockTableRecord markDef, Point3d center,
            Vector2d axisDir, double deviationMm, string layer, double txtH, ObjectId textStyleId)
        {
            double absMm = Math.Abs(deviationMm);
            short color = (short)(absMm > DeviationSettings.CentersTolMm ? 1 : 256);
            // The arrow points along the axis in the direction of the deviation, and zero counts
            // as positive.
            double sign = deviationMm >= 0.0 ? 1.0 : -1.0;
            double angle = NormalizePileAngle(Math.Atan2(axisDir.Y * sign, axisDir.X * sign));
            // Rotates local (x, y) by the arrow angle about the design center; local x runs along
            // the arrow.
            Point3d Local(double x, double y)
            {
                return new Point3d(center.X + x * Math.Cos(angle) - y * Math.Sin(angle),
                    center.Y + x * Math.Sin(angle) + y * Math.Cos(angle), 0.0);
            }
            // Negating the side offset for arrows pointing into (90°, 270°] keeps labels of X
            // arrows above the arrow and labels of Y arrows on its left, whichever way each arrow
            // points.
            bool leftward = angle > Math.PI / 2.0 + 1e-6 && angle <= 3.0 * Math.PI / 2.0 + 1e-6;
            // For example, with a text height of 2.5 the shaft is 5, the head is 3.75 long, and
            // the head base is about 1.32 wide.
            double shaft = 2.0 * txtH;
            double head = 1.5 * txtH;
            double halfWidth = head * 0.17633;
            Point3d start = Local(0.0, 0.0);
            Point3d neck = Local(shaft, 0.0);
            Point3d tip = Local(shaft + head, 0.0);
            double offsetK = DeviationSettings.LabelOffsetK;
            Point3d labelPos = Local(shaft + 0.5 * head, leftward ? -offsetK * txtH : offsetK * txtH);
            using (var arrow = new Polyline())
            {
                // The shaft has zero width; the head segment tapers from full width at the neck to
                // zero at the tip.
                arrow.AddVertexAt(0, new Point2d(start.X, start.Y), 0.0, 0.0, 0.0);
                arrow.AddVertexAt(1, new Point2d(neck.X, neck.Y), 0.0, 2.0 * halfWidth, 0.0);
                arrow.AddVertexAt(2, new Point2d(tip.X, tip.Y), 0.0, 0.0, 0.0);
                arrow.Layer = layer;
                arrow.ColorIndex = color;
                markDef.AppendEntity(arrow);
                tr.AddNewlyCreatedDBObject(arrow, true);
            }
            // Converts millimetres to whole centimetres rounded half away from zero, so 14.9 mm
            // gives "1" and 15 mm gives "2". The tiny added bias makes values a hair below a half
            // round as the half.
            string valueCm = Math.Round(absMm * 0.1 + 1e-9, MidpointRounding.AwayFromZero)
                .ToString("F0", CultureInfo.InvariantCulture);
            var label = new DBText
            {
                Position = labelPos, Height = txtH, TextString = valueCm, Rotation = 0.0,
                Layer = layer, ColorIndex = color
            };
            if (textStyleId != ObjectId.Null) label.TextStyleId = textStyleId;
            markDef.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);
            // Center-middle justification makes AlignmentPoint the label center, which
            // ReadPlanLabel and RectAt assume.
            label.HorizontalMode = TextHorizontalMode.TextCenter;
            label.VerticalMode = TextVerticalMode.TextVerticalMid;
            label.AlignmentPoint = labelPos;
        }

        /// <summary>
        /// Re-runs placement for one mark, treating every other mark's labels as fixed obstacles.
        /// </summary>
        internal static void RelayoutAfterEdit(Transaction tr, Database db, ObjectId markId)
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            AutoPlacePlanLabels(tr, space, new List<ObjectId> { markId }, out _);
        }

        private static int AutoPlacePlanLabels(Transaction tr, BlockTableRecord space,
            List<ObjectId> newMarkIds, out int unresolved)
        {
            unresolved = 0;
            int moved = 0;
            if (newMarkIds.Count == 0) return 0;
            var newSet = new HashSet<ObjectId>(newMarkIds);
            var existing = new List<LabelRect>();
            var fresh = new List<PlanLabelItem>();
            // Text coordinates come from each mark's definition. They match the drawing only while
            // the reference keeps the origin insertion with no rotation or scale that InsertMark
            // gives it.
            foreach (ObjectId id in space)
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null || !br.Name.StartsWith(MarkPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (ObjectId defId in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
                {
                    var text = tr.GetObject(defId, OpenMode.ForRead) as DBText;
                    if (text == null) continue;
                    // Labels of the given marks are movable; labels of every other mark are fixed
                    // obstacles.
                    if (newSet.Contains(id)) fresh.Add(ReadPlanLabel(text));
                    else existing.Add(RectFromText(text));
                }
            }
            // Labels are placed one after another, and each placed label becomes an obstacle for
            // the ones after it, so queue order decides who keeps its preferred spot.
            for (int i = 0; i < fresh.Count; i++)
            {
                PlanLabelItem item = fresh[i];
                // For example, a text height of 2.5 and a label height of 2.5 give a step of
                // max(3.125, 3.125) = 3.125, so the outermost ring lies at 200.
                double step = Math.Max(1.25 * item.TextHeight, item.Height + 0.25 * item.TextHeight);
                bool done = false;
                for (int ring = 0; ring <= 64 && !done; ring++)
                {
                    // Ring 0 tests only the preferred point. Each later ring tests 16 directions,
                    // starting straight up and going counterclockwise.
                    int count = (ring == 0) ? 1 : 16;
                    for (int k = 0; k < count; k++)
                    {
                        double ang = Math.PI / 2.0 + 2.0 * Math.PI * k / count;
                        double radius = ring * step;
                        Point3d p = new Point3d(item.Preferred.X + radius * Math.Cos(ang),
                            item.Preferred.Y + radius * Math.Sin(ang), 0.0);
                        LabelRect candidate = RectAt(item, p);
                        if (existing.Any(other => RectsOverlap(candidate, other)))
                            continue;
                        var text = (DBText)tr.GetObject(item.Id, OpenMode.ForWrite);
                        // Even a label that stays at ring 0 is rewritten to center-middle at its
                        // point; only a real displacement counts as moved.
                        text.Position = p; text.AlignmentPoint = p; text.Rotation = 0;
                        text.HorizontalMode = TextHorizontalMode.TextCenter;
                        text.VerticalMode = TextVerticalMode.TextVerticalMid;
                        existing.Add(candidate);
                        if (Dist2D(p, item.Preferred) > 1e-9) moved++;
                        done = true;
                        break;
                    }
                }
                // A label with no free spot stays where it is but still blocks later labels.
                if (!done) { unresolved++; existing.Add(RectAt(item, item.Preferred)); }
            }
            return moved;
        }

        private static PlanLabelItem ReadPlanLabel(DBText text)
        {
            double width;
            double height;
            try
            {
                Extents3d ext = text.GeometricExtents;
                width = ext.MaxPoint.X - ext.MinPoint.X;
                height = ext.MaxPoint.Y - ext.MinPoint.Y;
            }
            catch (GeometryException) { width = 0.0; height = 0.0; }
            // The width is at least 0.75 of the text height per character, so missing or tiny
            // extents still give a usable box.
            width = Math.Max(width, Math.Max(1, (text.TextString ?? "").Length) * text.Height * 0.75);
            height = Math.Max(height, text.Height);
            return new PlanLabelItem
            {
                Id = text.ObjectId,
                Preferred = text.HorizontalMode == TextHorizontalMode.TextLeft &&
                            text.VerticalMode == TextVerticalMode.TextBase ? text.Position : text.AlignmentPoint,
                Width = width, Height = height, TextHeight = text.Height
            };
        }

        private static LabelRect RectFromText(DBText text)
        {
            // Every box is padded by 12% of the text height on each side, so neighbouring labels
            // keep a small gap.
            double pad = 0.12 * text.Height;
            try
            {
                Extents3d e = text.GeometricExtents;
                return new LabelRect
                {
                    MinX = e.MinPoint.X - pad, MinY = e.MinPoint.Y - pad,
                    MaxX = e.MaxPoint.X + pad, MaxY = e.MaxPoint.Y + pad
                };
            }
            catch (GeometryException)
            {
                // When extents cannot be computed, a box is estimated around the anchor point
                // instead.
                PlanLabelItem item = ReadPlanLabel(text);
                return RectAt(item, item.Preferred);
            }
        }

        private static LabelRect RectAt(PlanLabelItem item, Point3d center)
        {
            double pad = 0.12 * item.TextHeight;
            return new LabelRect
            {
                MinX = center.X - item.Width * 0.5 - pad, MinY = center.Y - item.Height * 0.5 - pad,
                MaxX = center.X + item.Width * 0.5 + pad, MaxY = center.Y + item.Height * 0.5 + pad
            };
        }

        private static bool RectsOverlap(LabelRect a, LabelRect b)
        {
            // The comparisons are strict, so boxes that only touch along an edge do not count as
            // overlapping.
            return a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;
        }

        /// <summary>
        /// Brings an angle into the range [0, 2π]; an exact 2π is left unchanged.
        /// </summary>
        private static double NormalizePileAngle(double angle)
        {
            while (angle < 0.0) angle += 2.0 * Math.PI;
            while (angle > 2.0 * Math.PI) angle -= 2.0 * Math.PI;
            return angle;
        }

        internal static void EnsureRegApp(Transaction tr, Database db, string name)
        {
            // The table is upgraded to write only when a record has to be added.
            var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(name)) return;
            table.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = name };
            table.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        private static ObjectId GetTextStyle(Transaction tr, Database db, string name)
        {
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // A missing style gives ObjectId.Null, and callers then leave the text on its default
            // style.
            return table.Has(name) ? table[name] : ObjectId.Null;
        }

        private static void EnsureLayer(Transaction tr, Database db, string name, short color)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The colour is used only when the layer is created; an existing layer keeps its
            // settings.
            if (table.Has(name)) return;
            table.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
            table.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }
    }
}
