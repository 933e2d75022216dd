using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jaltatec.Core.AiUsage;

/// <summary>An extra account monitored alongside the computer's own login.</summary>
public sealed class AiAccount
{
    /// <summary>Providers the user can register an extra account for.</summary>
    public static IReadOnlyList<string> SupportedProviders { get; } = ["codex", "claude"];

    /// <summary>
    /// Normalize keeps at most this many accounts, counted after duplicates are removed.
    /// </summary>
    public const int MaxAccounts = 8;
    /// <summary>
    /// Longer labels are cut to this many characters.
    /// </summary>
    public const int MaxLabel = 40;

    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "codex";

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>Config home directory, e.g. <c>C:\Users\x\.codex-account</c>.</summary>
    [JsonPropertyName("home")]
    public string Home { get; set; } = string.Empty;

    /// <summary>
    /// Provider and Home match in any case, but a label that differs only in case still counts as a
    /// change.
    /// </summary>
    public bool ValueEquals(AiAccount other)
    {
        return string.Equals(Provider, other.Provider, System.StringComparison.OrdinalIgnoreCase)
            && Label == other.Label
            && string.Equals(Home, other.Home, System.StringComparison.OrdinalIgnoreCase);
    }
}
