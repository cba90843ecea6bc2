using Xunit;

namespace zenroZo.Tests;

public class StorageTests
{
    [Fact]
    public void StorageTestMigratesTheLegacyCardAndKeepsProgramsAndEquipment()
    {
        // The command logs to a Windows path, which here is a file name in the current folder.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenroZo_storage_" + Guid.NewGuid().ToString("N"))).FullName;
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            var output = HostRun.Run("ZENROZOSTORAGETEST\n");
            Assert.Contains("MIGRATED_OBJ=Старый объект; SHIFR=OLD-1", output);
            Assert.Contains("CARD_OBJ=Новый объект; TYPE=BUILDING; PROGRAMS=1;", output);
            Assert.Contains("ROOT=CARD,PROGRAMS", output);
            Assert.Contains("EQUIP=2; FIRST=Sokkia CX-105", output);
            Assert.Contains("STORAGE_TEST_DONE", output);
            Assert.Equal("Новый объект", CardStore.Get(HostRun.Db, "OBJ"));
        }
        finally { Environment.CurrentDirectory = cwd; Directory.Delete(dir, true); }
    }
}
