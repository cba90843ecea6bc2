/*
 * Builds and caches the WPF look of a dark navy and blue theme. It holds frozen palette brushes as
 * static fields, one shared ResourceDictionary of implicit styles, named button and editable
 * ComboBox styles, and two images decoded from Base64. The Dictionary property parses a large XAML
 * string into a merged dictionary and then has AddOwnStyles write code-built styles, keyed by
 * type, straight into the outer dictionary. A dictionary's own keys are found before those of its
 * merged dictionaries, so for Button the code-built style shadows the XAML one. Apply is the entry
 * point for a window or panel root: it merges that cached dictionary and sets inherited font and
 * colour values. Every lazily built member is kept in a static field after the first successful
 * build, so all callers share the same instances.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace zenroZo.Ui;

/// <summary>Тема в стиле zenroZo (Deep Navy / Electric Blue).</summary>
public static class GeoTheme
{
    // zenroZo: #0B1E36 #102A4A #15345A #2A5580 #00B4D8 #A9BCD0 #FFFFFF
    public static readonly System.Windows.Media.Color BgColor = System.Windows.Media.Color.FromRgb(0x0B, 0x1E, 0x36);
    /// <summary>
    /// Built from BgColor, so a change to BgColor also changes this brush. Apply paints the
    /// background of each themed root with it.
    /// </summary>
    public static readonly Brush Bg = Freeze(new SolidColorBrush(BgColor));
    /// <summary>
    /// Used as the alternating row background of every DataGrid and as the ToolTip background.
    /// </summary>
    public static readonly Brush Bg2 = Freeze(new SolidColorBrush(Color.FromRgb(0x10, 0x2A, 0x4A)));
    /// <summary>
    /// The resting fill of code-built buttons, ListBox, ComboBoxItem and DataGrid rows.
    /// </summary>
    public static readonly Brush Bg3 = Freeze(new SolidColorBrush(Color.FromRgb(0x15, 0x34, 0x5A)));
    /// <summary>
    /// This colour is the one the XAML part names AccentSecondary; the XAML key AccentPrimary holds
    /// the Active colour instead. Here it is the hover fill of ButtonStyle, the DataGrid grid lines
    /// and the column header background.
    /// </summary>
    public static readonly Brush Accent = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0x4A, 0x73)));
    /// <summary>
    /// Brushes.White is a framework brush that is already frozen, so it needs no Freeze call and
    /// can be shared the same way as the brushes built here.
    /// </summary>
    public static readonly Brush Text = Brushes.White;
    /// <summary>
    /// No code-built style reads this brush. The XAML part uses its own TextSecondary literal with
    /// the same RGB for placeholders and disabled text.
    /// </summary>
    public static readonly Brush Text2 = Freeze(new SolidColorBrush(Color.FromRgb(0xA9, 0xBC, 0xD0)));
    /// <summary>
    /// The one-pixel border of code-built buttons, ListBox, DataGrid, column headers and ToolTip.
    /// </summary>
    public static readonly Brush Border = Freeze(new SolidColorBrush(Color.FromRgb(0x2A, 0x55, 0x80)));
    /// <summary>
    /// The fill of a pressed ButtonStyle button, the border of the default button and the
    /// background of a selected DataGrid cell.
    /// </summary>
    public static readonly Brush Active = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0xB4, 0xD8)));
    /// <summary>
    /// Public for callers; it carries the same RGB as Active and BrandBlue but is a separate frozen
    /// instance.
    /// </summary>
    public static readonly Brush Link = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0xB4, 0xD8)));
    /// <summary>
    /// These three row brushes are public and frozen like the others, so one instance can be given
    /// to many rows and read from any thread.
    /// </summary>
    public static readonly Brush RowError = Freeze(new SolidColorBrush(Color.FromRgb(0x6E, 0x2C, 0x2C)));
    public static readonly Brush RowWarn = Freeze(new SolidColorBrush(Color.FromRgb(0x6A, 0x5A, 0x1E)));
    public static readonly Brush RowOk = Freeze(new SolidColorBrush(Color.FromRgb(0x2C, 0x5A, 0x34)));
    /// <summary>
    /// FontFamily is not a Freezable, so this single instance is simply shared. Apply and the
    /// implicit TextBlock style both use it.
    /// </summary>
    public static readonly System.Windows.Media.FontFamily Font = new System.Windows.Media.FontFamily("Segoe UI");
    /// <summary>
    /// A const, so its value is copied into callers when they compile. Besides font size it is also
    /// the right margin of CheckBox and RadioButton: Thickness(0, 3, 12, 3).
    /// </summary>
    public const double FontSize = 12;

    // zenroZo core: PRIMARY-кнопки — фирменный Electric Blue с Deep Navy текстом; SECONDARY — контурные.
    public static readonly Brush BrandNavy = Freeze(new SolidColorBrush(Color.FromRgb(0x0B, 0x1E, 0x36)));
    /// <summary>
    /// In the brand styles this is the primary background, the secondary text colour, the border of
    /// both variants, and the secondary hover fill.
    /// </summary>
    public static readonly Brush BrandBlue = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0xB4, 0xD8)));
    /// <summary>
    /// Only the primary brand button uses it: on hover it becomes both background and border, with
    /// white text.
    /// </summary>
    public static readonly Brush BrandPurple = Freeze(new SolidColorBrush(Color.FromRgb(0xA8, 0x55, 0xF7)));

    /// <summary>
    /// Cache behind Dictionary. Once set it is returned to every caller, so every root passed to
    /// Apply merges this same instance.
    /// </summary>
    private static ResourceDictionary? _dict;
    /// <summary>
    /// Cache behind EditableComboStyle. It stays null when parsing throws, so the next access
    /// parses again.
    /// </summary>
    private static Style? _editableCombo;
    /// <summary>
    /// Filled on first access by the two brand style properties through the ?? pattern, one field
    /// per variant.
    /// </summary>
    private static Style? _primary, _secondary;
    /// <summary>
    /// Caches for Icon and Logo. LoadImage returns null on failure, so a failed decode leaves the
    /// field null and the next access decodes again.
    /// </summary>
    private static ImageSource? _icon, _logo;

    /// <summary>
    /// Freezes the brush and returns it typed as Brush so field initialisers can chain it. A frozen
    /// brush cannot be changed afterwards, since setting its Color throws
    /// InvalidOperationException, and it may be used from any thread, which lets static fields
    /// share it.
    /// </summary>
    private static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Supplies the {ASM} token in the XAML, so the local clr-namespace mapping points at whatever
    /// this assembly is named. The ! only silences the nullable warning on Name.
    /// </summary>
    private static string AsmName => typeof(GeoTheme).Assembly.GetName().Name!;

    /// <summary>Базовый ResourceDictionary с TargetType-стилями (Button, ComboBox, DataGrid, TabItem, ...).</summary>
    public static ResourceDictionary Dictionary
    {
        get
        {
            // On the first call everything below runs; every later call returns the same
            // dictionary without parsing again.
            if (_dict is not null) return _dict;
            // The outer dictionary. The parsed XAML is attached only as a merged dictionary, and
            // AddOwnStyles writes into this one directly, which gives the code-built styles lookup
            // priority.
            var d = new ResourceDictionary();
            // The try covers the token Replace, the Parse and the merge. AddOwnStyles sits outside
            // it, so its styles are added whether or not the XAML loads.
            try
            {
                // Every XAML quote inside this verbatim string is doubled. StaticResource resolves
                // keys while parsing, so each brush and DarkDatePickerTextBoxStyle must stay above
                // the first style that uses it. The local prefix must resolve
                // TextBoxHelper.Placeholder and DatePickerHelper.Placeholder in zenroZo.Ui of this
                // assembly; if either fails, Parse throws and the whole XAML part is dropped. The
                // colours and sizes here are literals (Segoe UI, 12) and do not follow the static
                // fields, so a palette change has to be made in both places. Placeholders show
                // when a TextBox has empty Text and no focus, when a ComboBox has a null
                // SelectedItem, and when a DatePicker has a null SelectedDate.
                string xaml = @"<!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
<!-- 👑 Данный файл описывает стили для элементов расположенных на различных страницах при активной тёмной теме -->
<!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->

<ResourceDictionary 
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
    xmlns:local=""clr-namespace:zenroZo.Ui;assembly={ASM}"">

    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🎨 Определим цвета основной палитры для тёмной темы -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <!-- 09.11.2026: цвета бренда zenroZo (Deep Navy / Electric Blue) вместо серой темы ПСС.ИС -->
    <SolidColorBrush x:Key=""BackgroundPrimary"" Color=""#0B1E36""></SolidColorBrush>
    <SolidColorBrush x:Key=""BackgroundSecondary"" Color=""#102A4A""></SolidColorBrush>
    <SolidColorBrush x:Key=""BackgroundTertiary"" Color=""#15345A""></SolidColorBrush>
    <SolidColorBrush x:Key=""AccentPrimary"" Color=""#00B4D8""></SolidColorBrush>
    <SolidColorBrush x:Key=""AccentSecondary"" Color=""#1E4A73""></SolidColorBrush>
    <SolidColorBrush x:Key=""TextPrimary"" Color=""#FFFFFF""></SolidColorBrush>
    <SolidColorBrush x:Key=""TextSecondary"" Color=""#A9BCD0""></SolidColorBrush>
    <SolidColorBrush x:Key=""BorderPrimary"" Color=""#2A5580""></SolidColorBrush>
    <SolidColorBrush x:Key=""ActiveTabItem"" Color=""#00B4D8""></SolidColorBrush>

    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса TabControl -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <Style TargetType=""TabControl"">
        <Setter Property=""Background"" Value=""{StaticResource BackgroundPrimary}""></Setter>
        <Setter Property=""BorderThickness"" Value=""0""></Setter>
        <Setter Property=""Padding"" Value=""0""></Setter>
        <Setter Property=""MinHeight"" Value=""25""></Setter>
        <Setter Property=""HorizontalAlignment"" Value=""Stretch""></Setter>
        <Setter Property=""VerticalAlignment"" Value=""Top""></Setter>
    </Style>
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса TabItem -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <Style TargetType=""TabItem"">
        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""></Setter>
        <Setter Property=""BorderBrush"" Value=""{StaticResource BorderPrimary}""></Setter>
        <Setter Property=""BorderThickness"" Value=""1""></Setter>
        <Setter Property=""MinWidth"" Value=""125""></Setter>
        <Setter Property=""MinHeight"" Value=""25""></Setter>

        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""TabItem"">
                    
                    <Grid Name=""Panel"">
                        <ContentPresenter
                            x:Name=""ContentSite""
                            VerticalAlignment=""Center""
                            HorizontalAlignment=""Center""
                            ContentSource=""Header""
                            Margin=""4"">
                        </ContentPresenter>
                            
                        <Border 
                            Background=""Transparent""
                            BorderBrush=""{StaticResource BackgroundPrimary}"" 
                            BorderThickness=""2"">
                        </Border>
                    </Grid>
                    
                    <ControlTemplate.Triggers>
                        
                        <Trigger Property=""IsSelected"" Value=""True"">
                            <Setter TargetName=""Panel"" Property=""Background"" Value=""{StaticResource ActiveTabItem}""></Setter>
                        </Trigger>
                        
                        <Trigger Property=""IsSelected"" Value=""False"">
                            <Setter TargetName=""Panel"" Property=""Background"" Value=""{StaticResource AccentSecondary}""></Setter>
                        </Trigger>
                    </ControlTemplate.Triggers>
                    
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса GroupBox -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <Style TargetType=""GroupBox"">
        <Setter Property=""HorizontalAlignment"" Value=""Stretch""></Setter>
        <Setter Property=""VerticalAlignment"" Value=""Stretch""></Setter>
        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""></Setter>
        <Setter Property=""Background"" Value=""{StaticResource BackgroundSecondary}""></Setter>
        <Setter Property=""BorderBrush"" Value=""{StaticResource BorderPrimary}""></Setter>
        <Setter Property=""BorderThickness"" Value=""1""></Setter>
        <Setter Property=""FontFamily"" Value=""Segoe UI""></Setter>
        <Setter Property=""FontSize"" Value=""12""></Setter>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""GroupBox"">
                    <Grid>
                        
                        <Grid.RowDefinitions>
                            <RowDefinition Height=""Auto""></RowDefinition>
                            <RowDefinition Height=""*""></RowDefinition>
                        </Grid.RowDefinitions>
                        
                        <Border
                            Grid.Row=""0""
                            Grid.RowSpan=""2""
                            Background=""{TemplateBinding Background}""
                            BorderBrush=""{TemplateBinding BorderBrush}""
                            BorderThickness=""{TemplateBinding BorderThickness}""
                            CornerRadius=""4"">
                        </Border>
                        
                        <Border
                            Grid.Row=""0""
                            Background=""{StaticResource AccentSecondary}""
                            CornerRadius=""3,3,0,0""
                            Padding=""12,6"">
                            <ContentPresenter
                                ContentSource=""Header""
                                TextBlock.Foreground=""{TemplateBinding Foreground}""
                                TextBlock.FontWeight=""Bold"">
                            </ContentPresenter>
                        </Border>
                        
                        <ContentPresenter
                            Grid.Row=""1""
                            Margin=""{TemplateBinding Padding}"">
                        </ContentPresenter>
                        
                    </Grid>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса TextBox -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <Style TargetType=""TextBox"">
        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""></Setter>
        <Setter Property=""Background"" Value=""{StaticResource BackgroundTertiary}""></Setter>
        <Setter Property=""BorderBrush"" Value=""{StaticResource BorderPrimary}""></Setter>
        <Setter Property=""BorderThickness"" Value=""1""></Setter>
        <Setter Property=""FontFamily"" Value=""Segoe UI""></Setter>
        <Setter Property=""FontSize"" Value=""12""></Setter>
        <Setter Property=""Padding"" Value=""6,2,6,2""></Setter>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""></Setter>
        <Setter Property=""MinHeight"" Value=""20""></Setter>
        <Setter Property=""HorizontalAlignment"" Value=""Center""></Setter>
        <Setter Property=""VerticalAlignment"" Value=""Center""></Setter>
        <Setter Property=""TextAlignment"" Value=""Center""></Setter>
        
        <!-- 💬 Добавляем поддрежку для значения PlaceHolder -->
        
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""TextBox"">
                    <Border
                        Background=""{TemplateBinding Background}""
                        BorderBrush=""{TemplateBinding BorderBrush}""
                        BorderThickness=""{TemplateBinding BorderThickness}"">
                        <Grid>
                            
                            <!-- Основное поле ввода -->
                            <ScrollViewer 
                                x:Name=""PART_ContentHost""
                                Focusable=""False""
                                HorizontalScrollBarVisibility=""Hidden""
                                VerticalScrollBarVisibility=""Hidden""
                                Margin=""{TemplateBinding Padding}""
                                HorizontalAlignment=""Stretch""
                                VerticalAlignment=""{TemplateBinding VerticalContentAlignment}"">
                            </ScrollViewer>
                            
                            <!-- Отображаемый текст параметра PlaceHolder -->
                            <TextBlock
                                x:Name=""PlaceHolderText""
                                Text=""{Binding Path=(local:TextBoxHelper.Placeholder), RelativeSource={RelativeSource TemplatedParent}}""
                                Foreground=""{StaticResource TextSecondary}""
                                FontFamily=""{TemplateBinding FontFamily}""
                                FontSize=""{TemplateBinding FontSize}""
                                Margin=""{TemplateBinding Padding}""
                                HorizontalAlignment=""Stretch""
                                VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""
                                TextAlignment=""{TemplateBinding TextAlignment}""
                                IsHitTestVisible=""False""
                                Visibility=""Collapsed"">
                            </TextBlock>
                            
                        </Grid>
                    </Border>


                    <ControlTemplate.Triggers>
                        
                        <!-- Настраиваим условия при которых будет отображаться PlaceHolder -->
                        <!-- 1) Если значение у элемента TextBox параметр Text равен """" -->
                        <!-- 2) Если пользователь не вводит текст -->
                        <MultiTrigger>
                            <MultiTrigger.Conditions>
                                <Condition Property=""Text"" Value=""""/>
                                <Condition Property=""IsFocused"" Value=""False""/>
                            </MultiTrigger.Conditions>
                            <MultiTrigger.Setters>
                                <Setter TargetName=""PlaceHolderText"" Property=""Visibility"" Value=""Visible""/>
                            </MultiTrigger.Setters>
                        </MultiTrigger>

                        <!-- Выделеяем обводку элемента TextBox, когда пользователь наводит курсор на данный элемент -->
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter Property=""BorderBrush"" Value=""{StaticResource AccentPrimary}""/>
                        </Trigger>

                        <!-- Выделеяем элемент TextBox, когда пользователь вводит данные -->
                        <Trigger Property=""IsFocused"" Value=""True"">
                            <Setter Property=""BorderBrush"" Value=""{StaticResource TextPrimary}""/>
                            <Setter Property=""Background""  Value=""#1B3D66""/>
                        </Trigger>

                        <!-- Настраиваем отображение для отключённого элемента TextBox -->
                        <Trigger Property=""IsEnabled"" Value=""False"">
                            <Setter Property=""Background""  Value=""{StaticResource BackgroundSecondary}""/>
                            <Setter Property=""Foreground""  Value=""{StaticResource TextSecondary}""/>
                            <Setter Property=""BorderBrush"" Value=""{StaticResource AccentPrimary}""/>
                        </Trigger>

                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса TextBlock -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса Label -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса Button -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->

    <Style TargetType=""Button"">
        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""></Setter>
        <Setter Property=""Background"" Value=""{StaticResource BackgroundTertiary}""></Setter>
        <Setter Property=""BorderBrush"" Value=""{StaticResource BorderPrimary}""></Setter>
        <Setter Property=""BorderThickness"" Value=""1""></Setter>
        <Setter Property=""Width"" Value=""25""></Setter>
        <Setter Property=""Height"" Value=""25""></Setter>

    </Style>

    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса Button c выбором элемента из пространства чертежа -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->

    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса RadioButton -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса CheckBox -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->

    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стиль для элементов класса ComboBox -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->

    <Style TargetType=""ComboBox"">
        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""></Setter>
        <Setter Property=""Background"" Value=""{StaticResource BackgroundTertiary}""></Setter>
        <Setter Property=""BorderBrush"" Value=""{StaticResource BorderPrimary}""></Setter>
        <Setter Property=""BorderThickness"" Value=""1""></Setter>
        <Setter Property=""FontFamily"" Value=""Segoe UI""></Setter>
        <Setter Property=""FontSize"" Value=""12""></Setter>
        <Setter Property=""Padding"" Value=""6,2,6,2""></Setter>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""></Setter>
        <Setter Property=""MinHeight"" Value=""20""></Setter>
        <Setter Property=""HorizontalAlignment"" Value=""Center""></Setter>
        <Setter Property=""VerticalAlignment"" Value=""Center""></Setter>

        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""ComboBox"">
                    <Grid>
                        <!-- Основной контейнер -->
                        <Border
                            x:Name=""MainBorder""
                            Background=""{TemplateBinding Background}""
                            BorderBrush=""{TemplateBinding BorderBrush}""
                            BorderThickness=""{TemplateBinding BorderThickness}"">
                            <Grid>
                                <Grid.ColumnDefinitions>
                                    <ColumnDefinition Width=""*""/>
                                    <ColumnDefinition Width=""20""/>
                                </Grid.ColumnDefinitions>

                                <!-- Отображение выбранного значения -->
                                <ContentPresenter
                                    x:Name=""ContentSite""
                                    Grid.Column=""0""
                                    Content=""{TemplateBinding SelectionBoxItem}""
                                    ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                                    ContentTemplateSelector=""{TemplateBinding ItemTemplateSelector}""
                                    Margin=""{TemplateBinding Padding}""
                                    HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                                    VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""
                                    IsHitTestVisible=""False"">
                                </ContentPresenter>

                                <!-- Отображаемый текст параметра PlaceHolder -->
                                <TextBlock
                                    x:Name=""PlaceHolderText""
                                    Grid.Column=""0""
                                    Text=""{Binding Path=(local:TextBoxHelper.Placeholder), RelativeSource={RelativeSource TemplatedParent}}""
                                    Foreground=""{StaticResource TextSecondary}""
                                    FontFamily=""{TemplateBinding FontFamily}""
                                    FontSize=""{TemplateBinding FontSize}""
                                    Margin=""{TemplateBinding Padding}""
                                    HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                                    VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""
                                    TextAlignment=""Center""
                                    IsHitTestVisible=""False""
                                    Visibility=""Collapsed"">
                                </TextBlock>

                                <!-- Кнопка-стрелка -->
                                <ToggleButton
                                    x:Name=""ToggleButton""
                                    Grid.Column=""0""
                                    Grid.ColumnSpan=""2""
                                    Focusable=""False""
                                    IsChecked=""{Binding Path=IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}""
                                    ClickMode=""Press""
                                    Background=""Transparent""
                                    BorderThickness=""0"">
                                    <ToggleButton.Template>
                                        <ControlTemplate TargetType=""ToggleButton"">
                                            <Border Background=""Transparent""/>
                                        </ControlTemplate>
                                    </ToggleButton.Template>
                                </ToggleButton>

                                <!-- Иконка стрелки -->
                                <Path
                                    x:Name=""Arrow""
                                    Grid.Column=""1""
                                    Data=""M 0 0 L 5 5 L 10 0 Z""
                                    Fill=""{StaticResource AccentPrimary}""
                                    HorizontalAlignment=""Center""
                                    VerticalAlignment=""Center""
                                    IsHitTestVisible=""False"">
                                </Path>
                            </Grid>
                        </Border>

                        <!-- Выпадающий список -->
                        <Popup
                            x:Name=""Popup""
                            Placement=""Bottom""
                            IsOpen=""{TemplateBinding IsDropDownOpen}""
                            AllowsTransparency=""True""
                            Focusable=""False""
                            PopupAnimation=""Slide"">
                            <Grid
                                x:Name=""DropDown""
                                MinWidth=""{TemplateBinding ActualWidth}""
                                MaxHeight=""{TemplateBinding MaxDropDownHeight}"">
                                <Border
                                    x:Name=""DropDownBorder""
                                    Background=""{StaticResource BackgroundSecondary}""
                                    BorderBrush=""{StaticResource BorderPrimary}""
                                    BorderThickness=""1"">
                                    <ScrollViewer>
                                        <ItemsPresenter KeyboardNavigation.DirectionalNavigation=""Contained""/>
                                    </ScrollViewer>
                                </Border>
                            </Grid>
                        </Popup>

                    </Grid>

                    <ControlTemplate.Triggers>

                        <!-- Показываем PlaceHolder, если ничего не выбрано -->
                        <Trigger Property=""SelectedItem"" Value=""{x:Null}"">
                            <Setter TargetName=""PlaceHolderText"" Property=""Visibility"" Value=""Visible""/>
                        </Trigger>

                        <!-- Подсветка обводки при наведении -->
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""MainBorder"" Property=""BorderBrush"" Value=""{StaticResource AccentPrimary}""/>
                            <Setter TargetName=""Arrow"" Property=""Fill"" Value=""{StaticResource TextPrimary}""/>
                        </Trigger>

                        <!-- Подсветка при открытом списке -->
                        <Trigger Property=""IsDropDownOpen"" Value=""True"">
                            <Setter TargetName=""MainBorder"" Property=""BorderBrush"" Value=""{StaticResource TextPrimary}""/>
                            <Setter TargetName=""MainBorder"" Property=""Background"" Value=""#1B3D66""/>
                            <Setter TargetName=""Arrow"" Property=""Fill"" Value=""{StaticResource TextPrimary}""/>
                        </Trigger>

                        <!-- Отключённое состояние -->
                        <Trigger Property=""IsEnabled"" Value=""False"">
                            <Setter TargetName=""MainBorder"" Property=""Background"" Value=""{StaticResource BackgroundSecondary}""/>
                            <Setter TargetName=""MainBorder"" Property=""BorderBrush"" Value=""{StaticResource AccentPrimary}""/>
                            <Setter Property=""Foreground"" Value=""{StaticResource TextSecondary}""/>
                            <Setter TargetName=""Arrow"" Property=""Fill"" Value=""{StaticResource AccentSecondary}""/>
                        </Trigger>

                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>

    </Style>


    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
    <!-- 🖌️ Определим стили для элементов DatePicker -->
    <!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->

    <Style x:Key=""DarkDatePickerTextBoxStyle"" TargetType=""DatePickerTextBox"">

        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""></Setter>
        <Setter Property=""Background"" Value=""Transparent""></Setter>
        <Setter Property=""BorderThickness"" Value=""0""></Setter>
        <Setter Property=""FocusVisualStyle"" Value=""{x:Null}""></Setter>
        <Setter Property=""HorizontalContentAlignment"" Value=""Center""></Setter>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""></Setter>
        <Setter Property=""TextAlignment"" Value=""Center""></Setter>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""DatePickerTextBox"">
                    <Border Background=""{TemplateBinding Background}"">
                        <Grid>
                            <ScrollViewer
                                x:Name=""PART_ContentHost""
                                Focusable=""False""
                                HorizontalAlignment=""Stretch""
                                VerticalAlignment=""Center""
                                HorizontalContentAlignment=""{TemplateBinding HorizontalContentAlignment}""
                                VerticalContentAlignment=""{TemplateBinding VerticalContentAlignment}"">
                            </ScrollViewer>
                        </Grid>
                    </Border>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <Style TargetType=""DatePicker"">

        <Setter Property=""Foreground"" Value=""{StaticResource TextPrimary}""/>
        <Setter Property=""Background"" Value=""{StaticResource BackgroundTertiary}""/>
        <Setter Property=""BorderBrush"" Value=""{StaticResource BorderPrimary}""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Setter Property=""FontFamily"" Value=""Segoe UI""/>
        <Setter Property=""FontSize"" Value=""12""/>
        <Setter Property=""Padding"" Value=""6,2,6,2""/>
        <Setter Property=""MinHeight"" Value=""20""/>

        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""DatePicker"">
                    <Border
                        x:Name=""RootBorder""
                        Background=""{TemplateBinding Background}""
                        BorderBrush=""{TemplateBinding BorderBrush}""
                        BorderThickness=""{TemplateBinding BorderThickness}"">
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width=""*""/>
                                <ColumnDefinition Width=""30""/>
                            </Grid.ColumnDefinitions>
                            <!-- Поле даты -->
                            <Grid Grid.Column=""0"">
                                <DatePickerTextBox
                                    x:Name=""PART_TextBox""
                                    Style=""{StaticResource DarkDatePickerTextBoxStyle}""
                                    TextAlignment=""Center""
                                    HorizontalContentAlignment=""Center""
                                    VerticalContentAlignment=""Center""/>
                                <!-- Placeholder -->
                                <TextBlock
                                    x:Name=""PlaceHolderText""
                                    HorizontalAlignment=""Stretch""
                                    VerticalAlignment=""Center""
                                    TextAlignment=""Center""
                                    Padding=""0,0,0,3""
                                    Text=""{Binding Path=(local:DatePickerHelper.Placeholder), RelativeSource={RelativeSource TemplatedParent}}""
                                    Foreground=""{StaticResource TextSecondary}""
                                    Margin=""{TemplateBinding Padding}""
                                    IsHitTestVisible=""False""
                                    Visibility=""Collapsed""/>
                            </Grid>
                            <!-- Кнопка календаря -->
                            <Button
                                x:Name=""PART_Button""
                                Grid.Column=""1""
                                Focusable=""False""
                                Background=""{StaticResource BackgroundSecondary}""
                                BorderThickness=""0"">
                                <TextBlock
                                    Text=""📅""
                                    Foreground=""{StaticResource TextPrimary}""
                                    HorizontalAlignment=""Stretch""
                                    VerticalAlignment=""Stretch""/>
                            </Button>

                            <!-- Popup календаря -->
                            <Popup
                                Grid.Column=""0""
                                VerticalAlignment=""Stretch""
                                x:Name=""PART_Popup""
                                Placement=""Bottom""
                                AllowsTransparency=""True""
                                IsOpen=""{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}}"">
                                <Border
                                    Background=""{StaticResource BackgroundPrimary}""
                                    BorderBrush=""{StaticResource BorderPrimary}""
                                    BorderThickness=""1"">
                                    <Calendar
                                        Background=""{StaticResource BackgroundPrimary}""
                                        Foreground=""{StaticResource TextPrimary}""/>
                                </Border>
                            </Popup>
                        </Grid>
                    </Border>

                    <ControlTemplate.Triggers>

                        <!-- Показываем Placeholder если дата не выбрана -->
                        <Trigger Property=""SelectedDate"" Value=""{x:Null}"">
                            <Setter 
                                TargetName=""PlaceHolderText""
                                Property=""Visibility""
                                Value=""Visible""/>
                        </Trigger>

                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

</ResourceDictionary>".Replace("{ASM}", AsmName);
                // XamlReader.Parse returns object, and the root element here is a
                // ResourceDictionary, so the cast holds. The parsed dictionary is added as a
                // whole, not copied key by key, so lookups in d fall through to it for keys d
                // lacks. TextBox, ComboBox, DatePicker, TabControl, TabItem and GroupBox are
                // styled only from here, while its Button style is shadowed by the one
                // AddOwnStyles puts in d.
                d.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(xaml));
            }
            catch { }
            // Свои стили поверх палитры.
            AddOwnStyles(d);
            // Cached even when the parse failed. A failed XAML part is then not tried again, and
            // the dictionary holds only the code-built styles for the life of the process.
            _dict = d;
            return d;
        }
    }
    /// <summary>
    /// Builds a Style for type t from (property, value) pairs, adding setters in the order given.
    /// No BasedOn is set, so each result replaces any other implicit style for that type and does
    /// not extend it. The values arrive boxed as object, so each must already have the property's
    /// own type, for example new Thickness(1) and not 1.
    /// </summary>
    private static Style S(Type t, params (DependencyProperty p, object v)[] setters)
    {
        var st = new Style(t);
        // The tuple deconstruction turns each pair into one Setter with no TargetName, so these
        // setters act on the styled control itself.
        foreach (var (p, v) in setters) st.Setters.Add(new Setter(p, v));
        return st;
    }

    /// <summary>Шаблон кнопки: скругление 3, hover — заливка Accent, нажатие — Electric Blue, рамка у кнопки по умолчанию.</summary>
    private static Style ButtonStyle()
    {
        // The template is built in code with FrameworkElementFactory. The name "bd" given here is
        // what each trigger setter below uses as its TargetName.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        // Passing a TemplateBindingExtension as the value makes the factory template-bind. The
        // button's Background, BorderBrush and BorderThickness therefore flow into the border, so
        // the Bg3 and Border setters at the end show up here, and a button's own Background
        // replaces them.
        bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        // Fixed at 3 here, unlike the 4 of the brand buttons. Nothing on the button can change it
        // because it is not template-bound.
        bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
        // Snaps the border edges to device pixels so the one-pixel outline stays sharp and is not
        // blurred across two pixel rows.
        bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        // Content alignment comes from the button's HorizontalContentAlignment and
        // VerticalContentAlignment, so a single button can override the centring set by the style
        // below.
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // Padding becomes the presenter's margin. The style sets no Padding, so the button's
        // default padding applies.
        cp.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // With this set, an underscore in string content marks an access key: content "_Save"
        // shows as "Save" and responds to Alt+S.
        cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        bd.AppendChild(cp);
        // The ControlTemplate is typed for Button because the triggers below read
        // Button.IsPressedProperty and Button.IsDefaultedProperty.
        var tpl = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Targeting "bd" sets the border's own Background while the trigger is active, which
        // outranks its template binding. The button's Background property itself keeps its value,
        // so code that reads it still sees Bg3.
        hover.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, Accent, "bd"));
        var press = new Trigger { Property = Button.IsPressedProperty, Value = true };
        // When the mouse is over a pressed button both this and the hover trigger are true. The
        // pressed fill wins only because this trigger is added after hover.
        press.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, Active, "bd"));
        var def = new Trigger { Property = Button.IsDefaultedProperty, Value = true };
        // IsDefaulted is true for an IsDefault button while focus is inside its window, so that
        // button gets an Active outline instead of the Border colour.
        def.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, Active, "bd"));
        var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Opacity is set on the border, and the content presenter is its child, so the text is
        // dimmed together with the fill: 0.45 leaves it at under half strength.
        dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "bd"));
        // Order matters: when triggers set the same property, the later one wins. Hover and press
        // both set the border background, so press must stay after hover.
        tpl.Triggers.Add(hover); tpl.Triggers.Add(press);
        tpl.Triggers.Add(def); tpl.Triggers.Add(dis);
        // These are plain style setters, so a value set on one button overrides any of them; the
        // template above reads them through its bindings.
        return S(typeof(Button),
            (Control.BackgroundProperty, Bg3),
            (Control.ForegroundProperty, Text),
            (Control.BorderBrushProperty, Border),
            (Control.BorderThicknessProperty, new Thickness(1)),
            (Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (Control.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (Control.FontSizeProperty, FontSize),
            (Control.TemplateProperty, tpl));
    }

    /// <summary>Стиль ComboBox, редактируемого пользователем.</summary>
    public static Style EditableComboStyle
    {
        get
        {
            // Returns the style parsed on an earlier call. Only a successful parse is stored.
            if (_editableCombo is not null) return _editableCombo;
            // A C# raw string literal, so its quotes are single, unlike the doubled quotes of the
            // verbatim XAML above. It has no local namespace and no try: a parse exception reaches
            // the caller and the field stays null. The colours are literal copies of Bg3, Border,
            // Bg2 and Active and do not follow those fields. PART_EditableTextBox and PART_Popup
            // are the template part names ComboBox looks for. The style does not set IsEditable,
            // so the ComboBox using it has to set that itself.
            _editableCombo = (Style)XamlReader.Parse("""
                <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
                  <Setter Property="Foreground" Value="#FFFFFF"/>
                  <Setter Property="Background" Value="#15345A"/>
                  <Setter Property="BorderBrush" Value="#2A5580"/>
                  <Setter Property="BorderThickness" Value="1"/>
                  <Setter Property="FontFamily" Value="Segoe UI"/>
                  <Setter Property="FontSize" Value="12"/>
                  <Setter Property="Padding" Value="4,2,4,2"/>
                  <Setter Property="MinHeight" Value="22"/>
                  <Setter Property="Template">
                    <Setter.Value>
                      <ControlTemplate TargetType="ComboBox">
                        <Grid>
                          <Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}">
                            <Grid>
                              <Grid.ColumnDefinitions>
                                <ColumnDefinition Width="*"/>
                                <ColumnDefinition Width="20"/>
                              </Grid.ColumnDefinitions>
                              <TextBox x:Name="PART_EditableTextBox" Grid.Column="0" Background="Transparent" Foreground="{TemplateBinding Foreground}"
                                       CaretBrush="White" BorderThickness="0" Padding="{TemplateBinding Padding}" VerticalContentAlignment="Center"
                                       IsReadOnly="{Binding IsReadOnly, RelativeSource={RelativeSource TemplatedParent}}">
                                <TextBox.Template>
                                  <ControlTemplate TargetType="TextBox">
                                    <ScrollViewer x:Name="PART_ContentHost" Margin="0" VerticalAlignment="Center"/>
                                  </ControlTemplate>
                                </TextBox.Template>
                              </TextBox>
                              <ToggleButton Grid.Column="1" Focusable="False" ClickMode="Press"
                                            IsChecked="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}">
                                <ToggleButton.Template>
                                  <ControlTemplate TargetType="ToggleButton">
                                    <Border Background="Transparent">
                                      <Path Data="M 0 0 L 5 5 L 10 0 Z" Fill="#00B4D8" HorizontalAlignment="Center" VerticalAlignment="Center"/>
                                    </Border>
                                  </ControlTemplate>
                                </ToggleButton.Template>
                              </ToggleButton>
                            </Grid>
                          </Border>
                          <Popup x:Name="PART_Popup" Placement="Bottom" AllowsTransparency="True" Focusable="False"
                                 IsOpen="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}}">
                            <Border MinWidth="{TemplateBinding ActualWidth}" MaxHeight="{TemplateBinding MaxDropDownHeight}"
                                    Background="#102A4A" BorderBrush="#2A5580" BorderThickness="1">
                              <ScrollViewer>
                                <ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/>
                              </ScrollViewer>
                            </Border>
                          </Popup>
                        </Grid>
                      </ControlTemplate>
                    </Setter.Value>
                  </Setter>
                </Style>
                """);
            return _editableCombo;
        }
    }

    /// <summary>Фирменные primary-кнопки: Electric Blue с Deep Navy текстом.</summary>
    public static Style PrimaryButtonStyle => _primary ?? (_primary = BrandButtonStyle(primary: true));
    /// <summary>Secondary-кнопки: прозрачный фон, контур и текст `BrandBlue`.</summary>
    public static Style SecondaryButtonStyle => _secondary ?? (_secondary = BrandButtonStyle(primary: false));

    /// <summary>
    /// Builds one of the two brand variants with a fresh template each time; the two public
    /// properties cache the results, so each variant is built at most once per successful call.
    /// </summary>
    private static Style BrandButtonStyle(bool primary) {
        // The same border-around-presenter tree as ButtonStyle, again named "bd", but with corner
        // radius 4 and no triggers that target it by name.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(4));
        bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        // Alignment is fixed to centre here and not template-bound, so HorizontalContentAlignment
        // and VerticalContentAlignment set on a brand button have no effect.
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Padding still flows into the margin, so the style's Padding of 18,4,18,4 gives 18 pixels
        // of space on each side of the content.
        cp.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        bd.AppendChild(cp);
        // Unlike ButtonStyle, none of the triggers go into this template; they go into the Style,
        // so they change the Button's own properties.
        var tpl = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        // Style triggers outrank the style's setters but not values set on the button itself, so a
        // brand button given its own Background keeps it on hover.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Primary hover changes background, border and text together: purple fill and border with
        // white text, replacing the blue fill and navy text. Secondary hover, on the next line,
        // fills with BrandBlue and switches the text to BrandNavy so it stays readable on the new
        // fill.
        if (primary) { hover.Setters.Add(new Setter(Control.BackgroundProperty, BrandPurple)); hover.Setters.Add(new Setter(Control.BorderBrushProperty, BrandPurple)); hover.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White)); }
        else       { hover.Setters.Add(new Setter(Control.BackgroundProperty, BrandBlue)); hover.Setters.Add(new Setter(Control.ForegroundProperty, BrandNavy)); }
        // IsKeyboardFocused is true only for the focused element itself, which in practice means
        // keyboard focus such as Tab; a mouse click does not set it here because Focusable stays
        // the default for Button.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // Added after hover, so for a focused and hovered primary button the white border from
        // this trigger wins over the purple border from hover.
        focus.Setters.Add(new Setter(Control.BorderBrushProperty, primary ? Brushes.White : BrandBlue));
        var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // This dims the whole button, unlike ButtonStyle, where the same value is set only on the
        // inner border.
        dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        var s = new Style(typeof(Button));
        // Primary buttons are filled; secondary ones are transparent and show only their 2-pixel
        // BrandBlue outline and BrandBlue text.
        s.Setters.Add(new Setter(Control.BackgroundProperty, primary ? BrandBlue : Brushes.Transparent));
        s.Setters.Add(new Setter(Control.ForegroundProperty, primary ? BrandNavy : BrandBlue));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, BrandBlue));
        // Twice the one-pixel border of ButtonStyle, which is why the brand buttons need the
        // radius of 4 to keep rounded corners visible.
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        s.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        s.Setters.Add(new Setter(Control.FontSizeProperty, FontSize));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(18, 4, 18, 4)));
        // 96.0 is written as a double because MinWidth is a double property and the setter value
        // is boxed; an int 96 would not match the property type.
        s.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 96.0));
        // The fixed height of 30 keeps both variants level in a row of buttons, whatever their
        // content.
        s.Setters.Add(new Setter(FrameworkElement.HeightProperty, 30.0));
        // The hand cursor comes from a style setter, so a button can set its own Cursor to
        // override it.
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        s.Setters.Add(new Setter(Control.TemplateProperty, tpl));
        // Added in this order: hover, focus, disabled. Disabled comes last and sets only Opacity,
        // so it combines with whichever brush triggers still apply.
        s.Triggers.Add(hover); s.Triggers.Add(focus); s.Triggers.Add(dis);
        return s;
    }

    /// <summary>
    /// Writes implicit styles into d, keyed by Type as WPF expects for styles found by type. The
    /// indexer replaces an existing key and does not throw as Add would. The DataGrid entry also
    /// turns off AutoGenerateColumns and CanUserAddRows, shows only column headers and allows
    /// single selection, so every DataGrid under a themed root needs its columns declared.
    /// </summary>
    private static void AddOwnStyles(ResourceDictionary d)
    {
        // Same key as the XAML Button style, but stored in d itself, so this one wins and the
        // 25×25 size from the XAML never applies.
        d[typeof(Button)] = ButtonStyle();
        // Margin is 0,3,12,3: three pixels above and below and FontSize pixels to the right, which
        // spaces neighbouring check boxes in a horizontal row.
        d[typeof(CheckBox)] = S(typeof(CheckBox),
            (Control.ForegroundProperty, Text), (Control.FontSizeProperty, FontSize),
            (Control.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (FrameworkElement.MarginProperty, new Thickness(0, 3, FontSize, 3)));
        d[typeof(RadioButton)] = S(typeof(RadioButton),
            (Control.ForegroundProperty, Text), (Control.FontSizeProperty, FontSize),
            (Control.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (FrameworkElement.MarginProperty, new Thickness(0, 3, FontSize, 3)));
        // An implicit TextBlock style with white 12-point text in the theme font; it agrees with
        // the values Apply sets as inherited properties on the root.
        d[typeof(TextBlock)] = S(typeof(TextBlock),
            (TextBlock.ForegroundProperty, Text), (TextBlock.FontSizeProperty, FontSize), (TextBlock.FontFamilyProperty, Font));
        // ListBox background is Bg3 like the grid rows, with the one-pixel Border brush around it.
        d[typeof(ListBox)] = S(typeof(ListBox),
            (Control.BackgroundProperty, Bg3), (Control.ForegroundProperty, Text),
            (Control.BorderBrushProperty, Border), (Control.FontSizeProperty, FontSize));
        // Only foreground and padding are set, so item selection colours stay those of the default
        // ListBoxItem template.
        d[typeof(ListBoxItem)] = S(typeof(ListBoxItem),
            (Control.ForegroundProperty, Text), (Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
        // Items in the XAML ComboBox drop-down get Bg3 here, shown inside the drop-down border
        // that the XAML fills with the BackgroundSecondary colour.
        d[typeof(ComboBoxItem)] = S(typeof(ComboBoxItem),
            (Control.ForegroundProperty, Text), (Control.BackgroundProperty, Bg3));

        // === DataGrid ===
        d[typeof(DataGrid)] = S(typeof(DataGrid),
            (Control.BackgroundProperty, Bg3), (Control.ForegroundProperty, Text),
            (Control.BorderBrushProperty, Border), (Control.FontSizeProperty, FontSize),
            (DataGrid.RowBackgroundProperty, Bg3), (DataGrid.AlternatingRowBackgroundProperty, Bg2),
            (DataGrid.HorizontalGridLinesBrushProperty, Accent), (DataGrid.VerticalGridLinesBrushProperty, Accent),
            (DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.Column),
            (DataGrid.AutoGenerateColumnsProperty, false), (DataGrid.CanUserAddRowsProperty, false),
            (DataGrid.SelectionModeProperty, DataGridSelectionMode.Single));
        // Headers draw only a right and bottom border, 0,0,1,1, so neighbouring headers share a
        // single one-pixel line instead of doubling it.
        d[typeof(DataGridColumnHeader)] = S(typeof(DataGridColumnHeader),
            (Control.BackgroundProperty, Accent), (Control.ForegroundProperty, Text),
            (Control.BorderBrushProperty, Border), (Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
            (Control.PaddingProperty, new Thickness(6, 4, 6, 4)), (Control.FontWeightProperty, FontWeights.SemiBold));
        // Cells get no border of their own; the grid lines set on DataGrid draw the lines between
        // them.
        var cell = S(typeof(DataGridCell),
            (Control.ForegroundProperty, Text), (Control.BorderThicknessProperty, new Thickness(0)));
        // A Style trigger on the cell's IsSelected: while selected the cell fills with Active and
        // keeps white text, replacing the default system highlight colours.
        var sel = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Control.BackgroundProperty, Active));
        sel.Setters.Add(new Setter(Control.ForegroundProperty, Text));
        cell.Triggers.Add(sel);
        // Stored only after the trigger is added, so the stored style already has its trigger.
        d[typeof(DataGridCell)] = cell;

        // === ToolTip / ScrollViewer ===
        d[typeof(ToolTip)] = S(typeof(ToolTip),
            (Control.BackgroundProperty, Bg2), (Control.ForegroundProperty, Text), (Control.BorderBrushProperty, Border));
        // A transparent ScrollViewer lets the background of the surrounding control show through,
        // such as the Bg3 of a ListBox or DataGrid.
        d[typeof(ScrollViewer)] = S(typeof(ScrollViewer),
            (Control.BackgroundProperty, Brushes.Transparent));
    }

    /// <summary>Иконка 64×64.</summary>
    public static ImageSource Icon => _icon ?? (_icon = LoadImage("iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAABmJLR0QA/wD/AP+gvaeTAAAIFUlEQVR4nO2af3AV1RXHv+fsC7EJSSAkITAaCIGEIRULAiKQ1k75IaXYkZbWsbVYHanxB622JYW0kCJDQIdxClOkKAJD+VEYaseOQlBntIAOCgjKL5MUEhIg/CggJEXy9p7TP5KMFt6+t7vvvbQzvu/Mzpu78/ae8zl77z337r1AQgkllFBCCSX0ZRX9rx2IqbYeLYKhJwBNAXgDvlP4ZqRHOi0AGevquydfax3BSoOh1NeC9IThDBaAgEsk2sSG68D4yBKzu3bGgMueDGw73As2HwSQ2X5HoTQOk4veCvdYwCePK2WtPdxL0OVHlugUtAZHEMiCAqwKCIMVIEXbrzAYANkAq2WKFh/fTaAtltH1h2bmN0U0ZqyxgGZ+4Q6B5IcAOj8AmetrilUwWwRTWTUJQu2QHbARyxYrRpHoKFJU3lpZtymJsWBfWd8jjkZVWm5o0IQrkXyNaRdI33Qok+wuC1nwEAksl7Buy4aVXgoGMOvjWX0u/pfhCmUM+2QeCJOhGNx+9wKMuQPfLa7tlACkb/xkItn8MgO5MYANV25i0LTdFXnbP4evXgnog1CZD6b9AKdAsBWTi85H8jv6AKhS+sbaOSSYywqKM3xHWVho7rvVt1RiWvVKQKcBtBp7Ch9GBYkX96MLQIVyRlH1Cgg/HEdYx/LB4tbqTzPsQr/w0QVAlTI2Vr/oEf4KCf2DFR+y6jFWaoYBWDidVPqR0hAWKmFF10j11fRvxdkcG5kXA9UXXi0YhM1k/GD4zgLpG2vnuIfXKgu8zDKmqnbGgGvh6u2/pCY59XLStwlaSsLjwsHnNgUw8GhyYSCvYdabwHw/HL5aQPr62rtJ9fWIfR7Yy7bOqH+8/7t+7AybVz+abSxlxRAHeFhttoTAE994vvd2rzbY6wNpa470INFVEeCVRRc0nD4x0i88AOyZ02dXCueNIOGFrFAHeLCC2ciLd1Wo5xbt+QFOClSyhE11NgkebCjtv85r3aH0dgXZqNDy1EH/HN2SYpeEgO+wnZd65vRtAPZ64vHy565/rhnUPslxfPMETGssLYgJPICOPP9yS4pd0rWZdww8mqwh4NvKDPVavacAJClmh53hiVY2/qxgvVcnHNUO35Hnm48OuIsVi0LZJkXdTWd7HfBqwnUAstYe7kWKH4Qb8BrONMz16oCjroPvyPOSdvPvWOiV62xfIKP3b/aRCl1ngcy1tb9i0eecUh1DRtU/OuA9rw6ElAP8539QmvDkqW9ZoiMtxTnYvOXvK3pHnPaGkusAZK+peQ9CIx3y/vYTjxVM8OPADYoIH1u56gLdVh3vBqHhjpMekWUx82h4zWBA7+sMeMBlALqQPYIVlsPofzkg2BYzjyYV7gfxyM6AB9zOA4QGO6U+CO+snVEQdnp7vTZNvZDRYifPNKIlKlAR3XFNWp+dsbVH22ewSYX7PZP4lKsWwKL9nEZ/S3WfF4OrpjbnXg0mHxDBbBWUGNGv24JySNKB58ZfyfGH4V+uAmABOWFWeXVeDFIQZbaij4jCiMII2n5V+0KlzBdFFHIVADVWqtMASNBLXgwa0OgQ8DACiNEx/jD8y9UYYIVZ8rJYngyKCQ1vRGGM55ls1HLVAki0xWkMIEE3LwZFZGcoeBGFIezwh+Ff7sYAxRnHGaBIvheDVy1eZETrboBXHLdMYJE/DP9ytxYwdMxpDABoqBeDv3i16xlw8DYjmG9E3xHRd2zFM/Zn8rXZO9LO+WCISq6mwv2XHBsPQZVDN7hyNTWYHelT1/+rXLUA29D7rDAO3SCt66eBifF2NF5yFYC6p/IvUVsQQmcD0OPxdjRecr0aHLi47mk2utgxGxDG7JnTZ5cX45NK67vDCkyBUD4bDTAAFgYLAG1zjqXtgrTnbLttE5VV+5IgF4oG1eC81VtuqfFiu0OuA1D87PFcUtSTUBeHlvChaTp3x94Vw4Ju6rv75yeGs229xorsaDdIIFAL+sif/pa70msAXH8ROjQzv4mF/hLGoSFdsnvOc1NXRYUyB611sYAnASwFkc3Lp0/XpLgFAAACjMq2XVonh7RsTFn9TyLV8/75xmIGBsR0qwwIJJ08/724BmBfWd8jrPRSGIeIwSu/MbPxgXD1BEx8NlGT1PtGj+eNkWAAs1hxOrRDBFYEWHTN2KcbFt4+fU/IJjm0580HSfVYbDdNyTaa9de4B+DjWX0uktBPWSEh4DucIyiV9UjJ/WDCk6dKrq+jooLEAn5sKS7GqiVA8OulW8nzZMz37vCo8hO/JcUzIeBDrBjpLSZ64UrztdfeXp3/WUcd9z7QlGNZ+n0G8jpSnaUIkFABK4aSIM8l/IKlVTnlfjiiOB+gNOY3jctZMd3Dm2ohoV2k2MeCehL6lwWARTNVKN9SvZ2UR7Egxe2bZ6EX/lCV/ZhfiigOSZHuvElLv/nvRoLgEZfNNpUV40kwnhWg9gtC7d8c2Gs3WN79zqwnUBUFhf9HO6Q09pcN5RD+PSu4k06JGAiXL63Kinr5HLNDUuOeOjWejaxiRe94wpPiJCtPW7ItK+z5P7fynAWc9Mbzvbd/hYPFpLSMFXYc4G0LWBa4mvTVWMEDMWwBX9Q9pSeLSGg2Ce5jRZco4a+RYANAlX98Pbs61r7G9azwvY825VCr3G8pppDQnawIuIS3SWgXK16RVtmwfHvu2Xj52GmHpe956FxaatAMtxS3qqCfJegJQRor1BJuZpVzENSS6EeBZOuDZZtzmjvLt4QSSiihhBJKKKEvpf4D9Fvrc4Qz6LwAAAAASUVORK5CYII="));

    /// <summary>Логотип-баннер 151×48.</summary>
    public static ImageSource Logo => _logo ?? (_logo = LoadImage("iVBORw0KGgoAAAANSUhEUgAAAJcAAAAwCAYAAAAchugvAAAABmJLR0QA/wD/AP+gvaeTAAANzklEQVR4nO2de5QV1ZXGf/tUvwCB5v0SCGCCiEFDy4oQEzAuMTBooqahEUbxEUXEEAyK8ZWeOCwTNaIDyYzGSILSNN1RQsBBHkacZBkGhfGBiYLYvFFQFOhu+3Hr7PmjbjfVdevevk3fbmDmfmvd1XVPnb3P3lXfrbNr1z7VkEYaaaRxukFSoaTH4vcGaG3mcIMONJYeYk17g6px9VPj8hFq3s+sqd2ybc7gT1IxXhqnB06MXKqS+9wHo42VAkd1vFjpaxTEgrHC8W0wKt62osbKVmNlRQa65J05A95LsS9pnGJoGrlK1Mmt2TFVVO8ylnM8EvnJFJdYGOvfRsVlveA8+PY9/f7SQr6lcZKRNLnaL/1glGPtv4uVYSZKkhMkVr2ct81yx2TOev2+Pnta0tE0Wh+Nk+uVVzLaHzjzZ44yVywmpcSq268cMa5M/+8H+xW3gs9ptBISkqvrivfa11SYUqNy2XHipJhY/r6qD782r9/d3t40TnfEJVfu8rJcW1m71iAjmkisY0Y5ZKxkiqWbUXKSI5a3z3H16Vcf7ndzmmCnP8LJtagsp0N27TqjclHjxNL9xkqJI2ZNdXXGpr139D3sVzXk0Q/7O7VyoYNMMC5XitIuHrE84glGdf4rj/S7o1WOQBothlBydSja/nujXNsIsXaKygPdzOHizbdcUJvMYF99aFennFpuF5c7RTkjlFj12+aG9fP7LEqtu2m0JmLI1aFo+1SjPJuAWCpWFliT85P9t/SuPJFBR9y7r28GdpGgl4QTSzCWStyMc9cu7FnWfDfTOBkw/i/ti97vapQnEhCrVlSu3XvrwFknSiyA1+f12XPmtjMvcyyPxyEWRmnrEJnafBfTOFnI8H9xrDwgSuc4xHJFKdg7feALqRi4tFRcYPaYu/a6YvXHAWLVjdkhFWOlcXJQf+XqVlLWU1R+EC/GEvQne6cPSgmx/BjTts9dxrIqhFg4LmtTPV4arYd6crnVkenGkhNKLOXPe28e9GhLGFBYKDZDuc5YecMf1xnkl396ss+6lhgzjdaBRy5VMZZr49wVWlGdhbRc3mnN/L6HO+7vfaGJ6Dhj5aYMY89b+evec1pqvDRaBwLQ9dntw8Vlc1geC5fle24bdNVJtjON0xBeQO/KxRKId+q30adOso1pnKbIABDLiDiPdI51yfz85Z1NUFiSr1nlNeVnEcms2j0ie2dhodiWMT2NUx0GwFGGhD4rtLIp2ew7wO+vqpxUUVO526q8WyuRHd03lW9ZeNnnw1vO/DROZRgAsfQJfQgN/0hW0eKrKy6wrha5qj1cC65VXKvnRVRe/NWYg2e0nAtpnKrIADBWOoaWzcDBZBVFaqXAYo2PWESs4lp6VknmJcCKFvMijbhYml/1T4LeH2g+VlDa5tLGZIsnVQzHml8H20W4a1JJm/9qTN4jl+KE1WM5rkSSdcJiO4UQy/sOXZLVczpDVb8OPBloniEir50MezxoN+DrgcYjSYla8+MQWVSZCzRKrrppsSqs0A/VpKczV9kaSiyrqMrbyeo5zdEeOC/wOS0fYZXkV/YB8uPsHleSXzW4MR0GwFg+Ca8gNf2SNaY6Uv1bV3V7kFiupfS+DblvJKsnjVMDFpkJZMbZLVZ0dmM6PHKplMUpTT4/WWN+uLrLUaX2Atfyr9bVDa7lpYjKLYN75E5OVkcapwZWXq5tgZsTdlKufeHKownDnbo811tG+VZszTtD8+bt7LX53i8dSMaoH67uchQIBo8tBlVtB/QFHGCfiHzeBFkBugK9gWPAfhGpaoJ8dnTsHGC3iBxtiu0+PSfkg6pm4tneGXCBgyLy0YnYEERFTvV1Ub1+lAP+MKlNTUbmdGBePD3RaVH/FmcxhajqpFQYnCqoqqjq9ar6Gp7D/wAfqqpVfR/YCxwXkbuSlJ0FfD+we7iIfJyGyZRBVf8A/CCweyuQLyKvNKGdz4AXfLuXikhBo+7VPnczGhtgcBvwzUTJ6KYNSFxDtCT/9sWDW/ja8xc5cYnW9LiRo3x+J/6ZI+rWLRvZrvxVlPHuAeTLNAzFr2AmIj8Bw6GL7aPYpRs89ZGjb0MrRt3VgFl/AxvJ/dTFqQbgMVA+MJgONQwPMhcuYkn58c2/lhK27rVHGkAzE9w/ETqkuvM4vxkMqRIZAhwEnfhmA1tj5iMb4PlmLSZKN3TsOL0j3Ln0zgsqKmHB3DDr/Pl/cFwW/ZkM1lUmDyB4HuN4PhKEq9FtDQbEF+YJdQfPzvAAlBgc2dpsewbRaolR6bPA5Wl3E0iqvfG2Pvk85Yl4PFIyrXx5Kp3pi+gjLZLPR/hSALz2QbJ7V2AWOzUwKpCLU0cs1sWCX/wn5dXGzVNkhKZMkbPpTvO9k5hEzBfh7HQYCfHHNOwj8tAVqBCTY1DNQd0cFa0m31W+uS3fqwvTKKZ3MPrp/3/2Q=="));

    /// <summary>
    /// Decodes a Base64 string into a frozen bitmap. Any exception, such as a FormatException from
    /// bad Base64 or a decoding error in EndInit, returns null to the caller instead of failing.
    /// </summary>
    private static ImageSource LoadImage(string base64)
    {
        try
        {
            // BeginInit and EndInit bracket the property assignments so the bitmap loads once,
            // with all settings in place, when EndInit is called.
            var src = new BitmapImage();
            src.BeginInit();
            // The MemoryStream wraps the decoded bytes; nothing here disposes it.
            src.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            // OnLoad makes EndInit read and decode the whole stream at once, so the bitmap holds
            // no reference to the stream after loading and stays usable without it.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.EndInit();
            // Freezing makes the cached image immutable and usable from any thread, which matters
            // because the static field hands one instance to every caller.
            src.Freeze();
            return src;
        }
        catch { return null!; }
    }

    /// <summary>Применить тему к корневому элементу окна/палитры; вложенные элементы её унаследуют.</summary>
    public static void Apply(FrameworkElement fe)
    {
        // Each call appends the shared Dictionary again, so applying twice to the same element
        // lists it twice in MergedDictionaries. The first access here also triggers the XAML
        // parse.
        fe.Resources.MergedDictionaries.Add(Dictionary);
        // TextBlock.FontFamily, FontSize and Foreground are inherited attached properties, so
        // setting them on the root passes the theme font and white text to every descendant that
        // does not set its own.
        TextBlock.SetFontFamily(fe, Font);
        TextBlock.SetFontSize(fe, FontSize);
        TextBlock.SetForeground(fe, Text);
        // Only a Control or a Panel receives the Bg background. A Window is a Control and gets all
        // four values set directly, while any other FrameworkElement gets only the dictionary and
        // the inherited text values.
        if (fe is Control c) { c.Background = Bg; c.Foreground = Text; c.FontFamily = Font; c.FontSize = FontSize; }
        else if (fe is Panel p) { p.Background = Bg; }
    }
}
