/*
 * Shows a live, filterable view of one widget package's captured log entries inside the
 * configuration panel, with buttons to copy the visible rows, clear the log, and open the log file
 * or its folder. On load the panel reads a recent snapshot from the log store and starts listening
 * for new entries; on unload it stops listening and drops its timer. Incoming entries may arrive
 * off the UI thread, so they go into a locked pending list and are moved into the displayed rows
 * by a one-shot dispatcher timer. Every change to the displayed rows then refreshes the
 * empty-state overlay and, when follow is on, scrolls to the newest row.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec_App.Localization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace Jaltatec_App.Widgets.Declarative;

/// <summary>
/// Built-in "Debug" section for a widget package: a live view of the package's captured log
/// output, with a level filter, follow-tail, copy, clear, and open-log-file controls. Injected
/// (and owned) by <see cref="WidgetConfigurationPanel"/>; not a declarative primitive.
/// <para>
/// The panel subscribes to the log store's <c>EntryWritten</c> event <em>only while it is loaded</em>,
/// batches incoming entries off a 100 ms timer, and caps the rendered list at 1000 rows. The window
/// set by the first entry of a batch is not reset by later entries.
/// </para>
/// </summary>
internal sealed class WidgetDebugPanel
{
    /// <summary>
    /// Caps the snapshot request, the pending buffer, the full entry list and the visible rows;
    /// each trim drops the oldest entries first.
    /// </summary>
    private const int MaxRows = 1000;

    // Event-driven updates use this single coalescing window; the panel does not repeatedly reset it
    // while more entries arrive in the same burst.
    private static readonly TimeSpan BatchWindow = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// A comma-separated font family list, so the first installed font in the list is used.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new("Cascadia Mono, Consolas, Courier New");

    private readonly string _widgetId;
    private readonly IWidgetLogStore _logStore;
    private readonly ILogger _logger;

    private readonly ComboBox _levelFilter;
    private readonly ToggleSwitch _followToggle;
    private readonly ListView _logList;
    private readonly TextBlock _emptyState;

    /// <summary>
    /// Guards _pending, _isLoaded and _flushScheduled, which OnEntryWritten touches from whatever
    /// thread raises the store event; _allEntries and _visibleRows are only changed from UI event
    /// handlers and dispatcher callbacks.
    /// </summary>
    private readonly object _pendingGate = new();
    private readonly List<WidgetLogEntry> _pending = new();
    /// <summary>
    /// Every entry kept for this widget regardless of filter, so changing the level filter can
    /// rebuild the visible rows without asking the store again.
    /// </summary>
    private readonly List<WidgetLogEntry> _allEntries = new();
    /// <summary>
    /// Bound as the list's ItemsSource, so every add, remove or clear here updates the rendered
    /// rows directly.
    /// </summary>
    private readonly ObservableCollection<WidgetLogEntry> _visibleRows = new();

    /// <summary>
    /// Captured on each load and used to marshal flush requests from the store's event onto the UI
    /// thread.
    /// </summary>
    private DispatcherQueue? _dispatcherQueue;
    private DispatcherQueueTimer? _flushTimer;
    private WidgetLogLevel? _minLevel;
    private bool _isLoaded;
    private bool _subscribed;
    /// <summary>
    /// True from the first entry of a burst until FlushPending runs, so a burst causes one enqueue
    /// and one timer start rather than one per entry.
    /// </summary>
    private bool _flushScheduled;

    public WidgetDebugPanel(string widgetId, IWidgetLogStore logStore, ILogger logger)
    {
        // A null, empty or whitespace widget id throws here, because entries are matched against
        // this id and it keys every store call.
        ArgumentException.ThrowIfNullOrWhiteSpace(widgetId);
        ArgumentNullException.ThrowIfNull(logStore);
        ArgumentNullException.ThrowIfNull(logger);

        _widgetId = widgetId;
        _logStore = logStore;
        _logger = logger;

        // These controls must exist before Build runs, because Build places these same instances
        // into the layout.
        _levelFilter = BuildLevelFilter();
        _followToggle = BuildFollowToggle();
        _logList = BuildLogList();
        _emptyState = BuildEmptyState();

        Element = Build();
        Element.Loaded += OnLoaded;
        Element.Unloaded += OnUnloaded;
    }

    public FrameworkElement Element { get; }

    private FrameworkElement Build()
    {
        var column = new StackPanel();

        // Header row: level filter (left) + follow toggle (right).
        var header = new Grid
        {
            Padding = new Thickness(16, 12, 16, 12),
            ColumnSpacing = 12,
        };
        // Auto, star, auto: the filter sits in column 0 by default and the star column pushes the
        // follow toggle in column 2 to the right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var filterStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        filterStack.Children.Add(WidgetConfigurationPanel.Styled(
            new TextBlock { Text = L.T("debug.level"), VerticalAlignment = VerticalAlignment.Center },
            "JaltatecSettingsRowDescriptionStyle"));
        filterStack.Children.Add(_levelFilter);
        header.Children.Add(filterStack);

        Grid.SetColumn(_followToggle, 2);
        header.Children.Add(_followToggle);

        column.Children.Add(header);
        column.Children.Add(WidgetConfigurationPanel.Divider());

        // Log list with empty-state overlay.
        var listHost = new Grid
        {
            Height = 280,
            Margin = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Background = ResolveBrush("JaltatecSettingsPreviewSurfaceBrush",
                Color.FromArgb(20, 128, 128, 128)),
            BorderBrush = ResolveBrush("JaltatecSettingsGroupBorderBrush",
                Color.FromArgb(40, 128, 128, 128)),
        };
        // The empty-state text is added after the list so it draws on top of it; it ignores hit
        // testing, so it does not block the list.
        listHost.Children.Add(_logList);
        listHost.Children.Add(_emptyState);
        column.Children.Add(listHost);

        column.Children.Add(WidgetConfigurationPanel.Divider());

        // Action buttons.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(16, 12, 16, 12),
        };
        var copyButton = WidgetConfigurationPanel.Styled(
            new Button { Content = L.T("common.copy") }, "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(copyButton, L.T("debug.copyAccessible"));
        copyButton.Click += (_, _) => CopyVisibleLogs();
        actions.Children.Add(copyButton);

        var clearButton = WidgetConfigurationPanel.Styled(
            new Button { Content = L.T("common.clear") }, "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(clearButton, L.T("debug.clearAccessible"));
        clearButton.Click += (_, _) => ClearLogs();
        actions.Children.Add(clearButton);

        var openFileButton = WidgetConfigurationPanel.Styled(
            new Button { Content = L.T("debug.openLogFile") }, "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(openFileButton, L.T("debug.openLogFileAccessible"));
        openFileButton.Click += (_, _) => OpenLogFile();
        actions.Children.Add(openFileButton);

        var openFolderButton = WidgetConfigurationPanel.Styled(
            new Button { Content = L.T("widget.openFolder") }, "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(openFolderButton, L.T("debug.openLogFolderAccessible"));
        openFolderButton.Click += (_, _) => OpenLogFolder();
        actions.Children.Add(openFolderButton);

        column.Children.Add(actions);

        return WidgetConfigurationPanel.Section(L.T("debug.title"), WidgetConfigurationPanel.Card(column));
    }

    private ComboBox BuildLevelFilter()
    {
        var combo = WidgetConfigurationPanel.Styled(
            new ComboBox { MinWidth = 120 }, "JaltatecSettingsComboBoxStyle");
        AutomationProperties.SetName(combo, L.T("debug.filterLevelAccessible"));
        // The "All" item carries a null tag, which becomes a null _minLevel and turns filtering
        // off.
        combo.Items.Add(new ComboBoxItem { Content = L.T("debug.levelAll"), Tag = null });
        combo.Items.Add(new ComboBoxItem { Content = L.T("debug.levelInfo"), Tag = WidgetLogLevel.Info });
        combo.Items.Add(new ComboBoxItem { Content = L.T("debug.levelWarning"), Tag = WidgetLogLevel.Warning });
        combo.Items.Add(new ComboBoxItem { Content = L.T("debug.levelError"), Tag = WidgetLogLevel.Error });
        // The handler is attached after this line, so the initial selection does not trigger a
        // rebuild; _minLevel starts null, which already matches "All".
        combo.SelectedIndex = 0;
        combo.SelectionChanged += (_, _) =>
        {
            // Unboxes the item's tag; the "All" item yields null, any other item its level.
            _minLevel = (combo.SelectedItem as ComboBoxItem)?.Tag as WidgetLogLevel?;
            RebuildVisibleRows();
        };
        return combo;
    }

    private ToggleSwitch BuildFollowToggle()
    {
        var toggle = WidgetConfigurationPanel.Styled(new ToggleSwitch
        {
            OnContent = L.T("debug.follow"),
            OffContent = L.T("debug.follow"),
            IsOn = true,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        }, "JaltatecSettingsToggleSwitchStyle");
        AutomationProperties.SetName(toggle, L.T("debug.followAccessible"));
        toggle.Toggled += (_, _) =>
        {
            // Switching follow on jumps to the newest row at once; switching it off leaves the
            // scroll position where it is.
            if (toggle.IsOn)
            {
                ScrollToLatest();
            }
        };
        return toggle;
    }

    private ListView BuildLogList()
    {
        var list = new ListView
        {
            ItemsSource = _visibleRows,
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = false,
            Padding = new Thickness(4, 4, 4, 4),
        };
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        // Enables the vertical scroll rail so vertical scrolling stays locked to the vertical axis
        // while horizontal scrolling is also available.
        ScrollViewer.SetIsVerticalRailEnabled(list, true);
        AutomationProperties.SetName(list, L.T("debug.logListAccessible"));
        // Rows are rendered in code through this handler rather than by an item template.
        list.ContainerContentChanging += OnLogContainerContentChanging;

        return list;
    }

    private static TextBlock BuildEmptyState()
    {
        return WidgetConfigurationPanel.Styled(new TextBlock
        {
            Text = L.T("debug.empty"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        }, "JaltatecSettingsRowDescriptionStyle");
    }

    // ------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _dispatcherQueue = Element.DispatcherQueue;

        // After an unload the timer is nulled, so every fresh load creates and wires a new
        // non-repeating timer.
        if (_flushTimer == null && _dispatcherQueue != null)
        {
            _flushTimer = _dispatcherQueue.CreateTimer();
            _flushTimer.Interval = BatchWindow;
            _flushTimer.IsRepeating = false;
            _flushTimer.Tick += OnFlushTimerTick;
        }

        // Resets the batching state under the lock so anything buffered before this load is
        // discarded and the next entry will request a flush.
        lock (_pendingGate)
        {
            _isLoaded = true;
            _pending.Clear();
            _flushScheduled = false;
        }

        // Subscribe before the snapshot read: an entry written in between now appends onto the
        // snapshot rather than being lost to an unsubscribed window.
        if (!_subscribed)
        {
            _logStore.EntryWritten += OnEntryWritten;
            _subscribed = true;
        }

        // Replaces _allEntries with a fresh snapshot, so rows shown before an unload are rebuilt
        // from the store on each load.
        LoadRecent();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        lock (_pendingGate)
        {
            // From here on OnEntryWritten drops entries, and a flush already queued returns
            // without touching the rows.
            _isLoaded = false;
            _pending.Clear();
            _flushScheduled = false;
        }

        if (_subscribed)
        {
            _logStore.EntryWritten -= OnEntryWritten;
            _subscribed = false;
        }

        if (_flushTimer != null)
        {
            // Stopping and detaching prevents a pending tick from flushing into an unloaded panel;
            // the reference is cleared so OnLoaded builds a new timer.
            _flushTimer.Stop();
            _flushTimer.Tick -= OnFlushTimerTick;
            _flushTimer = null;
        }
    }

    // ------------------------------------------------------------
    // Entries
    // ------------------------------------------------------------

    private void LoadRecent()
    {
        IReadOnlyList<WidgetLogEntry> recent;
        try
        {
            // On any failure the error is logged and an empty snapshot is used, so the panel still
            // shows its empty state instead of throwing.
            recent = _logStore.ReadRecent(_widgetId, MaxRows);
        }
        catch (Exception ex)
        {
            _logger.Error(
                $"Widget package {_widgetId}: could not read recent debug logs.",
                ex,
                null);
            recent = Array.Empty<WidgetLogEntry>();
        }

        _allEntries.Clear();
        // Keeps only the last MaxRows items of whatever the store returns; for example, 1500
        // entries give a start of 500 and copy indexes 500 through 1499.
        var start = Math.Max(0, recent.Count - MaxRows);
        for (var index = start; index < recent.Count; index++)
        {
            _allEntries.Add(recent[index]);
        }

        RebuildVisibleRows();
    }

    private void OnEntryWritten(object? sender, WidgetLogEntry entry)
    {
        // The store event covers all widgets; entries for other widget ids, compared ignoring
        // case, are skipped before taking the lock.
        if (!string.Equals(entry.WidgetId, _widgetId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        bool requestFlush;
        lock (_pendingGate)
        {
            // Entries that arrive while the panel is not loaded are dropped; the next load's
            // snapshot covers them instead.
            if (!_isLoaded)
            {
                return;
            }

            _pending.Add(entry);
            // Bounds the buffer during a long burst: with 1003 pending entries the first 3 are
            // removed, leaving the newest 1000.
            if (_pending.Count > MaxRows)
            {
                _pending.RemoveRange(0, _pending.Count - MaxRows);
            }

            // Only the entry that finds no flush scheduled requests one; later entries in the same
            // burst just append and ride along.
            requestFlush = !_flushScheduled;
            _flushScheduled = true;
        }

        if (requestFlush && _dispatcherQueue is { } queue)
        {
            // Starting the timer must happen on the UI thread, so the request is queued there
            // rather than run on the caller's thread.
            queue.TryEnqueue(StartFlushTimer);
        }
    }

    private void StartFlushTimer()
    {
        // The panel may have unloaded between the enqueue and this callback.
        if (!_isLoaded)
        {
            return;
        }

        // The timer is non-repeating, so a started timer fires once after BatchWindow; a timer
        // that is already running is left alone.
        if (_flushTimer is { IsRunning: false } timer)
        {
            timer.Start();
        }
        else if (_flushTimer == null)
        {
            // Defensive: timer creation failed (no dispatcher queue yet), flush directly.
            FlushPending();
        }
    }

    private void OnFlushTimerTick(DispatcherQueueTimer sender, object args)
    {
        FlushPending();
    }

    private void FlushPending()
    {
        List<WidgetLogEntry> batch;
        lock (_pendingGate)
        {
            // Cleared before copying, so an entry that arrives after the lock is released
            // schedules a new flush instead of being stranded.
            _flushScheduled = false;
            if (!_isLoaded || _pending.Count == 0)
            {
                return;
            }

            // The batch is copied and the buffer emptied under the lock, so the UI updates below
            // run without holding it.
            batch = new List<WidgetLogEntry>(_pending);
            _pending.Clear();
        }

        var appendedVisible = false;
        foreach (var entry in batch)
        {
            _allEntries.Add(entry);
            if (MatchesFilter(entry))
            {
                _visibleRows.Add(entry);
                appendedVisible = true;
            }
        }

        // Trims oldest entries after appending; for example, 995 kept plus a batch of 10 gives
        // 1005, so the first 5 are removed.
        if (_allEntries.Count > MaxRows)
        {
            _allEntries.RemoveRange(0, _allEntries.Count - MaxRows);
        }

        // The visible rows are trimmed one at a time from the front, which the bound list reflects
        // as individual removals.
        while (_visibleRows.Count > MaxRows)
        {
            _visibleRows.RemoveAt(0);
        }

        UpdateEmptyState();
        // Scrolls only when this batch added a row the user can see and follow is on, so
        // filtered-out entries do not move the view.
        if (appendedVisible && _followToggle.IsOn)
        {
            ScrollToLatest();
        }
    }

    private void RebuildVisibleRows()
    {
        // Rebuilds from the full entry list, so a filter change shows all kept entries that pass
        // the new level, not just recent arrivals.
        _visibleRows.Clear();
        foreach (var entry in _allEntries)
        {
            if (MatchesFilter(entry))
            {
                _visibleRows.Add(entry);
            }
        }

        while (_visibleRows.Count > MaxRows)
        {
            _visibleRows.RemoveAt(0);
        }

        UpdateEmptyState();
        if (_followToggle.IsOn)
        {
            ScrollToLatest();
        }
    }

    private bool MatchesFilter(WidgetLogEntry entry)
    {
        // A null minimum passes every entry; otherwise an entry passes when its level's enum value
        // is at least the chosen one.
        return _minLevel is not { } min || entry.Level >= min;
    }

    private void UpdateEmptyState()
    {
        _emptyState.Visibility = _visibleRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ScrollToLatest()
    {
        if (_visibleRows.Count > 0)
        {
            // Targets the last visible row, which is the newest because rows are only ever
            // appended in arrival order.
            _logList.ScrollIntoView(_visibleRows[^1]);
        }
    }

    /// <summary>
    /// Renders an item container: a recycled container reuses its existing monospace
    /// <see cref="TextBlock"/>, which is rebound to the entry's text and level color.
    /// </summary>
    private void OnLogContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        // Recycled containers are marked handled and left as they are; they are rebound when
        // reused for another item.
        if (args.InRecycleQueue)
        {
            args.Handled = true;
            return;
        }

        if (args.Item is not WidgetLogEntry entry)
        {
            return;
        }

        var container = args.ItemContainer;
        // Clears the default minimum height so single-line entries render as compact rows.
        container.MinHeight = 0;
        container.Padding = new Thickness(8, 2, 8, 2);

        // The first use of a container creates its monospace text block; later reuses only rebind
        // text and color.
        if (container.Content is not TextBlock text)
        {
            text = new TextBlock
            {
                FontFamily = MonospaceFont,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            container.Content = text;
        }

        text.Text = FormatEntry(entry);
        text.Foreground = ResolveLevelBrush(entry.Level);
        // Marks the container as fully prepared by this handler.
        args.Handled = true;
    }

    // ------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------

    private void CopyVisibleLogs()
    {
        Run("copy debug logs", () =>
        {
            var builder = new StringBuilder();
            // Copies only what the current filter shows, one formatted line per row, in display
            // order.
            foreach (var entry in _visibleRows)
            {
                builder.AppendLine(FormatEntry(entry));
            }

            var package = new DataPackage();
            package.SetText(builder.ToString());
            Clipboard.SetContent(package);
        });
    }

    private void ClearLogs()
    {
        // Store errors are logged by Run and do not stop the local clear below, so the view
        // empties even if the store clear failed.
        Run("clear debug logs", () => _logStore.Clear(_widgetId));

        // Drops buffered entries too, so a flush already scheduled cannot bring cleared lines
        // back.
        lock (_pendingGate)
        {
            _pending.Clear();
            _flushScheduled = false;
        }

        _allEntries.Clear();
        _visibleRows.Clear();
        UpdateEmptyState();
    }

    /// <summary>
    /// With selectFile false, the file path itself is started through the shell, which opens it
    /// with its associated program.
    /// </summary>
    private void OpenLogFile() => OpenLogLocation("open the widget log file", selectFile: false);

    /// <summary>
    /// With selectFile true, Explorer opens the containing folder with the log file selected.
    /// </summary>
    private void OpenLogFolder() => OpenLogLocation("open the widget log folder", selectFile: true);

    private void OpenLogLocation(string what, bool selectFile)
    {
        Run(what, () =>
        {
            var filePath = _logStore.GetLogPath(_widgetId);
            // The file or selection launch is only tried when the file exists; otherwise the
            // folder is opened if it exists, and if neither exists nothing happens.
            if (File.Exists(filePath))
            {
                Process.Start(new ProcessStartInfo(
                    selectFile ? "explorer.exe" : filePath,
                    selectFile ? $"/select,\"{filePath}\"" : null!)
                {
                    UseShellExecute = true,
                });
                return;
            }

            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"")
                {
                    UseShellExecute = true,
                });
            }
        });
    }

    /// <summary>
    /// Any exception from an action is logged with the widget id and the action's description, and
    /// is not rethrown to the click handler.
    /// </summary>
    private void Run(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.Error($"Widget package {_widgetId}: could not {what}.", ex, null);
        }
    }

    // ------------------------------------------------------------
    // Formatting
    // ------------------------------------------------------------

    private static string FormatEntry(WidgetLogEntry entry)
    {
        // Local time with milliseconds in invariant culture, for example "14:03:07.250".
        var timestamp = entry.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // Known levels get three-letter tags; any other level uses its enum name in upper case.
        var level = entry.Level switch
        {
            WidgetLogLevel.Debug => "DBG",
            WidgetLogLevel.Info => "INF",
            WidgetLogLevel.Warning => "WRN",
            WidgetLogLevel.Error => "ERR",
            _ => entry.Level.ToString().ToUpperInvariant(),
        };

        // The source tag appears only when the source has text, e.g. "14:03:07.250 [WRN] [net]
        // timeout" versus "14:03:07.250 [WRN] timeout".
        return string.IsNullOrWhiteSpace(entry.Source)
            ? $"{timestamp} [{level}] {entry.Message}"
            : $"{timestamp} [{level}] [{entry.Source}] {entry.Message}";
    }

    /// <summary>
    /// Themed foreground for a level. Warning/Error use the system semantic fill colors.
    /// </summary>
    private static Brush ResolveLevelBrush(WidgetLogLevel level)
    {
        // Levels outside the four named cases use the same brush as Info.
        return level switch
        {
            WidgetLogLevel.Debug
                => ResolveBrush("TextFillColorTertiaryBrush", Microsoft.UI.Colors.Gray),
            WidgetLogLevel.Info
                => ResolveBrush("TextFillColorPrimaryBrush", Microsoft.UI.Colors.White),
            WidgetLogLevel.Warning
                => ResolveBrush("SystemFillColorCautionBrush", Microsoft.UI.Colors.Orange),
            WidgetLogLevel.Error
                => ResolveBrush("SystemFillColorCriticalBrush", Microsoft.UI.Colors.IndianRed),
            _ => ResolveBrush("TextFillColorPrimaryBrush", Microsoft.UI.Colors.White),
        };
    }

    private static Brush ResolveBrush(string resourceKey, Color fallback)
    {
        try
        {
            // Looks the key up in the application's resources and uses the value only when it is a
            // Brush; a missing key, a non-brush value or a lookup exception falls back to a new
            // solid brush of the given color.
            var resources = Application.Current?.Resources;
            if (resources != null
                && resources.TryGetValue(resourceKey, out var resource)
                && resource is Brush brush)
            {
                return brush;
            }
        }
        catch (Exception)
        {
            // Fall back to a literal brush below.
        }

        return new SolidColorBrush(fallback);
    }
}
