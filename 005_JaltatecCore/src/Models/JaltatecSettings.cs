/*
 * Defines the JSON-persisted settings tree: a root object with one section each for bar, widgets,
 * tray icons, displays, startup, appearance, notifications and privacy. Normalize repairs a loaded
 * or hand-edited instance in place. It replaces null sections, clamps numbers, maps free text to
 * allowed values, filters widget dictionaries against WidgetCatalog, reissues blank or duplicate
 * area ids, and strips legacy layout items. Clone round-trips through System.Text.Json and then
 * normalizes, so the copy is built from new objects. WidgetSettings adds option, enabled-state and
 * region lookups over its dictionaries, falling back to catalog defaults when nothing is saved.
 */
using System.Text.Json;
using Jaltatec.Core.AiUsage;
using Jaltatec.Core.GitHub;
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec.Core.Services;

namespace Jaltatec.Core.Models;

public sealed class JaltatecSettings
{
    /// <summary>
    /// Normalize raises anything below 2 to 2 and leaves higher values alone, e.g. 1 becomes 2 and
    /// 5 stays 5.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string? LastSeenVersion { get; set; }

    /// <summary>Creates an isolated deep copy through the persisted settings shape.</summary>
    public JaltatecSettings Clone()
    {
        // Default serializer options are used, so only public read/write properties survive the
        // round trip.
        var json = JsonSerializer.Serialize(this);
        // Serializing a non-null instance never yields the JSON literal null, so deserialization
        // here returns an object.
        var clone = JsonSerializer.Deserialize<JaltatecSettings>(json)!;
        // Normalize runs on the copy, so a clone of a non-normalized instance can differ from its
        // source.
        clone.Normalize();
        return clone;
    }

