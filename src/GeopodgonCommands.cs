namespace zenroZo
{
    /// <summary>Геоподгон: текст справки и имя команды для сообщения при загрузке.</summary>
    public class GeopodgonCommands
    {
        public const string HelpDescription = "Геодезическая подгонометрия горизонтальных поверхностей: расстановка точек по контуру и полю, по стенам, размеры факт/проект с допуском";
        public const string HelpCommands = "GEOPODGON";

        public static void PrintLoadMessage(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }
    }
}
