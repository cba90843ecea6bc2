/*
 * Gathers reference points from model-space entities whose layer matches one of the given axis
 * layers, case-insensitively, then computes their centroid, axis-aligned bounding box and box
 * diagonal. Lines give both ends, polylines give every vertex, and splines give their control
 * points, or their fit points when there are no control points. A block reference gives the points
 * of the geometry inside its definition, mapped to world coordinates and recursing into nested
 * blocks. If that yields nothing, the block gives its insertion point, labelled with its
 * AXIS_LABEL attribute or its block name. The caller supplies the open transaction, and everything
 * is opened for read only.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace zenroZo_align.Align;

/// <summary>
/// Поиск опорных точек осей на заданных слоях, включая геометрию
/// внутри блоков (с рекурсивным обходом вложенных блоков).
/// </summary>
internal static class AxisFinder
{
    /// <summary>
    /// Слои по умолчанию, используемые для осей.
    /// </summary>
    public static readonly string[] DefaultAxisLayers =
        new[] { "GEOD_AXES", "AXES" };

    /// <summary>
    /// Находит все точки осей/линий на указанных слоях в открытой транзакции.
    /// </summary>
    public static AxisSet FindAxes(
        Transaction tr,
        Database db,
        IReadOnlyCollection<string> axisLayers)
    {
        // If no entity matches, the set is returned with no points. Centroid, MinPoint and
        // MaxPoint keep the default origin, and BoundingDiagonal stays 0.
        AxisSet set = new AxisSet();

        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
            bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

        // Only top-level model-space entities are filtered by layer. Geometry inside a block
        // counts whenever the block reference itself lies on an axis layer.
        foreach (ObjectId id in ms)
        {
            Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent is null) continue;
            if (!ContainsLayer(axisLayers, ent.Layer)) continue;

            switch (ent)
            {
                case Line line:
                    Add(set, line.StartPoint, null, "Line", ent.Layer);
                    Add(set, line.EndPoint, null, "Line", ent.Layer);
                    break;
                // Only vertices are taken, so a bulged arc segment adds its two end vertices and
                // no point along the arc.
                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        Add(set, pl.GetPoint3dAt(i), null, "Polyline", ent.Layer);
                    break;
                case Polyline2d pl2:
                    foreach (ObjectId vid in pl2)
                    {
                        var v = tr.GetObject(vid, OpenMode.ForRead) as Vertex2d;
                        if (v != null)
                            Add(set, v.Position, null, "Polyline2d", ent.Layer);
                    }
                    break;
                case Polyline3d pl3:
                    foreach (ObjectId vid in pl3)
                    {
                        var v = tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d;
                        if (v != null)
                            Add(set, v.Position, null, "Polyline3d", ent.Layer);
                    }
                    break;
                case BlockReference blRef:
                    // Сначала пробуем взять геометрию блока (рекурсивно)
                    List<(Point3d pt, string kind)> inner =
                        ExtractBlockGeometryPoints(tr, blRef);
                    // When the block contributes geometry, its insertion point and label are not
                    // added, and every point carries a null label.
                    if (inner.Count > 0)
                    {
                        foreach ((Point3d p, string kind) in inner)
                            Add(set, p, null, kind, ent.Layer);
                        break;
                    }
                    // Если внутри блока ничего геометрического нет — fallback
                    // на точку вставки с атрибутом AXIS_LABEL
                    string? label = TryGetAxisLabelAttribute(tr, blRef);
                    // The label falls back from the AXIS_LABEL attribute to the block name, so
                    // points added here always have a non-null label.
                    Add(set, blRef.Position, label ?? blRef.Name, "BlockReference", ent.Layer);
                    break;

                case Spline sp:
                    AddSplinePoints(set, sp, ent.Layer);
                    break;
            }
        }

        // Центроид и bounding - считаем только после сбора всех точек
        if (set.Points.Count > 0)
        {
            // Minimums start at double.MaxValue and maximums at double.MinValue, the most negative
            // double, so the first point sets both bounds.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            double sx = 0, sy = 0, sz = 0;
            foreach (AxisPoint ap in set.Points)
            {
                minX = Math.Min(minX, ap.Point.X); maxX = Math.Max(maxX, ap.Point.X);
                minY = Math.Min(minY, ap.Point.Y); maxY = Math.Max(maxY, ap.Point.Y);
                minZ = Math.Min(minZ, ap.Point.Z); maxZ = Math.Max(maxZ, ap.Point.Z);
                sx += ap.Point.X; sy += ap.Point.Y; sz += ap.Point.Z;
            }
            // The centroid is a plain average over points, so entities with more vertices pull it
            // harder. For a line (0,0)-(10,0) plus a polyline (0,5),(2,5),(4,5), the centroid is
            // (16/5, 15/5) = (3.2, 3).
            int n = set.Points.Count;
            set.Centroid = new Point3d(sx / n, sy / n, sz / n);
            set.MinPoint = new Point3d(minX, minY, minZ);
            set.MaxPoint = new Point3d(maxX, maxY, maxZ);
            // Continuing that example, the box runs from (0,0) to (10,5), so the diagonal is √125
            // ≈ 11.18.
            set.BoundingDiagonal = set.MinPoint.DistanceTo(set.MaxPoint);
        }

        return set;
    }

    /// <summary>
    /// Linear, case-insensitive scan. An empty layer collection matches nothing, so FindAxes then
    /// returns an empty set.
    /// </summary>
    private static bool ContainsLayer(
        IReadOnlyCollection<string> layers, string layerName)
    {
        foreach (string l in layers)
            if (string.Equals(l, layerName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void Add(AxisSet set, Point3d pt, string? label, string kind, string layer)
    {
        set.Points.Add(new AxisPoint
        {
            Point = pt,
            Label = label,
            SourceKind = kind,
            Layer = layer
        });
    }

    /// <summary>
    /// Рекурсивный обход BlockTableRecord-ов (даже вложенных): возвращает
    /// все координатные точки из примитивов внутри блока с трансформацией
    /// в мировые координаты.
    /// Распознаёт Line, Polyline (все вершины), Polyline2d, Polyline3d,
    /// Spline (control points). Без фильтра по слою — слой геометрии внутри
    /// блока может быть любым (0, дефолт блока и т. п.).
    /// Если такие точки не найдены (блок пустой/непонятный), вернём пустой
    /// список — caller может fallback'нуть на ATTDEF-атрибут.
    /// </summary>
    private static List<(Point3d pt, string kind)> ExtractBlockGeometryPoints(
        Transaction tr, BlockReference br, int depth = 0)
    {
        var result = new List<(Point3d pt, string kind)>();
        // The outermost block is depth 0, so definitions up to six levels deep are read. Anything
        // deeper adds no points, and the limit also ends cycles between nested block definitions.
        if (depth > 5) return result; // защита от бесконечной рекурсии

        BlockTableRecord? btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)
            as BlockTableRecord;
        if (btr is null) return result;

        foreach (ObjectId id in btr)
        {
            Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent is null) continue;

            switch (ent)
            {
                case Line line:
                    // BlockTransform maps definition coordinates into the space that holds this
                    // reference, so for a top-level reference the result is in world coordinates.
                    result.Add((line.StartPoint.TransformBy(br.BlockTransform), "Line(в блоке)"));
                    result.Add((line.EndPoint.TransformBy(br.BlockTransform), "Line(в блоке)"));
                    break;

                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        result.Add((pl.GetPoint3dAt(i).TransformBy(br.BlockTransform), "Polyline(в блоке)"));
                    break;

                case Polyline2d pl2:
                    foreach (ObjectId vid in pl2)
                    {
                        if (tr.GetObject(vid, OpenMode.ForRead) is Vertex2d v)
                            result.Add((v.Position.TransformBy(br.BlockTransform), "Polyline2d(в блоке)"));
                    }
                    break;

                case Polyline3d pl3:
                    foreach (ObjectId vid in pl3)
                    {
                        if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v)
                            result.Add((v.Position.TransformBy(br.BlockTransform), "Polyline3d(в блоке)"));
                    }
                    break;

                // Uses the same control-point-then-fit-point rule as AddSplinePoints, but with its
                // own kind text.
                case Spline sp:
                    int cp = sp.NumControlPoints;
                    if (cp > 0)
                    {
                        for (int i = 0; i < cp; i++)
                            result.Add((sp.GetControlPointAt(i).TransformBy(br.BlockTransform), "Spline(в блоке)"));
                    }
                    else
                    {
                        int fp = sp.NumFitPoints;
                        for (int i = 0; i < fp; i++)
                            result.Add((sp.GetFitPointAt(i).TransformBy(br.BlockTransform), "Spline(в блоке)"));
                    }
                    break;

                case BlockReference innerBr:
                    // Рекурсия во вложенные блоки
                    foreach ((var pt, string kind) in ExtractBlockGeometryPoints(tr, innerBr, depth + 1))
                        result.Add((pt.TransformBy(br.BlockTransform), kind));
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Backward-compat helper: вернёт значение атрибута AXIS_LABEL, если есть.
    /// </summary>
    private static string? TryGetAxisLabelAttribute(Transaction tr, BlockReference br)
    {
        // The first attribute whose tag matches AXIS_LABEL case-insensitively wins, and its text
        // may be an empty string.
        foreach (ObjectId aid in br.AttributeCollection)
        {
            AttributeReference? att = tr.GetObject(aid, OpenMode.ForRead)
                as AttributeReference;
            if (att is not null && string.Equals(att.Tag, "AXIS_LABEL", StringComparison.OrdinalIgnoreCase))
                return att.TextString;
        }
        return null;
    }

    /// <summary>
    /// Для Spline берём ControlPoints (или FitPoints, если их нет).
    /// </summary>
    private static void AddSplinePoints(AxisSet set, Spline spline, string layer)
    {
        // Control points usually lie off the curve, so they describe the spline's control polygon
        // rather than points on the spline itself.
        int n = spline.NumControlPoints;
        if (n > 0)
        {
            for (int i = 0; i < n; i++)
                Add(set, spline.GetControlPointAt(i), null, "Spline(control)", layer);
        }
        else
        {
            n = spline.NumFitPoints;
            for (int i = 0; i < n; i++)
                Add(set, spline.GetFitPointAt(i), null, "Spline(fit)", layer);
        }
    }
}
