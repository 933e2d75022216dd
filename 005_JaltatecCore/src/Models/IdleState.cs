namespace Jaltatec.Core.Models;

/// <summary>
/// The outcome of asking the operating system how long the user has gone
/// without keyboard or mouse input.
/// </summary>
/// <param name="IsAvailable">Whether the platform could be asked at all.</param>
/// <param name="Seconds">Whole seconds since the last input; 0 when unavailable.</param>
public sealed record IdleState(bool IsAvailable, int Seconds)
{
    /// <summary>
    /// The state reported when the platform cannot be asked, so callers never
    /// have to branch on null.
    /// </summary>
    public static IdleState Empty { get; } = new(false, 0);

    /// <summary>
    /// Whole seconds between two `GetTickCount` readings, for when they are far
    /// enough apart to span the counter's rollover - about every 49.7 days on
    /// the machine's own clock.
    /// </summary>
    /// <remarks>
    /// A signed difference goes wrong exactly then, so the unsigned difference
    /// is used, and it is where the rollover's working is kept rather than
    /// beside the call, since that is the part worth getting right.
    /// A difference of a minute or less, read the wrong way round, is no
    /// rollover, just `GetTickCount` reporting before
    /// `LASTINPUTINFO.dwTime`. Reported as 0 idle: the user is plainly active.
    /// </remarks>
    public static int ComputeElapsedSeconds(uint nowTick, uint lastInputTick)
    {
        // The uint subtraction wraps, and reading the same bits as int shows when the last input
        // lies just after now. For example, now 100 and last 5_100 give -5_000.
        var difference = unchecked((int)(nowTick - lastInputTick));

        // Only -59_999 to -1 ms counts as active. Everything else takes the unsigned difference,
        // which stays right across rollover: now 1_000 and last 4_294_966_296 give 2 s. The
        // largest result, 4_294_967, fits in int.
        return difference is < 0 and > -60_000
            ? 0
            : (int)((nowTick - lastInputTick) / 1000);
    }
}
