/*
 * Keeps a snapshot of notification-area items current by polling INotificationArea on a dispatcher
 * timer whose rate follows the widget's demand. It raises Changed when either the snapshot or the
 * visible-item limit changes. SetDemand starts, retunes or stops the timer, and each tick runs at
 * most one asynchronous read at a time. Item actions pass straight through to the notification
 * area.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Services;
using Microsoft.UI.Dispatching;

namespace Jaltatec_App.Widgets.SystemTray;

/// <summary>
/// Polls hidden notification-area items and serves activation through the shell-owned surface.
/// </summary>
internal sealed class SystemTrayWidgetSource : IWidgetSource<IReadOnlyList<NotificationAreaItem>>
{
    /// <summary>
    /// Bar-level polling rate; SetDemand switches to the faster detail rate when Detail is
    /// requested.
    /// </summary>
    private static readonly TimeSpan BarPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DetailPollInterval = TimeSpan.FromSeconds(2.5);
    private readonly INotificationArea _area;
    private readonly DispatcherQueueTimer _timer;
    private WidgetDemand _demand;
    /// <summary>
    /// Last refresh task; Poll skips a tick while it is still running so reads do not overlap.
    /// </summary>
    private Task? _poll;

    public string Id => "systemTray";
    public IReadOnlyList<NotificationAreaItem> Current { get; private set; } = Array.Empty<NotificationAreaItem>();
    public int MaxVisibleItems { get; private set; } = 6;
    public event Action? Changed;

    public SystemTrayWidgetSource(INotificationArea area, DispatcherQueue dispatcher)
    {
        _area = area;
        _timer = dispatcher.CreateTimer();
        _timer.Interval = BarPollInterval;
        _timer.Tick += (_, _) => Poll();
    }

    public void Configure(WidgetSettings settings)
    {
        // The option is parsed with the invariant culture, so digits read the same in every
        // locale; a non-numeric value makes int.Parse throw.
        var value = int.Parse(
            settings.GetOption(Id, "maxVisible"),
            System.Globalization.CultureInfo.InvariantCulture);
        if (value != MaxVisibleItems)
        {
            MaxVisibleItems = value;
            Changed?.Invoke();
        }
    }

    public void SetDemand(WidgetDemand demand)
    {
        if (demand == _demand)
        {
            return;
        }

        _demand = demand;
        if (demand == WidgetDemand.None)
        {
            _timer.Stop();
            return;
        }

        // Any demand other than None or Detail uses the bar rate, and a poll runs at once instead
        // of waiting a full interval.
        _timer.Interval = demand == WidgetDemand.Detail ? DetailPollInterval : BarPollInterval;
        _timer.Start();
        Poll();
    }

    public Task<bool> TryActAsync(NotificationAreaItem item, NotificationAreaAction action, NotificationMenuAnchor? anchor = null)
        => _area.ActAsync(item, action, anchor);

    private void Poll()
    {
        if (_demand == WidgetDemand.None || _poll is { IsCompleted: false })
        {
            return;
        }

        _poll = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so Current and Changed are updated
        // on the thread that started the poll.
        var snapshot = await _area.ReadAsync(refreshImages: true).ConfigureAwait(true);
        // Demand may have dropped to None during the read; the result is then discarded.
        if (_demand == WidgetDemand.None)
        {
            return;
        }

        var next = snapshot.Items;
        // Changed is raised only when the helper reports a difference, so unchanged polls cause no
        // UI work.
        if (!NotificationAreaItems.Changed(Current, next))
        {
            return;
        }

        Current = next;
        Changed?.Invoke();
    }

    /// <summary>
    /// Disposing stops the timer by dropping demand to None.
    /// </summary>
    public void Dispose() => SetDemand(WidgetDemand.None);
}
