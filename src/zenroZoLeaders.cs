/*
 * Builds annotation entities in a block record inside a transaction the caller owns and commits.
 * CreateLeader makes a multileader whose text is an MText, styled through zenroZoStyles, with an
 * optional dot arrowhead, dogleg direction and explicit text position. DrawVertexDot makes a
 * circle filled by a solid hatch. The dot arrowhead block is built by EnsureDotArrowheadBlock on
 * first request and found by name after that. Many optional steps sit in empty catches, so a step
 * that fails leaves the earlier or default value in place instead of aborting the leader.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace zenroZo
{
    public static class zenroZoLeaders
    {
        /// <summary>
        /// The same name is used both to look the arrowhead block up and to create it; a different
        /// name would make existing drawings get a second block instead of reusing theirs.
        /// </summary>
        private const string DotArrowBlockName = "zenroZo_Точка_Наконечник";

        /// <summary>
        /// arrowPt is the leader tip and landingPt its second vertex; textStartPt, when given,
        /// replaces landingPt as the base of the text position, and textRotation is in radians
        /// because it feeds Math.Sin and Math.Cos. Returns the id of the appended leader, which
        /// becomes permanent only when the caller commits tr.
        /// </summary>
        public static ObjectId CreateLeader(Transaction tr, BlockTableRecord ms,
            Point2d arrowPt, Point2d landingPt, string labelText, double txtH,
            string layerName, bool dotArrowhead = false, short? colorIndex = null,
            double textRotation = 0,
            Point2d? textStartPt = null,
            bool? growRight = null,
            Point2d? textLocation = null,
            double? arrowSize = null)
        {
            using (var ml = new MLeader())
            {
                ml.SetDatabaseDefaults(ms.Database);

                try
                {
                    // If the style cannot be made or assigned, the error is swallowed and the
                    // style set by SetDatabaseDefaults stays.
                    ml.MLeaderStyle = zenroZoStyles.EnsureMLeaderStyle(tr, ms.Database, "zenroZo_Выноски", txtH, "ГОСТ");
                }
                catch { }

                ml.ContentType = ContentType.MTextContent;

                // The index returned here is reused by SetDogleg below, so the dogleg direction
                // lands on this same leader line.
                int leaderLineIdx = ml.AddLeaderLine(new Point3d(arrowPt.X, arrowPt.Y, 0));
                ml.AddLastVertex(leaderLineIdx, new Point3d(landingPt.X, landingPt.Y, 0));

                // textUp is the unit vector perpendicular to the text baseline: rotation 0 gives
                // (0,1), and rotation π/2 gives (-1,0).
                var textUp = new Point3d(
                    -System.Math.Sin(textRotation),
                    System.Math.Cos(textRotation),
                    0);

                var textBasePt = textStartPt ?? landingPt;
                using (var mt = new MText())
                {
                    mt.SetDatabaseDefaults(ms.Database);
                    mt.Contents = labelText;
                    mt.TextHeight = txtH;
                    mt.Rotation = textRotation;
                    // The text base is moved along textUp by 0.35 text heights; for example, txtH
                    // 2.5, rotation 0 and base (10,5) give the location (10, 5.875).
                    mt.Location = new Point3d(
                        textBasePt.X + textUp.X * txtH * 0.35,
                        textBasePt.Y + textUp.Y * txtH * 0.35,
                        0);
                    mt.Attachment = AttachmentPoint.TopLeft;
                    ml.MText = mt;
                }

                // Spacing scales with text height: txtH 2.5 gives a dogleg of 2.0 and a landing
                // gap of 1.0.
                ml.TextHeight = txtH;
                ml.EnableDogleg = true;
                ml.DoglegLength = txtH * 0.8;
                ml.LandingGap = txtH * 0.4;

                // If the requested arrowSize is rejected, the size falls back to 0.9·txtH, which
                // is 2.25 for txtH 2.5.
                try { ml.ArrowSize = arrowSize ?? (txtH * 0.9); } catch { ml.ArrowSize = txtH * 0.9; }

                ml.Layer = layerName;
                if (colorIndex.HasValue) ml.ColorIndex = colorIndex.Value;

                ml.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
                // Leaders pointing left and leaders pointing right both attach the text by the
                // bottom of its last line.
                ml.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfBottom, LeaderDirectionType.LeftLeader);
                ml.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfBottom, LeaderDirectionType.RightLeader);

                if (dotArrowhead)
                {
                    // If the block cannot be created or assigned, the arrowhead from the style
                    // stays.
                    try { ml.ArrowSymbolId = EnsureDotArrowheadBlock(ms.Database); }
                    catch { }
                }

                ms.AppendEntity(ml);
                tr.AddNewlyCreatedDBObject(ml, true);

                if (growRight.HasValue)
                {
                    try
                    {
                        // true points the dogleg along the text baseline and false points it the
                        // other way; at rotation 0 that is +X or −X.
                        double dx = growRight.Value ? 1.0 : -1.0;
                        var dir = new Vector3d(
                            System.Math.Cos(textRotation) * dx,
                            System.Math.Sin(textRotation) * dx,
                            0);
                        ml.SetDogleg(leaderLineIdx, dir);
                    }
                    catch { }
                }

                if (textLocation.HasValue)
                {
                    // An explicit textLocation overrides the location worked out above from
                    // textStartPt or landingPt.
                    try { ml.TextLocation = new Point3d(textLocation.Value.X, textLocation.Value.Y, 0); }
                    catch { }
                }

                return ml.ObjectId;
            }
        }

        /// <summary>
        /// Returns the circle id first, then the hatch id if the hatch succeeded; if the hatch
        /// fails, the array holds only the circle.
        /// </summary>
        public static ObjectId[] DrawVertexDot(Transaction tr, BlockTableRecord ms,
            Point2d center, double radius, string layerName)
        {
            var ids = new List<ObjectId>();
            var circle = new Circle(new Point3d(center.X, center.Y, 0), Vector3d.ZAxis, radius)
            {
                Layer = layerName
            };
            ms.AppendEntity(circle);
            tr.AddNewlyCreatedDBObject(circle, true);
            ids.Add(circle.ObjectId);

            try
            {
                // The hatch is appended to the database before its loop is set, and the loop
                // refers to the circle by ObjectId, so the circle must already be appended.
                var hatch = new Hatch();
                ms.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                hatch.Layer = layerName;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { circle.ObjectId });
                hatch.EvaluateHatch(true);
                ids.Add(hatch.ObjectId);
            }
            catch { }

            return ids.ToArray();
        }

        /// <summary>
        /// Returns the id of the arrowhead block and creates it if the name is absent. The
        /// transaction here is nested in the caller's, so its new block becomes permanent only when
        /// the outer transaction commits.
        /// </summary>
        private static ObjectId EnsureDotArrowheadBlock(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(DotArrowBlockName))
                {
                    var existing = bt[DotArrowBlockName];
                    tr.Commit();
                    return existing;
                }

                bt.UpgradeOpen();
                var btr = new BlockTableRecord { Name = DotArrowBlockName };
                using (btr)
                {
                    var blockId = bt.Add(btr);
                    tr.AddNewlyCreatedDBObject(btr, true);

                    // A dot of unit diameter at the block origin, drawn with a solid hatch like
                    // DrawVertexDot.
                    using (var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.5))
                    {
                        btr.AppendEntity(circle);
                        tr.AddNewlyCreatedDBObject(circle, true);

                        using (var hatch = new Hatch())
                        {
                            btr.AppendEntity(hatch);
                            tr.AddNewlyCreatedDBObject(hatch, true);
                            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                            hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { circle.ObjectId });
                            hatch.EvaluateHatch(true);
                        }
                    }

                    tr.Commit();
                    return blockId;
                }
            }
        }
    }
}
