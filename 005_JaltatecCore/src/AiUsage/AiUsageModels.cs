namespace Jaltatec.Core.AiUsage;

/// <summary>Where the used percentage sits against the fair-share pace for the window's elapsed time share.</summary>
public enum AiPaceKind
{
    None,
    Behind,
    OnTrack,
    Ahead,

    // The App's names: using more than the pace runs a deficit, using less leaves a reserve.
    NotApplicable = None,
    Reserve = Behind,
    Deficit = Ahead,
}

/// <summary>
/// DeltaPercent is used minus pace, in percentage points. LastsToReset is false when the current
/// rate would use up the quota before reset.
/// </summary>
public sealed record AiPaceInfo(AiPaceKind Kind, int DeltaPercent, bool LastsToReset);
