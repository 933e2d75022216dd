/*
 * Builds the notification center popover from NotificationService history and the current settings
 * by clearing and refilling one StackPanel on each Rebuild call. The constructor and theme changes
 * trigger a rebuild. Every button and row callback except the settings button changes state and
 * then calls Rebuild, so the list, header and footer are redrawn from fresh data. Toggling
 * do-not-disturb and opening settings are handed to callbacks supplied by the host. History is
 * split into a today group and an earlier group that together show at most MaxRows rows.
 */
using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;

namespace Jaltatec_App.Notifications;

/// <summary>Notification Center popover content.</summary>
internal sealed class NotificationCenterPopover : UserControl
{
    /// <summary>
    /// Caps the rows across both groups: today takes up to 100, and earlier gets what is left, so
    /// 30 rows today leave room for 70 earlier ones.
    /// </summary>
    private const int MaxRows = 100;
    private readonly NotificationService _service;
    /// <summary>
    /// A Func rather than a stored value, so each rebuild and each click reads the settings as they
    /// are at that moment.
    /// </summary>
    private readonly Func<NotificationSettings> _settings;
    private readonly Action<bool> _setDoNotDisturb;
    private readonly Action _openSettings;
    private readonly StackPanel _root = new() { Spacing = 8, Padding = new Thickness(2, 4, 2, 0) };

    public NotificationCenterPopover(NotificationService service, Func<NotificationSettings> settings, Action<bool> setDoNotDisturb, Action openSettings)
    {
        _service = service;
        _settings = settings;
        _setDoNotDisturb = setDoNotDisturb;
        _openSettings = openSettings;
        Content = _root;
        // Brushes, the divider and the rows are all resolved from ActualTheme when they are built,
        // so a theme switch needs a full rebuild to recolor them.
        ActualThemeChanged += (_, _) => Rebuild();
        Rebuild();
    }

    public void Rebuild()
    {
        // Clearing first lets Rebuild run repeatedly without stacking duplicate content.
        _root.Children.Clear();
        var history = _service.History;
        _root.Children.Add(BuildHeader(history));
        if (_settings().DoNotDisturb)
        {
            var hint = NativeBarItem.Text(L.T("notifications.dndHint"), "JaltatecPopoverCaption");
            hint.Margin = new Thickness(8, 0, 8, 0);
            _root.Children.Add(hint);
        }
        // With no history, only the header, any do-not-disturb hint and a placeholder are shown;
        // the groups, divider and footer are skipped.
        if (history.Count == 0)
        {
            _root.Children.Add(BuildEmpty());
            return;
        }

        // Groups by the local calendar date of CreatedAt compared with today's local date, keeping
        // the service's order.
        var today = history.Where(item => item.CreatedAt.ToLocalTime().Date == DateTime.Now.Date).Take(MaxRows).ToList();
        // Earlier gets the remaining budget: 100 rows today leave 0, so no earlier rows are shown.
        var earlier = history.Where(item => item.CreatedAt.ToLocalTime().Date != DateTime.Now.Date).Take(Math.Max(0, MaxRows - today.Count)).ToList();
        // AddGroup adds nothing for an empty list, so a group with no items gets no subheader.
        AddGroup(L.T("notifications.today"), today);
        AddGroup(L.T("notifications.earlier"), earlier);
        _root.Children.Add(NativeBarItem.Divider(ActualTheme));
        _root.Children.Add(BuildFooter(history));
    }

