/*
 * Holds static lookup data for the settings window: search keywords for each settings category in
 * English, Portuguese and Spanish, a pattern for display device names, and two window z-order
 * handle values. CreateDisplayToggleRow builds one display row whose switch and SettingsToggleItem
 * stay in sync in both directions. Flipping the switch writes the item, and the item's change
 * notifications move the switch.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jaltatec.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App;

/// <summary>
/// Settings panel window.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Key lookup ignores case. The term "privacy" is listed under both widgets and privacy.
    /// </summary>
    private static readonly Dictionary<string, string[]> CategoryKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["general"] = ["startup", "windows", "login", "boot", "language", "idioma"],
        ["appearance"] = ["theme", "dark", "light", "system", "material", "acrylic", "mica", "solid", "glass", "backdrop"],
        ["bar"] = [
            "height", "size", "dip", "density", "compact", "comfortable", "spacing", "gap",
            "padding", "layout",
            "monitor", "monitors", "screen", "screens", "multi", "resolution", "dpi", "display", "displays",
        ],
        ["widgets"] = [
            "active", "app", "media", "cpu", "memory", "ram", "disk", "network", "traffic",
            "uptime", "privacy", "camera", "microphone", "battery", "volume", "sound", "order", "reorder",
        ],
        ["privacy"] = ["privacy", "privacidade", "privacidad", "telemetry", "statistics", "analytics", "usage", "reset", "restore", "defaults", "redefinir"],
        ["license"] = ["license", "licença", "licencia", "key", "chave", "clave", "trial", "teste", "prueba", "stripe", "pro", "activate", "ativar"],
        ["about"] = ["version", "info", "json", "file", "folder", "config", "settings"],
        ["advanced"] = ["advanced", "avançado", "script", "javascript", "developer", "dev", "full", "trust", "código", "desenvolvimento", "acesso"],
    };

    /// <summary>
    /// Accepts a bare name or a device-path name and captures the digits. For example,
    /// "\\.\DISPLAY2" and "display2" both yield "2", while any trailing text fails the match.
    /// </summary>
    private static readonly Regex DisplayNumberPattern = new(@"^(?:\\\\\.\\)?DISPLAY(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// These are the Win32 HWND_TOPMOST (-1) and HWND_NOTOPMOST (-2) insert-after values used with
    /// SetWindowPos.
    /// </summary>
    private static readonly nint HwndTopMost = new(-1);
    private static readonly nint HwndNoTopMost = new(-2);

    /// <summary>
    /// Builds the row shown for a display toggle: a switch bound to the item's
    /// enabled state plus the formatted display name and details.
    /// </summary>
    private static Grid CreateDisplayToggleRow(SettingsToggleItem item)
    {
        var row = new Grid { DataContext = item };
        // The text column takes the remaining width, and the switch column sizes to its content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var toggle = new ToggleSwitch
        {
            IsEnabled = item.CanToggle,
            IsOn = item.Enabled,
        };
        AutomationProperties.SetName(toggle, item.Label);
        // If the item then raises PropertyChanged, the handler below sets IsOn to the value it
        // already holds, so Toggled does not fire again.
        toggle.Toggled += (_, _) => item.Enabled = toggle.IsOn;
        item.PropertyChanged += (_, e) =>
        {
            // An empty property name signals that every property may have changed, so the switch
            // is refreshed in that case too.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SettingsToggleItem.Enabled))
            {
                toggle.IsOn = item.Enabled;
            }
        };
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);

        var text = new StackPanel();
        // A null formatted name or detail shows as an empty line.
        text.Children.Add(new TextBlock { Text = FormatDisplayName(item.Label) ?? string.Empty });
        text.Children.Add(new TextBlock { Text = FormatDisplayDetails(item.Label) ?? string.Empty });
        Grid.SetColumn(text, 0);
        row.Children.Add(text);

        return row;
    }
}
