namespace Jaltatec.Core.Models;

/// <summary>
/// What the foreground window means for the bar on its monitor. Unknown covers a missing, hidden
/// or minimised window and transient shell surfaces, from which no decision is drawn; Application
/// is a window covering its monitor.
/// </summary>
public enum FullscreenWindowState
{
    Unknown,
    NotFullscreen,
    Application,
}
