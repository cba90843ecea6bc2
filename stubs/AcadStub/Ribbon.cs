// Stand-in for AutoCAD's ribbon (Autodesk.Windows, AdWindows.dll) and for the application's COM menu
// objects (not AutoCAD): plain object models the host can print; nothing is displayed.
using System.Collections.ObjectModel;
using System.Text;
using Autodesk.AutoCAD.Hosting;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    public static partial class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
        internal static void RaiseItemInitialized(RibbonItem item) => ItemInitialized?.Invoke(null, new RibbonItemEventArgs(item));
    }

    public partial class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
        public RibbonTab ActiveTab { get; set; }
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public partial class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public partial class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public object ToolTip { get; set; }
    }

    public partial class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public partial class RibbonPanelSource : RibbonItem
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new();
    }

    public partial class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new();
    }

    public partial class RibbonRowBreak : RibbonItem { }

    public partial class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
    }

    public partial class RibbonButton : RibbonItem
    {
        public bool ShowText { get; set; } = true;
        public bool ShowImage { get; set; } = true;
        public RibbonItemSize Size { get; set; }
        // A field of a WPF type would stop the class from loading where WPF is missing: the WPF type
        // is named only in the accessors, which then fail when called. The images are WPF bitmaps,
        // held as objects.
        private int _orientation;
        public System.Windows.Controls.Orientation Orientation { get => (System.Windows.Controls.Orientation)_orientation; set => _orientation = (int)value; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}

namespace Autodesk.AutoCAD.Hosting
{
    /// <summary>The application's menu bar as the COM menu objects present it (late-bound callers).</summary>
    public partial class AcadMenuApplication
    {
        public AcadMenuGroups MenuGroups { get; } = new();
        public AcadMenuBar MenuBar { get; } = new();
    }

    public partial class AcadMenuGroups
    {
        private readonly List<AcadMenuGroup> _groups = new() { new AcadMenuGroup { Name = "ACAD" } };
        public int Count => _groups.Count;
        public AcadMenuGroup Item(object index) => _groups[Convert.ToInt32(index)];
    }

    public partial class AcadMenuGroup
    {
        public string Name { get; set; }
        public AcadPopupMenus Menus { get; } = new();
    }

    public partial class AcadPopupMenus
    {
        internal readonly List<AcadPopupMenu> List = new();
        public int Count => List.Count;
        public AcadPopupMenu Item(object index) => List[Convert.ToInt32(index)];
        public AcadPopupMenu Add(string name) { var m = new AcadPopupMenu { Name = name }; List.Add(m); return m; }
    }

    public partial class AcadMenuBar
    {
        // AutoCAD's own menus, so the plug-in's menu can go before Help.
        internal readonly List<AcadPopupMenu> List = new[] { "Файл", "Правка", "Вид", "Вставка", "Формат", "Сервис", "Рисование", "Размеры", "Редактировать", "Справка" }
            .Select(n => new AcadPopupMenu { Name = n }).ToList();
        public int Count => List.Count;
        public AcadPopupMenu Item(object index) => List[Convert.ToInt32(index)];
    }

    public partial class AcadPopupMenu
    {
        internal readonly List<AcadPopupMenuItem> Items = new();
        public string Name { get; set; }
        public int Count => Items.Count;
        public AcadPopupMenuItem Item(object index) => Items[Convert.ToInt32(index)];
        public bool OnMenuBar => Host.MenuApp.MenuBar.List.Contains(this);
        private AcadPopupMenuItem Insert(object index, AcadPopupMenuItem item)
        {
            item.Parent = this;
            Items.Insert(Math.Min(Items.Count, Convert.ToInt32(index)), item);
            return item;
        }
        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro) => Insert(index, new AcadPopupMenuItem { Label = label, Macro = macro });
        public AcadPopupMenu AddSubMenu(object index, string label)
        {
            var sub = new AcadPopupMenu { Name = label };
            Insert(index, new AcadPopupMenuItem { Label = label, SubMenu = sub });
            return sub;
        }
        public AcadPopupMenuItem AddSeparator(object index) => Insert(index, new AcadPopupMenuItem { Label = "", Separator = true });
        public void InsertInMenuBar(object index)
        {
            var bar = Host.MenuApp.MenuBar.List; int i = Convert.ToInt32(index);
            if (i < 0 || i > bar.Count) throw new ArgumentOutOfRangeException(nameof(index));
            bar.Insert(i, this);
        }
        public void RemoveFromMenuBar() => Host.MenuApp.MenuBar.List.Remove(this);
    }

    public partial class AcadPopupMenuItem
    {
        internal AcadPopupMenu Parent;
        public string Label { get; set; }
        public string Macro { get; set; }
        public string HelpString { get; set; } = "";
        public bool Separator { get; set; }
        public AcadPopupMenu SubMenu { get; set; }
        public void Delete() => Parent?.Items.Remove(this);
    }

    public static partial class Host
    {
        internal static readonly AcadMenuApplication MenuApp = new();

        /// <summary>Prints the menu bar and the items of its menus.</summary>
        [HostCommand("MENULIST")]
        private static void MenuListCmd()
        {
            var sb = new StringBuilder("\nСтрока меню: " + string.Join(" | ", MenuApp.MenuBar.List.Select(m => m.Name)));
            foreach (var m in MenuApp.MenuBar.List.Where(m => m.Count > 0)) AppendMenu(sb, m, "  ");
            Out.Write(sb.ToString());
        }

        private static void AppendMenu(StringBuilder sb, AcadPopupMenu m, string indent)
        {
            sb.Append($"\n{indent}[{m.Name}]");
            foreach (var i in m.Items)
            {
                if (i.Separator) sb.Append($"\n{indent}  ----");
                else if (i.SubMenu != null) AppendMenu(sb, i.SubMenu, indent + "  ");
                else sb.Append($"\n{indent}  {i.Label} = {i.Macro.Replace("\x03", "^C")}");
            }
        }

        /// <summary>Picks a menu item by its label path (Меню>Подменю>Пункт; no menu name holds '>') and runs its macro.</summary>
        [HostCommand("MENUPICK")]
        private static void MenuPickCmd()
        {
            var r = Doc.Editor.GetString(new EditorInput.PromptStringOptions("Пункт меню (Меню>Подменю>Пункт): ") { AllowSpaces = true });
            if (r.Status != EditorInput.PromptStatus.OK) return;
            var parts = r.StringResult.Split('>');
            var menu = MenuApp.MenuBar.List.FirstOrDefault(m => m.Name == parts[0]);
            AcadPopupMenuItem item = null;
            for (int k = 1; menu != null && k < parts.Length; k++)
            {
                item = menu.Items.FirstOrDefault(i => i.Label == parts[k]);
                menu = item?.SubMenu;
            }
            if (item?.Macro == null) { Out.Write("\nПункт меню не найден."); return; }
            Queue(item.Macro);
        }

        /// <summary>Prints the ribbon: tabs, panels and buttons with their commands.</summary>
        [HostCommand("RIBBONLIST")]
        private static void RibbonListCmd()
        {
            var sb = new StringBuilder();
            foreach (var tab in global::Autodesk.Windows.ComponentManager.Ribbon?.Tabs ?? new())
            {
                sb.Append($"\nВкладка {tab.Title} ({tab.Id}){(global::Autodesk.Windows.ComponentManager.Ribbon.ActiveTab == tab ? " активная" : "")}");
                foreach (var p in tab.Panels)
                {
                    sb.Append($"\n  Панель {p.Source?.Title}");
                    foreach (var b in Buttons(p.Source?.Items)) sb.Append($"\n    {b.Text} = {Convert.ToString(b.CommandParameter)?.Replace("\x03", "^C")}{(b.IsEnabled ? "" : " (выкл.)")}");
                }
            }
            Out.Write(sb.ToString());
        }

        internal static IEnumerable<global::Autodesk.Windows.RibbonButton> Buttons(IEnumerable<global::Autodesk.Windows.RibbonItem> items)
        {
            foreach (var i in items ?? Enumerable.Empty<global::Autodesk.Windows.RibbonItem>())
            {
                if (i is global::Autodesk.Windows.RibbonButton b) yield return b;
                else if (i is global::Autodesk.Windows.RibbonRowPanel row) foreach (var x in Buttons(row.Items)) yield return x;
            }
        }
    }
}
