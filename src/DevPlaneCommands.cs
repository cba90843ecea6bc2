/*
 * Declares the command name and help strings for deviations from an inclined plane given by three
 * points, and prints them to an editor on load.
 */
namespace zenroZo
{
    public class DevPlaneCommands
    {
        public const string HelpDescription = "Отклонения точек/полилиний от наклонной проектной плоскости, заданной 3 точками";
        public const string HelpCommands = "DEVPLANE";

        public const string CmdDevPlane = "DEVPLANE";

        public static void PrintLoadMessage(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }
    }
}
