/*
 * Records which apps are using the microphone, camera or location, plus a raw usage entry that can
 * become an active-usage record. Each state derives its in-use flags from whether a series holds
 * any entries, and Empty has every series empty. GetActiveUsage yields a record only for an entry
 * that has started and not yet stopped.
 */
namespace Jaltatec.Core.Models;

public sealed record PrivacyAppUsage(
    string Name,
    string Identifier,
    bool IsPackaged,
    DateTimeOffset StartedAt);

public sealed record PrivacyState(
    MetricSeries<PrivacyAppUsage> MicrophoneApps,
    MetricSeries<PrivacyAppUsage> CameraApps)
{
    public static PrivacyState Empty { get; } = new(MetricSeries<PrivacyAppUsage>.Empty, MetricSeries<PrivacyAppUsage>.Empty);

    public bool MicrophoneInUse => MicrophoneApps.Count > 0;

    public bool CameraInUse => CameraApps.Count > 0;

    public bool AnyInUse => MicrophoneInUse || CameraInUse;
}

public sealed record SystemPrivacyState(
    MetricSeries<PrivacyAppUsage> CameraApps,
    MetricSeries<PrivacyAppUsage> MicrophoneApps,
    MetricSeries<PrivacyAppUsage> LocationApps)
{
    public static SystemPrivacyState Empty { get; } = new(
        MetricSeries<PrivacyAppUsage>.Empty,
        MetricSeries<PrivacyAppUsage>.Empty,
        MetricSeries<PrivacyAppUsage>.Empty);

    public bool CameraInUse => CameraApps.Count > 0;

    public bool MicrophoneInUse => MicrophoneApps.Count > 0;

    public bool LocationInUse => LocationApps.Count > 0;

    public bool AnyInUse => CameraInUse || MicrophoneInUse || LocationInUse;
}

public readonly record struct PrivacyUsageEntry(
    string KeyName,
    bool IsPackaged,
    long? LastUsedTimeStart,
    long? LastUsedTimeStop)
{
    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    public PrivacyAppUsage? GetActiveUsage()
    {
        // The stop time must be exactly 0, so a null stop time is also rejected; the start must be
        // positive and no later than DateTime.MaxValue, which keeps FromFileTimeUtc from throwing.
        if (LastUsedTimeStop is not 0 ||
            LastUsedTimeStart is not > 0 ||
            LastUsedTimeStart.Value > MaxFileTime ||
            string.IsNullOrWhiteSpace(KeyName))
        {
            return null;
        }

        // For unpackaged apps '#' becomes a path separator, so C:#Tools#app.exe turns into
        // C:\Tools\app.exe and its display name is app.
        var rawName = IsPackaged ? KeyName : KeyName.Replace('#', '\\');
        var separatorIndex = rawName.LastIndexOf('\\');
        var executableFileName = separatorIndex >= 0 ? rawName[(separatorIndex + 1)..] : rawName;
        // Packaged keys keep the text before the first underscore, so Vendor.App_abc123 gives
        // Vendor.App.
        var baseName = IsPackaged
            ? KeyName.Split('_', 2, StringSplitOptions.None)[0]
            : Path.GetFileNameWithoutExtension(executableFileName);
        // When that leaves an empty name, such as a packaged key starting with an underscore, the
        // full raw name is shown instead.
        var name = string.IsNullOrEmpty(baseName) ? rawName : baseName;

        return new PrivacyAppUsage(
            Name: name,
            Identifier: rawName,
            IsPackaged: IsPackaged,
            StartedAt: DateTime.FromFileTimeUtc(LastUsedTimeStart.Value));
    }
}
