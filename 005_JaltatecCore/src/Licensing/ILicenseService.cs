namespace Jaltatec.Core.Licensing;

/// <summary>The license state and the activate/deactivate operations of the settings page.</summary>
public interface ILicenseService
{
    LicenseStatus Status { get; }

    Task<LicenseOperationResult> ActivateAsync(string licenseKey, string appVersion);

    Task DeactivateAsync();
}

/// <summary>
/// TrialActive while the trial runs, Licensed with a valid license, Free after the trial ends.
/// The aliases are the names the App uses for the same states.
/// </summary>
public enum LicenseStateKind
{
    TrialActive,
    Licensed,
    Free,

    Trial = TrialActive,
    Pro = Licensed,
    Expired = Free,
}
