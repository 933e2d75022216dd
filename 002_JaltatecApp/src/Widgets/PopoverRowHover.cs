/*
 * Attached boolean property that, when true on a Border, swaps the border between two
 * application-resource styles as the pointer enters and leaves it. Turning it off unhooks the same
 * static handlers and puts back the resting row style. Any non-Border target is ignored.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Jaltatec_App.Widgets;

/// <summary>
/// Attached property that gives a <see cref="Border"/> popover-row style on hover.
/// Attach via the Style setter in XAML or via the property directly from code:
/// <code>&lt;Border widgets:PopoverRowHover.IsEnabled="True" .../&gt;</code>
/// </summary>
public static class PopoverRowHover
{
    /// <summary>
    /// Defaults to false, so the change callback first runs when a Border is set to true, not at
    /// registration.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(PopoverRowHover),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border)
        {
            return;
        }

        if (e.NewValue is true)
        {
            border.PointerEntered += OnPointerEntered;
            border.PointerExited += OnPointerExited;
            // Cancel and capture loss go to the exit handler as well, so a row does not keep its
            // hover look when the pointer leaves without a normal PointerExited.
            border.PointerCanceled += OnPointerExited;
            border.PointerCaptureLost += OnPointerExited;
        }
        else
        {
            border.PointerEntered -= OnPointerEntered;
            border.PointerExited -= OnPointerExited;
            border.PointerCanceled -= OnPointerExited;
            border.PointerCaptureLost -= OnPointerExited;
            // Resetting here means a row disabled while hovered drops its hover style.
            ApplyStyle(border, "JaltatecPopoverListRow");
        }
    }

    private static void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border border)
        {
            ApplyStyle(border, "JaltatecPopoverListRowHover");
        }
    }

    private static void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border border)
        {
            ApplyStyle(border, "JaltatecPopoverListRow");
        }
    }

    private static void ApplyStyle(Border border, string key)
    {
        // If the key is missing or does not hold a Style, the border keeps whatever style it
        // already has.
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Style s)
        {
            border.Style = s;
        }
    }
}
