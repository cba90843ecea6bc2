using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System;

namespace zenroZo_align.Align;

/// <summary>
/// Трансформация геометрии target-чертежа в систему эталона.
/// </summary>
internal static class GeometryTransformer
{
    /// <summary>
    /// Применяет affine-трансформацию к каждому Entity в ModelSpace target-DB:
    ///   T(p) = offset + scale * (R(angle) * (p - pivot) + pivot)
    ///
    /// Поворот выполняется вокруг pivot, а не вокруг (0,0).
    /// </summary>
    /// <returns>Количество трансформированных объектов</returns>
    public static int Transform(
        Document doc,
        Point3d pivot,
        Vector3d offset,
        double scale,
        double angleRadians,
        Editor ed,
        out List<string> nonZeroZHandles)
    {
        nonZeroZHandles = new List<string>();
        Database db = doc.Database;
        int transformed = 0;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Строим одну матрицу вместо 3 композиций на каждый объект
            // 1) Поворот вокруг pivot на angleRadians
            // 2) Масштабирование относительно origin
            // 3) Смещение
            Matrix3d rotation = Matrix3d.Rotation(angleRadians, Vector3d.ZAxis, pivot);
            Matrix3d displacement = Matrix3d.Displacement(offset);
            Matrix3d scaling = Matrix3d.Scaling(scale, Point3d.Origin);
            // Applied right to left: rotation about pivot, then scaling about the origin, then the
            // offset. Scaling is not about pivot, so pivot itself moves: pivot (100,0,0), angle 0,
            // scale 2, offset (5,0,0) sends it to (205,0,0).
            Matrix3d affine = displacement * scaling * rotation;

            // Ids are collected first and changed in a second pass, so model space is not altered
            // while enumerated. Paper space is left as it is.
            var entIds = new List<ObjectId>();
            foreach (ObjectId id in ms)
            {
                Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent is null) continue;

                // Пропускаем только удалённые объекты. Сдвигаем вообще всё,
                // включая подписи, — иначе они останутся на месте
                // после сдвига своей геометрии.
                if (ent.IsErased) continue;

                entIds.Add(id);
            }

            foreach (ObjectId id in entIds)
            {
                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                // Z до трансформации — чтобы понять, на какой он высоте (для 3D-чертежей)
                double preZ = TryGetRepresentativeZ(ent);

                try
                {
                    // A failing entity is logged, not counted and not reported for Z. The rest are
                    // still transformed and committed.
                    ent.TransformBy(affine);
                    transformed++;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    ed.WriteMessage(
                        $"\n[zenroZo_align] Не удалось трансформировать объект {id.Handle} ({ent.GetType().Name}): {ex.Message}");
                    continue;
                }

                // Если исходная высота объекта ненулевая — сообщаем в отчёт.
                if (Math.Abs(preZ) > 1e-6)
                {
                    nonZeroZHandles.Add(id.Handle.ToString());
                }
            }

            tr.Commit();
        }

        return transformed;
    }

    /// <summary>Z берём из минимальной точки габаритов объекта; при ошибке — 0.</summary>
    private static double TryGetRepresentativeZ(Entity ent)
    {
        // Entities without extents throw here and yield 0, so they never appear in
        // nonZeroZHandles.
        try
        {
            var ext = ent.GeometricExtents;
            return ext.MinPoint.Z;
        }
        catch { return 0; }
    }
}
