/*
 * Registers an attached string property Placeholder, owned by DatePickerHelper, with static get
 * and set accessors for any DependencyObject.
 */
using System.Windows;

namespace zenroZo.Ui;

/// <summary>Attached property Placeholder для DatePicker.</summary>
public static class DatePickerHelper
{
    public static void SetPlaceholder(DependencyObject element, string value) =>
        element.SetValue(PlaceholderProperty, value);

    public static string GetPlaceholder(DependencyObject element) =>
        (string)element.GetValue(PlaceholderProperty);

    /// <summary>
    /// The metadata default is string.Empty, so GetPlaceholder on an element that was never given a
    /// value returns an empty string, not null.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(DatePickerHelper),
            new PropertyMetadata(string.Empty));
}
