/*
 * Shows the focus assist state as a bar item and as a popover, both built from the
 * FocusAssistState that a widget source holds. On each Refresh the view reads the source's current
 * state and repaints only the parts whose cached state is not the same object. The popover is
 * created on first access and rebuilds its whole content from the state it was last given. A new
 * "display" option or a released popover clears the matching cache, so the next Refresh paints
 * that part again.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec.Core;
using Jaltatec_App.Localization;

namespace Jaltatec_App.Widgets.Focus;
internal sealed class FocusWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<FocusAssistState> _source;
    private readonly NativeBarItem _barItem;
    private FocusPopover? _popover;
    /// <summary>
    /// Both caches are compared by reference, so a source that mutates one state object in place is
    /// not picked up here.
    /// </summary>
    private FocusAssistState? _lastBarState;
    private FocusAssistState? _lastPopoverState;
    /// <summary>
    /// Starts as "both". Any value other than "icon" shows the label text next to the icon.
    /// </summary>
    private string _display;

    public FocusWidgetView(IWidgetSource<FocusAssistState> source)
    {
        _source = source;
        _barItem = new("Moon02Icon");
        _display = "both";
    }

    public string Id => "focus";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new();
    public double PopoverWidthDip => 300;

    public void ReleasePopover()
    {
        // Clearing the cache lets a popover created later be filled on its first Refresh, even if
        // the state has not changed.
        _popover = null;
        _lastPopoverState = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap) => _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        var display = widgets.GetOption(Id, "display");
        if (_display == display) return;
        _display = display;
        // Forces the next Refresh to repaint the bar, because the state reference alone would not
        // change.
        _lastBarState = null;
    }

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            UpdateBar(state);
        }

        // The popover is touched only while it is open, so a closed popover is never created or
        // updated here.
        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((FocusPopover)PopoverContent).Update(state);
        }
    }

    private void UpdateBar(FocusAssistState state)
    {
        var label = ModeLabel(state);
        // With "icon" the bar shows only the icon, but the tooltip still carries the mode label.
        var text = _display == "icon" ? null : label;
        var tip = L.T("focus.title") + ": " + label;
        // The violet tone applies only when IsActive is exactly true. False and null both fall
        // back to the default brush.
        _barItem.Update("Moon02Icon", text, tip, tip, state.IsActive == true ? "JaltatecToneVioletBrush" : null);
    }

    /// <summary>
    /// Known modes win over IsActive. For any other mode, IsActive decides, so Mode "x" with
    /// IsActive null gives the "unavailable" label.
    /// </summary>
    internal static string ModeLabel(FocusAssistState state) => state.Mode switch
    {
        "priorityOnly" => L.T("focus.priorityOnly"),
        "alarmsOnly" => L.T("focus.alarmsOnly"),
        "off" => L.T("focus.off"),
        _ when state.IsActive == true => L.T("focus.active"),
        _ when state.IsActive == false => L.T("focus.off"),
        _ => L.T("focus.unavailable"),
    };

    /// <summary>
    /// Unlike ModeLabel, this ignores IsActive, so any unknown mode gets the "unavailable"
    /// description even when IsActive is true.
    /// </summary>
    internal static string ModeDescription(FocusAssistState state) => state.Mode switch
    {
        "priorityOnly" => L.T("focus.descPriority"),
        "alarmsOnly" => L.T("focus.descAlarms"),
        "off" => L.T("focus.descOff"),
        _ => L.T("focus.descUnavailable"),
    };
}

internal sealed class FocusPopover : UserControl
{
    /// <summary>
    /// Kept so a theme change can rebuild the same state with brushes resolved for the new
    /// ActualTheme.
    /// </summary>
    private FocusAssistState? _lastState;
    private readonly StackPanel _root = new()
    {
        Spacing = 12,
        Padding = new Thickness(2, 4, 2, 0),
    };

    public FocusPopover()
    {
        Content = _root;
        ActualThemeChanged += (_, _) => { if (_lastState is not null) Rebuild(_lastState); };
    }

    public void Update(FocusAssistState state)
    {
        _lastState = state;
        Rebuild(state);
    }

    private void Rebuild(FocusAssistState state)
    {
        // Every update discards and recreates all children. Nothing is patched in place.
        _root.Children.Clear();
        var active = state.IsActive == true;
        var stack = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new Jaltatec_App.Icons.HugeIcon
        {
            Icon = "Moon02Icon",
            FontSize = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(ActualTheme, active ? "JaltatecToneVioletBrush" : "JaltatecTextSecondaryBrush"),
        });
        var title = NativeBarItem.Text(FocusWidgetView.ModeLabel(state), null, 15, FontWeights.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(title);
        var description = NativeBarItem.Text(FocusWidgetView.ModeDescription(state), "JaltatecPopoverLabel", 12);
        description.TextWrapping = TextWrapping.Wrap;
        description.TextAlignment = TextAlignment.Center;
        stack.Children.Add(description);
        _root.Children.Add(stack);
        _root.Children.Add(NativeBarItem.Divider(ActualTheme));
        // Opens the Windows quiet hours settings page through its ms-settings URI.
        _root.Children.Add(NativeBarItem.SettingsLinkButton(L.T("focus.openSettings"), "ms-settings:quiethours"));
    }
}
