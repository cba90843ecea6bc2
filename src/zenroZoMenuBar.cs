/*
 * Builds the zenroZo pull-down on the AutoCAD menu bar through the COM application object, using
 * only late-bound reflection calls. Build looks for the menu by name, ignoring case, in the first
 * menu group, and adds it if absent. It then empties the menu and refills it from
 * RibbonExtension.DescribeMenuButtons, grouped by section, and puts it on the menu bar if it is
 * not there. Remove takes the menu off the bar but does not delete it. Build reports its failures
 * on the command line; Remove ignores them.
 */
using System;
using System.Linq;
using System.Reflection;

namespace zenroZo
{
    internal static class zenroZoMenuBar
    {
        private const string MenuName = "zenroZo";

        /// <summary>
        /// GetProperty and InvokeMethod are combined so that indexed members such as Item(i) can be
        /// read with arguments.
        /// </summary>
        private static object Get(object o, string prop, params object[] args) =>
            o.GetType().InvokeMember(prop, BindingFlags.GetProperty | BindingFlags.InvokeMethod, null, o, args);
        private static object Call(object o, string method, params object[] args) =>
            o.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, o, args);
        private static void Set(object o, string prop, object value) =>
            o.GetType().InvokeMember(prop, BindingFlags.SetProperty, null, o, new[] { value });
        private static int Count(object o) => Convert.ToInt32(Get(o, "Count"));

        public static void Build()
        {
            try
            {
                object acad = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                object groups = Get(acad, "MenuGroups");
                object group = Get(groups, "Item", 0);
                object menus = Get(group, "Menus");

                object menu = FindMenu(menus);
                if (menu == null)
                    menu = Call(menus, "Add", MenuName);
                else
                    Clear(menu);

                var items = RibbonExtension.DescribeMenuButtons().ToList();
                // A separator follows the first section only when that section is a single direct
                // item.
                bool separatorAfterFirst = true;
                foreach (var cat in items.GroupBy(i => i.Section))
                {
                    var entries = cat.ToList();
                    // A section with one entry becomes a direct item; a larger section becomes a
                    // submenu named after the section, and sections keep the order in which they
                    // first appear.
                    if (entries.Count == 1)
                    {
                        AddItem(menu, entries[0].Label, entries[0].Command, entries[0].Tooltip);
                        if (separatorAfterFirst) Call(menu, "AddSeparator", Count(menu));
                    }
                    else
                    {
                        object sub = Call(menu, "AddSubMenu", Count(menu), cat.Key);
                        foreach (var e in entries)
                            AddItem(sub, e.Label, e.Command, e.Tooltip);
                    }
                    separatorAfterFirst = false;
                }

                if (!Convert.ToBoolean(Get(menu, "OnMenuBar")))
                {
                    // Перед штатным Help: иначе пользовательское меню оказывается правее справки.
                    int index = Count(Get(acad, "MenuBar"));
                    // With an empty menu bar, Math.Max gives index 0; if index−1 is rejected, the
                    // menu is appended at the end.
                    try { Call(menu, "InsertInMenuBar", Math.Max(0, index - 1)); }
                    catch { Call(menu, "InsertInMenuBar", index); }
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    ?.Editor.WriteMessage("\n[zenroZo] Не удалось добавить меню в строку меню: " + ex.Message);
            }
        }

        public static void Remove()
        {
            try
            {
                // Uses the same lookup as Build: the menus of the first menu group.
                object menu = FindMenu(Get(Get(Get(Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication, "MenuGroups"), "Item", 0), "Menus"));
                if (menu != null && Convert.ToBoolean(Get(menu, "OnMenuBar")))
                    Call(menu, "RemoveFromMenuBar");
            }
            catch { }
        }

        private static void AddItem(object menu, string text, string command, string tooltip)
        {
            // Passing Count as the index appends the item at the end. The macro starts with two
            // Ctrl+C characters to cancel any running command, and the trailing space submits the
            // command.
            object item = Call(menu, "AddMenuItem", Count(menu), text, "\x03\x03" + command + " ");
            try
            {
                string help = tooltip ?? "";
                // A null tooltip becomes an empty help string, and help text longer than 200
                // characters is cut to the first 200.
                Set(item, "HelpString", help.Length <= 200 ? help : help.Substring(0, 200));
            }
            catch { }
        }

        private static void Clear(object popup)
        {
            // Items are deleted from the last index down, so a removal does not shift indexes
            // still to be visited; an item that fails to delete is skipped.
            for (int i = Count(popup) - 1; i >= 0; i--)
                try { Call(Get(popup, "Item", i), "Delete"); } catch { }
        }

        private static object FindMenu(object menus)
        {
            int n = Count(menus);
            for (int i = 0; i < n; i++)
            {
                object menu = Get(menus, "Item", i);
                if (string.Equals(Convert.ToString(Get(menu, "Name")), MenuName, StringComparison.OrdinalIgnoreCase))
                    return menu;
            }
            return null;
        }
    }
}
