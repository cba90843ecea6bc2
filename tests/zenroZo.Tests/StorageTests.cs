/*
 * Checks that storage moves from the legacy dictionary roots to the new one. A drawing is built
 * holding a card and one program under the old root names, and then one equipment write is made.
 * The test checks that the legacy card values can be read afterward through ProjectCardStore and
 * CardStore. It then runs ZENROZOSTORAGETEST on the same drawing, matches the markers the command
 * prints, and reads the card's new object name back. The process-wide current folder is set to a
 * fresh temp folder for the run, then restored and the folder deleted in finally.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace zenroZo.Tests;

public class StorageTests
{
    [Fact]
    public void StorageTestMigratesTheLegacyCardAndKeepsProgramsAndEquipment()
    {
        // The command logs to a Windows path, which here is a file name in the current folder.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenroZo_storage_" + Guid.NewGuid().ToString("N"))).FullName;
        // The original folder is saved so finally can make it current again before the temp folder
        // is deleted.
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            // A drawing of the old standard: the card and one program under the legacy roots.
            HostRun.Run("");
            // Run("") gives an empty drawing, and the legacy roots are then written straight into
            // its named objects dictionary.
            var db = HostRun.Db;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // Each tuple becomes a root dictionary in the named objects dictionary, holding
                // one Xrecord under the given key. The card record alternates type-1 keys with
                // type-300 values as the OBJ, SHIFR and ZERO pairs.
                foreach (var (root, key, data) in new[]
                {
                    ("GEODESAI_CARD", "DATA", new ResultBuffer(new TypedValue(1, "OBJ"), new TypedValue(300, "Старый объект"),
                        new TypedValue(1, "SHIFR"), new TypedValue(300, "OLD-1"), new TypedValue(1, "ZERO"), new TypedValue(300, "152.300"))),
                    ("ZENROZO_PROGRAMS", "2025-05-01_10-00-00", new ResultBuffer(new TypedValue(1, "старая программа")))
                })
                {
                    var dict = new DBDictionary();
                    nod.SetAt(root, dict);
                    tr.AddNewlyCreatedDBObject(dict, true);
                    var xr = new Xrecord { Data = data };
                    dict.SetAt(key, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                tr.Commit();
            }
            // The first write into the new root carries the legacy entries over.
            EquipStore.Write(db, new[] { new EquipItem { Model = "Leica NA730" } });
            // Both reads pass only if the legacy card, ZERO value 152.300 included, was carried
            // into the new root by the equipment write above.
            Assert.Equal(("Старый объект", "152.300"), (ProjectCardStore.Read(db).Obj, CardStore.Get(db, "ZERO")));
            Assert.Equal("Leica NA730", EquipStore.Read(db).Single().Model);

            // keep: true runs the command on the drawing built above, so the migrated entries are
            // still present.
            var output = HostRun.Run("ZENROZOSTORAGETEST\n", keep: true);
            Assert.Contains("MIGRATED_OBJ=Старый объект; SHIFR=OLD-1", output);
            Assert.Contains("CARD_OBJ=Новый объект; TYPE=BUILDING; PROGRAMS=2;", output);
            Assert.Contains("ROOT=CARD,PROGRAMS", output);
            Assert.Contains("EQUIP=2; FIRST=Sokkia CX-105", output);
            Assert.Contains("STORAGE_TEST_DONE", output);
            // The drawing is read after the command returns, so this confirms that the card change
            // persisted and was not only printed.
            Assert.Equal("Новый объект", CardStore.Get(HostRun.Db, "OBJ"));
        }
        finally { Environment.CurrentDirectory = cwd; Directory.Delete(dir, true); }
    }
}
