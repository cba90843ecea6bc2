/*
 * Holds help text and Latin command names for point import and export, and prints a load notice to
 * an editor.
 */
using Autodesk.AutoCAD.EditorInput;

namespace zenroZo;

/// <summary>
/// Импорт/экспорт геодезических точек: справочные сведения о командах.
/// </summary>
public class ImpExpCommands
{
    public const string HelpDescription = "Импорт/экспорт геодезических точек: TXT/CSV и журнал тахеометра Sokkia SDR33";
    public const string HelpCommands = "ИМПТЧК, ИМПSDR, ЭКСПТЧК (лат.: IMPPTS, IMPSDR, EXPPTS)";
    public const string CmdImportPts = "IMPPTS";
    public const string CmdImportSdr = "IMPSDR";
    public const string CmdExportPts = "EXPPTS";

    /// <summary>
    /// A null editor means nothing is printed.
    /// </summary>
    public static void PrintLoadMessage(Editor ed)
    {
        ed?.WriteMessage($"\nЗагружено: {HelpDescription}. Команды: {HelpCommands}");
    }
}
