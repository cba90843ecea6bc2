using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo;

/// <summary>
/// Загрузка LISP-скриптов во все открытые и во вновь создаваемые документы.
/// Содержимое скриптов распаковывается из встроенных ресурсов сборки во
/// временную папку, после чего каждый файл загружается командой (load ...).
/// </summary>
public static class LispLoader
{
    // (имя ресурса, команда)
    private static readonly (string File, string Command)[] Scripts =
    [
        ("ImpExpPts.lsp",   "IMPPTS"),
        ("DevPlane.lsp",    "DEVPLANE"),
    ];

    private static bool _subscribed;

    /// <summary>Пути, по которым скрипты распакованы; используются при загрузке
    /// в новые документы.</summary>
    private static readonly List<string> ExtractedPaths = [];

    public static void LoadAll()
    {
        // Папка во временном каталоге пользователя.
        var tempDir = Path.Combine(Path.GetTempPath(), "zenroZo_Lisp");
        Directory.CreateDirectory(tempDir);
        // The folder is added to TRUSTEDPATHS before any (load ...) is sent. That lets the scripts
        // load without a security prompt. A failure here is swallowed, and loading continues.
        TrustFolder(tempDir);
        // Cleared on every call, so running LoadAll again does not queue each script twice for
        // documents created later.
        ExtractedPaths.Clear();

        foreach (var (file, _) in Scripts)
        {
            // A missing resource returns null and is reported. The other scripts are still loaded.
            var path = ExtractToTemp(file, tempDir);
            if (path != null)
                ExtractedPaths.Add(path);
        }

        // Перебор документов через object с явным приведением к Document.
        foreach (object obj in Core.DocumentManager)
            LoadInto((Document)obj);

        // The flag keeps DocumentCreated from getting a second handler when LoadAll runs more than
        // once.
        if (!_subscribed)
        {
            Core.DocumentManager.DocumentCreated += OnDocumentCreated;
            _subscribed = true;
        }
    }

    public static void Shutdown()
    {
        if (!_subscribed)
            return;
        try { Core.DocumentManager.DocumentCreated -= OnDocumentCreated; }
        catch { /* приложение уже закрывается */ }
        _subscribed = false;
    }

    /// <summary>Загрузка скриптов в каждый новый документ.</summary>
    private static void OnDocumentCreated(object? sender, DocumentCollectionEventArgs e)
    {
        try
        {
            if (e?.Document != null)
                LoadInto(e.Document);
        }
        catch { /* ошибка загрузки не должна мешать открытию документа */ }
    }

    /// <summary>Путь берётся в кавычки, обратные слэши удваиваются для
    /// LISP-строки.</summary>
    private static void LoadInto(Document doc)
    {
        if (doc == null)
            return;
        foreach (var path in ExtractedPaths)
        {
            // The path becomes the contents of a LISP string literal, where a backslash escapes.
            // For example, a\b.lsp becomes a\\b.lsp.
            var lispPath = path.Replace("\\", "\\\\");
            // SendStringToExecute queues the text for the document's command line rather than
            // running it immediately. The trailing newline submits the expression.
            doc.SendStringToExecute($"(load \"{lispPath}\")\n", false, false, false);
        }
    }

    /// <summary>Добавление папки в TRUSTEDPATHS, чтобы загрузка скриптов из неё
    /// проходила без запроса безопасности.</summary>
    private static void TrustFolder(string folder)
    {
        try
        {
            var trusted = Core.GetSystemVariable("TRUSTEDPATHS") as string ?? string.Empty;
            // Entries match ignoring case and a trailing backslash, so the folder is not appended
            // a second time with a different spelling.
            var already = trusted.Split(';').Any(p =>
                string.Equals(p.TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (!already)
            {
                // The trailing semicolon is trimmed first, so the joined list never contains an
                // empty entry.
                var updated = string.IsNullOrEmpty(trusted)
                    ? folder
                    : trusted.TrimEnd(';') + ";" + folder;
                Core.SetSystemVariable("TRUSTEDPATHS", updated);
            }
        }
        catch { /* доверие - удобство, не нужно для работы */ }
    }

    private static string? ExtractToTemp(string resourceFileName, string tempDir)
    {
        var asm = Assembly.GetExecutingAssembly();
        // The embedded file must carry exactly this manifest name: assembly name, then ".Lisp.",
        // then the file name. Otherwise the stream is null.
        var resourceName = $"{asm.GetName().Name}.Lisp.{resourceFileName}";
        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            WriteMessage($"[zenroZo] Не найден встроенный ресурс: {resourceName}");
            return null;
        }

        var outPath = Path.Combine(tempDir, resourceFileName);
        // File.Create overwrites the copy from a previous run.
        using var fs = File.Create(outPath);
        stream.CopyTo(fs);
        return outPath;
    }

    private static void WriteMessage(string message)
    {
        // Активного документа может не быть.
        Core.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n{message}\n");
    }
}
