/*
 * Drives one bar window per display. Start takes the native handle, installs a message hook,
 * registers the window as an AppBar and moves it to the bounds the AppBar service returns; after
 * that, the owner's Update calls push state and settings into MainPage. Widget module views are
 * created or removed whenever a new settings instance enables or disables them. Each view's
 * popover is shown in one shared WidgetPopoverWindow, and the control center uses its own
 * ControlCenterWindow; both record when they hide, so a click right after a light dismiss does not
 * reopen them, and a restartable timer later disposes whichever is still closed. Dispose and the
 * Closed handler share the _disposing and _closed flags so the AppBar is unregistered on either
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jaltatec.Core;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows;
using Jaltatec.Windows.AppBar;
using Jaltatec.Windows.Logging;
using Jaltatec.Windows.Native;
using Jaltatec.Windows.WindowManager;
using Jaltatec_App.Themes;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.Media;
using Jaltatec_App.Widgets.SystemTray;
using Jaltatec_App.Widgets.Volume;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Jaltatec_App;

public sealed partial class BarWindow : Window, IBarWindowController, IWidgetModuleHost
{
    /// <summary>
    /// Delay after the latest popover or control-center hide before ReleaseHiddenWindows runs. One
    /// timer is restarted on each hide, so hides at 0 s and 15 s lead to a release at 35 s.
    /// </summary>
    static readonly TimeSpan ReleaseHiddenWindowsAfter = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A toggle that arrives within this span after a hide is treated as the click that caused the
    /// dismiss and does not reopen. For example, a dismiss at t=0 followed by a click handled at
    /// 200 ms leaves the popover closed, while a click at 900 ms opens it.
    /// </summary>
    static readonly TimeSpan LightDismissClickWindow = TimeSpan.FromMilliseconds(750);

    readonly ILogger _logger;
    readonly IAppBarService _appBarService;
    readonly IWindowService _windowService;
    readonly WidgetModuleRegistry _moduleRegistry;
    /// <summary>
    /// Keys are module ids compared case-insensitively, so "Clock" and "clock" share one entry; the
    /// OrdinalIgnoreCase comparisons on _openModuleId follow the same rule.
    /// </summary>
    readonly Dictionary<string, IPopoverView> _popoverViews = new(StringComparer.OrdinalIgnoreCase);
    WindowMessageHook? _messageHook;
    ControlCenterWindow? _controlCenterWindow;
    WidgetPopoverWindow? _popoverWindow;
    DispatcherQueueTimer? _releaseTimer;
    /// <summary>
    /// Id of the module whose popover is showing. It is set in OnModulePopoverRequested and cleared
    /// in OnPopoverHidden.
    /// </summary>
    string? _openModuleId;
    /// <summary>
    /// Together with _lastDismissedAt, this is checked against LightDismissClickWindow to suppress
    /// an immediate reopen of the same module.
    /// </summary>
    string? _lastDismissedModuleId;
    DateTime _lastDismissedAt;
    DateTime _controlCenterHiddenAt;
    /// <summary>
    /// Compared by reference in SyncModuleViews; null forces the next sync to run.
    /// </summary>
    JaltatecSettings? _lastSyncedViewSettings;
    /// <summary>
    /// Assigned in the constructor right after navigation, before any method can read it.
    /// </summary>
    MainPage _page = null!;
    JaltatecSettings _settings = new();
    bool _started;
    bool _disposing;
    bool _closed;

    /// <summary>
    /// Holds empty rects at 96 DPI until Start or UpdateDisplay assigns the real display.
    /// </summary>
    public DisplayInfo Display { get; private set; } = new(0, default(PixelRect), default(PixelRect), 96, false);
    public nint Hwnd { get; private set; }
    public bool IsVisible { get; private set; }
    public event Action? DisplayChanged;
    public event Action? AppBarFullscreenChanged;
    public event Action<uint, nint, nint>? MessageReceived;
    public event Action<MediaCommand>? MediaCommandRequested;
    public event Action<ControlCenterAction>? ControlCenterActionRequested;
    public event Action? ControlCenterSettingsRequested;
    public event Action? ExitRequested;
    public event Action<string>? WidgetConfigurationRequested;
    public event Action<int>? ControlCenterVolumeChanged;
    public event Action? ControlCenterMuteRequested;
    public event Action? ClosedUnexpectedly;
    public event Action<string, bool>? ModulePopoverChanged;
    public event Action? LayoutEditRequested;
    public event Action? LayoutEditFinished;
    public event Action<JaltatecSettings>? LayoutChanged;

    /// <summary>
    /// The page's events are relayed through lambdas that read this window's events at raise time,
    /// so subscribers added after construction still receive them. Handlers that lead to settings,
    /// configuration or exit hide the relevant pop-up windows first.
    /// </summary>
    internal BarWindow(
        ILogger logger,
        WidgetModuleRegistry modules,
        IAudioDeviceService audioDevices)
    {
        InitializeComponent();
        _logger = logger;
        _moduleRegistry = modules;
        _appBarService = new WindowsAppBarService(logger);
        _windowService = new WindowsWindowService(logger);
        ExtendsContentIntoTitleBar = true;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        RootFrame.Navigate(typeof(MainPage));
        // Valid only after the Navigate call above, which creates the MainPage instance held in
        // Content.
        _page = (MainPage)RootFrame.Content;
        // Lets the page ask for a module view by id; EnsureModuleView creates one on demand.
        _page.EnsureModuleView = EnsureModuleView;
        _page.MediaCommandRequested += command => MediaCommandRequested?.Invoke(command);
        _page.ControlCenterRequested += OnControlCenterRequested;
        _page.ModulePopoverRequested += OnModulePopoverRequested;
        _page.LayoutEditRequested += () => LayoutEditRequested?.Invoke();
        _page.LayoutEditFinished += () => LayoutEditFinished?.Invoke();
        _page.LayoutChanged += settings => LayoutChanged?.Invoke(settings);
        // The control center is hidden before the action is relayed, so it is already closed when
        // the handlers run.
        _page.ControlCenterActionRequested += action =>
        {
            _controlCenterWindow?.Hide();
            ControlCenterActionRequested?.Invoke(action);
        };
        _page.WidgetConfigurationRequested += id =>
        {
            _popoverWindow?.Hide();
            WidgetConfigurationRequested?.Invoke(id);
        };
        _page.ControlCenterSettingsRequested += () =>
        {
            _controlCenterWindow?.Hide();
            ControlCenterSettingsRequested?.Invoke();
        };
        _page.ExitRequested += () =>
        {
            _controlCenterWindow?.Hide();
            _popoverWindow?.Hide();
            ExitRequested?.Invoke();
        };
        _page.ControlCenterVolumeChanged += percentage => ControlCenterVolumeChanged?.Invoke(percentage);
        _page.ControlCenterMuteRequested += () => ControlCenterMuteRequested?.Invoke();
        Closed += OnClosed;
    }

    /// <summary>
    /// Closes both pop-ups, puts the page in edit mode and lets the bar take focus. A failure to
    /// change activation is only logged, so edit mode stays on either way.
    /// </summary>
    public void BeginLayoutEdit()
    {
        _popoverWindow?.Hide();
        _controlCenterWindow?.Hide();
        _page.SetEditMode(true);

        try
        {
            _windowService.SetActivatable(true);
        }
        catch (Exception exception)
        {
            _logger.Warning($"Could not make the bar activatable for editing: {exception.Message}");
        }
    }

    /// <summary>
    /// Reverses BeginLayoutEdit by leaving edit mode and making the bar non-activating again;
    /// failures are logged, not thrown.
    /// </summary>
    public void EndLayoutEdit()
    {
        _page.SetEditMode(false);

        try
        {
            _windowService.SetActivatable(false);
        }
        catch (Exception exception)
        {
            _logger.Warning($"Could not restore the non-activating bar: {exception.Message}");
        }
    }

    /// <summary>
    /// A second call only updates the display. The handle must be read first because configuration,
    /// the message hook and AppBar registration all need it. If registration fails, this throws
    /// before _started is set.
    /// </summary>
    public void Start(DisplayInfo display, JaltatecSettings settings)
    {
        if (_started)
        {
            UpdateDisplay(display, settings);
            return;
        }

        Hwnd = WindowNative.GetWindowHandle(this);
        Display = display;
        _settings = settings;
        _windowService.ConfigureJaltatec(Hwnd);
        _messageHook = new WindowMessageHook(Hwnd, _logger);
        _messageHook.DisplayChanged += () => DisplayChanged?.Invoke();
        _messageHook.AppBarFullscreenChanged += () => AppBarFullscreenChanged?.Invoke();
        _messageHook.MessageReceived += (message, wParam, lParam) => MessageReceived?.Invoke(message, wParam, lParam);
        _messageHook.Install();
        // Register returns the screen rect reserved for a bar of the configured height, and the
        // window is moved to exactly that rect.
        var registeredBounds = _appBarService.Register(Hwnd, Display, settings.Bar.Height);
        if (!_appBarService.IsRegistered)
        {
            throw new InvalidOperationException($"Could not register AppBar for {Display.StableId}.");
        }

        _windowService.SetBounds(registeredBounds);
        _started = true;
        IsVisible = true;
        SyncModuleViews(settings);
        UpdateAppearance(settings);
        // Shown without activation so the bar does not take focus from the foreground app.
        AppWindow.Show(activateWindow: false);
        _logger.Information($"Bar window started for {Display.StableId}.");
    }

    /// <summary>
    /// Display and settings are stored even before Start, but the window is only repositioned while
    /// started and registered.
    /// </summary>
    public void UpdateDisplay(DisplayInfo display, JaltatecSettings settings)
    {
        Display = display;
        _settings = settings;

        if (_started && _appBarService.IsRegistered)
        {
            ApplyLayout(settings);
        }
    }

    /// <summary>
    /// No-op when not started or already hidden. Deactivating backdrop input and hiding both
    /// pop-ups keeps nothing floating over a hidden bar. The timing log is fire-and-forget.
    /// </summary>
    public void Hide(HideReason reason)
    {
        if (!_started || !IsVisible)
        {
            return;
        }

        var stopwatch = Stopwatch.GetTimestamp();
        _windowService.Hide();
        IsVisible = false;
        SetBackdropActive(active: false);
        _controlCenterWindow?.Hide();
        _popoverWindow?.Hide();
        _ = TimingLog.DebugAsync(_logger, $"Bar window hidden: {Display.StableId}, reason={reason}, elapsedMs={Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:F2}.");
    }

    /// <summary>
    /// Refuses to show once the window has closed, since a closed window cannot be restored.
    /// </summary>
    public void Show()
    {
        if (!_started || _closed || IsVisible)
        {
            return;
        }

        var stopwatch = Stopwatch.GetTimestamp();

        SetBackdropActive(active: true);

        _windowService.ShowNoActivate();
        IsVisible = true;
        _ = TimingLog.DebugAsync(_logger, $"Bar window restored: {Display.StableId}, elapsedMs={Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:F2}.");
    }

    /// <summary>
    /// Acts only when the current backdrop is a GlassAcrylicBackdrop; other materials are left
    /// unchanged.
    /// </summary>
    void SetBackdropActive(bool active)
    {
        if (SystemBackdrop is GlassAcrylicBackdrop backdrop)
        {
            var stopwatch = Stopwatch.GetTimestamp();
            backdrop.SetInputActive(active);
            _ = TimingLog.DebugAsync(_logger, $"Acrylic input state: {Display.StableId}, active={active}, elapsedMs={Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:F2}.");
        }
    }

    public void UpdateActiveApplication(ActiveWindowInfo activeWindow, bool highlighted, JaltatecSettings settings, string? iconPath)
    {
        // Synced first so the page already has views for every enabled module when it receives the
        // update.
        SyncModuleViews(settings);
        _page.UpdateActiveApplication(activeWindow, highlighted, settings, iconPath);
    }

    public void UpdateClock(DateTime now, JaltatecSettings settings)
    {
        SyncModuleViews(settings);
        _page.UpdateClock(now, settings);
        // Closes an open clock popover as soon as the settings turn its popover off.
        if (_openModuleId == "clock" && !settings.Appearance.GetClockOptions().EnablePopover)
        {
            _popoverWindow?.Hide();
        }
    }

    public void UpdateWidgets(SystemWidgetState state, JaltatecSettings settings)
    {
        SyncModuleViews(settings);
        _page.UpdateWidgets(state, settings);
    }

    public void UpdateMedia(MediaState state, JaltatecSettings settings)
    {
        _page.UpdateMedia(state, settings);
    }

    /// <summary>
    /// Clears the cached settings reference so the same settings object resyncs; the new module is
    /// then picked up from the registry.
    /// </summary>
    void IWidgetModuleHost.AddModule(WidgetModule module)
    {
        _lastSyncedViewSettings = null;
        SyncModuleViews(_settings);
        _page.UpdateModules(_settings, _openModuleId);
    }

    void IWidgetModuleHost.RemoveModule(string id)
    {
        _lastSyncedViewSettings = null;
        RemoveModuleView(id);
        _page.UpdateModules(_settings, _openModuleId);
    }

    /// <summary>
    /// Does nothing when a view already exists or the registry has no module with that id. Unlike
    /// SyncModuleViews, it does not check whether the module is enabled.
    /// </summary>
    void EnsureModuleView(string id)
    {
        if (_popoverViews.ContainsKey(id))
        {
            return;
        }

        var module = _moduleRegistry.Find(id);
        if (module is not null)
        {
            AddModuleView(module);
        }
    }

    void SyncModuleViews(JaltatecSettings settings)
    {
        // Views are resynced only when a different settings instance arrives. Changes must come as
        // a new JaltatecSettings object, or callers must clear _lastSyncedViewSettings as AddModule
        // and RemoveModule do.
        if (ReferenceEquals(_lastSyncedViewSettings, settings))
        {
            return;
        }

        _lastSyncedViewSettings = settings;
        var activeIds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in _moduleRegistry.Modules)
        {
            var enabled = settings.Widgets.IsEnabled(module.Id);
            // The null-conditional result is compared with false, so a module the catalog does not
            // know counts as available (null != false).
            var available = WidgetCatalog.Find(module.Id)?.IsAvailable != false;
            if (enabled && available)
            {
                activeIds.Add(module.Id);
                if (!_popoverViews.ContainsKey(module.Id))
                {
                    AddModuleView(module);
                }
            }
        }

        // ToList takes a snapshot, because RemoveModuleView removes entries from the dictionary
        // being filtered.
        foreach (var id in _popoverViews.Keys.Where(id => !activeIds.Contains(id)).ToList())
        {
            RemoveModuleView(id);
        }
    }

    /// <summary>
    /// An open popover for this module is hidden first, so OnPopoverHidden runs while the view
    /// still exists. The page is told to remove the module even when no view was stored.
    /// </summary>
    void RemoveModuleView(string id)
    {
        if (string.Equals(_openModuleId, id, StringComparison.OrdinalIgnoreCase))
        {
            _popoverWindow?.Hide();
        }

        if (_popoverViews.Remove(id, out var view))
        {
            view.ReleasePopover();
        }

        _page.RemoveModule(id);
    }

    /// <summary>
    /// Wires the events specific to each view type and then registers the view. Any failure,
    /// including the IPopoverView cast, is logged and that module is skipped without stopping the
    /// rest of the sync.
    /// </summary>
    void AddModuleView(WidgetModule module)
    {
        try
        {
            var view = module.CreateView();
            if (view is VolumeWidgetView volume)
            {
                volume.VolumeChanged += percentage => ControlCenterVolumeChanged?.Invoke(percentage);
                volume.MuteRequested += () => ControlCenterMuteRequested?.Invoke();
                volume.CloseRequested += () => _popoverWindow?.Hide();
            }

            if (view is MediaWidgetView media)
            {
                media.CommandRequested += command => MediaCommandRequested?.Invoke(command);
            }

            if (view is IClosablePopoverView closablePopover)
            {
                closablePopover.CloseRequested += () => _popoverWindow?.Hide();
            }

            if (view is SystemTrayWidgetView systemTray)
            {
                systemTray.CloseRequested += () => _popoverWindow?.Hide();
            }

            // Stored under the view's own Id before the page receives it.
            _popoverViews[view.Id] = (IPopoverView)view;
            _page.AddModule(view);
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not create the view of widget {module.Id}.", exception);
        }
    }

    public void UpdateModules(JaltatecSettings settings)
    {
        _settings = settings;
        SyncModuleViews(settings);
        // Hides the open popover when its module is disabled or is marked unavailable in the
        // catalog; modules absent from the catalog keep their popover.
        if (_openModuleId is not null && (!settings.Widgets.IsEnabled(_openModuleId) || WidgetCatalog.Find(_openModuleId)?.IsAvailable == false))
        {
            _popoverWindow?.Hide();
        }
        _page.UpdateModules(settings, _openModuleId);
        // Reapplies the open view's width in case the new settings changed it.
        if (_openModuleId is not null && _popoverViews.TryGetValue(_openModuleId, out var view))
        {
            _popoverWindow?.UpdateWidth(view.PopoverWidthDip);
        }
    }

    /// <summary>
    /// Resolves the theme, builds the backdrop and pushes the appearance to the page and both
    /// pop-ups. If the backdrop cannot be applied, no backdrop is used and the page is told glass
    /// is false.
    /// </summary>
    public void UpdateAppearance(JaltatecSettings settings)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        _settings = settings;
        var theme = GlassBackdropFactory.ResolveElementTheme(settings.Appearance.Theme);
        JaltatecThemeState.Set(theme);
        RootGrid.RequestedTheme = theme;
        var (backdrop, glass) = GlassBackdropFactory.Create(settings.Appearance.Material, theme, isPopover: false, _logger);
        try
        {
            if (backdrop is GlassAcrylicBackdrop glassBackdrop)
            {
                // Input state follows current visibility, so a backdrop created while hidden
                // starts inactive.
                glassBackdrop.SetInputActive(IsVisible);
            }

            SystemBackdrop = backdrop;
        }
        catch (Exception exception)
        {
            SystemBackdrop = null;
            glass = false;
            _logger.Warning($"Material {settings.Appearance.Material} is unavailable; using solid background: {exception.Message}");
        }

        _page.UpdateAppearance(settings, glass);
        _controlCenterWindow?.UpdateAppearance(settings);
        _popoverWindow?.UpdateAppearance(settings);
        _ = TimingLog.DebugAsync(_logger, $"Bar appearance: {Display.StableId}, material={settings.Appearance.Material}, elapsedMs={Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:F2}.");
    }

    /// <summary>
    /// Returns false when the bar is hidden, the module has no view, or the page cannot give an
    /// anchor. Returns true without toggling when the popover is already open.
    /// </summary>
    public bool OpenModulePopover(string moduleId)
    {
        if (!IsVisible || !_popoverViews.ContainsKey(moduleId) || !_page.TryGetModuleAnchorPx(moduleId, out var anchorLeftPx))
        {
            return false;
        }

        // Skipped when the same module is already open, because OnModulePopoverRequested would
        // treat that as a toggle and close it.
        if (!string.Equals(_openModuleId, moduleId, StringComparison.OrdinalIgnoreCase) || _popoverWindow?.IsOpen != true)
        {
            OnModulePopoverRequested(moduleId, anchorLeftPx);
        }

        return true;
    }

    void OnModulePopoverRequested(string id, int anchorLeftPx)
    {
        if (!_popoverViews.TryGetValue(id, out var content))
        {
            return;
        }

        // True for a click on the module that was just dismissed, for example at 300 ms after the
        // hide.
        var recentlyDismissedByClick = string.Equals(_lastDismissedModuleId, id, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _lastDismissedAt < LightDismissClickWindow;
        var togglingSameModule = string.Equals(_openModuleId, id, StringComparison.OrdinalIgnoreCase)
            && _popoverWindow?.IsOpen == true;
        if (recentlyDismissedByClick || togglingSameModule)
        {
            _popoverWindow?.Hide();
            return;
        }

        _controlCenterWindow?.Hide();

        // The window is recreated when ReleaseHiddenWindows has dropped it or when it has closed.
        if (_popoverWindow is null || _popoverWindow.IsClosed)
        {
            _popoverWindow = new WidgetPopoverWindow(_logger);
            _popoverWindow.Hidden += OnPopoverHidden;
            // Only the system tray view can postpone a light dismiss; every other module returns
            // false.
            _popoverWindow.DeferLightDismiss = () =>
            {
                if (_openModuleId == "systemTray"
                    && _popoverViews.GetValueOrDefault("systemTray") is SystemTrayWidgetView tray)
                {
                    return tray.DeferPopoverDismiss();
                }
                return false;
            };
        }
        // Stopping the timer keeps the window from being released while it is about to show.
        _releaseTimer?.Stop();
        // Hides any popover of another module before _openModuleId switches, so its Hidden
        // handling applies to the previous id.
        _popoverWindow.Hide();
        _openModuleId = id;
        ModulePopoverChanged?.Invoke(id, true);
        content.Refresh(popoverOpen: true);
        _popoverWindow.UpdateAppearance(_settings);
        // The anchor is relative to the bar and is shifted by the display's left edge. For
        // example, Left=1920 and anchor 300 give x=2220.
        _popoverWindow.ShowAt(Display, _settings.Bar.Height, Display.Bounds.Left + anchorLeftPx, content.PopoverContent, content.PopoverWidthDip);
    }

    /// <summary>
    /// Returns early when no module is open, so extra Hidden events are ignored. It records the
    /// dismiss for the click guard, refreshes only the clock and system tray views as closed, and
    /// schedules the release.
    /// </summary>
    void OnPopoverHidden()
    {
        if (_openModuleId is null)
        {
            return;
        }

        var hiddenModuleId = _openModuleId;
        _openModuleId = null;
        _lastDismissedModuleId = hiddenModuleId;
        _lastDismissedAt = DateTime.UtcNow;
        if (hiddenModuleId == "clock" || hiddenModuleId == "systemTray")
        {
            if (_popoverViews.TryGetValue(hiddenModuleId, out var view))
            {
                view.Refresh(popoverOpen: false);
            }
        }
        ModulePopoverChanged?.Invoke(hiddenModuleId, false);
        ScheduleHiddenWindowRelease();
    }

    /// <summary>
    /// Asks the AppBar service to reposition for the current display and height, then moves the
    /// window to the bounds it returns.
    /// </summary>
    void ApplyLayout(JaltatecSettings settings)
    {
        var bounds = _appBarService.UpdatePosition(Display, settings.Bar.Height);
        _windowService.SetBounds(bounds);
    }

    void OnControlCenterRequested()
    {
        // Ignores a request arriving within 750 ms of a hide, so the click that light-dismissed
        // the control center does not reopen it.
        if (DateTime.UtcNow - _controlCenterHiddenAt < LightDismissClickWindow)
        {
            return;
        }

        if (_controlCenterWindow is null || _controlCenterWindow.IsClosed)
        {
            // The old closed window gives up the shared control center content before a new window
            // takes it from the page.
            _controlCenterWindow?.DetachContent();
            _controlCenterWindow = new ControlCenterWindow(_page.GetOrCreateControlCenter(), _logger);
            _controlCenterWindow.Hidden += OnControlCenterHidden;
        }

        _releaseTimer?.Stop();
        // Opening or toggling the control center always closes the widget popover first.
        _popoverWindow?.Hide();
        if (_controlCenterWindow.IsOpen)
        {
            _controlCenterWindow.Hide();
        }
        else
        {
            _controlCenterWindow.UpdateAppearance(_settings);
            _controlCenterWindow.ShowAt(Display, _settings.Bar.Height);
        }
    }

    void OnControlCenterHidden()
    {
        _controlCenterHiddenAt = DateTime.UtcNow;
        ScheduleHiddenWindowRelease();
    }

    /// <summary>
    /// Nothing is scheduled after Dispose or Closed. The one-shot timer is created lazily on the
    /// window's DispatcherQueue, and Stop followed by Start restarts the full countdown.
    /// </summary>
    void ScheduleHiddenWindowRelease()
    {
        if (_disposing || _closed)
        {
            return;
        }

        if (_releaseTimer is null)
        {
            _releaseTimer = DispatcherQueue.CreateTimer();
            _releaseTimer.IsRepeating = false;
            _releaseTimer.Interval = ReleaseHiddenWindowsAfter;
            _releaseTimer.Tick += (_, _) => ReleaseHiddenWindows();
        }

        _releaseTimer.Stop();
        _releaseTimer.Start();
    }

    /// <summary>
    /// Disposes whichever pop-up window is not open and clears its field so the next request builds
    /// a fresh one. Views release their popover content, and the page releases the control center.
    /// </summary>
    void ReleaseHiddenWindows()
    {
        if (_disposing || _closed)
        {
            return;
        }

        var released = false;
        if (_popoverWindow is { IsOpen: false } popover)
        {
            _popoverWindow = null;
            released = true;
            popover.Hidden -= OnPopoverHidden;
            CleanUp(popover.Dispose);

            foreach (var view in _popoverViews.Values)
            {
                view.ReleasePopover();
            }
        }

        if (_controlCenterWindow is { IsOpen: false } controlCenter)
        {
            _controlCenterWindow = null;
            released = true;
            controlCenter.Hidden -= OnControlCenterHidden;
            CleanUp(controlCenter.Dispose);
            _page.ReleaseControlCenter();
        }

        if (released)
        {
            // Runs on the thread pool so the UI thread is not blocked. It compacts the large
            // object heap once, collects around pending finalizers so finalized objects are also
            // reclaimed, and then trims the working set.
            _ = Task.Run(() =>
            {
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                Kernel32.TrimWorkingSet();
            });
            _logger.Debug($"Released hidden popover windows for {Display.StableId}.");
        }
    }

    /// <summary>
    /// When the window closes outside Dispose, the AppBar is unregistered here and
    /// ClosedUnexpectedly is raised. The Close call made inside Dispose also lands here, but by
    /// then _disposing is already set.
    /// </summary>
    void OnClosed(object sender, WindowEventArgs args)
    {
        _closed = true;
        IsVisible = false;
        if (!_disposing)
        {
            CleanUp(RemoveAppBar);
            ClosedUnexpectedly?.Invoke();
        }
    }

    public void RemoveAppBar()
    {
        _appBarService.Unregister();
    }

    /// <summary>
    /// A second call returns at once. Each step runs in its own CleanUp, so one failure does not
    /// skip the rest, and Close is called only if the window has not already closed.
    /// </summary>
    public void Dispose()
    {
        if (_disposing)
        {
            return;
        }

        _disposing = true;
        CleanUp(RemoveAppBar);
        CleanUp(() => _releaseTimer?.Stop());
        CleanUp(() => _messageHook?.Dispose());
        CleanUp(() => _controlCenterWindow?.Dispose());
        CleanUp(() => _popoverWindow?.Dispose());
        if (!_closed)
        {
            CleanUp(Close);
        }
    }

    /// <summary>
    /// Runs a teardown step and logs any exception instead of letting it propagate.
    /// </summary>
    void CleanUp(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _logger.Error("Bar window cleanup failed.", exception);
        }
    }
}

public sealed class BarWindowFactory : IBarWindowFactory
{
    readonly ILogger _logger;
    readonly WidgetModuleRegistry _modules;
    readonly IAudioDeviceService _audioDevices;

    internal BarWindowFactory(ILogger logger, WidgetModuleRegistry modules, IAudioDeviceService audioDevices)
    {
        _logger = logger;
        _modules = modules;
        _audioDevices = audioDevices;
    }

    /// <summary>
    /// Each call returns a new BarWindow that shares the factory's logger, module registry and
    /// audio device service.
    /// </summary>
    public IBarWindowController Create(bool trayOwner)
    {
        return new BarWindow(_logger, _modules, _audioDevices);
    }
}
