/*
 * Checks an AutoCAD as-built scheme for sheet layout and signs of tampered data, and shows the
 * findings. Run asks for a scale and an optional survey file in GostCheckForm, then runs
 * GostLayoutChecks and GostTamperChecks on the current space inside one locked transaction.
 * RunAuto needs no dialog: it works out the model scale from a viewport or from the plugin's title
 * block, checks model content with that scale, and checks the sheet at 1:1. Both paths sort the
 * issues and count them by severity string; GostResultForm lists them and calls ShowObject when a
 * row is picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    /// <summary>
    /// One finding of the check; the counters match Severity exactly against "Ошибка" and
    /// "Замечание", and a null Id marks an issue about the whole sheet that has no object to show.
    /// </summary>
    public sealed class GostIssue
    {
        public string Severity = "";
        public string Category = "";
        public string Text = "";
        public ObjectId Id = ObjectId.Null;
    }

    /// <summary>
    /// PaperK converts drawing units into paper millimetres: for metres at 1:500 it is 1000/500 =
    /// 2, so 1 m in the drawing is 2 mm on paper; on a sheet it is 1. An empty SurveyFile means
    /// there is no survey file to compare against.
    /// </summary>
    public sealed class GostCheckOptions
    {
        public double PaperK = 1.0;
        public string SurveyFile = "";
    }

    /// <summary>
    /// Команда ПРОВЕРКАГОСТ: проверка исполнительной схемы на соответствие ГОСТ и на достоверность данных
    /// (правка цифр, сдвиг точек, сверка с файлом съёмки).
    /// </summary>
    public static class GostCheckCommands
    {
        public const string CmdGostCheck = "MELRADEXGOSTCHECK";

        public const string HelpDescription =
            "Проверка исполнительной схемы: оформление по ГОСТ (рамка, штамп, стрелки, шрифт, подписи) и " +
            "достоверность (правка чисел, сдвиг точек, сверка с файлом съёмки)";

        public const string HelpCommands = "ПРОВЕРКАГОСТ / GOSTCHECK (" + CmdGostCheck + ")";

        /// <summary>
        /// A null editor is accepted, and then nothing is printed.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage($"\nЗагружено: {HelpDescription}. Команды: {HelpCommands}");
        }

        /// <summary>
        /// These static fields last for the whole AutoCAD session and prefill the next dialog;
        /// _lastUnits is the combo index, where 0 is metres and 1 is millimetres.
        /// </summary>
        static string _lastFile = "";
        static int _lastUnits;
        static string _lastScale = "500";

        /// <summary>
        /// All three command names run this same handler.
        /// </summary>
        [CommandMethod(CmdGostCheck)]
        [CommandMethod("ПРОВЕРКАГОСТ")]
        [CommandMethod("GOSTCHECK")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // TileMode is true when model space is the active tab, where the title block is drawn
            // in real metres.
            bool model = db.TileMode;
            // В модели лицевая рамка - в реальных метрах, значит предлагаем масштаб основной надписи плагина
            double autoK = model ? FindStampScale(db) : 1.0;

            var opts = new GostCheckOptions();
            var dlg = new GostCheckForm(model, autoK, _lastScale, _lastUnits, _lastFile);
            // Cancelling returns before any option or remembered value is changed.
            if (dlg.ShowModal() != true) return;
            opts.PaperK = dlg.PaperK;
            opts.SurveyFile = dlg.SurveyFile;
            _lastScale = dlg.ScaleText;
            _lastUnits = dlg.Units;
            _lastFile = dlg.SurveyFile;

            List<GostIssue> issues = new List<GostIssue>();
            try
            {
                // Both check sets share one lock and one transaction on the same current space,
                // and layout issues come before tamper issues until Sort.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId current = db.CurrentSpaceId;
                    issues.AddRange(GostLayoutChecks.Run(tr, db, current, opts));
                    issues.AddRange(GostTamperChecks.Run(tr, db, current, opts));
                    // Commit ends the transaction normally; disposing it without Commit would
                    // abort it.
                    tr.Commit();
                }
                issues = GostLayoutChecks.Sort(issues);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nПроверка прервана: " + ex.Message);
                return;
            }

            // Only these two exact strings are counted; any other severity appears only in the
            // total.
            int err = issues.Count(i => i.Severity == "Ошибка");
            int warn = issues.Count(i => i.Severity == "Замечание");
            ed.WriteMessage($"\nПроверка ГОСТ: ошибок {err}, замечаний {warn}, всего записей {issues.Count}.");
            foreach (GostIssue i in issues)
                ed.WriteMessage($"\n  [{i.Severity}] {i.Category}: {i.Text}");
            // The window is modeless, so the drawing stays usable while rows are picked to zoom to
            // objects.
            Application.ShowModelessWindow(new GostResultForm(issues, err, warn));
        }

        /// <summary>
        /// Автоматический запуск проверки после импорта схемы.
        /// Проверяет модель (масштаб схемы) и пространство текущего листа (масштаб листа 1:1).
        /// Каждый масштаб обрабатывается отдельно, без общего коэффициента.
        /// </summary>
        internal static List<GostIssue> RunAuto(Document doc, string surveyFile)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            var all = new List<GostIssue>();

            ObjectId modelSpace;
            using (Transaction trm = db.TransactionManager.StartOpenCloseTransaction())
                modelSpace = ((BlockTable)trm.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

            double modelK = 0.0;
            ObjectId paperSpace = ObjectId.Null;

            // In a layout, the first viewport whose Number is not 1 and whose CustomScale is
            // nonzero sets modelK; a viewport at 1:500 with metres in the model has CustomScale 2,
            // which matches PaperK.
            if (!db.TileMode)
            {
                using (Transaction trL = db.TransactionManager.StartOpenCloseTransaction())
                    paperSpace = ((BlockTable)trL.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.PaperSpace];
                try
                {
                    using (Transaction trP = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        var paperSpaceRecord = (BlockTableRecord)trP.GetObject(paperSpace, OpenMode.ForRead);
                        foreach (ObjectId id in paperSpaceRecord)
                        {
                            Viewport vp = trP.GetObject(id, OpenMode.ForRead) as Viewport;
                            if (vp != null && vp.Number != 1 && Math.Abs(vp.CustomScale) > 1e-9)
                            {
                                modelK = Math.Abs(vp.CustomScale);
                                break;
                            }
                        }
                    }
                }
                catch { }
                // The title block's X scale is inverted: a scale of 0.5 gives modelK = 2. If
                // neither source is found, modelK stays 0 and the model-content and tamper checks
                // are skipped.
                if (modelK <= 0)
                {
                    double autoK = FindStampScale(db);
                    if (autoK > 0) modelK = 1.0 / autoK;
                }
            }
            else
            {
                double autoK = FindStampScale(db);
                if (autoK > 0) modelK = 1.0 / autoK;
            }

            // Unlike Run, this method catches nothing, so an exception from the checks reaches the
            // caller.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                if (modelK > 0)
                {
                    var opts = new GostCheckOptions { PaperK = modelK, SurveyFile = surveyFile ?? "" };
                    all.AddRange(GostLayoutChecks.Run(tr, db, modelSpace, opts, GostScope.ModelContent));
                    all.AddRange(GostTamperChecks.Run(tr, db, modelSpace, opts));
                }
                // The sheet is checked in paper space at factor 1. In a model-only drawing, where
                // the frame lies in model space, the sheet checks run there with the model factor.
                if (!paperSpace.IsNull)
                {
                    var optsSheet = new GostCheckOptions { PaperK = 1.0, SurveyFile = surveyFile ?? "" };
                    all.AddRange(GostLayoutChecks.Run(tr, db, paperSpace, optsSheet, GostScope.SheetContent));
                }
                else if (modelK > 0 && db.TileMode)
                {
                    var optsFallback = new GostCheckOptions { PaperK = modelK, SurveyFile = surveyFile ?? "" };
                    all.AddRange(GostLayoutChecks.Run(tr, db, modelSpace, optsFallback, GostScope.SheetContent));
                }
                tr.Commit();
            }
            // The caller receives the sorted list and can pass it to ShowResult.
            all = GostLayoutChecks.Sort(all);
            int err = all.Count(i => i.Severity == "Ошибка");
            int warn = all.Count(i => i.Severity == "Замечание");
            ed.WriteMessage($"\n[ИМПОРТСХЕМА] Проверка ГОСТ: ошибок {err}, замечаний {warn}, всего записей {all.Count}.");
            return all;
        }

        internal static void ShowResult(List<GostIssue> issues)
        {
            // No window opens for a null or empty list.
            if (issues == null || issues.Count == 0) return;
            int err = issues.Count(i => i.Severity == "Ошибка");
            int warn = issues.Count(i => i.Severity == "Замечание");
            Application.ShowModelessWindow(new GostResultForm(issues, err, warn));
        }

        /// <summary>Масштаб по X первой основной надписи плагина в текущем пространстве (0, если её нет).</summary>
        static double FindStampScale(Database db)
        {
            // The scan covers the current space in drawing order and returns the X scale of the
            // first block reference whose definition name starts with "GEODESAI_ФОРМА"
            // (case-sensitive). It returns 0 when there is none or when any error occurs.
            try
            {
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        // The DXF class name is tested before opening the object, so non-insert
                        // entities are never opened.
                        if (!id.ObjectClass.DxfName.Equals("INSERT", StringComparison.OrdinalIgnoreCase)) continue;
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        var bd = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        if (!bd.Name.StartsWith("GEODESAI_ФОРМА", StringComparison.Ordinal)) continue;
                        return br.ScaleFactors.X;
                    }
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>Показать выбранный объект в активном чертеже (с отступом вокруг объекта).</summary>
        internal static void ShowObject(ObjectId id)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Ids that are null, erased or from another drawing are ignored, which covers a result
            // window left open after switching drawings.
            if (doc == null || id.IsNull || id.IsErased || id.Database != doc.Database) return;
            Editor ed = doc.Editor;
            try
            {
                using (doc.LockDocument())
                {
                    Extents3d ext;
                    using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                        ext = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                    // The 1e-3 floor gives point-like objects a nonzero view size; a 10 x 2 object
                    // gets a view 40 units high, which is four times its larger side.
                    double width = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1e-3);
                    double height = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1e-3);
                    double view = Math.Max(width, height) * 4.0;
                    using (ViewTableRecord view0 = ed.GetCurrentView())
                    {
                        // These steps build the world-to-display transform from the view
                        // direction, target and twist, because the view's CenterPoint is in
                        // display coordinates rather than world coordinates.
                        Matrix3d ucs = Matrix3d.PlaneToWorld(view0.ViewDirection);
                        ucs = Matrix3d.Displacement(view0.Target - Point3d.Origin) * ucs;
                        ucs = Matrix3d.Rotation(-view0.ViewTwist, view0.ViewDirection, view0.Target) * ucs;
                        ucs = ucs.Inverse();
                        Point3d centerUcs = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0, (ext.MinPoint.Z + ext.MaxPoint.Z) / 2.0).TransformBy(ucs);
                        // The current window proportion is kept: an aspect of 1.6 and a height of
                        // 40 give a width of 64.
                        double aspect = view0.Width / Math.Max(view0.Height, 1e-9);
                        view0.CenterPoint = new Point2d(centerUcs.X, centerUcs.Y);
                        view0.Height = view;
                        view0.Width = view * aspect;
                        ed.SetCurrentView(view0);
                    }
                    // The object is also left as the pickfirst selection, so a following command
                    // can act on it.
                    ed.SetImpliedSelection(new[] { id });
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nНе удалось показать объект: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// A dialog that turns the user's scale choice into PaperK and checks the survey path; _model
    /// and _stampK decide which of the three scale cases Collect uses.
    /// </summary>
    internal sealed class GostCheckForm : zenroZo.Ui.GeoWindow
    {
        readonly System.Windows.Controls.TextBox _scale, _file;
        readonly System.Windows.Controls.ComboBox _units;
        readonly bool _model;
        readonly double _stampK;

        public string ScaleText { get { return _scale.Text.Trim(); } }
        public int Units { get { return _units.SelectedIndex; } }
        public double PaperK { get; private set; } = 1;
        public string SurveyFile { get; private set; } = "";

        public GostCheckForm(bool model, double stampK, string lastScale, int lastUnits, string lastFile) : base("Проверка ГОСТ")
        {
            _model = model; _stampK = stampK;
            // With a title block scale of 0.5 the text reads 1:500, because 1000 × 0.5 = 500.
            string scaleInfo = !model ? "Лист - проверяется в масштабе 1:1."
                : stampK > 0 ? $"Модель - масштаб взят из основной надписи (1:{1000.0 * stampK:0.###} в метрах)."
                             : "Модель - основной надписи плагина нет, укажите масштаб схемы.";
            var f = new zenroZo.Ui.GeoForm(200);
            f.MinWidth = 600;
            f.Add("", zenroZo.Ui.GeoUi.Label(scaleInfo));
            _scale = zenroZo.Ui.GeoUi.TextBox(lastScale, 100);
            _units = zenroZo.Ui.GeoUi.Combo(new[] { "метры", "миллиметры" }, null, false, 140);
            // Any remembered value other than 1 falls back to metres.
            _units.SelectedIndex = lastUnits == 1 ? 1 : 0;
            _units.Margin = new System.Windows.Thickness(8, 2, 0, 2);
            // The scale fields can be edited only in model space when no title block was found;
            // ScaleText is still read back and remembered when they are disabled.
            bool enabled = model && stampK <= 0;
            _scale.IsEnabled = _units.IsEnabled = enabled;
            f.Add("Масштаб 1:", zenroZo.Ui.GeoUi.Row(_scale, _units));
            _file = zenroZo.Ui.GeoUi.TextBox(lastFile ?? "");
            var browse = zenroZo.Ui.GeoUi.Button("...", delegate
            {
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Файл съёмки (*.txt;*.csv)|*.txt;*.csv|Все файлы|*.*";
                if (dlg.ShowDialog(this) == true) _file.Text = dlg.FileName;
            }, 36);
            browse.Margin = new System.Windows.Thickness(6, 2, 0, 2);
            var fileRow = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(browse, System.Windows.Controls.Dock.Right);
            fileRow.Children.Add(browse);
            fileRow.Children.Add(_file);
            f.Add("Файл съёмки (необязательно)", fileRow);
            f.Add("", zenroZo.Ui.GeoUi.Label("Если указать исходный файл с прибора (номер, X, Y, Z, код), точки чертежа будут сверены с ним.", true));
            Body = f;
            // Collect runs on the confirm button; it sets PaperK and SurveyFile only when its
            // checks pass.
            AddOkCancel(Collect, "Проверить", "Отмена");
        }

        /// <summary>
        /// PaperK is 1 on a sheet and 1/stampK when there is a title block. Otherwise it comes from
        /// the typed scale: "500" in metres gives 1000/500 = 2, and in millimetres gives 1/500 =
        /// 0.002.
        /// </summary>
        bool Collect()
        {
            if (!_model) { PaperK = 1; }
            else if (_stampK > 0) { PaperK = 1.0 / _stampK; }
            else
            {
                double scale;
                // A comma is accepted as the decimal separator and parsing is culture-independent,
                // so "0,5" and "0.5" both parse. Zero, negative or unparsable input shows a
                // warning and returns false.
                if (!double.TryParse(_scale.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out scale) || scale <= 0)
                { zenroZo.Ui.GeoMessage.Warning("Масштаб должен быть положительным числом."); return false; }
                PaperK = _units.SelectedIndex == 0 ? 1000.0 / scale : 1.0 / scale;
            }
            // Surrounding whitespace and quotes are removed, so a quoted pasted path still works.
            // Only existence is checked, and an empty path is allowed.
            string f = _file.Text.Trim().Trim('"');
            if (f != "" && !System.IO.File.Exists(f))
            { zenroZo.Ui.GeoMessage.Warning("Файл съёмки не найден:\n" + f); return false; }
            SurveyFile = f;
            return true;
        }
    }

    internal sealed class GostResultForm : zenroZo.Ui.GeoWindow
    {
        /// <summary>
        /// The grid binds to these copies. Index keeps each row's position in _issues, so a picked
        /// row can find its GostIssue again.
        /// </summary>
        sealed class Row
        {
            public string Severity { get; set; }
            public string Category { get; set; }
            public string Text { get; set; }
            public int Index { get; set; } = -1;
        }

        readonly List<GostIssue> _issues;

        public GostResultForm(List<GostIssue> issues, int errors, int warnings) : base("Проверка ГОСТ: результат")
        {
            _issues = issues ?? new List<GostIssue>();
            var rows = _issues.Select((i, n) => new Row { Severity = i.Severity, Category = i.Category, Text = i.Text, Index = n }).ToList();
            var grid = zenroZo.Ui.GeoUi.Grid();
            grid.IsReadOnly = true;
            grid.Height = 420;
            grid.Columns.Add(zenroZo.Ui.GeoUi.TextColumn("Важность", nameof(Row.Severity), 90, true));
            grid.Columns.Add(zenroZo.Ui.GeoUi.TextColumn("Раздел", nameof(Row.Category), 150, true));
            grid.Columns.Add(zenroZo.Ui.GeoUi.TextColumn("Замечание", nameof(Row.Text), 560, true));
            grid.ItemsSource = rows;
            // A picked row shows its object in the drawing; issues about the whole sheet have none.
            grid.SelectionChanged += (s, e) =>
            {
                // The bounds check and the null-Id test keep sheet-wide issues from trying to
                // navigate.
                if (grid.SelectedItem is Row r && r.Index >= 0 && r.Index < _issues.Count && !_issues[r.Index].Id.IsNull)
                    GostCheckCommands.ShowObject(_issues[r.Index].Id);
            };
            Body = zenroZo.Ui.GeoUi.Stack(
                zenroZo.Ui.GeoUi.Label($"Ошибок: {errors}, замечаний: {warnings}, всего записей: {_issues.Count}. Строка с объектом показывает его на чертеже."),
                grid);
            AddButton("Сохранить...", Save);
            AddButton("Закрыть", Close, true, true);
        }

        /// <summary>
        /// The report writes a timestamped header, the active drawing's name if a drawing is open,
        /// and one line per issue in the current order. The UTF-8 encoding includes a byte-order
        /// mark, so editors read the Cyrillic text correctly.
        /// </summary>
        void Save()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "Текст (*.txt)|*.txt";
            dlg.FileName = "Проверка ГОСТ.txt";
            if (dlg.ShowDialog(this) != true) return;
            var sb = new System.Text.StringBuilder();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            sb.AppendLine("Проверка исполнительной схемы (MelraDex), " + System.DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            if (doc != null) sb.AppendLine("Чертёж: " + doc.Name);
            sb.AppendLine();
            foreach (GostIssue i in _issues) sb.AppendLine($"[{i.Severity}] {i.Category}: {i.Text}");
            // An empty list still produces a file with a single line saying that no issues were
            // found.
            if (_issues.Count == 0) sb.AppendLine("Замечаний не найдено.");
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        }
    }
}
