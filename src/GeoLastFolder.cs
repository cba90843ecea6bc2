using Microsoft.Win32;
using System.IO;

namespace zenroZo;

/// <summary>
/// Запоминает папки последнего импорта/экспорта (в реестре) и
/// открывает системные диалоги с актуальной папкой.
/// </summary>
internal static class GeoLastFolder {
    /// <summary>
    /// The key lives under HKEY_CURRENT_USER, so each user keeps their own folders and no admin
    /// rights are needed.
    /// </summary>
    private const string RegPath = @"Software\zenroZo\ImpExp";

    /// <summary>Папка последнего импорта ("" если ещё не было).</summary>
    public static string Import => Get("ImportDir");

    /// <summary>Папка последнего экспорта ("" если ещё не было).</summary>
    public static string Export => Get("ExportDir");

    public static void RememberImport(string filePath) => Set("ImportDir", filePath);
    public static void RememberExport(string filePath) => Set("ExportDir", filePath);

    /// <summary>Диалог открытия (импорт): системный, с актуальной папкой.
    /// Возвращает выбранный путь или null при отмене. Папка запоминается.</summary>
    public static string? OpenFile(string title, string filter) {
        OpenFileDialog dlg = new() {
            Title = title,
            Filter = filter,
            CheckFileExists = true,
        };
        string last = Import;
        // An empty value means no folder was stored or the folder has been removed, so the dialog
        // falls back to its own default.
        if (last != "") dlg.InitialDirectory = last;

        // ShowDialog returns bool?, and both false and null are treated as a cancel.
        if (dlg.ShowDialog() != true) return null;
        // Only the folder of the chosen file is stored, not the file name.
        RememberImport(dlg.FileName);
        return dlg.FileName;
    }

    /// <summary>Диалог сохранения (экспорт): системный, с актуальной папкой.
    /// Возвращает выбранный путь или null при отмене. Папка запоминается.</summary>
    public static string? SaveFile(string title, string filter,
                                   string defaultName, string defaultExt) {
        SaveFileDialog dlg = new() {
            Title = title,
            Filter = filter,
            FileName = defaultName ?? "",
            DefaultExt = defaultExt,
            AddExtension = true,
            OverwritePrompt = true,
        };
        string last = Export;
        if (last != "") dlg.InitialDirectory = last;

        if (dlg.ShowDialog() != true) return null;
        RememberExport(dlg.FileName);
        return dlg.FileName;
    }

    private static string Get(string name) {
        try {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegPath);
            string? dir = key?.GetValue(name) as string;
            // A stored folder that no longer exists is reported as "", so the dialog never starts
            // in a missing directory.
            return (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) ? dir : "";
        } catch {
            // Any registry failure also yields "", the same result as having no stored value.
            return "";
        }
    }

    private static void Set(string name, string filePath) {
        if (string.IsNullOrEmpty(filePath)) return;
        try {
            string? dir = Path.GetDirectoryName(filePath);
            // For a path with no directory part, such as a bare file name, the stored value is
            // left unchanged.
            if (string.IsNullOrEmpty(dir)) return;
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath);
            key.SetValue(name, dir);
        } catch { /* реестр недоступен — не критично */ }
    }
}
