/*
 * Adds AutoCAD commands that label dimensions as a fraction: in dimension text, "<>" stands for
 * the measured length and "\X" moves whatever follows it below the dimension line. Run asks for a
 * mode and passes control to one of two paths. RunAxis draws a new aligned dimension from an axis
 * to each selected survey point and writes the design offset above it. RunProject takes existing
 * linear dimensions, looks for survey points near both ends, and writes the surveyed span below.
 * RunPodgon builds the same kind of label, with the second value equal to the design length plus a
 * random offset inside a tolerance. Every path first requires the "GEO 0.000" style, and the
 * chosen layers and search radius stay in static fields for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    /// <summary>
    /// Размеры проект/факт:
    /// РАЗМЕРФАКТ / DEVDIM - размер дробью: проект над линией, факт под ней.
    ///   Режим "Ось":    ось + проектная линия + точки съёмки; для каждой точки
    ///                  ставится размер в размерном стиле "GEO 0.000".
    ///   Режим "Проект": выбираются готовые проектные размеры, точки съёмки - слоями.
    /// </summary>
    public static class DimFactCommands
    {
        public const string CmdDevDim = "DEVDIM";
        public const string HelpDescription = "Размеры факт/проект: размер дробью - проект над линией, факт под ней (по оси и точкам съёмки или по готовым проектным размерам)";
        public const string HelpCommands = "РАЗМЕРФАКТ / DEVDIM";

        /// <summary>
        /// Every path checks for this style before it asks for any input, and every dimension these
        /// commands create or change is assigned to it.
        /// </summary>
        internal const string DimStyleName = "GEO 0.000";

        // слои точек последнего запуска (в рамках сессии)
        private static List<string> _ptLayers;
        /// <summary>
        /// Search radius in drawing units, inclusive. A value the user enters replaces this default
        /// and is offered as the default on the next run.
        /// </summary>
        private static double _searchR = 0.30;

        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription +
                ". Команды: " + HelpCommands);
        }

        [CommandMethod("РАЗМЕРФАКТ")]
        [CommandMethod("DEVDIM")]
        [CommandMethod("FACTDIMS")]
        public static void Run()
        {
            // With no active document the command exits without a message.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // AskMode returns the Russian display keyword, so the comparison below must use "Ось"
            // and not the global name "Axis".
            string mode = AskMode(ed, "\nРазмеры факт/проект");
            if (mode == null) return;
            try
            {
                if (mode == "Ось")
                    RunAxis(ed, db);
                else
                    RunProject(ed, db);
            }
            catch (System.Exception e)
            {
                // The exception's type and message are reported on the command line instead of
                // propagating into AutoCAD.
                ed.WriteMessage("\n[DEVDIM] ОШИБКА: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns "Ось" when the user presses Enter or picks Axis, "Проект" for Project, and null
        /// on cancel. The global keyword names are mapped back to the display strings the callers
        /// compare against.
        /// </summary>
        internal static string AskMode(Editor ed, string title)
        {
            var kw = new PromptKeywordOptions(
                title + ": от оси или по готовым проектным размерам [Ось/Проект] <Ось>: ")
            {
                AllowNone = true
            };
            kw.AppendKeywordsToMessage = false;
            kw.Keywords.Add("Axis", "Ось", "Ось");
            kw.Keywords.Add("Project", "Проект", "Проект");
            kw.Keywords.Default = "Axis";
            PromptResult pr = ed.GetKeywords(kw);
            if (pr.Status == PromptStatus.None) return "Ось";
            if (pr.Status != PromptStatus.OK) return null;
            return pr.StringResult == "Project" ? "Проект" : "Ось";
        }

        // ------------------- режим "Ось" -------------------

        private static void RunAxis(Editor ed, Database db)
        {
            // Checked before any prompt, so the user is not asked to pick objects when the style
            // is missing.
            if (!HasGeoStyle(db, ed)) return;

            ObjectId axId = PickCurve(ed, "\nУкажите ось: ");
            if (axId.IsNull) return;
            ObjectId projId = PickCurve(ed, "\nУкажите проектную линию: ");
            if (projId.IsNull) return;

            var sel = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nВыберите точки съёмки (POINT), Enter - завершить: "
            }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") }));
            if (sel.Status != PromptStatus.OK) return;

            int count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Looked up again inside the transaction that creates the dimensions, because the
                // id is needed here.
                ObjectId styleId = GeoStyle(tr, db, ed);
                if (styleId.IsNull) return;
                var axis = (Curve)tr.GetObject(axId, OpenMode.ForRead);
                var proj = (Curve)tr.GetObject(projId, OpenMode.ForRead);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                foreach (ObjectId pid in sel.Value.GetObjectIds())
                {
                    var dbp = (DBPoint)tr.GetObject(pid, OpenMode.ForRead);
                    // Z is dropped here and in every helper, so all distances are measured in
                    // plan.
                    Point3d p = Flat(dbp.Position);
                    Point3d foot = FootOnAxis(axis, p);           // основание перпендикуляра на ось
                    Point3d projPt = Flat(proj.GetClosestPointTo(p, false)); // проектная линия
                    // The design value is the distance from the nearest point on the design line
                    // to its own foot on the axis. For example, with the axis on the X axis, a
                    // survey point at (5,2) and the design line y=1.5, projPt is (5,1.5), its foot
                    // is (5,0) and proj_m is 1.5.
                    double proj_m = projPt.DistanceTo(FootOnAxis(axis, projPt));

                    // The dimension runs from the foot to the survey point, so its measured value
                    // "<>" is the actual offset, and that value goes under the line.
                    AlignedDimension d = AddDim(tr, db, space, foot, p, styleId);
                    d.DimensionText = Fmt(d, proj_m) + @"\X<>";   // проект над чертой, факт под ней
                    count++;
                }
                tr.Commit();
            }
            ed.WriteMessage($"\n[DEVDIM] Поставлено размеров: {count}.");
        }

        // ------------------- режим "Проект" -------------------

        private static void RunProject(Editor ed, Database db)
        {
            if (!HasGeoStyle(db, ed)) return;

            List<ObjectId> dims = PickDims(ed);
            if (dims == null) return;

            // Previously chosen layers are passed in as the starting selection. They are stored
            // only after a non-empty choice.
            List<string> layers = zenroZoDialogs.ChooseLayersDialog(db, _ptLayers, "Слой точек съёмки");
            if (layers == null || layers.Count == 0)
            {
                ed.WriteMessage("\nСлой не выбран.");
                return;
            }
            _ptLayers = layers;

            var rr = ed.GetDistance(new PromptDistanceOptions(
                "\nРадиус поиска точки съёмки у конца размера <" +
                _searchR.ToString("0.###", CultureInfo.InvariantCulture) + ">: ")
            {
                AllowNone = true,
                AllowNegative = false,
                AllowZero = false
            });
            // OK stores the new radius, Enter keeps the stored one, and any other status, such as
            // cancel, ends the command.
            if (rr.Status == PromptStatus.OK) _searchR = rr.Value;
            else if (rr.Status != PromptStatus.None) return;

            var selp = ed.SelectAll(new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "POINT"),
                new TypedValue((int)DxfCode.LayerName, string.Join(",", layers))
            }));
            if (selp.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nНа выбранных слоях нет точек (POINT).");
                return;
            }

            // skipN counts both non-linear dimensions and dimensions with no nearby points. fallN
            // counts dimensions that are still written, so it is a part of doneN.
            int doneN = 0, fallN = 0, skipN = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ObjectId styleId = GeoStyle(tr, db, ed);
                if (styleId.IsNull) return;

                var pts = selp.Value.GetObjectIds()
                    .Select(id => Flat(((DBPoint)tr.GetObject(id, OpenMode.ForRead)).Position)).ToList();

                foreach (ObjectId did in dims)
                {
                    var dim = (Dimension)tr.GetObject(did, OpenMode.ForWrite);
                    if (!DimGeom(dim, out Point3d p1, out Point3d p2, out Vector3d dir))
                    {
                        skipN++;                 // не линейный размер - оставляем как есть
                        continue;
                    }

                    // Each end looks for its own nearest point, so both ends can settle on the
                    // same point when the radius covers both.
                    Point3d? n1 = Nearest(pts, p1, _searchR);
                    Point3d? n2 = Nearest(pts, p2, _searchR);
                    if (n1 == null && n2 == null)
                    {
                        skipN++;                 // нет данных - размер не трогаем
                        continue;
                    }
                    if (n1 == null || n2 == null) fallN++;

                    // Only the component of the span along the dimension direction counts, and a
                    // missing end falls back to its extension-line point. Example: p1=(0,0),
                    // p2=(10,0), dir=(1,0), n1=(0.05,0.1), n2 not found, so (10,0)-(0.05,0.1) =
                    // (9.95,-0.1) and fact = 9.95.
                    double fact = Math.Abs(((n2 ?? p2) - (n1 ?? p1)).DotProduct(dir));
                    dim.DimensionStyle = styleId;                  // единый вид - размерный стиль GEO
                    // The order is the reverse of axis mode: here "<>" is the design length above
                    // the line and the survey value is written below it.
                    dim.DimensionText = $"<>\\X{Fmt(dim, fact)}";  // проект над чертой, факт под ней
                    doneN++;
                }
                tr.Commit();
            }
            ed.WriteMessage($"\n[DEVDIM] Размеров с фактом: {doneN}" +
                (fallN > 0 ? $" (у {fallN} точка найдена только у одного конца - второй взят проектным)" : "") +
                (skipN > 0 ? $"; пропущено (нет точек съёмки в радиусе): {skipN}" : "") + ".");
        }

        /// <summary>Размеры факт/проект со значением факта в пределах допуска.</summary>
        internal static void RunPodgon(Editor ed, Database db, string mode, double tolMm,
            Func<double, double, double> rand)
        {
            // tolMm is in millimetres and becomes drawing units at a thousandth per millimetre.
            // For example, 5 mm gives tol = 0.005.
            double tol = tolMm * 0.001;
            int doneN = 0;
            if (mode == "Проект")
            {
                List<ObjectId> dims = PickDims(ed);
                if (dims == null) return;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId styleId = GeoStyle(tr, db, ed);
                    if (styleId.IsNull) return;
                    foreach (ObjectId did in dims)
                    {
                        var dim = (Dimension)tr.GetObject(did, OpenMode.ForWrite);
                        // Non-linear dimensions are skipped silently and are not counted.
                        if (!DimGeom(dim, out _, out _, out _)) continue;
                        // rand is called with the bounds -tol and +tol, and its result is added to
                        // the measured length.
                        double span = dim.Measurement + rand(-tol, tol);
                        dim.DimensionStyle = styleId;
                        dim.DimensionText = "<>" + @"\X" + Fmt(dim, span);
                        doneN++;
                    }
                    tr.Commit();
                }
            }
            else
            {
                // стиль проверяем до указания оси, как в остальных командах
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    if (GeoStyle(tr, db, ed).IsNull) return;
                    tr.Commit();
                }

                ObjectId axId = PickCurve(ed, "\nУкажите ось: ");
                if (axId.IsNull) return;
                // Each picked point gets its own transaction and commit, so dimensions already
                // placed remain when the user later presses Enter or cancels.
                while (true)
                {
                    var pp = ed.GetPoint(new PromptPointOptions(
                        "\nУкажите точку на проекте (Enter - завершить): ")
                    {
                        AllowNone = true
                    });
                    if (pp.Status != PromptStatus.OK) break;
                    // The picked point comes in UCS coordinates and is converted to WCS before the
                    // axis math.
                    Point3d wcs = pp.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    wcs = Flat(wcs);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var axis = (Curve)tr.GetObject(axId, OpenMode.ForRead);
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        Point3d foot = FootOnAxis(axis, wcs);
                        // A point lying on the axis would give a zero-length dimension. The
                        // continue leaves the transaction uncommitted, so nothing is added for
                        // that point.
                        if (foot.DistanceTo(wcs) < 1e-9)
                        {
                            ed.WriteMessage("\nТочка на оси - размер нулевой.");
                            continue;
                        }
                        AlignedDimension d = AddDim(tr, db, space, foot, wcs, GeoStyle(tr, db, ed));
                        double span = foot.DistanceTo(wcs) + rand(-tol, tol);
                        d.DimensionText = "<>" + @"\X" + Fmt(d, span);
                        tr.Commit();
                        doneN++;
                    }
                }
            }
            ed.WriteMessage($"\n[GEOPODGON] Размеров факт/проект: {doneN} (допуск +-{tolMm:0.#} мм).");
        }

        // ------------------------ общие ------------------------

        private static ObjectId PickCurve(Editor ed, string msg)
        {
            var peo = new PromptEntityOptions(msg);
            peo.SetRejectMessage("\nНужна линия, полилиния или дуга.");
            // Passing false allows derived classes, so lines, polylines, arcs and any other Curve
            // are accepted.
            peo.AddAllowedClass(typeof(Curve), false);
            var r = ed.GetEntity(peo);
            return r.Status == PromptStatus.OK ? r.ObjectId : ObjectId.Null;
        }

        private static List<ObjectId> PickDims(Editor ed)
        {
            var r = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nВыберите проектные размеры (линейные/параллельные), Enter - завершить: "
            }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "DIMENSION") }));
            // Returns null on cancel or empty selection. Dimensions that are not linear pass this
            // filter and are rejected later by DimGeom.
            return r.Status == PromptStatus.OK ? r.Value.GetObjectIds().ToList() : null;
        }

        /// <summary>Точки выносных линий и направление размерной линии (RotatedDimension/AlignedDimension).</summary>
        private static bool DimGeom(Dimension dim, out Point3d p1, out Point3d p2, out Vector3d dir)
        {
            // The out values get defaults so they are assigned even when false is returned.
            p1 = p2 = Point3d.Origin;
            dir = Vector3d.XAxis;
            if (dim is RotatedDimension rd)
            {
                p1 = Flat(rd.XLine1Point);
                p2 = Flat(rd.XLine2Point);
                // A rotated dimension measures along its Rotation angle, which can differ from the
                // line between its extension points.
                dir = new Vector3d(Math.Cos(rd.Rotation), Math.Sin(rd.Rotation), 0);
                return true;
            }
            if (dim is AlignedDimension ad)
            {
                p1 = Flat(ad.XLine1Point);
                p2 = Flat(ad.XLine2Point);
                Vector3d v = p2 - p1;
                // Coincident extension points give no direction, so such a dimension is treated as
                // non-linear.
                if (v.Length < 1e-12) return false;
                dir = v.GetNormal();
                return true;
            }
            return false;
        }

        private static ObjectId GeoStyle(Transaction tr, Database db, Editor ed)
        {
            var dimTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            // Returns the style id, or null after telling the user how to create the style.
            if (dimTable.Has(DimStyleName)) return dimTable[DimStyleName];
            ed.WriteMessage($"\nВ чертеже нет размерного стиля \"{DimStyleName}\" - " +
                "нажмите кнопку zenroZo (команда ZENROZO) и повторите.");
            return ObjectId.Null;
        }

        private static bool HasGeoStyle(Database db, Editor ed)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                bool ok = !GeoStyle(tr, db, ed).IsNull;
                tr.Commit();
                return ok;
            }
        }

        private static AlignedDimension AddDim(Transaction tr, Database db, BlockTableRecord space,
            Point3d a, Point3d b, ObjectId styleId)
        {
            // The dimension line point is a itself, so the dimension line lies on the segment from
            // a to b. Empty text means the measured value is displayed.
            var d = new AlignedDimension(a, b, a, "", styleId);
            d.SetDatabaseDefaults(db);
            // The style is set again after SetDatabaseDefaults so that the style passed in is the
            // one kept.
            d.DimensionStyle = styleId;
            space.AppendEntity(d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        private static Point3d FootOnAxis(Curve axis, Point3d p)
        {
            // For a Line the closest point is searched with extension, so the foot may fall beyond
            // its endpoints. For other curves it stays on the curve.
            return Flat(axis.GetClosestPointTo(p, axis is Line));
        }

        private static Point3d? Nearest(List<Point3d> pts, Point3d p, double r)
        {
            Point3d? best = null;
            double d = r;
            foreach (var q in pts)
            {
                double dd = q.DistanceTo(p);
                // The comparison is inclusive and starts at the radius, so a point exactly at r
                // qualifies. On equal distances the later point wins, and null means none is
                // within r.
                if (dd <= d) { d = dd; best = q; }
            }
            return best;
        }

        private static Point3d Flat(Point3d p)
        {
            return new Point3d(p.X, p.Y, 0);
        }

        /// <summary>Текст размера с округлением до Dimdec и разделителем Dimdsep (без <> и \X).</summary>
        private static string Fmt(Dimension dim, double v)
        {
            // The precision is clamped to 0–8 decimals before it is used as an "F" format.
            int dec = Math.Max(0, Math.Min(8, dim.Dimdec));
            // The value is scaled by Dimlfac like the displayed measurement. Example: v=12.34567,
            // Dimlfac=1, Dimdec=3 gives "12.346".
            string s = System.Math.Round(v * dim.Dimlfac, dec).ToString("F" + dec, CultureInfo.InvariantCulture);
            // Rounding a tiny negative gives text such as "-0.000", which is turned into "0.000".
            if (s.StartsWith("-") && s.Trim('-', '0', '.') == "") s = s.Substring(1);
            char sep = dim.Dimdsep;
            // The invariant culture always writes '.', which is then swapped for the style's
            // separator. With ',' the example gives "12,346".
            if (sep != '\0' && sep != '.') s = s.Replace('.', sep);
            return s;
        }
    }
}