    public BarSettings Bar { get; set; } = new();
    public WidgetSettings Widgets { get; set; } = new();
    public TrayIconPreferences TrayIcons { get; set; } = new();
    public DisplaySettings Displays { get; set; } = new();
    public StartupSettings Startup { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public PrivacySettings Privacy { get; set; } = new();

    /// <summary>
    /// Coerces externally edited settings into supported persisted values and
    /// removes unknown or legacy entries.
    /// </summary>
    public void Normalize()
    {
        // A JSON null can set a section to null; these fallbacks must run before the code below
        // dereferences any section.
        Bar ??= new();
        Widgets ??= new();
        // TrayIcons.Normalize returns its result, which is assigned back; Notifications.Normalize
        // below is called for its effect only.
        TrayIcons = (TrayIcons ?? new()).Normalize();
        Displays ??= new();
        Startup ??= new();
        Appearance ??= new();
        Notifications ??= new();
        Privacy ??= new();
        Notifications.Normalize();

        SchemaVersion = Math.Max(2, SchemaVersion);
        // Out-of-range heights are pulled to the nearest bound, e.g. 20 becomes 24 and 120 becomes
        // 96.
        Bar.Height = Math.Clamp(Bar.Height, 24, 96);
        // Both branches yield "top", so every stored value, null included, resolves to top.
        Bar.Position = string.Equals(Bar.Position ?? "top", "top", StringComparison.OrdinalIgnoreCase) ? "top" : "top";
        // Null or any casing of "all" becomes "all"; every other text, even an unknown one,
        // becomes "selected".
        Displays.Mode = string.Equals(Displays.Mode ?? "all", "all", StringComparison.OrdinalIgnoreCase) ? "all" : "selected";
        Displays.Enabled ??= [];
        // Matching is case-insensitive; null or unknown themes become "system".
        Appearance.Theme = (Appearance.Theme ?? "system").ToLowerInvariant() switch { "light" => "light", "dark" => "dark", _ => "system" };
        // Null or unknown materials become "solid", although a fresh AppearanceSettings starts
        // with "acrylic".
        Appearance.Material = (Appearance.Material ?? "solid").ToLowerInvariant() switch { "mica" => "mica", "acrylic" => "acrylic", _ => "solid" };
        // This comparison is exact, so "EN" or "pt-br" falls back to "system".
        Appearance.Language = Appearance.Language is "pt-BR" or "en" or "es" ? Appearance.Language : "system";
        Appearance.Spacing = Math.Clamp(Appearance.Spacing, 0, 24);
        // Only a case-insensitive "compact" is kept; null and anything else become "comfortable".
        Appearance.Density = string.Equals(Appearance.Density, "compact", StringComparison.OrdinalIgnoreCase) ? "compact" : "comfortable";
        // Exact match only; an unrecognized pattern becomes "HH:mm".
        Appearance.ClockFormat = Appearance.ClockFormat switch
        {
            "HH:mm:ss" => "HH:mm:ss",
            "ddd HH:mm" => "ddd HH:mm",
            "dd/MM HH:mm" => "dd/MM HH:mm",
            _ => "HH:mm"
        };

        // A deserialized dictionary may compare keys case-sensitively, so "Clock" and "clock" can
        // both exist; DistinctBy keeps the first so the case-insensitive constructor does not
        // throw on duplicate keys.
        Widgets.Modules = new Dictionary<string, bool>(
            (Widgets.Modules ?? new Dictionary<string, bool>()).Where(entry =>
                WidgetCatalog.IsPackageId(entry.Key)
                || WidgetCatalog.Modules.Any(module => string.Equals(module.Id, entry.Key, StringComparison.OrdinalIgnoreCase)))
                .DistinctBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        // Keys are rewritten to the catalog's canonical id and values lowercased, and entries
        // whose value is not a region are dropped. DistinctBy runs after the rewrite so two
        // aliases of one widget do not collide.
        Widgets.Regions = new Dictionary<string, string>(
            (Widgets.Regions ?? new Dictionary<string, string>())
                .Where(entry => (WidgetCatalog.Find(entry.Key) is not null || WidgetCatalog.IsPackageId(entry.Key))
                    && WidgetSettings.TryParseRegion(entry.Value, out _))
                .Select(entry => KeyValuePair.Create(WidgetCatalog.Find(entry.Key)?.Id ?? entry.Key, entry.Value.ToLowerInvariant()))
                .DistinctBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        // A null Areas list is left null rather than replaced.
        if (Widgets.Areas is not null)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Widgets.Areas = Widgets.Areas
                .Where(area => area is not null)
                .Select(area =>
                {
                    // ids.Add in the condition records the first occurrence, so a repeat or blank
                    // id gets a new one. For ids "a", "A" and "", the first keeps "a" and the
                    // other two get generated ids.
                    area.Id = string.IsNullOrWhiteSpace(area.Id) || !ids.Add(area.Id) ? BarArea.NewId() : area.Id;
                    // Records the generated id so a later area cannot reuse it.
                    ids.Add(area.Id);
                    // A valid anchor is rewritten to lowercase form; an invalid or null anchor
                    // becomes "right".
                    area.Anchor = WidgetSettings.TryParseRegion(area.Anchor, out var region) ? WidgetSettings.FormatRegion(region) : "right";
                    area.Name = string.IsNullOrWhiteSpace(area.Name) ? "Área" : area.Name.Trim();
                    // Blank and legacy items are removed here, but duplicates within one area are
                    // kept.
                    area.Items = (area.Items ?? new List<string>())
                        .Where(item => !string.IsNullOrWhiteSpace(item) && !NotificationAreaItems.IsLegacyLayoutItem(item))
                        .ToList();
                    return area;
                })
                .ToList();
        }

        // Options is rebuilt before the typed option objects below are normalized.
        Widgets.NormalizeOptions();
        // Each typed options object stays null when absent; only present ones are normalized and
        // reassigned.
        Widgets.WeatherOptions = Widgets.WeatherOptions?.Normalize();
        Widgets.GitHubOptions = Widgets.GitHubOptions?.Normalize();
        Widgets.AiUsageOptions = Widgets.AiUsageOptions?.Normalize();
        Widgets.GoogleAnalyticsOptions = Widgets.GoogleAnalyticsOptions?.Normalize();
        Widgets.Order ??= [];
        // Blank and legacy ids are dropped and case-insensitive duplicates collapse to their first
        // occurrence.
        Widgets.Order = Widgets.Order
            .Where(item => !string.IsNullOrWhiteSpace(item) && !NotificationAreaItems.IsLegacyLayoutItem(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

public sealed class BarSettings
{
    public int Height { get; set; } = 32;
    public string Position { get; set; } = "top";
}

/// <summary>
/// Built-in widgets have dedicated switches; package and other catalog widgets use the Modules
/// dictionary.
/// </summary>
public sealed class WidgetSettings
{
    public WeatherOptions? WeatherOptions { get; set; }

    /// <summary>GitHub monitoring configuration.</summary>
    public GitHubOptions? GitHubOptions { get; set; }

    /// <summary>AI usage widget configuration.</summary>
    public AiUsageOptions? AiUsageOptions { get; set; }

    /// <summary>Google Analytics widget configuration.</summary>
    public GoogleAnalyticsOptions? GoogleAnalyticsOptions { get; set; }

    /// <summary>
    /// Every built-in widget starts enabled except Media.
    /// </summary>
    public bool Clock { get; set; } = true;
    public bool ActiveApp { get; set; } = true;
    public bool Battery { get; set; } = true;
    public bool Network { get; set; } = true;
    public bool Volume { get; set; } = true;
    public bool Media { get; set; }
    public bool ControlCenter { get; set; } = true;
    public bool AllowScriptWidgets { get; set; }

    /// <summary>Permits trusted local .NET developer/source widgets discovered in the user plugins folder.</summary>
    public bool AllowDeveloperWidgets { get; set; }

    /// <summary>
    /// Permits full-trust widget executables to run with ordinary desktop
    /// user privileges.
    /// </summary>
    public bool AllowFullTrustWidgets { get; set; }

    /// <summary>Hides the first-run widget guide after explicit dismissal.</summary>
    public bool GuideDismissed { get; set; }

    /// <summary>
    /// Per-module enabled switches for modules without a dedicated property,
    /// including package widgets.
    /// </summary>
    public Dictionary<string, bool> Modules { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-widget placement anchors keyed by widget id.
    /// </summary>
    public Dictionary<string, string> Regions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Flat widget order.
    /// </summary>
    public List<string>? Order { get; set; } = new();

    /// <summary>Current user-configurable values persisted generically by widget id. Missing tokens use declared defaults.</summary>
    public Dictionary<string, Dictionary<string, string>>? Options { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>User-configurable bar areas.</summary>
    public List<BarArea>? Areas { get; set; }

    /// <summary>Gets the saved value for one widget option, using the declared default for missing or invalid entries.</summary>
    public string GetOption(string widgetId, string key)
    {
        // A missing widget or key passes null, which WidgetOptionCatalog.Normalize is expected to
        // map to the declared default; a null result becomes the empty string.
        return WidgetOptionCatalog.Normalize(widgetId, key, Options?.TryGetValue(widgetId, out var options) == true
            && options?.TryGetValue(key, out var value) == true ? value : null) ?? string.Empty;
    }

    /// <summary>Stores a widget option after enum/range/default normalization; default values are not persisted.</summary>
    public void SetOption(string widgetId, string key, string? value)
    {
        var definition = WidgetOptionCatalog.Find(widgetId, key);
        // Keys unknown to WidgetOptionCatalog are ignored and nothing is stored.
        if (definition is null) return;

        Options ??= new(StringComparer.OrdinalIgnoreCase);
        // definition.Key is used so the stored key takes the catalog's casing whatever the caller
        // passed.
        var normalized = WidgetOptionCatalog.Normalize(widgetId, definition.Key, value);
        // Aliases resolve to the catalog id so one widget's options share a single entry.
        var id = WidgetCatalog.Find(widgetId)?.Id ?? widgetId;
        // A null inner dictionary, possible after deserialization, is replaced as well.
        if (!Options.TryGetValue(id, out var widgetOptions) || widgetOptions is null)
        {
            widgetOptions = new(StringComparer.OrdinalIgnoreCase);
            Options[id] = widgetOptions;
        }

        // Defaults remain implicit so each widget author can change defaults without
        // migrations rewriting unrelated user configuration.
        if (normalized == definition.Default)
        {
            widgetOptions.Remove(definition.Key);
            // Removing the last override also removes the widget entry, so no empty dictionaries
            // are persisted.
            if (widgetOptions.Count == 0)
            {
                Options.Remove(id);
            }
        }
        else
        {
            widgetOptions[definition.Key] = normalized!;
        }
    }

    /// <summary>
    /// Rebuilds Options from scratch. It drops widgets without declared options, null values,
    /// unknown keys and values equal to the default, and merges alias ids into the canonical id; a
    /// later value for the same key overwrites an earlier one.
    /// </summary>
    internal void NormalizeOptions()
    {
        var cleaned = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (widgetId, values) in Options ?? new())
        {
            if (values is null || !WidgetOptionCatalog.HasOptions(widgetId)) continue;
            foreach (var (key, value) in values)
            {
                var definition = WidgetOptionCatalog.Find(widgetId, key);
                if (definition is null || value is null) continue;
                var normalized = WidgetOptionCatalog.Normalize(widgetId, key, value);
                if (normalized == definition.Default) continue;
                var id = WidgetCatalog.Find(widgetId)?.Id ?? widgetId;
                if (!cleaned.TryGetValue(id, out var target))
                {
                    target = new(StringComparer.OrdinalIgnoreCase);
                    cleaned[id] = target;
                }
                target[definition.Key] = normalized!;
            }
        }
        Options = cleaned;
    }

    /// <summary>
    /// Built-in ids match exactly and case-sensitively. Any other id uses its Modules entry, then
    /// the catalog's IsEnabled, and is false when the catalog has no match.
    /// </summary>
    public bool IsEnabled(string id) => id switch
    {
        "activeApp" => ActiveApp,
        "clock" => Clock,
        "battery" => Battery,
        "network" => Network,
        "volume" => Volume,
        "media" => Media,
        "controlCenter" => ControlCenter,
        _ => Modules.TryGetValue(id, out var enabled) ? enabled : WidgetCatalog.Find(id)?.IsEnabled == true
    };

    public void SetEnabled(string id, bool enabled)
    {
        // Ids are resolved through the catalog first, so a differently cased built-in id still
        // reaches its dedicated property.
        var widgetId = WidgetCatalog.Find(id)?.Id;
        switch (widgetId)
        {
            case "activeApp": ActiveApp = enabled; break;
            case "clock": Clock = enabled; break;
            case "battery": Battery = enabled; break;
            case "network": Network = enabled; break;
            case "volume": Volume = enabled; break;
            case "media": Media = enabled; break;
            case "controlCenter": ControlCenter = enabled; break;
            // An id unknown to the catalog is stored only when it is a package id; otherwise the
            // call does nothing.
            case null: if (WidgetCatalog.IsPackageId(id)) { Modules[id] = enabled; } break;
            default: Modules[widgetId] = enabled; break;
        }
    }

    /// <summary>
    /// Uses a saved valid region first, then the catalog's region, and finally Right for an unknown
    /// id.
    /// </summary>
    public WidgetRegion GetRegion(string id) =>
        Regions.TryGetValue(id, out var value) && TryParseRegion(value, out var region)
            ? region : WidgetCatalog.Find(id)?.Region ?? WidgetRegion.Right;

    /// <summary>
    /// Matching is case-insensitive. On failure region is still set to Right because out parameters
    /// must be assigned, so callers must check the return value.
    /// </summary>
    public static bool TryParseRegion(string? value, out WidgetRegion region)
    {
        switch (value?.ToLowerInvariant())
        {
            case "left":
                region = WidgetRegion.Left;
                return true;
            case "center":
                region = WidgetRegion.Center;
                return true;
            case "right":
                region = WidgetRegion.Right;
                return true;
            default:
                region = WidgetRegion.Right;
                return false;
        }
    }

    /// <summary>
    /// Produces the lowercase name, e.g. Center becomes "center", which TryParseRegion accepts
    /// back.
    /// </summary>
    public static string FormatRegion(WidgetRegion region) => region.ToString().ToLowerInvariant();
}

public sealed class DisplaySettings
{
    public string Mode { get; set; } = "all";
    public List<string>? Enabled { get; set; } = new();
}

public sealed class StartupSettings
{
    public bool Enabled { get; set; }
}

public sealed class PrivacySettings
{
    public bool UsageStatistics { get; set; } = true;
}

/// <summary>
/// Holds appearance values; Normalize coerces each to its allowed set or range.
/// </summary>
public sealed class AppearanceSettings
{
    /// <summary>Typed clock behavior and format. Null means the legacy clock format text applies.</summary>
    public ClockOptions? ClockOptions { get; set; }

    /// <summary>Effective clock presentation without mutating the stored settings.</summary>
    public ClockOptions GetClockOptions() => ClockOptions ?? Models.ClockOptions.FromLegacy(ClockFormat);

    public string Theme { get; set; } = "system";
    public string Material { get; set; } = "acrylic";
    public int Spacing { get; set; } = 8;
    public string Density { get; set; } = "comfortable";
    public string ClockFormat { get; set; } = "HH:mm";
    public string Language { get; set; } = "system";
}

public sealed class BarArea
{
    /// <summary>
    /// Takes the first 8 of the 32 hex digits of a new GUID, giving ids like "area-3f2a9c1b".
    /// </summary>
    public static string NewId() => "area-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Items is copied into a new list so edits to the copy's items do not reach the original.
    /// </summary>
    public BarArea Copy() => new() { Id = Id, Name = Name, Anchor = Anchor, Items = Items.ToList() };
    /// <summary>
    /// Each new instance gets a fresh id, which a deserialized "Id" value then replaces.
    /// </summary>
    public string Id { get; set; } = NewId();
    public string Name { get; set; } = "Área";
    public string Anchor { get; set; } = "right";
    public List<string> Items { get; set; } = new();
}
