/*
 * Erases dimensions, leaders and multileaders from the model space of the open drawing, and brings
 * named dimension and text styles over from a reference DWG file. EraseOldAnnotations works in one
 * transaction and leaves alone any annotation on a layer listed in axesLayers.
 * ApplyReferenceStyles reads the reference file into a separate database and passes each named
 * style to CopyStyleIfMissing. That helper copies a style only when the target has no record with
 * that name. A second transaction then makes each style current in the target, but only if a
 * record with that name now exists there.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using System.Collections.Generic;
using System;
using System.IO;

namespace zenroZo_align.Align;

/// <summary>
/// Замена аннотаций:
/// 1. Удаляет старые AcDbDimension / AcDbLeader / AcDbMLeader вне слоёв осей
/// 2. Применяет стили из эталона (DimStyleName, TextStyleName), если они есть
/// </summary>
internal static class AnnotationRebuilder
{
    /// <summary>
    /// Returns how many entities were erased. If axesLayers is empty, no entity is exempt, so every
    /// dimension, leader and multileader in model space is erased.
    /// </summary>
    public static int EraseOldAnnotations(
        Document doc,
        IReadOnlyCollection<string> axesLayers,
        Editor ed)
    {
        Database db = doc.Database;
        int erased = 0;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Ids are gathered during the read-only scan and erased in a second loop, so the walk
            // over model space finishes before any entity is opened for write.
            var toErase = new List<ObjectId>();
            foreach (ObjectId id in ms)
            {
                Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent is null || ent.IsErased) continue;

                bool onAxisLayer = false;
                foreach (string layer in axesLayers)
                {
                    // Layer names are matched case-insensitively, so an entity on layer "axes" is
                    // kept when "AXES" is listed.
                    if (string.Equals(ent.Layer, layer, StringComparison.OrdinalIgnoreCase))
                    {
                        onAxisLayer = true;
                        break;
                    }
                }
                if (onAxisLayer) continue;

                // Только аннотации: Dimension, Leader, MLeader
                if (ent is Dimension or Leader or MLeader)
                    toErase.Add(id);
            }

            foreach (ObjectId id in toErase)
            {
                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                ent.Erase();
                erased++;
            }

            tr.Commit();
        }

        return erased;
    }

    /// <summary>
    /// Если эталон знает стили — копирует их в target (если их там ещё нет)
    /// и делает их текущими стилями чертежа.
    /// </summary>
    public static void ApplyReferenceStyles(
        Document doc,
        string refFilePath,
        string? dimStyleName,
        string? textStyleName,
        Editor ed)
    {
        // If both names are null or empty, the method returns before opening the reference file or
        // touching the target.
        if (string.IsNullOrEmpty(dimStyleName) &&
            string.IsNullOrEmpty(textStyleName))
            return;

        Database targetDb = doc.Database;
        // A side database with no default objects and no document is used, and it is disposed when
        // the using block ends. Any failure in ReadDwgFile is not caught, so it propagates to the
        // caller before any style is copied.
        using (Database refDb = new Database(false, true))
        {
            refDb.ReadDwgFile(refFilePath, FileShare.Read, true, null);

            if (!string.IsNullOrEmpty(dimStyleName))
                CopyStyleIfMissing(refDb, targetDb, refDb.DimStyleTableId,
                    targetDb.DimStyleTableId, dimStyleName, ed, "размеров");

            if (!string.IsNullOrEmpty(textStyleName))
                CopyStyleIfMissing(refDb, targetDb, refDb.TextStyleTableId,
                    targetDb.TextStyleTableId, textStyleName, ed, "текста");
        }

        // Принудительно выставить активные стили в target
        using (Transaction tr = targetDb.TransactionManager.StartTransaction())
        {
            // A style becomes current only if the target has it after copying. If neither drawing
            // has the name, the current style stays as it was.
            if (!string.IsNullOrEmpty(dimStyleName))
            {
                DimStyleTable dimTable = (DimStyleTable)tr.GetObject(
                    targetDb.DimStyleTableId, OpenMode.ForRead);
                if (dimTable.Has(dimStyleName))
                    targetDb.Dimstyle = dimTable[dimStyleName];
            }
            if (!string.IsNullOrEmpty(textStyleName))
            {
                TextStyleTable textTable = (TextStyleTable)tr.GetObject(
                    targetDb.TextStyleTableId, OpenMode.ForRead);
                if (textTable.Has(textStyleName))
                    targetDb.Textstyle = textTable[textStyleName];
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Returns silently if the source lacks the style. An existing target record with the same name
    /// is kept as it is, even if its settings differ. Otherwise the record is cloned into the
    /// target table.
    /// </summary>
    private static void CopyStyleIfMissing(
        Database sourceDb, Database targetDb,
        ObjectId sourceTableId, ObjectId targetTableId,
        string styleName, Editor ed, string kindForLog)
    {
        ObjectId sourceStyleId;
        using (Transaction trS = sourceDb.TransactionManager.StartTransaction())
        {
            SymbolTable src = (SymbolTable)trS.GetObject(sourceTableId, OpenMode.ForRead);
            if (!src.Has(styleName))
                return;
            sourceStyleId = src[styleName];
            trS.Commit();
        }

        // Если уже есть — не трогаем
        using (Transaction trT = targetDb.TransactionManager.StartTransaction())
        {
            SymbolTable tgt = (SymbolTable)trT.GetObject(targetTableId, OpenMode.ForRead);
            if (tgt.Has(styleName))
            {
                trT.Commit();
                return;
            }
            trT.Commit();
        }

        // Копируем запись стиля через WBlockClone
        ObjectIdCollection ids = new ObjectIdCollection { sourceStyleId };
        IdMapping map = new IdMapping();
        try
        {
            // Because same-named records were excluded above, the Replace option does not
            // overwrite a target style on this path.
            sourceDb.WblockCloneObjects(
                ids, targetTableId, map,
                DuplicateRecordCloning.Replace, false);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            // Clone failures are written to the editor instead of being thrown, so the rest of
            // ApplyReferenceStyles still runs.
            ed.WriteMessage(
                $"\n[zenroZo_align] Не удалось скопировать стиль {kindForLog} \"{styleName}\" из эталона: {ex.Message}");
        }
    }
}
