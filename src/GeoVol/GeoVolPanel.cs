/*
 * Builds the WPF side panel for surface and volume work. The panel holds groups of icon buttons, a
 * tree of surfaces, boundaries and cartograms, a boundary details box and an optional step-by-step
 * helper. The panel runs no drawing commands itself: every button and helper step only raises one
 * of the public events, and whatever subscribes to them does the work. The drawing state comes
 * back through SetTreeData, which rebuilds the tree, restores the previous selection and updates
 * the counters that drive the hint text. Tree checkboxes report quick visibility changes through
 * two Action events, and the helper's on/off flag is kept in the current user's registry.
 */
namespace ZenroZo.GeoVol;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using Microsoft.Win32;
using zenroZo.Ui;

public class GeoVolPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Created once in the constructor. The Tag of its selected TreeViewItem is the single source
    /// for SelectedSurfaceName, SelectedBoundaryName and SelectedCartogramName.
    /// </summary>
    private readonly System.Windows.Controls.TreeView              _tree;
    /// <summary>
    /// Its text is replaced by UpdateBoundaryDetails whenever the selection changes or the tree is
    /// rebuilt.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock             _boundaryDetailsLabel;
    /// <summary>
    /// True only while SetTreeData rebuilds the tree, so OnNodeChecked ignores checkbox changes
    /// made during the rebuild instead of forwarding them as user visibility changes.
    /// </summary>
    private bool                                                   _suppressTreeEvents;

    /// <summary>
    /// Each ...Requested event is raised with EventArgs.Empty by a panel button and, for some, by a
    /// helper step too; the subscriber decides what to do, typically from the Selected...Name
    /// properties.
    /// </summary>
    public event EventHandler? BuildSurfaceRequested;
    public event EventHandler? BuildSlopeSurfaceRequested;
    public event EventHandler? AddLineRequested;
    public event EventHandler? MoveLineRequested;
    public event EventHandler? DeleteLineRequested;
    public event EventHandler? SlopeToElevationRequested;
    public event EventHandler? DaylightToSurfaceRequested;
    public event EventHandler? ExtendSurfaceToDaylightRequested;
    public event EventHandler? AddPointsRequested;
    public event EventHandler? DeletePointRequested;
    public event EventHandler? MovePointRequested;
    public event EventHandler? BoundaryFromObjectRequested;
    public event EventHandler? AddBoundaryRequested;
    public event EventHandler? DeleteBoundaryRequested;
    public event EventHandler? FlipEdgeRequested;
    public event EventHandler? DeleteEdgeRequested;
    public event EventHandler? DrawEdgeRequested;
    public event EventHandler? RenameSurfaceRequested;
    public event EventHandler? DeleteSurfaceRequested;
    public event EventHandler? ToggleVisibilityRequested;
    public event EventHandler? MergeSurfacesRequested;
    public event EventHandler? BuildMidSurfaceRequested;
    public event EventHandler? CopySurfaceRequested;
    public event EventHandler? ShowTrianglesRequested;
    public event EventHandler? ContoursRequested;
    public event EventHandler? CrossProfileRequested;
    public event EventHandler? SlopeTicksRequested;
    public event EventHandler? FillHolesRequested;
    public event EventHandler? SurfaceFromFacesRequested;
    public event EventHandler? CalculateVolumeRequested;
    public event EventHandler? BuildProfileRequested;
    public event EventHandler? GradingCartogramRequested;
    public event EventHandler? ZeroWorkLineRequested;
    public event EventHandler? DeleteCartogramRequested;
    /// <summary>
    /// Arguments are the node's name and its new checkbox state, raised from OnNodeChecked for
    /// surface and boundary nodes respectively.
    /// </summary>
    public event Action<string, bool>? SurfaceQuickVisibilityChanged;
    public event Action<string, bool>? BoundaryQuickVisibilityChanged;
    /// <summary>
    /// Raised only by the development button at the bottom of the panel.
    /// </summary>
    public event EventHandler? UnloadPluginRequested;

    // --- Помощник ----------------------------------------------------------
    public static bool HelperEnabled
    {
        // A missing key, a missing value or any value other than "0" reads as enabled, and a
        // registry error also yields true, so the helper is shown by default. Example: no key
        // gives key null, then null != "0", so the result is true; a stored "0" gives false.
        get
        {
            try { using var key = Registry.CurrentUser.OpenSubKey(HelperRegPath);
                  return (key?.GetValue("Helper") as string) != "0"; }
            catch { return true; }
        }
        // Creates the key if needed and stores "1" or "0"; any failure is swallowed, so the panel
        // still switches but the choice is not remembered.
        set
        {
            try { using var key = Registry.CurrentUser.CreateSubKey(HelperRegPath);
                  key.SetValue("Helper", value ? "1" : "0"); } catch { }
        }
    }

    /// <summary>
    /// Used both by the checkbox handlers and from outside the panel. When the call comes from the
    /// checkbox, the box already shows the new state, so the comparison skips the assignment. When
    /// it comes from outside, setting IsChecked raises Checked or Unchecked, which re-enters this
    /// method with the same value and stops at the comparison, so there is no endless loop.
    /// </summary>
    public void SetHelperEnabled(bool on)
    {
        HelperEnabled = on;
        if (_helperCheck is not null && _helperCheck.IsChecked != on)
        {
            _helperCheck.IsChecked = on;
        }
        ApplyHelperVisibility();
    }

    // Переключатель помощника вверху панели.
    private System.Windows.Controls.CheckBox _helperCheck = null!;

    /// <summary>
    /// Reads the flag back from the registry rather than from a field, and shows or hides the
    /// stepper and the hint box together; the null checks let it run before either box exists.
    /// </summary>
    private void ApplyHelperVisibility()
    {
        var vis = HelperEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (_helperBox is not null) _helperBox.Visibility = vis;
        if (_hintBox is not null) _hintBox.Visibility = vis;
    }

    /// <summary>
    /// The initial IsChecked is set in the object initializer, before the handlers are attached, so
    /// creating the box does not write the registry.
    /// </summary>
    private System.Windows.UIElement BuildHelperToggle()
    {
        _helperCheck = new System.Windows.Controls.CheckBox
        {
            Content = "Помощник: подсказки по шагам",
            IsChecked = HelperEnabled,
            Foreground = GeoTheme.Text,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
            ToolTip = "Показать или скрыть помощника. То же - команда ПОМОЩНИКОБЪЕМОВ.",
        };
        _helperCheck.Checked   += (_, _) => SetHelperEnabled(true);
        _helperCheck.Unchecked += (_, _) => SetHelperEnabled(false);
        return _helperCheck;
    }

    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so the setting is per Windows user.
    /// </summary>
    private const string HelperRegPath = @"Software\zenroZo\GeoVol";

    // --- Подсказка-пошаговик -----------------------------------------------
    private System.Windows.Controls.Border         _helperBox = null!;
    private System.Windows.Controls.Border         _hintBox = null!;
    private System.Windows.Controls.TextBlock      _hintText = null!;

    /// <summary>
    /// Text is the step description and also the tooltip in the step list; Button is the caption on
    /// the Run button and the label in the list; Run raises a panel event. A step without Run gets
    /// no Run button, so the user leaves it with Next.
    /// </summary>
    private sealed class HelperStep
    {
        public string Text = "";
        public string? Button;
        public Action? Run;
    }

    /// <summary>
    /// ToString returns Title because the scenario objects themselves go into the ComboBox, and it
    /// displays items through ToString.
    /// </summary>
    private sealed class HelperScenario
    {
        public string Title = "";
        public List<HelperStep> Steps = new();
        public override string ToString() => Title;
    }

    /// <summary>
    /// Shorthand for the scenario tables. S("") makes a step with empty text, no button and no
    /// action; the list labels it "проверка" and only Back and Next act on it.
    /// </summary>
    private static HelperStep S(string text, string? button = null, Action? run = null)
        => new() { Text = text, Button = button, Run = run };

    /// <summary>
    /// Builds a new list on every call; the lambdas capture this, so each step raises the same
    /// event as the matching panel button. Running a step is therefore identical to pressing that
    /// button.
    /// </summary>
    private List<HelperScenario> Scenarios() => new()
    {
        new()
        {
            // The trailing S("") gives each such scenario a final step with no action, so after
            // the last real action the stepper moves onto it and the Run button disappears.
            Title = "Посчитать объём между двумя поверхностями",
            Steps =
            {
                S("Постройте первую поверхность (например, существующий рельеф) по точкам съёмки. Точки должны быть с отметками (Z).", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Задайте границу работ по замкнутой полилинии - объём считается только внутри неё.", "Создать границу по объекту", () => BoundaryFromObjectRequested?.Invoke(this, EventArgs.Empty)),
                S("Если нужно исключить участки (здания, колодцы) - добавьте границу с типом «Отверстие». Иначе нажмите «Далее».", "Добавить границу", () => AddBoundaryRequested?.Invoke(this, EventArgs.Empty)),
                S("Постройте вторую поверхность (проект или повторная съёмка) - тем же способом.", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Рассчитайте объём: укажите начальную, затем конечную поверхность.", "Рассчитать объём...", () => CalculateVolumeRequested?.Invoke(this, EventArgs.Empty)),
                S(""),
            },
        },
        new()
        {
            Title = "Построить картограмму земляных масс",
            Steps =
            {
                S("Постройте поверхность существующего рельефа по точкам (чёрные отметки).", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Задайте границу работ по замкнутой полилинии - картограмма строится внутри неё.", "Создать границу по объекту", () => BoundaryFromObjectRequested?.Invoke(this, EventArgs.Empty)),
                S("Постройте проектную поверхность (красные отметки).", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Постройте картограмму - отвечайте на запросы в командной строке.", "Построить картограмму...", () => GradingCartogramRequested?.Invoke(this, EventArgs.Empty)),
                S("При необходимости постройте линию нулевых работ.", "Линия нулевых работ...", () => ZeroWorkLineRequested?.Invoke(this, EventArgs.Empty)),
                S(""),
            },
        },
        new()
        {
            Title = "Объём до проектной отметки (котлован, площадка)",
            Steps =
            {
                S("Постройте поверхность по съёмке.", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Начертите полилинию контура и постройте откос до проектной отметки - отвечайте на запросы в командной строке.", "Откос до отметки...", () => SlopeToElevationRequested?.Invoke(this, EventArgs.Empty)),
                S("Задайте границу работ по замкнутой полилинии.", "Создать границу по объекту", () => BoundaryFromObjectRequested?.Invoke(this, EventArgs.Empty)),
                S("Рассчитайте объём между съёмкой и проектной поверхностью.", "Рассчитать объём...", () => CalculateVolumeRequested?.Invoke(this, EventArgs.Empty)),
            },
        },
        new()
        {
            Title = "Откос до существующей поверхности",
            Steps =
            {
                S("Постройте существующую поверхность по точкам.", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Начертите полилинию бровки и постройте откос до поверхности - отвечайте на запросы в командной строке.", "Подлить до поверхности...", () => DaylightToSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Если откос нужно продлить или укоротить до другой поверхности - выполните этот шаг, иначе «Далее».", "Продлить/укоротить...", () => ExtendSurfaceToDaylightRequested?.Invoke(this, EventArgs.Empty)),
                S("При необходимости рассчитайте объём.", "Рассчитать объём...", () => CalculateVolumeRequested?.Invoke(this, EventArgs.Empty)),
            },
        },
        new()
        {
            Title = "Построить и поправить поверхность",
            Steps =
            {
                S("Постройте поверхность по точкам.", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S("Включите показ треугольников, чтобы видеть рёбра.", "Триангуляция", () => ShowTrianglesRequested?.Invoke(this, EventArgs.Empty)),
                S("Ограничьте поверхность внешней границей.", "Создать границу по объекту", () => BoundaryFromObjectRequested?.Invoke(this, EventArgs.Empty)),
                S("Вырежьте отверстия (здания, колодцы) - граница с типом «Отверстие».", "Добавить границу", () => AddBoundaryRequested?.Invoke(this, EventArgs.Empty)),
                S("Поправьте неудачные треугольники: поверните ребро.", "Перевернуть ребро", () => FlipEdgeRequested?.Invoke(this, EventArgs.Empty)),
                S("Удалите лишнее ребро.", "Удалить ребро", () => DeleteEdgeRequested?.Invoke(this, EventArgs.Empty)),
                S("Дорисуйте недостающее ребро.", "Дорисовать ребро", () => DrawEdgeRequested?.Invoke(this, EventArgs.Empty)),
                S(""),
            },
        },
        new()
        {
            Title = "Продольный профиль",
            Steps =
            {
                S("Постройте поверхность (или две - существующую и проектную).", "Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty)),
                S(""),
                S("Постройте продольный профиль - отвечайте на запросы в командной строке.", "Продольный профиль...", () => BuildProfileRequested?.Invoke(this, EventArgs.Empty)),
            },
        },
    };

    /// <summary>
    /// Builds the scenario picker, the clickable step list, the current step text and the Run, Back
    /// and Next buttons. All navigation state lives in _stepIndex and _stepsDone, and every change
    /// ends in ShowStep, which redraws everything from that state.
    /// </summary>
    private System.Windows.Controls.Border BuildHelper()
    {
        var panel = new System.Windows.Controls.StackPanel();

        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Что хотите сделать?",
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = GeoTheme.BrandBlue,
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
        });

        _scenarioCombo = new System.Windows.Controls.ComboBox { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        // The placeholder is a plain string, not a HelperScenario, so choosing it makes
        // CurrentScenario null and ShowStep hides all step controls.
        _scenarioCombo.Items.Add("— выберите —");
        foreach (var sc in Scenarios()) { _scenarioCombo.Items.Add(sc); }
        // Set before SelectionChanged is subscribed, so no ShowStep runs before _stepsList and the
        // buttons are created; the explicit ShowStep call below does the first render.
        _scenarioCombo.SelectedIndex = 0;
        // Switching scenario restarts at the first step with nothing marked done.
        _scenarioCombo.SelectionChanged += (_, _) => { _stepIndex = 0; _stepsDone.Clear(); ShowStep(); };
        panel.Children.Add(_scenarioCombo);

        _stepsList = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
        panel.Children.Add(_stepsList);

        _stepTitle = new System.Windows.Controls.TextBlock { Foreground = GeoTheme.Text2 };
        _stepText = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = GeoTheme.Text,
            Margin = new System.Windows.Thickness(0, 2, 0, 6),
        };
        panel.Children.Add(_stepTitle);
        panel.Children.Add(_stepText);

        var buttons = new System.Windows.Controls.WrapPanel();
        // Marks the step done before running it, so the checkmark stays even if the command
        // started by the event is cancelled. It then advances unless already on the last step; for
        // example, with 6 steps and index 5 it stays at 5. The ! relies on this button being
        // visible only while a scenario is selected.
        _stepRun = zenroZo.Ui.GeoUi.Button("Выполнить", () =>
        {
            var step = CurrentStep();
            if (step?.Run is null) return;
            _stepsDone.Add(_stepIndex);
            step.Run();
            if (_stepIndex < CurrentScenario()!.Steps.Count - 1) _stepIndex++;
            ShowStep();
        }, 90);
        // Never goes below 0 and does not clear done marks.
        _stepBack = zenroZo.Ui.GeoUi.Button("◀ Назад", () => { if (_stepIndex > 0) _stepIndex--; ShowStep(); }, 70);
        // Marks the current step done without running anything and caps at the last index, the
        // same way the Run button does; on the last step the button is disabled anyway by
        // ShowStep.
        _stepNext = zenroZo.Ui.GeoUi.Button("Далее ▶", () =>
        {
            _stepsDone.Add(_stepIndex);
            if (_stepIndex < CurrentScenario()!.Steps.Count - 1) _stepIndex++;
            ShowStep();
        }, 70);
        foreach (var btn in new[] { _stepRun, _stepBack, _stepNext })
        {
            btn.Margin = new System.Windows.Thickness(0, 0, 4, 4);
            buttons.Children.Add(btn);
        }
        // Only the Run button gets the primary style, set after the shared margin loop.
        _stepRun.Style = zenroZo.Ui.GeoTheme.PrimaryButtonStyle;
        panel.Children.Add(buttons);

        // First render with the placeholder selected, which hides the step controls.
        ShowStep();

        return new System.Windows.Controls.Border
        {
            Child = panel,
            Padding = new System.Windows.Thickness(8, 6, 8, 6),
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
            BorderBrush = GeoTheme.BrandBlue,
            BorderThickness = new System.Windows.Thickness(1),
            Background = GeoTheme.Bg2,
            CornerRadius = new System.Windows.CornerRadius(4),
        };
    }

    /// <summary>
    /// Null both for the placeholder and when nothing is selected.
    /// </summary>
    private HelperScenario? CurrentScenario() => _scenarioCombo?.SelectedItem as HelperScenario;

    /// <summary>
    /// The bounds check returns null instead of throwing when the index is outside the step list.
    /// </summary>
    private HelperStep? CurrentStep()
    {
        var sc = CurrentScenario();
        return sc is not null && _stepIndex < sc.Steps.Count ? sc.Steps[_stepIndex] : null;
    }

    /// <summary>
    /// Rebuilds the whole step list on every call instead of updating rows, so the checkmarks, the
    /// highlight and the button states always match _stepIndex and _stepsDone.
    /// </summary>
    private void ShowStep()
    {
        var sc = CurrentScenario();
        _stepsList.Children.Clear();
        var hasScenario = sc is not null;
        // Clearing the list above plus hiding these five controls leaves only the scenario picker
        // when no scenario is chosen.
        foreach (var e in new System.Windows.UIElement[] { _stepTitle, _stepText, _stepRun, _stepBack, _stepNext })
        {
            e.Visibility = hasScenario ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        if (sc is null)
        {
            return;
        }
        for (var i = 0; i < sc.Steps.Count; i++)
        {
            // A per-iteration copy for the click handler; the for-loop variable is one shared
            // variable, so capturing i would give every row the final value, Steps.Count.
            var idx = i;
            var item = new System.Windows.Controls.TextBlock
            {
                Text = (_stepsDone.Contains(i) ? "✓ " : "   ") + (i + 1) + ". " + (sc.Steps[i].Button ?? "проверка"),
                Foreground = i == _stepIndex ? zenroZo.Ui.GeoTheme.BrandBlue : _stepsDone.Contains(i) ? zenroZo.Ui.GeoTheme.Text2 : zenroZo.Ui.GeoTheme.Text,
                FontWeight = i == _stepIndex ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = sc.Steps[i].Text,
            };
            // Clicking a row jumps straight to that step without marking anything done.
            item.MouseLeftButtonUp += (_, _) =>
            {
                _stepIndex = idx;
                ShowStep();
            };
            _stepsList.Children.Add(item);
        }
        // Indexes directly because _stepIndex is reset to 0 on every scenario change and is
        // otherwise set only to valid indexes by the buttons and rows.
        var cur = sc.Steps[_stepIndex];
        _stepTitle.Text = "Шаг " + (_stepIndex + 1) + " из " + sc.Steps.Count;
        _stepText.Text = cur.Text;
        // Steps without an action hide the Run button, leaving Back and Next.
        _stepRun.Visibility = cur.Run != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The caption changes only when the step names a button.
        if (cur.Button != null)
        {
            _stepRun.Content = "Выполнить: " + cur.Button;
        }
        // Back is disabled on the first step and Next on the last.
        _stepBack.IsEnabled = _stepIndex > 0;
        _stepNext.IsEnabled = _stepIndex < sc.Steps.Count - 1;
    }

    private System.Windows.Controls.ComboBox          _scenarioCombo = null!;
    private System.Windows.Controls.StackPanel        _stepsList = null!;
    private System.Windows.Controls.TextBlock         _stepTitle = null!;
    private System.Windows.Controls.TextBlock         _stepText = null!;
    private System.Windows.Controls.Button             _stepRun = null!;
    private System.Windows.Controls.Button             _stepBack = null!;
    private System.Windows.Controls.Button             _stepNext = null!;
    /// <summary>
    /// Counts of surfaces, boundaries and cartograms copied in SetTreeData; UpdateHint is their
    /// only reader.
    /// </summary>
    private int                                        _nSurf, _nBound, _nCarto;
    private int                                        _stepIndex;
    /// <summary>
    /// Indexes of steps marked done in the current scenario; cleared on scenario change.
    /// </summary>
    private readonly HashSet<int>                      _stepsDone = new();

    /// <summary>
    /// Picks one hint from the counts, checking in this order: no surfaces, no boundaries, exactly
    /// one surface, no cartograms, otherwise. Because the boundary test comes before the surface
    /// count, 2 surfaces and 0 boundaries still give the step 2 text. 1 surface with 1 boundary
    /// gives step 3, and 2 surfaces, 1 boundary and 0 cartograms give step 4.
    /// </summary>
    private void UpdateHint()
    {
        // Returns without text if the hint block has not been created yet.
        if (_hintText is null)
        {
            return;
        }
        string hint;
        if (_nSurf == 0)
        {
            hint = "Шаг 1. Постройте первую поверхность: выделите точки с отметками (Z) и нажмите «Построить поверхность». "
                 + "Если рельеф задан двумя линиями - «Построить по 2 линиям». "
                 + "Не знаете, с чего начать - выберите задачу в «Что хотите сделать?» выше.";
        }
        else if (_nBound == 0)
        {
            hint = "Шаг 2. Поверхность есть. Задайте границу работ: начертите замкнутую полилинию по контуру участка и нажмите «Создать границу по объекту». "
                 + "Нужно исключить участки - добавьте границу с типом «Отверстие».";
        }
        else if (_nSurf == 1)
        {
            hint = "Шаг 3. Граница задана. Постройте вторую поверхность (проект или повторная съёмка) - тем же способом, что и первую. "
                 + "Без второй поверхности объём и картограмму не построить.";
        }
        else if (_nCarto == 0)
        {
            hint = "Шаг 4. Всё готово: «Рассчитать объём...» (выемка, насыпь, баланс) или «Построить картограмму...» (метод квадратов по ГОСТ).";
        }
        else
        {
            hint = "Картограмма построена. Можно добавить «Линию нулевых работ» или рассчитать объём для сверки. "
                 + "Цвета частей картограммы меняются в свойствах её слоёв.";
        }
        _hintText.Text = "Подсказка: " + hint;
    }

    /// <summary>
    /// For a boundary node this returns the surface it is listed under, so commands work on that
    /// surface. A boundary under the "Без поверхности" group, a cartogram or a group header gives
    /// null.
    /// </summary>
    public string? SelectedSurfaceName => SelectedTag switch
    {
        SurfaceNodeData sd => sd.Name,
        BoundaryNodeData bd => bd.ParentSurfaceName,
        _ => null,
    };

    public string? SelectedBoundaryName => (SelectedTag as BoundaryNodeData)?.Name;

    public string? SelectedCartogramName => (SelectedTag as CartogramNodeData)?.Name;

    /// <summary>
    /// Group header nodes carry a null Tag, so selecting one reads as no selection in all three
    /// properties.
    /// </summary>
    private object? SelectedTag => (_tree.SelectedItem as System.Windows.Controls.TreeViewItem)?.Tag;

    /// <summary>
    /// The order of steps matters. _hintBox must exist before UpdateHint and ApplyHelperVisibility
    /// run, and _tree and _boundaryDetailsLabel are readonly, so they can only be assigned here.
    /// </summary>
    public GeoVolPanel()
    {
        zenroZo.Ui.GeoTheme.Apply(this);

        var content = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
        Content = new System.Windows.Controls.ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        content.Children.Add(BuildHelperToggle());
        _helperBox = BuildHelper();
        content.Children.Add(_helperBox);

        content.Children.Add(zenroZo.Ui.GeoUi.Label("Поверхности и границы:", false));

        _tree = new System.Windows.Controls.TreeView
        {
            Height           = 220,
            Background       = GeoTheme.Bg3,
            Foreground       = GeoTheme.Text,
            BorderBrush      = GeoTheme.Border,
            Margin           = new System.Windows.Thickness(0, 0, 0, 4),
        };
        // Синее выделение (как у точек на холсте), свой цвет - через локальные ресурсы
        // TreeView: текст выделенной строки совпадает с обычным.
        var selBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 110, 138));
        // The same brush is shared by several resource keys; freezing makes it immutable and
        // cheaper for WPF to use.
        selBrush.Freeze();
        // Putting the SystemColors keys in the tree's own resources changes the selection colours
        // only for items inside this tree.
        _tree.Resources[System.Windows.SystemColors.HighlightBrushKey] = selBrush;
        _tree.Resources[System.Windows.SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
        _tree.Resources[System.Windows.SystemColors.InactiveSelectionHighlightBrushKey] = selBrush;
        _tree.Resources[System.Windows.SystemColors.InactiveSelectionHighlightTextBrushKey] = System.Windows.Media.Brushes.White;
        // Системные ресурсы Classic-темы AutoCAD (ControlBrush - 3D-тень).
        _tree.Resources[System.Windows.SystemColors.ControlBrushKey] = selBrush;
        // Every selection change refreshes the boundary details box.
        _tree.SelectedItemChanged += OnTreeSelectionChanged;
        content.Children.Add(_tree);

        _hintText = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = GeoTheme.Text,
        };
        _hintBox = new System.Windows.Controls.Border
        {
            Child = _hintText,
            Padding = new System.Windows.Thickness(6, 4, 6, 4),
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
            BorderBrush = GeoTheme.BrandBlue,
            BorderThickness = new System.Windows.Thickness(1),
            Background = GeoTheme.Bg2,
            CornerRadius = new System.Windows.CornerRadius(3),
        };
        content.Children.Add(_hintBox);
        // With all counts still 0, this shows the step 1 hint.
        UpdateHint();
        // Applies the stored helper flag now that both the stepper and the hint box exist.
        ApplyHelperVisibility();

        _boundaryDetailsLabel = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground   = GeoTheme.Text2,
            Text         = "Выберите границу в дереве, чтобы увидеть её свойства.",
        };
        // MinHeight keeps the box the same size whether it shows the prompt or the three-line
        // details.
        content.Children.Add(new System.Windows.Controls.Border
        {
            Child = _boundaryDetailsLabel, MinHeight = 60, Padding = new System.Windows.Thickness(6, 4, 6, 4),
            Margin = new System.Windows.Thickness(0, 0, 0, 10), BorderBrush = GeoTheme.Border,
            BorderThickness = new System.Windows.Thickness(1), Background = GeoTheme.Bg2,
            CornerRadius = new System.Windows.CornerRadius(3) });

        // Каждая группа занимает новую строку.
        content.Children.Add(BuildGroup("Точки",
            Btn("Построить поверхность", () => BuildSurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "build_surface_32.png"),
            Btn("Добавить точки...", () => AddPointsRequested?.Invoke(this, EventArgs.Empty), icon: "add_points_32.png"),
            Btn("Удалить точку...", () => DeletePointRequested?.Invoke(this, EventArgs.Empty), icon: "delete_point_32.png"),
            Btn("Переместить точку...", () => MovePointRequested?.Invoke(this, EventArgs.Empty), icon: "move_point_32.png")));

        // Buttons created with enabled: false still show their tooltip on hover, but do nothing
        // when pressed.
        content.Children.Add(BuildGroup("Поверхность по линиям",
            Btn("Построить по 2 линиям", () => BuildSlopeSurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "build_surface_lines_32.png"),
            Btn("Добавить линию", () => AddLineRequested?.Invoke(this, EventArgs.Empty), icon: "add_line_32.png", enabled: false),
            Btn("Переместить линию", () => MoveLineRequested?.Invoke(this, EventArgs.Empty), icon: "move_line_32.png", enabled: false),
            Btn("Удалить линию", () => DeleteLineRequested?.Invoke(this, EventArgs.Empty), icon: "delete_line_32.png", enabled: false),
            Btn("Откос до отметки...", () => SlopeToElevationRequested?.Invoke(this, EventArgs.Empty), icon: "slope_to_elevation_32.png"),
            Btn("Подлить до поверхности...", () => DaylightToSurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "daylight_to_surface_32.png"),
            Btn("Продлить/укоротить до другой поверхности...", () => ExtendSurfaceToDaylightRequested?.Invoke(this, EventArgs.Empty), icon: "extend_surface_32.png"),
            Btn("Штрихи откоса...", () => SlopeTicksRequested?.Invoke(this, EventArgs.Empty), icon: "slope_line_32.png")));

        content.Children.Add(BuildGroup("Границы",
            Btn("Создать границу по объекту", () => BoundaryFromObjectRequested?.Invoke(this, EventArgs.Empty), icon: "boundary_from_object_32.png"),
            Btn("Добавить границу", () => AddBoundaryRequested?.Invoke(this, EventArgs.Empty), icon: "add_boundary_32.png"),
            Btn("Удалить границу", () => DeleteBoundaryRequested?.Invoke(this, EventArgs.Empty), icon: "delete_boundary_32.png")));

        content.Children.Add(BuildGroup("Редактирование",
            Btn("Перевернуть ребро", () => FlipEdgeRequested?.Invoke(this, EventArgs.Empty), icon: "flip_edge_32.png"),
            Btn("Удалить ребро", () => DeleteEdgeRequested?.Invoke(this, EventArgs.Empty), icon: "delete_edge_32.png"),
            Btn("Дорисовать ребро", () => DrawEdgeRequested?.Invoke(this, EventArgs.Empty), icon: "draw_edge_32.png"),
            Btn("Переименовать...", () => RenameSurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "rename_32.png"),
            Btn("Удалить", () => DeleteSurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "delete_surface_32.png"),
            Btn("Видимость поверхности...", () => ToggleVisibilityRequested?.Invoke(this, EventArgs.Empty), icon: "toggle_visibility_32.png"),
            Btn("Объединить поверхности...", () => MergeSurfacesRequested?.Invoke(this, EventArgs.Empty), icon: "merge_surfaces_32.png"),
            Btn("Копировать поверхность...", () => CopySurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "copy_surface_32.png")));

        // The last button in this group has no action and is disabled, so Btn attaches no Click
        // handler to it.
        content.Children.Add(BuildGroup("Визуализация поверхности",
            Btn("Триангуляция", () => ShowTrianglesRequested?.Invoke(this, EventArgs.Empty), icon: "triangles_32.png"),
            Btn("Горизонтали", () => ContoursRequested?.Invoke(this, EventArgs.Empty), icon: "contours_32.png"),
            Btn("Заполнить отверстия", () => FillHolesRequested?.Invoke(this, EventArgs.Empty), icon: "fill_hole_32.png"),
            Btn("Поверхность из 3D-граней", () => SurfaceFromFacesRequested?.Invoke(this, EventArgs.Empty), icon: "build_surface_32.png"),
            Btn("Нулевая линия перехода", null, icon: "zero_line_32.png", enabled: false)));

        content.Children.Add(BuildGroup("Объёмы",
            Btn("Рассчитать объём...", () => CalculateVolumeRequested?.Invoke(this, EventArgs.Empty), icon: "calculate_volume_32.png"),
            Btn("Средняя поверхность объёма...", () => BuildMidSurfaceRequested?.Invoke(this, EventArgs.Empty), icon: "merge_surfaces_32.png")));

        content.Children.Add(BuildGroup("Профиль",
            Btn("Продольный профиль...", () => BuildProfileRequested?.Invoke(this, EventArgs.Empty), icon: "profile_32.png"),
            Btn("Поперечный профиль...", () => CrossProfileRequested?.Invoke(this, EventArgs.Empty), icon: "profcross_32.png")));

        content.Children.Add(BuildGroup("Картограмма земляных масс",
            Btn("Построить картограмму...", () => GradingCartogramRequested?.Invoke(this, EventArgs.Empty), icon: "cartogram_32.png"),
            Btn("Линия нулевых работ (сплайн)...", () => ZeroWorkLineRequested?.Invoke(this, EventArgs.Empty), icon: "zero_line_32.png"),
            Btn("Удалить картограмму", () => DeleteCartogramRequested?.Invoke(this, EventArgs.Empty), icon: "delete_surface_32.png")));

        // Выгрузить сборку плагина - для пересборки без перезапуска AutoCAD.
        var unloadBtn = zenroZo.Ui.GeoUi.Button("Выгрузить плагин (DEV)",
            () => UnloadPluginRequested?.Invoke(this, EventArgs.Empty), 96);
        // Left alignment keeps the button at its set width instead of stretching across the panel.
        unloadBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        unloadBtn.ToolTip = "Освобождает ресурсы плагина (палитра, кнопка ленты, подписки), чтобы NETUNLOAD/пересборка/NETLOAD сработали без перезапуска. Временная кнопка.";
        content.Children.Add(zenroZo.Ui.GeoUi.Group("Разработка (временно)", unloadBtn));
    }

    /// <summary>
    /// Raised both by the user and by the node reselection in SetTreeData; it is deliberately not
    /// gated by _suppressTreeEvents, so the details stay current after a rebuild.
    /// </summary>
    private void OnTreeSelectionChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
    {
        UpdateBoundaryDetails();
    }

    /// <summary>
    /// These payload classes sit in TreeViewItem.Tag, so the node kind is found by pattern matching
    /// and the name is kept apart from the displayed label.
    /// </summary>
    private sealed class SurfaceNodeData
    {
        public string Name { get; }
        public SurfaceNodeData(string name) => Name = name;
    }
    private sealed class CartogramNodeData
    {
        public string Name { get; }
        public CartogramNodeData(string name) => Name = name;
    }
    /// <summary>
    /// ParentSurfaceName is the surface this node is listed under, and null under the orphan group.
    /// A boundary used by several surfaces gets one node per surface, each with its own parent.
    /// </summary>
    private sealed class BoundaryNodeData
    {
        public string Name { get; }
        public string? ParentSurfaceName { get; }
        public string TypeLabel { get; }
        public string SourceDescription { get; }
        public IReadOnlyList<string> UsedBySurfaces { get; }

        public BoundaryNodeData(string name, string? parentSurfaceName, string typeLabel, string sourceDescription, IReadOnlyList<string> usedBySurfaces)
        {
            Name = name;
            ParentSurfaceName = parentSurfaceName;
            TypeLabel = typeLabel;
            SourceDescription = sourceDescription;
            UsedBySurfaces = usedBySurfaces;
        }
    }

    /// <summary>
    /// Maps a checkbox change to the matching quick-visibility event by node kind; nodes of other
    /// kinds have no checkbox, so only these two cases arise.
    /// </summary>
    private void OnNodeChecked(System.Windows.Controls.TreeViewItem item, bool isChecked)
    {
        if (_suppressTreeEvents) { return; }
        if (item.Tag is SurfaceNodeData sd)
        {
            SurfaceQuickVisibilityChanged?.Invoke(sd.Name, isChecked);
        }
        else if (item.Tag is BoundaryNodeData bd)
        {
            BoundaryQuickVisibilityChanged?.Invoke(bd.Name, isChecked);
        }
    }

    /// <summary>
    /// A null isChecked means no checkbox, which is used for group headers and cartograms. group
    /// switches to the secondary bold style. Nodes start expanded so boundaries are visible under
    /// their surfaces.
    /// </summary>
    private System.Windows.Controls.TreeViewItem MakeNode(string text, object? tag, bool? isChecked, bool group = false)
    {
        var header = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var item = new System.Windows.Controls.TreeViewItem { Tag = tag, Header = header, IsExpanded = true };
        item.Foreground = zenroZo.Ui.GeoTheme.Text; // переопределяет унаследованный от TreeView
        if (isChecked.HasValue)
        {
            // IsChecked is set before the handlers are attached, so the initial state is never
            // reported as a change.
            var cb = new System.Windows.Controls.CheckBox
            {
                IsChecked = isChecked.Value,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // The lambdas capture the item and pass it in, so the handler reads the Tag of the
            // node that owns this checkbox.
            cb.Checked += (s, e) => OnNodeChecked(item, true);
            cb.Unchecked += (s, e) => OnNodeChecked(item, false);
            header.Children.Add(cb);
        }
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            Foreground = group ? zenroZo.Ui.GeoTheme.Text2 : zenroZo.Ui.GeoTheme.Text,
            FontWeight = group ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        return item;
    }

    /// <summary>
    /// Replaces the entire tree contents with the given state. The resulting order is: the orphan
    /// boundary group if any, then the surfaces with their boundaries, then the cartogram group if
    /// any.
    /// </summary>
    public void SetTreeData(
        IEnumerable<(string Name, IReadOnlyList<string> BoundaryNames, string Visibility, bool Visible)> surfaces,
        IEnumerable<(string Name, string TypeLabel, string SourceDescription, bool Visible, IReadOnlyList<string> UsedBySurfaces)> boundaries,
        IEnumerable<string> cartograms)
    {
        // Materialized once, so the Count calls and loops below do not re-run a lazy source and
        // all see the same items.
        surfaces = surfaces.ToList();
        boundaries = boundaries.ToList();
        cartograms = cartograms.ToList();

        // Данные для подсказки-пошаговика.
        _nSurf = surfaces.Count();
        _nBound = boundaries.Count();
        _nCarto = cartograms.Count();
        UpdateHint();
        string? restoreSurface = null;
        string? restoreBoundaryName = null;
        string? restoreBoundaryParent = null;
        string? restoreCartogram = null;
        var hadSelection = false;
        // Selection is remembered by name, and for boundaries also by parent surface, because the
        // TreeViewItem objects are about to be discarded and the same boundary may appear under
        // several surfaces.
        switch (SelectedTag)
        {
            case SurfaceNodeData sd:
                restoreSurface = sd.Name;
                hadSelection = true;
                break;
            case BoundaryNodeData bd:
                restoreBoundaryName = bd.Name;
                restoreBoundaryParent = bd.ParentSurfaceName;
                hadSelection = true;
                break;
            case CartogramNodeData cd:
                restoreCartogram = cd.Name;
                hadSelection = true;
                break;
        }

        // Raised for the whole rebuild; the finally block resets it even if building a node
        // throws.
        _suppressTreeEvents = true;
        try
        {
            _tree.Items.Clear();
            var boundaryRows = boundaries.ToList();
            // A boundary whose UsedBySurfaces is empty goes under "Без поверхности" with a null
            // parent.
            var orphans = boundaryRows.Where(b => b.UsedBySurfaces.Count == 0).ToList();
            if (orphans.Count > 0)
            {
                // A group header with a null Tag, so selecting it gives no surface, boundary or
                // cartogram.
                var orphanNode = MakeNode("Без поверхности", null, null, true);
                foreach (var b in orphans)
                {
                    orphanNode.Items.Add(MakeBoundaryNode(b, null));
                }
                _tree.Items.Add(orphanNode);
            }
            foreach (var s in surfaces)
            {
                var label = s.Name;
                // The suffix is display only. Example: Name "Рельеф" with Visibility "скрыто" is
                // shown as "Рельеф   (скрыто)", while an empty value or "показано всё" adds
                // nothing.
                if (!string.IsNullOrEmpty(s.Visibility) && s.Visibility != "показано всё")
                {
                    label += "   (" + s.Visibility + ")";
                }
                // The node data keeps the plain name without the suffix, so SelectedSurfaceName
                // and FindNode use the real surface name.
                var surfaceNode = MakeNode(label, new SurfaceNodeData(s.Name), s.Visible);
                foreach (var boundaryName in s.BoundaryNames)
                {
                    // FirstOrDefault on a tuple list returns a default tuple whose Name is null,
                    // so a name with no matching boundary row is skipped; with duplicate names the
                    // first row wins.
                    var b = boundaryRows.FirstOrDefault(x => x.Name == boundaryName);
                    if (b.Name is not null)
                    {
                        surfaceNode.Items.Add(MakeBoundaryNode(b, s.Name));
                    }
                }
                _tree.Items.Add(surfaceNode);
            }
            // The cartogram group is added only when there is at least one cartogram.
            var cartogramList = cartograms.ToList();
            if (cartogramList.Count > 0)
            {
                var cartogramNode = MakeNode("Картограммы", null, null, true);
                foreach (var c in cartogramList)
                {
                    cartogramNode.Items.Add(MakeNode(c, new CartogramNodeData(c), null));
                }
                _tree.Items.Add(cartogramNode);
            }

            if (hadSelection)
            {
                // Setting IsSelected raises SelectedItemChanged, which refreshes the details; if
                // the old item no longer exists, the tree is left with nothing selected.
                var node = FindNode(restoreSurface, restoreBoundaryName, restoreBoundaryParent, restoreCartogram);
                if (node is not null)
                {
                    node.IsSelected = true;
                }
            }
        }
        finally
        {
            _suppressTreeEvents = false;
        }

        // Runs even when no node was reselected, so the details box falls back to the prompt
        // instead of describing a boundary that is gone.
        UpdateBoundaryDetails();
    }

    /// <summary>
    /// Searches only the top level and the direct children. Surfaces match at the top level;
    /// boundaries match as children by name and parent; cartograms match as children. A null
    /// boundaryParent matches a boundary under the orphan group, whose ParentSurfaceName is also
    /// null, and the first match in tree order is returned.
    /// </summary>
    private System.Windows.Controls.TreeViewItem? FindNode(string? surfaceName, string? boundaryName, string? boundaryParent, string? cartogramName = null)
    {
        foreach (var item in _tree.Items.OfType<System.Windows.Controls.TreeViewItem>())
        {
            if (surfaceName is not null && item.Tag is SurfaceNodeData s && s.Name == surfaceName)
            {
                return item;
            }
            foreach (var child in item.Items.OfType<System.Windows.Controls.TreeViewItem>())
            {
                if (boundaryName is not null && child.Tag is BoundaryNodeData b
                    && b.Name == boundaryName && b.ParentSurfaceName == boundaryParent)
                {
                    return child;
                }
                if (cartogramName is not null && child.Tag is CartogramNodeData c && c.Name == cartogramName)
                {
                    return child;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The label is shown as "name — type", and the checkbox starts from the boundary's Visible
    /// flag.
    /// </summary>
    private System.Windows.Controls.TreeViewItem MakeBoundaryNode(
        (string Name, string TypeLabel, string SourceDescription, bool Visible, IReadOnlyList<string> UsedBySurfaces) b,
        string? parentSurface)
    {
        return MakeNode(
            $"{b.Name} — {b.TypeLabel}",
            new BoundaryNodeData(b.Name, parentSurface, b.TypeLabel, b.SourceDescription, b.UsedBySurfaces),
            b.Visible);
    }

    /// <summary>
    /// Any selection other than a boundary node, including none, shows the prompt text.
    /// </summary>
    private void UpdateBoundaryDetails()
    {
        _boundaryDetailsLabel.Text = SelectedTag is BoundaryNodeData data
            ? BuildBoundaryDetailsText(data)
            : "Выберите границу в дереве, чтобы увидеть её свойства.";
    }

    /// <summary>
    /// Produces three lines: type, source and the surfaces that use it. Example: UsedBySurfaces
    /// ["Рельеф", "Проект"] gives "Применена к поверхностям: Рельеф, Проект".
    /// </summary>
    private static string BuildBoundaryDetailsText(BoundaryNodeData data)
    {
        var usedText = data.UsedBySurfaces.Count == 0
            ? "не применена ни к одной поверхности"
            : string.Join(", ", data.UsedBySurfaces);
        return $"Тип: {data.TypeLabel}\n" +
               $"Источник: {data.SourceDescription}\n" +
               $"Применена к поверхностям: {usedText}";
    }

    // Кнопки: крупные иконки, подпись во всплывающей подсказке.
    private const double ButtonSide = 40;

    /// <summary>
    /// Makes a square icon button whose label lives only in the tooltip.
    /// </summary>
    private static System.Windows.Controls.Button Btn(string label, Action? onClick, string? icon = null, bool enabled = true)
    {
        var button = new System.Windows.Controls.Button
        {
            Width = ButtonSide,
            Height = ButtonSide,
            Margin = new System.Windows.Thickness(3),
            IsEnabled = enabled,
            ToolTip = label,
            Padding = new System.Windows.Thickness(0),
        };
        // Отключённая кнопка тоже показывает подсказку.
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(button, true);
        // The delay is in milliseconds.
        System.Windows.Controls.ToolTipService.SetInitialShowDelay(button, 300);
        // A missing icon name or a failed load leaves a "?" text in place of the picture.
        var image = icon is null ? null : LoadIcon(icon);
        if (image is not null)
        {
            button.Content = new System.Windows.Controls.Image { Source = image, Width = 28, Height = 28 };
        }
        else
        {
            button.Content = new System.Windows.Controls.TextBlock { Text = "?", HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        }
        // A null onClick attaches no handler, so the button does nothing when pressed.
        if (onClick is not null)
        {
            button.Click += (s, e) => onClick();
        }
        return button;
    }

    /// <summary>Загрузить иконку кнопки из встроенных ресурсов.</summary>
    private static System.Windows.Media.ImageSource? LoadIcon(string fileName)
    {
        // Decodes the icon bytes into a frozen bitmap; any failure returns null so that Btn shows
        // "?" instead.
        try
        {
            // No bytes for the name means no icon, reported as null without throwing.
            var bytes = GeoVolIcons.GetBytes(fileName);
            if (bytes is null) return null;
            var source = new System.Windows.Media.Imaging.BitmapImage();
            source.BeginInit();
            source.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the
            // MemoryStream afterwards.
            source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            source.EndInit();
            // Freezing makes the bitmap read-only, so it can be used across threads and shared by
            // several elements.
            source.Freeze();
            return source;
        }
        catch
        {
            // Any exception, such as invalid image data, ends here and is reported as no icon.
            return null;
        }
    }

    /// <summary>
    /// Buttons flow left to right in a WrapPanel and wrap onto new lines when the panel is narrow.
    /// </summary>
    private static System.Windows.Controls.GroupBox BuildGroup(string title, params System.Windows.Controls.Button[] buttons)
    {
        var wrap = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var b in buttons)
        {
            wrap.Children.Add(b);
        }
        // GeoUi.Group wraps the panel under the title; this method then sets padding and the
        // bottom margin on the GroupBox it returns.
        var group = zenroZo.Ui.GeoUi.Group(title, wrap);
        group.Padding = new System.Windows.Thickness(4, 4, 4, 4);
        group.Margin = new System.Windows.Thickness(0, 0, 0, 8);
        return group;
    }

}
