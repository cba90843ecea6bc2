/*
 * Registers an AutoCAD extension that, when loaded, prints load messages, starts several modules,
 * and builds its own ribbon tab and top menu from a static table of panel and button specs.
 * AllPanels merges that table with add-on entries, and BuildRibbon turns the result into ribbon
 * panels and buttons, keeping only the commands the current build profile allows. Each button it
 * creates is recorded in _iconSets, so a later COLORTHEME change can swap between light and dark
 * embedded PNG icons without a rebuild. Rebuilds asked for by a workspace switch or by
 * RequestRebuild are only flagged, and they run on the next Idle event. Terminate undoes the setup
 * step by step, and each step is isolated from exceptions in the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Reflection;

[assembly: ExtensionApplication(typeof(zenroZo.RibbonExtension))]

namespace zenroZo
{
    /// <summary>
    /// Лента AutoCAD (Civil 3D): отдельная вкладка "zenroZo" с панелями команд.
    /// Штатную ленту Civil 3D не трогает.
    /// </summary>
    public class RibbonExtension : IExtensionApplication
    {
        private const string TabId = "ZENROZO_TAB";
        private const string TabTitle = "zenroZo";
        /// <summary>
        /// Отложенная пересборка ленты и верхнего меню (выполняется в OnIdle).
        /// </summary>
        private bool _rebuildRibbonPending;
        /// <summary>
        /// Set by RequestRebuild, by a WSCURRENT change and at the end of Initialize, so the top
        /// menu is first built on the first Idle; OnIdle clears it before calling
        /// zenroZoMenuBar.Build.
        /// </summary>
        private bool _rebuildMenuPending;
        /// <summary>
        /// The instance AutoCAD created for this extension, assigned first thing in Initialize and
        /// null before then; RequestRebuild is reached through it.
        /// </summary>
        internal static RibbonExtension Current { get; private set; }

        /// <summary>
        /// Only raises both flags; the actual menu and tab rebuild happens on the next Idle, so
        /// several requests made before Idle collapse into one rebuild of each.
        /// </summary>
        internal void RequestRebuild()
        {
            _rebuildRibbonPending = true;
            _rebuildMenuPending = true;
        }

        /// <summary>
        /// Runs when the assembly loads, because of the ExtensionApplication attribute above. The
        /// order at the end matters: the ribbon control may not exist yet at load time, so the tab
        /// is built either now or on ComponentManager.ItemInitialized, while the top menu is left
        /// to the first Idle.
        /// </summary>
        public void Initialize()
        {
            Current = this;

            // Встроенные LISP-модули.
            LispLoader.LoadAll();

            // Геодезические типы линий.
            zenroZoLineTypes.Initialize();

            // MdiActiveDocument is null when no drawing is open; the ?. stops that from throwing
            // here, and each PrintLoadMessage then receives a null editor.
            zenroZoCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            FasadCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            RsizeCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            PlmarkCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            ImpExpCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            ExportSdrCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            DevElevCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            LandXmlCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            CodeImportCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            ProfileCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            zenroZoHelp.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            ApartmentAreaCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            DevptsCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            DevPts2Commands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            PileDeviationCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            GeopodgonCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            DevPlaneCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            Offset3dCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            CardCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            StampCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            GostCheckCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            TxtCalcCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            DimFactCommands.PrintLoadMessage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\nzenroZo 3.6.0 загружен. Издатель: publisher.example");

            // Регистрация автозагрузки.
            AutoLoadRegistration.Ensure(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);
            // Проверка обновлений.
            UpdateCheck.RunOnce(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor);

            // A new GeoVol extension instance is initialized by hand here; Terminate reaches it
            // later through GeoVolExtensionApplication.Current rather than through a field of this
            // class.
            new ZenroZo.GeoVol.GeoVolExtensionApplication().Initialize();

            PlmarkCommands.Initialize();
            VdOtkCommands.Initialize();

            // ComponentManager.Ribbon stays null until AutoCAD has created the ribbon control,
            // which can happen after extensions have loaded.
            if (ComponentManager.Ribbon != null)
            {
                BuildRibbon();
            }
            else
            {
                // Ribbon еще не инициализирована — подождем события и только тогда строим ленту.
                ComponentManager.ItemInitialized += OnItemInitialized;
            }

            // Theme and workspace changes are watched from here on; Terminate detaches this
            // handler and the Idle handler inside SafeStep.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            // Верхнее меню строится на первом Idle.
            _rebuildMenuPending = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        /// <summary>
        /// Teardown order: the menu is removed first, then LISP modules, line types and fonts are
        /// shut down, then the two application event handlers are detached, and the module cleanups
        /// run last.
        /// </summary>
        public void Terminate()
        {
            // Каждый шаг - в отдельном try: сбой одного не мешает остальным.
            SafeStep(() => zenroZoMenuBar.Remove());
            SafeStep(() => LispLoader.Shutdown());
            SafeStep(() => zenroZoLineTypes.Shutdown());
            SafeStep(() => zenroZoFonts.Uninstall());
            SafeStep(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= OnSystemVariableChanged);
            SafeStep(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle);
            SafeStep(() => ZenroZo.GeoVol.GeoVolExtensionApplication.Current?.Cleanup());
            SafeStep(() => PlmarkCommands.Cleanup());
            SafeStep(() => VdOtkCommands.Cleanup());

        }

        /// <summary>
        /// Taking each step as a lambda gives every call its own try/catch, event unsubscription
        /// included; the exception is dropped without any message.
        /// </summary>
        private static void SafeStep(Action step)
        {
            // Каждый шаг Terminate - под собственным try, сбой одного не глотает остальные.
            try { step(); } catch (System.Exception) { }
        }

        /// <summary>
        /// Idle fires again and again, so the flags make each piece of work run once per request.
        /// Each flag is cleared before its build, so a build that throws is not retried until
        /// something sets the flag again. The menu is handled before the ribbon check, and when the
        /// ribbon control is absent the ribbon request is used up without a build.
        /// </summary>
        private void OnIdle(object sender, EventArgs e)
        {
            // Пересборка меню и ленты — из Idle-обработчика, а не из обработчиков событий.
            if (_rebuildMenuPending)
            {
                _rebuildMenuPending = false;
                zenroZoMenuBar.Build();
            }
            if (!_rebuildRibbonPending) return;
            _rebuildRibbonPending = false;
            if (ComponentManager.Ribbon != null) BuildRibbon();
        }

        /// <summary>
        /// A theme change only swaps icons on the existing buttons through _iconSets, with no
        /// rebuild; a workspace change queues both rebuilds for Idle. Variable names are compared
        /// without regard to case, and all other variables are ignored.
        /// </summary>
        private void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
            {
                ApplyIconsForCurrentTheme();
                return;
            }
            if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
            {
                // Смена рабочей среды — пересборка в OnIdle.
                _rebuildRibbonPending = true;
                _rebuildMenuPending = true;
            }
        }

        /// <summary>
        /// ItemInitialized can fire for items before the ribbon control exists, so the handler
        /// keeps waiting until ComponentManager.Ribbon is set; it unsubscribes before building, so
        /// this path builds the tab once.
        /// </summary>
        private void OnItemInitialized(object sender, RibbonItemEventArgs e)
        {
            if (ComponentManager.Ribbon == null) return;

            ComponentManager.ItemInitialized -= OnItemInitialized;
            BuildRibbon();
        }

        private static bool IsDarkTheme()
        {
            try
            {
                // In AutoCAD, COLORTHEME 0 is the dark theme and 1 the light one; if reading or
                // converting the variable throws, the catch returns false and light icons are
                // used.
                return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME")) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Holds one entry for each button made by the latest BuildRibbon; it is cleared at the
        /// start of every build, so a theme switch only touches buttons on the current tab.
        /// </summary>
        private readonly List<ButtonIconSet> _iconSets = new List<ButtonIconSet>();

        /// <summary>
        /// Reloads both icon sizes from embedded resources on every call, with no caching; a failed
        /// load leaves that image null and writes a message to the command line.
        /// </summary>
        private void ApplyIconsForCurrentTheme()
        {
            bool dark = IsDarkTheme();
            foreach (ButtonIconSet iconSet in _iconSets)
            {
                iconSet.Button.Image = TryLoadEmbeddedIcon(dark ? iconSet.SmallDark : iconSet.SmallLight, iconSet.IconAssembly);
                iconSet.Button.LargeImage = TryLoadEmbeddedIcon(dark ? iconSet.LargeDark : iconSet.LargeLight, iconSet.IconAssembly);
            }
        }

        /// <summary>
        /// Keeps a button together with its four resource file names and source assembly, so the
        /// theme can be switched later without going back to the spec the button came from.
        /// </summary>
        private class ButtonIconSet
        {
            public RibbonButton Button;
            public string SmallLight;
            public string SmallDark;
            public string LargeLight;
            public string LargeDark;
            /// <summary>Сборка с иконками кнопки сторонней библиотеки (null - своя сборка).</summary>
            public Assembly IconAssembly;
        }

        /// <summary>
        /// One ribbon entry: a real button, or, when RowBreak is true, a marker that starts a new
        /// line inside the current row panel. Small gives a Standard-size horizontal button placed
        /// in a row, and otherwise the button is Large and vertical and stands alone in the panel.
        /// </summary>
        private struct ButtonSpec
        {
            public string Text;
            public string Command;
            public string Tooltip;
            public string IconBaseName;
            public bool Small;
            public bool RowBreak;
            /// <summary>
            /// False shows the button greyed out on the ribbon and leaves it out of the top menu.
            /// </summary>
            public bool Enabled;
            /// <summary>
            /// Hides the caption on the ribbon; Text is still used as the tooltip title and as the
            /// menu label.
            /// </summary>
            public bool IconOnly;
            /// <summary>
            /// Сборка с иконками кнопки сторонней библиотеки. Такая кнопка не проверяется
            /// по списку команд текущего профиля.
            /// </summary>
            public Assembly IconAssembly;

            /// <summary>
            /// A struct constructor must assign every field, hence the explicit RowBreak and
            /// IconAssembly values; IconAssembly is then set with an object initializer where a
            /// button needs it.
            /// </summary>
            public ButtonSpec(string text, string command, string tooltip, string iconBaseName, bool small = false, bool enabled = true, bool iconOnly = false)
            {
                Text = text;
                Command = command;
                Tooltip = tooltip;
                IconBaseName = iconBaseName;
                Small = small;
                RowBreak = false;
                Enabled = enabled;
                IconOnly = iconOnly;
                IconAssembly = null;
            }

            /// <summary>
            /// Built from default struct values plus RowBreak, so Text, Command and IconBaseName
            /// are null and Enabled is false; every consumer here checks RowBreak before reading
            /// those fields.
            /// </summary>
            public static ButtonSpec Break => new ButtonSpec { RowBreak = true };
        }

        /// <summary>
        /// A panel title plus its buttons in display order; params lets the BasePanels table list
        /// buttons inline. AllPanels matches add-ons to panels by exact title.
        /// </summary>
        private struct PanelSpec
        {
            public string Title;
            public ButtonSpec[] Buttons;

            public PanelSpec(string title, params ButtonSpec[] buttons)
            {
                Title = title;
                Buttons = buttons;
            }
        }

        // Базовый состав вкладки: панели и кнопки по порядку.
        private static readonly PanelSpec[] BasePanels = new[]
        {
            new PanelSpec("zenroZo",
                new ButtonSpec("zenroZo", "ZENROZO", "Настройка чертежа под стандарт проекта: шрифты ГОСТ, текстовые стили и стиль выносок, единицы (м, ГМС), размерные стили GEO 0.000/GEO 0.00, вид точек, отключение сетки и регенерация. Команды: ZENROZO, ZENROZOPING", "melradex")),

            new PanelSpec("Черчение",
                I("Отрезок", "_.LINE", "Штатная команда AutoCAD ОТРЕЗОК: отрезки по указанным точкам.", "line"),
                I("Полилиния", "_.PLINE", "Штатная команда AutoCAD ПЛИНИЯ: полилиния из нескольких сегментов одним объектом.", "pline"),
                I("3D полилиния", "_.3DPOLY", "Штатная команда AutoCAD 3DПОЛИЛИНИЯ: полилиния со своей высотой Z у каждой вершины.", "poly3d"),
                I("По координатам", "ПОКООРДИНАТАМ", "Черчение по координатам из TXT/CSV: точки, линия, полилиния, 3D-полилиния, замкнутая полилиния. Формат строки: X Y [Z] [подпись]. Команды: ПОКООРДИНАТАМ / BYCOORD", "point"),
                I("Точка", "_.POINT", "Штатная команда AutoCAD ТОЧКА: точечный объект в указанном месте.", "point"),
                ButtonSpec.Break,
                I("Окружность", "_.CIRCLE", "Штатная команда AutoCAD КРУГ: окружность по центру и радиусу.", "circle"),
                I("Окружность (2 точки)", "_.CIRCLE _2P", "Штатная команда AutoCAD КРУГ, опция 2Т: окружность по двум концам диаметра.", "circle2p"),
                I("Окружность (3 точки)", "_.CIRCLE _3P", "Штатная команда AutoCAD КРУГ, опция 3Т: окружность через три указанные точки.", "circle3p"),
                ButtonSpec.Break,
                I("Текст", "_.TEXT", "Штатная команда AutoCAD ТЕКСТ: однострочный текст.", "text"),
                I("Многострочный текст", "_.MTEXT", "Штатная команда AutoCAD МТЕКСТ: многострочный текст.", "mtext"),
                I("Смещение", "_.OFFSET", "Штатная команда AutoCAD СМЕЩЕНИЕ: подобный объект на заданном расстоянии.", "offset"),
                I("3D смещение", "OFFSET3D", "Смещение 3D-полилинии (или отрезка) в плане: углы как у обычного смещения, каждая вершина сохраняет отметку Z своей исходной вершины. Команды: СМЕЩЕНИЕ3D / OFFSET3D", "offset3d")),

            new PanelSpec("Слои",
                I("Свойства слоёв", "_.LAYER", "Штатная команда AutoCAD LAYER: диспетчер свойств слоёв.", "layer"),
                I("Сделать текущим", "_.LAYMCUR", "Штатная команда AutoCAD LAYMCUR: делает текущим слой выбранного объекта.", "laymcur"),
                I("Слой по образцу", "_.LAYMCH", "Штатная команда AutoCAD LAYMCH: переносит выбранные объекты на слой объекта-образца.", "laymch"),
                I("Предыдущее состояние слоёв", "_.LAYERP", "Штатная команда AutoCAD LAYERP: отменяет последние изменения настроек слоёв.", "layerp"),
                ButtonSpec.Break,
                I("Отключить слой", "_.LAYOFF", "Штатная команда AutoCAD LAYOFF: отключает слой выбранного объекта.", "layoff"),
                I("Включить все слои", "_.LAYON", "Штатная команда AutoCAD LAYON: включает все слои чертежа.", "layon"),
                I("Изолировать слой", "_.LAYISO", "Штатная команда AutoCAD LAYISO: оставляет видимыми только слои выбранных объектов.", "layiso"),
                I("Отменить изоляцию", "_.LAYUNISO", "Штатная команда AutoCAD LAYUNISO: возвращает слои, скрытые последней изоляцией.", "layuniso"),
                ButtonSpec.Break,
                I("Заморозить слой", "_.LAYFRZ", "Штатная команда AutoCAD LAYFRZ: замораживает слой выбранного объекта.", "layfrz"),
                I("Разморозить все слои", "_.LAYTHW", "Штатная команда AutoCAD LAYTHW: размораживает все слои чертежа.", "laythw"),
                I("Блокировать слой", "_.LAYLCK", "Штатная команда AutoCAD LAYLCK: блокирует слой выбранного объекта.", "laylck"),
                I("Разблокировать слой", "_.LAYULK", "Штатная команда AutoCAD LAYULK: разблокирует слой выбранного объекта.", "layulk")),

            new PanelSpec("Оформление",
                S("Карточка проекта", "MELRADEXCARD", "Общие данные для штампов СПДС и ЕСКД: стандарт, шифр, объект, здание, стадия, организация и подписи (роль, фамилия, дата). Хранится в самом чертеже. Команда: КАРТОЧКАПРОЕКТА, MELRADEXCARD", "card"),
                S("Штамп ГОСТ", "MELRADEXSTAMP", "Рамка листа (А4–А0) и основная надпись по форме 3 ГОСТ Р 21.101 (СПДС) с заполнением из карточки проекта: шифр, объект, здание, стадия, организация, подписи. Вставка на лист или в модель в масштабе. Команда: ШТАМП, TITLEBLOCK", "stamp"),
                ButtonSpec.Break,
                S("Текстовый калькулятор", "TEXTCALC", "Цепочка до 10 операций над выбранными текстами (все на слое или указанные): + - * / и округление первого числа в тексте, смена слоя и стиля. Остальной текст (префиксы/суффиксы) сохраняется. Команды: ТЕКСТКАЛЬК / TEXTCALC", "txtcalc")),

            new PanelSpec("Документы",
                new ButtonSpec("Акты ГРО", "AIDOCS", "Комплект Word: акт освидетельствования ГРО, акт приёмки-передачи разбивочной основы (осей), ведомость координат и высот знаков, схема. Знаки берутся из точек чертежа; тексты пунктов может написать локальная модель. Команды: ИИДОКУМЕНТЫ / AIDOCS / GEODESAIDOCS", "ai_docs"),
                new ButtonSpec("Импорт → схема", "ASBUILT", "Импорт съёмки сразу в исполнительную схему: объекты по кодам и оформление. Команды: ИМПОРТСХЕМА / ASBUILT / GEODESAIASBUILT", "asbuilt"),
                ButtonSpec.Break,
                S("Знаки ГРО", "ГРОЗНАКИ", "Ставит блок-марку (окружность с крестом и подписями НОМ/ТИП/H) на точки слоя 02_ГРО. Точки POINT не заменяются: акты ГРО, каталог и импорт продолжают их видеть. Повторный запуск не дублирует марки; режим «Удалить» убирает их. Команды: ГРОЗНАКИ / GROZNAKI", "gromarks"),
                S("Осадки", "ОСАДКИ", "Мониторинг осадок: новый цикл съёмки (SDR33/TXT) сравнивается с нулевым циклом, считаются осадки и скорость, обновляются CSV и Word-отчёт. Данные циклов хранятся в чертеже. Команды: ОСАДКИ / SETTLE", "settle"),
                S("Отчёт осадок", "ОСАДКИОТЧЕТ", "Пересобрать Word-отчёт по уже сохранённым циклам. Команды: ОСАДКИОТЧЕТ / SETTLEREPORT", "settle"),
                S("Заключение", "CONCLUSION", "Заключение по результатам съёмки в Word. Команды: ЗАКЛЮЧЕНИЕ / CONCLUSION / GEODESAIREPORT", "ai_report"),
                S("Каталог координат", "POINTCATALOG", "Каталог координат и высот точек в Word. Команды: КАТАЛОГТОЧЕК / POINTCATALOG / GEODESAICATALOG", "ai_catalog"),
                S("Отчёт по объёмам", "VOLREPORT", "Отчёт по объёмам земляных масс в Word. Команды: ОТЧЕТОБЪЕМОВ / VOLREPORT / GEODESAIVOLREPORT", "ai_volume")),

            new PanelSpec("Импорт / экспорт",
                S("Импорт точек", "IMPPTS", "Импорт точек из текстового файла (TXT/CSV): номер, X(север), Y(восток), Z, код. Разделитель определяется автоматически. Команды: ИМПТЧК / IMPPTS", "imppts"),
                S("Экспорт точек", "EXPPTS", "Экспорт выбранных точек чертежа в текстовый файл (TXT/CSV). Команды: ЭКСПТЧК / EXPPTS", "exppts"),
                ButtonSpec.Break,
                S("Импорт SDR33", "IMPSDR", "Импорт точек из журнала тахеометра Sokkia SDR33. Команды: ИМПSDR / IMPSDR", "impsdr"),
                S("Экспорт SDR33", "EXPSDR", "Экспорт углов поворота 2D/3D-полилиний в файл тахеометра SDR33, код точки - из имени слоя. Команды: EXPSDR, ЭКСПSDR", "expsdr"),
                ButtonSpec.Break,
                S("Импорт LandXML", "IMPXML", "Загрузка TIN-поверхности из файла LandXML (Civil 3D, Credo, Trimble). Команды: ИМПXML / IMPXML", "impxml"),
                S("Экспорт LandXML", "EXPXML", "Выгрузка наших поверхностей в LandXML - Civil 3D читает их командой _LANDXMLIN. Команды: ЭКСПXML / EXPXML", "expxml"),
                S("Программатор кодов", "MELRADEX_CODEPROGRAM", "Геодезист пишет, что будет снимать («10 свай, 24 колонны, плита») - программа предлагает коды v2: аспекты, число точек, слой, допуск. Карточка A4 для печати, CSV для Excel и таблица в чертёж. Команды: ПРОГРАММАТОРКОДОВ / CODEPROGRAM / MELRADEX_CODEPROGRAM", "codeprogram"),
                new ButtonSpec("Импорт по кодам", "MELRADEX_CODES", "Файл съёмки (SDR33 или TXT/CSV) - объекты строятся по кодам реестра v2: ЭЛЕМЕНТ + НОМЕР + .АСПЕКТ + РЕЖИМ (WLB1.V верх стены, PIL7.S свая после срезки, SH.T отметка щебня). Старые коды (WLBT, PILC, GRV, KD) работают через алиасы. Слои, геометрия и допуски - из реестра; проектные отметки - из журнала DWG. Ошибки и точки без кода - в слой 99_НЕРАСПОЗНАНО и в отчёт. Команды: ИМПОРТПОКОДАМ / IMPCODES, БИБЛИОТЕКАКОДОВ / CODELIB, СЛОВАРЬКОДОВ / GDCODES, ПРОГРАММАТОРКОДОВ / CODEPROGRAM", "impcodes"),
                new ButtonSpec("Автоматизация кодов", "АВТОМАТИЗАЦИЯКОДОВ", "Правила построения по базовым кодам: номер, отметка, подпись кода, точка и линия. Общее правило * действует на коды без точной настройки. Правила хранятся в DWG. Общая пользовательская база кодов редактируется на отдельной вкладке. Команды: АВТОМАТИЗАЦИЯКОДОВ / CODEAUTOMATION", "codeautomation"),
                new ButtonSpec("Пульт кодов", "CODEPANEL", "Единое окно настроек импорта по кодам: журнал и проектные отметки, правила вывода, общая база, суффиксы и расчёты. Сохраняет настройки и открывает импорт. Команды: ПУЛЬТКОДОВ / CODEPANEL / GDCODEPANEL", "codepanel")),

            new PanelSpec("Маркировка",
                new ButtonSpec("Коробки", "RSIZE", "Простановка размеров выносками для прямоугольных/квадратных полилиний. Команды: КОРОБКИ, RSIZE", "rsize"),
                new ButtonSpec("Участки", "PLMARK", "Разметка полилинии: номера вершин, выноски координат, таблица. Команды: УЧАСТКИ, PLMARK (обновить вручную: PLMARKREFRESH)", "plmark"),
                new ButtonSpec("Квартирография", "КВАРТИРОГРАФИЯ", "Подсчёт площадей квартир/помещений/МОП по схеме имён слоёв (этаж_номер-кв., этаж_номер-кв._название, ..._балкон x1/3, ..._лоджия x2/3).. Команды: КВАРТИРОГРАФИЯ, КВПЛОЩ, APARTMENTAREA", "apartments")),

            new PanelSpec("Фасады / Геоподгон",
                new ButtonSpec("Фасад", "DEVSCHEME", "Отклонение стены от вертикали. Фасад. Команды: ФАССТЕНА, ИСПСХЕМА, DEVSCHEME", "facade"),
                new ButtonSpec("Геоподгон", "GEOPODGON", "Геодезическая подгонометрия горизонтальных поверхностей: расстановка точек по контуру и полю (схема 1), по стенам - контур и вертикальность (схемы 2/3), размеры факт/проект с допуском (схема 4). Команды: GEOPODGON", "geopodgon")),

            new PanelSpec("Исполнительные схемы",
                S("Отклонения", "ОТКЛОНЕНИЯ", "Отклонения: окно настроек + что считать (точки, две оси, вертикальность) и слои проекта и съёмки; дальше всё считается само. Команды: ОТКЛОНЕНИЯ / DEVIATIONS", "devpts"),
                S("Отклонения свай", "PILEDEV", "SV - срезанная свая, SW - несрезанная. Укажите блок на слое проекта и точку на слое съёмки. По 3–4 новым точкам строится фактическая окружность; уже рассчитанные точки пропускаются. Проектный центр - окружность внутри блока, иначе точка вставки. Команды: ОТКЛСВАИ / PILEDEV", "devpts2"),
                S("Отклонения (плоскость)", "DEVPLANE", "Отклонения точек/полилиний от наклонной проектной плоскости, заданной 3 точками. Команды: DEVPLANE", "devplane"),
                ButtonSpec.Break,
                S("Обновить выноски", "ВЫНОСКИ_ВЕРТИКАЛЬНОСТИ", "Пересчитывает ближний конец выносок команды \"Вертикальность\" (VD_OTK) по текущему положению перемещённых меток - запускать после того, как метки подвинули руками (живого автообновления нет, только по этой команде). Команда: ВЫНОСКИ_ВЕРТИКАЛЬНОСТИ", "vdotk_leaders"),
                S("Размеры факт/проект", "DEVDIM", "Размеры факт/проект: размер дробью - проект над линией, факт под ней (по оси и точкам съёмки или по готовым проектным размерам). Команды: РАЗМЕРФАКТ / DEVDIM", "devdim"),
                S("Проверка ГОСТ", "MELRADEXGOSTCHECK", "Проверяет исполнительную схему в текущем пространстве. Оформление: рамка формата, основная надпись, стрелки (ГОСТ 2.307), шрифт (ГОСТ 2.304), подписи отклонений, согласование превышений, системы координат и высот (ГОСТ Р 51872). Достоверность: метки, изменённые после расчёта, сдвиг точек и меток, сверка точек с файлом съёмки. Команда: ПРОВЕРКАГОСТ / GOSTCHECK (MELRADEXGOSTCHECK)", "gostcheck"),
                ButtonSpec.Break,
                S("Редактор", "РЕДАКТОР_ВЕРТИКАЛЬНОСТИ", "Редактирует уже нарисованные метки панели \"Исполнительные схемы\" (Отклонения, Отклонения 2, Вертикальность, Высота) одну за другой: выбрали метку - открылось окно правки - применили - команда сама просит выбрать следующую, и так, пока не нажмёте Enter/Esc вместо выбора. Правится показанный текст, слой и цвет (допуск) - у Вертикальности \"с отметками\" ещё формат подписи и высота текста. Меняет то, что показано, без пересчёта от исходных точек замера. В подсказке выбора метки есть и слово \"Настройки\" - открывает общее окно настроек команд Исполнительных схем (единицы, слой/высота текста/допуск по каждой команде, формат подписи Вертикальности), не выходя из редактора. Команда: РЕДАКТОР_ВЕРТИКАЛЬНОСТИ", "vdotkedit"),
                new ButtonSpec("Раздвинуть отклонения (анкерные болты)", "РАССТАВИТЬ_ОТКЛОНЕНИЯ", "ТОЛЬКО для исполнительных схем анкерных болтов: раздвигает готовые метки отклонений. После запуска выберите метки на экране (Enter - все найденные). Правило: каждый блок двигается от своего болта: наружу 0.4*длина стрелки, в сторону оси (длина + 0.4*длина) против стрелки; блок остаётся в своём квадранте; высотные отметки - между стрелками. Внутри блоков ничего не меняется. Команда: РАССТАВИТЬ_ОТКЛОНЕНИЯ", "devpts2", true, true) { IconAssembly = typeof(TempSpreadCommands).Assembly }),

            new PanelSpec("Объёмы и разрезы",
                new ButtonSpec("Объёмы", "GEOVOL", "Панель управления TIN-поверхностями: построение по точкам, границы, видимость, расчёт объёма.", "geovol"),
                ButtonSpec.Break,
                S("Продольный профиль", "GEOPROFILE", "Продольный профиль (разрез) по TIN-поверхности вдоль указанной линии. Раздел 7 ГОСТ 21.701-2013. Команды: ПРОФИЛЬ, GEOPROFILE", "geoprofile"),
                SOff("Поперечный профиль", "GEOPROFCROSS", "Поперечный профиль земляного полотна - раздел 9.1 ГОСТ 21.701-2013 (в разработке, кнопка пока не подключена).", "profcross"),
                SOff("Профиль канавы", "GEOPROFDITCH", "Продольный профиль водоотводной канавы - раздел 8 ГОСТ 21.701-2013 (в разработке, кнопка пока не подключена).", "profditch"),
                SOff("Профиль конструкции", "GEOPROFSTRUCT", "Поперечный профиль конструкции земляного полотна и дорожной одежды - раздел 9.2 ГОСТ 21.701-2013 (в разработке, кнопка пока не подключена).", "profstruct")),

            new PanelSpec("Справка",
                S("Справка", "ZENROZOHELP", "Что делает каждая кнопка вкладки zenroZo и как ей пользоваться. Команды: СПРАВКА / ZENROZOHELP", "help")),
        };

        // Составители кнопок:
        //   S(text, command, tooltip, baseIcon)        компактная кнопка в ряду;
        //   I(text, command, tooltip, baseIcon)        компактная кнопка, только иконка;
        //   SOff(text, command, tooltip, baseIcon)     компактная выключенная кнопка.
        private static ButtonSpec S(string text, string command, string tooltip, string iconBaseName) =>
            new ButtonSpec(text, command, tooltip, iconBaseName, small: true, enabled: true, iconOnly: false);

        /// <summary>
        /// Same as S but with IconOnly, so the caption is hidden; the Черчение and Слои panels use
        /// it for compact rows of icons.
        /// </summary>
        private static ButtonSpec I(string text, string command, string tooltip, string iconBaseName) =>
            new ButtonSpec(text, command, tooltip, iconBaseName, small: true, enabled: true, iconOnly: true);

        /// <summary>
        /// A disabled button still passes the ribbon's profile filter and appears greyed out, but
        /// DescribeMenuButtons leaves it out.
        /// </summary>
        private static ButtonSpec SOff(string text, string command, string tooltip, string iconBaseName) =>
            new ButtonSpec(text, command, tooltip, iconBaseName, small: true, enabled: false, iconOnly: false);

        /// <summary>
        /// Все кнопки всех панелей (без разделителей строк).
        /// </summary>
        internal static IEnumerable<(string Section, string Label, string Command, string Tooltip)> DescribeButtons()
        {
            // Walks the merged panel list, so add-on buttons are included; unlike
            // DescribeMenuButtons, it keeps disabled buttons and ignores the build profile.
            foreach (PanelSpec panel in AllPanels())
            {
                foreach (ButtonSpec b in panel.Buttons)
                {
                    if (b.RowBreak) continue; // разделитель, не кнопка
                    yield return (panel.Title, b.Text, b.Command, b.Tooltip);
                }
            }
        }

        /// <summary>Пункты верхнего меню - только включённые кнопки команд текущего профиля (кнопки сторонних библиотек - всегда, как в ленте).</summary>
        internal static IEnumerable<(string Section, string Label, string Command, string Tooltip)> DescribeMenuButtons()
        {
            // A null set means no profile restriction, and the menu then lists every enabled
            // button; a button with an IconAssembly skips the lookup, the same rule BuildRibbon
            // applies.
            HashSet<string> enabledCommands = BuildProfile.LoadEnabledCommands();
            foreach (PanelSpec panel in AllPanels())
            {
                foreach (ButtonSpec b in panel.Buttons)
                {
                    // Example: for the Объёмы и разрезы panel this drops the break and the three
                    // SOff profile buttons, leaving Объёмы and Продольный профиль if the profile
                    // allows their commands.
                    if (b.RowBreak || !b.Enabled) continue;
                    if (b.IconAssembly == null && enabledCommands != null && !enabledCommands.Contains(b.Command)) continue;
                    yield return (panel.Title, b.Text, b.Command, b.Tooltip);
                }
            }
        }

        /// <summary>
        /// Базовые панели с добавками сторонних библиотек: кнопка идёт в панель с тем же заголовком
        /// после кнопки AfterText (без неё - в конец панели); новая панель вставляется перед «Справка».
        /// </summary>
        private static PanelSpec[] AllPanels()
        {
            // Works on a copy of BasePanels and copies the button array of each panel it touches,
            // so the static table stays unchanged and every call redoes the merge from scratch.
            // Entries are applied in the order listed, so an entry can target a panel that an
            // earlier entry created.
            List<PanelSpec> panels = BasePanels.ToList();
            foreach (zenroZoAddons.Entry e in zenroZoAddons.Entries)
            {
                // Add-on buttons are enabled and not icon-only; their IconAssembly is carried
                // over, so icons load from that assembly and, when it is set, the profile filter
                // is skipped.
                ButtonSpec spec = new ButtonSpec(e.Button.Text, e.Button.Command, e.Button.Tooltip,
                    e.Button.IconBaseName, e.Button.Small, enabled: true) { IconAssembly = e.IconAssembly };

                // Titles are compared with ordinary string equality, which is exact and
                // case-sensitive.
                int idx = panels.FindIndex(pp => pp.Title == e.PanelTitle);
                if (idx < 0)
                {
                    // Example: among the 11 base panels Справка is at index 10, so a panel with a
                    // new title is inserted at 10 and Справка moves to 11; without a Справка panel
                    // the new one would go last.
                    int help = panels.FindIndex(pp => pp.Title == "Справка");
                    panels.Insert(help < 0 ? panels.Count : help, new PanelSpec(e.PanelTitle, spec));
                    continue;
                }

                List<ButtonSpec> buttons = panels[idx].Buttons.ToList();
                // Example: an entry for Черчение with AfterText Точка finds Точка at index 4 and
                // inserts at 5, just before the first row break; a null or unmatched AfterText
                // appends the button after 3D смещение, the last item.
                int after = e.AfterText == null ? -1 : buttons.FindIndex(b => !b.RowBreak && b.Text == e.AfterText);
                buttons.Insert(after < 0 ? buttons.Count : after + 1, spec);
                // PanelSpec is a struct held by value in the list, so the panel is replaced by a
                // new one instead of being edited in place.
                panels[idx] = new PanelSpec(panels[idx].Title, buttons.ToArray());
            }
            return panels.ToArray();
        }

        /// <summary>
        /// Expects ComponentManager.Ribbon to be non-null, and each caller in this class checks
        /// that first. Every build recreates the whole tab from AllPanels and reads the profile
        /// again, then applies the theme icons.
        /// </summary>
        private void BuildRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;

            RibbonTab tab = ribbon.FindTab(TabId);
            if (tab != null)
            {
                // The old tab is removed by Id, so a rebuild never leaves two zenroZo tabs. TabId
                // must stay the same for this to work.
                ribbon.Tabs.Remove(tab);
            }
            // Cleared together with the removal of the old tab, so _iconSets holds only the
            // buttons that CreateButton adds for the new tab.
            _iconSets.Clear();

            RibbonTab ownTab = new RibbonTab { Id = TabId, Title = TabTitle, Name = TabTitle };
            ribbon.Tabs.Add(ownTab);

            HashSet<string> enabledCommands = BuildProfile.LoadEnabledCommands(); // кнопки - только команды текущего профиля
            // Кнопки сторонних библиотек проверку по профилю минуют
            foreach (PanelSpec panel in AllPanels())
            {
                // Keeps row breaks so the layout survives, plus add-on buttons and any button
                // whose command is in the profile (all of them when the set is null). Example:
                // without MELRADEXCARD and MELRADEXSTAMP, Оформление becomes [Break, Текстовый
                // калькулятор], and the leading break is skipped below because no row exists yet.
                ButtonSpec[] buttons = panel.Buttons.Where(b => b.RowBreak || b.IconAssembly != null || enabledCommands == null || enabledCommands.Contains(b.Command)).ToArray();
                // Панель без кнопок не строится
                if (!buttons.Any(b => !b.RowBreak)) continue;
                // Разделители в конце панели отбрасываются
                int lastB = Array.FindLastIndex(buttons, b => !b.RowBreak);
                // Example: a filtered list [A, Break, Break] has lastB = 0, so only [A] is kept
                // and the row panel does not end on an empty line.
                if (lastB >= 0 && lastB < buttons.Length - 1)
                    buttons = buttons.Take(lastB + 1).ToArray();

                RibbonPanelSource source = AddPanel(ownTab, panel.Title);
                // Small buttons that follow each other share one RibbonRowPanel; a large button
                // resets this to null, so the next small button opens a new row panel placed after
                // it.
                RibbonRowPanel currentRow = null;

                foreach (ButtonSpec spec in buttons)
                {
                    // A failure while creating one button is reported and the loop moves on to the
                    // next spec, so the panel is still built, just with fewer items.
                    try
                    {
                        if (spec.RowBreak)
                        {
                            // Разделитель строки: не дублируем и не ставим в начало ряда
                            if (currentRow != null && currentRow.Items.Count > 0 &&
                                !(currentRow.Items[currentRow.Items.Count - 1] is RibbonRowBreak))
                                currentRow.Items.Add(new RibbonRowBreak());
                            continue;
                        }

                        RibbonButton button = CreateButton(spec.Text, spec.Command, spec.Tooltip, spec.IconBaseName, spec.Small, spec.Enabled, spec.IconOnly, spec.IconAssembly);
                        if (spec.Small)
                        {
                            if (currentRow == null)
                            {
                                currentRow = new RibbonRowPanel();
                                source.Items.Add(currentRow);
                            }
                            currentRow.Items.Add(button);
                        }
                        else
                        {
                            currentRow = null;
                            source.Items.Add(button);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Битая кнопка не убивает остальную ленту: пишем в командную строку и идем дальше
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                            .WriteMessage($"\n[zenroZo] Не удалось создать кнопку \"{spec.Text}\" ({spec.Command}): {ex.Message}");
                    }
                }
            }

            // CreateButton set the light images; this call loads the images for the active theme,
            // which in the dark theme replaces them.
            ApplyIconsForCurrentTheme();
            // Selecting the tab here brings it to the front on every build, including rebuilds
            // after a workspace switch.
            ribbon.ActiveTab = ownTab;
        }

        /// <summary>
        /// The RibbonPanel is added to the tab at once, and the caller then fills the Items of the
        /// returned source.
        /// </summary>
        private RibbonPanelSource AddPanel(RibbonTab tab, string title)
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = title };
            RibbonPanel panel = new RibbonPanel { Source = source };
            tab.Panels.Add(panel);
            return source;
        }

        /// <summary>
        /// Derives four resource file names from the base name: circle2p gives circle2p_16.png,
        /// circle2p_16_dark.png, circle2p_32.png and circle2p_32_dark.png. The button starts with
        /// the light pair and is registered in _iconSets so that ApplyIconsForCurrentTheme can
        /// switch it later.
        /// </summary>
        private RibbonButton CreateButton(string text, string command, string tooltip, string iconBaseName, bool small = false, bool enabled = true, bool iconOnly = false, Assembly iconAssembly = null)
        {
            string smallLight = iconBaseName + "_16.png";
            string smallDark = iconBaseName + "_16_dark.png";
            string largeLight = iconBaseName + "_32.png";
            string largeDark = iconBaseName + "_32_dark.png";

            // CommandParameter holds the command with two U+0003 characters in front, the ^C^C
            // prefix AutoCAD macros use to cancel a running command, and a trailing space that
            // ends the command name as Enter would.
            RibbonButton button = new RibbonButton
            {
                Text = text,
                ShowText = !iconOnly,
                ShowImage = true,
                // Мелкая кнопка - в ряд; крупная стоит в панели отдельно
                Size = small ? RibbonItemSize.Standard : RibbonItemSize.Large,
                Orientation = small ? Orientation.Horizontal : Orientation.Vertical,
                ToolTip = new RibbonToolTip { Title = text, Content = tooltip },
                Image = TryLoadEmbeddedIcon(smallLight, iconAssembly),
                LargeImage = TryLoadEmbeddedIcon(largeLight, iconAssembly),
                CommandParameter = "\u0003\u0003" + command + " ",
                CommandHandler = new RibbonCommandHandler(),
                IsEnabled = enabled
            };

            // Each button adds one entry here, and only the Clear at the start of BuildRibbon
            // removes them.
            _iconSets.Add(new ButtonIconSet
            {
                Button = button,
                SmallLight = smallLight,
                SmallDark = smallDark,
                LargeLight = largeLight,
                LargeDark = largeDark,
                IconAssembly = iconAssembly
            });

            return button;
        }

        /// <summary>
        /// Finds the resource by suffix instead of by exact name, so an Icons folder under any
        /// namespace matches and case is ignored; for line_16.png, the first manifest name ending
        /// in .Icons.line_16.png wins. If none matches, it falls back to the assembly name plus the
        /// suffix, which then gives a null stream and the exception below.
        /// </summary>
        private static BitmapImage LoadEmbeddedIcon(string resourceFileName, Assembly asm = null)
        {
            // По умолчанию - своя сборка; для сторонней библиотеки - её сборка (ресурсы Icons).
            asm = asm ?? Assembly.GetExecutingAssembly();
            string suffix = ".Icons." + resourceFileName;
            string resourceName = asm.GetManifestResourceNames()
                                     .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                                  ?? asm.GetName().Name + suffix;

            using (System.IO.Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new InvalidOperationException("Ресурс иконки не найден: " + resourceName);
                // Because of OnLoad, EndInit decodes the whole stream, so the using block can
                // dispose it right after the image is built.
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad; // поток читается сразу – держать его открытым больше нет смысла
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze(); // Замороженный образ можно использовать из любого потока
                return bmp;
            }
        }

        // Нет иконки - кнопка рисуется без неё, в командную строку пишется сообщение,
        // остальная лента строится дальше.
        private static BitmapImage TryLoadEmbeddedIcon(string resourceFileName, Assembly asm = null)
        {
            // Any exception, from a missing resource to a PNG that cannot be decoded, becomes a
            // command-line message and a null image; with no active document the message is
            // skipped.
            try
            {
                return LoadEmbeddedIcon(resourceFileName, asm);
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"\n[zenroZo] Не удалось загрузить иконку \"{resourceFileName}\": {ex.Message}");
                return null;
            }
        }
    }
}
