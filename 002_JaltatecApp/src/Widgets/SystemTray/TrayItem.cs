/*
 * An immutable record for one tray entry: its id, name and optional icon, plus an optional
 * preference key and callbacks set at creation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Jaltatec_App.Widgets.SystemTray;

internal sealed record TrayItem(string Id, string Name, ImageSource? Icon)
{
    public string? PreferenceKey { get; init; }

    public Action? Invoke { get; init; }

    public Action<FrameworkElement>? ContextMenu { get; init; }
    public Action? DoubleClick { get; init; }
}
