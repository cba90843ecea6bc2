using System.IO;
using System.Text.Json;

namespace zenroZo
{
    /// <summary>
    /// Профиль сборки: файл zenroZo.profile.json рядом с DLL перечисляет команды, которые
    /// показываются на ленте и в меню, JSON-массивом имён: ["ZENROZO", "DEVPTS"].
    /// </summary>
    internal static class BuildProfile
    {
        public const string FileName = "zenroZo.profile.json";

        /// <summary>Команды профиля; null, если файла нет (включены все команды).</summary>
        public static HashSet<string>? LoadEnabledCommands()
        {
            var dir = Path.GetDirectoryName(typeof(BuildProfile).Assembly.Location);
            var path = string.IsNullOrEmpty(dir) ? FileName : Path.Combine(dir, FileName);
            if (!File.Exists(path)) return null;
            var names = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? Array.Empty<string>();
            return new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        }
    }
}
