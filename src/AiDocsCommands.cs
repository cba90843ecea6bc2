/*
 * Builds a set of up to three Word documents for a surveying setting-out base: an inspection act,
 * an act handing the base over to the builder, and a list of mark coordinates. Run opens a form
 * over one shared Data object and saves the entered values to the current user's registry each
 * time the form closes. On a Retry result it lets the user pick marks in the drawing, then reopens
 * the form on the marks tab. Marks come from DBPoint entities and from marker block references;
 * the two lists are merged and sorted in natural order. Paragraph texts come from manual input,
 * from a local Ollama model that answers in JSON, or from built-in templates. Generate checks the
 * data and writes only the documents whose flag in Set is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using zenroZo.AiDocs;
using zenroZo.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace zenroZo
{
    /// <summary>
    /// ДОКУМЕНТЫ - комплект исполнительной документации по геодезической разбивочной основе
    /// (команды ИИДОКУМЕНТЫ / AIDOCS / GEODESAIDOCS).
    /// Знаки берутся из чертежа (точки на слое 02_ГРО и блоки-марки), остальные сведения
    /// геодезист вводит в окне.
    /// Тексты пунктов актов может написать локальная модель (Ollama).
    /// Состав сведений акта - по приказу Минстроя России от 16.05.2023 № 344/пр.
    /// </summary>
    public class AiDocsCommands
    {
        /// <summary>
        /// Same string as the first CommandMethod name on Run.
        /// </summary>
        public const string CmdAiDocs = "GEODESAIDOCS";

        /// <summary>
        /// Joined with HelpCommands into the message that PrintLoadMessage prints.
        /// </summary>
        public const string HelpDescription = "ИИ-документы: окно с данными объекта и знаков из чертежа, по ним собирается комплект Word - акт освидетельствования ГРО, акт передачи осей подрядчику, ведомость координат. Тексты пунктов может написать локальная модель (Ollama)";
        public const string HelpCommands = "ИИДОКУМЕНТЫ / AIDOCS (GEODESAIDOCS)";
        /// <summary>
        /// The null-conditional call means a null editor prints nothing and does not throw.
        /// </summary>
        public static void PrintLoadMessage(Editor ed)
        {
            ed?.WriteMessage("\nЗагружено: " + HelpDescription + ". Команды: " + HelpCommands);
        }

        /// <summary>
        /// Key under HKEY_CURRENT_USER. LoadData reads it and SaveData writes it: every Fields
        /// value, the model name, the Ollama URL and the three-character document flags.
        /// </summary>
        internal const string RegPath = @"Software\zenroZo\AiDocs";

        /// <summary>
        /// System message for both model calls. It asks for a JSON-only answer, which ExtractObject
        /// then parses, and forbids invented names, numbers, dates and coordinates.
        /// </summary>
        private const string SystemPrompt = "Ты - инженер-геодезист, помощник по исполнительной документации в строительстве (Российская Федерация). Пишешь на русском языке официально-деловым стилем. Используешь только факты из запроса. Никогда не придумываешь фамилии, организации, номера, даты, координаты, количество. Если сведений нет - не упоминаешь их. Отвечаешь строго JSON-объектом без пояснений.";

        // реквизиты: ключ, название поля, вкладка окна (0 - объект и участники, 1 - работы и знаки)
        internal static readonly (string Key, string Label, int Tab)[] Fields =
        {
            ("num", "№ акта", 0),
            ("date", "Дата акта", 0),
            ("obj", "Объект капитального строительства (наименование, адрес)", 0),
            ("zak", "Застройщик (технический заказчик)", 0),
            ("podr", "Лицо, осуществляющее строительство (подрядчик)", 0),
            ("proekt", "Лицо, осуществляющее подготовку проектной документации", 0),
            ("geo_org", "Лицо, выполнившее геодезические работы", 0),
            ("rep_zak", "Представитель застройщика по строительному контролю (должность, ФИО, документ)", 0),
            ("rep_podr", "Представитель лица, осуществляющего строительство", 0),
            ("rep_podr_sk", "Представитель лица, осуществляющего строительство, по строительному контролю", 0),
            ("rep_proekt", "Представитель проектной организации", 0),
            ("rep_geo", "Представитель исполнителя геодезических работ", 0),
            ("osnovanie", "Основа выполнена по (проект, листы, ППГР)", 1),
            ("sk", "Система координат", 1),
            ("sv", "Система высот", 1),
            ("pribory", "Приборы (модель, зав. №, поверка до)", 1),
            ("osi", "Переданные оси (например: 1-12, А-Ж)", 1),
            ("zakrep", "Тип закрепления знаков", 1),
            ("date_start", "Начало работ", 1),
            ("date_end", "Окончание работ", 1)
        };

        // тексты пунктов (правятся вручную или пишутся кнопкой «ИИ»; пустой - по шаблону)
        internal static readonly (string Key, string Label)[] Texts =
        {
            ("t_predyavleno", "Акт ГРО, п.1 - к освидетельствованию предъявлена:"),
            ("t_ustanovleno", "Акт ГРО, п.3 - при освидетельствовании установлено:"),
            ("t_peredano", "Акт передачи, п.1 - что передано:"),
            ("t_sohrannost", "Акт передачи - обязательства по сохранности знаков:")
        };

        // вводные фразы, которые модель повторяет в начале пункта; Lower - продолжать с маленькой буквы
        private static readonly (string Key, string Rx, bool Lower)[] Leads =
        {
            ("t_predyavleno", @"^\s*к\s+освидетельствованию\s+предъявлен\w*(\s+геодезическ\w+\s+разбивочн\w+\s+основ\w*)?\s*[:\-\u2013\u2014,]?\s*", true),
            ("t_ustanovleno", @"^\s*при\s+освидетельствовании\s+установлено\s*[:\-\u2013\u2014,]?\s*(что\s+)?", true),
            ("t_ustanovleno", @"^\s*что\s+", true),
            ("t_peredano", @"^\s*(в|по)\s+(настоящему\s+)?акт\w*\s+(при[её]мки-передачи\s*)?[:,]?\s*", false)
        };

        /// <summary>
        /// Names of the three documents, in the same order as the Data.Set flags that Generate
        /// checks: 0 is the inspection act, 1 the hand-over act, 2 the coordinate list.
        /// </summary>
        internal static readonly string[] SetNames = {
            "Акт освидетельствования геодезической разбивочной основы",
            "Акт приёмки-передачи разбивочной основы (осей) подрядчику",
            "Ведомость координат и высот знаков"
        };

        /// <summary>
        /// Mutable state for one command run, shared by the form, the registry load and save, the
        /// model calls and document generation.
        /// </summary>
        internal sealed class Data
        {
            /// <summary>
            /// Values keyed by the Fields keys and by the paragraph text keys such as t_peredano.
            /// Read them through the indexer so that a missing key reads as empty.
            /// </summary>
            public Dictionary<string, string> F = new Dictionary<string, string>();
            /// <summary>
            /// Run replaces this list with a new pick result; earlier rows are not merged with
            /// picked marks.
            /// </summary>
            public List<Mark> Marks = new List<Mark>();
            /// <summary>
            /// Which documents to produce, indexed like SetNames. Persisted as one '1' or '0' per
            /// document, for example "101".
            /// </summary>
            public bool[] Set = { true, true, true };
            /// <summary>
            /// Surveyor notes that are sent to the model. SaveData does not write them to the
            /// registry, so they last only for one command run.
            /// </summary>
            public string Notes = "";
            /// <summary>
            /// LoadData sets this from DefaultOutDir on every run, so a folder from an earlier run
            /// is not reused.
            /// </summary>
            public string OutDir = "";
            /// <summary>
            /// Model name passed to ChatAsync. It is empty unless it was loaded from the registry
            /// or set in the form.
            /// </summary>
            public string Model = "";
            /// <summary>
            /// Default local Ollama endpoint. LoadData and SaveData fall back to this same value
            /// when the stored value is missing or null.
            /// </summary>
            public string OllamaUrl = "http://127.0.0.1:11434";
            /// <summary>
            /// Form tab to open. Run sets it to 1 after a pick so the user returns to the
            /// works-and-marks tab.
            /// </summary>
            public int Tab;
            /// <summary>
            /// Never yields null: a missing key or a stored null reads as "", and assigning null
            /// stores "". Callers can therefore compare with "" directly.
            /// </summary>
            public string this[string key]
            {
                get { return F.TryGetValue(key, out var v) ? v ?? "" : ""; }
                set { F[key] = value ?? ""; }
            }
        }

        /// <summary>
        /// One mark row, held as strings so the form table can keep unparsed input. When filled
        /// from the drawing, X holds the drawing Y and Y holds the drawing X.
        /// </summary>
        internal sealed class Mark
        {
            /// <summary>
            /// Every field starts as "", so Missing and Num can test the fields without null
            /// checks.
            /// </summary>
            public string Name = "", X = "", Y = "", H = "", Zakrep = "";
        }

        // ===================== команда ===================== //

        [CommandMethod("GEODESAIDOCS", CommandFlags.Modal)]
        [CommandMethod("ИИДОКУМЕНТЫ", CommandFlags.Modal)]
        [CommandMethod("AIDOCS", CommandFlags.Modal)]
        public static void Run()
        {
            // With no active drawing there is no database to read marks or card values from, so
            // the command exits silently.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            // Loaded once per run. Each later pass of the loop reuses and updates the same Data.
            Data d = LoadData(db);
            DialogResult res;
            // Form loop. Retry closes the form, runs the mark pick in the editor and opens a fresh
            // form over the same Data. Any other result ends the loop.
            for (;;)
            {
                var form = new AiDocsForm(d);
                res = form.ShowModalResult();
                // Collect and SaveData run even when the user cancels, so edits survive closing
                // the window without generating.
                form.Collect(d);
                SaveData(d);
                if (res != DialogResult.Retry) break;
                // The current fastening type is copied into each picked mark as its Zakrep.
                var pickedMarks = PickMarks(ed, db, d["zakrep"]);
                // A null or empty pick keeps the existing mark table unchanged.
                if (pickedMarks != null && pickedMarks.Count > 0)
                {
                    d.Marks = pickedMarks;
                    ed.WriteMessage("\nЗнаков взято из чертежа: " + pickedMarks.Count + ".");
                }
                d.Tab = 1;
            }
            // Only OK continues to generation. Any other result ends the command after the values
            // have been saved.
            if (res != DialogResult.OK) return;
            try
            {
                // When validation fails, Generate throws with the joined list of problems, which
                // ends up in the catch below.
                List<string> files = Generate(d);
                ed.WriteMessage("\nСформировано документов: " + files.Count + " -> " + d.OutDir);
                foreach (string f in files) ed.WriteMessage("\n  " + Path.GetFileName(f));
                // Opens the output folder in Explorer. A failure here is ignored because the files
                // are already written.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + d.OutDir + "\""); } catch { }
            }
            catch (System.Exception ex)
            {
                // The same message goes to the command line and to a warning dialog.
                ed.WriteMessage("\nДокументы не сформированы: " + ex.Message);
                GeoMessage.Warning("Документы не сформированы:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the starting Data in layers. Registry values come first. Drawing card values then
        /// fill only an empty object field or organisation field. Equipment text from the drawing
        /// replaces the instruments field when it is non-empty, and an empty date becomes today.
        /// </summary>
        static Data LoadData(Database db)
        {
            var d = new Data();
            try
            {
                // OpenSubKey returns null when nothing was ever saved, which leaves the Data
                // defaults. Registry errors are swallowed by the empty catch below.
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k != null)
                    {
                        foreach (var f in Fields) d[f.Key] = k.GetValue(f.Key) as string ?? "";
                        d.Model = k.GetValue("model") as string ?? "";
                        d.OllamaUrl = k.GetValue("ollama_url") as string ?? "http://127.0.0.1:11434";
                        // The stored flags must be exactly three characters long. '1' turns a
                        // document on and any other character turns it off; for example "110"
                        // skips the coordinate list.
                        string s = k.GetValue("set") as string;
                        if (!string.IsNullOrEmpty(s) && s.Length == 3)
                            for (int i = 0; i < 3; i++) d.Set[i] = s[i] == '1';
                    }
                }
            }
            catch { }
            // These card values fill the object field only when it is empty. With OBJ "A" and BLD
            // "B" it becomes "A. B"; an empty part is dropped, so no stray separator appears.
            string obj = CardStore.Get(db, "OBJ"), bld = CardStore.Get(db, "BLD");
            if (d["obj"] == "" && (obj != "" || bld != ""))
                d["obj"] = string.Join(". ", new[] { obj, bld }.Where(s => s != ""));
            string org = CardStore.Get(db, "ORG");
            if (d["geo_org"] == "" && org != "") d["geo_org"] = org;
            try
            {
                // The drawing's equipment text wins over the registry value whenever it is
                // non-empty. Expired items only produce a warning; they stay in the text.
                var equip = EquipStore.Read(db);
                string equipText = EquipStore.DocsText(equip);
                if (equipText != "") d["pribory"] = equipText;
                // LoadData receives only the database, so the editor is looked up again. A null
                // editor just skips the warnings.
                var ed0 = Application.DocumentManager.MdiActiveDocument?.Editor;
                foreach (var it in EquipStore.Expired(equip, DateTime.Today))
                    ed0?.WriteMessage("\nВНИМАНИЕ: в документы попадает прибор с просроченной поверкой - " + it.Type + " " + it.Model + " зав. № " + it.Serial + " (до " + it.ValidTo + ")");
            }
            catch { }
            // The date uses day.month.year with dots. The same value later goes into the act
            // header and the file names.
            if (d["date"] == "") d["date"] = DateTime.Today.ToString("dd.MM.yyyy");
            // Always recomputed, never read from the registry.
            d.OutDir = DefaultOutDir();
            return d;
        }

        /// <summary>
        /// Writes every Fields value, the model, the URL and the document flags. Paragraph texts,
        /// notes, marks and the tab are not written. Any registry error is ignored, so a failed
        /// save never interrupts the command.
        /// </summary>
        static void SaveData(Data d)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    foreach (var f in Fields) k.SetValue(f.Key, d[f.Key]);
                    k.SetValue("model", d.Model ?? "");
                    k.SetValue("ollama_url", d.OllamaUrl ?? "http://127.0.0.1:11434");
                    // Encodes Set as one character per document; for example {true, false, true}
                    // gives "101", the format LoadData expects.
                    k.SetValue("set", new string(d.Set.Select(b => b ? '1' : '0').ToArray()));
                }
            }
            catch { }
        }

        /// <summary>
        /// The result is always a documentation subfolder, placed under the drawing's folder or
        /// under Documents\zenroZo.
        /// </summary>
        static string DefaultOutDir()
        {
            string dwgDir = null;
            try
            {
                // DWGPREFIX is used only for a drawing saved under a name (DWGTITLED = 1).
                // Otherwise the folder is Documents\zenroZo.
                if (Convert.ToInt32(Application.GetSystemVariable("DWGTITLED")) == 1)
                    dwgDir = Convert.ToString(Application.GetSystemVariable("DWGPREFIX"));
            }
            catch { }
            // Also covers DWGPREFIX reading as empty, and an exception while reading either system
            // variable.
            if (string.IsNullOrEmpty(dwgDir))
                dwgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "zenroZo");
            return Path.Combine(dwgDir, "Исполнительная документация");
        }

        /// <summary>
        /// Returns a new sorted mark list, or null when nothing was found, in which case Run keeps
        /// the old table.
        /// </summary>
        static List<Mark> PickMarks(Editor ed, Database db, string zakrep)
        {
            // The user is asked to select points only when at least one DBPoint lies on layer
            // 02_ГРО in some layout. Otherwise only block marks are collected, without any prompt.
            List<ObjectId> ids = CountPointsOn(db, "02_ГРО") > 0
                ? SelectPoints(ed, db, "Знаки разбивочной основы (точки/марки)")
                : new List<ObjectId>();
            var marks = new List<Mark>();
            int auto = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // SelectPoints returns null on cancel or on an empty selection. That is treated as
                // no points, so block marks are still collected.
                foreach (ObjectId id in ids ?? new List<ObjectId>())
                {
                    // The cast skips anything that is not a DBPoint, even though every selection
                    // mode already filters for points.
                    var dp = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                    if (dp == null) continue;
                    string name = "";
                    // The name is the second XData value of the ZENROZO_PT application, used only
                    // when it is an ASCII string; the first value is the application name itself.
                    var xd = dp.GetXDataForApplication("ZENROZO_PT");
                    if (xd != null)
                    {
                        var tv = xd.AsArray();
                        if (tv.Length > 1 && tv[1].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                            name = Convert.ToString(tv[1].Value);
                        xd.Dispose();
                    }
                    // Unnamed points get т1, т2 and so on, counted only among unnamed points, so
                    // named points do not use up numbers.
                    if (string.IsNullOrWhiteSpace(name)) name = "т" + (++auto);
                    var c = dp.Position;
                    // Coordinates are swapped so that the table's X is the drawing Y, following
                    // the survey convention in which X runs north. Values are written with a dot
                    // and three decimals; for example position (1234.5, 678.91234) gives X
                    // "678.912" and Y "1234.500".
                    marks.Add(new Mark
                    {
                        Name = name.Trim(),
                        X = c.Y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                        Y = c.X.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                        H = c.Z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                        Zakrep = zakrep ?? ""
                    });
                }
                // Block marks are always added, even when no points were picked. A block whose X
                // and Y match a listed point within 1e-6 is skipped, so the point's name and
                // height are kept. Both sides are rounded to three decimals, so in effect the
                // rounded strings must be equal. Blocks are not checked against each other.
                foreach (var bm in CollectBlockMarks(db, zakrep))
                {
                    bool same = marks.Any(m =>
                        Math.Abs(double.Parse(m.X, System.Globalization.CultureInfo.InvariantCulture) - double.Parse(bm.X, System.Globalization.CultureInfo.InvariantCulture)) < 1e-6
                        && Math.Abs(double.Parse(m.Y, System.Globalization.CultureInfo.InvariantCulture) - double.Parse(bm.Y, System.Globalization.CultureInfo.InvariantCulture)) < 1e-6);
                    if (!same) marks.Add(bm);
                }
            }
            if (marks.Count == 0) { ed.WriteMessage("\nЗнаки не выбраны - таблица знаков не изменена."); return null; }
            // Natural order, so т2 comes before т10, with point names and block names sorted
            // together.
            marks.Sort((a, b) => NaturalCompare(a.Name, b.Name));
            return marks;
        }

        /// <summary>
        /// Counts DBPoint entities on the exact layer name, compared case-sensitively, in model
        /// space and in every paper layout. Only layout records are scanned, so points inside block
        /// definitions are not counted.
        /// </summary>
        static int CountPointsOn(Database db, string layer)
        {
            int n = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId lid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    var space = (BlockTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                    if (!space.IsLayout) continue;
                    foreach (ObjectId id in space)
                    {
                        var o = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                        if (o != null && o.Layer == layer) n++;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Scans every layout for block references on layer 02_ГРО_МАРКА, or whose definition name
        /// starts with ГЕОЗНАК_ГРО. The name comes from the НОМ attribute and the height from the H
        /// attribute, with both tags matched ignoring case.
        /// </summary>
        internal static List<Mark> CollectBlockMarks(Database db, string zakrep = "")
        {
            var marks = new List<Mark>();
            int auto = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId lid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    var space = (BlockTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                    if (!space.IsLayout) continue;
                    foreach (ObjectId id in space)
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        string layer = br.Layer ?? "";
                        string btrName = "";
                        // If the definition cannot be opened, the name stays empty and only the
                        // layer test can match.
                        try { btrName = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name ?? ""; } catch { }
                        if (layer == "02_ГРО_МАРКА" || btrName.StartsWith("ГЕОЗНАК_ГРО", StringComparison.Ordinal))
                        {
                            string name = "", h = "";
                            foreach (ObjectId aid in br.AttributeCollection)
                            {
                                var ar = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                                if (ar == null) continue;
                                if (string.Equals(ar.Tag, "НОМ", StringComparison.OrdinalIgnoreCase)) name = ar.TextString ?? "";
                                else if (string.Equals(ar.Tag, "H", StringComparison.OrdinalIgnoreCase)) h = ar.TextString ?? "";
                            }
                            // Unnamed blocks become М1, М2 and so on, numbered separately from the
                            // т names given to points.
                            if (string.IsNullOrWhiteSpace(name)) name = "М" + (++auto);
                            var c = br.Position;
                            double z = c.Z;
                            // The H attribute overrides the insertion Z when, after a comma
                            // becomes a dot, it parses as a number that is not near zero. For
                            // example "152,35" gives 152.35, while "0" or "0,00001" keeps the
                            // insertion Z.
                            if (double.TryParse(h.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double hz) && Math.Abs(hz) > 1e-4)
                                z = hz;
                            marks.Add(new Mark
                            {
                                Name = name.Trim(),
                                X = c.Y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                                Y = c.X.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                                H = z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                                Zakrep = zakrep ?? ""
                            });
                        }
                    }
                }
            }
            return marks;
        }

        // Выбор объектов-знаков: по слою(ям), на экране или поштучно.
        // Возвращает null при отмене или если по слою/на экране ничего не выбрано.
        internal static List<ObjectId> SelectPoints(Editor ed, Database db, string promptMsg, string layerTitle = "Слои знаков разбивочной основы")
        {
            // The keyword prompt defaults to selection by layer, and pressing Enter (a None
            // status) also selects by layer.
            var kro = new PromptKeywordOptions("\n" + promptMsg + " [поСлою/наЭкране/поШтучно] <поСлою>: ");
            kro.Keywords.Add("поСлою"); kro.Keywords.Add("наЭкране"); kro.Keywords.Add("поШтучно");
            kro.Keywords.Default = "поСлою"; kro.AllowNone = true;
            kro.AppendKeywordsToMessage = false;
            var kres = ed.GetKeywords(kro);
            // Only Cancel returns null here. Every non-OK status other than Cancel falls back to
            // the by-layer mode.
            if (kres.Status == PromptStatus.Cancel) return null;
            string mode = (kres.Status == PromptStatus.OK && kres.StringResult != null) ? kres.StringResult : "поСлою";
            if (mode == "поСлою")
            {
                List<string> lys = zenroZoDialogs.ChooseLayersDialog(db, null, layerTitle);
                if (lys == null || lys.Count == 0) return null;
                // The chosen layer names are joined with commas, which the layer-name filter
                // treats as alternatives. Only POINT entities pass the filter.
                var filt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT"), new TypedValue((int)DxfCode.LayerName, string.Join(",", lys)) });
                // SelectAll searches the whole drawing, not just the visible area, and an empty
                // result gives a non-OK status and therefore null.
                var psr = ed.SelectAll(filt);
                if (psr.Status != PromptStatus.OK) return null;
                return psr.Value.GetObjectIds().ToList();
            }
            if (mode == "наЭкране")
            {
                var so = new PromptSelectionOptions { MessageForAdding = "\n" + promptMsg + " (рамка или по одной, Enter - завершить): " };
                var filt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT") });
                var sres = ed.GetSelection(so, filt);
                if (sres.Status != PromptStatus.OK) return null;
                return sres.Value.GetObjectIds().ToList();
            }
            // Single-pick mode. It loops until Enter, Escape or any other non-OK status, ignores
            // repeated picks of the same point, and returns a list that may be empty but is never
            // null.
            var ids = new List<ObjectId>();
            var peo = new PromptEntityOptions("\n" + promptMsg + " (по одной, Enter - завершить): ");
            peo.SetRejectMessage("\nНужна точка (POINT).");
            peo.AddAllowedClass(typeof(DBPoint), true);
            for (;;)
            {
                var res = ed.GetEntity(peo);
                if (res.Status != PromptStatus.OK) break;
                if (!ids.Contains(res.ObjectId)) ids.Add(res.ObjectId);
            }
            return ids;
        }

        // «2» идёт раньше «10»
        internal static int NaturalCompare(string a, string b)
        {
            // Walks both strings in step. Digit runs compare as numbers, and other characters
            // compare one by one, ignoring case.
            int i = 0, k = 0;
            while (i < a.Length && k < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[k]))
                {
                    int sa = i, sb = k;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (k < b.Length && char.IsDigit(b[k])) k++;
                    // Leading zeros are dropped and a longer digit run counts as larger, so
                    // numbers compare without parsing or overflow. For example "007" against "10"
                    // becomes "7" against "10"; length 1 is less than 2, so "007" sorts first.
                    // Runs of equal length compare in ordinal digit order.
                    string da = a.Substring(sa, i - sa).TrimStart('0');
                    string db2 = b.Substring(sb, k - sb).TrimStart('0');
                    int c2 = (da.Length != db2.Length) ? da.Length.CompareTo(db2.Length) : string.CompareOrdinal(da, db2);
                    // Equal numbers such as "01" and "1" carry on with the following characters.
                    if (c2 != 0) return c2;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[k]));
                    if (c != 0) return c;
                    i++; k++;
                }
            }
            // When one string is a prefix of the other, the shorter remainder sorts first; for
            // example "т1" comes before "т1а".
            return (a.Length - i).CompareTo(b.Length - k);
        }

        // ===================== сведения и тексты ===================== //

        internal static string MarkNames(Data d)
        {
            // Empty names are skipped. Up to 12 names are listed in full; more are cut to the
            // first 10 followed by " и др.", so 15 names give 10 plus the suffix.
            var names = d.Marks.Select(m => m.Name).Where(n => n != "").ToList();
            if (names.Count <= 12) return string.Join(", ", names);
            return string.Join(", ", names.Take(10)) + " и др.";
        }

        // текст пункта по шаблону из данных (когда текст не задан);
        // продолжение фразы акта - без слова «что» и с маленькой буквы
        internal static string TemplateText(Data d, string key)
        {
            // The count includes every row of the mark table.
            int n = d.Marks.Count;
            string names = MarkNames(d);
            // The fastening and axes clauses appear only when their fields are filled; for example
            // zakrep "штыри" adds ", закреплённые: штыри".
            string zak = d["zakrep"] != "" ? ", закреплённые: " + d["zakrep"] : "";
            string osi = d["osi"] != "" ? "; вынесенные и закреплённые оси: " + d["osi"] : "";
            switch (key)
            {
                case "t_predyavleno":
                    return "знаки геодезической разбивочной основы в количестве " + n + " шт. (" + names + ")" + zak + osi + ".";
                case "t_ustanovleno":
                    return "знаки геодезической разбивочной основы закреплены на местности, их координаты и высоты соответствуют ведомости (приложение 1); точность построения основы соответствует требованиям СП 126.13330.2017 «Геодезические работы в строительстве». Основа может быть принята для выполнения разбивочных работ.";
                case "t_peredano":
                    // Missing parties fall back to generic role wording, so the sentence still
                    // reads whole.
                    string peredaet = d["geo_org"] != "" ? d["geo_org"] : "Сдающая сторона";
                    string prinimaet = d["podr"] != "" ? d["podr"] : "лицо, осуществляющее строительство";
                    return peredaet + " передаёт, а " + prinimaet + " принимает геодезическую разбивочную основу для строительства "
                        + "в количестве " + n + " знаков (" + names + ")" + zak + osi + ". "
                        + "Знаки осмотрены на месте, их закрепление и "
                        + "сохранность проверены.";
                case "t_sohrannost":
                    return "Лицо, осуществляющее строительство, обеспечивает сохранность принятых знаков геодезической разбивочной основы на весь период строительства и при их утрате или повреждении восстанавливает их.";
            }
            // Unknown keys give an empty text.
            return "";
        }

        // заметки геодезиста -> реквизиты (модель отвечает строго JSON)
        internal static async Task<Dictionary<string, string>> AiFillFromNotesAsync(Data d)
        {
            // The prompt lists every Fields key with its label, asking for a JSON object keyed
            // exactly like Data.F.
            var p = new StringBuilder();
            p.AppendLine("Из заметок ниже извлеки сведения для акта геодезической разбивочной основы.");
            p.AppendLine("Верни JSON-объект ровно с этими ключами (значение - строка; если сведений нет - пустая строка \"\"):");
            foreach (var f in Fields) p.AppendLine($"\"{f.Key}\": {f.Label}");
            p.AppendLine("Значения переписывай как в заметках (ФИО, должности, названия, даты), ничего не добавляй.");
            p.AppendLine();
            p.AppendLine("ЗАМЕТКИ:");
            p.AppendLine(d.Notes);
            var ollama = new OllamaClient(d.OllamaUrl);
            // ConfigureAwait(false) lets the rest of the method run off the calling thread, so a
            // caller must return to the UI thread before touching form controls.
            string answer = await ollama.ChatAsync(d.Model, SystemPrompt, p.ToString(), true).ConfigureAwait(false);
            // A reply with no parsable object throws, quoting the first 300 characters of the
            // answer.
            var obj = OllamaClient.ExtractObject(answer)
                ?? throw new InvalidOperationException("Модель не вернула JSON. Ответ: " + Cut(answer, 300));
            var res = new Dictionary<string, string>();
            foreach (var f in Fields)
            {
                string v = MiniJson.Str(obj, f.Key);
                // Only non-empty values go into the result, so it holds just the fields the model
                // actually found.
                if (v != "") res[f.Key] = v;
            }
            return res;
        }

        // данные -> тексты пунктов
        internal static async Task<Dictionary<string, string>> AiWriteTextsAsync(Data d)
        {
            // The prompt asks for the four text keys, states the exact mark count, and adds only
            // filled fields, the mark names and the notes.
            var p = new StringBuilder();
            p.AppendLine("Составь формулировки пунктов двух актов по данным ниже.");
            p.AppendLine("Верни JSON-объект с ключами:");
            p.AppendLine("\"t_predyavleno\": продолжение фразы «К освидетельствованию предъявлена геодезическая разбивочная основа:» - что предъявлено (знаки, их количество, закрепление, оси), с маленькой буквы, 1-2 предложения. Начинай со слов «знаки в количестве». Образец: «знаки в количестве 6 шт. (Rp1-Rp6), закреплённые металлическими штырями в бетоне; вынесены оси 1-5 и А-В.»;");
            p.AppendLine("\"t_ustanovleno\": продолжение фразы «При освидетельствовании установлено:» - вывод о соответствии и пригодности основы, с маленькой буквы, 1-3 предложения. Не начинай со слова «что». Образец: «знаки закреплены на местности и соответствуют проекту ...; основа пригодна для выполнения разбивочных работ.»;");
            p.AppendLine("\"t_peredano\": пункт акта приёмки-передачи: кто кому передаёт основу, сколько знаков, какие оси, 1-3 предложения;");
            p.AppendLine("\"t_sohrannost\": обязательства принимающей стороны по сохранности знаков, 1-2 предложения.");
            p.AppendLine($"Количество знаков - ровно {d.Marks.Count}, пиши это число цифрами. Координаты в текст не включай (они в ведомости, приложение 1).");
            p.AppendLine("Нормативный документ, если нужен, - только СП 126.13330.2017 «Геодезические работы в строительстве».");
            p.AppendLine();
            p.AppendLine("ДАННЫЕ:");
            foreach (var f in Fields) if (d[f.Key] != "") p.AppendLine($"{f.Label}: {d[f.Key]}");
            p.AppendLine($"Количество знаков: {d.Marks.Count}");
            if (d.Marks.Count > 0) p.AppendLine("Имена знаков: " + MarkNames(d));
            if (!string.IsNullOrWhiteSpace(d.Notes))
            {
                p.AppendLine("Заметки геодезиста:");
                p.AppendLine(d.Notes);
            }
            var ollama = new OllamaClient(d.OllamaUrl);
            string answer = await ollama.ChatAsync(d.Model, SystemPrompt, p.ToString(), true).ConfigureAwait(false);
            var obj = OllamaClient.ExtractObject(answer)
                ?? throw new InvalidOperationException("Модель не вернула JSON. Ответ: " + Cut(answer, 300));
            var res = new Dictionary<string, string>();
            foreach (var t in Texts)
            {
                // Each text has any repeated lead phrase stripped first. Texts that end up empty
                // are left out of the result.
                string v = CleanLead(t.Key, MiniJson.Str(obj, t.Key));
                if (v != "") res[t.Key] = v;
            }
            return res;
        }

        // Модель часто повторяет фразу шаблона («К освидетельствованию предъявлена геодезическая
        // разбивочная основа: знаки …») - срезаем её, фраза уже стоит в акте; остаётся только
        // продолжение в нужном регистре (заглавная вторая буква - аббревиатура, регистр не меняем на строчный).
        internal static string CleanLead(string key, string v)
        {
            // A null or blank model text becomes "".
            if (string.IsNullOrWhiteSpace(v)) return "";
            v = v.Trim();
            // Every Leads entry with a matching key runs in order. For t_ustanovleno the second
            // pattern also strips a bare leading "что".
            foreach (var l in Leads)
            {
                if (l.Key != key) continue;
                string s = System.Text.RegularExpressions.Regex.Replace(v, l.Rx, "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // A replacement is kept only if it removed something and left text behind; a value
                // that is nothing but the lead phrase stays as it was.
                if (s.Length > 0 && s.Length < v.Length)
                {
                    v = s;
                    // Case after stripping: entries with Lower false capitalise the first letter.
                    // Entries with Lower true lower it unless the second letter is upper case; for
                    // example "ГРО закреплена" keeps its capital, while "Знаки в количестве"
                    // becomes "знаки в количестве".
                    v = (!l.Lower || (v.Length > 1 && char.IsUpper(v[1])))
                        ? char.ToUpper(v[0]) + v.Substring(1)
                        : char.ToLower(v[0]) + v.Substring(1);
                }
            }
            return v;
        }

        /// <summary>
        /// Null gives "". Longer strings are cut to n characters plus "...", so n = 300 on a
        /// 1000-character answer gives 303 characters.
        /// </summary>
        static string Cut(string s, int n) => s == null ? "" : (s.Length > n ? s.Substring(0, n) + "..." : s);

        // ===================== проверка и документы ===================== //

        internal static List<string> Missing(Data d)
        {
            // Collects every problem rather than stopping at the first one, so Generate reports
            // them all in one message joined by "; ".
            var m = new List<string>();
            if (!d.Set.Any(b => b)) m.Add("не отмечен ни один документ комплекта");
            if (d["obj"] == "") m.Add("не заполнен объект капитального строительства");
            if (d.Marks.Count == 0) m.Add("нет ни одного знака (таблица на вкладке «Работы и знаки»)");
            for (int i = 0; i < d.Marks.Count; i++)
            {
                var k = d.Marks[i];
                // Row numbers are 1-based to match the form table. H is not checked, so an empty
                // height passes.
                if (k.Name == "" || !IsNum(k.X) || !IsNum(k.Y)) m.Add($"знак в строке {i + 1}: нужны имя и числовые X, Y");
            }
            return m;
        }

        static bool IsNum(string s)
        {
            // A comma becomes a dot before invariant parsing, so "12,5" and "12.5" both count as
            // numbers. Null is treated as empty and fails.
            return double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);
        }

        static string Num(string s)
        {
            // Reformats a number to three decimals with a comma for the table; for example "12.3"
            // becomes "12,300". Blank input gives "", and text that is not a number is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(s)) return "";
            return double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')
                : s;
        }

        /// <summary>
        /// Empty values print as a long underline so the printed form can be completed by hand.
        /// </summary>
        static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? "________________________________" : s;

        static string SafeName(string s)
        {
            // Replaces every character that is invalid in a Windows file name with '_'; for
            // example "12/3" becomes "12_3".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        internal static List<string> Generate(Data d)
        {
            // Validation runs before any folder or file is created, so a failed check writes
            // nothing.
            var miss = Missing(d);
            if (miss.Count > 0) throw new InvalidOperationException(string.Join("; ", miss));
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists.
            Directory.CreateDirectory(d.OutDir);
            // Number and date become file-name suffixes: num "5" gives " № 5", and an empty field
            // adds nothing.
            string num = d["num"] != "" ? " № " + SafeName(d["num"]) : "";
            string dat = d["date"] != "" ? " от " + SafeName(d["date"]) : "";
            var files = new List<string>();
            // Entered or model text wins, and an empty text falls back to TemplateText, so the
            // acts can be produced without any model call.
            string T(string key) => d[key] != "" ? d[key] : TemplateText(d, key); // пустой текст - шаблон

            // Each document gets its own writer and file. The returned list keeps the SetNames
            // order of the documents that were written.
            if (d.Set[0])
            {
                var w = new DocxWriter();
                ActGro(w, d, T);
                string f = Path.Combine(d.OutDir, "Акт освидетельствования ГРО" + num + dat + ".docx");
                w.Save(f);
                files.Add(f);
            }
            if (d.Set[1])
            {
                var w = new DocxWriter();
                ActTransfer(w, d, T);
                string f = Path.Combine(d.OutDir, "Акт передачи разбивочной основы" + num + dat + ".docx");
                w.Save(f);
                files.Add(f);
            }
            if (d.Set[2])
            {
                var w = new DocxWriter();
                Vedomost(w, d);
                string f = Path.Combine(d.OutDir, "Ведомость координат знаков" + num + dat + ".docx");
                w.Save(f);
                files.Add(f);
            }
            return files;
        }

        /// <summary>
        /// Shared heading for both acts: the title word, the act title, an optional italic
        /// subtitle, then the number and date, with fill-in placeholders when either is empty.
        /// </summary>
        static void Head(DocxWriter w, string title, string subtitle, Data d)
        {
            w.Paragraph("АКТ", true, DocxWriter.Align.Center, 14, 0);
            w.Paragraph(title, true, DocxWriter.Align.Center, 0, 2);
            if (subtitle != "") w.Paragraph(subtitle, false, DocxWriter.Align.Center, 10, 2, italic: true);
            w.Paragraph("№ " + (d["num"] != "" ? d["num"] : "__________"), false, DocxWriter.Align.Center, 0, 2);
            w.Paragraph(d["date"] != "" ? d["date"] : "«____» ______________ 20___ г.", false, DocxWriter.Align.Right, 0, 8);
        }

        static void Line(DocxWriter w, string label, string value, int after = 3)
        {
            // The label is a bold run. The value run shows Blank(value) and also receives value !=
            // "", so a real value and a placeholder are passed differently.
            w.Paragraph(new[] { new DocxWriter.Run(label + " ", true), new DocxWriter.Run(Blank(value), false, false, value != "") }, DocxWriter.Align.Left, after);
        }

        /// <summary>
        /// Each signer takes three rows in a borderless three-column table: the role, then a
        /// signature line with the name (or an underline when there is no name), then the
        /// "(подпись)" caption.
        /// </summary>
        static void Signs(DocxWriter w, IList<(string role, string name)> rows)
        {
            // The empty paragraph adds space before the signature table.
            w.Paragraph("", false, DocxWriter.Align.Both, 0, 6);
            var data = new List<string[]>();
            foreach (var r in rows)
            {
                data.Add(new[] { r.role, "", "" });
                data.Add(new[] { "", "_______________", string.IsNullOrWhiteSpace(r.name) ? "______________________" : r.name });
                data.Add(new[] { "", "(подпись)", "" });
            }
            w.Table(data, new double[] { 62, 38, 65 }, borders: false, align: new[] { DocxWriter.Align.Left, DocxWriter.Align.Center, DocxWriter.Align.Left }, sz: 0);
        }

        /// <summary>
        /// Inspection act: parties, representatives, four numbered points, appendices and five
        /// signature blocks. Points 1 and 3 go through T, so they take entered, model or template
        /// text.
        /// </summary>
        static void ActGro(DocxWriter w, Data d, Func<string, string> T)
        {
            Head(w, "освидетельствования геодезической разбивочной основы объекта капитального строительства", "(состав сведений - по приказу Минстроя России от 16.05.2023 № 344/пр)", d);
            Line(w, "Объект капитального строительства:", d["obj"]);
            Line(w, "Застройщик (технический заказчик):", d["zak"]);
            Line(w, "Лицо, осуществляющее строительство:", d["podr"]);
            Line(w, "Лицо, осуществляющее подготовку проектной документации:", d["proekt"]);
            Line(w, "Лицо, выполнившее геодезические работы:", d["geo_org"], 6);
            w.Paragraph("Представители:", true, DocxWriter.Align.Left, 0, 2);
            Line(w, "застройщика (технического заказчика) по вопросам строительного контроля:", d["rep_zak"]);
            Line(w, "лица, осуществляющего строительство:", d["rep_podr"]);
            Line(w, "лица, осуществляющего строительство, по вопросам строительного контроля:", d["rep_podr_sk"]);
            Line(w, "лица, осуществляющего подготовку проектной документации:", d["rep_proekt"]);
            Line(w, "лица, выполнившего геодезические работы:", d["rep_geo"], 6);
            w.Paragraph("рассмотрели представленную документацию на геодезическую разбивочную основу для строительства и произвели осмотр закреплённых на местности знаков этой основы.",
                false, DocxWriter.Align.Both, 0, 6, first: 10);
            w.Paragraph(new[] { new DocxWriter.Run("1. К освидетельствованию предъявлена геодезическая разбивочная основа: ", true), new DocxWriter.Run(T("t_predyavleno")) }, DocxWriter.Align.Both, 4);
            // The coordinate and height systems print as underlines when empty. The instruments
            // sentence is added only when that field is filled.
            string systemsText = $"Система координат: {Blank(d["sk"])}; система высот: {Blank(d["sv"])}.";
            if (d["pribory"] != "") systemsText += " Измерения выполнены: " + d["pribory"] + ".";
            w.Paragraph(new[] { new DocxWriter.Run("2. Геодезическая разбивочная основа выполнена по: ", true), new DocxWriter.Run(Blank(d["osnovanie"]) + ". " + systemsText) }, DocxWriter.Align.Both, 4);
            w.Paragraph(new[] { new DocxWriter.Run("3. При освидетельствовании установлено: ", true), new DocxWriter.Run(T("t_ustanovleno")) }, DocxWriter.Align.Both, 4);
            w.Paragraph(new[] { new DocxWriter.Run("4. Даты: ", true), new DocxWriter.Run($"начала работ - {Blank(d["date_start"])}, окончания работ - {Blank(d["date_end"])}.") }, DocxWriter.Align.Both, 6);
            w.Paragraph("Приложения:", true, DocxWriter.Align.Left, 0, 2);
            w.Paragraph("1. Ведомость координат и высот знаков геодезической разбивочной основы.", false, DocxWriter.Align.Left, 0, 2);
            w.Paragraph("2. Схема расположения знаков геодезической разбивочной основы.", false, DocxWriter.Align.Left, 0, 4);
            Signs(w, new List<(string, string)>
            {
                ("Представитель застройщика (технического заказчика) по вопросам строительного контроля", d["rep_zak"]),
                ("Представитель лица, осуществляющего строительство", d["rep_podr"]),
                ("Представитель лица, осуществляющего строительство, по вопросам строительного контроля", d["rep_podr_sk"]),
                ("Представитель лица, осуществляющего подготовку проектной документации", d["rep_proekt"]),
                ("Представитель лица, выполнившего геодезические работы", d["rep_geo"])
            });
        }

        /// <summary>
        /// Hand-over act. Its paragraphs are numbered through n, so the optional basis paragraph
        /// shifts the numbers: with osnovanie filled the retention paragraph is point 4, otherwise
        /// point 3.
        /// </summary>
        static void ActTransfer(DocxWriter w, Data d, Func<string, string> T)
        {
            Head(w, "приёмки-передачи геодезической разбивочной основы (разбивочных осей) для строительства", "", d);
            Line(w, "Объект капитального строительства:", d["obj"], 6);
            w.Paragraph("Мы, нижеподписавшиеся:", false, DocxWriter.Align.Left, 0, 2);
            // Organisation names are added to the side labels only when they are known.
            Line(w, "от застройщика (технического заказчика)" + (d["zak"] != "" ? " " + d["zak"] : "") + ":", d["rep_zak"]);
            Line(w, "от сдающей стороны" + (d["geo_org"] != "" ? " " + d["geo_org"] : "") + ":", d["rep_geo"]);
            Line(w, "от принимающей стороны" + (d["podr"] != "" ? " " + d["podr"] : "") + ":", d["rep_podr"], 6);
            w.Paragraph("составили настоящий акт о нижеследующем.", false, DocxWriter.Align.Both, 0, 6, first: 10);
            int n = 1;
            w.Paragraph($"{n++}. {T("t_peredano")}", false, DocxWriter.Align.Both, 0, 4);
            w.Paragraph($"{n++}. Перечень, координаты и высоты переданных знаков приведены в ведомости (приложение 1). "
                + $"Система координат: {Blank(d["sk"])}; система высот: {Blank(d["sv"])}.", false, DocxWriter.Align.Both, 0, 4);
            if (d["osnovanie"] != "")
                w.Paragraph($"{n++}. Основа выполнена по: {d["osnovanie"]}.", false, DocxWriter.Align.Both, 0, 4);
            w.Paragraph($"{n++}. {T("t_sohrannost")}", false, DocxWriter.Align.Both, 0, 6);
            w.Paragraph("Приложение 1. Ведомость координат и высот знаков.", false, DocxWriter.Align.Left, 0, 4);
            Signs(w, new List<(string, string)>
            {
                ("Сдал (представитель лица, выполнившего геодезические работы)", d["rep_geo"]),
                ("Принял (представитель лица, осуществляющего строительство)", d["rep_podr"]),
                ("Представитель застройщика (технического заказчика)", d["rep_zak"])
            });
        }

        /// <summary>
        /// Coordinate list, headed as Appendix 1. Its caption reuses the act number and date and
        /// omits whichever is empty.
        /// </summary>
        static void Vedomost(DocxWriter w, Data d)
        {
            w.Paragraph("Приложение 1", false, DocxWriter.Align.Right, 0, 0, italic: true);
            string caption = "к акту" + (d["num"] != "" ? " № " + d["num"] : "") + (d["date"] != "" ? " от " + d["date"] : "");
            w.Paragraph(caption, false, DocxWriter.Align.Right, 0, 8, italic: true);
            w.Paragraph("ВЕДОМОСТЬ", true, DocxWriter.Align.Center, 14, 0);
            w.Paragraph("координат и высот знаков геодезической разбивочной основы", true, DocxWriter.Align.Center, 0, 8);
            Line(w, "Объект:", d["obj"], 3);
            Line(w, "Система координат:", d["sk"], 3);
            Line(w, "Система высот:", d["sv"], 8);
            // A header row, then one row per mark numbered from 1. Coordinates and height pass
            // through Num and appear with three decimals and a comma.
            var data = new List<string[]> { new[] { "№ п/п", "Знак", "X, м", "Y, м", "H, м", "Закрепление" } };
            for (int i = 0; i < d.Marks.Count; i++)
            {
                var k = d.Marks[i];
                data.Add(new[] { (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), k.Name, Num(k.X), Num(k.Y), Num(k.H), k.Zakrep });
            }
            // Six column widths and alignments, one per header cell; the three coordinate columns
            // are right-aligned.
            w.Table(data, new double[] { 13, 25, 30, 30, 22, 45 }, header: true, align: new[] { DocxWriter.Align.Center, DocxWriter.Align.Center, DocxWriter.Align.Right, DocxWriter.Align.Right, DocxWriter.Align.Right, DocxWriter.Align.Left });
            // The total repeats the number of rows in the mark table.
            w.Paragraph($"Всего знаков: {d.Marks.Count}.", false, DocxWriter.Align.Left, 0, 12);
            Signs(w, new List<(string, string)> { ("Составил (представитель лица, выполнившего геодезические работы)", d["rep_geo"]) });
        }
    }
}
