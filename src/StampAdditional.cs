/*
 * Builds two AutoCAD blocks entirely in code and places them: a 15 × 150 side stamp whose row
 * values come from CardStore, and a title block centred above a layout's largest viewport. DrawNew
 * serves a stamp being drawn now. EnsureForMain starts from a stamp reference already on the
 * drawing: it finds the inner frame by matching axis-aligned four-vertex rectangles against
 * StampCommands.Formats, then inserts the side stamp or moves and refills the one already in that
 * space. Each block definition is created once per drawing and reused afterwards. After every
 * insert or refill, FitValues shrinks the values to fit their rows, all inside the caller's
 * transaction.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace zenroZo;

/// <summary>
/// Блоки дополнительной графы формы 3 (боковик у левой границы рамки) и
/// «Наименования исполнительной схемы»: строятся кодом автономно.
/// </summary>
internal static class StampAdditional
{
    /// <summary>
    /// These names are used both to create the definitions and to find existing references by name,
    /// so changing either makes blocks already in drawings invisible to FindInSpace, FindNear and
    /// the Ensure methods.
    /// </summary>
    internal const string LeftBlockName = "GEODESAI_ДОП_ФОРМА3";
    internal const string TitleBlockName = "GEODESAI_НАИМЕНОВАНИЕ_СХЕМЫ";

    /// <summary>Поля внутренней рамки, мм: 20 слева (подшивка), 5 справа.</summary>
    private const double BorderLeft = 20, BorderRight = 5;
    /// <summary>Размеры боковика формы 3, мм.</summary>
    private const double LeftStampWidth = 15, LeftStampHeight = 150;

    /// <summary>
    /// Строки значений по тегам атрибутов: низ и верх строки боковика, мм.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string,
        (double bottom, double top)> LeftValueRows = new()
    {
        ["INV"]          = (0, 25),
        ["STORE_SIGN"]   = (25, 60),
        ["REPLACE_INV"]  = (60, 85),
        ["AGR_ROLE"]     = (85, 105),
        ["AGR_NAME"]     = (105, 125),
        ["AGR_DATE"]     = (140, 150),
    };

    /// <summary>
    /// Дополнительная графа и наименование схемы для новой формы: боковик - со
    /// смещением 5 мм от угла (кроме ЕСКД), наименование - только на листе.
    /// </summary>
    internal static void DrawNew(Transaction tr, Database db, BlockTableRecord space, Point3d corner,
        double k, StampSpec spec)
    {
        var layerId = StampCommands.EnsureLayer(tr, db);
        var styleId = StampCommands.TextStyleId(tr, db);

        // An ESKD spec gets no side stamp at all; only the title step below can still run.
        if (!spec.Eskd)
        {
            // The stamp origin is offset 5·k from the corner on both axes, e.g. k = 100 puts it
            // 500 units right of and above the corner.
            var position = new Point3d(corner.X + 5 * k, corner.Y + 5 * k, corner.Z);
            InsertLeft(tr, db, space, position, k, layerId, styleId);
        }

        // The title is placed only on a sheet, not in model space, and only when there is
        // non-blank text for it.
        if (!spec.InModel && !string.IsNullOrWhiteSpace(spec.SheetTitle))
        {
            EnsureTitle(tr, db, space, spec.SheetTitle, layerId, styleId);
        }
    }

    /// <summary>
    /// Добавить или обновить доп. графу у формы, уже стоящей на чертеже.
    /// </summary>
    internal static void EnsureForMain(Transaction tr, Database db,
        BlockReference main, string title)
    {
        var def = (BlockTableRecord)tr.GetObject(main.BlockTableRecord, OpenMode.ForRead);
        // The owning space is opened for write because InsertLeft and EnsureTitle append new
        // entities to it.
        var space = (BlockTableRecord)tr.GetObject(main.OwnerId, OpenMode.ForWrite);
        var layerId = StampCommands.EnsureLayer(tr, db);
        var styleId = StampCommands.TextStyleId(tr, db);
        // The stamp's absolute X scale sets the size of the side stamp and the mm scale for the
        // frame search; a near-zero scale is replaced by 1 so FindInnerFrame never divides by
        // zero.
        var main_scale = Math.Abs(main.ScaleFactors.X);
        if (main_scale < 1e-9) main_scale = 1;

        // Only form 3 stamps get the side column: the definition name must contain "ФОРМА3",
        // compared case-insensitively.
        if (def.Name.IndexOf("ФОРМА3", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // If no inner frame is found, the fallback puts the side stamp's left edge 15·scale to
            // the left of the main stamp's insertion point, at the same Y and Z.
            var position = LeftStampPosition(tr, space, main_scale)
                ?? new Point3d(main.Position.X - LeftStampWidth * main_scale, main.Position.Y, main.Position.Z);
            // Only the first side-stamp reference found in this space is reused; any others are
            // left untouched.
            var existing = FindInSpace(tr, db, LeftBlockName, space.ObjectId);
            if (existing == null)
            {
                InsertLeft(tr, db, space, position, main_scale, layerId, styleId);
            }
            else
            {
                // Из старых блоков убираем номера строк, переносим графу и обновляем значения.
                var def2 = (BlockTableRecord)tr.GetObject(existing.BlockTableRecord, OpenMode.ForWrite);
                // This edits the shared definition, so the bracketed number texts disappear from
                // every reference to it, not only this one.
                RemoveNumberTexts(tr, def2);
                existing.UpgradeOpen();
                // A move smaller than 1e-6 is skipped, so rerunning the command on a correctly
                // placed stamp leaves its geometry unchanged.
                if (existing.Position.DistanceTo(position) > 1e-6)
                {
                    existing.TransformBy(Matrix3d.Displacement(existing.Position.GetVectorTo(position)));
                }
                FillCardAttributes(tr, db, existing);
            }
        }

        // Model space and blank titles stop here. On a sheet, the title is placed or moved on
        // every call.
        if (!space.IsLayout || string.IsNullOrWhiteSpace(title)) return;
        EnsureTitle(tr, db, space, title, layerId, styleId);
    }

    /// <summary>Боковик формы 3 на месте: левее левой границы внутренней рамки.</summary>
    private static Point3d? LeftStampPosition(Transaction tr, BlockTableRecord space, double k)
    {
        var frame = FindInnerFrame(tr, space, k);
        if (frame == null) return null;
        var extents = frame.Value;
        // The side stamp's bottom-left corner sits 15·k left of the frame's bottom-left corner, so
        // its right edge touches the frame. Z is forced to 0.
        return new Point3d(extents.MinPoint.X - LeftStampWidth * k, extents.MinPoint.Y, 0);
    }

    /// <summary>
    /// Внутренняя рамка формы - прямоугольник внутри прямоугольника формата
    /// с отступами 20 мм слева и по 5 мм справа, снизу и сверху.
    /// </summary>
    private static Extents3d? FindInnerFrame(Transaction tr, BlockTableRecord space, double k)
    {
        // A size matches a format within 2 mm per side in either orientation, e.g. a measured 296
        // × 421 matches a (420, 297) entry because the swapped differences are 1 and 1.
        bool IsFormat(double wMm, double hMm) =>
            StampCommands.Formats.Values.Any(q =>
                (Math.Abs(wMm - q.w) <= 2 && Math.Abs(hMm - q.h) <= 2)
                || (Math.Abs(wMm - q.h) <= 2 && Math.Abs(hMm - q.w) <= 2));

        var rects = new System.Collections.Generic.List<Extents3d>();
        foreach (ObjectId id in space)
        {
            // Only closed polylines with exactly four vertices are candidates; arcs (bulges) are
            // not checked.
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline p ||
                !p.Closed || p.NumberOfVertices != 4) continue;
            var a = p.GetPoint2dAt(0); var b = p.GetPoint2dAt(1);
            var c = p.GetPoint2dAt(2); var d = p.GetPoint2dAt(3);
            // Three consecutive edges must each be horizontal or vertical; closure supplies the
            // fourth, so a rotated rectangle is rejected.
            var rectangular = (Math.Abs(a.X - b.X) < 1e-6 || Math.Abs(a.Y - b.Y) < 1e-6)
                && (Math.Abs(b.X - c.X) < 1e-6 || Math.Abs(b.Y - c.Y) < 1e-6)
                && (Math.Abs(c.X - d.X) < 1e-6 || Math.Abs(c.Y - d.Y) < 1e-6);
            if (!rectangular) continue;
            // An entity whose extents cannot be computed is skipped instead of aborting the
            // search.
            try { rects.Add(p.GeometricExtents); } catch { continue; }
        }

        foreach (var outer in rects)
        {
            // Dividing by k converts drawing units back to millimetres, so a stamp at scale 100 is
            // compared against the same mm formats.
            var w = (outer.MaxPoint.X - outer.MinPoint.X) / k;
            var h = (outer.MaxPoint.Y - outer.MinPoint.Y) / k;
            if (!IsFormat(w, h)) continue;
            // Внутренняя рамка - прямоугольник, отступленный от формата на 20/5/5/5.
            foreach (var inner in rects)
            {
                // Each margin must be within 0.6 mm of 20/5/5/5, e.g. with k = 1 an inner left
                // edge 20.4 from the outer one passes (0.4). The outer rectangle fails against
                // itself because its margins are 0.
                if (Math.Abs((inner.MinPoint.X - outer.MinPoint.X) / k - BorderLeft) > 0.6) continue;
                if (Math.Abs((outer.MaxPoint.X - inner.MaxPoint.X) / k - BorderRight) > 0.6) continue;
                if (Math.Abs((inner.MinPoint.Y - outer.MinPoint.Y) / k - 5) > 0.6) continue;
                if (Math.Abs((outer.MaxPoint.Y - inner.MaxPoint.Y) / k - 5) > 0.6) continue;
                // The first outer/inner pair that matches wins, in the order the space enumerates
                // its entities.
                return inner;
            }
        }
        return null;
    }

    /// <summary>Вхождение блока на чертеже по имени - без выбора мышью.</summary>
    private static BlockReference? FindInSpace(Transaction tr, Database db, string blockName, ObjectId ownerId)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!bt.Has(blockName)) return null;
        var def = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);
        // With directOnly set to true, only references inserted directly are listed, not those
        // nested inside other blocks; the first one owned by the requested space is returned.
        foreach (ObjectId refId in def.GetBlockReferenceIds(true, false))
        {
            if (tr.GetObject(refId, OpenMode.ForRead) is not BlockReference br) continue;
            if (br.OwnerId == ownerId) return br;
        }
        return null;
    }

    /// <summary>
    /// Like FindInSpace, but the reference must also lie within tolerance of a position.
    /// EnsureTitle passes 1000, so a title up to 1000 units away is reused and one farther off is
    /// ignored.
    /// </summary>
    private static BlockReference? FindNear(Transaction tr, Database db, string blockName,
        ObjectId ownerId, Point3d position, double tolerance)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!bt.Has(blockName)) return null;
        var def = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);
        foreach (ObjectId refId in def.GetBlockReferenceIds(true, false))
        {
            if (tr.GetObject(refId, OpenMode.ForRead) is not BlockReference br) continue;
            if (br.OwnerId != ownerId) continue;
            if (br.Position.DistanceTo(position) <= tolerance) return br;
        }
        return null;
    }

    private static BlockReference InsertLeft(Transaction tr, Database db, BlockTableRecord space,
        Point3d position, double k, ObjectId layerId, ObjectId styleId)
    {
        // This also strips number texts from an existing definition before the new reference is
        // built on it.
        var blockId = EnsureLeftBlock(tr, db, styleId);
        var br = new BlockReference(position, blockId) { ScaleFactors = new Scale3d(k), LayerId = layerId };
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);

        // Значения - только по тегам: обходим определение, без хардкода позиций.
        foreach (ObjectId fieldId in (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead))
        {
            if (tr.GetObject(fieldId, OpenMode.ForRead) is not AttributeDefinition def || def.Constant) continue;
            var attr = new AttributeReference();
            // The block transform of the already scaled reference places each attribute at the
            // reference's position and scale k.
            attr.SetAttributeFromBlock(def, br.BlockTransform);
            // Values are filled by tag from CardStore, so rows are not tied to fixed positions; a
            // tag missing from the definition simply gets no attribute.
            attr.TextString = CardStore.Get(db, def.Tag);
            br.AttributeCollection.AppendAttribute(attr);
            tr.AddNewlyCreatedDBObject(attr, true);
        }
        FitValues(tr, db, br);
        return br;
    }

    private static void FillCardAttributes(Transaction tr, Database db, BlockReference br)
    {
        foreach (ObjectId attrId in br.AttributeCollection)
        {
            // Only attribute references already on the reference are refreshed; tags added to the
            // definition later are not created here.
            if (tr.GetObject(attrId, OpenMode.ForWrite) is AttributeReference attr)
            {
                attr.TextString = CardStore.Get(db, attr.Tag);
            }
        }
        FitValues(tr, db, br);
    }

    /// <summary>
    /// Значения полей в своей строке боковика: подбираем крупнейший шрифт и
    /// сжатие из допустимых, чтобы текст уместился и по длине строки (с зазором),
    /// и по ширине колонки; иначе ставим минимальный и предупреждаем.
    /// </summary>
    private static void FitValues(Transaction tr, Database db, BlockReference br)
    {
        var k = Math.Abs(br.ScaleFactors.X);
        if (k < 1e-9) k = 1;
        foreach (ObjectId attrId in br.AttributeCollection)
        {
            if (tr.GetObject(attrId, OpenMode.ForWrite) is not AttributeReference attr) continue;
            // Only tags listed in LeftValueRows with non-blank text are fitted; blank values keep
            // the 2.5 height from the definition.
            if (!LeftValueRows.TryGetValue(attr.Tag, out var row) || attr.TextString is not { } text0
                || text0.Trim().Length == 0) continue;
            // The text is rotated 90°, so its length runs along Y and is limited by the row height
            // minus a 2 mm gap, e.g. AGR_DATE (140–150) allows 8·k and INV (0–25) allows 23·k.
            var maxHeight = (row.top - row.bottom - 2) * k;
            // The value column spans x 10–15, which is 5 mm; requiring 4 mm leaves a margin around
            // the text height.
            var maxWidth = 4.0 * k;
            var fitted = false;
            // Heights are tried largest first, and for each height every width factor from 1.0
            // down, so a larger font with more compression beats a smaller uncompressed one; the
            // first pair that fits is kept.
            foreach (var height in new[] { 2.5, 2.2, 2.0, 1.8, 1.5, 1.2 })
            {
                foreach (var scale in new[] { 1.0, 0.9, 0.8, 0.7, 0.6, 0.5 })
                {
                    attr.Height = height * k;
                    attr.WidthFactor = scale;
                    // Re-aligning after changing height and width makes GeometricExtents reflect
                    // the new size around the centred anchor; errors are ignored.
                    try { attr.AdjustAlignment(db); } catch { }
                    try
                    {
                        // If the extents cannot be read, this combination counts as not fitting
                        // and the search continues.
                        var e3 = attr.GeometricExtents;
                        if (e3.MaxPoint.Y - e3.MinPoint.Y <= maxHeight + 1e-6 && e3.MaxPoint.X - e3.MinPoint.X <= maxWidth + 1e-6)
                        {
                            fitted = true;
                            break;
                        }
                    }
                    catch { }
                }
                if (fitted) break;
            }
            if (!fitted)
            {
                // Даже минимальный шрифт не влез - поставим минимальный и
                // предупредим: текст придётся сократить, вылезать за строку нельзя.
                attr.Height = 1.2 * k;
                // Height 1.2 and width 0.5 are the smallest values in the two trial lists above.
                attr.WidthFactor = 0.5;
                try { attr.AdjustAlignment(db); } catch { }
                try
                {
                    // The warning goes to the active document's command line when there is one;
                    // any failure to print is ignored so the fit never aborts.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument?.Editor.WriteMessage(
                            $"\nzenroZo: текст графы «{attr.Tag}» ({text0.Length} симв.) " +
                            "не влезает даже при минимальном шрифте - сократите значение.");
                }
                catch { }
            }
        }
    }

    private static ObjectId EnsureLeftBlock(Transaction tr, Database db, ObjectId styleId)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(LeftBlockName))
        {
            // У существующего блока убираем устаревшие номера строк.
            var def = (BlockTableRecord)tr.GetObject(bt[LeftBlockName], OpenMode.ForWrite);
            // An existing definition is cleaned on every call, so older drawings lose the
            // bracketed row numbers the next time a stamp is inserted.
            RemoveNumberTexts(tr, def);
            return def.ObjectId;
        }

        bt.UpgradeOpen();
        var btr = new BlockTableRecord { Name = LeftBlockName, Origin = Point3d.Origin };
        // Lines go on layer 0 with ColorIndex 0 (ByBlock), so they take their colour from the
        // reference's layer or colour.
        void Line(double x1, double y1, double x2, double y2, LineWeight weight)
        {
            var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0))
            { Layer = "0", ColorIndex = 0, LineWeight = weight };
            btr.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }
        // The record is added to the block table before any geometry is appended to it.
        var blockId = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        // Размеры строк формы 3, мм: 25 / 35 / 25 / 20 / 20 / 15 / 10.
        Line(0, 0, LeftStampWidth, 0, LineWeight.LineWeight050);
        Line(LeftStampWidth, 0, LeftStampWidth, LeftStampHeight, LineWeight.LineWeight050);
        Line(LeftStampWidth, LeftStampHeight, 0, LeftStampHeight, LineWeight.LineWeight050);
        Line(0, LeftStampHeight, 0, 0, LineWeight.LineWeight050);
        // Thin vertical lines at x = 5 and x = 10 split the stamp into a 5 mm label column, an
        // empty middle column and a 5 mm value column.
        Line(5, 0, 5, LeftStampHeight, LineWeight.LineWeight018);
        Line(10, 0, 10, LeftStampHeight, LineWeight.LineWeight018);
        // Thick lines at 25, 60 and 85 cross all three columns and close the first three rows.
        foreach (var y in new[] { 25.0, 60, 85 })
        {
            Line(0, y, LeftStampWidth, y, LineWeight.LineWeight050);
        }
        // Lines at 105, 125 and 140 cross the right two columns, but the label column has none at
        // 105, so its "Согласовано" cell spans 85–125.
        foreach (var y in new[] { 105.0, 125, 140 })
        {
            Line(5, y, LeftStampWidth, y, LineWeight.LineWeight018);
            if (y != 105) Line(0, y, 5, y, LineWeight.LineWeight018);
        }

        // Подписи строк (повёрнуты на 90°) и атрибуты значений.
        var rows = new (double y0, double y1, string label, string tag)[]
        {
            (0, 25, "Инв. № подп.", "INV"),
            (25, 60, "Подп. и дата", "STORE_SIGN"),
            (60, 85, "Взам. инв. №", "REPLACE_INV"),
            (85, 105, "Согласовано", "AGR_ROLE"),
            (105, 125, "", "AGR_NAME"),
            (125, 140, "", ""),
            (140, 150, "", "AGR_DATE"),
        };
        // Rows with no tag, such as 125–140, get only their ruling lines; rows with no label get
        // only a value attribute.
        foreach (var row in rows)
        {
            // Подпись и значение - по центру высоты строки.
            var middle = (row.y0 + row.y1) / 2;
            // «Согласовано» - на отметке 105 мм.
            if (row.label.Length > 0)
            {
                // Labels go at x = 2.5, the centre of the left column. AGR_ROLE's label sits at
                // 105, the midpoint of the merged 85–125 cell, not of its own 85–105 row.
                AddText(btr, tr, db, styleId, row.label, 2.5, row.tag == "AGR_ROLE" ? 105 : middle, 2.5, false, null);
            }
            // Атрибут значения - в правой колонке.
            if (row.tag.Length > 0)
            {
                // Value attributes are centred at x = 12.5 in the right column, with an empty
                // default and height 2.5 that FitValues may later reduce.
                AddText(btr, tr, db, styleId, "", 12.5, middle, 2.5, true, row.tag);
            }
        }
        return blockId;
    }

    /// <summary>
    /// Снять номера строк в скобках (старые блоки): при повторной установке
    /// графы обновляем и прежние блоки.
    /// </summary>
    private static void RemoveNumberTexts(Transaction tr, BlockTableRecord def)
    {
        // Ids are collected first and erased afterwards, so the record is not changed while it is
        // being enumerated.
        var obsolete = new System.Collections.Generic.List<ObjectId>();
        foreach (ObjectId id in def)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not DBText t) continue;
            var text = t.TextString ?? "";
            // Only a bracketed run of one or more digits matches: "(12)" does, but "()" (too
            // short) and "(1a)" do not.
            if (text.Length > 2 && text[0] == '(' && text[^1] == ')'
                && text[1..^1].All(char.IsDigit)) obsolete.Add(id);
        }
        foreach (var id in obsolete) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
    }

    /// <summary>Вертикальный текст: поворот на 90 против часовой, якорь выравнивания.</summary>
    private static void AddText(BlockTableRecord btr, Transaction tr, Database db, ObjectId styleId,
        string text, double x, double y, double height, bool attribute, string? tag)
    {
        // AttributeDefinition derives from DBText, so one set of style, rotation and alignment
        // settings serves both labels and value fields; the prompt repeats the tag.
        DBText item = attribute
            ? new AttributeDefinition { Tag = tag!, Prompt = tag!, TextString = "" }
            : new DBText { TextString = text };
        item.TextStyleId = styleId;
        item.Layer = "0";
        item.ColorIndex = 0;
        item.Height = height;
        // A rotation of π/2 makes the text read from bottom to top along the stamp's long side.
        item.Rotation = Math.PI / 2;
        item.HorizontalMode = TextHorizontalMode.TextCenter;
        item.VerticalMode = TextVerticalMode.TextVerticalMid;
        // With centre/middle alignment, AlignmentPoint is the anchor; AdjustAlignment after
        // appending recomputes Position from it.
        item.Position = item.AlignmentPoint = new Point3d(x, y, 0);
        btr.AppendEntity(item);
        tr.AddNewlyCreatedDBObject(item, true);
        item.AdjustAlignment(db);
    }

    private static ObjectId EnsureTitleBlock(Transaction tr, Database db, ObjectId styleId)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(TitleBlockName)) return bt[TitleBlockName];
        bt.UpgradeOpen();

        var btr = new BlockTableRecord { Name = TitleBlockName, Origin = Point3d.Origin };
        var blockId = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        // The single TITLE attribute is centred on the block origin, so the reference's insertion
        // point becomes the centre of the title text.
        var attr = new AttributeDefinition
        {
            Tag = "TITLE", Prompt = "Наименование исполнительной схемы", TextString = "",
            Height = 5, TextStyleId = styleId, Layer = "0", ColorIndex = 0,
            HorizontalMode = TextHorizontalMode.TextCenter,
            VerticalMode = TextVerticalMode.TextVerticalMid,
        };
        attr.Position = attr.AlignmentPoint = Point3d.Origin;
        btr.AppendEntity(attr);
        tr.AddNewlyCreatedDBObject(attr, true);
        attr.AdjustAlignment(db);
        return blockId;
    }

    /// <summary>
    /// Название схемы на листе - по центру над основным видовым экраном, на 5
    /// единиц выше его верхней границы. Уже вставленный блок переносится и
    /// получает новый текст.
    /// </summary>
    private static void EnsureTitle(Transaction tr, Database db, BlockTableRecord space,
        string title, ObjectId layerId, ObjectId styleId)
    {
        var main = MainViewport(tr, space);
        // A sheet with no qualifying viewport gets no title and is left unchanged.
        if (main == null) return;
        var ext = main.GeometricExtents;
        // The anchor is the viewport's horizontal centre, 5 units above its top edge, in sheet
        // units with no scaling.
        var position = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, ext.MaxPoint.Y + 5, 0);

        var br = FindNear(tr, db, TitleBlockName, space.ObjectId, position, 1000);
        if (br == null)
        {
            br = new BlockReference(position, EnsureTitleBlock(tr, db, styleId)) { LayerId = layerId };
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            // New attribute references start empty; the loop below then writes the title into both
            // new and reused references.
            foreach (ObjectId attId in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
            {
                if (tr.GetObject(attId, OpenMode.ForRead) is not AttributeDefinition att || att.Constant) continue;
                var attr = new AttributeReference();
                attr.SetAttributeFromBlock(att, br.BlockTransform);
                br.AttributeCollection.AppendAttribute(attr);
                tr.AddNewlyCreatedDBObject(attr, true);
            }
        }
        else
        {
            br.UpgradeOpen();
            // A reused title is moved to the anchor even when it is already there.
            br.TransformBy(Matrix3d.Displacement(br.Position.GetVectorTo(position)));
        }

        foreach (ObjectId attId in br.AttributeCollection)
        {
            if (tr.GetObject(attId, OpenMode.ForWrite) is AttributeReference attr && attr.Tag == "TITLE")
            {
                attr.TextString = title;
            }
        }
    }

    /// <summary>
    /// Основной видовой экран листа - с самой большой площадью (кроме экрана
    /// самого листа с номером 1).
    /// </summary>
    private static Viewport? MainViewport(Transaction tr, BlockTableRecord space)
    {
        var viewports = new System.Collections.Generic.List<Viewport>();
        foreach (ObjectId id in space)
        {
            // Viewport number 1 is skipped. Any viewport whose area is 1 square unit or less, or
            // whose extents throw, is also dropped.
            if (tr.GetObject(id, OpenMode.ForRead) is not Viewport vp || vp.Number == 1) continue;
            try
            {
                var ext = vp.GeometricExtents;
                if (Math.Max(0, ext.MaxPoint.X - ext.MinPoint.X) * Math.Max(0, ext.MaxPoint.Y - ext.MinPoint.Y) > 1) viewports.Add(vp);
            }
            catch { }
        }
        // Extents are read a second time for sorting; among equal areas, the first in the space's
        // order is kept. An empty list gives null.
        return viewports.OrderByDescending(vp =>
        {
            var ext = vp.GeometricExtents;
            return (ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y);
        }).FirstOrDefault();
    }
}
