/*
 * Builds and rebuilds a Bluetooth popover from a `BluetoothState` snapshot: a header with icon,
 * title, status subtitle and an on/off switch, an optional warning line, a device list or empty
 * message, and a settings link. `Update` stores the snapshot and `Rebuild` regenerates every child
 * from it, so each theme change or toggle attempt replaces the whole visual tree. Flipping the
 * switch runs `SetBluetoothStateAsync`, which drives the Windows radio API. It shares `_toggling`,
 * `_radioError` and `_lastState` with `Rebuild` so the switch is disabled while the request runs
 * and the outcome is shown afterward.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Jaltatec.Core.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Devices.Radios;

namespace Jaltatec_App.Widgets.Bluetooth;

internal sealed class BluetoothPopover : UserControl
{
    /// <summary>
    /// Null until the first `Update`; theme changes and toggle attempts only rebuild once a
    /// snapshot exists.
    /// </summary>
    private BluetoothState? _lastState;
    /// <summary>
    /// Set only by a failed toggle attempt and cleared when the next attempt starts, so it survives
    /// later `Update` calls.
    /// </summary>
    private string? _radioError;
    /// <summary>
    /// True while a radio request is in flight; `Rebuild` reads it to disable the switch and the
    /// `Toggled` handler reads it to ignore extra flips.
    /// </summary>
    private bool _toggling;

    private readonly StackPanel _root = new()
    {
        Spacing = 12,
        Padding = new Thickness(2, 4, 2, 0),
    };

    public BluetoothPopover()
    {
        Content = _root;
        // Brushes are resolved against `ActualTheme` when elements are created, so a theme switch
        // needs a full rebuild to recolor them.
        ActualThemeChanged += (_, _) =>
        {
            if (_lastState is not null)
            {
                Rebuild(_lastState);
            }
        };
    }

    /// <summary>
    /// Records the snapshot before drawing so later theme changes and toggle results rebuild from
    /// the newest state.
    /// </summary>
    public new void Update(BluetoothState state)
    {
        _lastState = state;
        Rebuild(state);
    }

    private void Rebuild(BluetoothState state)
    {
        // Every element is recreated on each call, so handlers and captured values never carry
        // over between rebuilds.
        _root.Children.Clear();

        var header = new Grid
        {
            ColumnSpacing = 10,
        };
        // Header and device rows share this layout: fixed-width icon, a text column taking the
        // remaining width, and a fixed-width trailing control.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new HugeIcon
        {
            Icon = state.IsEnabled
                ? (state.ConnectedCount > 0 ? "BluetoothConnectedIcon" : "BluetoothIcon")
                : "BluetoothOffIcon",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(ActualTheme, state.IsEnabled ? "JaltatecToneCoolBrush" : "JaltatecTextSecondaryBrush"),
        });

        var titleStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(NativeBarItem.Text(L.T("bluetooth.title"), fontSize: 14, weight: FontWeights.SemiBold));
        // The subtitle is chosen by availability first, then the enabled flag, then the connection
        // count. For example, with an enabled radio and `ConnectedCount` 2,
        // `bluetooth.connectedCount` is formatted with 2.
        var subtitle = !state.IsAvailable
            ? L.T("bluetooth.unavailable")
            : state.IsEnabled
                ? (state.ConnectedCount > 0
                    ? L.F("bluetooth.connectedCount", state.ConnectedCount)
                    : L.T("bluetooth.enabled"))
                : L.T("bluetooth.disabled");
        titleStack.Children.Add(NativeBarItem.Text(subtitle, "JaltatecPopoverLabel", 11.5));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        // The switch is omitted entirely when no Bluetooth hardware is available, leaving the
        // third column empty.
        if (state.IsAvailable)
        {
            // `IsOn` is set in the initializer before `Toggled` is attached, so building the
            // switch does not start a radio request.
            var toggle = new ToggleSwitch
            {
                IsOn = state.IsEnabled,
                IsEnabled = !_toggling,
                OnContent = string.Empty,
                OffContent = string.Empty,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(toggle, L.T("bluetooth.title"));
            toggle.Toggled += async (_, _) =>
            {
                var target = toggle.IsOn;
                // `state` is the snapshot captured by this rebuild. Flipping back to the current
                // value, or flipping while a request runs, does nothing.
                if (_toggling || target == state.IsEnabled)
                {
                    return;
                }
                await SetBluetoothStateAsync(target);
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(toggle, 2);
            header.Children.Add(toggle);
        }

        _root.Children.Add(header);

        if (!string.IsNullOrWhiteSpace(_radioError))
        {
            var error = NativeBarItem.Text(_radioError!, "JaltatecPopoverLabel", 11.5);
            error.TextWrapping = TextWrapping.Wrap;
            error.Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecToneWarmBrush");
            _root.Children.Add(error);
        }

        _root.Children.Add(NativeBarItem.Divider(ActualTheme));

        // A disabled radio also shows the no-devices text, even when `Devices` still has entries.
        if (!state.IsAvailable || !state.IsEnabled || state.Devices.Count == 0)
        {
            var empty = NativeBarItem.Text(
                !state.IsAvailable
                    ? L.T("bluetooth.unavailable")
                    : L.T("bluetooth.noDevices"),
                "JaltatecPopoverLabel");
            empty.TextWrapping = TextWrapping.Wrap;
            empty.Margin = new Thickness(0, 6, 0, 6);
            _root.Children.Add(empty);
        }
        else
        {
            var deviceList = new StackPanel { Spacing = 8 };
            foreach (var device in state.Devices)
            {
                deviceList.Children.Add(BuildDeviceRow(device));
            }
            _root.Children.Add(deviceList);
        }

        _root.Children.Add(NativeBarItem.Divider(ActualTheme));
        _root.Children.Add(NativeBarItem.SettingsLinkButton(L.T("bluetooth.openSettings"), "ms-settings:bluetooth"));
    }

    /// <summary>
    /// Calls `Rebuild` both before and after the request. The first call disables the switch and
    /// clears the old warning, and the `finally` call re-enables it and shows the result.
    /// </summary>
    private async Task SetBluetoothStateAsync(bool enable)
    {
        _toggling = true;
        _radioError = null;
        if (_lastState is not null)
        {
            Rebuild(_lastState);
        }

        try
        {
            var access = await Radio.RequestAccessAsync();
            // Returning here still runs the `finally` block, so `_toggling` is reset and the
            // warning is drawn.
            if (access != RadioAccessStatus.Allowed)
            {
                _radioError = L.T("control.radioDenied");
                return;
            }

            var radios = await Radio.GetRadiosAsync();
            var targetState = enable ? RadioState.On : RadioState.Off;
            var anyBluetooth = false;
            var anyFailed = false;
            // Every radio of kind Bluetooth is set to the target state; radios of other kinds are
            // skipped.
            foreach (var radio in radios)
            {
                if (radio.Kind != RadioKind.Bluetooth)
                {
                    continue;
                }
                anyBluetooth = true;
                var result = await radio.SetStateAsync(targetState);
                if (result != RadioAccessStatus.Allowed)
                {
                    anyFailed = true;
                }
            }

            // The request counts as failed if no Bluetooth radio exists or any one of them refuses
            // the new state.
            if (!anyBluetooth || anyFailed)
            {
                _radioError = L.T("control.radioDenied");
            }
            else if (_lastState is not null)
            {
                // The snapshot changes only on success, so after a failure the rebuilt switch
                // snaps back to its old position.
                _lastState = _lastState with { IsEnabled = enable };
            }
        }
        catch
        {
            _radioError = L.T("control.radioDenied");
        }
        finally
        {
            _toggling = false;
            if (_lastState is not null)
            {
                Rebuild(_lastState);
            }
        }
    }

    /// <summary>
    /// Builds one row with the same three-column layout as the header: kind icon, name over kind
    /// label, and an optional battery readout.
    /// </summary>
    private Grid BuildDeviceRow(BluetoothDeviceState device)
    {
        var row = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(4, 2, 4, 2),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new HugeIcon
        {
            Icon = DeviceKindIcon(device.Kind),
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecTextPrimaryBrush"),
        });

        var info = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(NativeBarItem.Text(device.Name, fontSize: 12.5, weight: FontWeights.Medium));
        info.Children.Add(NativeBarItem.Text(DeviceKindLabel(device.Kind), "JaltatecPopoverLabel", 11));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(info, 1);
        row.Children.Add(info);

        // The battery column is added only when the device reports a percentage. Otherwise the row
        // has no third column content.
        if (device.BatteryPercent is { } percent)
        {
            var battery = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // At 20% or below, both the battery icon and the percentage text use the warm tone.
            // For example, 20 gives `BatteryLowIcon` in the warm brush.
            var brushKey = percent <= 20 ? "JaltatecToneWarmBrush" : "JaltatecTextSecondaryBrush";
            battery.Children.Add(new HugeIcon
            {
                Icon = BatteryIconFor(percent),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = NativeBarItem.ResolveBrush(ActualTheme, brushKey),
            });
            var percText = NativeBarItem.Text($"{percent}%", fontSize: 12, weight: FontWeights.SemiBold);
            if (percent <= 20)
            {
                percText.Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecToneWarmBrush");
            }
            battery.Children.Add(percText);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(battery, 2);
            row.Children.Add(battery);
        }

        return row;
    }

    /// <summary>
    /// Kinds without their own icon, including phone, wearable and peripheral, fall back to the
    /// generic Bluetooth icon, even though `DeviceKindLabel` names them.
    /// </summary>
    private static string DeviceKindIcon(string kind) => kind switch
    {
        "audio" => "HeadphonesIcon",
        "keyboard" => "KeyboardIcon",
        "mouse" => "Mouse01Icon",
        "gamepad" => "GameController02Icon",
        "computer" => "ComputerIcon",
        _ => "BluetoothIcon",
    };

    private static string DeviceKindLabel(string kind) => kind switch
    {
        "audio" => L.T("bluetooth.kind.audio"),
        "keyboard" => L.T("bluetooth.kind.keyboard"),
        "mouse" => L.T("bluetooth.kind.mouse"),
        "gamepad" => L.T("bluetooth.kind.gamepad"),
        "phone" => L.T("bluetooth.kind.phone"),
        "computer" => L.T("bluetooth.kind.computer"),
        "wearable" => L.T("bluetooth.kind.wearable"),
        "peripheral" => L.T("bluetooth.kind.peripheral"),
        _ => L.T("bluetooth.kind.other"),
    };

    /// <summary>
    /// Arms are tested in order, so each bound is inclusive. For example, 15 gives empty, 35 gives
    /// low, 66 gives `BatteryMedium02Icon`, and 86 or above gives full.
    /// </summary>
    private static string BatteryIconFor(int pct) => pct switch
    {
        <= 15 => "BatteryEmptyIcon",
        <= 35 => "BatteryLowIcon",
        <= 65 => "BatteryMedium01Icon",
        <= 85 => "BatteryMedium02Icon",
        _ => "BatteryFullIcon",
    };
}
