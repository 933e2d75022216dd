namespace Jaltatec.Core.Models;

/// <summary>
/// Windows Focus Assist / quiet-hours state, derived from a quiet-hours
/// profile value: 0 = off, 1 = priority only, 2 = alarms only.
/// </summary>
public sealed record FocusAssistState(bool? IsActive, string? Mode)
{
    /// <summary>
    /// Fallback when no profile value is known or the value isn't one of
    /// 0/1/2.
    /// </summary>
    public static FocusAssistState Unknown { get; } = new(null, null);

    /// <summary>
    /// Null and values outside 0-2 map to Unknown, whose IsActive is null rather than false, so it
    /// stays distinct from off.
    /// </summary>
    public static FocusAssistState FromQuietHoursProfile(int? profile) => profile switch
    {
        0 => new FocusAssistState(false, "off"),
        1 => new FocusAssistState(true, "priorityOnly"),
        2 => new FocusAssistState(true, "alarmsOnly"),
        _ => Unknown,
    };
}
