/*
 * Registers AutoCAD commands, each under one to three names, and the palette that fronts them.
 * Most command methods pass a work routine and a label to SafeRun, which catches any exception and
 * reports it on the command line and in an error dialog. The volume, cartogram and zero-work-line
 * commands first call NeedTwoSurfaces, which counts the drawing's top-level surfaces. The palette
 * and its panel live in the static fields _paletteSet and _panel, which EnsurePalette creates once
 * and DisposePalette clears. Panel button events call RunCommand, which sends a command name to
 * the active document, so a palette click and a typed command run the same code. Many commands
 * read the panel's selected surface, boundary or cartogram name, which is null while no panel
 * exists.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using zenroZo.Ui;

namespace ZenroZo.GeoVol
{
    public partial class GeoVolCommands
    {
        /// <summary>
        /// Prompts the user to pick objects on screen, with a filter that lets only lightweight
        /// polylines, lines and old-style polylines into the selection. Any status other than OK,
        /// such as a cancelled prompt, returns null, and the caller treats that as "nothing to do".
        /// </summary>
        private static ObjectId[]? CollectCurveIdsByScreen(Editor ed)
        {
            // The "<OR" and "OR>" operators bracket the three DxfCode.Start tests, which match the
            // entity type name, so an entity passes if it matches any one of them. POLYLINE is the
            // old-style polyline entity, which covers the 3D polylines named in the prompt.
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Operator, "<OR"),
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                new TypedValue((int)DxfCode.Start, "LINE"),
                new TypedValue((int)DxfCode.Start, "POLYLINE"),
                new TypedValue((int)DxfCode.Operator, "OR>")
            });
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nВыберите линии границ (LWPOLYLINE/LINE/3D-полилиния): "
            };
            var res = ed.GetSelection(opts, filter);
            return res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : null;
        }

        /// <summary>
        /// Collects curves without a window prompt: the user picks layers through PickLayers, and
        /// then SelectAll scans the whole drawing. It returns null when no layer is picked or when
        /// the scan fails to return OK.
        /// </summary>
        private static ObjectId[]? CollectCurveIdsByLayer(Editor ed, Database db)
        {
            var layers = PickLayers(db);
            // Both a cancelled pick (null) and an empty pick stop here, before any filter is
            // built, so SelectAll never runs without a layer condition.
            if (layers == null || layers.Count == 0) return null;
            // The type group comes first. The layer condition appended after it sits at the top
            // level of the filter, where separate conditions must all hold, so an entity must
            // match both a type and a layer.
            var filterList = new List<TypedValue>
            {
                new TypedValue((int)DxfCode.Operator, "<OR"),
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                new TypedValue((int)DxfCode.Start, "LINE"),
                new TypedValue((int)DxfCode.Start, "POLYLINE"),
                new TypedValue((int)DxfCode.Operator, "OR>")
            };
            // One layer needs only a single LayerName pair. For two layers A and B the else branch
            // appends "<OR", LayerName A, LayerName B, "OR>", so an entity on either layer
            // matches.
            if (layers.Count == 1)
            {
                filterList.Add(new TypedValue((int)DxfCode.LayerName, layers[0]));
            }
            else
            {
                filterList.Add(new TypedValue((int)DxfCode.Operator, "<OR"));
                foreach (var ly in layers)
                {
                    filterList.Add(new TypedValue((int)DxfCode.LayerName, ly));
                }

                filterList.Add(new TypedValue((int)DxfCode.Operator, "OR>"));
            }

            var filter = new SelectionFilter(filterList.ToArray());
            // SelectAll does not prompt. Any non-OK status is reported as "nothing found" and null
            // is returned, so the caller sees the same result as a cancelled pick.
            var res = ed.SelectAll(filter);
            if (res.Status != PromptStatus.OK)
            {
                WriteLine("[GEOVOL] На выбранных слоях не найдено ни одной LWPOLYLINE/LINE.");
                return null;
            }

            return res.Value.GetObjectIds();
        }


        /// <summary>
        /// Opens the palette directly rather than through SafeRun, because OpenPalette has its own
        /// try/catch and error dialog.
        /// </summary>
        [CommandMethod("GEOVOL")]
        [CommandMethod("ОБЪЕМЫ")]
        [CommandMethod("VOLUMES")]
        public void ShowGeoVolPalette() => OpenPalette();


        [CommandMethod("ПОМОЩНИКОБЪЕМОВ")]
        [CommandMethod("GEOVOLHELPER")]
        public void CmdToggleHelper()
        {
            // The new value is the inverse of the static HelperEnabled flag. With a live panel it
            // is applied through the panel's SetHelperEnabled. Without one, only the static flag
            // is written.
            bool newValue = !GeoVolPanel.HelperEnabled;

            if (_panel != null)
            {
                _panel.SetHelperEnabled(newValue);
            }
            else
            {
                GeoVolPanel.HelperEnabled = newValue;
            }

            // The null-conditional skips the message when no document is active, but the flag has
            // already changed by then.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\nПомощник в палитре «Объёмы» " + (newValue ? "включён." : "выключен."));
        }

        /// <summary>
        /// A diagnostic command that runs outside SafeRun. It writes to the command line and shows
        /// a dialog, both including the text returned by GeoVolIcons.DescribeSearch.
        /// </summary>
        [CommandMethod("GEOVOLPING")]
        public void Ping()
        {
            string iconInfo = GeoVolIcons.DescribeSearch();
            WriteLine("GEOVOL: сборка загружена, команды зарегистрированы, дошли досюда без ошибок.");
            WriteLine(iconInfo);
            var dlgText = "GEOVOL: сборка загружена и команда GEOVOLPING отработала без ошибок.\n\n" +
                    "Если это окно видно — DLL и NETLOAD в порядке, проблема (если она есть) — в самой палитре/ленте.\n\n" + iconInfo;
            GeoMessage.Info(dlgText);
        }

        /// <summary>
        /// From here on, most commands are one-line wrappers. The first SafeRun argument is only
        /// the label shown in error messages.
        /// </summary>
        [CommandMethod("GEOVOLBUILD")]
        [CommandMethod("ПОСТРОИТЬПОВЕРХНОСТЬ")]
        [CommandMethod("BUILDSURFACE")]
        public void CmdBuildSurface()
            => SafeRun("Построить поверхность", BuildSurfaceInteractive);
        [CommandMethod("GEOVOLBUILDSLOPE")]
        [CommandMethod("ПОВЕРХНОСТЬПОЛИНИЯМ")]
        [CommandMethod("SURFACEBYLINES")]
        public void CmdBuildSlopeSurface()
        => SafeRun("Поверхность по откосу (2 линии)", BuildSlopeSurfaceFromLinesInteractive);

        [CommandMethod("GEOVOLSLOPETOELEV")]
        [CommandMethod("ОТКОСДООТМЕТКИ")]
        [CommandMethod("SLOPETOELEVATION")]
        public void CmdSlopeToElevation()
            => SafeRun("Откос до отметки...", BuildSlopeToElevationInteractive);

        [CommandMethod("GEOVOLDAYLIGHT")]
        [CommandMethod("ОТКОСДОПОВЕРХНОСТИ")]
        [CommandMethod("SLOPETOSURFACE")]
        public void CmdDaylightToSurface()
            => SafeRun("Подлить до поверхности...", BuildDaylightToSurfaceInteractive);

        /// <summary>
        /// The lambda reads _panel?.SelectedSurfaceName when SafeRun calls it, which happens right
        /// away. The routine therefore gets the current palette selection, or null if the palette
        /// was never opened or has been disposed.
        /// </summary>
        [CommandMethod("GEOVOLEXTENDDAYLIGHT")]
        [CommandMethod("ПРОДЛИТЬОТКОС")]
        [CommandMethod("EXTENDSLOPE")]
        public void CmdExtendSurfaceToDaylight()
            => SafeRun("Продлить/укоротить до другой поверхности...",
                () => ExtendSurfaceToDaylightInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLADDPOINTS")]
        [CommandMethod("ДОБАВИТЬТОЧКИ")]
        [CommandMethod("ADDSURFPOINTS")]
        public void CmdAddPoints()
            => SafeRun("Добавить точки...", () => AddPointsInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLDELPOINT")]
        [CommandMethod("УДАЛИТЬТОЧКУ")]
        [CommandMethod("REMOVESURFPOINT")]
        public void CmdDeletePoint()
            => SafeRun("Удалить точку...", () => DeletePointInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLMOVEPOINT")]
        [CommandMethod("ПЕРЕМЕСТИТЬТОЧКУ")]
        [CommandMethod("MOVESURFPOINT")]
        public void CmdMovePoint()
            => SafeRun("Переместить точку...", () => MovePointInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLDELSURF")]
        [CommandMethod("УДАЛИТЬПОВЕРХНОСТЬ")]
        [CommandMethod("DELETESURFACE")]
        public void CmdDeleteSurface()
            => SafeRun("Удалить (поверхность)", () => DeleteSurfaceInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLFLIPEDGE")]
        [CommandMethod("ПОВЕРНУТЬРЕБРО")]
        [CommandMethod("FLIPEDGE")]
        public void CmdFlipEdge()
            => SafeRun("Перевернуть ребро", () => FlipEdgeInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLDELEDGE")]
        [CommandMethod("УДАЛИТЬРЕБРО")]
        [CommandMethod("DELETEEDGE")]
        public void CmdDeleteEdge()
            => SafeRun("Удалить ребро", () => DeleteEdgeInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLDRAWEDGE")]
        [CommandMethod("ДОРИСОВАТЬРЕБРО")]
        [CommandMethod("DRAWEDGE")]
        public void CmdDrawEdge()
            => SafeRun("Дорисовать ребро", () => DrawEdgeInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLRENAME")]
        [CommandMethod("ПЕРЕИМЕНОВАТЬПОВЕРХНОСТЬ")]
        [CommandMethod("RENAMESURFACE")]
        public void CmdRenameSurface()
            => SafeRun("Переименовать...", () => RenameSurfaceInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLTRIANGLES")]
        [CommandMethod("ТРИАНГУЛЯЦИЯ")]
        [CommandMethod("TRIANGULATION")]
        public void CmdToggleTriangles()
            => SafeRun("Триангуляция", () => ToggleTrianglesInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLBOUNDCREATE")]
        [CommandMethod("СОЗДАТЬГРАНИЦУ")]
        [CommandMethod("CREATEBOUNDARY")]
        public void CmdCreateBoundary()
            => SafeRun("Создать границу по объекту", CreateBoundaryInteractive);

        [CommandMethod("GEOVOLBOUNDADD")]
        [CommandMethod("ДОБАВИТЬГРАНИЦУ")]
        [CommandMethod("ADDBOUNDARY")]
        public void CmdAddBoundary()
            => SafeRun("Добавить границу", () => AddBoundaryInteractive(_panel?.SelectedSurfaceName));

        /// <summary>
        /// Unlike its neighbours, this command passes the panel's selected boundary name, not the
        /// selected surface name.
        /// </summary>
        [CommandMethod("GEOVOLBOUNDDEL")]
        [CommandMethod("УДАЛИТЬГРАНИЦУ")]
        [CommandMethod("DELETEBOUNDARY")]
        public void CmdDeleteBoundary()
            => SafeRun("Удалить границу", () => DeleteBoundaryInteractive(_panel?.SelectedBoundaryName));

        [CommandMethod("GEOVOLVISIBILITY")]
        [CommandMethod("ВИДИМОСТЬПОВЕРХНОСТИ")]
        [CommandMethod("SURFACEVISIBILITY")]
        public void CmdVisibility()
            => SafeRun("Видимость поверхности...", () => SetSurfaceVisibilityInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLMERGE")]
        [CommandMethod("ОБЪЕДИНИТЬПОВЕРХНОСТИ")]
        [CommandMethod("MERGESURFACES")]
        public void CmdMergeSurfaces()
            => SafeRun("Объединить поверхности...", () => MergeSurfacesInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLCOPYSURF")]
        [CommandMethod("КОПИРОВАТЬПОВЕРХНОСТЬ")]
        [CommandMethod("COPYSURFACE")]
        public void CmdCopySurface()
            => SafeRun("Копировать поверхность...", () => CopySurfaceInteractive(_panel?.SelectedSurfaceName));

        [CommandMethod("GEOVOLVOLUME")]
        [CommandMethod("РАССЧИТАТЬОБЪЕМ")]
        [CommandMethod("CALCVOLUME")]
        public void CmdCalculateVolume()
        {
            // The guard runs outside SafeRun, which is acceptable because NeedTwoSurfaces catches
            // its own exceptions. When the guard returns false it has already shown its
            // explanation, and the command does nothing more.
            if (NeedTwoSurfaces("расчёта объёма"))
                SafeRun("Рассчитать объём...", () => CalculateVolumeInteractive(_panel?.SelectedSurfaceName));
        }

        /// <summary>
        /// Объём и картограмма считаются между ДВУМЯ поверхностями. Без второй команда
        /// покажет сухой «Нет второй поверхности!» - вместо этого объясняем, что и как именно строить.
        /// </summary>
        private static bool NeedTwoSurfaces(string what)
        {
            // Returns true when the caller should go ahead. With no active document it returns
            // false and shows no message. When the count cannot be made it returns true. When
            // fewer than two surfaces exist it shows guidance and returns false.
            int n = 0;
            try
            {
                Database? db = Application.DocumentManager.MdiActiveDocument?.Database;
                if (db == null) return false;
                // The transaction is used only to read the surface list. Committing afterwards
                // simply ends it normally.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    n = SurfaceRegistry.ListTopLevelSurfaceNames(tr, db).Count;
                    tr.Commit();
                }
            }
            catch
            {
                return true;  // если не смогли посчитать - пусть сама команда расскажет
            }

            // Two or more surfaces are enough here. The check does not look at which surfaces the
            // command will later use.
            if (n >= 2) return true;

            // Only n of 0 or 1 reaches this point. For example, with n = 1 the dialog reports "1"
            // and tells the user to build the second surface, while n = 0 gets the instructions
            // for building the first one.
            GeoMessage.Info(
                $"Для {what} нужны минимум две поверхности: существующий рельеф и проект (или две съёмки - «было» и «стало»).\n\n" +
                $"Сейчас в чертеже поверхностей: {n}.\n\n" +
                (n == 0
                    ? "Постройте первую: выделите точки с отметками (Z) и нажмите «Построить поверхность». " +
                      "Затем задайте границу работ и постройте вторую поверхность."
                    : "Постройте вторую: «Построить поверхность» по точкам проекта или повторной съёмки " +
                      "(или «Построить по 2 линиям»).") +
                "\n\nПошагово - в палитре «Объёмы», блок «Что хотите сделать?».");
            return false;
        }

        [CommandMethod("GEOVOLMIDSURFACE")]
        [CommandMethod("СРЕДНЯЯПОВЕРХНОСТЬ")]
        [CommandMethod("MIDSURFACE")]
        public void CmdBuildMidSurface()
            => SafeRun("Средняя поверхность объёма...", BuildMidSurfaceInteractive);

        [CommandMethod("GEOVOLKARTOGRAMMA")]
        [CommandMethod("КАРТОГРАММА")]
        [CommandMethod("CARTOGRAM")]
        public void CmdGradingCartogram()
        {
            // Same guard pattern as the volume command. The cartogram routine takes no selected
            // name.
            if (NeedTwoSurfaces("картограммы"))
                SafeRun("Картограмма земляных масс...", () => BuildGradingCartogramInteractive());
        }

        [CommandMethod("GEOVOLNULEVAYA")]
        [CommandMethod("ЛИНИЯНУЛЕВЫХРАБОТ")]
        [CommandMethod("ZEROWORKLINE")]
        public void CmdZeroWorkLine()
        {
            if (NeedTwoSurfaces("линии нулевых работ"))
                SafeRun("Линия нулевых работ...", BuildZeroWorkLineInteractive);
        }

        [CommandMethod("GEOVOLCONTOURS")]
        [CommandMethod("ГОРИЗОНТАЛИ")]
        [CommandMethod("CONTOURS")]
        public void CmdContours()
            => SafeRun("Горизонтали...", BuildContoursInteractive);

        /// <summary>
        /// This auto variant is registered under two names only, with no English alias.
        /// </summary>
        [CommandMethod("GEOVOLCONTOURSAUTO")]
        [CommandMethod("ГОРИЗОНТАЛИАВТО")]
        public void CmdContoursAuto()
            => SafeRun("Горизонтали (авто)", BuildContoursAuto);

        [CommandMethod("GEOVOLDELKARTOGRAMMA")]
        [CommandMethod("УДАЛИТЬКАРТОГРАММУ")]
        [CommandMethod("DELETECARTOGRAM")]
        public void CmdDeleteCartogram()
            => SafeRun("Удалить (картограмма)", () => DeleteCartogramInteractive(_panel?.SelectedCartogramName));

        [CommandMethod("GEOVOLUNLOAD")]
        public void CmdUnload()
        {
            // Cleanup runs only if a current extension application instance exists. The messages
            // below are shown either way.
            GeoVolExtensionApplication.Current?.Cleanup();

            // The text is flattened for the command line by replacing "\n\n" before "\n". In that
            // order a paragraph break such as "a\n\nb" becomes "a b" instead of "a  b" with two
            // spaces.
            WriteLine("[GEOVOL] " + ("Плагин освободил свои ресурсы (палитра закрыта, кнопка ленты убрана, " +
                "подписки на события сняты).\n\n" +
                "В AutoCAD нет команды NETUNLOAD — сборку .NET нельзя выгрузить из процесса без закрытия AutoCAD " +
                "(ограничение .NET Framework, не наше). Дальше:\n" +
                "1) Закройте AutoCAD полностью.\n" +
                "2) Пересоберите DLL.\n" +
                "3) Откройте AutoCAD и выполните NETLOAD заново.").Replace("\n\n", " ").Replace("\n", " "));

            // The dialog repeats the same text with its line breaks kept.
            GeoMessage.Info("Плагин освободил свои ресурсы (палитра закрыта, кнопка ленты убрана, подписки на события сняты).\n\n" +
                "В AutoCAD нет команды NETUNLOAD — сборку .NET нельзя выгрузить из процесса без закрытия AutoCAD (ограничение .NET Framework, не наше). Дальше:\n" +
                "1) Закройте AutoCAD полностью.\n" +
                "2) Пересоберите DLL.\n" +
                "3) Откройте AutoCAD и выполните NETLOAD заново.");
        }

        // ---- palette ----
        public static void OpenPalette()
        {
            // Order matters: EnsurePalette guarantees _paletteSet is non-null (hence the "!"), the
            // set is then shown, and only afterwards are the draw order backfilled and the surface
            // list refreshed. Any failure in these steps is reported with the full exception text
            // and is not rethrown.
            try
            {
                EnsurePalette();
                _paletteSet!.Visible = true;
                BackfillDrawOrder();
                RefreshSurfaceList();
            }
            catch (System.Exception ex)
            {
                string txt = ex.ToString();
                WriteLine("[GEOVOL] ОШИБКА при открытии палитры:\n" + txt);
                GeoMessage.Error("Не удалось открыть палитру «Объёмы».\n\n" +
                                "Текст ошибки (скопируйте и пришлите как есть):\n\n" + txt);
            }
        }

        /// <summary>
        /// Lazy, one-time creation: once _paletteSet exists the method returns at once, so the
        /// panel is built and its handlers are hooked only once per palette lifetime.
        /// </summary>
        private static void EnsurePalette()
        {
            if (_paletteSet != null) return;

            _panel = new GeoVolPanel();
            // Handlers are attached before the panel is added to the palette set, so they are
            // already in place when the panel is first shown.
            HookStubHandlers(_panel);

            // AutoCAD uses the palette set GUID to keep the palette's saved layout between
            // sessions. The size and location set here are starting values, and the minimum size
            // stops the user shrinking the palette below 300 by 480.
            _paletteSet = new PaletteSet("Объёмы", PaletteGuid)
            {
                Style = PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton
                      | PaletteSetStyles.ShowPropertiesMenu,
                MinimumSize = new System.Drawing.Size(300, 480),
                DockEnabled = DockSides.Left | DockSides.Right,
                Size = new System.Drawing.Size(340, 640),
                Location = new System.Drawing.Point(200, 200)
            };
            _paletteSet.AddVisual("Объёмы", _panel);
        }

        /// <summary>
        /// Clears both static fields after disposing the set. The next OpenPalette then builds a
        /// fresh panel with freshly hooked handlers, and until then every "_panel?." read in the
        /// commands yields null.
        /// </summary>
        internal static void DisposePalette()
        {
            _paletteSet?.Dispose();
            _paletteSet = null;
            _panel = null;
        }

        /// <summary>
        /// Каждая заглушка ОБЯЗАНА писать в командную строку, иначе кнопка в палитре выглядит
        /// как мёртвая - пользователь не знает, сработало ли нажатие.
        /// </summary>
        private static void HookStubHandlers(GeoVolPanel panel)
        {
            // Each command name is sent as typed text, so it must match a registered command name
            // exactly. Otherwise the command line rejects it as an unknown command.
            panel.BuildSurfaceRequested += (_, _) => RunCommand("GEOVOLBUILD");
            panel.BuildSlopeSurfaceRequested += (_, _) => RunCommand("GEOVOLBUILDSLOPE");
            // Only these three line actions go to Stub, which reports the click on the command
            // line instead of running anything.
            panel.AddLineRequested += (_, _) => Stub("Добавить линию");
            panel.MoveLineRequested += (_, _) => Stub("Переместить линию");
            panel.DeleteLineRequested += (_, _) => Stub("Удалить линию");
            panel.SlopeToElevationRequested += (_, _) => RunCommand("GEOVOLSLOPETOELEV");
            panel.DaylightToSurfaceRequested += (_, _) => RunCommand("GEOVOLDAYLIGHT");
            panel.ExtendSurfaceToDaylightRequested += (_, _) => RunCommand("GEOVOLEXTENDDAYLIGHT");
            panel.AddPointsRequested += (_, _) => RunCommand("GEOVOLADDPOINTS");
            panel.DeletePointRequested += (_, _) => RunCommand("GEOVOLDELPOINT");
            panel.MovePointRequested += (_, _) => RunCommand("GEOVOLMOVEPOINT");
            panel.BoundaryFromObjectRequested += (_, _) => RunCommand("GEOVOLBOUNDCREATE");
            panel.AddBoundaryRequested += (_, _) => RunCommand("GEOVOLBOUNDADD");
            panel.DeleteBoundaryRequested += (_, _) => RunCommand("GEOVOLBOUNDDEL");
            panel.FlipEdgeRequested += (_, _) => RunCommand("GEOVOLFLIPEDGE");
            panel.DeleteEdgeRequested += (_, _) => RunCommand("GEOVOLDELEDGE");
            panel.DrawEdgeRequested += (_, _) => RunCommand("GEOVOLDRAWEDGE");
            panel.RenameSurfaceRequested += (_, _) => RunCommand("GEOVOLRENAME");
            panel.DeleteSurfaceRequested += (_, _) => RunCommand("GEOVOLDELSURF");
            panel.ToggleVisibilityRequested += (_, _) => RunCommand("GEOVOLVISIBILITY");
            panel.MergeSurfacesRequested += (_, _) => RunCommand("GEOVOLMERGE");
            panel.CopySurfaceRequested += (_, _) => RunCommand("GEOVOLCOPYSURF");
            // The checkbox events carry the item name and its new state and run at once inside
            // SafeRun, not through the command line, so no cancel is sent before them.
            panel.SurfaceQuickVisibilityChanged += (name, visible) =>
                SafeRun("Видимость поверхности (флажок)", () => SetSurfaceQuickVisibility(name, visible));
            panel.BoundaryQuickVisibilityChanged += (name, visible) =>
                SafeRun("Видимость границы (флажок)", () => SetBoundaryQuickVisibility(name, visible));
            panel.ShowTrianglesRequested += (_, _) => RunCommand("GEOVOLTRIANGLES");
            panel.ContoursRequested += (_, _) => RunCommand("GEOVOLCONTOURS");
            panel.CrossProfileRequested += (_, _) => RunCommand("GEOCROSS");
            panel.SlopeTicksRequested += (_, _) => RunCommand("GEOVOLSLOPETICKS");
            panel.FillHolesRequested += (_, _) => RunCommand("GEOVOLFILLHOLES");
            panel.SurfaceFromFacesRequested += (_, _) => RunCommand("GEOVOLSURFFROMFACES");
            panel.CalculateVolumeRequested += (_, _) => RunCommand("GEOVOLVOLUME");
            panel.BuildMidSurfaceRequested += (_, _) => RunCommand("GEOVOLMIDSURFACE");
            panel.BuildProfileRequested += (_, _) => RunCommand("GEOPROFILE");
            panel.GradingCartogramRequested += (_, _) => RunCommand("GEOVOLKARTOGRAMMA");
            panel.ZeroWorkLineRequested += (_, _) => RunCommand("GEOVOLNULEVAYA");
            panel.DeleteCartogramRequested += (_, _) => RunCommand("GEOVOLDELKARTOGRAMMA");
            panel.UnloadPluginRequested += (_, _) => RunCommand("GEOVOLUNLOAD");
        }

        /// <summary>
        /// The tail shows the selected surface name, or says that none is selected, including when
        /// no panel exists.
        /// </summary>
        private static void Stub(string action)
        {
            string? surf = _panel?.SelectedSurfaceName;
            string tail = surf != null ? $" (выбрана поверхность: {surf})" : " (поверхность не выбрана)";
            WriteLine($"[GEOVOL] «{action}» — логика ещё не подключена{tail}.");
        }

        /// <summary>
        /// Отправляет реальную команду в командную строку. Сначала отмена, чтобы не встретиться
        /// с уже запущенной командой, которая ждёт выбора.
        /// </summary>
        private static void RunCommand(string commandName)
        {
            // With no active document the request is dropped and nothing is reported.
            Autodesk.AutoCAD.ApplicationServices.Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The trailing space ends the typed input the way Enter would, so the command starts.
            // The last argument turns off echoing of the sent text. The string is queued and runs
            // after the current event handler returns.
            doc.SendStringToExecute("\x03\x03" + commandName + " ", true, false, false);
        }

        /// <summary>
        /// The single error boundary for the command wrappers. Every exception from body is caught,
        /// written in full to the command line and shown in an error dialog, and never rethrown, so
        /// a failing routine does not propagate into AutoCAD.
        /// </summary>
        private static void SafeRun(string action, Action body)
        {
            try
            {
                body();
            }
            catch (System.Exception ex)
            {
                string txt = ex.ToString();
                WriteLine($"[GEOVOL] ОШИБКА в «{action}»:\n{txt}");
                GeoMessage.Error($"Ошибка при выполнении «{action}».\n\n" +
                                "Текст ошибки (скопируйте и пришлите как есть):\n\n" + txt);
            }
        }

        /// <summary>
        /// The leading "\n" starts each message on its own command-line row. With no active
        /// document the message is silently dropped.
        /// </summary>
        private static void WriteLine(string message)
        {
            Editor? ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            ed.WriteMessage("\n" + message);
        }
    }
}
