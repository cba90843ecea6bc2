/*
 * Imports a survey file (delimited text or fixed-column SDR33) into the current drawing as points
 * with number, elevation and code labels on per-code layers, then optionally builds an as-built
 * scheme for each point code. Run picks the file, parses it, shows a dialog where each code gets a
 * check kind, project layers and a design elevation, and stores those rules in the current user's
 * registry. RunAuto skips the dialog and uses whatever rules are stored. RunCore reloads the rules
 * from the registry and draws the points. For each checked code it then fills the static
 * DeviationSettings automation fields and calls the matching deviation command, followed by
 * optional sheet decoration, a standards check and a summary on the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using zenroZo.Ui;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Exception = System.Exception;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace zenroZo
{
    /// <summary>
    /// Исполнительная схема С НУЛЯ. Исполнитель приносит файл съёмки (текст TXT/CSV с
    /// кодами точек или сырой SDR33), команда сама импортирует его точки и
    /// сразу на их основе строит исполнительную схему: для выбранного кода -
    /// отклонения в плане (DEVPTS), по двум осям (DEVPTS2), вертикальность (VD_OTK)
    /// или высота от проектной отметки (DEVELEV), с проектными слоями, заданными
    /// под этот код.
    /// </summary>
    public partial class AsBuiltCommands
    {
        #region Справка
        /// <summary>
        /// Same name as the first CommandMethod attribute on Run.
        /// </summary>
        public const string CmdAsBuilt = "GEODESAIASBUILT";

        public const string HelpDescription =
            "Импорт -> схема: файл съёмки (TXT/CSV или SDR33) импортируется и сразу по кодам точек строится исполнительная схема - отклонения в плане, по двум осям, вертикальность или высота, проект - со слоёв, заданных для кода";

        public const string HelpCommands =
            "ИМПОРТСХЕМА / ASBUILT (GEODESAIASBUILT)";

        /// <summary>Сообщение при загрузке приложения.</summary>
        public static void PrintLoadMessage(Editor ed)
        {
            // ed may be null, in which case nothing is printed; line breaks in the command list
            // are turned into slashes so the message stays on one line.
            ed?.WriteMessage("\nЗагружено: Импорт -> схема: файл съёмки (TXT/CSV или SDR33) импортируется и сразу по кодам точек строится исполнительная схема - отклонения в плане, по двум осям, вертикальность или высота, проект - со слоёв, заданных для кода. "
                + "Команды: " + HelpCommands.Replace("\n", " / "));
        }
        #endregion

        #region ИМПОРТСХЕМА (GEODESAIASBUILT)
        // Параметры - в HKCU\Software\zenroZo\AsBuilt.
        private const string RegPath = @"Software\zenroZo\AsBuilt";
        /// <summary>
        /// Each value under this key is named by a point code, or by a fixed placeholder for the
        /// empty code, and holds one CodeRule as text.
        /// </summary>
        private const string RegCodes = @"Software\zenroZo\AsBuilt\Codes";
        /// <summary>
        /// Splits the kind, layer list and elevation fields of a stored rule; layer names inside
        /// the middle field are separated by line feeds instead.
        /// </summary>
        private const char Sep = '\x1f';

        // Высота подписей точек. В режиме оформления (decorate) высота
        // подписей считается по масштабу оформления и готовый лист рамкуется.
        private const double TxtHt = 0.25;
        // число пробелов между точкой и подписью
        private const int PadN = 1;

        // Одна точка съёмки: номер, координаты, отметка (текст из файла и число),
        // код точки.
        internal sealed class SurveyPoint
        {
            /// <summary>
            /// ZStr keeps the elevation exactly as written in the file, so the label repeats the
            /// file's text (e.g. '150.30' keeps its trailing zero) while Z holds the parsed value
            /// used for the point height.
            /// </summary>
            public string Num, ZStr, Code;
            /// <summary>
            /// North becomes drawing Y and East drawing X when the points are drawn.
            /// </summary>
            public double North, East, Z;
        }

        // Правило построения схемы для кода в диалоге.
        internal sealed class CodeRule
        {
            /// <summary>
            /// Raw point code, empty for points without one; it keys both the registry value and
            /// the point-id dictionary returned by DrawPoints.
            /// </summary>
            public string Code;
            /// <summary>
            /// Number of points with this code; shown in the dialog and summed into the
            /// unchecked-point total.
            /// </summary>
            public int Count;
            /// <summary>
            /// Index into KindNames: 1 plan deviations, 2 two axes, 3 verticality, 4 elevation;
            /// LoadRule accepts only 0 to 4.
            /// </summary>
            public int Kind;   // 0 - не проверять
            /// <summary>
            /// Kinds 1 to 3 need at least one project layer before OnOk accepts the dialog.
            /// </summary>
            public List<string> Layers = new List<string>();
            /// <summary>
            /// Kind 4 needs this to parse as an invariant-culture number; Collect stores it trimmed
            /// with commas turned into dots.
            /// </summary>
            public string Elev = "";
        }

        private sealed partial class AsBuiltForm : GeoWindow
        {
            /// <summary>
            /// Grid row bound to one CodeRule; kind and elevation edits stay in the row until
            /// Collect copies them into Rule, while OnLayersClick writes layers to Rule directly.
            /// </summary>
            public sealed class RuleRow : System.ComponentModel.INotifyPropertyChanged
            {
                public CodeRule Rule;
                public string Code { get; set; }
                public int Count { get; set; }
                /// <summary>
                /// Holds the display text from KindNames, not the number; Collect maps it back to
                /// an index.
                /// </summary>
                public string Kind { get; set; }
                private string _layers;
                /// <summary>
                /// Only Layers raises PropertyChanged, because it is the one property changed from
                /// code (by OnLayersClick) rather than by the grid's own editing.
                /// </summary>
                public string Layers
                {
                    get { return _layers; }
                    set { _layers = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Layers))); }
                }
                public string Elev { get; set; }
                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            }

            private readonly Database _db;
            private readonly List<CodeRule> _rules;
            private readonly List<RuleRow> _rows;
            private readonly DataGrid _grid;
            private readonly CheckBox _decorate, _gostCheck;
            private readonly TextBox _scaleBox;
            /// <summary>
            /// Stays Cancel unless OnOk passes validation or OnOnlyImport runs, so closing the
            /// window any other way reports Cancel to Run.
            /// </summary>
            private DialogResult _result = System.Windows.Forms.DialogResult.Cancel;

            /// <summary>
            /// Set only when OnOk runs; Run reads it after an OK result.
            /// </summary>
            public bool Decorate { get; private set; }
            public bool GostCheck { get; private set; }
            /// <summary>
            /// OnOk sets 500 unless a valid positive scale is typed.
            /// </summary>
            public double ScaleDen { get; private set; }

            /// <summary>Модальный показ окна - результат кнопки.</summary>
            public DialogResult ShowModalResult()
            {
                // ShowModal blocks until the window closes; the button handlers set _result before
                // closing it.
                ShowModal();
                return _result;
            }

            private void OnLayersClick(object sender, System.Windows.RoutedEventArgs e)
            {
                // The clicked button's DataContext is the row it sits in; a click from anything
                // else is ignored.
                if ((sender as System.Windows.FrameworkElement)?.DataContext is not RuleRow row)
                    return;
                CodeRule r = row.Rule;
                // A null result means the layer dialog was cancelled, so the previous layers stay.
                var chosen = zenroZoDialogs.ChooseLayersDialog(_db, r.Layers, "Слои проекта для кода " + (r.Code == "" ? "(без кода)" : r.Code));
                if (chosen != null)
                {
                    r.Layers = chosen;
                    // Rule keeps the list; the row only gets a '; '-joined copy for display.
                    row.Layers = string.Join("; ", chosen);
                }
            }

            // Сливает правки таблицы и ввод в список правил.
            private void Collect()
            {
                // Commits a cell still being edited; otherwise the value typed last would not yet
                // be in its RuleRow when read below.
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
                foreach (RuleRow row in _rows)
                {
                    // Text not found in KindNames gives -1, which falls back to 0 (no check).
                    int k = Array.IndexOf(KindNames, row.Kind);
                    row.Rule.Kind = k < 0 ? 0 : k;
                    // A decimal comma is accepted: ' 152,4 ' becomes '152.4', which TryNum then
                    // parses with the invariant culture.
                    row.Rule.Elev = (row.Elev ?? "").Trim().Replace(',', '.');
                }
            }

            private void OnOk()
            {
                Collect();
                // All problems are gathered and shown together, and the dialog stays open so they
                // can be corrected.
                var issues = new List<string>();
                foreach (CodeRule r in _rules)
                {
                    string code = r.Code == "" ? "(без кода)" : r.Code;
                    if (r.Kind >= 1 && r.Kind <= 3 && r.Layers.Count == 0)
                        issues.Add("код " + code + ": не выбраны слои проекта");
                    if (r.Kind == 4 && !TryNum(r.Elev, out _))
                        issues.Add("код " + code + ": нужна проектная отметка числом (например 152.400)");
                }
                // A run where every code is unchecked is refused here; the import-only button is
                // the path for that case.
                if (!_rules.Any(r => r.Kind > 0))
                    issues.Add("ни один код не назначен на проверку (для импорта без схемы - «Только импорт»)");
                Decorate = _decorate.IsChecked == true;
                GostCheck = _gostCheck.IsChecked == true;
                // With decoration a missing, non-numeric or non-positive scale is an error;
                // without it a valid positive value is still used, otherwise 500 stays. E.g.
                // '1000' gives 1000, while 'abc' is an error with decoration and 500 without.
                ScaleDen = 500;
                string scaleText = (_scaleBox.Text ?? "").Trim().Replace(',', '.');
                if (Decorate)
                {
                    if (!TryNum(scaleText, out double s) || s <= 0)
                        issues.Add("масштаб оформления - положительное число (например 500)");
                    else
                        ScaleDen = s;
                }
                else if (TryNum(scaleText, out double s2) && s2 > 0)
                    ScaleDen = s2;
                if (issues.Count > 0)
                {
                    GeoMessage.Info("Схема не построена:\n- " + string.Join("\n- ", issues));
                    return;
                }
                // Options are stored only after validation passes, and the scale is stored as the
                // typed text, not the parsed number.
                SaveOpt("decorate", Decorate ? 1 : 0);
                SaveOpt("gostcheck", GostCheck ? 1 : 0);
                SaveStr("scale", scaleText);
                _result = System.Windows.Forms.DialogResult.OK;
                // Setting the WPF DialogResult closes the modal window.
                DialogResult = true;
            }

            // Только импорт точек - схема не строится.
            private void OnOnlyImport()
            {
                Collect();
                // Retry means import only; Collect still runs so Run can save the edited rules.
                _result = System.Windows.Forms.DialogResult.Retry;
                DialogResult = true;
            }
        }

        // Подписи правил, текст <-> код.
        internal static readonly string[] KindNames =
        {
            "не проверять",
            "отклонения в плане (DEVPTS)",
            "по двум осям, центры (DEVPTS2, спросит ось)",
            "вертикальность (VD_OTK)",
            "высота от проектной отметки (DEVELEV)"
        };

        /// <summary>
        /// All three command names start the same interactive flow: file, parse, dialog, then
        /// RunCore.
        /// </summary>
        [CommandMethod("GEODESAIASBUILT")]
        [CommandMethod("ИМПОРТСХЕМА")]
        [CommandMethod("ASBUILT")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1) файл съёмки
            string file = PickFile();
            // Null means the file dialog was cancelled; the drawing is not touched.
            if (file == null)
            {
                ed.WriteMessage("\nОтменено.");
                return;
            }

            // 2) импорт точек - битые строки в список ошибок
            List<SurveyPoint> pts;
            var bad = new List<string>();
            try
            {
                // The extension alone picks the parser: '.sdr' in any letter case goes to ReadSdr,
                // every other extension, '.csv' included, to ReadTxt.
                pts = Path.GetExtension(file).Equals(".sdr", StringComparison.OrdinalIgnoreCase)
                    ? ReadSdr(file, bad)
                    : ReadTxt(file, bad);
            }
            catch (Exception ex)
            {
                // A file or decoding failure ends the command before any drawing change;
                // unparsable lines are not exceptions and collect in bad instead.
                ed.WriteMessage("\nНе удалось прочитать файл: " + ex.Message);
                return;
            }

            // 3) битые строки - в командную строку (первые 20); затем одно окно -
            //    таблица кодов с правилами и оформление; кнопки: «Построить» /
            //    «Только импорт» / «Отмена».
            foreach (string s in bad.Take(20))
                ed.WriteMessage("\n" + s);
            // Only the first 20 bad lines are echoed; e.g. 23 bad lines print 20 plus a note about
            // 3 more.
            if (bad.Count > 20)
                ed.WriteMessage($"\n... и ещё строк с ошибками: {bad.Count - 20}");
            // A file with only bad or empty lines ends here.
            if (pts.Count == 0)
            {
                ed.WriteMessage("\nВ файле нет ни одной точки - ничего не сделано.");
                return;
            }
            // One rule per distinct code with its point count and stored settings; grouping is
            // case-sensitive, so 'col' and 'COL' get separate rows, while sorting ignores case.
            var ruleList = pts.GroupBy(p => p.Code ?? "").Select(g => LoadRule(g.Key, g.Count())).OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase).ToList();
            var dlg = new AsBuiltForm(db, Path.GetFileName(file), pts.Count, ruleList);
            DialogResult res = dlg.ShowModalResult();
            if (res == DialogResult.Cancel)
            {
                ed.WriteMessage("\nОтменено - чертёж не изменён.");
                return;
            }
            // Import-only still saves the edited rules, so the next run or RunAuto starts from
            // them.
            if (res == DialogResult.Retry)
            {
                foreach (CodeRule r in ruleList)
                    SaveRule(r);
                RunCore(doc, file, pts, false, false, 500, false);
                return;
            }

            // Saving must come before RunCore, because RunCore rebuilds its rules from the
            // registry; unsaved dialog edits would not reach it.
            foreach (CodeRule r in ruleList)
                SaveRule(r);
            // сложные команды - после выхода из модального окна
            RunCore(doc, file, pts, true, dlg.Decorate, dlg.ScaleDen, dlg.GostCheck);
        }

        // ---------------- основная операция (из диалога и авто-цепочки) ----------------

        /// <summary>
        /// Авто-цепочка: импорт файла съёмки с правилами из реестра без диалога
        /// и построение схемы. Ошибка чтения - в командную строку.
        /// </summary>
        internal static void RunAuto(Document doc, string file, bool decorate,
            int scaleDen, bool gostCheck)
        {
            Editor ed = doc.Editor;
            var bad = new List<string>();
            List<SurveyPoint> pts;
            try
            {
                pts = Path.GetExtension(file).Equals(".sdr", StringComparison.OrdinalIgnoreCase)
                    ? ReadSdr(file, bad)
                    : ReadTxt(file, bad);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nНе удалось прочитать файл: " + ex.Message);
                return;
            }
            // Only the first 20 bad lines are printed here, without the remainder count that Run
            // adds.
            foreach (string s in bad.Take(20))
                ed.WriteMessage("\n" + s);
            if (pts.Count == 0)
            {
                ed.WriteMessage("\nВ файле нет ни одной точки - ничего не сделано.");
                return;
            }
            // Always builds the scheme; the int scale is widened to double, and rules come from
            // whatever is stored in the registry.
            RunCore(doc, file, pts, true, decorate, scaleDen, gostCheck);
        }

        private static void RunCore(Document doc, string file, List<SurveyPoint> pts,
            bool buildScheme, bool decorate, double scaleDen, bool gostCheck)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Rules are reloaded from the registry rather than passed in; codes with no stored
            // value get Kind 0.
            var rules = pts.GroupBy(p => p.Code ?? "")
                .Select(g => LoadRule(g.Key, g.Count()))
                .OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase).ToList();

            // 4) импорт точек на свои слои с подписями
            double unitsPerSheetMm = scaleDen / 1000.0;
            // At 1:500 one sheet millimetre is 0.5 drawing units, so decorated labels are 2.5 ×
            // 0.5 = 1.25 units high; undecorated labels use the fixed 0.25.
            double txt = decorate ? 2.5 * unitsPerSheetMm : TxtHt;   // 2.5 мм на листе
            Dictionary<string, List<ObjectId>> ptsByCode;
            // DrawPoints writes to the database, so the document is locked around it.
            using (doc.LockDocument())
                ptsByCode = DrawPoints(db, pts, txt);
            ed.WriteMessage($"\n[ИМПОРТСХЕМА] Импортировано точек: {pts.Count} из {Path.GetFileName(file)}.");
            // The zoom happens even for import-only runs, before any scheme entities are added.
            ZoomTo(ed, pts);
            if (!buildScheme)
            {
                ed.WriteMessage("\n[ИМПОРТСХЕМА] Схема не строилась (только импорт).");
                return;
            }

            // 5) схема по правилам кодов - командами отклонений в авто-режиме
            DeviationSettings.EnsureLoaded();
            VdOtkCommands.SyncFromSettings();
            // Current label heights are saved so the decoration scaling below can be undone after
            // all commands have run.
            double hPts = DeviationSettings.PtsTxtH, hC = DeviationSettings.CentersTxtH,
                hE = DeviationSettings.ElevTxtH, hVd = DeviationSettings.VdTxtH,
                hVdO = DeviationSettings.VdOTxtH;
            if (decorate)
            {
                // оформление - метки схемы под масштаб оформления
                double layoutScale = txt / 0.3;
                // layoutScale = txt / 0.3; with txt 1.25 at 1:500 that is about 4.17, so each
                // stored height is multiplied by about 4.17 for the duration of the loop.
                DeviationSettings.PtsTxtH *= layoutScale;
                DeviationSettings.CentersTxtH *= layoutScale;
                DeviationSettings.ElevTxtH *= layoutScale;
                DeviationSettings.VdTxtH *= layoutScale;
                DeviationSettings.VdOTxtH *= layoutScale;
            }
            var done = new List<string>();
            // Checked rules run in Kind order, so plan-deviation codes go first and elevation
            // codes last; codes of the same kind keep their alphabetical order because OrderBy is
            // stable.
            foreach (CodeRule r in rules.Where(r => r.Kind > 0).OrderBy(r => r.Kind))
            {
                // A rule is skipped only when no points with its code were drawn; keys are raw
                // codes, so sanitized layer names play no part in the match.
                if (!ptsByCode.TryGetValue(r.Code, out List<ObjectId> ids) || ids.Count == 0)
                    continue;
                string code = r.Code == "" ? "без кода" : r.Code;
                ed.WriteMessage($"\n[ИМПОРТСХЕМА] --- код {code}: {KindNames[r.Kind]}, точек {ids.Count} ---");
                // Automation state goes onto the shared static DeviationSettings just before the
                // command call: a copy of the rule's layers, this code's point ids, and the
                // elevation only for kind 4.
                DeviationSettings.Auto = true;
                DeviationSettings.AutoProjLayers = new List<string>(r.Layers);
                DeviationSettings.AutoPtLayers = null;
                DeviationSettings.AutoPtIds = ids;
                // An unparsable elevation also yields NaN, though OnOk rejects that case for
                // dialog runs.
                DeviationSettings.AutoElev = r.Kind == 4 && TryNum(r.Elev, out double el)
                    ? el : double.NaN;
                try
                {
                    switch (r.Kind)
                    {
                        case 1:
                            DevptsCommands.Run();
                            break;
                        case 2:
                            DevPts2Commands.Run();
                            break;
                        case 3:
                            VdOtkCommands.Run();
                            break;
                        case 4:
                            DevElevCommands.Run();
                            break;
                    }
                    done.Add($"{code} - {KindNames[r.Kind]} ({ids.Count} т.)");
                }
                catch (Exception ex)
                {
                    // A failing code is reported and recorded in the summary, and the loop
                    // continues with the next rule.
                    ed.WriteMessage("\n[ИМПОРТСХЕМА] код " + code + ": ошибка - " + ex.Message);
                    done.Add(code + " - ошибка: " + ex.Message);
                }
                finally
                {
                    // Reset in finally, so a command that throws still leaves the automation
                    // fields cleared before the next rule and after the loop.
                    DeviationSettings.Auto = false;
                    DeviationSettings.AutoProjLayers = null;
                    DeviationSettings.AutoPtIds = null;
                    DeviationSettings.AutoElev = double.NaN;
                }
            }
            // Points whose code is unchecked; e.g. unchecked codes with 12 and 3 points give 15.
            int skipped = rules.Where(r => r.Kind == 0).Sum(r => r.Count);

            // 6) восстановить штатную высоту меток
            if (decorate)
            {
                // Restored after the loop and before decoration, so the multiplied heights do not
                // stay in DeviationSettings.
                DeviationSettings.PtsTxtH = hPts;
                DeviationSettings.CentersTxtH = hC;
                DeviationSettings.ElevTxtH = hE;
                DeviationSettings.VdTxtH = hVd;
                DeviationSettings.VdOTxtH = hVdO;
            }

            // 7) оформление листа
            if (decorate)
                DecorateSheet(doc, db, ed, pts, scaleDen);

            // 7b) проверка по ГОСТ - результат в окне, если есть главное окно
            if (gostCheck)
            {
                // The standards check reads the same survey file.
                var gost = GostCheckCommands.RunAuto(doc, file);
                // A zero main-window handle only suppresses the result window; the check itself
                // has already run.
                if (Application.MainWindow.Handle != IntPtr.Zero)
                    GostCheckCommands.ShowResult(gost);
            }

            // 8) итог
            ed.WriteMessage("\n[ИМПОРТСХЕМА] Готово. "
                + (done.Count > 0 ? "Схема: " + string.Join("; ", done) + "." : "Ни один код не назначен на проверку.")
                + (skipped > 0 ? $" Точек без проверки: {skipped}." : ""));
        }

        // ---------------- оформление ----------------

        /// <summary>
        /// Готовый лист: формат - наименьший по площади, в который план схемы
        /// вписывается при масштабе оформления; карточка проекта - со слепка
        /// или последней сохранённой; лист - по центру схемы.
        /// </summary>
        private static void DecorateSheet(Document doc, Database db, Editor ed, List<SurveyPoint> pts, double scaleDen)
        {
            double unitsPerSheetMm = scaleDen / 1000.0;
            // Point extents plus an 8-unit margin on every side form the plan that must fit; e.g.
            // East values from 0 to 100 give a width of 116 units.
            double minX = pts.Min(p => p.East) - 8;
            double maxX = pts.Max(p => p.East) + 8;
            double minY = pts.Min(p => p.North) - 8;
            double maxY = pts.Max(p => p.North) + 8;
            // 1) подбор формата - ближайший снизу по площади; только если вместится
            string StampFormat = null;
            // Formats are tried from the smallest area up, so the first fit is the smallest
            // fitting one. Each pair loses 25 and 70 before scaling: a pair (420, 297) at 1:500
            // allows a plan of 395 × 0.5 by 227 × 0.5 = 197.5 by 113.5 units.
            foreach (var f in StampCommands.Formats.OrderBy(f => f.Value.Item1 * f.Value.Item2))
            {
                double planW = (f.Value.Item1 - 25) * unitsPerSheetMm;
                double planH = (f.Value.Item2 - 70) * unitsPerSheetMm;
                if (planW >= (maxX - minX) && planH >= (maxY - minY))
                {
                    StampFormat = f.Key;
                    break;
                }
            }
            // When nothing fits, the fixed fallback format is used and a warning printed.
            if (StampFormat == null)
            {
                StampFormat = "А0 альбомный";
                ed.WriteMessage($"\n[ИМПОРТСХЕМА] Внимание: схема не вписывается ни в один формат при 1:{scaleDen:0.###} - ставлю {StampFormat}. Увеличьте масштаб оформления.");
            }
            // 2) карточка проекта листа: если в чертеже её нет - со слепка или
            // последней сохранённой; ошибка - в командную строку.
            try
            {
                // A card is written only when CardStore.Read returns null, so an existing card in
                // the drawing is left as it is.
                if (CardStore.Read(db) == null)
                {
                    var snap = CardStore.ReadOrLast(db);
                    if (snap != null)
                    {
                        // The write changes the database, so it is locked.
                        using (doc.LockDocument())
                            CardStore.Write(db, snap);
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[ИМПОРТСХЕМА] Карточка проекта не сохранена: " + ex.Message);
            }

            // 3) лист - по центру схемы
            var midLay = new Point2d((minX + maxX) / 2.0, (minY + maxY) / 2.0);
            string title;
            try
            {
                // A failure reading the title falls back, like an empty title, to the default
                // heading.
                title = CardStore.Get(db, "TITLE") ?? "";
            }
            catch
            {
                title = "";
            }
            if (string.IsNullOrWhiteSpace(title))
                title = "Исполнительная схема";
            string plate;
            using (doc.LockDocument())
            {
                // midLay, the centre of the padded extents, is passed as the sheet position at the
                // same scale used to pick the format; the returned text is only echoed.
                plate = StampCommands.InsertInLayout(db, StampFormat, midLay, scaleDen,
                    title, "1", "1", "Схема", ed);
            }
            ed.WriteMessage("\n[ИМПОРТСХЕМА] Оформление: " + plate + ".");
        }

        // ---------------- файл и код ----------------

        /// <summary>Выбор файла съёмки; папка запоминается в реестре.</summary>
        private static string PickFile()
        {
            string last = "";
            // Registry errors are swallowed: a missing or unreadable key just leaves the initial
            // folder unset.
            try { using var key = Registry.CurrentUser.OpenSubKey(RegPath); last = key?.GetValue("dir") as string ?? ""; } catch { }
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Файл съёмки для исполнительной схемы";
                dlg.Filter = "Съёмка (*.txt;*.csv;*.sdr)|*.txt;*.csv;*.sdr|Текст (*.txt;*.csv)|*.txt;*.csv|Sokkia SDR33 (*.sdr)|*.sdr|Все файлы (*.*)|*.*";
                // A remembered folder that no longer exists is ignored.
                dlg.InitialDirectory = Directory.Exists(last) ? last : "";
                if (dlg.ShowDialog() != DialogResult.OK)
                    return null;
                // The folder is remembered only after a file is chosen, and a failure to write it
                // does not stop the command.
                try { using var key = Registry.CurrentUser.CreateSubKey(RegPath); key.SetValue("dir", Path.GetDirectoryName(dlg.FileName) ?? ""); } catch { }
                return dlg.FileName;
            }
        }

        /// <summary>
        /// Invariant culture with Float style: a dot is the only decimal separator, an exponent
        /// such as '1e3' is allowed, thousands separators are rejected and null gives false.
        /// </summary>
        private static bool TryNum(string s, out double v) =>
            double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        private static string[] ReadAllLines(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            string text;
            // The strict decoder (second argument true) throws on invalid UTF-8 bytes instead of
            // substituting, which is what triggers the code page 1251 fallback.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException)
            {
                // Makes code page 1251 available on runtimes where it is not built in.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                text = Encoding.GetEncoding(1251).GetString(bytes);
            }
            // A UTF-8 byte order mark decodes to U+FEFF and is removed so it cannot end up in the
            // first point number.
            if (text.Length > 0 && text[0] == '\ufeff') text = text.Substring(1);
            // CRLF, lone CR and LF all become line breaks; a trailing newline leaves one empty
            // last element, which both parsers skip.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        internal static List<SurveyPoint> ReadTxt(string file, List<string> bad)
        {
            var list = new List<SurveyPoint>();
            foreach (string raw in ReadAllLines(file))
            {
                // Only spaces and tabs are trimmed; empty lines are skipped silently, not
                // reported.
                string s = raw.Trim(new[] { ' ', '\t' });
                if (s.Length == 0)
                    continue;
                // Repeated separators collapse, so no field can contain spaces, commas or
                // semicolons. Example: '12;1000.5;2000.25;150.30;COL' gives number 12, north
                // 1000.5, east 2000.25, elevation text '150.30' and code COL.
                string[] f = s.Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than four fields go to bad; fields after the fifth are ignored.
                if (f.Length < 4)
                { bad.Add("Пропущена строка (меньше 4 значений): " + raw); continue; }
                // Field order is number, north, east, elevation; a header line of column names
                // fails here and is reported as bad.
                if (!TryNum(f[1], out double n) || !TryNum(f[2], out double e) || !TryNum(f[3], out double z))
                { bad.Add("Ошибка чисел в строке: " + raw); continue; }
                list.Add(new SurveyPoint
                {
                    Num = f[0], North = n, East = e, Z = z,
                    ZStr = f[3], Code = f.Length >= 5 ? f[4] : ""
                });
            }
            return list;
        }

        // SDR33 - фиксированное поле: запись 2 символа с 3 (TP/KI/CO), название
        // с 5 (до 16), север с 21, восток с 37, отметка с 53, код с 65 (нет кода -
        // пусто).
        private static string Sub(string s, int start1, int len = -1)
        {
            // Start is 1-based: for 'ABCDEF', Sub(s, 3, 2) is 'CD', Sub(s, 5, 16) runs past the
            // end and returns 'EF', and Sub(s, 9) returns ''.
            int st = start1 - 1;
            if (st >= s.Length) return "";
            if (len < 0 || st + len > s.Length) return s.Substring(st);
            return s.Substring(st, len);
        }

        internal static List<SurveyPoint> ReadSdr(string file, List<string> bad)
        {
            var list = new List<SurveyPoint>();
            foreach (string raw in ReadAllLines(file))
            {
                // Lines of four characters or fewer cannot hold a record type in columns 3-4.
                if (raw.Length <= 4) continue;
                string rec = Sub(raw, 3, 2);
                // Only TP, KI and CO records become points; every other record is skipped without
                // being reported.
                if (rec != "TP" && rec != "KI" && rec != "CO")
                    continue;
                // Number in columns 5-20, north 21-36, east 37-52, elevation 53-64, code from 65
                // to the end; a short line yields empty trailing fields rather than an exception.
                string num = Sub(raw, 5, 16).Trim(' ');
                string nStr = Sub(raw, 21, 16).Trim(' ');
                string eStr = Sub(raw, 37, 16).Trim(' ');
                string zStr = Sub(raw, 53, 12).Trim(' ');
                string code = Sub(raw, 65).Trim(' ');
                // An empty point number is treated like a bad coordinate.
                if (!TryNum(nStr, out double n) || !TryNum(eStr, out double e) || !TryNum(zStr, out double z)
                    || num == "")
                { bad.Add("Не распознана строка SDR: " + raw); continue; }
                list.Add(new SurveyPoint { Num = num, North = n, East = e, Z = z, ZStr = zStr, Code = code });
            }
            return list;
        }

        // ---------------- правила кодов ----------------

        // Правило кода - из реестра: вид проверки, слои проекта и отметка
        // через разделитель.
        private static CodeRule LoadRule(string code, int count)
        {
            // A missing key, a missing value or a read error all leave the default rule: Kind 0,
            // no layers, empty elevation.
            var r = new CodeRule { Code = code, Count = count };
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegCodes);
                // Registry value names ignore letter case, so codes differing only in case share
                // one stored rule even though they get separate dialog rows.
                string line = key?.GetValue(code == "" ? "<без кода>" : code) as string;
                if (!string.IsNullOrEmpty(line))
                {
                    string[] f = line.Split(Sep);
                    // A stored kind outside 0 to 4 is ignored, leaving Kind 0.
                    if (f.Length > 0 && int.TryParse(f[0], out int k) && k >= 0 && k < KindNames.Length)
                        r.Kind = k;
                    if (f.Length > 1)
                        r.Layers = f[1].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (f.Length > 2)
                        r.Elev = f[2];
                }
            }
            catch { }
            return r;
        }

        private static void SaveRule(CodeRule r)
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegCodes);
                // Written in the same three-field layout LoadRule splits; a write failure is
                // ignored, so the rule is just not remembered.
                key.SetValue(r.Code == "" ? "<без кода>" : r.Code,
                    r.Kind.ToString(CultureInfo.InvariantCulture) + Sep + string.Join("\n", r.Layers) + Sep + r.Elev);
            }
            catch { }
        }

        private static int LoadOpt(string name, int def)
        {
            // Only an integer value counts; a missing key, another value type or an error returns
            // def.
            try { using var key = Registry.CurrentUser.OpenSubKey(RegPath); if (key?.GetValue(name) is int v) return v; }
            catch { }
            return def;
        }

        private static string LoadStr(string name, string def)
        {
            // An empty stored string counts as absent and returns def.
            try { using var key = Registry.CurrentUser.OpenSubKey(RegPath); if (key?.GetValue(name) is string v && !string.IsNullOrEmpty(v)) return v; }
            catch { }
            return def;
        }

        private static void SaveOpt(string name, int v)
        {
            // An int is stored as a DWORD, which LoadOpt reads back as int.
            try { using var key = Registry.CurrentUser.CreateSubKey(RegPath); key.SetValue(name, v); }
            catch { }
        }
        private static void SaveStr(string name, string v)
        {
            try { using var key = Registry.CurrentUser.CreateSubKey(RegPath); key.SetValue(name, v ?? ""); }
            catch { }
        }

        // ---------------- импорт точек в чертёж ----------------

        // Имя слоя из кода точки - запрещённые в именах слоёв символы заменяются
        // на «_». Пустой код - отдельный слой.
        private static string SanitizeLayer(string s)
        {
            // Each forbidden character becomes '_', e.g. 'A/B' gives 'A_B'; different codes such
            // as 'A/B' and 'A_B' can therefore share one layer name.
            var sb = new StringBuilder();
            string src = s ?? "";
            const string bad = @"<>/\"":;?*|,=";
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                sb.Append(bad.IndexOf(c) >= 0 ? '_' : c);
            }
            return sb.Length > 0 ? sb.ToString() : "БЕЗКОД";
        }

        // Слой по имени, создавая при необходимости.
        private static ObjectId EnsureLayer(Transaction tr, Database db, string name)
        {
            // The table is opened for read and upgraded only when a layer must be added.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name))
                return lt[name];
            lt.UpgradeOpen();
            // New layers get color index 7.
            var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, 7) };
            ObjectId id = lt.Add(rec);
            // The new record joins the transaction so it is committed or discarded with everything
            // else.
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        private static Dictionary<string, List<ObjectId>> DrawPoints(Database db, List<SurveyPoint> pts, double txtH)
        {
            var byCode = new Dictionary<string, List<ObjectId>>();
            string gap = new string(' ', PadN);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RegAppTable reg = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // XData can only be attached under a registered application name, so it is
                // registered once per drawing before any point is created.
                if (!reg.Has("ZENROZO_PT"))
                {
                    reg.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = "ZENROZO_PT" };
                    reg.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId style = db.Textstyle;
                foreach (SurveyPoint p in pts)
                {
                    // Each code gets four layers, for the point, number, elevation and code label:
                    // code COL gives COL_ТЧК, COL_НОМ, COL_ВЫС and COL_КОД.
                    string layName = SanitizeLayer(p.Code == "" ? "БЕЗКОД" : p.Code);
                    ObjectId ptLayer = EnsureLayer(tr, db, layName + "_ТЧК");
                    ObjectId numLayer = EnsureLayer(tr, db, layName + "_НОМ");
                    ObjectId zLayer = EnsureLayer(tr, db, layName + "_ВЫС");
                    ObjectId codeLayer = EnsureLayer(tr, db, layName + "_КОД");
                    var pt = new Point3d(p.East, p.North, p.Z);
                    var dot = new DBPoint(pt) { LayerId = ptLayer };
                    // XData tags each point with its number and raw code.
                    dot.XData = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, "ZENROZO_PT"),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, p.Num ?? ""),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, p.Code ?? ""));
                    space.AppendEntity(dot);
                    tr.AddNewlyCreatedDBObject(dot, true);
                    // Keys are raw codes, matching CodeRule.Code, not the sanitized layer names.
                    if (!byCode.TryGetValue(p.Code ?? "", out List<ObjectId> ids))
                        byCode[p.Code ?? ""] = ids = new List<ObjectId>();
                    ids.Add(dot.ObjectId);
                    // The number ends at the point (right-aligned) and the elevation starts there
                    // (left-aligned), both above it; the code, if any, hangs below on the right.
                    // PadN spaces keep the text off the point marker.
                    AddText(tr, db, space, p.Num + gap, pt, numLayer, style, txtH, TextHorizontalMode.TextRight, TextVerticalMode.TextBottom);
                    AddText(tr, db, space, gap + p.ZStr, pt, zLayer, style, txtH, TextHorizontalMode.TextLeft, TextVerticalMode.TextBottom);
                    if (!string.IsNullOrEmpty(p.Code))
                        AddText(tr, db, space, gap + p.Code, pt, codeLayer, style, txtH, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop);
                }
                // All layers and entities are committed in one transaction; an exception before
                // Commit discards the whole import.
                tr.Commit();
            }
            return byCode;
        }

        private static void AddText(Transaction tr, Database db, BlockTableRecord space, string s, Point3d pt,
            ObjectId layer, ObjectId style, double txtH, TextHorizontalMode h, TextVerticalMode v)
        {
            // Position and AlignmentPoint are both the point; with non-default alignment the text
            // is placed by AlignmentPoint.
            var t = new DBText
            {
                TextString = s, Height = txtH, TextStyleId = style, LayerId = layer,
                Position = pt, HorizontalMode = h, VerticalMode = v, AlignmentPoint = pt
            };
            space.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            // AdjustAlignment works against the working database, so it is switched to db for the
            // call and restored in finally even on error.
            Database saved = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = db;
                t.AdjustAlignment(db);
            }
            finally { HostApplicationServices.WorkingDatabase = saved; }
        }

        /// <summary>Показ схемы - окно видимости на 5 % больше схемы.</summary>
        private static void ZoomTo(Editor ed, List<SurveyPoint> pts)
        {
            // Failures, including an empty list, are swallowed so the zoom cannot break the
            // import.
            try
            {
                double minX = pts.Min(p => p.East), maxX = pts.Max(p => p.East);
                double minY = pts.Min(p => p.North), maxY = pts.Max(p => p.North);
                // Margin is 5 % of each span but at least 1 unit, with 8 more units on the east
                // side where the left-aligned labels extend. Spans 100 and 50 give margins 5 and
                // 2.5: width 118, height 55.
                double dx = Math.Max(1, 0.05 * (maxX - minX)), dy = Math.Max(1, 0.05 * (maxY - minY));
                minX -= dx; maxX += dx + 8;
                minY -= dy; maxY += dy;
                using ViewTableRecord view = ed.GetCurrentView();
                double w = maxX - minX, h = maxY - minY;
                double aspect = view.Width / view.Height;
                // The window is matched to the view's aspect: for 118 × 55 and aspect 1.5, 118/55
                // ≈ 2.15 > 1.5, so height becomes 118 / 1.5 ≈ 78.7. A single point still gives a
                // height of 2, never zero.
                if (w / h > aspect) h = w / aspect; else w = h * aspect;
                view.CenterPoint = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);
                view.Width = w;
                view.Height = h;
                ed.SetCurrentView(view);
            }
            catch { }
        }
        #endregion
    }
}
