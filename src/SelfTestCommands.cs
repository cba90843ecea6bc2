/*
 * Self-check commands for the zenroZo AutoCAD add-in, plus two test commands that print results to
 * the active editor. Each check returns a list of problem strings, and an empty list means it
 * passed. Run gathers those results, then prints environment info from Info. The command checks
 * use reflection over every loaded zenroZo assembly (Scan) and over embedded .lsp resources
 * (LispCommandNames). The formula and auto-close checks call CodeDesignFormula.Resolve and
 * CodeProcessor.Process with fixed inputs and compare the results with hand-computed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace zenroZo
{
    /// <summary>Самопроверка и тест расчётных формул.</summary>
    public class SelfTestCommands
    {

        /// <summary>
        /// Same string as the first command name registered on Run below.
        /// </summary>
        public const string CmdSelfTest = "ZENROZOSELFTEST";
        // Классы команд, которых намеренно НЕТ в [assembly: CommandClass].
        private static readonly HashSet<string> IntentionallyUnregistered =
            new HashSet<string>
            {
                "PointCloudSliceCommands",
                "AlignCommands",
            };

        /// <summary>
        /// Registered under two names, so either one starts the same self-check.
        /// </summary>
        [CommandMethod("ZENROZOSELFTEST"), CommandMethod("САМОПРОВЕРКА")]
        public void Run()
        {
            // With no active document there is no editor to write to, so the command does nothing.
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            ed?.WriteMessage("\n=== Самопроверка zenroZo 3.6.0 ===");
            // All seven checks run here, inside the collection initializer, before any line is
            // printed; a check that throws stops the command before the summary.
            var checks = new List<(string Name, List<string> Problems)>
            {
                ("Команды: без повторов и зарегистрированы", CheckDuplicateCommands()),
                ("Кнопки ленты -> команды", CheckRibbonCommands()),
                ("Подсказки кнопок", CheckTooltips()),
                ("Шрифты ГОСТ в DLL", CheckFonts()),
                ("Иконки GeoVol рядом с DLL", CheckGeoVolIcons()),
                ("Версия", CheckVersion()),
                ("Формулы проектных отметок", CheckDesignFormulas()),
            };
            // Counts failing checks, not individual problems: a check with three problems adds
            // one.
            int bad = 0;
            foreach (var (name, problems) in checks)
            {
                if (problems.Count > 0) bad++;
                ed?.WriteMessage($"\nSELFTEST {name}: " +
                    (problems.Count == 0 ? "OK" : "FAIL: " + string.Join(" | ", problems)));
            }
            // Info is an iterator, so its work, including reading the drawing's style tables,
            // happens only during this loop.
            foreach (string line in Info()) ed?.WriteMessage($"\nINFO {line}");
            ed?.WriteMessage(bad == 0
                ? $"\nИтог: все {checks.Count} проверок OK."
                : $"\nИтог: не прошло {bad} из {checks.Count}. Строки FAIL выше.");
        }

        // ----- формулы проектных отметок -----

        [CommandMethod("ZENROZOFORMULATEST")]
        public void RunFormulaTests()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            // Runs the same formula check as the self-check, without the reflection and file
            // checks.
            var problems = CheckDesignFormulas();
            ed.WriteMessage(problems.Count == 0
                ? "\nFORMULATEST OK: числа, ссылки, цепочки, разные базы, пересчёт и ошибки."
                : "\nFORMULATEST FAIL: " + string.Join(" | ", problems));
        }

        // ----- автозамыкание контуров (ZENROZOAUTOCLOSETST / ТЕСТАВТОЗАМЫКАНИЯ) -----

        [CommandMethod("ZENROZOAUTOCLOSETST"), CommandMethod("ТЕСТАВТОЗАМЫКАНИЯ")]
        public void RunAutoCloseTests()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            // The OK text lists what the cases below cover; the thresholds it names are not read
            // from the code.
            var problems = CheckAutoClose();
            ed.WriteMessage(problems.Count == 0
                ? "\nAUTOCLOSETST OK: порог 0,5 м, зона 2 м, O/K-override, настройка порогов."
                : "\nAUTOCLOSETST FAIL: " + string.Join(" | ", problems));
        }

        /// <summary>
        /// Feeds small polylines through CodeProcessor.Process and checks whether the result is
        /// closed and which issue messages it gives. Cases a–c use the default rules and vary the
        /// gap between the last and first point. Cases d, dd and g use explicit K and O codes, case
        /// e uses two points, and case f uses custom thresholds.
        /// </summary>
        private static List<string> CheckAutoClose()
        {
            // Квадрат 10 м; последняя точка имитирует разрыв вдоль стороны 1-2.
            static FieldPoint P(int no, double n, double o, string code) => new FieldPoint
            {
                LineNo = no, Num = no.ToString(), North = n, East = o,
                Z = 100.0, ZStr = "100.000", Code = code
            };
            // P takes North before East, so the last point is (North = dy, East = dx). Its gap to
            // point 1 at the origin is √(dx²+dy²): Sq(0.2, 0.2) gives √0.08 ≈ 0.28 m, and Sq(1.0,
            // 0.0) gives 1 m.
            static List<FieldPoint> Sq(double dx, double dy, string code) =>
                new List<FieldPoint>
                {
                    P(1, 0, 0, code), P(2, 10, 0, code), P(3, 10, 10, code), P(4, dy, dx, code)
                };
            // These helpers find issues by substring of the message text, so the test fails if
            // that wording changes in CodeProcessor.
            static bool AutoMsg(CodeImportResult r) => r.Issues.Any(p => p.Text.Contains("автоматически замкнута"));
            static bool NearMsg(CodeImportResult r) => r.Issues.Any(q => q.Text.Contains("почти замкнута"));
            static bool UnfinMsg(CodeImportResult r) => r.Issues.Any(s => s.Text.Contains("не завершена до конца файла"));

            var fail = new List<string>();
            // One library object is built once and shared by every case through Go.
            var lib = CodeLibrary.Parse(null, "");

            // Each case passes a fresh list copy of its points, so no case sees another's input.
            CodeImportResult Go(IEnumerable<FieldPoint> pts, CodeRuleSet r) =>
                CodeProcessor.Process(pts.ToList(), lib, new List<FieldPoint>(), r, null);

            var rul = CodeRules.Defaults();

            // The ≈0.28 m gap is expected to close automatically and to report that it did.
            CodeImportResult a = Go(Sq(0.2, 0.2, "VK1"), rul);   // разрыв 0,3 м
            if (a.Lines.Count != 1 || !a.Lines[0].Closed || !AutoMsg(a))
                fail.Add("концы 0,3 м без O/K: не замкнута или нет сообщения");

            // A 1 m gap is expected to stay open and produce only the "almost closed" warning.
            CodeImportResult b = Go(Sq(1.0, 0.0, "VK1"), rul);   // разрыв 1 м, зона 2 м
            if (b.Lines.Count != 1 || b.Lines[0].Closed || !NearMsg(b))
                fail.Add("концы 1 м: должна быть открыта с «почти замкнута»");

            // A 5 m gap is expected to give neither closing message, only the "not finished before
            // end of file" issue.
            CodeImportResult c = Go(Sq(5.0, 0.0, "VK1"), rul);   // дальше зоны анализа
            if (c.Lines.Count != 1 || c.Lines[0].Closed || AutoMsg(c) || NearMsg(c) || !UnfinMsg(c))
                fail.Add("концы 5 м: открыта, «не завершена до конца файла»");

            // 3) явный K на последней точке отменяет авто-замыкание
            CodeImportResult d = Go(new List<FieldPoint>
            {
                P(1, 0, 0, "VK1"), P(2, 10, 0, "VK1"), P(3, 10, 10, "VK1"),
                P(4, 0.1, 0.1, "VK1K")
            }, rul);
            // The last point lies only ≈0.14 m from the start, yet the explicit K must keep the
            // line open with no auto-close message.
            if (d.Lines.Count != 1 || d.Lines[0].Closed || AutoMsg(d))
                fail.Add("явный K: авто-замыкание не отменено");

            // 4) явный O на последней точке = замкнуть без предупреждений
            CodeImportResult dd = Go(new List<FieldPoint>
            {
                P(1, 0, 0, "VK1"), P(2, 10, 0, "VK1"), P(3, 10, 10, "VK1"),
                P(4, 0, 0, "VK1O")
            }, rul);
            // With an explicit O on a point equal to the start, the line must be closed without
            // the auto-close message.
            if (dd.Lines.Count != 1 || !dd.Lines[0].Closed || AutoMsg(dd))
                fail.Add("явный O: контур не замкнут");

            // 5) две точки: автозамыкание запрещено
            CodeImportResult e = Go(new List<FieldPoint>
            {
                P(1, 0, 0, "VK1"), P(2, 0.1, 0.1, "VK1")
            }, rul);
            // Passes when no line is produced at all; it fails only if some resulting line is
            // closed.
            if (e.Lines.Count != 0 && e.Lines.Any(l => l.Closed))
                fail.Add("2 точки: недопустимое замыкание");

            // 6) настроенные пороги из правил кода
            var rul2 = CodeRules.Defaults();
            rul2.AutoCloseDist = 3.0;
            rul2.AutoCloseWarnDist = 6.0;
            // A 2 m gap is under the raised AutoCloseDist of 3, so it must close.
            CodeImportResult f = Go(Sq(2.0, 0.0, "VK1"), rul2);
            if (f.Lines.Count != 1 || !f.Lines[0].Closed)
                fail.Add("порог 3 м из правил: концы в 2 м не замкнуты");

            // 7) явный K при далёких концах: линия открыта, замечаний нет
            CodeImportResult g = Go(new List<FieldPoint>
            {
                P(1, 0, 0, "VK1"), P(2, 10, 0, "VK1"), P(3, 10, 10, "VK1"),
                P(4, 0, 5, "VK1K")
            }, rul);
            // Here any issue counts as a failure, not just the closing messages.
            if (g.Lines.Count != 1 || g.Lines[0].Closed || g.Issues.Count != 0)
                fail.Add("K на дальних концах: замечания не нужны");

            return fail;
        }

        // ----- самопроверка -----

        private static Dictionary<string, List<string>> CommandNames()
            => Scan(out _);

        /// <summary>
        /// Команда, объявленная в zenroZo, но не указанная в [assembly: CommandClass]
        /// своей сборки. AutoCAD вызывает команду только у зарегистрированного
        /// класса - остальные молча не существуют.
        /// </summary>
        private static Dictionary<string, List<string>> Scan(out List<string> unregistered)
        {
            // Keys ignore case, so names that differ only in letter case count as one command.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            unregistered = new List<string>();
            foreach (Assembly asm in ZenrozoAssemblies())
            {
                // The assembly's CommandClass attributes; these decide which types AutoCAD scans
                // for commands.
                string asmName = asm.GetName().Name ?? "";
                var registered = new HashSet<Type>(asm
                    .GetCustomAttributes(typeof(CommandClassAttribute), false)
                    .Cast<CommandClassAttribute>().Select(a => a.Type));
                Type[] types;
                // Сборка может не загрузиться целиком - тогда сканируем что уцелело, не падая.
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // ReflectionTypeLoadException.Types holds null for each type that failed to
                    // load, so those entries are dropped.
                    types = ex.Types.Where(t => t != null).ToArray()!;
                }
                foreach (var t in types)
                {
                    // Public and non-public, static and instance methods are all scanned, since
                    // the attribute can sit on any of them.
                    foreach (MethodInfo m in t.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Static | BindingFlags.Instance))
                    {
                        // A method can have several CommandMethod attributes (Run has two), and
                        // each becomes its own map key.
                        foreach (CommandMethodAttribute cm in
                            m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        {
                            // Attributes with no global name are ignored entirely.
                            if (string.IsNullOrEmpty(cm.GlobalName)) continue;
                            // The registration rule applies only when the assembly declares at
                            // least one CommandClass. If it declares none, all of its command
                            // types go into the map.
                            if (registered.Count > 0 && !registered.Contains(t))
                            {
                                // The allow-list matches the bare type name, so a class with that
                                // name in any zenroZo assembly is exempt.
                                if (!IntentionallyUnregistered.Contains(t.Name))
                                    unregistered.Add(
                                        $"{cm.GlobalName} ({asmName}:{t.Name}) - класса нет в " +
                                        "[assembly: CommandClass], AutoCAD её не увидит");
                                // Unregistered commands never reach the map, so CommandNames and
                                // the ribbon check do not see them.
                                continue;
                            }
                            if (!map.TryGetValue(cm.GlobalName, out var owners))
                                map[cm.GlobalName] = owners = new List<string>();
                            // Owner format is "assembly:Type.Method", e.g.
                            // "zenroZo:SelfTestCommands.Run".
                            owners.Add($"{asmName}:{t.Name}.{m.Name}");
                        }
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Сборки самого zenroZo (все загруженные сборки с префиксом zenroZo).
        /// </summary>
        private static IEnumerable<Assembly> ZenrozoAssemblies()
            => AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a.GetName().Name ?? "")
                    .StartsWith("zenroZo", StringComparison.OrdinalIgnoreCase));

        /// <summary>Имена команд из встроенных .lsp (кроме .legacy).</summary>
        private static HashSet<string> LispCommandNames()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Captures the name after "c:" up to whitespace or a parenthesis: "(defun c:MYCMD ()"
            // yields "MYCMD". Case is ignored, and spaces are allowed after "(".
            var rx = new Regex(@"\(\s*defun\s+c:([^\s()]+)", RegexOptions.IgnoreCase);
            foreach (Assembly asm in ZenrozoAssemblies())
            {
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Only resources ending in .lsp are read, and any with ".legacy." in the name
                    // are skipped.
                    if (!res.EndsWith(".lsp", StringComparison.OrdinalIgnoreCase)
                        || res.IndexOf(".legacy.", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    byte[] bytes;
                    using (var s = asm.GetManifestResourceStream(res))
                    {
                        // A missing stream is skipped rather than treated as an error.
                        if (s == null) continue;
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                    // Each file is decoded both as UTF-8 and as code page 1251, and names found in
                    // either text are added to the set, so the encoding need not be known.
                    foreach (string text in new[] { System.Text.Encoding.UTF8.GetString(bytes), Cp1251(bytes) })
                        foreach (Match m in rx.Matches(text)) set.Add(m.Groups[1].Value);
                }
            }
            return set;
        }

        /// <summary>
        /// If code page 1251 cannot be obtained or decoding throws, this returns an empty string
        /// and only the UTF-8 text is searched.
        /// </summary>
        private static string Cp1251(byte[] b)
        { try { return System.Text.Encoding.GetEncoding(1251).GetString(b); } catch { return ""; } }

        private static List<string> CheckDuplicateCommands()
        {
            var problems = new List<string>();
            var scanned = Scan(out var unregistered);
            foreach (var kv in scanned)
            {
                // Distinct drops repeated identical owner strings, so only different owners count.
                // A name found in two classes gives "объявлена 2 раза".
                var distinct = kv.Value.Distinct().ToList();
                if (distinct.Count > 1)
                    problems.Add($"{kv.Key} объявлена {distinct.Count} раза: {string.Join(", ", distinct)}");
            }
            // Сюда же: команды объявлены, но их класс в AutoCAD не зарегистрирован.
            problems.AddRange(unregistered);
            return problems;
        }

        private static List<string> CheckRibbonCommands()
        {
            var problems = new List<string>();
            var commands = CommandNames();
            var lsp = LispCommandNames();
            // Uses DescribeMenuButtons; the tooltip check below uses DescribeButtons.
            foreach (var (category, label, macro, _) in RibbonExtension.DescribeMenuButtons())
            {
                // A null macro is treated as empty and reported.
                string first = (macro ?? "").Trim();
                if (first.Length == 0) { problems.Add($"«{label}» ({category}): пустая команда"); continue; }
                // A leading underscore marks a built-in AutoCAD command, which is not looked up
                // among zenroZo commands.
                if (first.StartsWith("_.") || first.StartsWith("_")) continue; // встроенная команда AutoCAD
                // Only the first space-separated word is looked up: "ZENROZOFOO 1" checks
                // "ZENROZOFOO".
                string name = first.Split(' ')[0];
                // A button passes if the name is a C# command from a registered class or a defun
                // in the bundled LISP.
                if (!commands.ContainsKey(name) && !lsp.Contains(name))
                    problems.Add($"«{label}» ({category}): команды {name} нет ни в C#, ни во встроенном LISP");
            }
            return problems;
        }

        /// <summary>
        /// У каждой кнопки подсказка непустая.
        /// </summary>
        private static List<string> CheckTooltips()
        {
            var problems = new List<string>();
            foreach (var (category, label, _, tip) in RibbonExtension.DescribeButtons())
            {
                // A tooltip made only of whitespace counts as missing.
                if (string.IsNullOrWhiteSpace(tip))
                    problems.Add($"«{label}» ({category}): нет подсказки");
            }
            return problems;
        }

        private static List<string> CheckFonts()
        {
            var problems = new List<string>();
            // Only this assembly's resources are searched, not other zenroZo assemblies.
            var asm = typeof(SelfTestCommands).Assembly;
            var names = asm.GetManifestResourceNames();
            foreach (string t in new[]
                     { "GOST_TypeA.ttf", "GOST_TypeA_Italic.ttf", "GOST_TypeB.ttf", "GOST_TypeB_Italic.ttf" })
                if (!names.Any(r => r.EndsWith(t, StringComparison.OrdinalIgnoreCase)))
                    problems.Add("нет ресурса " + t);
            return problems;
        }

        /// <summary>
        /// Иконки GeoVol (не меньше 51 PNG) лежат в подпапке GeoVol\Icons РЯДОМ с DLL.
        /// </summary>
        private static List<string> CheckGeoVolIcons()
        {
            var problems = new List<string>();
            // The folder is resolved from this DLL's own location on disk.
            string dir = Path.Combine(
                Path.GetDirectoryName(typeof(SelfTestCommands).Assembly.Location) ?? "", "GeoVol", "Icons");
            if (!Directory.Exists(dir))
            {
                problems.Add("нет папки " + dir + " - скопируйте GeoVol из архива рядом с zenroZo.dll");
                // Returns early, so a missing folder gives one problem and no icon count.
                return problems;
            }
            // Only .png files directly in the folder are counted; subfolders are not searched.
            int n = Directory.GetFiles(dir, "*.png").Length;
            if (n < 51) problems.Add($"в {dir} {n} иконок, в выпуске их 51");
            return problems;
        }

        /// <summary>
        /// Версия сборки должна совпадать с объявленной zenroZoVersion.Number.
        /// </summary>
        private static List<string> CheckVersion()
        {
            var problems = new List<string>();
            Version? v = typeof(SelfTestCommands).Assembly.GetName().Version;
            string have = v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
            // The expected version is written here as a constant and must match the string printed
            // at the start of Run.
            const string claimed = "3.6.0";
            if (have != claimed)
                problems.Add($"zenroZoVersion.Number = {claimed}, а версия сборки {have} - поправьте <Version> в csproj");
            return problems;
        }
        /// <summary>
        /// Runs CodeDesignFormula.Resolve on fixed item lists and checks both the returned error
        /// lists and the Value fields that Resolve fills in place.
        /// </summary>
        private static List<string> CheckDesignFormulas()
        {
            var fail = new List<string>();
            // Compares with a tolerance of 1e-9, so results like -4.2 from floating-point
            // subtraction still match. A null Value always fails.
            void Near(CodeDesignFormula.Item item, double expected, string name)
            {
                if (!item.Value.HasValue || Math.Abs(item.Value.Value - expected) > 0.000000001)
                    fail.Add($"{name}: получено {item.Value?.ToString() ?? "пусто"}, ожидалось {expected}");
            }

            void NoErrors(List<CodeDesignFormula.Item> items, string name)
            {
                var errors = CodeDesignFormula.Resolve(items);
                if (errors.Count > 0) fail.Add($"{name}: " + string.Join(" | ", errors));
            }
            // FP = -3.0 gives PV = -3.0 - 1.2 = -4.2, then PN = -4.2 - 0.3 = -4.5; each formula
            // depends on the one before.
            var chain = new List<CodeDesignFormula.Item>
            {
                new CodeDesignFormula.Item { Code = "FP", Value = -3.0 },
                new CodeDesignFormula.Item { Code = "PV", Expression = "=FP-1.200" },
                new CodeDesignFormula.Item { Code = "PN", Expression = "=PV-0.300" }
            };
            NoErrors(chain, "цепочка");
            Near(chain[0], -3.0, "обычное число");
            Near(chain[1], -4.2, "FP-1.200");
            Near(chain[2], -4.5, "PV-0.300");

            // Two independent bases in one list: FNDT + 0.150 = -2.35, and (FP - 0,200) + 0,05 =
            // -3.2 + 0.05 = -3.15.
            var actual = new List<CodeDesignFormula.Item>
            {
                new CodeDesignFormula.Item { Code = "FNDT", Value = -2.5 },
                new CodeDesignFormula.Item { Code = "OP", Expression = "=FNDT+0.150" },
                new CodeDesignFormula.Item { Code = "FP", Value = -3.0 },
                // пробелы, десятичная запятая, скобки
                new CodeDesignFormula.Item { Code = "PV", Expression = "=(FP - 0,200) + 0,05" },
                new CodeDesignFormula.Item { Code = "CONST", Expression = "=-4.200" },
                new CodeDesignFormula.Item { Code = "SAME", Expression = "=FP" }
            };
            NoErrors(actual, "разные базы");
            Near(actual[1], -2.35, "FNDT+0.150");
            Near(actual[3], -3.15, "скобки и запятая");
            Near(actual[4], -4.2, "отрицательная константа");
            Near(actual[5], -3.0, "прямая ссылка");

            // Повторный расчёт не читает старый Value как входное число.
            chain[0].Value = -2.8;
            NoErrors(chain, "повторный пересчёт");
            Near(chain[2], -4.3, "пересчёт от новой базы");

            var missing = new List<CodeDesignFormula.Item>
            {
                new CodeDesignFormula.Item { Code = "PV", Expression = "=NOPE-1" }
            };
            var missingErrors = CodeDesignFormula.Resolve(missing);
            // Expects exactly one error that names the unknown code, and PV must be left without a
            // value.
            if (missingErrors.Count != 1 || missing[0].Value.HasValue || !missingErrors[0].Contains("NOPE"))
                fail.Add("неизвестный код не заблокирован");

            var empty = new List<CodeDesignFormula.Item>
            {
                new CodeDesignFormula.Item { Code = "FP" },
                new CodeDesignFormula.Item { Code = "PV", Expression = "=FP-1" }
            };
            var emptyErrors = CodeDesignFormula.Resolve(empty);
            // FP has neither a value nor an expression, so the dependent PV must get one error and
            // no value.
            if (emptyErrors.Count != 1 || empty[1].Value.HasValue)
                fail.Add("пустая базовая отметка не заблокирована");

            var cycle = CodeDesignFormula.Resolve(new List<CodeDesignFormula.Item>
            {
                new CodeDesignFormula.Item { Code = "PV", Expression = "=PN-1" },
                new CodeDesignFormula.Item { Code = "PN", Expression = "=PV+1" }
            });
            // Both items in the cycle must each give their own "циклическая" error, so two errors
            // in total.
            if (cycle.Count != 2 || cycle.Any(x => !x.Contains("циклическая")))
                fail.Add("круговая ссылка не заблокирована");

            var syntax = new List<CodeDesignFormula.Item>
            {
                new CodeDesignFormula.Item { Code = "PV", Expression = "=FP*2" }
            };
            // The test expects "*" to be rejected with one error and no value computed.
            var syntaxErrors = CodeDesignFormula.Resolve(syntax);
            if (syntaxErrors.Count != 1 || syntax[0].Value.HasValue)
                fail.Add("неверный синтаксис не заблокирован");

            return fail;
        }
        /// <summary>
        /// Lazy sequence of environment lines. Building it does nothing; each step runs as Run's
        /// loop asks for the next line.
        /// </summary>
        private static IEnumerable<string> Info()
        {
            yield return $"AutoCAD {Application.Version}, .NET {Environment.Version}";
            yield return $"DLL: {typeof(SelfTestCommands).Assembly.Location}";
            // Scans all assemblies and resources again; the C# count covers only commands from
            // registered classes.
            yield return $"команд zenroZo: C# {CommandNames().Count}, LISP {LispCommandNames().Count}";
            // This list excludes the main zenroZo assembly by exact name. Unlike
            // ZenrozoAssemblies, it does not skip dynamic assemblies.
            var also = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetName().Name ?? "")
                .Where(n => n.StartsWith("zenroZo", StringComparison.OrdinalIgnoreCase) && n != "zenroZo")
                .Distinct().ToList();
            yield return also.Count == 0 ? "надстроек не загружено" : "загружены также: " + string.Join(", ", also);
            // The drawing part is skipped when no document is open.
            if (Application.DocumentManager.MdiActiveDocument?.Database is { } db)
            {
                bool style = false, dim = false;
                // Read-only transaction; it is committed after the two lookups.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ts = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    var ds = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    // Both lookups are by exact style name in the current drawing's tables.
                    style = ts.Has("ГОСТ"); dim = ds.Has("GEO 0.000");
                    tr.Commit();
                }
                // The drawing counts as prepared only when both styles are present.
                yield return style && dim
                    ? "текущий чертёж подготовлен (стиль ГОСТ и размерный стиль GEO 0.000 есть)"
                    : "текущий чертёж не подготовлен - нажмите кнопку zenroZo (это не ошибка плагина)";
            }
        }
    }
}
