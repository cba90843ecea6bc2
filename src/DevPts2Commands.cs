/*
 * Measures how far surveyed POINT entities lie from the centres of design elements, split into a
 * component along a picked building axis and one across it, and draws each result as a labelled
 * two-arrow block. Run drives the sequence: axis pick, design selection and centre extraction,
 * settings load, survey-point selection, then one write transaction that matches every point to
 * its nearest centre and calls InsertTwoMarks. InsertTwoMarks wraps BeginMark, two DrawAxisArrow
 * calls and EndMark, so each point's arrows and labels share one anonymous-looking block
 * definition. Drawing units are treated as metres: offsets are multiplied by 1000 to compare with
 * millimetre tolerances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    // Точки исполнительной съёмки: ОТКЛОНЕНИЯ центров элементов проекта (круги/блоки/квадраты)
    // по ДВУМ осям здания - вдоль оси и поперёк оси, ММ.
    public class DevPts2Commands
    {
        public const string HelpDescription = "Отклонения центров (круг/блок/квадрат) от проекта по двум осям здания";
        public const string HelpCommands = "DEVPTS2, ОТКЛ2";

        /// <summary>
        /// These remembered values start with defaults but Run overwrites all three from
        /// DeviationSettings before any of them is used.
        /// </summary>
        private static double _lastTolMm = 20;
        private static string _lastUnits = "ММ";
        private static double _lastTxtH = 0.3;
        private const short LayerColorIndex = 7;    // цвет слоя при создании
        /// <summary>
        /// The null-conditional call makes a missing editor a silent no-op.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: Отклонения центров (круг/блок/квадрат) от проекта по двум осям здания. Команды: DEVPTS2, ОТКЛ2");
        }
        /// <summary>
        /// Read from DeviationSettings on each access, so a settings change applies to the next run
        /// without a restart.
        /// </summary>
        private static string LayerName => DeviationSettings.CentersLayer;

        [CommandMethod("DEVPTS2")]
        [CommandMethod("ОТКЛ2")]
        [CommandMethod("ОТКЛПООСЯМ")]
        [CommandMethod("AXISDEVIATIONS")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Styles are ensured before any prompt, so they exist even when the user later
            // cancels.
            zenroZoStyles.EnsureAll(db);

            Vector2d axisDir;
            if (!GetAxisDirection(ed, out axisDir))
            {
                ed.WriteMessage("\nВыполнение отменено.");
                return;
            }
            // Rotating the unit axis 90° counter-clockwise gives the cross-axis unit vector; both
            // stay unit length, so dot products below are true distances.
            Vector2d normalDir = new Vector2d(-axisDir.Y, axisDir.X);

            List<ObjectId> projIds = SelectSet(ed, db, "Выберите проектные элементы (круги/блоки/квадраты)",
                new[] { "CIRCLE", "INSERT", "LWPOLYLINE" });
            if (projIds == null || projIds.Count == 0)
            {
                ed.WriteMessage("\nЭлементы не выбраны. Выход.");
                return;
            }
            List<Point3d> projCenters;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Entities with no resolvable centre (open polylines, polylines under three
                // vertices, other types) are dropped here, so the centre list may be shorter than
                // the selection.
                projCenters = projIds.Select(id => GetCenter(tr, id)).Where(p => p.HasValue).Select(p => p.Value).ToList();
                tr.Commit();
            }
            if (projCenters.Count == 0)
            {
                ed.WriteMessage("\nНи у одного элемента не удалось определить центр. Выход.");
                return;
            }

            // Settings are loaded only after design centres are known, so the printed summary
            // reflects the values actually used for this run.
            DeviationSettings.EnsureLoaded();
            _lastUnits = DeviationSettings.Units;
            double unitMult = DeviationSettings.UnitMult;
            _lastTolMm = DeviationSettings.CentersTolMm;
            _lastTxtH = DeviationSettings.CentersTxtH;
            ed.WriteMessage($"\n[ОТКЛ2] Настройки: единицы {_lastUnits}, допуск {_lastTolMm:0.###} мм, высота текста {_lastTxtH:0.###}, слой {LayerName} (менять - кнопка \"Настройки\").");

            List<ObjectId> pointIds = SelectSet(ed, db, "Выберите точки исполнительной съёмки (POINT)", new[] { "POINT" });
            if (pointIds == null || pointIds.Count == 0)
            {
                ed.WriteMessage("\nТочки не выбраны. Выход.");
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, db, LayerName, LayerColorIndex);
                // Marks go into the current space, which may be a layout rather than model space.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId textStyleId = GetTextStyleId(tr, db, "ГОСТ");

                ProjectData.PurgeMarks(tr, db);   // предыдущие метки очищаем
                int processed = 0;
                foreach (ObjectId pointId in pointIds)
                {
                    // The per-item pick mode does not filter by type, so non-point entities can
                    // arrive here and are skipped by the null check.
                    DBPoint pt = tr.GetObject(pointId, OpenMode.ForRead) as DBPoint;
                    if (pt == null) continue;
                    Point3d surveyed = pt.Position;
                    // Linear nearest-centre scan; on equal distances the first centre in selection
                    // order wins because the comparison is strict.
                    Point3d nearest = projCenters[0];
                    double minD = double.MaxValue;
                    foreach (Point3d c in projCenters)
                    {
                        double d = Dist2D(c, surveyed);
                        if (d < minD) { minD = d; nearest = c; }
                    }
                    // Example with axis (1,0): survey (10.012, 5.000), centre (10.000, 5.025)
                    // gives diff (0.012, -0.025), so d1M = 0.012 (12 mm along) and d2M = -0.025
                    // (25 mm across).
                    Vector2d diff = new Vector2d(surveyed.X - nearest.X, surveyed.Y - nearest.Y);
                    double d1M = diff.DotProduct(axisDir);
                    double d2M = diff.DotProduct(normalDir);
                    InsertTwoMarks(tr, space, nearest, axisDir, normalDir, d1M, d2M, _lastTolMm,
                                   unitMult, LayerName, _lastTxtH, textStyleId, ProjectData.PointName(tr, db, surveyed));
                    processed++;
                }
                tr.Commit();
                ed.WriteMessage($"\n[ОТКЛ2] Обработано точек: {processed}.");
            }
        }

        /// <summary>
        /// Loops until the user picks a usable line or polyline, or cancels; the (1,0) default is
        /// left in dir only when false is returned.
        /// </summary>
        private static bool GetAxisDirection(Editor ed, out Vector2d dir)
        {
            dir = new Vector2d(1, 0); // запасной вариант - ось ОХ
            while (true)
            {
                PromptEntityOptions opts = new PromptEntityOptions("\nУкажите ось здания (отрезок или полилинию), Enter - отмена: ");
                PromptEntityResult res = ed.GetEntity(opts);
                if (res.Status != PromptStatus.OK)
                    return false;

                using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
                {
                    Entity ent = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Entity;
                    double ax = 0, ay = 0;
                    bool found = false;

                    if (ent is Line line)
                    {
                        ax = line.EndPoint.X - line.StartPoint.X;
                        ay = line.EndPoint.Y - line.StartPoint.Y;
                        // A zero-length line is rejected so GetNormal is never called on a null
                        // vector.
                        found = Math.Abs(ax) + Math.Abs(ay) > 1e-9;
                    }
                    else if (ent is Polyline pl)
                    {
                        int n = pl.NumberOfVertices;
                        // A closed polyline has one extra segment from the last vertex back to the
                        // first, reached below via the modulo index.
                        int segCount = pl.Closed ? n : n - 1;
                        Point3d pick = res.PickedPoint;
                        double best = double.MaxValue;
                        for (int i = 0; i < segCount; i++)
                        {
                            // Arc segments are skipped, so a polyline made only of arcs is refused
                            // and the prompt repeats.
                            if (pl.GetSegmentType(i) != SegmentType.Line)
                                continue;
                            Point2d a = pl.GetPoint2dAt(i);
                            Point2d b = pl.GetPoint2dAt((i + 1) % n);
                            double dx0 = b.X - a.X;
                            double dy0 = b.Y - a.Y;
                            double len2 = dx0 * dx0 + dy0 * dy0;
                            if (len2 < 1e-12)
                                continue;
                            // Projects the pick point onto the segment; clamping t to 0..1
                            // measures distance to the segment itself rather than its infinite
                            // line, so the straight segment nearest the click defines the axis.
                            double t = ((pick.X - a.X) * dx0 + (pick.Y - a.Y) * dy0) / len2;
                            t = Math.Max(0, Math.Min(1, t));
                            double cx = a.X + t * dx0;
                            double cy = a.Y + t * dy0;
                            double d2 = (cx - pick.X) * (cx - pick.X) + (cy - pick.Y) * (cy - pick.Y);
                            if (d2 < best)
                            {
                                best = d2;
                                ax = dx0;
                                ay = dy0;
                                found = true;
                            }
                        }
                    }
                    tr.Commit();

                    if (found)
                    {
                        // The segment's own direction is kept, so the axis sign follows vertex or
                        // start-to-end order and decides which deviations come out positive.
                        dir = new Vector2d(ax, ay).GetNormal();
                        return true;
                    }
                }
                ed.WriteMessage("\nНужен отрезок или полилиния с прямым сегментом. Повторите выбор.");
            }
        }

        /// <summary>
        /// Circles yield their centre and block references their insertion point; a closed polyline
        /// yields the plain average of its vertices, which is the true centre for a square, e.g.
        /// (0,0),(2,0),(2,2),(0,2) gives (1,1).
        /// </summary>
        private static Point3d? GetCenter(Transaction tr, ObjectId id)
        {
            object ent = tr.GetObject(id, OpenMode.ForRead);
            switch (ent)
            {
                case Circle c: return c.Center;
                case BlockReference br: return br.Position;
                case Polyline pl when pl.Closed:
                    int n = pl.NumberOfVertices;
                    if (n < 3) return null;
                    double sx = 0, sy = 0;
                    for (int i = 0; i < n; i++)
                    {
                        Point2d p = pl.GetPoint2dAt(i);
                        sx += p.X;
                        sy += p.Y;
                    }
                    // Z is forced to 0 here, while circle and block centres keep their own
                    // elevation; only X and Y are used downstream.
                    return new Point3d(sx / n, sy / n, 0);
                default:
                    return null;
            }
        }

        private static List<ObjectId> SelectSet(Editor ed, Database db, string promptMsg, string[] typeFilter)
        {
            // Automatic selection from settings bypasses every prompt when it succeeds.
            if (DeviationSettings.TryAutoSelect(ed, typeFilter, out var autoIds)) return autoIds;
            PromptKeywordOptions pko = new PromptKeywordOptions($"\n{promptMsg} [поСлою/наЭкране/поШтучно] <поСлою>: ");
            pko.Keywords.Add("поСлою");
            pko.Keywords.Add("наЭкране");
            pko.Keywords.Add("поШтучно");
            pko.Keywords.Default = "поСлою";
            pko.AllowNone = true;
            PromptResult pkr = ed.GetKeywords(pko);
            // AllowNone lets a bare Enter return a non-OK status, which falls back to the layer
            // mode, the same as the declared default.
            string mode = pkr.Status == PromptStatus.OK && pkr.StringResult != null ? pkr.StringResult : "поСлою";
            // A comma-separated value in a DXF selection filter matches any listed type (and
            // below, any listed layer).
            string typeStr = string.Join(",", typeFilter);

            if (mode == "поСлою")
            {
                List<string> layers = zenroZoDialogs.ChooseLayersDialog(db, null, "Выбор слоёв");
                if (layers == null || layers.Count == 0)
                {
                    ed.WriteMessage("\nСлои не выбраны.");
                    return null;
                }
                string layerStr = string.Join(",", layers);
                TypedValue[] filterList = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, typeStr),
                    new TypedValue((int)DxfCode.LayerName, layerStr)
                };
                PromptSelectionResult all = ed.SelectAll(new SelectionFilter(filterList));
                if (all.Status != PromptStatus.OK)
                    return null;
                // SelectAll searches the whole drawing, not only the visible screen.
                return all.Value.GetObjectIds().ToList();
            }
            if (mode == "наЭкране")
            {
                PromptSelectionOptions pso = new PromptSelectionOptions
                {
                    MessageForAdding = $"\n{promptMsg} (укажите на экране, можно несколько объектов, Enter - завершить): "
                };
                TypedValue[] filterList = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, typeStr)
                };
                PromptSelectionResult pick = ed.GetSelection(pso, new SelectionFilter(filterList));
                if (pick.Status != PromptStatus.OK)
                    return null;
                return pick.Value.GetObjectIds().ToList();
            }
            else
            {
                List<ObjectId> ids = new List<ObjectId>();
                PromptEntityOptions peo = new PromptEntityOptions($"\n{promptMsg} (по одному, Enter - завершить): ");
                while (true)
                {
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK)
                        break;
                    ids.Add(per.ObjectId);
                }
                // Null rather than an empty list signals nothing picked, matching the other modes
                // so callers test one condition.
                return ids.Count > 0 ? ids : null;
            }
        }

        private static BlockTableRecord BeginMark(Database db, Transaction tr, string prefix)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // Twelve hex characters of a fresh GUID make the definition name unique per mark, so
            // repeated runs never collide on block names.
            string name = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            BlockTableRecord markDef = new BlockTableRecord { Name = name };
            bt.Add(markDef);
            tr.AddNewlyCreatedDBObject(markDef, true);
            return markDef;
        }
        private static ObjectId EndMark(Transaction tr, BlockTableRecord space, BlockTableRecord markDef, string layer)
        {
            bool any = false;
            // Only checks whether the definition holds at least one entity, without walking the
            // rest.
            foreach (ObjectId _ in markDef) { any = true; break; }
            if (!any)
            {
                // An empty definition is erased instead of being referenced; the caller then
                // receives ObjectId.Null.
                markDef.Erase();
                return ObjectId.Null;
            }
            // Arrow geometry is built in world coordinates inside the definition, so inserting at
            // the origin with no rotation or scale places it exactly where it was drawn.
            BlockReference br = new BlockReference(Point3d.Origin, markDef.ObjectId) { Layer = layer };
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            return br.ObjectId;
        }

        // две стрелки (вдоль и поперёк оси) с подписями - одним блоком
        private static void InsertTwoMarks(Transaction tr, BlockTableRecord ms, Point3d center,
            Vector2d axisDir1, Vector2d axisDir2, double d1M, double d2M, double tolMm, double unitMult, string layer, double txtH, ObjectId textStyleId, string pointName = "")
        {
            BlockTableRecord markDef = BeginMark(ms.Database, tr, "DEVPTS2");
            DrawAxisArrow(tr, markDef, center, axisDir1, d1M, tolMm, unitMult, layer, txtH, textStyleId);
            DrawAxisArrow(tr, markDef, center, axisDir2, d2M, tolMm, unitMult, layer, txtH, textStyleId);
            ObjectId markId = EndMark(tr, ms, markDef, layer);
            // Both magnitudes go in as absolute millimetres; the mark counts as out of tolerance
            // when either exceeds the limit strictly, so a value equal to the tolerance passes.
            ProjectData.AddMark(tr, markId, "axes", pointName,
                new[] { Math.Abs(d1M) * 1000, Math.Abs(d2M) * 1000 },
                tolMm, Math.Abs(d1M) * 1000 > tolMm || Math.Abs(d2M) * 1000 > tolMm);
        }

        // стрелка в сторону отклонения + подпись
        private static void DrawAxisArrow(Transaction tr, BlockTableRecord markDef, Point3d center,
            Vector2d axisDir, double deviationDu, double tolMm, double unitMult, string layer, double txtH, ObjectId textStyleId)
        {
            double devMm = Math.Abs(deviationDu) * 1000.0;
            // Over-tolerance arrows get colour 1; otherwise 256 means ByLayer, so they take the
            // layer colour.
            short arrowColor = (short)(devMm > tolMm ? 1 : 256);
            // The sign flips the drawing direction so each arrow points the way the survey point
            // is displaced; zero is treated as positive.
            double s = deviationDu >= 0 ? 1 : -1;
            // Example: axis (0,1) with a negative deviation gives direction (0,-1), atan2 = -π/2,
            // normalised to 3π/2.
            double ang = NormalizeAngle(Math.Atan2(axisDir.Y * s, axisDir.X * s));
            // точка в системе объекта (ось вдоль x, «наружу» — +y) -> мир
            Point3d L2W(double x, double y)
            {
                double wx = center.X + (x * Math.Cos(ang) - y * Math.Sin(ang));
                double wy = center.Y + (x * Math.Sin(ang) + y * Math.Cos(ang));
                return new Point3d(wx, wy, 0);
            }
            // Angles in roughly (90°, 270°] would render text upside down, so the label is turned
            // by 180° to stay readable.
            bool flipText = ang > Math.PI / 2 + 1e-6 && ang <= 3 * Math.PI / 2 + 1e-6;
            double anno = flipText ? NormalizeAngle(ang + Math.PI) : ang;
            double arrowLen = 2.0 * txtH;
            double textSlot = 1.5 * txtH;
            // With txtH 0.3: arrowLen 0.6, textSlot 0.45, halfSlot ≈ 0.0794, so the head base is
            // about 0.159 wide and the tip sits 1.05 from the centre.
            double halfSlot = textSlot * 0.17633;
            Point3d tail = L2W(0, 0);
            Point3d notch = L2W(arrowLen, 0);
            Point3d head = L2W(arrowLen + textSlot, 0);
            bool behind = DeviationSettings.LabelBehindArrow;
            double k = DeviationSettings.LabelOffsetK;
            // In a flipped label the text's upward side is local -y, so the negated offset keeps
            // the label on its reading-top side of the arrow.
            Point3d textPos = behind ? L2W(arrowLen + textSlot + k * txtH, 0)
                : (flipText ? L2W(arrowLen + 0.5 * textSlot, -k * txtH) : L2W(arrowLen + 0.5 * textSlot, k * txtH));
            // незамкнутая полилиния: линия + наконечник через ширину сегмента
            using (Polyline pl = new Polyline())
            {
                pl.AddVertexAt(0, new Point2d(tail.X, tail.Y), 0.0, 0, 0);
                pl.AddVertexAt(1, new Point2d(notch.X, notch.Y), 0.0, 0, 0);
                pl.AddVertexAt(2, new Point2d(head.X, head.Y), 0.0, 0, 0);
                pl.SetStartWidthAt(0, 0); pl.SetEndWidthAt(0, 0);
                // The second segment tapers from full width to zero, which draws the arrowhead
                // without a separate hatch or solid.
                pl.SetStartWidthAt(1, 2 * halfSlot); pl.SetEndWidthAt(1, 0);
                pl.ColorIndex = (int)arrowColor; pl.Layer = layer;
                markDef.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
            // подпись
            string txt = Math.Round(devMm * unitMult, MidpointRounding.AwayFromZero).ToString("F0");
            DBText txtEnt = new DBText
            {
                Position = textPos,
                Height = txtH,
                TextString = txt,
                Rotation = anno,
                ColorIndex = (int)arrowColor,
                Layer = layer
            };
            // A null style id leaves the database's current text style on the label.
            if (textStyleId != ObjectId.Null) txtEnt.TextStyleId = textStyleId;
            markDef.AppendEntity(txtEnt);
            tr.AddNewlyCreatedDBObject(txtEnt, true);
            // за стрелкой - выравнивание по краю, иначе - по центру над/под стрелкой
            if (behind)
            {
                txtEnt.HorizontalMode = flipText ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                txtEnt.VerticalMode = TextVerticalMode.TextVerticalMid;
            }
            else
            {
                txtEnt.HorizontalMode = TextHorizontalMode.TextCenter;
                txtEnt.VerticalMode = TextVerticalMode.TextVerticalMid;
            }
            // With any non-default justification the alignment point, not Position, anchors the
            // text, so it is set to the same computed spot.
            txtEnt.AlignmentPoint = textPos;
        }

        /// <summary>
        /// Maps into [0, 2π]; exactly 2π is left unchanged since only values strictly above it are
        /// reduced.
        /// </summary>
        private static double NormalizeAngle(double ang)
        {
            while (ang < 0) ang += 2 * Math.PI;
            while (ang > 2 * Math.PI) ang -= 2 * Math.PI;
            return ang;
        }
        /// <summary>
        /// Elevation is ignored so points and centres at different Z still match by plan position.
        /// </summary>
        private static double Dist2D(Point3d a, Point3d b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        // Стиль текста ГОСТ для подписей.
        // Если стиля НЕТ — НИЧЕГО не создаём: подпись останется
        // со стилем Standard.
        private static ObjectId GetTextStyleId(Transaction tr, Database db, string styleName)
        {
            TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (!tst.Has(styleName))
                return ObjectId.Null;
            return tst[styleName];
        }

        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            // The table is opened for read and upgraded only when a layer must be added; an
            // existing layer keeps its current colour.
            LayerTable tbl = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (tbl.Has(name))
                return;
            tbl.UpgradeOpen();
            LayerTableRecord newLayer = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex) };
            tbl.Add(newLayer);
            tr.AddNewlyCreatedDBObject(newLayer, true);
        }

        /// <summary>
        /// Any non-OK result, including a bare Enter allowed by AllowNone or a cancel, returns the
        /// supplied default instead of failing.
        /// </summary>
        private static double GetDoubleDefault(Editor ed, string msg, double def)
        {
            PromptDoubleOptions pdo = new PromptDoubleOptions(msg) { AllowNone = true };
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status != PromptStatus.OK)
                return def;
            return pdr.Value;
        }
    }
}
