/*
 * Checks for a newer plugin version at most once per calendar day per Windows user. RunOnce stores
 * today's date in HKCU, then starts a background task that downloads a small text file. The task
 * reads a dotted version from the first line and an optional link from the second, then compares
 * that version with the built-in current version. When the download is newer, it posts Notify to
 * the captured UI synchronization context, and Notify writes a line to the active document's
 * command line. Exceptions in each step are caught and discarded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;

namespace zenroZo
{
    // Проверка обновления zenroZo: не чаще раза в день, в фоне, один GET
    // version.txt. 1-я строка — версия («3.6.0»), 2-я — ссылка (не обязательна;
    // иначе адрес сайта). О новой версии — сообщение в командную строку AutoCAD,
    // без всплывающих окон.
    internal static class UpdateCheck
    {
        const string VersionUrl = "https://updates.example/version.txt";
        const string SiteUrl    = "https://updates.example";
        const string SettingsPath = @"Software\zenroZo"; // в HKEY_CURRENT_USER
        /// <summary>
        /// Only the first MaxChars characters of the body are read. A declared Content-Length above
        /// MaxBody is rejected before reading; an unknown length (-1) passes the check.
        /// </summary>
        const int MaxChars = 1024;
        const long MaxBody = 64 * 1024;

        public static void RunOnce(Editor ed)
        {
            try
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsPath))
                    if (k?.GetValue("LastUpdateCheck") is string last && last == today) return; // уже проверяли сегодня
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsPath))
                    k.SetValue("LastUpdateCheck", today);

                // Captured before Task.Run because the worker thread has no UI context; if it is
                // null, no notification is posted.
                SynchronizationContext ctx = SynchronizationContext.Current; // UI-поток AutoCAD (до Task.Run)
                string current = "3.6.0";
                Task.Run(() =>
                {
                    var info = Download(VersionUrl);
                    if (info == null) return;
                    // Only a strictly newer version continues; an equal or older one ends the task
                    // silently.
                    if (Compare(info.Version, current) <= 0) return;
                    string link = info.Url ?? SiteUrl;
                    // НЕ модально: командная строка AutoCAD
                    ctx?.Post(_ => Notify(ed, link, info.Version, current), null);
                });
            }
            catch { /* реестр/запуск — фоновая проверка никогда не мешает команде */ }
        }

        // Сюда приходим через ctx.Post — уже на UI-потоке AutoCAD.
        private static void Notify(Editor edAtLoad, string link, string latest, string current)
        {
            try
            {
                // Prefers the document that is active when the message arrives and falls back to
                // the editor from load time.
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                            ?? edAtLoad;
                ed?.WriteMessage($"\nzenroZo: вышла новая версия {latest} (у вас {current}) - скачать: {link}");
            }
            catch { }
        }

        // GET с таймаутом 4 с, мягко на любой сбой.
        private static UpdateInfo Download(string url)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                req.UserAgent = "zenroZo/3.6.0";
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    if (resp.ContentLength > MaxBody) return null;
                    string body; var buf = new char[MaxChars];
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        // ReadBlock returns fewer characters at end of stream; anything past
                        // MaxChars is ignored.
                        int n = sr.ReadBlock(buf, 0, buf.Length);
                        body = new string(buf, 0, n);
                    }
                    var lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    string ver = (lines.Length > 0 ? lines[0] : "").Trim();
                    if (!IsVersion(ver)) return null;                // вторая строка — необязательна
                    var info = new UpdateInfo { Version = ver };     // ссылку — только с сайта обновлений
                    if (lines.Length > 1)
                    {
                        string ln = lines[1].Trim();
                        // The link is kept only when it starts with the update-site prefix;
                        // otherwise Url stays null and RunOnce falls back to SiteUrl.
                        if (ln.StartsWith("https://updates.example/", StringComparison.OrdinalIgnoreCase)) info.Url = ln;
                    }
                    return info;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Requires non-empty text of at most 20 characters, made only of digits and dots, with at
        /// least one digit. "10.2" passes, "v3" fails, and "..." fails.
        /// </summary>
        private static bool IsVersion(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 20) return false;
            bool digit = false;
            foreach (char c in s)
            {
                if (char.IsDigit(c)) digit = true;
                else if (c != '.') return false;
            }
            return digit;
        }

        /// <summary>
        /// Compares dot-separated parts as integers, treating missing or unparsable parts as 0.
        /// "3.10" against "3.9" gives 10 − 9 = 1, and "3.6" against "3.6.0" gives 0.
        /// </summary>
        private static int Compare(string latest, string current)
        {
            var a = (latest ?? "").Split('.'); var b = (current ?? "").Split('.');
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Length && int.TryParse(a[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int xv) ? xv : 0;
                int y = i < b.Length && int.TryParse(b[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int yv) ? yv : 0;
                if (x != y) return x - y;
            }
            return 0;
        }

        private sealed class UpdateInfo
        {
            public string Version = "";
            public string Url;       // ссылка из 2-й строки (прошла проверку), иначе дефолт
        }
    }
}
