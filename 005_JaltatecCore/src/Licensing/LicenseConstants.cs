namespace Jaltatec.Core.Licensing;

/// <summary>
/// Shared licensing constants. The API base URL can be overridden via an
/// environment variable.
/// </summary>
public static class LicenseConstants
{
    public const int TrialDurationDays = 14;
    public const int RevalidationIntervalDays = 7;
    public const int LicensedMajorVersion = 1;

    public const string DefaultApiBaseUrl = "https://api.jaltatec.example";
    public const string PricingPageUrl = "https://jaltatec.example/#pricing";

    /// <summary>
    /// Embedded ECDSA P-256 public key (SubjectPublicKeyInfo DER, base64).
    /// </summary>
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhV3yA85APyigS5ztWo2617jsiv3Tk7Oy3juhuIztbx+Lbrx0KCfyCLk0g90axhRiooOQiG7N8uTowEbcfdwrHg==";

    public static string ResolveApiBaseUrl()
    {
        var fromEnv = Environment.GetEnvironmentVariable("JALTATEC_API_URL");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            return fromEnv.Trim().TrimEnd('/');
        return DefaultApiBaseUrl;
    }
}
