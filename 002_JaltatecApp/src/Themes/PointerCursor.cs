using System.Reflection;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Themes;

/// <summary>
/// Attached property that shows a pointer ("hand") cursor on clickable
/// elements instead of the default arrow: any <see cref="UIElement"/> with
/// PointerCursor.IsEnabled="True" gets a Hand cursor while it is hovered.
///
/// The cursor is set through UIElement.ProtectedCursor, which is reachable
/// only through reflection. Controls also follow IsEnabledChanged, so a
/// disabled control shows the arrow.
/// </summary>
public static class PointerCursor
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(PointerCursor),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Null if the property cannot be found by reflection. Then ApplyCursor does nothing and the
    /// arrow stays.
    /// </summary>
    private static readonly Action<UIElement, InputCursor?>? SetProtectedCursor = CreateCursorSetter();

    /// <summary>
    /// One hand cursor per thread, created on first use on that thread.
    /// </summary>
    [ThreadStatic]
    private static InputSystemCursor? _handCursor;

    // Controls additionally track IsEnabledChanged so the cursor follows
    // their enabled state.
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        var enabled = e.NewValue is true;
        if (element is Control control)
        {
            // Always unsubscribe first, so setting True repeatedly never attaches a second
            // handler.
            control.IsEnabledChanged -= OnControlIsEnabledChanged;
            if (enabled)
            {
                control.IsEnabledChanged += OnControlIsEnabledChanged;
                // An enabled control shows the hand only while the control itself is enabled.
                ApplyCursor(control, control.IsEnabled);
            }
            else
            {
                ApplyCursor(control, false);
            }
        }
        else
        {
            ApplyCursor(element, enabled);
        }
    }

    private static void OnControlIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The attached flag is checked again, so a flag cleared later stops the handler from
        // changing the cursor.
        if (sender is Control control && GetIsEnabled(control))
        {
            ApplyCursor(control, control.IsEnabled);
        }
    }

    private static void ApplyCursor(UIElement element, bool useHand)
    {
        // A null cursor restores the default arrow.
        SetProtectedCursor?.Invoke(
            element,
            useHand ? _handCursor ??= InputSystemCursor.Create(InputSystemCursorShape.Hand) : null);
    }

    private static Action<UIElement, InputCursor?>? CreateCursorSetter()
    {
        var setMethod = typeof(UIElement)
            .GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetSetMethod(nonPublic: true);

        return setMethod?.CreateDelegate<Action<UIElement, InputCursor?>>();
    }
}
