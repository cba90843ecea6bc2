//---------------------------------------------------------------------------------------------------------------------
// 👑👑 Тёмная тема геоДизайн
//---------------------------------------------------------------------------------------------------------------------

// = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
// 📚 Используемые библиотеки
// = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =

using System.Windows;

namespace zenroZo.Ui
{
    // = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
    // 📘 Тема: тёмная
    // = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =

    static class GeoDarkTheme
    {
        // = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
        // 📘 Опишем ресурсы темы в формате XAML
        // = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =

        // Примечание:
        //---------
        // 👑 Формат записи XAML содержимого должен быть в Unicode —
        // благодаря чему сборка на не англоязычных ОС
        // (в примере русскоязычный) будет выполнятся корректно

        public const string Xaml =
@"<!-- = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = -->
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

</ResourceDictionary>";
    }
}
