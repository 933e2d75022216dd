using Jaltatec.Core.Models;

namespace Jaltatec.Core.Interfaces;

/// <summary>Local wall-clock time as the shell shows it.</summary>
public interface IClockService
{
    DateTime Now { get; }
}

/// <summary>The connected displays, cached until Refresh.</summary>
public interface IDisplayTopologyService
{
    IReadOnlyList<DisplayInfo> GetSnapshot(nint referenceWindow = 0);

    void Refresh();
}

public interface IDisplayService
{
    IReadOnlyList<DisplayInfo> GetDisplays(nint referenceWindow);

    nint GetMonitorHandle(nint window);
}

/// <summary>Audio output endpoints and the default-device switch.</summary>
public interface IAudioDeviceService
{
    event Action? DefaultDeviceChanged;

    IReadOnlyList<AudioDeviceInfo> GetOutputDevices();

    bool TrySetDefaultDevice(string deviceId);
}

public interface IMediaWidgetService
{
    event Action<MediaState>? StateChanged;

    MediaState GetCurrent();

    void SetPollingEnabled(bool enabled);

    Task ExecuteAsync(MediaCommand command);
}

/// <summary>Start with Windows.</summary>
public interface IStartupService
{
    bool IsEnabled { get; }

    bool SetEnabled(bool enabled);
}

/// <summary>Battery, network and volume state, with the volume controls.</summary>
public interface ISystemWidgetService
{
    event Action<SystemWidgetState>? StateChanged;

    SystemWidgetState GetCurrent();

    void Start();

    void RequestRefresh();

    void SetFastPolling(bool enabled);

    void SetPollingEnabled(bool enabled);

    void SetVolume(int percentage);

    void ToggleMute();
}

/// <summary>Window styling and placement of a bar window.</summary>
public interface IWindowService
{
    void ConfigureJaltatec(nint hwnd);

    void SetBounds(PixelRect bounds);

    void SetActivatable(bool activatable);

    void ShowNoActivate();

    void Hide();
}

public interface IForegroundWindowService
{
    event Action? ForegroundChanged;

    void Start();

    nint GetCurrentHandle();

    ActiveWindowInfo? ReadWindow(nint hwnd);
}

public interface IFullscreenDetectionService
{
    FullscreenWindowState Classify(nint foregroundWindow, nint monitor);
}

/// <summary>
/// Reserves screen space for a bar as a desktop AppBar. Register and UpdatePosition return the
/// bounds the shell granted.
/// </summary>
public interface IAppBarService
{
    bool IsRegistered { get; }

    PixelRect Register(nint hwnd, DisplayInfo display, int barHeight);

    PixelRect UpdatePosition(DisplayInfo display, int barHeight);

    void Unregister();
}
