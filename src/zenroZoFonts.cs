using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace zenroZo
{
    /// <summary>
    /// Шрифты ГОСТ Type A/Type B встроены в сборку как ресурсы. При первом обращении они
    /// извлекаются во временную папку, копируются в папку шрифтов пользователя, прописываются
    /// в HKCU\Software\Microsoft\Windows NT\CurrentVersion\Fonts и подключаются в текущем
    /// процессе через AddFontResourceEx. Если установить шрифт в профиль не удалось, он
    /// подключается из временного файла только для этого процесса (FR_PRIVATE). После новой
    /// установки окнам рассылается WM_FONTCHANGE. HKLM не используется.
    /// </summary>

    public static class zenroZoFonts
    {
        /// <summary>AddFontResourceEx: FR_PRIVATE - шрифт виден только этому процессу.</summary>
        private const uint FR_PRIVATE = 0x10;

        /// <summary>
        /// This is set to true after one pass even if that pass threw, so later calls do nothing
        /// until Uninstall resets it.
        /// </summary>
        private static bool _installed;

        /// <summary>Шрифты были впервые установлены (или обновлены) в профиль пользователя в этом сеансе.</summary>
        public static bool NewlyInstalledForUser { get; private set; }

        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string lpszFilename, uint fl, IntPtr pdv);

        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RemoveFontResourceEx(string lpszFilename, uint fl, IntPtr pdv);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>
        /// Однократно извлекает встроенные шрифты ГОСТ во временную папку и устанавливает их
        /// в профиль пользователя; при неудаче подключает временный файл только для этого процесса.
        /// </summary>
        public static void EnsureInstalled()
        {
            if (_installed)
                return;

            lock (Lock)
            {
                // The second check inside the lock stops a caller that waited on the lock from
                // installing a second time.
                if (_installed)
                    return;

                try
                {
                    // The process id in the folder name keeps several AutoCAD processes from
                    // overwriting each other's extracted files.
                    var tempDir = Path.Combine(Path.GetTempPath(),
                        $"zenroZo_Fonts_{System.Diagnostics.Process.GetCurrentProcess().Id}");
                    Directory.CreateDirectory(tempDir);

                    foreach (var fileName in ResourceFiles)
                    {
                        var path = ExtractToTemp(fileName, tempDir);
                        if (path is null)
                            continue;

                        // A font installed for the user is not loaded privately and is not tracked
                        // in _extractedPaths.
                        if (TryInstallForUser(path, fileName))
                            continue;

                        // Only privately loaded temp files are tracked, and Uninstall removes only
                        // these.
                        if (AddFontResourceEx(path, FR_PRIVATE, IntPtr.Zero) > 0)
                            _extractedPaths.Add(path);
                    }

                    // После новой установки сообщаем всем окнам об изменении набора шрифтов
                    // (WM_FONTCHANGE); SMTO_ABORTIFHUNG - не ждать зависшие окна.
                    if (NewlyInstalledForUser)
                    {
                        // 0xFFFF is the broadcast window handle, and the wait is bounded by a 1000
                        // ms timeout.
                        SendMessageTimeout(new IntPtr(0xFFFF), 0x001D, IntPtr.Zero, IntPtr.Zero,
                            0x2 /* SMTO_ABORTIFHUNG */, 1000, out _);
                    }
                }
                catch (Exception e)
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage("\n[zenroZo] Не удалось установить шрифты ГОСТ: " + e.Message);
                }

                _installed = true;
            }
        }

        /// <summary>
        /// Отключает шрифты, подключённые из временных файлов в этом процессе.
        /// </summary>
        public static void Uninstall()
        {
            lock (Lock)
            {
                foreach (var path in _extractedPaths)
                {
                    try
                    {
                        RemoveFontResourceEx(path, FR_PRIVATE, IntPtr.Zero);
                    }
                    catch
                    {
                    }
                }

                _extractedPaths.Clear();
                _installed = false;
            }
        }

        /// <summary>
        /// Копирует шрифт в папку шрифтов пользователя, прописывает его в HKCU\...\Fonts и
        /// подключает в текущем процессе. Возвращает false при ошибке - тогда EnsureInstalled
        /// подключает временный файл через AddFontResourceEx с FR_PRIVATE.
        /// </summary>
        private static bool TryInstallForUser(string srcPath, string fileName)
        {
            try
            {
                var userFontsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Windows", "Fonts");
                Directory.CreateDirectory(userFontsDir);

                var destPath = Path.Combine(userFontsDir, fileName);
                var changed = false;
                // Only the file length is compared. A file already present with the same size is
                // kept as it is.
                if (!File.Exists(destPath) ||
                    new FileInfo(destPath).Length != new FileInfo(srcPath).Length)
                {
                    File.Copy(srcPath, destPath, overwrite: true);
                    changed = true;
                }

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    // For example, "GOST_TypeA.ttf" becomes the value "GOST_TypeA (TrueType)",
                    // holding the full path of the copied file.
                    var valueName = Path.GetFileNameWithoutExtension(fileName) + " (TrueType)";
                    if (!string.Equals(key?.GetValue(valueName) as string, destPath, StringComparison.OrdinalIgnoreCase))
                    {
                        key?.SetValue(valueName, destPath, Microsoft.Win32.RegistryValueKind.String);
                        // A changed registry value also counts as a new installation. That
                        // triggers WM_FONTCHANGE and the restart hint.
                        changed = true;
                    }
                }

                // Подключаем шрифт и в текущем процессе.
                AddFontResourceEx(destPath, 0, IntPtr.Zero);

                if (changed)
                    NewlyInstalledForUser = true;
                // The font was loaded above with flag 0, not FR_PRIVATE, and is not tracked, so
                // Uninstall leaves it loaded.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Извлекает один ttf из ресурсов сборки во временную папку; возвращает путь
        /// или null, если ресурса нет или произошла ошибка ввода-вывода.
        /// </summary>
        private static string? ExtractToTemp(string resourceFileName, string tempDir)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // For example, "<assembly name>.Fonts.GOST_TypeA.ttf": the resource name is built from
            // the assembly name, the Fonts folder and the file name.
            var resourceName = $"{assembly.GetName().Name}.Fonts.{resourceFileName}";

            try
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is null)
                    return null;

                var path = Path.Combine(tempDir, resourceFileName);
                // File.Create overwrites a file left in the temp folder by an earlier pass of the
                // same process.
                using var file = File.Create(path);
                stream.CopyTo(file);
                return path;
            }
            catch (IOException)
            {
                // Only IOException is handled here. Other exceptions reach the catch in
                // EnsureInstalled and stop the loop for the remaining fonts.
                return null;
            }
        }

        /// <summary>Все встроенные ttf: Type A и Type B, обычный и курсив.</summary>
        private static readonly string[] ResourceFiles =
        {
            "GOST_TypeA.ttf",
            "GOST_TypeA_Italic.ttf",
            "GOST_TypeB.ttf",
            "GOST_TypeB_Italic.ttf",
        };

        private static readonly object Lock = new();
        private static readonly List<string> _extractedPaths = new();
    }
}
