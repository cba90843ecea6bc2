/*
 * Shows a resizable dialog that produces the text section of a printed act, either through the
 * injected AI delegate or through a template, and lets the user edit that text, the object name
 * and the output folder before saving. The AI call and the Ollama model listing both run on the
 * thread pool, and their results return to the UI only through SafeInvoke. SafeInvoke queues them
 * on the dispatcher and drops them once the window has closed. While an AI request is in flight,
 * _busy blocks both saving and closing. Static helpers keep the chosen model in the current user's
 * registry, pick a default output folder, find an unused .docx name and build the object string
 * from card data.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using zenroZo.AiDocs;
using zenroZo.Ui;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;

namespace zenroZo
{
    /// <summary>
    /// Окно для печатных актов. Модель ИИ по нажатию пишет раздел текста, его можно поправить,
    /// после чего окно отдаёт результат.
    /// </summary>
    internal sealed class AiTextForm : GeoWindow
    {
        /// <summary>
        /// Registry subkey under the current user that SaveModel writes and LoadModel reads first.
        /// </summary>
        internal const string RegModel = @"Software\zenroZo\AiText";

        private readonly string _url;
        /// <summary>
        /// Called with the model name and the object text, and returns the generated text. It
        /// always runs off the UI thread.
        /// </summary>
        private readonly Func<string, string, Task<string>> _ai;
        private readonly ComboBox _model;
        private readonly TextBlock _status;
        private readonly TextBox _obj;
        private readonly TextBox _text;
        private readonly TextBox _outDir;
        private readonly Button _aiBtn;
        /// <summary>
        /// Set when an AI request starts and cleared by its continuation. While it is set, the Save
        /// handler and the Closing handler both refuse to close the window.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by the Closed event, so queued callbacks that arrive later do nothing.
        /// </summary>
        private bool _closed;

        public string Obj => _obj.Text.Trim();
        public string ResultText => _text.Text.Trim();
        public string Model => (_model.Text ?? "").Trim();
        public string OutDir => _outDir.Text.Trim();

        public AiTextForm(string title, string summaryLabel, string summary, string obj, string text,
                          string model, string ollamaUrl, string outDir,
                          Func<string, string, Task<string>> ai, Func<string, string> template,
                          string textLabel, string aiButton, string saveButton)
            : base(title)
        {
            _url = ollamaUrl;
            _ai = ai;
            SizeToContent = SizeToContent.Manual;
            Width = 860;
            Height = 600;
            MinWidth = 700;
            MinHeight = 480;

            var g = new Grid();
            // Eight rows. Only rows 3 (summary) and 6 (act text) are star-sized, so those two
            // boxes share any extra height and every other row sizes to its content.
            foreach (bool stretch in new[] { false, false, false, true, false, false, true, false })
                g.RowDefinitions.Add(new RowDefinition
                {
                    Height = stretch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });

            void Place(UIElement e, int row)
            {
                Grid.SetRow(e, row);
                g.Children.Add(e);
            }

            // Модель Ollama и состояние связи.
            var modelLabel = GeoUi.Label("Модель ИИ (Ollama):", false);
            modelLabel.Foreground = GeoTheme.BrandPurple;
            _model = GeoUi.Combo(null, model, true, 230);
            _status = GeoUi.Label("", false);
            _status.Margin = new Thickness(10, 3, 0, 3);
            Place(GeoUi.Row(modelLabel, _model, _status), 0);

            // Объект.
            var objRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var objLabel = GeoUi.Label("Объект:", false);
            DockPanel.SetDock(objLabel, Dock.Left);
            objRow.Children.Add(objLabel);
            _obj = GeoUi.TextBox(obj, double.NaN);
            objRow.Children.Add(_obj);
            Place(objRow, 1);

            // Сводка по площадке — опора для текста.
            var summaryLabelCtl = GeoUi.Label(summaryLabel, false);
            summaryLabelCtl.Margin = new Thickness(0, 8, 0, 2);
            Place(summaryLabelCtl, 2);
            var summaryBox = GeoUi.MultilineTextBox(
                (summary ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), double.NaN);
            summaryBox.IsReadOnly = true;
            summaryBox.VerticalAlignment = VerticalAlignment.Stretch;
            Place(summaryBox, 3);

            // Текст акта: ИИ / по шаблону / своя правка.
            var textCaption = GeoUi.Label(textLabel, false);
            _aiBtn = GeoUi.Button(aiButton, OnAi, 96);
            _aiBtn.Background = GeoTheme.BrandPurple;
            _aiBtn.Foreground = Brushes.White;
            // The template gets the trimmed object text as it is at click time, and its result
            // replaces whatever is in the text box.
            var tpl = GeoUi.Button("По шаблону", () => { _text.Text = template(Obj); }, 96);
            tpl.Margin = new Thickness(8, 0, 0, 0);
            var textRow = GeoUi.Row(textCaption, _aiBtn, tpl);
            textRow.Margin = new Thickness(0, 10, 0, 2);
            Place(textRow, 4);
            Place(GeoUi.Label(
                "Текст можно поправить руками. Пустое поле - в документ пойдёт текст по шаблону.",
                true), 5);
            _text = GeoUi.MultilineTextBox(text, double.NaN);
            _text.VerticalAlignment = VerticalAlignment.Stretch;
            Place(_text, 6);

            // Куда сохранить.
            var outRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var outLabel = GeoUi.Label("Папка:", false);
            DockPanel.SetDock(outLabel, Dock.Left);
            outRow.Children.Add(outLabel);
            _outDir = GeoUi.TextBox(outDir, double.NaN);
            outRow.Children.Add(_outDir);
            Place(outRow, 7);

            Body = g;
            // Setting DialogResult closes the dialog. The click is ignored while the model is
            // still writing.
            AddButton(saveButton, () =>
            {
                if (_busy) return; // пока пишет модель, сохранять нечего
                DialogResult = true;
            }, true, false).IsDefault = false;
            AddButton("Отмена", null, false, true);

            // This covers every way of closing the window, including Cancel and the title-bar
            // close, while a request is pending.
            Closing += (s, e) =>
            {
                if (_busy) { e.Cancel = true; SetStatus("Дождитесь ответа модели.", false); }
            };
            Closed += (s, e) => _closed = true;
            Loaded += (s, e) => LoadModels();
        }

        private void SetStatus(string text, bool warn)
        {
            _status.Text = text;
            _status.Foreground = warn ? Brushes.IndianRed : GeoTheme.Text2;
        }

        /// <summary>
        /// Marshals a UI update from a worker continuation. _closed is checked once before queueing
        /// and again when the action runs, because the window can close in between. If the
        /// dispatcher can no longer accept work, the InvalidOperationException is swallowed.
        /// </summary>
        private void SafeInvoke(Action a)
        {
            try
            {
                if (!_closed) Dispatcher.BeginInvoke(new Action(() => { if (!_closed) a(); }));
            }
            catch (InvalidOperationException) { /* окно уже закрыто — обновлять нечего */ }
        }

        private void OnAi()
        {
            // Control values are read here on the UI thread, because the worker task must not
            // touch the controls.
            string model = Model, obj = Obj;
            if (model == "") { SetStatus("Не выбрана модель ИИ - запустите Ollama.", true); return; }
            _busy = true;
            Cursor = Cursors.Wait;
            _aiBtn.IsEnabled = false;
            SetStatus("Модель пишет текст... первый запрос может занять 1-2 минуты.", false);

            // ContinueWith has no continuation options, so it runs on success, fault and cancel
            // alike, and _busy, the cursor and the button are always restored.
            Task.Run(() => _ai(model, obj)).ContinueWith(t => SafeInvoke(() =>
            {
                _busy = false;
                Cursor = null;
                _aiBtn.IsEnabled = true;
                if (t.IsFaulted || t.IsCanceled)
                {
                    // GetBaseException unwraps the AggregateException. A cancelled task has no
                    // exception, so x is null and the generic timeout or cancel message is shown.
                    var x = t.Exception?.GetBaseException();
                    SetStatus("Ошибка ИИ: " + (x is HttpRequestException
                                  ? "Ollama не отвечает - запустите Ollama и повторите."
                                  : x?.Message ?? "запрос отменён или превышено время ожидания."), true);
                    return;
                }
                // Reading Result is safe here because faulted and cancelled tasks returned above.
                _text.Text = t.Result;
                SetStatus("ИИ написал текст. Прочитайте и поправьте при необходимости.", false);
            }));
        }

        /// <summary>Подтянуть список моделей и оживить статус: связь с Ollama видна сразу.</summary>
        private void LoadModels()
        {
            SetStatus("Связь с Ollama...", false);
            var client = new OllamaClient(_url);
            Task.Run(() => client.ListModelsAsync()).ContinueWith(t => SafeInvoke(() =>
            {
                // IsFaulted and IsCanceled are tested first because reading Result on such a task
                // throws. An empty model list is handled the same as no connection.
                if (t.IsFaulted || t.IsCanceled || t.Result.Count == 0)
                {
                    SetStatus("Ollama не отвечает - текст можно взять по шаблону.", true);
                    return;
                }
                var models = t.Result;
                // Keeps the current text, initially the model passed to the constructor, so that
                // refilling the list does not lose the user's choice.
                string keep = Model;
                _model.Items.Clear();
                foreach (var m in models) _model.Items.Add(m);
                // Selection order is: an exact match of the kept name, then the first name with
                // the preferred prefix (case-insensitive), then the first name without "cloud",
                // and finally the first item. For example, with keep = "m" and the list
                // ["a-cloud", "b"], the exact match fails and so does the prefix, so "b" is
                // chosen.
                _model.Text = models.FirstOrDefault(x => x == keep)
                              ?? models.FirstOrDefault(x => x.StartsWith("gpt-oss:20b", StringComparison.OrdinalIgnoreCase))
                              ?? models.FirstOrDefault(x => x.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) < 0)
                              ?? models[0];
                SetStatus($"Ollama на связи, моделей: {models.Count}.", false);
            }));
        }

        /// <summary>
        /// Returns the model saved under RegModel. If that value is missing or empty, it falls back
        /// to the "model" value under the AiDocs key. Any registry error yields "".
        /// </summary>
        internal static string LoadModel()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegModel))
                {
                    string m = k?.GetValue("model") as string;
                    if (!string.IsNullOrEmpty(m)) return m;
                }
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\zenroZo\AiDocs"))
                    return k?.GetValue("model") as string ?? "";
            }
            catch { return ""; }
        }

        internal static void SaveModel(string model)
        {
            // CreateSubKey opens the key or creates it. A null model is stored as "", and failures
            // are ignored.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegModel)) k.SetValue("model", model ?? ""); }
            catch { }
        }

        /// <summary>Папка рядом с чертежом, а для несохранённого чертежа — в «Документах».</summary>
        internal static string DefaultOutDir()
        {
            string dir = null;
            try
            {
                // DWGTITLED equal to 1 means the drawing has been saved under a name, and
                // DWGPREFIX is then its folder. If either read throws, dir stays null and the
                // Documents fallback is used.
                if (System.Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGTITLED")) == 1)
                    dir = System.Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGPREFIX"));
            }
            catch { }
            if (string.IsNullOrEmpty(dir))
                dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), Product);
            return System.IO.Path.Combine(dir, "Исполнительная документация");
        }

        /// <summary>Документ под свободным именем «имя.docx», «имя (2).docx», ... — без перезаписи рабочих документов.</summary>
        internal static string FreePath(string dir, string name)
        {
            string p = System.IO.Path.Combine(dir, name + ".docx");
            // Tries "name.docx" first and then numbered variants starting at 2. For example, if
            // both "a.docx" and "a (2).docx" exist, the result is "a (3).docx". No file is created
            // here.
            for (int i = 2; System.IO.File.Exists(p); i++)
                p = System.IO.Path.Combine(dir, name + " (" + i + ").docx");
            return p;
        }

        /// <summary>«Объект» из карточки: объект и здание через точку.</summary>
        internal static string CardObject(Database db)
        {
            string obj = CardStore.Get(db, "OBJ"), bld = CardStore.Get(db, "BLD");
            // Empty parts are dropped before joining. The values "X" and "Y" give "X. Y", while
            // "X" and "" give "X".
            return string.Join(". ", new[] { obj, bld }.Where(s => s != ""));
        }
    }
}
