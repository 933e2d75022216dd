/*
 * Connects a volume source and an audio device service to a bar item and a popover that is built
 * on first access. The host calls Refresh with whether the popover is open. The bar item updates
 * only when the source returns a different state object. The popover gets the volume on every
 * refresh, but its device list only on the first refresh after opening. Popover volume and mute
 * events are raised again as this view's events. Device selection is handled here. A settings
 * request opens the Windows sound settings and then asks to close.
 */
using System;
using System.Diagnostics;
using Jaltatec_App.Localization;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Volume;

/// <summary>UI for the volume widget: a VolumeBarItem plus a popover.</summary>
internal sealed class VolumeWidgetView(
    IWidgetSource<VolumeState> source,
    IAudioDeviceService audioDevices,
    ILogger logger) : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly VolumeBarItem _barItem = new();
    private readonly IWidgetSource<VolumeState> _source = source;
    private readonly IAudioDeviceService _audioDevices = audioDevices;
    private readonly ILogger _logger = logger;
    private VolumePopover? _popover;
    private VolumeState _state = new(false, 0, string.Empty);
    private VolumeState? _lastBarState;
    private bool _popoverWasOpen;

    public string Id => "volume";

    public ButtonBase BarItem => _barItem.Button;

    public FrameworkElement BarElement => _barItem;

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _barItem.Button.Height = height;
        _barItem.Button.Padding = padding;
        _barItem.ApplyInnerGap(innerGap);
    }

    public FrameworkElement PopoverContent => _popover ??= CreatePopover();

    public double PopoverWidthDip => 300;

    public event Action<int>? VolumeChanged;

    public event Action? MuteRequested;

    public event Action? CloseRequested;

    public void ApplyOptions(WidgetSettings widgets) => _barItem.SetDisplay(widgets.GetOption(Id, "display"));

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;
        _state = state;
        // This is a reference comparison, so a source that returns the same instance for unchanged
        // data causes no bar update.
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            _barItem.Update(state);
        }

        if (!popoverOpen)
        {
            // Clearing the flag while closed makes the next open reload the device list.
            _popoverWasOpen = false;
            return;
        }

        var popover = (VolumePopover)PopoverContent;
        popover.UpdateVolume(state);
        if (!_popoverWasOpen)
        {
            _popoverWasOpen = true;
            popover.UpdateDevices(_audioDevices.GetOutputDevices());
        }
    }

    /// <summary>
    /// The next PopoverContent access then builds a new popover with its events wired again.
    /// </summary>
    public void ReleasePopover()
    {
        _popover = null;
        _popoverWasOpen = false;
    }

    private VolumePopover CreatePopover()
    {
        var popover = new VolumePopover();
        popover.VolumeChanged += percentage => VolumeChanged?.Invoke(percentage);
        popover.MuteRequested += () => MuteRequested?.Invoke();
        popover.DeviceSelected += OnDeviceSelected;
        popover.SettingsRequested += OnSettingsRequested;
        return popover;
    }

    private void OnDeviceSelected(string deviceId)
    {
        // The list is read again after the attempt, whatever its outcome, so the popover shows the
        // service's current devices.
        _audioDevices.TrySetDefaultDevice(deviceId);
        _popover?.UpdateDevices(_audioDevices.GetOutputDevices());
    }

    private void OnSettingsRequested()
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _logger.Error("Could not open Windows sound settings.", exception);
        }

        // Close is requested even when starting the settings page threw.
        CloseRequested?.Invoke();
    }
}
