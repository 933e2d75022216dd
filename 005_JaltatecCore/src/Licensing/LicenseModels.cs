/*
 * Immutable records for licensing: a payload read from JSON with short property names, a status
 * snapshot built through one factory per state, a count of paused features, and an operation
 * result with a code and an optional message. Each status factory fills only the fields that
 * matter for its state and leaves the rest null or zero.
 */
using System.Text.Json.Serialization;

namespace Jaltatec.Core.Licensing;

/// <summary>
/// JSON uses the attribute names, not the C# names, so renaming a property is harmless but changing
/// an attribute string breaks reading existing data.
/// </summary>
public sealed record SignedLicensePayload(
    [property: JsonPropertyName("v")] int V,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("major")] int Major,
    [property: JsonPropertyName("machine")] string Machine,
    [property: JsonPropertyName("iat")] long Iat
);

public sealed record LicenseStatus(
    LicenseStateKind State,
    int TrialDaysRemaining,
    DateTimeOffset TrialEndsUtc,
    string? LicenseKey,
    string? Email,
    string? Tier,
    DateTimeOffset? LastValidatedUtc)
{
    /// <summary>True while trial is still running, or when a valid Pro license is active.</summary>
    public bool HasProAccess => State is LicenseStateKind.TrialActive or LicenseStateKind.Licensed;

    /// <summary>
    /// Negative day counts are clamped, so -3 becomes 0 while the state still stays TrialActive.
    /// </summary>
    public static LicenseStatus ActiveTrial(DateTimeOffset trialEndsUtc, int daysRemaining)
        => new(LicenseStateKind.TrialActive, Math.Max(0, daysRemaining), trialEndsUtc, null, null, null, null);

    /// <summary>
    /// Keeps the trial end date but reports zero days and no license details.
    /// </summary>
    public static LicenseStatus FreeMode(DateTimeOffset trialEndsUtc)
        => new(LicenseStateKind.Free, 0, trialEndsUtc, null, null, null, null);

    /// <summary>
    /// TrialDaysRemaining is always 0 here; only the trial factory sets it.
    /// </summary>
    public static LicenseStatus ActiveLicense(
        DateTimeOffset trialEndsUtc,
        string licenseKey,
        string email,
        string tier,
        DateTimeOffset? lastValidatedUtc)
        => new(LicenseStateKind.Licensed, 0, trialEndsUtc, licenseKey, email, tier, lastValidatedUtc);
}

public sealed record PausedFeaturesSummary(
    int ExtraDisplaysCount,
    int NativeModulesCount,
    int PackageWidgetsCount)
{
    /// <summary>
    /// For example, 2 displays, 1 module and 3 widgets give 6.
    /// </summary>
    public int TotalPaused => ExtraDisplaysCount + NativeModulesCount + PackageWidgetsCount;
    /// <summary>
    /// One shared instance is returned on every access.
    /// </summary>
    public static PausedFeaturesSummary None { get; } = new(0, 0, 0);
}

public sealed record LicenseOperationResult(bool Ok, string Code, string? Message = null)
{
    public static LicenseOperationResult Success(string code) => new(true, code);
    /// <summary>
    /// Only failures carry a message; Success leaves it null.
    /// </summary>
    public static LicenseOperationResult Failure(string code, string? message = null) => new(false, code, message);
}
