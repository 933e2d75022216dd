using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Notifications;

/// <summary>
/// The "notifications" module: a bell with the unread count on the bar, and the notification
/// center as its popover.
/// </summary>
internal sealed class NotificationWidgetView : IWidgetModuleView, IPopoverView
{
    private readonly NotificationWidgetSource _source;
    private readonly NotificationService _service;
    private readonly Func<NotificationSettings> _settings;
    private readonly Action<bool> _setDoNotDisturb;
    private readonly Action _openSettings;
    private readonly NativeBarItem _barItem = new("Notification01Icon");
    private NotificationCenterPopover? _popover;
    private string? _lastBar;
    private string? _lastPopover;

    public NotificationWidgetView(
        NotificationWidgetSource source,
        NotificationService service,
        Func<NotificationSettings> settings,
        Action<bool> setDoNotDisturb,
        Action openSettings)
    {
        _source = source;
        _service = service;
        _settings = settings;
        _setDoNotDisturb = setDoNotDisturb;
        _openSettings = openSettings;
    }

    public string Id => _source.Id;

    public ButtonBase BarItem => _barItem.Button;

    public FrameworkElement BarElement => _barItem;

    /// <summary>Built on first access; ReleasePopover drops it.</summary>
    public FrameworkElement PopoverContent =>
        _popover ??= new NotificationCenterPopover(_service, _settings, _setDoNotDisturb, _openSettings);

    public double PopoverWidthDip => 360;

    public void ReleasePopover()
    {
        _popover = null;
        _lastPopover = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap) =>
        _barItem.ApplyMetrics(height, padding, innerGap);

    public void Refresh(bool popoverOpen)
    {
        var unread = _source.UnreadCount;
        var doNotDisturb = _settings().DoNotDisturb;
        var bar = $"{unread}|{doNotDisturb}";
        // Most refreshes change neither the count nor do not disturb, so the bar is left alone.
        if (bar != _lastBar)
        {
            _lastBar = bar;
            var tooltip = unread > 0 ? L.F("notifications.unread", unread) : L.T("notifications.title");
            _barItem.Update(
                doNotDisturb ? "NotificationOff01Icon" : "Notification01Icon",
                unread > 0 ? unread.ToString(System.Globalization.CultureInfo.CurrentCulture) : null,
                tooltip,
                tooltip,
                unread > 0 ? "JaltatecAccentBrush" : null);
        }

        if (popoverOpen)
        {
            // The open list is rebuilt only when the history or do not disturb changed, so an
            // unrelated refresh does not reset its scroll position.
            var history = _service.History;
            var signature = $"{doNotDisturb}|{history.Count}|{unread}|{(history.Count > 0 ? history[0].Id : Guid.Empty)}";
            var popover = (NotificationCenterPopover)PopoverContent;
            if (signature != _lastPopover)
            {
                if (_lastPopover is not null)
                {
                    popover.Rebuild();
                }

                _lastPopover = signature;
            }
        }
    }
}
