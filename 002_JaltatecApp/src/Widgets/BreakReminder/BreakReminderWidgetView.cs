/*
 * Runs a break reminder in two parts: a polling source and its bar and popover views. While demand
 * is anything other than Off, the source samples idle state and the clock every 2 seconds through
 * a tracker. It publishes a new snapshot and raises Changed only when the snapshot differs from
 * the current one. The view redraws the bar and an open popover when the snapshot changes. The
 * popover's Reset and Snooze buttons call back into the source, which samples right away.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Widgets;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Jaltatec_App.Widgets.BreakReminder;

internal sealed class BreakReminderWidgetSource : IWidgetSource, IDisposable
{
    private readonly DispatcherQueueTimer _timer;
    private readonly BreakReminderTracker _tracker = new();
    /// <summary>
    /// Mirrors whether the timer should be running, so SetDemand can ignore repeated calls with the
    /// same on/off meaning.
    /// </summary>
    private bool _enabled;

    /// <summary>
    /// Placeholder snapshot used until the first Sample replaces it.
    /// </summary>
    public BreakReminderSnapshot Current { get; private set; } =
        new(false, 0, 45 * 60, 0, false, false);

    public BreakReminderWidgetSource(DispatcherQueue dispatcher)
    {
        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(2);
        _timer.Tick += (_, _) => Sample();
    }

    public string Id => "breakReminder";

    public event Action? Changed;

    public void Configure(WidgetSettings widgets)
    {
        // A value that does not parse, or one equal to the current interval, is ignored and the
        // tracker keeps its setting.
        if (int.TryParse(
                widgets.GetOption(Id, "intervalMinutes"),
                out var interval)
            && interval != _tracker.IntervalMinutes)
        {
            _tracker.IntervalMinutes = interval;
            // Samples at once so the snapshot shows the new interval without waiting for a tick.
            // This is skipped while disabled because the timer is stopped.
            if (_enabled) Sample();
        }
    }

    public void SetDemand(WidgetDemand demand)
    {
        var enabled = demand != WidgetDemand.Off;
        if (_enabled == enabled) return;
        _enabled = enabled;
        if (enabled)
        {
            // Sampling before starting the timer means Current is fresh right away, instead of
            // only after the first 2-second tick.
            Sample();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    public void Reset()
    {
        _tracker.Reset(DateTimeOffset.UtcNow);
        Sample();
    }

    public void Snooze(int minutes)
    {
        _tracker.Snooze(minutes, DateTimeOffset.UtcNow);
        Sample();
    }

    private void Sample()
    {
        var snapshot = _tracker.Update(
            IdleWidget.ReadState(),
            DateTimeOffset.UtcNow);
        // Equal snapshots are dropped, so listeners are not told about ticks where nothing visible
        // changed.
        if (snapshot == Current) return;
        Current = snapshot;
        Changed?.Invoke();
    }

    /// <summary>
    /// Disposing reuses the Off path, which stops the timer. A second call returns early because
    /// _enabled is already false.
    /// </summary>
    public void Dispose() => SetDemand(WidgetDemand.Off);
}

internal sealed class BreakReminderWidgetView
    : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    /// <summary>
    /// Typed as the concrete source, because the popover needs Reset and Snooze, which the view
    /// passes through.
    /// </summary>
    private readonly BreakReminderWidgetSource _source;
    private readonly NativeBarItem _barItem;
    private BreakReminderPopover? _popover;
    private BreakReminderSnapshot? _lastBarState;
    private BreakReminderSnapshot? _lastPopoverState;
    private string _display = "remaining";

    public BreakReminderWidgetView(BreakReminderWidgetSource source)
    {
        _source = source;
        _barItem = new NativeBarItem("Coffee01Icon");
    }

    public string Id => "breakReminder";
    public ButtonBase? BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new BreakReminderPopover(_source);
    public double PopoverWidthDip => 310;

    public void ReleasePopover()
    {
        _popover = null;
        _lastPopoverState = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        // The source is configured before the display check, so an interval change still reaches
        // the tracker when the display option is unchanged.
        _source.Configure(widgets);
        var display = widgets.GetOption(Id, "display");
        if (_display == display) return;
        _display = display;
        _lastBarState = null;
    }

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;
        // Compared with != rather than by reference, unlike the Bluetooth view. The outcome
        // depends on how BreakReminderSnapshot defines equality.
        if (state != _lastBarState)
        {
            _lastBarState = state;
            UpdateBar(state);
        }
        if (popoverOpen && state != _lastPopoverState)
        {
            _lastPopoverState = state;
            ((BreakReminderPopover)PopoverContent).Update(state);
        }
    }

    private void UpdateBar(BreakReminderSnapshot state)
    {
        if (!state.IsAvailable)
        {
            // When the tracker reports the feature unavailable, the bar shows a dash and only the
            // title as tooltip.
            _barItem.Update("Coffee01Icon", "—", L.T("break.title"), null, null, null);
            return;
        }

        // "elapsed" shows active time. The default mode shows the time remaining, or the due label
        // once a break is due.
        var text = _display switch
        {
            "icon" => null,
            "elapsed" => FormatShort(state.ActiveSeconds),
            _ => state.IsBreakDue ? L.T("break.dueBar") : FormatShort(state.RemainingSeconds)
        };
        var time = FormatShort(state.ActiveSeconds);
        var tooltip = state.IsBreakDue
            ? L.F("break.dueSubtitle", time)
            : L.F("break.activeSubtitle", FormatShort(state.RemainingSeconds));
        var tone = state.IsBreakDue ? "JaltatecToneWarmBrush" : null;
        _barItem.Update("Coffee01Icon", text, tooltip, tooltip, tone, tone);
    }

    /// <summary>
    /// Clamps negative input to zero and drops the smaller unit once a larger one applies. For
    /// example, 3720 gives "1h 2m", 3600 gives "1h", 125 gives "2m", 45 gives "45s" and -5 gives
    /// "0s".
    /// </summary>
    internal static string FormatShort(int totalSeconds)
    {
        var value = Math.Max(0, totalSeconds);
        var hours = value / 3600;
        var minutes = value % 3600 / 60;
        return hours > 0 ? (minutes == 0 ? $"{hours}h" : $"{hours}h {minutes}m") :
            minutes > 0 ? $"{minutes}m" :
            $"{value}s";
    }
}

/// <summary>
/// Rebuilds its entire content from a snapshot each time it is updated.
/// </summary>
internal sealed class BreakReminderPopover : UserControl
{
    private readonly BreakReminderWidgetSource _source;
    private readonly StackPanel _root = new()
    {
        Spacing = 12,
        Padding = new Thickness(2, 4, 2, 0)
    };
    private BreakReminderSnapshot? _lastState;

    public BreakReminderPopover(BreakReminderWidgetSource source)
    {
        _source = source;
        Content = _root;
        // Brushes are resolved against ActualTheme while the content is being built, so a theme
        // change needs a rebuild from the last snapshot to pick up the new colours.
        ActualThemeChanged += (_, _) =>
        {
            if (_lastState is not null) Rebuild(_lastState);
        };
    }

    public void Update(BreakReminderSnapshot state)
    {
        _lastState = state;
        Rebuild(state);
    }

    private void Rebuild(BreakReminderSnapshot state)
    {
        // Everything is recreated from scratch, including the buttons and their handlers, so no
        // old elements or subscriptions are left behind.
        _root.Children.Clear();
        if (!state.IsAvailable)
        {
            _root.Children.Add(NativeBarItem.Text(
                L.T("break.unavailable"),
                "JaltatecPopoverLabel"));
            return;
        }

        var summary = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        summary.Children.Add(new HugeIcon
        {
            Icon = "Coffee01Icon",
            FontSize = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(
                ActualTheme,
                state.IsBreakDue
                    ? "JaltatecToneWarmBrush"
                    : "JaltatecToneCoolBrush")
        });
        var mainText = NativeBarItem.Text(
            state.IsBreakDue
                ? L.T("break.dueHeadline")
                : BreakReminderWidgetView.FormatShort(state.RemainingSeconds),
            null,
            state.IsBreakDue ? 16 : 36,
            state.IsBreakDue ? FontWeights.SemiBold : FontWeights.Light);
        mainText.HorizontalAlignment = HorizontalAlignment.Center;
        if (state.IsBreakDue)
        {
            mainText.Foreground = NativeBarItem.ResolveBrush(
                ActualTheme,
                "JaltatecToneWarmBrush");
        }

        summary.Children.Add(mainText);
        // Subtitle priority is: due first, then away showing idle time, then remaining time.
        var subtitle = state.IsBreakDue
            ? L.F(
                "break.dueSubtitle",
                BreakReminderWidgetView.FormatShort(state.ActiveSeconds))
            : state.IsAway
                ? L.F(
                    "break.awaySubtitle",
                    BreakReminderWidgetView.FormatShort(state.IdleSeconds))
                : L.F(
                    "break.activeSubtitle",
                    BreakReminderWidgetView.FormatShort(state.RemainingSeconds));
        var subtitleText = NativeBarItem.Text(
            subtitle,
            "JaltatecPopoverLabel",
            12);
        subtitleText.TextWrapping = TextWrapping.Wrap;
        subtitleText.TextAlignment = TextAlignment.Center;
        summary.Children.Add(subtitleText);
        _root.Children.Add(summary);
        // The meter uses the warm brush when a break is due and the cool brush otherwise, matching
        // the icon above it.
        _root.Children.Add(NativeBarItem.MeterBar(
            state.Progress,
            ActualTheme,
            state.IsBreakDue ? "JaltatecToneWarmBrush" : "JaltatecToneCoolBrush"));
        _root.Children.Add(NativeBarItem.Divider(ActualTheme));

        var stats = new StackPanel { Spacing = 6 };
        stats.Children.Add(StatRow(
            L.T("break.activeTime"),
            BreakReminderWidgetView.FormatShort(state.ActiveSeconds)));
        stats.Children.Add(StatRow(
            L.T("break.interval"),
            BreakReminderWidgetView.FormatShort(state.IntervalSeconds)));
        // Idle readings under 5 seconds are shown as "active now" instead of a tiny number of
        // seconds.
        stats.Children.Add(StatRow(
            L.T("break.idleTime"),
            state.IdleSeconds < 5
                ? L.T("break.activeNow")
                : BreakReminderWidgetView.FormatShort(state.IdleSeconds)));
        _root.Children.Add(stats);
        _root.Children.Add(NativeBarItem.Divider(ActualTheme));

        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        actions.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        var reset = new Button
        {
            Content = L.T("break.reset"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Reset and Snooze go through the source, which samples immediately. That produces a new
        // snapshot for the next Refresh.
        reset.Click += (_, _) => _source.Reset();
        actions.Children.Add(reset);
        var snooze = new Button
        {
            Content = L.T("break.snooze10"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        snooze.Click += (_, _) => _source.Snooze(10);
        Grid.SetColumn(snooze, 1);
        actions.Children.Add(snooze);
        _root.Children.Add(actions);
    }

    /// <summary>
    /// Builds a two-column row. The label takes the remaining width and the value column sizes to
    /// its content, so the value sits at the right edge.
    /// </summary>
    private static Grid StatRow(string label, string value)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        grid.Children.Add(NativeBarItem.Text(
            label,
            "JaltatecPopoverLabel",
            12));
        var valueText = NativeBarItem.Text(
            value,
            null,
            12,
            FontWeights.SemiBold);
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);
        return grid;
    }
}
