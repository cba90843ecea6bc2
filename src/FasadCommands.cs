/*
 * Adds commands that label, next to a chosen wall line, how far each survey point lies off that
 * line in plan, as signed millimetres written on the vertical facade plane. Run drives one pass:
 * it asks for the wall Line, an observer point, the survey points and a text height. Then, in one
 * transaction, it builds a wall-aligned frame, saves it as a named UCS, and writes one coloured
 * label per usable point plus a two-line legend. Helpers handle prompting, layer and UCS records,
 * and text placement through the shared toWorld matrix. After the commit, a queued command string
 * restores that UCS and switches to its plan view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    public class FasadCommands
    {
        public const string HelpDescription = "Отклонение стены от вертикали. Фасад";
        public const string HelpCommands = "ФАССТЕНА, ИСПСХЕМА, DEVSCHEME";

        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: Отклонение стены от вертикали. Фасад. Команды: ФАССТЕНА, ИСПСХЕМА, DEVSCHEME");
        }

        /// <summary>
        /// All three command methods, and the two extra names on FasStenaCmd, start the same Run.
        /// </summary>
        [CommandMethod("DEVSCHEME")]
        public void DevSchemeCmd() => Run();

        [CommandMethod("ИСПСХЕМА")]
        public void IspshemaCmd() => Run();

        [CommandMethod("ФАССТЕНА")]
        [CommandMethod("ФАСАД")]
        [CommandMethod("FACADE")]
        public void FasStenaCmd() => Run();

        private void Run()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            var ed = doc.Editor;
            var db = doc.Database;
            zenroZoStyles.EnsureAll(db);

            // Both values are read before any change, and the finally block puts them back whether
            // Run returns on a cancelled prompt or an exception escapes.
            var oldOsMode = Convert.ToInt16(Application.GetSystemVariable("OSMODE"));
            var oldCmdEcho = Convert.ToInt16(Application.GetSystemVariable("CMDECHO"));

            Application.SetSystemVariable("CMDECHO", 0);

            try
            {
                var wallId = GetWallLine(ed);
                if (wallId == ObjectId.Null)
                {
                    ed.WriteMessage("\nВыполнение отменено.");
                    return;
                }

                var observerRes = ed.GetPoint("\nУкажите точку со стороны наблюдателя (откуда смотрят на стену): ");

                if (observerRes.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nВыполнение отменено.");
                    return;
                }

                var observer = observerRes.Value;
                var pointIds = PickPointsByLayerOrScreen(ed, db);

                if (pointIds == null || pointIds.Length == 0)
                {
                    ed.WriteMessage("\nВыполнение отменено.");
                    return;
                }

                // Any non-OK result, including a bare Enter, gives 0.5.
                var textHeight = GetDoubleDefault(ed, "\nВысота текста отклонений <0.5>: ", 0.5);

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var wallLine = (Line)tr.GetObject(wallId, OpenMode.ForRead);
                    var start = wallLine.StartPoint;
                    var end = wallLine.EndPoint;

                    double dx = end.X - start.X;
                    double dy = end.Y - start.Y;
                    // (cos, sin) is the unit direction from StartPoint to EndPoint; a zero-length
                    // line gives Atan2(0, 0) = 0, that is, the world X axis.
                    double baseAngle = Math.Atan2(dy, dx);

                    double cos = Math.Cos(baseAngle);
                    double sin = Math.Sin(baseAngle);

                    // perp is the left-hand normal of that direction and opposite is its mirror;
                    // for example, a wall along +X gives perp (0, 1) and opposite (0, -1).
                    var perp = new[] { -sin, cos };
                    var opposite = new[] { sin, -cos };

                    double ox = observer.X - start.X;
                    double oy = observer.Y - start.Y;

                    // side is the observer's offset along perp: positive means the observer stands
                    // to the left, so normal is perp and points toward them; an observer exactly
                    // on the line (side 0) gets opposite.
                    double side = ox * perp[0] + oy * perp[1];

                    double[] normal = side > 0 ? perp : opposite;

                    var localX = new Vector3d(cos, sin, 0);
                    var z = Vector3d.ZAxis;

                    // For the unflipped axis, localX × Z equals opposite, so this test flips
                    // localX exactly when normal is perp; in both cases localY = localX × Z ends
                    // up equal to normal, and localX runs left to right as the observer sees the
                    // wall.
                    if (localX.CrossProduct(z).DotProduct(new Vector3d(normal[0], normal[1], 0)) < 0)
                    {
                        localX = -localX;
                    }

                    var localY = localX.CrossProduct(z);

                    // The UCS has X along the wall and Y straight up, so its own Z is localY, and
                    // the queued PLAN view looks at the facade from the observer's side.
                    CreateOrUpdateUcs(tr, db, "ФАССТЕНА", start, localX, z);

                    // Maps local (u, v) to start at elevation 0 + u·localX + v·Z, where u is
                    // distance along the wall and v is elevation. Labels are built in these
                    // coordinates and then moved.
                    var toWorld = Matrix3d.AlignCoordinateSystem(
                        Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                        new Point3d(start.X, start.Y, 0), localX, z, localY);

                    var layer = "Отклонения_стены";
                    // EnsureLayer leaves an existing layer as it is, so colour 7 applies only when
                    // the layer is first created.
                    EnsureLayer(tr, db, layer, 7);

                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    int count = 0;
                    double minZ = double.MaxValue;

                    // Each id yields at most one label; an entity picked twice in one-by-one mode
                    // is labelled twice, while entities with no usable point are neither labelled
                    // nor counted.
                    foreach (var id in pointIds)
                    {
                        if (id == wallId)
                        {
                            continue;
                        }

                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        var p = GetEntityPoint(ent);

                        if (p == null)
                        {
                            continue;
                        }

                        var point = p.Value;
                        count++;

                        // minZ is the lowest elevation among counted points and anchors the legend
                        // below them.
                        if (point.Z < minZ)
                        {
                            minZ = point.Z;
                        }

                        double px = point.X - start.X;
                        double py = point.Y - start.Y;

                        // along is the signed distance from start along the wall direction; it can
                        // be negative or larger than the line's length, because the infinite line
                        // is used.
                        double along = px * cos + py * sin;

                        // proj.X equals along, negated when localX was flipped, so it is the
                        // horizontal coordinate that toWorld expects.
                        var proj = new Point2d(px * localX.X + py * localX.Y, 0);

                        double projX = start.X + along * cos;
                        double projY = start.Y + along * sin;

                        // (ex, ey) is the plan offset from the foot of the perpendicular on the
                        // wall line to the point; the point's Z plays no part in it.
                        double ex = point.X - projX;
                        double ey = point.Y - projY;

                        // signed is positive on the observer's side; negating it and multiplying
                        // by 1000 gives millimetres, positive away from the observer. A point
                        // 0.0123 toward the observer gives -12.3, shown as "-12" in colour 1; a
                        // point 0.004 behind the line gives "+4" in colour 5.
                        double signed = ex * normal[0] + ey * normal[1];
                        double mmValue = -1.0 * signed * 1000.0;

                        string sign = mmValue < 0 ? "-" : "+";
                        short colorIndex = mmValue < 0 ? (short)1 : (short)5;

                        // F0 rounds to whole millimetres, so a magnitude below 0.5 prints as "+0"
                        // or "-0" and keeps the colour of its sign.
                        string text = sign + Math.Abs(mmValue).ToString("F" + 0);

                        // The label sits one text height above the point's elevation; v uses
                        // point.Z directly because toWorld's origin is at elevation 0, and w = 0
                        // keeps the text in the vertical plane through the wall line.
                        var textPosLocal = new Point3d(proj.X, point.Z + textHeight * 1.0, 0);

                        CreateCenteredText(tr, ms, textPosLocal, textHeight, text, 0, colorIndex, layer, toWorld);
                    }

                    // With no counted point, the legend is placed relative to elevation 0.
                    if (minZ == double.MaxValue)
                    {
                        minZ = 0;
                    }

                    // Legend lines start h left of the wall start and h below the lowest point,
                    // 1.6 small heights apart; with text height 0.5, h = 1.5, small = 0.35, and
                    // the lines sit at v = minZ - 1.5 and v = minZ - 2.06.
                    double h = textHeight * 3.0;
                    double small = textHeight * 0.7;
                    double gap = -h;
                    double bottomBase = minZ - h;

                    var leftText1 = new Point3d(gap, bottomBase + small * 0, 0);
                    var leftText2 = new Point3d(gap, bottomBase - small * 1.6, 0);

                    // Colour index 256 is ByLayer, so the legend takes the layer's colour.
                    CreateLeftText(tr, ms, leftText1, small, "+ означает отклонение от наблюдателя, мм", 0, 256, layer, toWorld);
                    CreateLeftText(tr, ms, leftText2, small, "- означает отклонение на наблюдателя, мм", 0, 256, layer, toWorld);

                    tr.Commit();

                    // The queued string runs once this command returns: it restores the named UCS
                    // ФАССТЕНА and then runs PLAN for the current UCS.
                    doc.SendStringToExecute("_.UCS\n_NA\n_R\nФАССТЕНА\n_.PLAN\n_C\n", true, false, false);

                    ed.WriteMessage($"\nГотово. Обработано точек: {count}");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only AutoCAD runtime exceptions are reported here; an error before Commit leaves
                // the transaction uncommitted, so none of its labels or UCS changes are kept.
                ed.WriteMessage("\nОшибка: " + ex.Message);
            }
            finally
            {
                Application.SetSystemVariable("OSMODE", (int)oldOsMode);
                Application.SetSystemVariable("CMDECHO", (int)oldCmdEcho);
            }
        }

        /// <summary>
        /// Returns the ids of the candidate entities, or null when nothing is obtained, which Run
        /// treats as a cancel; any non-OK keyword result, Enter or Esc alike, falls back to layer
        /// mode.
        /// </summary>
        private static ObjectId[] PickPointsByLayerOrScreen(Editor ed, Database db)
        {
            var kw = new PromptKeywordOptions("\nСпособ выбора съёмочных точек [поСлою/наЭкране/поШтучно] <поСлою>: ");
            kw.Keywords.Add("поСлою");
            kw.Keywords.Add("наЭкране");
            kw.Keywords.Add("поШтучно");
            kw.Keywords.Default = "поСлою";
            kw.AllowNone = true;

            var kwRes = ed.GetKeywords(kw);
            var mode = kwRes.Status == PromptStatus.OK && kwRes.StringResult != null ? kwRes.StringResult : "поСлою";

            if (mode == "поСлою")
            {
                var layer = zenroZoDialogs.ChooseLayerDialog(db, null);
                if (layer == null)
                {
                    return null;
                }

                // DXF group 8 filters by layer name; SelectAll scans the whole drawing with no
                // type filter, so non-point entities are dropped later by GetEntityPoint.
                var filter = new[] { new TypedValue(8, layer) };
                var res = ed.SelectAll(new SelectionFilter(filter));
                if (res.Status != PromptStatus.OK || res.Value.Count == 0)
                {
                    return null;
                }

                return res.Value.GetObjectIds();
            }
            else if (mode == "наЭкране")
            {
                var psOpt = new PromptSelectionOptions
                {
                    MessageForAdding = "\nВыберите съёмочные точки на экране (Enter - закончить выбор): "
                };

                var res = ed.GetSelection(psOpt);
                if (res.Status != PromptStatus.OK || res.Value.Count == 0)
                {
                    return null;
                }

                return res.Value.GetObjectIds();
            }
            else
            {
                // Picks repeat until a non-OK result, and ids are not deduplicated.
                var ids = new List<ObjectId>();

                for (;;)
                {
                    var peo = new PromptEntityOptions("\nУкажите точку (Enter - закончить выбор): ");
                    var per = ed.GetEntity(peo);

                    if (per.Status != PromptStatus.OK)
                    {
                        break;
                    }

                    ids.Add(per.ObjectId);
                }

                if (ids.Count <= 0)
                {
                    return null;
                }

                return ids.ToArray();
            }
        }

        /// <summary>
        /// Keeps prompting until a Line is picked; Enter or Esc returns ObjectId.Null, and the
        /// read-only transaction serves only to check the entity's type.
        /// </summary>
        private static ObjectId GetWallLine(Editor ed)
        {
            for (;;)
            {
                var peo = new PromptEntityOptions("\nУкажите отрезок стены, Enter - отмена: ");
                var per = ed.GetEntity(peo);

                if (per.Status != PromptStatus.OK)
                {
                    return ObjectId.Null;
                }

                using (var tr = ed.Document.Database.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                    tr.Commit();

                    if (ent is Line)
                    {
                        return per.ObjectId;
                    }
                }

                ed.WriteMessage("\nВыбранный объект не является отрезком. Повторите выбор.");
            }
        }

        /// <summary>
        /// Updates the named record in place when it exists and otherwise adds it, so repeated runs
        /// reuse one UCS; Run passes the vertical Z axis as yAxis.
        /// </summary>
        private static ObjectId CreateOrUpdateUcs(Transaction tr, Database db, string name, Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            var ucsTable = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);

            ObjectId id;

            if (ucsTable.Has(name))
            {
                id = ucsTable[name];
                var rec = (UcsTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                rec.Origin = origin;
                rec.XAxis = xAxis;
                rec.YAxis = yAxis;
                return id;
            }

            ucsTable.UpgradeOpen();

            var newRec = new UcsTableRecord
            {
                Name = name,
                Origin = origin,
                XAxis = xAxis,
                YAxis = yAxis
            };

            id = ucsTable.Add(newRec);
            tr.AddNewlyCreatedDBObject(newRec, true);

            return id;
        }

        private static double NormalizeReadableAngle(double a)
        {
            double res = a;

            while (res > Math.PI / 2)
            {
                res -= Math.PI;
            }

            while (res <= -Math.PI / 2)
            {
                res += Math.PI;
            }

            return res;
        }

        /// <summary>
        /// Every non-OK status returns def, so an empty answer and a cancel look the same to the
        /// caller.
        /// </summary>
        private static double GetDoubleDefault(Editor ed, string msg, double def)
        {
            var pdo = new PromptDoubleOptions(msg) { AllowNone = true };
            var res = ed.GetDouble(pdo);

            if (res.Status != PromptStatus.OK)
            {
                return def;
            }

            return res.Value;
        }

        private static void EnsureLayer(Transaction tr, Database db, string name, short color)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            if (layers.Has(name))
            {
                return;
            }

            layers.UpgradeOpen();

            var layerRec = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color)
            };

            layers.Add(layerRec);
            tr.AddNewlyCreatedDBObject(layerRec, true);
        }

        /// <summary>
        /// Builds the label in local (u, v) coordinates lying flat in XY, then moves it with
        /// toWorld; its normal becomes localY, so the text faces the observer.
        /// </summary>
        private static void CreateCenteredText(Transaction tr, BlockTableRecord ms, Point3d pos,
            double height, string text, double rotation, short color, string layer, Matrix3d toWorld)
        {
            var txt = new DBText
            {
                Position = pos,
                Height = height,
                TextString = text,
                Rotation = rotation,
                ColorIndex = color,
                Layer = layer
            };

            ms.AppendEntity(txt);
            tr.AddNewlyCreatedDBObject(txt, true);

            // Justification is set after the text is appended, with AlignmentPoint equal to pos,
            // so the string is centred both ways on pos rather than starting there.
            txt.HorizontalMode = TextHorizontalMode.TextCenter;
            txt.VerticalMode = TextVerticalMode.TextVerticalMid;
            txt.AlignmentPoint = pos;
            txt.TransformBy(toWorld);
        }

        /// <summary>
        /// Like CreateCenteredText, but it keeps the default left justification, so pos is the
        /// start of the baseline.
        /// </summary>
        private static void CreateLeftText(Transaction tr, BlockTableRecord ms, Point3d pos,
            double height, string text, double rotation, short color, string layer, Matrix3d toWorld)
        {
            var txt = new DBText
            {
                Position = pos,
                Height = height,
                TextString = text,
                Rotation = rotation,
                ColorIndex = color,
                Layer = layer
            };

            ms.AppendEntity(txt);
            tr.AddNewlyCreatedDBObject(txt, true);

            txt.TransformBy(toWorld);
        }

        /// <summary>
        /// Gives the location used as the survey point: the position for points, the insertion
        /// point for texts and block references, and the centre for circles; any other entity gives
        /// null.
        /// </summary>
        private static Point3d? GetEntityPoint(Entity ent)
        {
            if (ent is DBPoint pt)
            {
                return pt.Position;
            }

            if (ent is DBText txt)
            {
                return txt.Position;
            }

            if (ent is BlockReference br)
            {
                return br.Position;
            }

            if (ent is Circle cir)
            {
                return cir.Center;
            }

            return null;
        }
    }
}
