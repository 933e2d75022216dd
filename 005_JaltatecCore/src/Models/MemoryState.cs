/*
 * Holds one memory reading plus its heaviest processes, with used bytes and percentage derived
 * from it. Equality compares the process list element by element, while the hash mixes in only its
 * count, so equal snapshots still hash alike.
 */
namespace Jaltatec.Core.Models;

/// <summary>Immutable snapshot of memory usage.</summary>
public sealed record MemoryState(
    bool IsAvailable,
    ulong TotalBytes,
    ulong AvailableBytes,
    ulong CommittedBytes,
    ulong CommitLimitBytes,
    IReadOnlyList<ProcessMemoryUsage> TopProcesses)
{
    public static MemoryState Empty { get; } = new(
        IsAvailable: false,
        TotalBytes: 0,
        AvailableBytes: 0,
        CommittedBytes: 0,
        CommitLimitBytes: 0,
        TopProcesses: Array.Empty<ProcessMemoryUsage>());

    /// <summary>
    /// Clamped to zero when available exceeds total, so an inconsistent reading cannot underflow
    /// the unsigned subtraction.
    /// </summary>
    public ulong UsedBytes => TotalBytes <= AvailableBytes ? 0 : TotalBytes - AvailableBytes;

    /// <summary>
    /// A zero total yields 0 instead of dividing by zero; for example, 8 GiB total with 2 GiB
    /// available gives 75.
    /// </summary>
    public int UsedPercent => TotalBytes == 0
        ? 0
        : (int)Math.Round(UsedBytes * 100.0 / TotalBytes);

    public bool Equals(MemoryState? other) =>
        other is not null &&
        IsAvailable == other.IsAvailable &&
        TotalBytes == other.TotalBytes &&
        AvailableBytes == other.AvailableBytes &&
        CommittedBytes == other.CommittedBytes &&
        CommitLimitBytes == other.CommitLimitBytes &&
        TopProcesses.SequenceEqual(other.TopProcesses);

    public override int GetHashCode() => HashCode.Combine(
        IsAvailable,
        TotalBytes,
        AvailableBytes,
        CommittedBytes,
        CommitLimitBytes,
        TopProcesses.Count);
}
