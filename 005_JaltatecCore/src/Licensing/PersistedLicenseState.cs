/*
 * Mutable holder for trial timestamps, license key, token and last validation time; SchemaVersion
 * starts at 1.
 */
namespace Jaltatec.Core.Licensing;

public sealed class PersistedLicenseState
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset TrialStartedUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    public string? LicenseKey { get; set; }
    public string? SignedToken { get; set; }
    public DateTimeOffset? LastValidatedUtc { get; set; }
}
