/*
 * Tests the plug-in's life in the host. It checks the start messages, the ribbon tab and its
 * panels, the menu built on idle, and that Terminate removes the menu and event hooks. It also
 * covers ribbon button and menu item dispatch, the ping report, a profile file limiting menu
 * buttons, help coverage, and the self-test summary. HostRun loads the plug-in on first use, so
 * StartOutput holds the first load's messages.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Hosting;
using Autodesk.Windows;
using Xunit;

namespace zenroZo.Tests;

public class StartTests
{
    [Fact]
    public void StartPrintsLoadMessagesQueuesLispAndBuildsRibbonAndMenu()
    {
        var first = HostRun.Run("MENULIST\n");
        var start = HostRun.StartOutput;
        Assert.Contains("Загружено: 3D смещение", start);
        Assert.Contains("Команды: КОРОБКИ, RSIZE", start);
        Assert.Contains("zenroZo 3.6.0 загружен", start);
        Assert.Contains("Загружено типов линий ГОСТ 2.303-68: 7.", start);
        var tab = ComponentManager.Ribbon.FindTab("ZENROZO_TAB");
        // Panel titles must appear in this order.
        Assert.Equal(new[] { "zenroZo", "Черчение", "Слои", "Оформление", "Документы", "Импорт / экспорт", "Маркировка",
            "Фасады / Геоподгон", "Исполнительные схемы", "Объёмы и разрезы", "Справка" }, tab.Panels.Select(p => p.Source.Title));
        // The menu is built on the first Idle, before Help.
        var menu = HostRun.Run("MENULIST\n", keep: true);
        Assert.Contains("| Редактировать | zenroZo | Справка", menu);
        // The menu macro cancels any running command twice, then sends OFFSET3D.
        Assert.Contains("3D смещение = ^C^COFFSET3D ", menu);
        // Hooked events: a new drawing gets the GOST linetypes.
        Assert.NotNull(HostRun.Record<LinetypeTableRecord>(HostRun.Db.LinetypeTableId, "GOST_2.303_4"));
    }

    [Fact]
    public void TerminateRemovesTheMenuAndUnhooksDrawings()
    {
        HostRun.Run("MENULIST\n");
        // Tests run one at a time, so unloading here cannot disturb another test. The finally
        // block reloads the plug-in for the tests that follow.
        Host.Terminate();
        try
        {
            var menu = HostRun.Run("MENULIST\n");
            Assert.DoesNotContain("zenroZo", menu);
            // Drawing events are unhooked, so a new drawing gets no GOST linetypes.
            Assert.Null(HostRun.Record<LinetypeTableRecord>(HostRun.Db.LinetypeTableId, "GOST_2.303_4"));
        }
        finally { HostRun.Start(); }
    }

    [Fact]
    public void RibbonButtonAndMenuItemRunTheirCommands()
    {
        // A ribbon button's handler sends its command; the answers typed next go to its prompts.
        HostRun.Run("LAYER\nУчастки\nPLINE\n0,0\n40,0\n40,30\n0,30\nЗамкнуть\n");
        // The handler only sends the command; the keep run that follows supplies its answers.
        new RibbonCommandHandler().Execute(new RibbonButton { CommandParameter = "\u0003\u0003PLMARK " });
        var output = HostRun.Run("ALL\n\n2\n\n\n", keep: true);
        // The 40×30 contour on the plot layer gives 1200.
        Assert.Contains("площадь: 1200.000", output);

        // MENUPICK follows the menu path, and the remaining lines answer OFFSET3D's prompts.
        var menu = HostRun.Run("3DPOLY\n0,0,10\n10,0,11\n\nMENUPICK\nzenroZo>Черчение>3D смещение\n2\n5,0\n5,-3\n\n");
        Assert.Equal(2, HostRun.Entities().OfType<Polyline3d>().Count());
        Assert.Contains("Команда: OFFSET3D", menu);
        Assert.Contains("Команда: EXPSDR", HostRun.Run("MENUPICK\nzenroZo>Импорт / экспорт>Экспорт SDR33\n*Cancel*\n"));
    }

    [Fact]
    public void PingReportsAssemblyProfileAndIconSearch()
    {
        var output = HostRun.Run("ZENROZOPING\n");
        Assert.Contains("[ZENROZO] zenroZo 3.6.0: сборка загружена", output);
        Assert.Contains("Профиль (zenroZo.profile.json): не найден рядом с DLL", output);
        Assert.Contains("Поиск папки GeoVol\\Icons:", output);
    }

    [Fact]
    public void ProfileFileLimitsMenuButtonsToItsCommands()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "zenroZo.profile.json");
        // The lowercase entry still enables OFFSET3D, so matching ignores case.
        File.WriteAllText(path, "[\"ZENROZO\", \"offset3d\"]");
        try
        {
            // An add-on's button (the spreading of marks) skips the profile, as on the ribbon.
            Assert.Equal(new[] { "ZENROZO", "OFFSET3D", "РАССТАВИТЬ_ОТКЛОНЕНИЯ" }, RibbonExtension.DescribeMenuButtons().Select(b => b.Command));
            Assert.Contains("ОГРАНИЧИВАЕТ видимые на ленте команды до: ZENROZO, offset3d", HostRun.Run("ZENROZOPING\n"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void HelpHasAnEntryOrTooltipForEveryButton()
    {
        var buttons = RibbonExtension.DescribeButtons().ToList();
        Assert.True(buttons.Count > 60);
        // Each button needs either a help entry under its command or a non-blank tooltip.
        Assert.All(buttons, b => Assert.False(string.IsNullOrWhiteSpace(zenroZoHelp.Details.TryGetValue(b.Command, out var d) ? d : b.Tooltip)));
        Assert.True(zenroZoHelp.Details.ContainsKey("MELRADEX_CODES"));
    }

    [Fact]
    public void SelfTestPassesEveryCheckButTheUnwrittenGeopodgon()
    {
        var output = HostRun.Run("ZENROZOSELFTEST\n");
        Assert.Contains("Итог: не прошло 1 из 7.", output);
        Assert.Contains("SELFTEST Кнопки ленты -> команды: FAIL: «Геоподгон» (Фасады / Геоподгон): команды GEOPODGON нет", output);
        // Each of these six named checks must report OK.
        foreach (var ok in new[] { "Команды: без повторов и зарегистрированы", "Подсказки кнопок", "Шрифты ГОСТ в DLL", "Иконки GeoVol рядом с DLL", "Версия", "Формулы проектных отметок" })
            Assert.Contains($"SELFTEST {ok}: OK", output);
    }
}