    private Grid BuildHeader(IReadOnlyList<JaltatecNotification> history)
    {
        var header = new Grid { ColumnSpacing = 4, Margin = new Thickness(8, 0, 0, 0) };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var title = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(NativeBarItem.Text(L.T("notifications.title"), "JaltatecPopoverHeader"));
        // The unread caption appears only when at least one item is unread.
        var unread = history.Count(item => !item.Read);
        if (unread > 0) title.Children.Add(NativeBarItem.Text(L.F("notifications.unread", unread), "JaltatecPopoverCaption"));
        header.Children.Add(title);

        var doNotDisturb = _settings().DoNotDisturb;
        // The icon reflects the current state, and when do-not-disturb is on, the button also gets
        // a highlighted background.
        var dnd = IconButton(doNotDisturb ? "NotificationOff01Icon" : "NotificationBlock01Icon", L.T("notifications.dnd"));
        // Re-reads the setting at click time and stores its negation, then rebuilds so the icon,
        // background and hint update.
        dnd.Click += (_, _) => { _setDoNotDisturb(!_settings().DoNotDisturb); Rebuild(); };
        if (doNotDisturb) dnd.Background = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecModuleCircleBackgroundBrush");
        Grid.SetColumn(dnd, 1);
        header.Children.Add(dnd);

        var settings = IconButton("Settings01Icon", L.T("notifications.settings"));
        settings.Click += (_, _) => _openSettings();
        Grid.SetColumn(settings, 2);
        header.Children.Add(settings);
        return header;
    }

    /// <summary>
    /// The content is only an icon, so the label is used as both the accessible name and the
    /// tooltip.
    /// </summary>
    private Button IconButton(string icon, string label)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["JaltatecPopoverIconButtonStyle"],
            Content = new HugeIcon { Icon = icon, FontSize = 14 }
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        return button;
    }

    private StackPanel BuildEmpty()
    {
        var empty = new StackPanel { Spacing = 6, Padding = new Thickness(0, 24, 0, 28), HorizontalAlignment = HorizontalAlignment.Center };
        empty.Children.Add(new HugeIcon
        {
            Icon = "Notification01Icon",
            FontSize = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecTextTertiaryBrush")
        });
        var title = NativeBarItem.Text(L.T("notifications.empty"), "JaltatecPopoverHeader");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(title);
        var hint = NativeBarItem.Text(L.T("notifications.emptyHint"), "JaltatecPopoverLabel");
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.TextAlignment = TextAlignment.Center;
        hint.TextWrapping = TextWrapping.Wrap;
        empty.Children.Add(hint);
        return empty;
    }

    private void AddGroup(string label, IReadOnlyList<JaltatecNotification> items)
    {
        if (items.Count == 0) return;
        var block = NativeBarItem.Text(label, "JaltatecPopoverSubheader");
        block.Margin = new Thickness(8, 6, 8, 0);
        _root.Children.Add(block);
        foreach (var item in items)
        {
            // Clicking the row passes -1 to Invoke and marks the item read if it has no Action or
            // Invoke returns false. The index callback invokes a specific action. The remove
            // callback deletes the item, and the last delegate lets the service decide whether
            // each action can run.
            _root.Children.Add(NotificationRow.Create(item, new NotificationRowOptions(ActualTheme, true,
                () => { if (item.Action is null || !_service.Invoke(item.Id, -1)) _service.MarkRead(item.Id); Rebuild(); },
                index => { _service.Invoke(item.Id, index); Rebuild(); },
                () => { _service.Remove(item.Id); Rebuild(); },
                L.T("notifications.remove"),
                notificationAction => _service.CanInvoke(item, notificationAction))));
        }
    }

    private Grid BuildFooter(IReadOnlyList<JaltatecNotification> history)
    {
        var footer = new Grid { ColumnSpacing = 8 };
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // Mark all read is disabled when nothing in the history is unread.
        var read = new Button { Style = (Style)Application.Current.Resources["JaltatecPopoverActionButtonStyle"], Content = L.T("notifications.markAllRead"), IsEnabled = history.Any(item => !item.Read) };
        read.Click += (_, _) => { _service.MarkAllRead(); Rebuild(); };
        footer.Children.Add(read);
        var clear = new Button { Style = (Style)Application.Current.Resources["JaltatecPopoverActionButtonStyle"], Content = L.T("notifications.clearAll") };
        clear.Click += (_, _) => { _service.Clear(); Rebuild(); };
        Grid.SetColumn(clear, 1);
        footer.Children.Add(clear);
        return footer;
    }
}
