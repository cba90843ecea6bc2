/*
 * Finds an icons folder by checking "GeoVol\Icons" under the assembly folder, the application base
 * directories and up to six parent levels of each, then serves files from the first candidate that
 * exists, either as raw bytes or as cached Image objects. The folder choice is fixed when the type
 * initializes, so a folder created later is not picked up. DescribeSearch lists every candidate
 * with its status for diagnostics.
 */
using System.Drawing;

namespace ZenroZo.GeoVol;

/// <summary>
/// Иконки команд GeoVol.
///
/// Путь до каталога не фиксирован, поэтому ищем каталог "GeoVol\Icons"
/// снизу вверх по нескольким точкам отсчёта.
/// </summary>
internal static class GeoVolIcons
{
    /// <summary>
    /// Nulls are cached too, so a missing icon is looked up on disk only once.
    /// </summary>
    private static readonly Dictionary<string, Image?> Cache = new();

    // Разрешаются один раз при первом использовании.
    private static readonly List<string> CandidateDirs = BuildCandidateDirs();
    /// <summary>
    /// Static field initializers run in textual order, so CandidateDirs is already built when this
    /// runs.
    /// </summary>
    private static readonly string? IconsDir =
        CandidateDirs.FirstOrDefault(System.IO.Directory.Exists);

    private static List<string> BuildCandidateDirs()
    {
        var roots = new List<string?>
        {
            System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
            AppContext.BaseDirectory,
            AppDomain.CurrentDomain.BaseDirectory,
        };

        var result = new List<string>();
        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root)) continue;

            AddCandidate(result, System.IO.Path.Combine(root, "GeoVol", "Icons"));

            var dir = new System.IO.DirectoryInfo(root);
            // Walks upward, e.g. from \a\b\c it adds \a\b, \a and \, stopping after six parents or
            // at the root.
            for (int i = 0; i < 6 && dir?.Parent is not null; i++)
            {
                dir = dir.Parent;
                AddCandidate(result, System.IO.Path.Combine(dir.FullName, "GeoVol", "Icons"));
            }
        }
        return result;
    }

    private static void AddCandidate(List<string> result, string candidate)
    {
        // Duplicates are dropped because the three roots may coincide.
        if (!result.Contains(candidate)) result.Add(candidate);
    }

    public static byte[]? GetBytes(string fileName)
    {
        if (IconsDir is null) return null;
        var path = System.IO.Path.Combine(IconsDir, fileName);
        // Returns null when either the folder or the file is missing; bytes are read fresh on
        // every call.
        return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
    }

    public static Image? Get(string fileName)
    {
        if (Cache.TryGetValue(fileName, out var cached)) return cached;
        Image? img = null;
        var bytes = GetBytes(fileName);
        if (bytes is not null)
        {
            using var ms = new System.IO.MemoryStream(bytes);
            using var src = Image.FromStream(ms);
            // Copying into a new Bitmap detaches the image from the stream, which is disposed at
            // the end of this block; an Image from FromStream needs its stream kept open.
            img = new Bitmap(src);
        }
        Cache[fileName] = img;
        return img;
    }

    /// <summary>Диагностика поиска каталога иконок.</summary>
    public static string DescribeSearch()
    {
        var lines = new List<string> { "Поиск папки GeoVol\\Icons:" };
        foreach (var dir in CandidateDirs)
        {
            var exists = System.IO.Directory.Exists(dir);
            // Only .png files are counted.
            var count = exists ? System.IO.Directory.GetFiles(dir, "*.png").Length : 0;
            lines.Add($"  [{(exists ? "есть" : "нет")}] {dir}" + (exists ? $" ({count} png)" : ""));
        }
        lines.Add(IconsDir is not null ? $"Используется: {IconsDir}" : "Ни один из путей выше не найден — иконки грузиться не будут.");
        return string.Join("\n", lines);
    }
}
