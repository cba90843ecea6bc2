/*
 * Registers a second attached string property Placeholder, owned by TextBoxHelper, whose accessors
 * take a UIElement.
 */
using System.Windows;

namespace zenroZo.Ui;

/// <summary>Attached property Placeholder для TextBox.</summary>
public static class TextBoxHelper
{
    public static void SetPlaceholder(UIElement element, string value) =>
        element.SetValue(PlaceholderProperty, value);
    public static string GetPlaceholder(UIElement element) =>
        (string)element.GetValue(PlaceholderProperty);

    /// <summary>
    /// The owner type differs from DatePickerHelper's, so this is a separate property: a value set
    /// through one helper is not read by the other.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(TextBoxHelper),
            new PropertyMetadata(string.Empty));
}
