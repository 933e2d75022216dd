using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Jaltatec.Core.AiUsage;

/// <summary>Persisted settings for AI usage monitoring.</summary>
public sealed class AiUsageOptions
{
    /// <summary>Refresh intervals (in minutes) the user can pick from.</summary>
    public static readonly IReadOnlyList<int> RefreshMinuteChoices = [2, 5, 10, 15];

    public const string AutoProvider = "auto";

    /// <summary>Provider ids the user has chosen to monitor (order defines tab order).</summary>
    [JsonPropertyName("enabledProviders")]
    public List<string> EnabledProviders { get; set; } = AiProviderIds.DefaultEnabled.ToList();

    /// <summary>Provider shown on the taskbar widget, or "auto" for the least-used one.</summary>
    [JsonPropertyName("barProvider")]
    public string BarProvider { get; set; } = AutoProvider;

    /// <summary>What the taskbar widget shows.</summary>
    [JsonPropertyName("barDisplay")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AiUsageBarDisplay BarDisplay { get; set; }

    [JsonPropertyName("refreshMinutes")]
    public int RefreshMinutes { get; set; } = 5;

    /// <summary>Extra accounts monitored beyond the computer's own login, in display order.</summary>
    [JsonPropertyName("accounts")]
    public List<AiAccount> Accounts { get; set; } = new();

    /// <summary>Returns a copy with unknown ids removed, duplicates dropped, and fallbacks applied.</summary>
    public AiUsageOptions Normalize()
    {
        // Ids are filtered against this set first, so Find only ever sees listed ids.
        var known = AiProviderIds.All.Select(p => p.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var cleaned = (EnabledProviders ?? new List<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id) && known.Contains(id))
            .Select(id => AiProviderIds.Find(id).Id)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A null list, or one with only blank or unknown ids, falls back to the defaults, so
        // something is always monitored.
        if (cleaned.Count == 0)
        {
            cleaned = AiProviderIds.DefaultEnabled.ToList();
        }

        // "auto" matches in any case; an id that Find cannot resolve also becomes "auto".
        var bar = string.Equals(BarProvider, AutoProvider, System.StringComparison.OrdinalIgnoreCase)
            ? AutoProvider
            : AiProviderIds.Find(BarProvider)?.Id ?? AutoProvider;
        // Values off the list, such as 0 or 7, become 5.
        var refresh = RefreshMinuteChoices.Contains(RefreshMinutes) ? RefreshMinutes : 5;
        // A value outside the enum, such as an out-of-range number, becomes Session.
        var display = System.Enum.IsDefined(BarDisplay) ? BarDisplay : AiUsageBarDisplay.Session;

        return new AiUsageOptions
        {
            EnabledProviders = cleaned,
            BarProvider = bar,
            BarDisplay = display,
            RefreshMinutes = refresh,
            Accounts = NormalizeAccounts(Accounts),
        };
    }

    /// <summary>
    /// Drops null entries, blank homes and unsupported providers. A blank label becomes the home's
    /// last folder name, so "C:\Users\x\.codex-account\" gives ".codex-account". Longer labels are
    /// cut to MaxLabel. Duplicates by provider and case-insensitive home keep the first entry. The
    /// cap applies after that, so duplicates use no slots.
    /// </summary>
    private static List<AiAccount> NormalizeAccounts(List<AiAccount> accounts)
    {
        return (accounts ?? new List<AiAccount>())
            .Where(a => a != null
                && !string.IsNullOrWhiteSpace(a.Home)
                && AiAccount.SupportedProviders.Contains(a.Provider, System.StringComparer.OrdinalIgnoreCase))
            .Select(a => new AiAccount
            {
                Provider = AiProviderIds.Find(a.Provider).Id,
                Home = a.Home.Trim(),
                Label = string.IsNullOrWhiteSpace(a.Label)
                    ? System.IO.Path.GetFileName(a.Home.Trim().TrimEnd('\\', '/'))
                    : a.Label.Trim().Length > AiAccount.MaxLabel
                        ? a.Label.Trim()[..AiAccount.MaxLabel]
                        : a.Label.Trim(),
            })
            .DistinctBy(a => (a.Provider, a.Home.ToUpperInvariant()))
            .Take(AiAccount.MaxAccounts)
            .ToList();
    }

    /// <summary>
    /// Copies the lists and accounts as they are, without normalising, so editing the copy leaves
    /// this instance unchanged.
    /// </summary>
    public AiUsageOptions Copy()
    {
        return new AiUsageOptions
        {
            EnabledProviders = EnabledProviders.ToList(),
            BarProvider = BarProvider,
            BarDisplay = BarDisplay,
            RefreshMinutes = RefreshMinutes,
            Accounts = Accounts
                .Select(a => new AiAccount { Provider = a.Provider, Label = a.Label, Home = a.Home })
                .ToList(),
        };
    }

    /// <summary>Value comparison for persistence (the JSON-deserialised instance has no value semantics).</summary>
    public bool ValueEquals(AiUsageOptions other)
    {
        // List order counts, since it is the tab and display order. Account labels must match
        // exactly.
        return other != null
            && string.Equals(BarProvider, other.BarProvider, System.StringComparison.OrdinalIgnoreCase)
            && BarDisplay == other.BarDisplay
            && RefreshMinutes == other.RefreshMinutes
            && EnabledProviders.SequenceEqual(other.EnabledProviders, System.StringComparer.OrdinalIgnoreCase)
            && Accounts.Count == other.Accounts.Count
            && Accounts.Zip(other.Accounts).All(pair => pair.First.ValueEquals(pair.Second));
    }
}
