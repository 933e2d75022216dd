namespace Jaltatec.Core.Models;

/// <summary>The foreground application: its window, process name, friendly name and image path.</summary>
public sealed record ActiveWindowInfo(
    nint Handle,
    string ProcessName,
    string DisplayName,
    string? ExecutablePath);
