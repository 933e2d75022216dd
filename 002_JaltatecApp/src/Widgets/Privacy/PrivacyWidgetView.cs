/*
 * Drives the privacy bar item and its popover from a widget source of PrivacyState. Change events
 * may arrive on any thread and are merged into one refresh on the UI dispatcher. That refresh
 * pushes the current state to the bar, and to the popover when it is open, skipping a target that
 * already shows the same state object. Icon paths for unpackaged apps are resolved on a background
 * task for the current DPI and cached by identifier. Results go back on the UI thread only if no
 * newer lookup, release or unload has superseded them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Jaltatec_App.Localization;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Jaltatec_App.Widgets.Privacy;

/// <summary>
/// Privacy indicator for microphone and webcam use, listing the apps using each device
/// and opening the matching Windows privacy settings page.
/// </summary>
internal sealed class PrivacyWidgetView : IWidgetModuleView, IPopoverView
{
    private const int IconCacheLimit = 64;
    private const double DefaultDpi = 96d;

    private readonly PrivacyBarItem _barItem = new();
    private readonly IWidgetSource<PrivacyState> _source;
    private readonly Func<PrivacyAppUsage, uint, string?>? _resolveIconPath;
    private readonly ILogger? _logger;
    /// <summary>
    /// Maps identifier to icon path, ignoring case; a null value marks a failed lookup so it is not
    /// retried, and every entry belongs to _iconCacheDpi.
    /// </summary>
    private readonly Dictionary<string, string?> _iconCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherQueue _dispatcherQueue;
    private PrivacyPopover? _popover;
    private PrivacyState? _lastBarState;
    private PrivacyState? _lastPopoverState;
    private uint _iconCacheDpi = 96;
    /// <summary>
    /// Incremented when a lookup starts, when the popover is released and when the bar unloads;
    /// background results carrying an older version are discarded.
    /// </summary>
    private int _iconLookupVersion;
    /// <summary>
    /// 1 while a dispatcher refresh is pending, otherwise 0; set with Interlocked to merge bursts
    /// of changes.
    /// </summary>
    private int _refreshQueued;
    private bool _subscribed;
    private bool _popoverOpen;

    public PrivacyWidgetView(
        IWidgetSource<PrivacyState> source,
        Func<PrivacyAppUsage, uint, string?>? resolveIconPath = null,
        ILogger? logger = null)
    {
        _source = source;
        _resolveIconPath = resolveIconPath;
        _logger = logger;
        // Captured at construction, so the view is expected to be built on the UI thread;
        // refreshes and icon results are posted to this queue.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        _barItem.Loaded += OnBarItemLoaded;
        _barItem.Unloaded += OnBarItemUnloaded;
    }

    public string Id => "privacy";
    public Microsoft.UI.Xaml.Controls.Primitives.ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= CreatePopover();
    public double PopoverWidthDip => 300;

    public void ReleasePopover()
    {
        if (_popover is not null)
        {
            _popover.SettingsRequested -= OnSettingsRequested;
            _popover = null;
        }
        _popoverOpen = false;
        _lastPopoverState = null;
        // Invalidates any icon lookup still running for the discarded popover.
        _iconLookupVersion++;
    }

    public void Refresh(bool popoverOpen)
    {
        _popoverOpen = popoverOpen;
        var current = _source.Current;
        // The comparison is by reference, so only a new state object triggers a redraw.
        if (!ReferenceEquals(current, _lastBarState))
        {
            _lastBarState = current;
            _barItem.Update(current);
        }

        // While the popover is closed, _lastPopoverState keeps the last state it showed, so
        // reopening with a newer state redraws it.
        if (!popoverOpen || ReferenceEquals(current, _lastPopoverState)) return;
        _lastPopoverState = current;
        UpdatePopover((PrivacyPopover)PopoverContent, current);
    }

    private void OnBarItemLoaded(object sender, RoutedEventArgs e)
    {
        // The flag prevents a second subscription if Loaded fires again before Unloaded.
        if (!_subscribed)
        {
            _source.Changed += OnSourceChanged;
            _subscribed = true;
        }
        Refresh(_popoverOpen);
    }

    private void OnBarItemUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _source.Changed -= OnSourceChanged;
            _subscribed = false;
        }
        _iconLookupVersion++;
    }

    private void OnSourceChanged()
    {
        // Only the first change after the last dispatched refresh enqueues work; later changes are
        // dropped because the refresh reads _source.Current anyway.
        if (Interlocked.Exchange(ref _refreshQueued, 1) != 0) return;
        if (_dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, OnDispatchedRefresh)) return;
        // If enqueueing fails, the flag is reset so that a later change can try again.
        Volatile.Write(ref _refreshQueued, 0);
    }

    private void OnDispatchedRefresh()
    {
        // Resetting before the refresh lets a change that arrives during Refresh queue another
        // pass.
        Volatile.Write(ref _refreshQueued, 0);
        // Ignores a refresh that was posted before Unloaded.
        if (!_subscribed) return;
        Refresh(_popoverOpen);
    }

    private PrivacyPopover CreatePopover()
    {
        var popover = new PrivacyPopover();
        popover.SettingsRequested += OnSettingsRequested;
        return popover;
    }

    private void UpdatePopover(PrivacyPopover popover, PrivacyState state)
    {
        var dpi = GetCurrentDpi();
        // Cached paths are kept for one DPI only, so a scale change empties the cache and icons
        // are resolved again.
        if (dpi != _iconCacheDpi)
        {
            _iconCacheDpi = dpi;
            _iconCache.Clear();
        }

        popover.Update(state, _iconCache);
        QueueMissingIcons(state, dpi);
    }

    private void QueueMissingIcons(PrivacyState state, uint dpi)
    {
        if (_resolveIconPath is null || !state.AnyInUse) return;

        List<PrivacyAppUsage>? pending = null;
        HashSet<string>? seen = null;
        CollectUncached(state.MicrophoneApps, ref pending, ref seen);
        CollectUncached(state.CameraApps, ref pending, ref seen);
        if (pending is null) return;

        // A new lookup supersedes any earlier one that is still running.
        var version = ++_iconLookupVersion;
        _ = Task.Run(() =>
        {
            var resolved = new Dictionary<string, string?>(pending.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var usage in pending)
            {
                // A resolver failure is logged and cached as null, so one failing app does not
                // stop the others.
                try { resolved[usage.Identifier] = _resolveIconPath(usage, dpi); }
                catch (Exception ex)
                {
                    _logger?.Debug($"Could not resolve icon for privacy app {usage.Name}: {ex.Message}");
                    resolved[usage.Identifier] = null;
                }
            }

            _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // Drops the results if a newer lookup, a release, an unload or a DPI change
                // happened in the meantime.
                if (version != _iconLookupVersion || dpi != _iconCacheDpi) return;
                // Example: 60 cached entries plus 5 resolved is more than 64, so the cache is
                // emptied and then receives the 5 new entries.
                if (_iconCache.Count + resolved.Count > IconCacheLimit) _iconCache.Clear();
                foreach (var (id, path) in resolved) _iconCache[id] = path;

                // Icons are applied only if the popover still shows the state that started this
                // lookup.
                if (_popover is not null && ReferenceEquals(_lastPopoverState, state))
                    _popover.ApplyIcons(_iconCache);
            });
        });
    }

    private void CollectUncached(
        MetricSeries<PrivacyAppUsage> apps,
        ref List<PrivacyAppUsage>? pending,
        ref HashSet<string>? seen)
    {
        foreach (var usage in apps)
        {
            // Packaged apps are skipped, so only unpackaged apps are passed to the resolver.
            if (usage.IsPackaged) continue;
            if (string.IsNullOrWhiteSpace(usage.Identifier) || _iconCache.ContainsKey(usage.Identifier)) continue;

            // The set removes duplicates across the microphone and camera lists; both collections
            // are created lazily, so pending stays null when nothing is missing.
            if ((seen ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(usage.Identifier))
                (pending ??= []).Add(usage);
        }
    }

    private uint GetCurrentDpi()
    {
        var scale = _barItem.XamlRoot?.RasterizationScale ?? 1d;
        // Example: a scale of 1.5 gives 144, and scales below 1 are clamped up to 96.
        return (uint)Math.Max(DefaultDpi, Math.Round(DefaultDpi * scale));
    }

    private void OnSettingsRequested(string uri)
    {
        // UseShellExecute lets the shell open the settings URI; failures are logged and not
        // thrown.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { _logger?.Error($"Could not open Windows privacy settings ({uri}).", ex); }
    }
}
