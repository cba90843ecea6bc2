/*
 * Builds and shows a modal window where the user ticks survey tasks or types a free-text request,
 * and sees the survey codes that result. One rebuild delegate turns the ticked boxes and a shared
 * map of task id to quantity into a ProgramResult. That result sits in a captured variable, and
 * the drawing-table, CSV, HTML and save buttons all read it. Saved programs live in the drawing
 * database. Loading one resets the quantities and ticks and then rebuilds; the check button
 * compares the latest saved program with the codes recorded in the project card. Every tick change
 * also fires rebuild, so handlers only set state and then rebuild once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Controls;
using zenroZo.Ui;
using zenroZo.Codes;

namespace zenroZo
{
    internal static class CodeProgrammerWindow
    {
        /// <summary>
        /// Invariant culture keeps quantities in the status line and in saved programs free of the
        /// user's locale settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Show(Document doc)
        {
            // Every later step goes through doc.Database or doc.Editor, so no window is shown
            // without a document.
            if (doc == null) return;

            var registry = CodeRegistry.LoadCached();
            // If the registry has any load error, the window does not open; only the first five
            // errors are listed, so the message stays short.
            if (registry.Errors.Count > 0)
            {
                GeoMessage.Error("Реестр кодов: " + string.Join("\n", registry.Errors.Take(5)));
                return;
            }

            var win = new GeoWindow("Программатор кодов") { Width = 1220, Height = 780, MinWidth = 1040, MinHeight = 620 };

            // Грузим карточку только чтобы знать, с чем человек работает (тип + объект).
            var card = ProjectCardStore.Read(doc.Database);

            var requestBox = GeoUi.TextBox("", 520);
            // The object box starts from the card's object name, but its current text, possibly
            // edited, is what goes into the CSV, the HTML card and the saved record.
            var objectBox = GeoUi.TextBox(card.Obj, 320);
            var status = GeoUi.Label("Отметьте работы слева или напишите запрос.", secondary: true);
            var grid = GeoUi.Grid();
            // The second argument of each column is the CodeProgramRow property it binds to, so it
            // must match a property name exactly.
            grid.Columns.Add(GeoUi.TextColumn("Код", "Code", 80, true));
            grid.Columns.Add(GeoUi.TextColumn("Кол-во", "Quantity", 60, true));
            grid.Columns.Add(GeoUi.TextColumn("Что снимаем", "Name", 215, true));
            grid.Columns.Add(GeoUi.TextColumn("Аспекты", "Aspects", 85, true));
            grid.Columns.Add(GeoUi.TextColumn("Как снимать", "HowTo", 380, true));
            grid.Columns.Add(GeoUi.TextColumn("Слой", "Layer", 205, true));
            grid.Columns.Add(GeoUi.TextColumn("Допуск, мм", "Tolerance", 150, true));

            var catalogProblems = CodeProgrammer.CatalogProblems(registry);
            // A mismatch between the catalog and the registry is only a warning; the window still
            // opens with whatever tasks match.
            if (catalogProblems.Count > 0)
                GeoMessage.Warning("Каталог программатора расходится с реестром:\n" + string.Join("\n", catalogProblems.Take(6)));

            // Список работ с галочками — работы, подходящие
            // под тип объекта из карточки.
            var checks = new Dictionary<SurveyTask, CheckBox>();
            var taskList = new StackPanel();
            // One unticked checkbox per task suited to the card's object type. The dictionary is
            // the only record of which tasks are selected, so a task without a box here can never
            // reach the table.
            foreach (var task in CodeProgrammer.TasksFor(card.Type))
            {
                var check = GeoUi.Check(task.Name, false);
                check.Margin = new System.Windows.Thickness(0, 3, 0, 3);
                taskList.Children.Add(check);
                checks[task] = check;
            }

            var tasksScroll = new ScrollViewer { Content = taskList,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 470 };
            var allBtn = GeoUi.Button("Все", minWidth: 80);
            var noneBtn = GeoUi.Button("Ничего", minWidth: 80);
            noneBtn.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            var toolRow = GeoUi.Row(allBtn, noneBtn);
            toolRow.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            var tasksPanel = new DockPanel();
            // The button row is docked to the bottom and added before the scroll viewer, so the
            // list, as the last child, fills the remaining height.
            DockPanel.SetDock(toolRow, Dock.Bottom);
            tasksPanel.Children.Add(toolRow);
            tasksPanel.Children.Add(tasksScroll);
            // The object type title is appended to the group caption only when the card has one.
            var tasksGroup = GeoUi.Group("Работы" + (card.TypeTitle.Length > 0 ? " · " + card.TypeTitle : ""), tasksPanel);
            tasksGroup.Width = 340;

            // Подбор по тексту — он просто отмечает галочки, ничего не теряя.
            var requestRow = new DockPanel { LastChildFill = true };
            var findBtn = GeoUi.Button("Подобрать", minWidth: 110);
            findBtn.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            DockPanel.SetDock(findBtn, Dock.Right);
            requestRow.Children.Add(findBtn);
            requestRow.Children.Add(requestBox);
            var inputRow = GeoUi.Row(GeoUi.Label("Объект"), objectBox);
            inputRow.Margin = new System.Windows.Thickness(0, 6, 0, 0);

            var inputPanel = new StackPanel();
            inputPanel.Children.Add(requestRow);
            inputPanel.Children.Add(inputRow);
            var problemGroup = GeoUi.Group("Что будете снимать (например: сваи и плита, разбивка осей)", inputPanel);

            var root = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(problemGroup, Dock.Top);
            DockPanel.SetDock(tasksGroup, Dock.Left);
            DockPanel.SetDock(status, Dock.Bottom);
            problemGroup.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            tasksGroup.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            status.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            // Docked children are added first and the codes group last, because a DockPanel with
            // LastChildFill gives the centre to the last child.
            root.Children.Add(problemGroup);
            root.Children.Add(tasksGroup);
            root.Children.Add(status);
            root.Children.Add(GeoUi.Group("Коды", grid));
            win.Body = root;

            // Stays null until the first rebuild; the button handlers below return early while it
            // is null.
            ProgramResult result = null;
            // Объёмы по работам: id работы → количество. Нужны при каждой пересборке.
            var quantities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Единственная сборка таблицы.
            Action rebuild = null;
            // AddButton returns the button, which rebuild later enables or disables.
            var insert = win.AddButton("Таблица в чертёж", () => { if (result != null) InsertTable(doc, result); });
            var csv = win.AddButton("CSV…", () => { if (result != null) SaveCsv(result, card, objectBox.Text); });
            var html = win.AddButton("Карточка A4…", () => { if (result != null) SaveHtml(result, card, objectBox.Text); });
            var saveProg = win.AddButton("Сохранить программу", () =>
            {
                if (result == null) return;
                // Each code row becomes a saved line, with the quantity stored as an
                // invariant-culture string and the point count taken from the element.
                var lines = result.Codes.Select(c => new ProgramLine
                {
                    Code = c.Element.Code,
                    Quantity = c.Quantity.ToString(Inv),
                    Name = c.Element.Name,
                    Points = CodeProgrammer.PointsPerElement(c.Element)
                }).ToList();
                // A null request is saved as an empty string; the record is stamped with the
                // current local time.
                var record = ProgramRecord.FromResult(requestBox.Text ?? "", lines, objectBox.Text,
                    card.Shifr, card.Org, DateTime.Now);
                var key = CodeProgramStore.Save(doc.Database, record);
                GeoMessage.Info("Программа сохранена в чертёж:\n" + key + "\n\nСтрок: " + record.Lines.Count);
            });

            win.AddButton("Программы…", () =>
            {
                var all = CodeProgramStore.All(doc.Database);
                if (all.Count == 0)
                {
                    GeoMessage.Info("В чертеже ещё нет сохранённых программ съёмки.");
                    return;
                }
                var items = new List<string>();
                // The list is numbered from 1 and answered on the AutoCAD command line rather than
                // in the window.
                for (int i = 0; i < all.Count; i++)
                    items.Add((i + 1).ToString() + ". " + all[i].Key + " — " + all[i].Value.Caption());
                var prompt = string.Join("\n", items.ToArray()) + "\n\nНомер программы (0 — отмена): ";
                var answer = doc.Editor.GetString(prompt);
                if (answer.Status != PromptStatus.OK) return;
                int number;
                // A non-number, 0 or an out-of-range answer cancels silently. For example, with
                // three programs the answer "4" does nothing.
                if (!int.TryParse((answer.StringResult ?? "").Trim(), out number) || number < 1 || number > all.Count) return;
                var pick = all[number - 1].Value;

                // Грузим выбранную программу обратно в форму: запрос, объёмы и
                // пересчёт таблицы — ровно как при вводе вручную.
                requestBox.Text = pick.Request;
                // Quantities from any earlier request or load are dropped, so only the loaded
                // program's quantities remain.
                quantities.Clear();
                foreach (var l in pick.Lines)
                {
                    int q;
                    // Only the leading digits count: "12 шт" gives 12, while "шт 12" or "0" sets
                    // nothing. Every catalog task that contains the code gets this quantity, and
                    // when several lines map to one task, the last line wins.
                    if (int.TryParse(new string((l.Quantity ?? "").TakeWhile(char.IsDigit).ToArray()), out q) && q > 0)
                        foreach (var t in CodeProgrammer.Catalog)
                            if (t.Elements.Contains(l.Code)) quantities[t.Id] = q;
                }
                // Отмечаем работы галочками: каждая работа, чьи коды есть в
                // программе, становится включённой.
                foreach (var kv in checks)
                {
                    // A task is ticked if any one of its codes is in the program, so a program
                    // that covers only part of a task still ticks the whole task.
                    var inProgram = pick.Lines.Any(l => kv.Key.Elements.Contains(l.Code));
                    if (kv.Value.IsChecked != inProgram) kv.Value.IsChecked = inProgram;
                }
                // Runs even if no tick changed, so that changed quantities still reach the table.
                rebuild?.Invoke();
                GeoMessage.Info("Программа загружена: " + pick.Caption());
            });

            win.AddButton("Сверка с фактом", () =>
            {
                // Only the most recently saved program is compared; older ones are ignored here.
                var latest = CodeProgramStore.Latest(doc.Database);
                if (latest == null)
                {
                    GeoMessage.Info("В чертеже нет сохранённой программы — сверять не с чем.");
                    return;
                }
                var cmp = latest.Compare(card.CodesUsed);
                GeoMessage.Info("Программа: " + latest.Caption() + "\n\n" + cmp.Summary()
                    + (cmp.Planned.Count > 0 ? "\n\nПлан: " + string.Join(", ", cmp.Planned) : "")
                    + (cmp.Actual.Count > 0 ? "\nФакт: " + string.Join(", ", cmp.Actual) : "\nФакт: в карточке коды ещё не записаны (сделайте импорт по кодам)."));
            });

            // Close has no handler of its own; it is marked as the cancel button.
            win.AddButton("Закрыть", null, isDefault: false, isCancel: true);

            // Exports start disabled; rebuild enables them only when the table has at least one
            // row.
            insert.IsEnabled = csv.IsEnabled = html.IsEnabled = false;

            // Собирает таблицу из отмеченных работ.
            rebuild = () =>
            {
                var selected = new List<SurveyTask>();
                foreach (var kv in checks) if (kv.Value.IsChecked == true) selected.Add(kv.Key);
                // The result is replaced on every rebuild. The full quantity map is passed in,
                // even for ids whose tasks are not ticked.
                result = CodeProgrammer.RecommendTasks(selected, registry, quantities);

                var rows = new List<CodeProgramRow>();
                foreach (var r in result.Codes)
                    rows.Add(new CodeProgramRow
                    {
                        Code = r.Element.Code,
                        Quantity = r.Quantity,
                        Name = r.Element.Name,
                        Aspects = CodeProgrammer.AspectsText(r.Element),
                        HowTo = r.HowTo,
                        Layer = r.Element.Layer,
                        Tolerance = CodeProgrammer.ToleranceText(r.Element)
                    });
                // A new list is assigned each time, so the grid shows exactly the latest result.
                grid.ItemsSource = rows;

                var volume = 0;
                // The volume sums the quantity of each task in the result; for example, 10 piles
                // plus 24 columns gives 34.
                foreach (var t in result.Tasks) volume += result.QuantityOf(t);
                status.Text = rows.Count == 0
                    ? "Отметьте работы слева или напишите запрос (можно с количеством: «10 свай, 24 колонны»)."
                    : "Работ: " + result.Tasks.Count.ToString(Inv)
                    + " · кодов: " + rows.Count.ToString(Inv)
                    + " · объём: " + volume.ToString(Inv);
                // Saving is gated on the same condition, rows.Count > 0, as the exports.
                insert.IsEnabled = csv.IsEnabled = html.IsEnabled = rows.Count > 0;
                saveProg.IsEnabled = rows.Count > 0;
            };

            foreach (var kv in checks)
            {
                // Every tick or untick rebuilds the table, so a batch of programmatic changes
                // rebuilds once per changed box.
                kv.Value.Checked += (s, e) => rebuild();
                kv.Value.Unchecked += (s, e) => rebuild();
            }
            // SetAll flips only the boxes that differ from the target, then rebuilds once more.
            allBtn.Click += (s, e) => SetAll(checks, true, rebuild);
            noneBtn.Click += (s, e) => SetAll(checks, false, rebuild);

            // «Подобрать по запросу» — только отмечает галочки и объёмы.
            findBtn.Click += (s, e) =>
            {
                if (doc == null) return;
                var req = (requestBox.Text ?? "").Trim();
                if (req.Length == 0) { GeoMessage.Warning("Напишите, что будете снимать. Например: «сваи и плита»."); return; }
                // The recommendation is built from the text and the registry alone; the project
                // card's type plays no part here.
                var recommended = CodeProgrammer.Recommend(req, registry);
                // An unrecognised request leaves the current ticks and quantities untouched and
                // shows the recommender's warnings.
                if (recommended.Codes.Count == 0)
                {
                    GeoMessage.Warning("Не понял запрос.\n" + string.Join("\n", recommended.Warnings.ToArray())
                        + "\n\nПримеры: «сваи и плита», «разбивка осей», «стены подвала», «котлован».");
                    return;
                }
                // Quantities are replaced wholesale by those parsed from the request.
                quantities.Clear();
                foreach (var kv in recommended.Quantities) quantities[kv.Key] = kv.Value;
                foreach (var kv in checks)
                {
                    // A recommended task that is not in this object type's list has no checkbox,
                    // so it is not selected and does not appear.
                    var on = recommended.Tasks.Contains(kv.Key);
                    if (kv.Value.IsChecked != on) kv.Value.IsChecked = on;
                }
                // Covers the case where the ticks already matched but the quantities changed.
                rebuild();
            };

            // Blocks until the window closes; all the handlers above run only while it is open.
            win.ShowModal();
        }

        private static void SetAll(Dictionary<SurveyTask, CheckBox> checks, bool value, Action rebuild)
        {
            // Only boxes whose state differs are assigned, so unchanged boxes do not raise check
            // events.
            foreach (var kv in checks) if (kv.Value.IsChecked != value) kv.Value.IsChecked = value;
            rebuild?.Invoke();
        }

        private static string SafeCard(Document doc, string key)
        {
            // Any exception or a null value from the store yields an empty string.
            try { return CardStore.Get(doc.Database, key) ?? ""; } catch { return ""; }
        }

        // ---------------------------------------------------------- таблица в чертёж

        private static void InsertTable(Document doc, ProgramResult result)
        {
            // No table is made for an empty result.
            if (result == null || result.Codes.Count == 0) return;
            var editor = doc.Editor;
            // The insertion point is asked for before the document is locked; cancelling the
            // prompt changes nothing.
            var pointRes = editor.GetPoint("\nТочка вставки таблицы кодов: ");
            if (pointRes.Status != PromptStatus.OK) return;

            try
            {
                // The lock is needed because the database is modified from a window handler rather
                // than from a command.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);

                    var table = new Table();
                    table.TableStyle = zenroZoStyles.EnsureTableStyle(tr, doc.Database, "zenroZo_Таблицы");
                    // One header row plus one row per code, with six columns; quantity is shown
                    // only in the window grid, not in the drawing table.
                    table.SetSize(result.Codes.Count + 1, 6);
                    table.SetRowHeight(0.45);
                    table.SetColumnWidth(0, 1.6); table.SetColumnWidth(1, 5.8); table.SetColumnWidth(2, 2.2);
                    table.SetColumnWidth(3, 7.0); table.SetColumnWidth(4, 4.4); table.SetColumnWidth(5, 3.0);

                    var headers = new[] { "Код", "Что снимаем", "Аспекты", "Как снимать", "Слой", "Допуск, мм" };
                    for (int i = 0; i < headers.Length; i++) table.Cells[0, i].TextString = headers[i];

                    for (int i = 0; i < result.Codes.Count; i++)
                    {
                        var r = result.Codes[i];
                        var el = r.Element;
                        table.Cells[i + 1, 0].TextString = el.Code;
                        table.Cells[i + 1, 1].TextString = el.Name;
                        table.Cells[i + 1, 2].TextString = CodeProgrammer.AspectsText(el);
                        table.Cells[i + 1, 3].TextString = r.HowTo;
                        table.Cells[i + 1, 4].TextString = el.Layer;
                        table.Cells[i + 1, 5].TextString = CodeProgrammer.ToleranceText(el);
                    }

                    table.Position = pointRes.Value;
                    // The layout is generated after the cells and position are set, so row heights
                    // follow the text before the table is added.
                    table.GenerateLayout();
                    modelSpace.AppendEntity(table);
                    // If anything throws before Commit, disposing the transaction discards the
                    // table, so nothing half-built stays in model space.
                    tr.AddNewlyCreatedDBObject(table, true);
                    tr.Commit();
                }
                // The screen is updated after the transaction closes, so the new table becomes
                // visible.
                editor.UpdateScreen();
                editor.WriteMessage("\nПрограмматор кодов: таблица вставлена (" + result.Codes.Count.ToString(Inv) + " строк).");
            }
            catch (System.Exception ex)
            {
                GeoMessage.Error("Не удалось вставить таблицу: " + ex.Message);
            }
        }

        // ---------------------------------------------------------- списки

        private static void SaveCsv(ProgramResult result, ProjectCard card, string objectName)
        {
            var path = GeoLastFolder.SaveFile("Список кодов для Excel", "CSV для Excel (*.csv)|*.csv",
                "Коды_съёмки", "csv");
            // An empty path means the dialog was cancelled.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // UTF-8 with a byte order mark lets Excel recognise the Cyrillic text.
                File.WriteAllText(path, CodeProgrammer.ToCsv(result, objectName, card.Shifr), new System.Text.UTF8Encoding(true));
                GeoMessage.Info("Сохранено:\n" + path);
            }
            catch (System.Exception ex)
            {
                GeoMessage.Error("Не удалось сохранить: " + ex.Message);
            }
        }

        private static void SaveHtml(ProgramResult result, ProjectCard card, string objectName)
        {
            // The default file name carries the current date in yyyy-MM-dd form.
            var path = GeoLastFolder.SaveFile("Карточка программы съёмки", "HTML (*.html)|*.html",
                "Коды_съёмки_" + DateTime.Now.ToString("yyyy-MM-dd", Inv), "html");
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var html = CodeProgrammer.ToHtml(result, objectName, card.Shifr, card.Org, DateTime.Now);
                // The same BOM-prefixed UTF-8 encoding as the CSV export is used, so browsers read
                // the Cyrillic correctly.
                File.WriteAllText(path, html, new System.Text.UTF8Encoding(true));
                GeoMessage.Info("Карточка сохранена:\n" + path + "\n\nОткройте в браузере и распечатайте (A4).");
            }
            catch (System.Exception ex)
            {
                GeoMessage.Error("Не удалось сохранить: " + ex.Message);
            }
        }
    }
}
