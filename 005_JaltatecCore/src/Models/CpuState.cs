/*
 * Holds one CPU snapshot as an immutable record, and Empty is the no-data starting value with
 * HasUsage false, zero uptime and empty series.
 */
namespace Jaltatec.Core.Models;

/// <summary>
/// An immutable view of the CPU domain.
/// </summary>
public sealed record CpuState(
    bool HasUsage,
    CpuUsage Usage,
    MetricSeries<int> History,
    MetricSeries<int> LogicalProcessors,
    long UptimeMinutes,
    MetricSeries<ProcessCpuUsage> TopProcesses)
{
    public const int HistoryCapacity = 20;

    public static CpuState Empty { get; } = new(
        false,
        default,
        MetricSeries<int>.Empty,
        MetricSeries<int>.Empty,
        0,
        MetricSeries<ProcessCpuUsage>.Empty);
}
