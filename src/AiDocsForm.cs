/*
 * A WPF dialog for editing the data of the AI-documents commands: object fields, a table of marks,
 * act text items, free-form notes, the output set and the output folder. The constructor copies an
 * AiDocsCommands.Data into text boxes keyed by field or text key, into a grid bound to MarkRow
 * objects, and into three check boxes. Collect copies everything back into a new Data. The AI
 * buttons go through RunAi, which sets _busy, runs the request on a pool task and passes the
 * result through SafeInvoke back to the UI thread. ShowModalResult returns _result: OK after
 * validation, Retry for taking marks from the drawing, and Cancel in every other case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using zenroZo.AiDocs;
using zenroZo.Ui;

namespace zenroZo
{
	/// <summary>
	/// Оконный диалог команд ИИ-ДОКУМЕНТЫ: данные объекта, точки опорных знаков таблицей
	/// и тексты пунктов актов с вкладкой «Заметки и ИИ»: вставьте письмо или переписку - ИИ разложит
	/// данные по полям, напишет формулировки. Все работы с ИИ - только по кнопке, асинхронно.
	/// </summary>
	internal sealed class AiDocsForm : GeoWindow
	{
		/// <summary>
		/// Editable grid row. Every value is kept as a string so the user can type anything;
		/// Collect trims the values and turns nulls into "". The implicit parameterless constructor
		/// lets the grid's new-row line create rows.
		/// </summary>
		public sealed class MarkRow
		{
			public string Name { get; set; } = "";
			public string X { get; set; } = "";
			public string Y { get; set; } = "";
			public string H { get; set; } = "";
			public string Zakrep { get; set; } = "";
		}

		/// <summary>
		/// Incoming data. It is read for initial values and for OllamaUrl, but the form never
		/// writes to it; results leave only through Collect.
		/// </summary>
		private readonly AiDocsCommands.Data _data;
		/// <summary>
		/// Filled by FieldsPage, keyed by field key. Collect and OnFill look boxes up by that key.
		/// </summary>
		private readonly Dictionary<string, TextBox> _fieldBoxes = new Dictionary<string, TextBox>();
		/// <summary>
		/// Filled by AiPage, keyed by text key. Used by Collect, the template button and OnWrite.
		/// </summary>
		private readonly Dictionary<string, TextBox> _textBoxes = new Dictionary<string, TextBox>();
		private readonly System.Collections.ObjectModel.ObservableCollection<MarkRow> _marks =
			new System.Collections.ObjectModel.ObservableCollection<MarkRow>();
		/// <summary>
		/// Index i matches AiDocsCommands.SetNames[i] and Data.Set[i]; the loops assume exactly
		/// three entries.
		/// </summary>
		private readonly CheckBox[] _set = new CheckBox[3];
		private readonly ComboBox _model;
		private readonly TextBlock _status;
		private readonly TabControl _tabs;
		private readonly DataGrid _grid;
		/// <summary>
		/// Not readonly because AiPage creates it rather than the constructor.
		/// </summary>
		private TextBox _notes;
		private readonly TextBox _outDir;
		private readonly List<Button> _aiButtons = new List<Button>();
		/// <summary>
		/// True while an AI request runs. While set, it blocks generating, the drawing scan,
		/// closing the window and the cloud warning.
		/// </summary>
		private bool _busy;
		/// <summary>
		/// Set by Closed; SafeInvoke checks it so late results are dropped.
		/// </summary>
		private bool _closed;
		/// <summary>
		/// Stays Cancel unless OnGenerate sets OK or the drawing button sets Retry.
		/// </summary>
		private System.Windows.Forms.DialogResult _result = System.Windows.Forms.DialogResult.Cancel;

		public AiDocsForm(AiDocsCommands.Data data) : base("ИИ-документы")
		{
			_data = data;
			SizeToContent = SizeToContent.Manual;
			Width = 900;
			Height = 720;
			MinWidth = 760;
			MinHeight = 600;

			// Строка выбора модели: установленные в Ollama модели выбираются из списка, поле остаётся
			// доступным для ручного ввода; кнопка запрашивает список у сервера.
			TextBlock modelLbl = GeoUi.Label("Модель ИИ (Ollama):");
			modelLbl.Foreground = GeoTheme.BrandPurple;
			// The editable combo's text changes are raised by its inner TextBox, so the handler is
			// attached as a routed event.
			_model = GeoUi.Combo(null, data.Model, true, 230);
			_model.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((s, e) => ShowCloudNote()));
			// Deferred so that _model.Text already holds the newly selected item when
			// ShowCloudNote reads it.
			_model.SelectionChanged += (s, e) =>
				Dispatcher.BeginInvoke(new Action(ShowCloudNote));
			Button check = GeoUi.Button("Проверить связь", LoadModels, 96);
			check.Margin = new Thickness(8, 0, 0, 0);
			_status = GeoUi.Label("");
			_status.Margin = new Thickness(10, 3, 0, 3);
			StackPanel modelRow = GeoUi.Row(modelLbl, _model, check, _status);
			modelRow.Margin = new Thickness(0, 0, 0, 8);
			DockPanel.SetDock(modelRow, Dock.Top);

			_tabs = new TabControl();
			_tabs.Items.Add(FieldsPage("Объект и участники", 0, null));

			_grid = GeoUi.Grid();
			_grid.CanUserAddRows = true;
			_grid.CanUserDeleteRows = true;
			_grid.Height = 240;
			_grid.Columns.Add(GeoUi.TextColumn("Знак", "Name", 110, false));
			_grid.Columns.Add(GeoUi.TextColumn("X, м (север)", "X", 120, false));
			_grid.Columns.Add(GeoUi.TextColumn("Y, м (восток)", "Y", 120, false));
			_grid.Columns.Add(GeoUi.TextColumn("H, м", "H", 90, false));
			DataGridTextColumn zakCol = GeoUi.TextColumn("Закрепление", "Zakrep", 160, false);
			zakCol.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
			_grid.Columns.Add(zakCol);
			foreach (AiDocsCommands.Mark m in data.Marks)
			{
				_marks.Add(new MarkRow { Name = m.Name, X = m.X, Y = m.Y, H = m.H, Zakrep = m.Zakrep });
			}
			_grid.ItemsSource = _marks;

			// Closes the modal window with Retry so the caller can scan points and reopen the
			// dialog; ignored while busy.
			Button fromPlan = GeoUi.Button("Взять знаки из чертежа (точки)...", delegate
			{
				if (_busy) { return; }
				_result = System.Windows.Forms.DialogResult.Retry; // скан точек с чертежа
				DialogResult = false;
			}, 96);
			Button clear = GeoUi.Button("Очистить таблицу", delegate { _marks.Clear(); }, 96);
			clear.Margin = new Thickness(8, 0, 0, 0);
			TextBlock hint = GeoUi.Label(
				"Имя знака - из подписи ИМПТЧК. Таблица заменяется выбранными точками, править можно руками.", true);
			hint.Margin = new Thickness(10, 3, 0, 3);
			StackPanel gridBar = GeoUi.Row(fromPlan, clear, hint);
			gridBar.Margin = new Thickness(0, 8, 0, 6);
			_tabs.Items.Add(FieldsPage("Работы и знаки", 1, GeoUi.Stack(gridBar, _grid)));

			_tabs.Items.Add(AiPage());

			// AiPage, called just above, creates _notes, so this assignment must come after it.
			_notes.Text = data.Notes;

			GeoForm output = new GeoForm(80);
			output.Margin = new Thickness(0, 8, 0, 0);
			StackPanel sets = new StackPanel();
			for (int i = 0; i < 3; i++)
			{
				_set[i] = GeoUi.Check(AiDocsCommands.SetNames[i], data.Set[i]);
				_set[i].Margin = new Thickness(0, 1, 0, 1);
				sets.Children.Add(_set[i]);
			}
			output.Add("Комплект:", sets);
			_outDir = GeoUi.TextBox(data.OutDir);
			Button pickDir = GeoUi.Button("...", delegate
			{
				using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
				{
					dlg.SelectedPath = _outDir.Text;
					if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						_outDir.Text = dlg.SelectedPath;
					}
				}
			}, 36);
			pickDir.Margin = new Thickness(6, 2, 0, 2);
			DockPanel dirRow = new DockPanel();
			DockPanel.SetDock(pickDir, Dock.Right);
			dirRow.Children.Add(pickDir);
			dirRow.Children.Add(_outDir);
			output.Add("Папка:", dirRow);
			DockPanel.SetDock(output, Dock.Bottom);

			// Низ окна - DockPanel: модель сверху, папка снизу, вкладки заполняют остальное.
			DockPanel layout = new DockPanel();
			// DockPanel gives its last child the remaining space, so _tabs must be added after the
			// docked rows.
			layout.Children.Add(modelRow);
			layout.Children.Add(output);
			layout.Children.Add(_tabs);
			Body = layout;
			// IsDefault is cleared so the Enter key does not press this button while the user
			// types.
			AddButton("Сформировать документы", OnGenerate, true, false).IsDefault = false;
			AddButton("Отмена", null, false, true);
			// Clamps the stored tab to 0..2: Tab 5 becomes 2 and -1 becomes 0.
			_tabs.SelectedIndex = Math.Max(0, Math.Min(2, data.Tab));

			// Keeps the window open while a request runs, so the result still has a window to land
			// in.
			Closing += (s, e) =>
			{
				if (_busy)
				{
					e.Cancel = true;
					SetStatus("Дождитесь ответа модели.", false);
				}
			};
			Closed += (s, e) => { _closed = true; };
			// Queries the model list once the window is shown; the call does not block the UI.
			Loaded += (s, e) => { LoadModels(); };
		}

		/// <summary>Результат модального показа: OK - сформировать; Retry - скан точек с чертежа.</summary>
		public System.Windows.Forms.DialogResult ShowModalResult()
		{
			// The boolean outcome of ShowModal is ignored; _result carries the meaning.
			ShowModal();
			return _result;
		}

		/// <summary>
		/// Builds one tab with a text box for each field whose Tab equals tab, filled from _data.
		/// When extra is given, it is docked at the bottom and the form scrolls above it.
		/// </summary>
		private TabItem FieldsPage(string title, int tab, UIElement extra)
		{
			GeoForm form = new GeoForm(330);
			form.Margin = new Thickness(6);
			foreach (var fd in AiDocsCommands.Fields.Where(x => x.Tab == tab))
			{
				TextBox box = GeoUi.TextBox(_data[fd.Key]);
				_fieldBoxes[fd.Key] = box;
				form.Add(fd.Label, box);
			}

			UIElement content = form;
			if (extra != null)
			{
				DockPanel panel = new DockPanel();
				DockPanel.SetDock(extra, Dock.Bottom);
				FrameworkElement extraFE = extra as FrameworkElement;
				if (extraFE != null) { extraFE.Margin = new Thickness(6, 0, 6, 6); }
				panel.Children.Add(extra);
				panel.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
				content = panel;
			}
			else
			{
				content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			}
			return new TabItem { Header = title, Content = content };
		}

		/// <summary>
		/// Creates _notes, the three buttons and one multiline box for each text key; the
		/// constructor relies on it running before _notes is used.
		/// </summary>
		private TabItem AiPage()
		{
			StackPanel panel = new StackPanel();
			panel.Margin = new Thickness(6);
			panel.Children.Add(GeoUi.Label(
				"Вставьте сюда письмо, заметки, переписку - как есть. Кнопка «Заполнить поля» разложит " +
				"сведения по полям окна (заполняются только пустые поля). Кнопка «Написать текст пунктов» " +
				"сочинит формулировки актов по данным окна. Всё работает на вашем компьютере (Ollama), " +
				"координаты и количество знаков ИИ не меняет. Текст можно поправить руками; пустое поле " +
				"текста - в документ пойдёт шаблонная формулировка."));
			_notes = GeoUi.MultilineTextBox("", 110);
			panel.Children.Add(_notes);
			Button fill = AiButton("Заполнить пустые поля из заметок (ИИ)", OnFill);
			Button write = AiButton("Написать текст пунктов (ИИ)", OnWrite);
			write.Margin = new Thickness(8, 0, 0, 0);
			// Collects the current window into a scratch Data and overwrites every text box with
			// its template text, including hand edits. It is not an AI button, so it stays enabled
			// while busy.
			Button tmpl = GeoUi.Button("Текст по шаблону", delegate
			{
				AiDocsCommands.Data d = new AiDocsCommands.Data();
				Collect(d);
				foreach (var tx in AiDocsCommands.Texts)
				{
					_textBoxes[tx.Key].Text = AiDocsCommands.TemplateText(d, tx.Key);
				}
			}, 96);
			tmpl.Margin = new Thickness(8, 0, 0, 0);
			StackPanel row = GeoUi.Row(fill, write, tmpl);
			row.Margin = new Thickness(0, 8, 0, 4);
			panel.Children.Add(row);
			foreach (var tx in AiDocsCommands.Texts)
			{
				TextBlock lbl = GeoUi.Label(tx.Label);
				lbl.Margin = new Thickness(0, 6, 0, 0);
				panel.Children.Add(lbl);
				TextBox box = GeoUi.MultilineTextBox(_data[tx.Key], 52);
				_textBoxes[tx.Key] = box;
				panel.Children.Add(box);
			}
			return new TabItem
			{
				Header = "Заметки и ИИ",
				Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
			};
		}

		/// <summary>
		/// Registers the button in _aiButtons so SetBusy can disable it during a request.
		/// </summary>
		private Button AiButton(string text, Action onClick)
		{
			Button b = GeoUi.Button(text, onClick, 96);
			b.Background = GeoTheme.BrandPurple;
			b.Foreground = Brushes.White;
			b.BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237));
			_aiButtons.Add(b);
			return b;
		}

		/// <summary>Собирает поля, тексты и таблицу знаков из окна в словарь команды.</summary>
		public void Collect(AiDocsCommands.Data d)
		{
			// Commits a row still being edited; without this, the last typed value would be lost.
			_grid.CommitEdit(DataGridEditingUnit.Row, true);
			foreach (var kv in _fieldBoxes)
			{
				d[kv.Key] = kv.Value.Text.Trim();
			}
			foreach (var kv in _textBoxes)
			{
				d[kv.Key] = kv.Value.Text.Trim();
			}
			d.Marks = new List<AiDocsCommands.Mark>();
			foreach (MarkRow row in _marks)
			{
				AiDocsCommands.Mark m = new AiDocsCommands.Mark
				{
					Name = (row.Name ?? "").Trim(),
					X = (row.X ?? "").Trim(),
					Y = (row.Y ?? "").Trim(),
					H = (row.H ?? "").Trim(),
					Zakrep = (row.Zakrep ?? "").Trim(),
				};
				// A row counts as empty only when Name, X, Y and H are all blank; a row with only
				// Zakrep "штырь" is dropped as well.
				if (m.Name == "" && m.X == "" && m.Y == "" && m.H == "") { continue; }
				d.Marks.Add(m);
			}
			for (int i = 0; i < 3; i++)
			{
				d.Set[i] = _set[i].IsChecked == true;
			}
			// Notes are kept untrimmed, unlike the other values.
			d.Notes = _notes.Text;
			d.OutDir = _outDir.Text.Trim();
			d.Model = (_model.Text ?? "").Trim();
			d.OllamaUrl = _data.OllamaUrl;
			d.Tab = _tabs.SelectedIndex;
		}

		/// <summary>
		/// Validates a fresh snapshot with Missing, adds the folder check, and lists every problem
		/// in one message; it only closes the window with OK when the list is empty.
		/// </summary>
		private void OnGenerate()
		{
			if (_busy) { return; }
			AiDocsCommands.Data d = new AiDocsCommands.Data();
			Collect(d);
			List<string> miss = AiDocsCommands.Missing(d);
			if (d.OutDir == "")
			{
				miss.Add("не указана папка");
			}
			if (miss.Count > 0)
			{
				GeoMessage.Info("Документы не сформированы:\n- " + string.Join("\n- ", miss));
				return;
			}
			_result = System.Windows.Forms.DialogResult.OK;
			DialogResult = true;
		}

		/// <summary>
		/// Sends the notes to the model and fills fields that are blank when the answer arrives,
		/// not when it was requested, so values typed while waiting are kept. Keys without a field
		/// box are ignored.
		/// </summary>
		private void OnFill()
		{
			AiDocsCommands.Data d = new AiDocsCommands.Data();
			Collect(d);
			if (string.IsNullOrWhiteSpace(d.Notes))
			{
				SetStatus("Сначала вставьте заметки в поле на этой вкладке.", true);
				return;
			}
			if (!ModelReady(d)) { return; }
			RunAi(delegate { return AiDocsCommands.AiFillFromNotesAsync(d); }, delegate(Dictionary<string, string> r)
			{
				int added = 0;
				foreach (var kv in r)
				{
					TextBox box;
					if (_fieldBoxes.TryGetValue(kv.Key, out box) && box.Text.Trim() == "")
					{
						box.Text = kv.Value;
						added++;
					}
				}
				SetStatus(added > 0
					? "ИИ заполнил пустых полей: " + added + ". Проверьте вкладку «Объект и участники»."
					: "ИИ не нашёл в заметках сведений для пустых полей.", false);
			});
		}

		/// <summary>
		/// Sends a snapshot of the window and writes each returned key into its text box, replacing
		/// what was there; unknown keys are skipped.
		/// </summary>
		private void OnWrite()
		{
			AiDocsCommands.Data d = new AiDocsCommands.Data();
			Collect(d);
			if (!ModelReady(d)) { return; }
			if (d.Marks.Count == 0)
			{
				SetStatus("Знаков в таблице нет - текст будет без количества знаков.", true);
			}
			RunAi(delegate { return AiDocsCommands.AiWriteTextsAsync(d); }, delegate(Dictionary<string, string> r)
			{
				foreach (var kv in r)
				{
					TextBox box;
					if (_textBoxes.TryGetValue(kv.Key, out box))
					{
						box.Text = kv.Value;
					}
				}
				string cnt = d.Marks.Count.ToString();
				string p1;
				// This passes when t_predyavleno was not returned, the table is empty, or the text
				// contains the count. With 5 marks and the text "предъявлено 5 знаков", it passes
				// because the text contains "5".
				bool hasCnt = !r.TryGetValue("t_predyavleno", out p1) || d.Marks.Count == 0 || p1.Contains(cnt);
				// Число знаков в п.1 должно совпадать с таблицей - иначе предупреждение в строке статуса.
				SetStatus(hasCnt
					? "ИИ написал текст пунктов (" + r.Count + " из 4). Прочитайте и поправьте при необходимости."
					: "Внимание: в п.1 нет числа знаков " + cnt + " - проверьте текст.", !hasCnt);
			});
		}

		/// <summary>
		/// Checks only that a model name was entered, not that Ollama has that model.
		/// </summary>
		private bool ModelReady(AiDocsCommands.Data d)
		{
			if (d.Model != "") { return true; }
			SetStatus("Не выбрана модель ИИ. Запустите Ollama и нажмите «Проверить связь».", true);
			return false;
		}

		/// <summary>Общий прогон ИИ: блокировка кнопок, статус ожидания, диспетчеризация результата.</summary>
		private void RunAi<T>(Func<Task<T>> work, Action<T> done)
		{
			SetBusy(true);
			SetStatus("Модель думает... первый запрос после запуска Ollama может занять 1-2 минуты.", false);
			Task.Run(work).ContinueWith(t => SafeInvoke(() =>
			{
			// Buttons are re-enabled before the outcome is checked, so they come back after a
			// failure too.
			SetBusy(false);
			if (t.IsFaulted || t.IsCanceled)
			{
				// GetBaseException unwraps the task's AggregateException. A cancelled task has no
				// exception, so the text after ?? is shown.
				Exception ex = t.Exception?.GetBaseException();
				SetStatus("Ошибка ИИ: " + (ex is System.Net.Http.HttpRequestException
					? "Ollama не отвечает - запустите Ollama и повторите." : ex?.Message ?? "запрос отменён или превышено время ожидания."), true);
				return;
			}
			done(t.Result);
		}));
		}

		/// <summary>
		/// Posts a to the dispatcher. _closed is checked again inside because the window can close
		/// between posting and running.
		/// </summary>
		private void SafeInvoke(Action a)
		{
			try
			{
				if (!_closed)
				{
					Dispatcher.BeginInvoke(new Action(delegate { if (!_closed) { a(); } }));
				}
			}
			catch (InvalidOperationException)
			{
				// окно закрыто до возврата ответа - обращаться к нему некуда
			}
		}

		/// <summary>
		/// A null Cursor falls back to the inherited cursor.
		/// </summary>
		private void SetBusy(bool busy)
		{
			_busy = busy;
			// Курсор ожидания - только пока идёт ИИ-работа.
			Cursor = busy ? Cursors.Wait : null;
			foreach (Button b in _aiButtons)
			{
				b.IsEnabled = !busy;
			}
		}

		private void SetStatus(string text, bool warn)
		{
			_status.Text = text;
			// Warnings are shown in red, ordinary messages in the theme's secondary text colour.
			_status.Foreground = warn ? Brushes.IndianRed : GeoTheme.Text2;
		}

		/// <summary>
		/// Облачные модели Ollama (в имени есть «cloud») отправляют данные в интернет - об этом
		/// предупреждает строка статуса.
		/// </summary>
		private void ShowCloudNote()
		{
			if (_busy) { return; }
			string m = _model.Text ?? "";
			if (m.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				SetStatus("Облачная модель: данные акта уйдут в интернет. Для локальной работы выберите модель без «cloud».", true);
			}
		}

		/// <summary>
		/// «Проверить связь»: список установленных в Ollama моделей в строку модели. Недоступность
		/// сервера - предупреждение, окно остаётся рабочим. Порядок подбора модели: сначала то, что ввёл
		/// пользователь, потом gpt-oss:20b, затем любая не-cloud и не-embed, иначе первая в списке.
		/// </summary>
		private void LoadModels()
		{
			SetStatus("Связь с Ollama...", false);
			// The client uses the URL from the incoming data; the form has no field to change it.
			OllamaClient client = new OllamaClient(_data.OllamaUrl);
			Task.Run(delegate { return client.ListModelsAsync(); }).ContinueWith(t => SafeInvoke(() =>
			{
				// t.Result is read only when the task did not fault or get cancelled. With no models,
				// the current model text is left unchanged.
				if (t.IsFaulted || t.IsCanceled || t.Result.Count == 0)
				{
					SetStatus(t.IsFaulted || t.IsCanceled
						? "Ollama не отвечает - ИИ-кнопки не сработают, документы можно собрать по шаблону."
						: "В Ollama нет ни одной модели (ollama pull gpt-oss:20b).", true);
					return;
				}
				List<string> models = t.Result;
				// The typed name is read before the item list is rebuilt, so an exact match can
				// keep it.
				string keep = (_model.Text ?? "").Trim();
				_model.Items.Clear();
				foreach (string m in models) { _model.Items.Add(m); }
				string pick = models.FirstOrDefault(m => m == keep)
					?? models.FirstOrDefault(m => m.StartsWith("gpt-oss:20b", StringComparison.OrdinalIgnoreCase))
					?? models.FirstOrDefault(m => m.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) < 0
							&& m.IndexOf("embed", StringComparison.OrdinalIgnoreCase) < 0)
					?? models[0];
				_model.Text = pick;
				SetStatus("Ollama на связи, моделей: " + models.Count + ".", false);
				// Runs after the success message so that a cloud model replaces it with the
				// warning.
				ShowCloudNote();
			}));
		}
	}
}
