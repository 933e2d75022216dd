/*
 * Maps each projection mode to a DisplaySwitch command-line option and launches the tool with no
 * window; any failure comes back as false rather than an exception.
 */
using System.Diagnostics;

namespace Jaltatec.Windows.ControlCenter;

public enum DisplayProjectionMode
{
    Internal,
    Clone,
    Extend,
    External,
}

/// <summary>Switches how displays are projected, via Windows' built-in DisplaySwitch.exe.</summary>
public static class WindowsDisplaySwitch
{
    public static bool TrySwitch(DisplayProjectionMode mode)
    {
        var option = mode switch
        {
            DisplayProjectionMode.Internal => "/internal",
            DisplayProjectionMode.Clone => "/clone",
            DisplayProjectionMode.Extend => "/extend",
            DisplayProjectionMode.External => "/external",
            _ => null,
        };
        // An undefined enum value, such as (DisplayProjectionMode)7, falls to the null arm and is
        // rejected before any process starts.
        if (option is null) return false;

        try
        {
            using var proc = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "DisplaySwitch.exe"),
                option)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // True only means the process launched; the code neither waits for it nor checks that
            // the switch took effect.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
