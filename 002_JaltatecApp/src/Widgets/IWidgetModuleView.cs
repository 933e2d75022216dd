using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;


namespace Jaltatec_App.Widgets;


/// <summary>
/// The bar side of a widget module: its bar button and element, placed by MainPage. The popover
/// side is <see cref="IPopoverView"/>. Members that only some views have carry default bodies.
/// </summary>
internal interface IWidgetModuleView
{
    string Id { get; }

    /// <summary>
    /// The button that opens the popover; null when the module has none.
    /// </summary>
    ButtonBase? BarItem { get; }

    /// <summary>
    /// The element placed in the bar zones.
    /// </summary>
    FrameworkElement BarElement { get; }

    /// <summary>
    /// Unavailable modules are neither placed nor refreshed.
    /// </summary>
    bool IsAvailable => true;

    /// <summary>
    /// True when a click runs the module's own action; the popover then opens from the context
    /// menu.
    /// </summary>
    bool HasBarAction => false;

    /// <summary>
    /// Runs the module's own click action; false lets the click open the popover.
    /// </summary>
    bool TryInvokeBarAction() => false;

    /// <summary>
    /// Applies the bar item height and padding; innerGap is the vertical padding of the bar.
    /// </summary>
    void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        if (BarItem is { } item)
        {
            item.Height = height;
            item.Padding = padding;
        }
    }

    /// <param name="popoverOpen">True while the module's popover is open.</param>
    void Refresh(bool popoverOpen);
}
