/*
 * Holds the list of add-on ribbon buttons and, after each change, asks the current RibbonExtension
 * to rebuild when one exists. AddButton ignores a null button or an empty command, and each entry
 * is keyed by its command.
 */
using System.Collections.Generic;
using System.Reflection;

namespace zenroZo
{
    public static class zenroZoAddons
    {
        internal static readonly List<Entry> Entries = new List<Entry>();

        public static bool IsBaseLoaded => RibbonExtension.Current != null;

        public static void AddButton(Assembly iconAssembly, string panelTitle, AddonButton button, string afterText = null)
        {
            if (button == null || string.IsNullOrEmpty(button.Command))
            {
                return;
            }

            // Last registration wins: any earlier entry with this command is removed before the
            // new one is added.
            Entries.RemoveAll(e => e.Button.Command == button.Command);

            Entries.Add(new Entry
            {
                PanelTitle = panelTitle,
                AfterText = afterText,
                Button = button,
                IconAssembly = iconAssembly
            });

            RibbonExtension.Current?.RequestRebuild();
        }

        public sealed class AddonButton
        {
            public bool Small;
            public string Text = "";
            public string Command = "";
            public string Tooltip = "";
            public string IconBaseName = "";
        }

        internal sealed class Entry
        {
            public string PanelTitle;
            public string AfterText;
            public AddonButton Button;
            public Assembly IconAssembly;
        }
    }
}
