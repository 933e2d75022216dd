using System;
using Jaltatec.Core.Models;

namespace Jaltatec_App;

/// <summary>
/// Why a bar is hidden; only logged, both reasons hide the same way.
/// </summary>
public enum HideReason
{
    User,
    Fullscreen
}

/// <summary>
/// One bar on one display, as the coordinator drives it. <see cref="BarWindow"/> is the window
/// behind it.
/// </summary>
public interface IBarWindowController : IDisposable
{
    DisplayInfo Display { get; }
    nint Hwnd { get; }
    bool IsVisible { get; }

    event Action? DisplayChanged;
    event Action? AppBarFullscreenChanged;
    event Action? ClosedUnexpectedly;
    event Action<uint, nint, nint>? MessageReceived;
    event Action<MediaCommand>? MediaCommandRequested;
    event Action<ControlCenterAction>? ControlCenterActionRequested;
    event Action? ControlCenterSettingsRequested;
    event Action? ExitRequested;
    event Action<string>? WidgetConfigurationRequested;
    event Action<int>? ControlCenterVolumeChanged;
    event Action? ControlCenterMuteRequested;
    event Action? LayoutEditRequested;
    event Action? LayoutEditFinished;
    event Action<JaltatecSettings>? LayoutChanged;
    event Action<string, bool>? ModulePopoverChanged;

    void Start(DisplayInfo display, JaltatecSettings settings);
    void UpdateDisplay(DisplayInfo display, JaltatecSettings settings);
    void Show();
    void Hide(HideReason reason);
    void BeginLayoutEdit();
    void EndLayoutEdit();
    void UpdateAppearance(JaltatecSettings settings);
    void UpdateClock(DateTime now, JaltatecSettings settings);
    void UpdateWidgets(SystemWidgetState state, JaltatecSettings settings);
    void UpdateMedia(MediaState state, JaltatecSettings settings);
    void UpdateModules(JaltatecSettings settings);
    void UpdateActiveApplication(ActiveWindowInfo activeWindow, bool highlighted, JaltatecSettings settings, string? iconPath);
    bool OpenModulePopover(string moduleId);
}

/// <summary>
/// Creates the bar windows; the first bar created (primary) owns the tray icon.
/// </summary>
public interface IBarWindowFactory
{
    IBarWindowController Create(bool primary);
}
