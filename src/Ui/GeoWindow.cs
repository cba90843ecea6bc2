/*
 * Base window for the plugin's dialogs. The constructor applies the theme and builds a dock panel
 * with a body area above a footer holding an optional logo and right-aligned buttons. Callers set
 * Body, add buttons with AddButton or AddOkCancel, then call ShowModal. ShowModal shows the window
 * through AutoCAD's modal window call and turns the nullable result into a bool.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Window = System.Windows.Window;

namespace zenroZo.Ui
{
    /// <summary>
    /// Окно в едином стиле zenroZo. Все диалоги плагина должны наследоваться
    /// отсюда (или в крайнем случае применять тот же GeoTheme.Apply) — иначе
    /// появляются "чужие" окна со светлой темой Windows.
    /// </summary>
    public class GeoWindow : Window
    {
        public const string Product = "zenroZo";

        private readonly DockPanel _root;
        private readonly StackPanel _buttons;
        private readonly ContentControl _body;

        public GeoWindow(string caption)
        {
            // A null or empty caption leaves just the product name. Otherwise the title becomes
            // "zenroZo — " followed by the caption.
            Title = string.IsNullOrEmpty(caption) ? Product : Product + " — " + caption;
            GeoTheme.Apply(this);
            if (GeoTheme.Icon != null) Icon = GeoTheme.Icon;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // The window first sizes itself to its body and buttons, and the resize grip still
            // lets the user enlarge it afterwards.
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;                          // чёткие линии и текст

            _root = new DockPanel { LastChildFill = true };

            // полоса кнопок снизу, логотип в ней слева — фирменный акцент
            var footer = new DockPanel
            {
                Margin = new Thickness(12, 4, 12, 10),
                LastChildFill = false
            };
            // The footer is added to the root before the body. With LastChildFill, the last child,
            // which is the body, fills the space left above the docked footer.
            DockPanel.SetDock(footer, Dock.Bottom);
            if (GeoTheme.Logo != null)
            {
                var img = new Image
                {
                    Source = GeoTheme.Logo,
                    Height = 22,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(img, Dock.Left);
                footer.Children.Add(img);
            }
            _buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(_buttons, Dock.Right);
            footer.Children.Add(_buttons);
            _root.Children.Add(footer);

            _body = new ContentControl { Margin = new Thickness(12, 12, 12, 4) };
            // The body host is not focusable, so Tab moves straight to the controls inside it.
            _body.Focusable = false;
            _root.Children.Add(_body);

            Content = _root;
        }

        /// <summary>Содержимое окна.</summary>
        public UIElement Body { get { return _body.Content as UIElement; } set { _body.Content = value; } }

        public Button AddButton(string text, Action onClick = null, bool isDefault = false, bool isCancel = false)
        {
            var b = GeoUi.Button(text, onClick);
            b.IsDefault = isDefault;
            b.IsCancel = isCancel;
            b.Margin = new Thickness(8, 0, 0, 0);
            // The default button gets the primary style and every other button gets the secondary
            // one.
            b.Style = isDefault ? GeoTheme.PrimaryButtonStyle : GeoTheme.SecondaryButtonStyle;
            _buttons.Children.Add(b);
            return b;
        }

        public void AddOkCancel(Func<bool> onOk = null, string okText = "ОК", string cancelText = "Отмена")
        {
            AddButton(okText, () =>
            {
                // When onOk returns false the window stays open, which lets callers hold OK back
                // until the input is valid.
                if (onOk != null && !onOk()) return;
                DialogResult = true;
            }, isDefault: true);
            AddButton(cancelText, null, isCancel: true);
        }

        public bool ShowModal()
        {
            // A null result, such as closing through the title bar, and a false result both return
            // false.
            return Application.ShowModalWindow(this) == true;
        }
    }
}
