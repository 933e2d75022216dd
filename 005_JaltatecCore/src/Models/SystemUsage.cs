namespace Jaltatec.Core.Models;

/// <summary>
/// CPU counters of the whole machine, as the platform read them; a pair of
/// them, one tick apart, measures how busy the CPU was in between.
/// </summary>
public readonly record struct CpuTimes(ulong Idle, ulong Kernel, ulong User)
{
    /// <summary>
    /// The busy share between two readings, or zero unless both readings and
    /// the interval between them are sensible, such as when counters go
    /// backwards.
    /// </summary>
    public CpuUsage UsageSince(CpuTimes previous)
    {
        // Unsigned subtraction would wrap if any counter went backwards, so such a pair reads as
        // zero usage.
        if (Idle < previous.Idle || Kernel < previous.Kernel || User < previous.User)
        {
            return default;
        }

        var idle = Idle - previous.Idle;
        var kernel = Kernel - previous.Kernel;
        var user = User - previous.User;

        // The kernel counter already counts its idle time.
        double total = kernel + (double)user;
        // A zero total means no time passed and avoids dividing by zero. Idle can never exceed
        // kernel, because kernel includes idle.
        if (total == 0 || idle > kernel)
        {
            return default;
        }

        // Example: idle 60, kernel 80, user 20 gives total 100 and busy (80 − 60 + 20) / 100 =
        // 40%.
        int busy = Percent((kernel - idle + (double)user) / total);
        int userPercent = Percent(user / total);
        return new CpuUsage(busy, userPercent, busy - userPercent);
    }

    /// <summary>
    /// A process's busy share between two CPU-time readings, where 1.0 is
    /// every core of the machine busy.
    /// </summary>
    public static double ProcessShare(TimeSpan previous, TimeSpan current, TimeSpan elapsed, int logicalProcessors)
    {
        if (elapsed <= TimeSpan.Zero || logicalProcessors <= 0 || current < previous)
        {
            return 0;
        }

        // Example: 0.5 s of CPU over 1 s on 4 processors gives 0.125.
        return Math.Clamp(
            (current - previous).Ticks / ((double)elapsed.Ticks * logicalProcessors),
            0,
            1);
    }

    /// <summary>
    /// Math.Round rounds halves to even, so a share of 0.125 becomes 12, not 13.
    /// </summary>
    public static int Percent(double share) => (int)Math.Round(Math.Clamp(share, 0, 1) * 100);
}

/// <summary>Whole-machine CPU busy shares, 0 to 100 each; the split sums to Total.</summary>
public readonly record struct CpuUsage(int Total, int User, int System);

/// <summary>One process's share of the machine.</summary>
public sealed record ProcessCpuUsage(string Name, double Percent);
