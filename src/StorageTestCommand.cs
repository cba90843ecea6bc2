/*
 * Runs an end-to-end check of drawing storage from the AutoCAD command line. It seeds a legacy
 * GEODESAI_CARD entry if absent, reads the card through ProjectCardStore, then writes an updated
 * card, a code program and two equipment items through their stores and reads them back. Each step
 * prints KEY=VALUE markers to the editor and appends timestamped lines to a result file, so a run
 * can be checked outside AutoCAD. An exception before the save ends the run with an error message,
 * while a failed save is only logged.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Codes;

namespace zenroZo;

/// <summary>
/// Проверка хранилища в чертеже:
/// создать старую карту, прочитать, записать по новому стандарту, сохранить копию.
/// </summary>
public static class StorageTestCommand
{
    [CommandMethod("ZENROZOSTORAGETEST")]
    public static void Run()
    {
        Log("start");
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an active document there is no database to test, so the command stops after
        // logging.
        if (doc == null) { Log("no doc"); return; }
        Database db = doc.Database;
        Editor ed = doc.Editor;

        try
        {
            // ---- старый стандарт эскиза (до миграции) ----
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // The legacy entry is seeded only once, so on later runs an existing GEODESAI_CARD
                // is left with whatever it holds.
                if (!nod.Contains("GEODESAI_CARD"))
                {
                    // The dictionary was opened for read, and SetAt needs write access.
                    nod.UpgradeOpen();
                    var oldRoot = new DBDictionary();
                    nod.SetAt("GEODESAI_CARD", oldRoot);
                    // Each new object is registered with the transaction after SetAt gives it an
                    // owner, so the commit includes it.
                    tr.AddNewlyCreatedDBObject(oldRoot, true);
                    // The buffer holds alternating tag and value pairs: code 1 carries the key
                    // (OBJ, SHIFR) and code 300 carries its text.
                    var rb = new ResultBuffer(
                        new TypedValue(1, "OBJ"), new TypedValue(300, "Старый объект"),
                        new TypedValue(1, "SHIFR"), new TypedValue(300, "OLD-1"));
                    var xr = new Xrecord { Data = rb };
                    oldRoot.SetAt("DATA", xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                // Committing here puts the seeded entry in the database before ProjectCardStore
                // reads it.
                tr.Commit();
            }
            ProjectCard migrated = ProjectCardStore.Read(db);
            Log($"migrated obj={migrated.Obj} shifr={migrated.Shifr}");
            ed.WriteMessage($"\nMIGRATED_OBJ={migrated.Obj}; SHIFR={migrated.Shifr}");

            // ---- карта проекта: записать и перечитать ----
            migrated.Obj = "Новый объект"; migrated.Shifr = "T-1"; migrated.Type = "BUILDING";
            // The card returned by Read is changed in place and written back.
            ProjectCardStore.Write(db, migrated);

            var prog = ProgramRecord.FromResult(
                "проверка",
                new[] { new ProgramLine { Code = "PIL", Quantity = "2", Name = "Свая" },
                        new ProgramLine { Code = "WLB", Quantity = "1", Name = "Стена подвала" } },
                "Новый объект", "T-1", "zenroZo", DateTime.Today);
            string programKey = CodeProgramStore.Save(db, prog);

            ProjectCard card = ProjectCardStore.Read(db);
            var progs = CodeProgramStore.All(db);
            ed.WriteMessage($"\nCARD_OBJ={card.Obj}; TYPE={card.Type}; PROGRAMS={progs.Count}; KEY={programKey}");

            // ---- показать корень zenroZo ----
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // If no store has created ZENROZO_DATA, ROOT=нет is printed instead of a key list.
                if (nod.Contains("ZENROZO_DATA"))
                {
                    var root = (DBDictionary)tr.GetObject(nod.GetAt("ZENROZO_DATA"), OpenMode.ForRead);
                    var keys = new List<string>();
                    foreach (DBDictionaryEntry e in root) keys.Add(e.Key);
                    // Sorting makes the printed key list independent of dictionary iteration
                    // order.
                    keys.Sort();
                    ed.WriteMessage("\nROOT=" + string.Join(",", keys));
                }
                else ed.WriteMessage("\nROOT=нет");
            }

            // ---- Оборудование ----
            var samples = new List<EquipItem>
            {
                new EquipItem { Type = "Тахеометр", Model = "Sokkia CX-105", Serial = "12345",
                                CertNo = "С-1", CheckDate = "01.11.2026", ValidTo = "01.11.2027",
                                Owner = "zenroZo", InDocs = true },
                new EquipItem { Type = "Нивелир", Model = "Sokkia SDL30", Serial = "67890",
                                CertNo = "С-2", CheckDate = "01.10.2026", ValidTo = "01.10.2027",
                                Owner = "zenroZo", InDocs = false },
            };
            EquipStore.Write(db, samples);
            var eq = EquipStore.Read(db);
            // FIRST is empty when Read returns no items, so no index is taken on an empty list.
            ed.WriteMessage($"\nEQUIP={eq.Count}; FIRST={(eq.Count > 0 ? eq[0].Model : "")}");
            Log($"equip={eq.Count}");

            // ---- сохранить копию чертежа ----
            string saveAs = @"E:\zenroZo\work\storage-test\equip.dwg";
            // This inner try keeps a save failure from reaching the outer handler, so
            // STORAGE_TEST_DONE is still printed. The target folder already exists if the earlier
            // Log calls managed to create it.
            try
            {
                db.SaveAs(saveAs, DwgVersion.AC1032);   // 2018+
                ed.WriteMessage($"\nSAVED={saveAs}");
                Log("saved " + saveAs);
            }
            catch (System.Exception ex) { Log("save ERR " + ex.Message); }

            ed.WriteMessage("\nSTORAGE_TEST_DONE");
            Log("done");
        }
        catch (System.Exception ex)
        {
            // The log gets the full exception text with its stack trace, while the editor shows
            // only the message.
            Log("ERR " + ex);
            ed.WriteMessage("\nSTORAGE ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Log appends one HH:mm:ss-stamped line per call and creates the folder first.
    /// </summary>
    private static void Log(string s)
    {
        try
        {
            System.IO.Directory.CreateDirectory(@"E:\zenroZo\work\storage-test");
            System.IO.File.AppendAllText(
                @"E:\zenroZo\work\storage-test\result.txt",
                DateTime.Now.ToString("HH:mm:ss") + " " + s + "\r\n");
        }
        catch { /* трасса не должна рушить команду */ }
    }
}
