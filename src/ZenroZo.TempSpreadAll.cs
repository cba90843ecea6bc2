/*
 * Registers AutoCAD commands that move deviation-mark blocks and their elevation texts in the
 * current space away from the anchor-bolt circles they belong to, all inside one locked-document
 * transaction. RunCore scans the space once to collect mark blocks, elevation texts and circle
 * centres, narrows the marks to a user selection unless the caller skips the prompt, then computes
 * a group centre for every circle. Each block is moved using the arrow polylines in its
 * definition, and its chosen bolt is written back as XData. The moved blocks are indexed by bolt
 * so that the following text pass can carry each elevation text along with its block. Every
 * command entry point goes through Run, which writes progress and any exception to a log file in
 * the temp folder instead of showing it.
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
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    /// <summary>
    /// РАЗДВИЖКА МЕТОК ОТКЛОНЕНИЙ АНКЕРНЫХ БОЛТОВ (команды РАССТАВИТЬ_ОТКЛОНЕНИЯ,
    /// РАССТАВИТЬ_ПО_ПРАВИЛУ, РАЗДВИЖКА_ВСЕ).
    ///
    /// Блоки на слоях "Откл*" отодвигаются от своего расчётного болта (ближайшей окружности
    /// к началу стрелки) вдоль своих стрелок:
    ///   • по каждой стрелке: 0.4 × длина стрелки (плюс 1.2 × высота текста, если подписи
    ///     ставятся у стрелок) наружу; если стрелка смотрит к оси - в обратную сторону,
    ///     ещё на длину стрелки больше;
    ///   • блок не заходит за центр группы болтов (окружности в радиусе 1.2 м) ближе 5 см
    ///     ни по X, ни по Y - иначе досдвигается с запасом 2 см;
    ///   • расчётный болт запоминается в XDATA блока, повторный вызов считает от него;
    ///   • тексты на слоях "*высот*" переносятся вместе со своим блоком в середину между
    ///     концами стрелок.
    /// </summary>
    public static class TempSpreadCommands
    {
        public const string CmdSpread = "РАССТАВИТЬ_ОТКЛОНЕНИЯ";
        /// <summary>
        /// XData application name; the bolt centre is stored under it as one string "x|y" with four
        /// decimals, and it has to be registered in the RegAppTable before any block can carry it,
        /// which RunCore does.
        /// </summary>
        private const string BoltXApp = "ZENROZO_BOLT";

        private static string LogPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenrozo_spread.log");
        /// <summary>
        /// Appends a time-stamped line to the log; any I/O failure is swallowed, so logging can
        /// never interrupt a command.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                System.IO.File.AppendAllText(LogPath,
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + System.Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Раздвижка меток отклонений: выбор меток на экране (Enter - все найденные).
        /// </summary>
        [CommandMethod(CmdSpread)]
        public static void CmdSpreadDeviations()
        {
            Run(CmdSpread);
        }

        [CommandMethod("РАССТАВИТЬ_ПО_ПРАВИЛУ")]
        public static void CmdSpreadDevRule()
        {
            // Behaves the same as РАССТАВИТЬ_ОТКЛОНЕНИЯ: both prompt for a selection, and the
            // command name passed in is used only for the log.
            Run("РАССТАВИТЬ_ПО_ПРАВИЛУ");
        }

        // ============================================================
        //  РАЗДВИЖКА_ВСЕ - раскладывает ВСЕ метки в чертеже (без выбора).
        // ============================================================
        [CommandMethod("РАЗДВИЖКА_ВСЕ")]
        public static void CmdSpreadAll()
        {
            // Passing skipPrompt makes RunCore process every found mark without asking for a
            // selection.
            Run("РАЗДВИЖКА_ВСЕ", skipPrompt: true);
        }

        [CommandMethod("ТЕСТКНОПКИ")]
        public static void CmdTestButton()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) { Log("ТЕСТКНОПКИ: нет документа"); return; }
            Log("ТЕСТКНОПКИ: шлю строку кнопки");
            // Queues the spread command as if it were typed: the two \x03 characters (Ctrl+C,
            // cancel in AutoCAD) clear any running command, and the trailing space acts as Enter.
            // The string runs after this command ends, not during this call.
            doc.SendStringToExecute("\x03\x03" + CmdSpread + " ", true, false, true);
        }

        private static void Run(string cmd, bool skipPrompt = false)
        {
            Log("ВЫЗОВ (" + cmd + ")");
            // Exceptions are only logged, not rethrown; RunCore's transaction is then disposed
            // without Commit, so none of its edits stay in the drawing.
            try { RunCore(skipPrompt); }
            catch (System.Exception ex) { Log("ИСКЛЮЧЕНИЕ: " + ex); }
        }

        /// <summary>
        /// Per-block record, stored under its bolt so the text pass can find it from a text's
        /// nearest circle; that pass reads Tips, Anchor and Shift.
        /// </summary>
        private sealed class Item
        {
            public ObjectId Id;
            public bool IsText;
            public Point3d Pos;          // вставка/позиция
            public Extents3d Ext;        // границы видимых объектов блока (блоки)
            public Point3d Anchor;       // начало первой стрелки
            public Point3d Bolt;         // расчётный болт
            public List<Point3d> Tips;   // концы стрелок до сдвига
            public Point3d Shift;
            public Extents3d Box;        // финальные границы
        }

        private static void RunCore(bool skipPrompt = false)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) { Log("нет MdiActiveDocument"); return; }
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // One lock and one transaction: every move below is either committed together at the
            // end or discarded together on an early return or an exception.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // регистрация XDATA-приложения
                var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // The regapp must exist before XData naming it can be set on a block.
                if (!rat.Has(BoltXApp))
                {
                    rat.UpgradeOpen();
                    var ratr = new RegAppTableRecord { Name = BoltXApp };
                    rat.Add(ratr);
                    tr.AddNewlyCreatedDBObject(ratr, true);
                }

                // 1) метки отклонений и высот, проектные болты (круги)
                var markBlocks = new List<ObjectId>();
                var textIds = new List<ObjectId>();
                var circles = new List<Point3d>();
                var textExts = new List<Extents3d>();
                // A single pass sorts entities by type and layer: mark blocks by a layer prefix,
                // elevation texts by a layer substring, and every circle, whatever its layer,
                // counts as a design bolt.
                foreach (ObjectId idE in space)
                {
                    var e = tr.GetObject(idE, OpenMode.ForRead) as Entity;
                    if (e is null) continue;
                    string layer = e.Layer ?? "";
                    if (e is BlockReference)
                    {
                        if (layer.StartsWith("Откл", StringComparison.OrdinalIgnoreCase)) markBlocks.Add(idE);
                    }
                    else if (e is DBText && layer.IndexOf("высот", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        textIds.Add(idE);
                    }
                    else if (e is Circle c) circles.Add(c.Center);
                    else if (e is DBPoint dp)
                    {
                        try
                        {
                            Extents3d ext = dp.GeometricExtents;
                            textExts.Add(new Extents3d(
                                new Point3d(ext.MinPoint.X - 0.05, ext.MinPoint.Y - 0.05, 0),
                                new Point3d(ext.MaxPoint.X + 0.05, ext.MaxPoint.Y + 0.05, 0)));
                        }
                        catch { }
                    }
                }

                // Returning here or at any later early exit skips Commit, so even the newly
                // registered regapp is rolled back.
                if (markBlocks.Count == 0 && textIds.Count == 0)
                {
                    ed.WriteMessage("\n[РАЗДВИЖКА БОЛТОВ] Меток отклонений не найдено.");
                    return;
                }

                // 2) какие метки обрабатывать: со skipPrompt - все найденные;
                //    иначе предлагается выделить их (Enter без выделения - все найденные)
                if (circles.Count == 0)
                {
                    ed.WriteMessage("\n[РАЗДВИЖКА БОЛТОВ] Проектных болтов (окружностей) не найдено.");
                    return;
                }

                var sel = new PromptSelectionOptions
                {
                    MessageForAdding = "\nВыберите отклонения анкерных болтов на экране (Enter - все найденные): "
                };
                var toSpreadBlocks = new List<ObjectId>();
                var toSpreadTexts = new List<ObjectId>();
                bool spreadAll = skipPrompt;
                if (!skipPrompt)
                {
                    PromptSelectionResult res = ed.GetSelection(sel);
                    if (res.Status == PromptStatus.OK)
                    {
                        foreach (ObjectId id in res.Value.GetObjectIds())
                        {
                            // Selected objects that are not among the collected marks or texts are
                            // ignored; if no valid ones remain, the command stops rather than
                            // falling back to all marks.
                            if (markBlocks.Contains(id)) toSpreadBlocks.Add(id);
                            else if (textIds.Contains(id)) toSpreadTexts.Add(id);
                        }
                        if (toSpreadBlocks.Count == 0 && toSpreadTexts.Count == 0)
                        {
                            ed.WriteMessage("\n[РАЗДВИЖКА БОЛТОВ] Среди выбранного нет меток отклонений анкерных болтов.");
                            return;
                        }
                    }
                    else spreadAll = true;       // не выбрано (Esc) - работаем со всеми
                }
                if (spreadAll)
                {
                    toSpreadBlocks.AddRange(markBlocks);
                    toSpreadTexts.AddRange(textIds);
                }

                // 3) центр группы болтов: среднее окружностей в радиусе 1.2 м от каждого болта
                var groupCenterOfBolt = new Dictionary<Point3d, Point3d>();
                // For each circle, averages all circles within 1.2 of it, itself included, so cnt
                // is never 0. Example: circles at (0,0), (1,0) and (3,0) give centres (0.5,0),
                // (0.5,0) and (3,0), because (3,0) is 2 away from (1,0).
                foreach (Point3d ta in circles)
                {
                    int cnt = 0;
                    double sx = 0, sy = 0;
                    foreach (Point3d ch in circles)
                    {
                        double dx = ch.X - ta.X, dy = ch.Y - ta.Y;
                        if (dx * dx + dy * dy > 1.44) continue;
                        sx += ch.X; sy += ch.Y; cnt++;
                    }
                    groupCenterOfBolt[ta] = cnt > 0 ? new Point3d(sx / cnt, sy / cnt, 0) : ta;
                }

                // 4) блоки-метки: стрелки, сдвиг по правилу (0.4 × длина стрелки)
                var items = new Dictionary<Point3d, Item>();
                int nBlocks = 0;
                foreach (ObjectId id in toSpreadBlocks)
                {
                    var blk = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                    var bdef = (BlockTableRecord)tr.GetObject(blk.BlockTableRecord, OpenMode.ForRead);
                    Point3d p = blk.Position;
                    Extents3d ext = new Extents3d();
                    bool hasExtents = false;
                    Point3d anchor = Point3d.Origin;
                    bool gotAnchor = false;
                    var polys = new List<(double nx, double ny, double len)>();
                    var tipsAll = new List<Point3d>();
                    foreach (ObjectId eid in bdef)
                    {
                        var ent = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                        if (ent is null) continue;
                        if (ent is Polyline pl)
                        {
                            try
                            {
                                int nv = pl.NumberOfVertices;
                                if (nv >= 2)
                                {
                                    // Each polyline counts as one arrow running from its first to
                                    // its last vertex; intermediate vertices are ignored.
                                    Point3d a0 = pl.GetPoint3dAt(0), a1 = pl.GetPoint3dAt(nv - 1);
                                    if (!gotAnchor)
                                    {
                                        // Only the first polyline's start becomes the anchor.
                                        // Definition coordinates become drawing coordinates by
                                        // adding the insertion point alone, with no rotation or
                                        // scale applied.
                                        anchor = new Point3d(a0.X + p.X, a0.Y + p.Y, 0); gotAnchor = true;
                                    }
                                    tipsAll.Add(new Point3d(a1.X + p.X, a1.Y + p.Y, 0));
                                    double ux = a1.X - a0.X, uy = a1.Y - a0.Y;
                                    double len = Math.Sqrt(ux * ux + uy * uy);
                                    // A zero-length arrow still contributes a tip but no
                                    // direction, so it adds nothing to the shift.
                                    if (len > 1e-9) polys.Add((ux / len, uy / len, len));
                                }
                            }
                            catch { }
                        }
                        // Extents cover every entity in the definition, arrows included, and stay
                        // in definition coordinates until Shift adds a position.
                        try
                        {
                            Extents3d ex = ent.GeometricExtents;
                            if (!hasExtents) { ext = ex; hasExtents = true; }
                            else ext.AddExtents(ex);
                        }
                        catch { }
                    }

                    // Without extents or at least one non-zero arrow there is nothing to place by,
                    // so the block is left where it is.
                    if (!hasExtents || !gotAnchor || polys.Count == 0) { Log("блок без стрелок пропущен"); continue; }

                    // расчётный болт: ближайшая окружность к началу стрелки,
                    // либо сохранённый в XDATA при предыдущей раскладке
                    Point3d blockBolt = Nearest(circles, anchor);
                    // A bolt stored by an earlier run overrides the nearest-circle guess, which
                    // could pick another circle once the block has moved away. The stored point is
                    // itself snapped to the nearest current circle.
                    ResultBuffer prev = blk.GetXDataForApplication(BoltXApp);
                    if (prev != null)
                    {
                        string s = prev.AsArray().Where(v => v.TypeCode == 1000)
                            .Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "").FirstOrDefault();
                        if (!string.IsNullOrEmpty(s))
                        {
                            var parts = s.Split('|');
                            // Anything other than exactly two invariant-culture numbers keeps the
                            // nearest-circle choice.
                            if (parts.Length == 2 &&
                                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double bx) &&
                                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double by))
                                blockBolt = Nearest(circles, new Point3d(bx, by, 0));
                        }
                    }

                    Point3d bolt = blockBolt;
                    // Nearest always returns an element of circles, so this lookup always finds
                    // its key.
                    Point3d groupCenter = groupCenterOfBolt[bolt];

                    // Сторона болта относительно центра группы - по ней блок
                    // отводится от центра по X и по Y.
                    int dirX = bolt.X >= groupCenter.X ? 1 : -1;
                    // A bolt lying exactly on its group centre, such as a lone bolt, counts as
                    // positive on both axes.
                    int dirY = bolt.Y >= groupCenter.Y ? 1 : -1;

                    // Сдвиг по каждой стрелке: 0.4 × длина (+ отступ подписи) наружу;
                    // стрелка, смотрящая к оси, - в обратную сторону ещё на свою длину.
                    double shx = 0, shy = 0;
                    double optDist = 0;
                    // When ArrowLabelMode is 1, each arrow's push grows by 1.2 × CentersTxtH on
                    // top of 0.4 × its length, in whichever direction that arrow pushes.
                    if (DeviationSettings.ArrowLabelMode == 1)    // подписи у стрелок: отступ на высоту текста
                        optDist = 1.2 * DeviationSettings.CentersTxtH;
                    double gapF = 0.40;
                    foreach (var (nx, ny, len) in polys)
                    {
                        // ось сравнения - преобладающая составляющая стрелки
                        bool horiz = Math.Abs(nx) > Math.Abs(ny)
                            ? nx * (bolt.X - groupCenter.X) < 0.0
                            : ny * (bolt.Y - groupCenter.Y) < 0;
                        // Example: an arrow (1,0) of length 0.5 with no label offset adds 0.2 to
                        // shx when the bolt lies right of the centre. When the bolt lies left of
                        // it, the arrow points toward the centre and adds -0.7, so the whole arrow
                        // ends up on the outer side of the bolt.
                        double outside = gapF * len + optDist;
                        if (horiz) outside = -(len + gapF * len + optDist);       // к оси -- обратно
                        shx += nx * outside;
                        shy += ny * outside;
                    }

                    // The block is placed so that its arrow start lands at the bolt plus the
                    // summed shift, and offset is the resulting move of the insertion point. A
                    // repeat run with the same circles and settings recomputes the same target
                    // from the stored bolt, so a spread block does not drift.
                    Point3d anchorNew = new Point3d(bolt.X + shx, bolt.Y + shy, 0);
                    Point3d offset = new Point3d(anchorNew.X - anchor.X, anchorNew.Y - anchor.Y, 0);

                    // не ближе 5 см к центру группы болтов по каждой оси (с запасом 2 см)
                    Extents3d box = Shift(ext, new Point3d(p.X + offset.X, p.Y + offset.Y, 0));
                    double fixX = 0, fixY = 0;
                    if (dirX > 0)
                    {
                        if (box.MinPoint.X < groupCenter.X + 0.05) fixX = groupCenter.X + 0.05 - box.MinPoint.X;
                    }
                    else
                    {
                        if (box.MaxPoint.X > groupCenter.X - 0.05) fixX = groupCenter.X - 0.05 - box.MaxPoint.X;
                    }
                    if (dirY > 0)
                    {
                        if (box.MinPoint.Y < groupCenter.Y + 0.05) fixY = groupCenter.Y + 0.05 - box.MinPoint.Y;
                    }
                    else
                    {
                        if (box.MaxPoint.Y > groupCenter.Y - 0.05) fixY = groupCenter.Y - 0.05 - box.MaxPoint.Y;
                    }
                    if (Math.Abs(fixX) > 1e-9)
                        offset = new Point3d(offset.X + fixX + (fixX > 0 ? 0.02 : -0.02), offset.Y, 0);
                    if (Math.Abs(fixY) > 1e-9)
                        offset = new Point3d(offset.X, offset.Y + fixY + (fixY > 0 ? 0.02 : -0.02), 0);

                    // Opened for write only after all reads; the XData written carries the bolt
                    // chosen above, so the next run starts from it.
                    var blkW = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                    {
                        blkW.Position = new Point3d(p.X + offset.X, p.Y + offset.Y, 0);
                        blkW.XData = new ResultBuffer(
                            new TypedValue(1001, BoltXApp),
                            new TypedValue(1000, blockBolt.X.ToString("0.0000", CultureInfo.InvariantCulture) + "|" + blockBolt.Y.ToString("0.0000", CultureInfo.InvariantCulture)));
                    }
                    nBlocks++;
                    // Keyed by bolt: if two blocks resolve to the same circle, the later one
                    // replaces the earlier, and the elevation text follows only the later one.
                    items[bolt] = new Item
                    {
                        Id = id, Pos = p, Ext = ext, Anchor = anchor, Bolt = blockBolt, Tips = tipsAll,
                        Shift = offset,
                        Box = Shift(ext, new Point3d(p.X + offset.X, p.Y + offset.Y, 0))
                    };
                    // Numbers here use the current culture, unlike the invariant-culture XData.
                    Log("болт (" + bolt.X.ToString("0.###") + "," + bolt.Y.ToString("0.###") + "): сдвиг (" + offset.X.ToString("0.###") + "," + offset.Y.ToString("0.###") + ")");
                }

                // 5) надписи высот - к своему блоку; высотные тексты переносятся вместе с блоком
                int nText = 0;
                foreach (ObjectId id in toSpreadTexts)
                {
                    DBText txt = (DBText)tr.GetObject(id, OpenMode.ForRead);
                    Extents3d labelExt;
                    try { labelExt = txt.GeometricExtents; } catch { continue; }
                    Point3d tp = txt.Position;
                    // к ближайшему расчётному болту - высотный текст
                    // переносится вместе со своим блоком метки отклонения, в ту же сторону
                    Point3d anchor = Nearest(circles, tp);
                    if (items.TryGetValue(anchor, out Item it))
                    {
                        Point3d target;
                        // The target is the midpoint between the first two arrow tips as they were
                        // before the move, or the arrow start when there are fewer than two tips;
                        // adding the block's shift carries it to the new position.
                        if (it.Tips != null && it.Tips.Count >= 2)
                        {
                            target = new Point3d((it.Tips[0].X + it.Tips[1].X) / 2,
                                                     (it.Tips[0].Y + it.Tips[1].Y) / 2, 0);
                        }
                        else
                        {
                            target = new Point3d(it.Anchor.X, it.Anchor.Y, 0);
                        }
                        // перенос вместе со своим блоком: та же сдвижка, что и у блока
                        target = new Point3d(target.X + it.Shift.X, target.Y + it.Shift.Y, 0);
                        // The text is moved by its visual centre (the extents midpoint), not its
                        // insertion point, so it ends up centred on the target whatever its
                        // justification.
                        double tx = (labelExt.MinPoint.X + labelExt.MaxPoint.X) / 2,
                               ty = (labelExt.MinPoint.Y + labelExt.MaxPoint.Y) / 2;
                        Point3d tc = new Point3d(tx, ty, 0);

                        DBText dbt = (DBText)tr.GetObject(id, OpenMode.ForWrite);
                        double shift_x = target.X - tc.X;
                        double shift_y = target.Y - tc.Y;
                        Point3d alignPt = Point3d.Origin;
                        // For any justification other than BaseLeft, AutoCAD places text by its
                        // alignment point, so that point gets the same shift; if reading it
                        // throws, only Position is moved.
                        bool hasAlign = dbt.Justify != AttachmentPoint.BaseLeft;
                        if (hasAlign)
                        {
                            try { alignPt = dbt.AlignmentPoint; }
                            catch { hasAlign = false; }
                        }
                        dbt.Position = new Point3d(tp.X + shift_x, tp.Y + shift_y, tp.Z);
                        if (hasAlign)
                            dbt.AlignmentPoint = new Point3d(alignPt.X + shift_x, alignPt.Y + shift_y, alignPt.Z);
                        nText++;
                    }
                }

                // Only this Commit makes the moves, XData and regapp registration permanent, as a
                // single undoable step.
                tr.Commit();
                Log("итог: блоков " + nBlocks + ", отметок высот " + nText);
                ed.WriteMessage("\n[РАЗДВИЖКА БОЛТОВ] Меток анкерных болтов: " + nBlocks + ", высотных отметок: " + nText +
                    ". Правило: 0.4*длина стрелки наружу / (длина + 0.4*длина) против оси; каждый блок в своём квадранте, отметки - между стрелками. U - отменить.");
            }
        }

        /// <summary>
        /// Returns the list element closest to p in the XY plane by squared distance, and on a tie
        /// the earlier element wins. The list must not be empty; RunCore checks that before any
        /// call.
        /// </summary>
        private static Point3d Nearest(List<Point3d> pts, Point3d p)
        {
            Point3d best = pts[0];
            double bd = double.MaxValue;
            foreach (Point3d t in pts)
            {
                double d = (t.X - p.X) * (t.X - p.X) + (t.Y - p.Y) * (t.Y - p.Y);
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }
        /// <summary>
        /// Moves extents by s in X and Y and flattens both corners to Z = 0; this turns definition
        /// extents plus an insertion point into a drawing-space box.
        /// </summary>
        private static Extents3d Shift(Extents3d e, Point3d s)
        {
            return new Extents3d(
                new Point3d(e.MinPoint.X + s.X, e.MinPoint.Y + s.Y, 0),
                new Point3d(e.MaxPoint.X + s.X, e.MaxPoint.Y + s.Y, 0));
        }
    }
}
