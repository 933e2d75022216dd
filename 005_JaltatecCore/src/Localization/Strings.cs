/*
 * Tracks the current UI language and returns strings from JSON tables that are loaded per language
 * on first use from the embedded resources of registered assemblies, then cached. SetLanguage
 * reduces any input to one of three codes and raises LanguageChanged only when that code changes.
 * Get tries the current table, then the pt-BR table, then returns the key. RegisterAssembly
 * empties the cache, so the next lookup reloads every table with the new assembly included.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Jaltatec.Core.Localization;

/// <summary>
/// Tiny runtime localization catalog. Tables are loaded from embedded
/// <c>*.Localization.*.{lang}.json</c> resources of the registered assemblies.
/// Lookup: requested language → pt fallback → key itself.
/// </summary>
public static class Strings
{
    public const string Portuguese = "pt-BR";
    public const string English = "en";
    public const string Spanish = "es";

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Tables = new();
    /// <summary>
    /// Set at type initialization from the OS UI culture.
    /// </summary>
    private static string _language = Resolve(null);

    public static string Language => _language;
    public static IReadOnlyList<string> Supported { get; } = [Portuguese, English, Spanish];

    public static event EventHandler? LanguageChanged;

    public static CultureInfo Culture
        => CultureInfo.GetCultureInfo(_language == English ? "en-US"
        : _language == Spanish ? "es-ES"
        : Portuguese);

    public static void SetLanguage(string? language)
    {
        var resolved = Resolve(language);
        // No event when input resolves to the current code, e.g. "en-GB" while already "en".
        if (resolved == _language) return;
        _language = resolved;
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>"system" → OS UI culture; otherwise match by language prefix.</summary>
    public static string Resolve(string? language)
    {
        // An invariant UI culture has an empty name, matches no prefix and ends as English.
        if (string.IsNullOrWhiteSpace(language) || language.Equals("system", StringComparison.OrdinalIgnoreCase))
            language = CultureInfo.CurrentUICulture.Name;

        // Prefix match: "pt-PT" gives pt-BR, "es-MX" gives es, "fr" gives en.
        if (language.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return Portuguese;
        if (language.StartsWith(Spanish, StringComparison.OrdinalIgnoreCase)) return Spanish;
        if (language.StartsWith(English, StringComparison.OrdinalIgnoreCase)) return English;
        return English;
    }

    /// <summary>Returns the translated string for <paramref name="key"/> using the current language.</summary>
    public static string Get(string key)
    {
        if (Table(_language).TryGetValue(key, out var v)) return v;
        if (Table(Portuguese).TryGetValue(key, out v)) return v;
        return key;
    }

    /// <summary>
    /// The translated text must hold placeholders matching args, or string.Format throws.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(Culture, Get(key), args);

    private static readonly List<Assembly> Assemblies = [typeof(Strings).Assembly];

    public static void RegisterAssembly(Assembly assembly)
    {
        lock (Assemblies) if (!Assemblies.Contains(assembly)) Assemblies.Add(assembly);
        // Cleared after adding so tables already loaded are rebuilt with the new resources.
        Tables.Clear();
    }

    private static IReadOnlyDictionary<string, string> Table(string language)
        => Tables.GetOrAdd(language, Load);

    /// <summary>
    /// Called by GetOrAdd; concurrent first lookups may run it more than once for a language,
    /// keeping one result.
    /// </summary>
    private static Dictionary<string, string> Load(string language)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        Assembly[] snapshot;
        // Copy taken so resources are read without holding the lock.
        lock (Assemblies) snapshot = [.. Assemblies];
        var suffix = "." + language + ".json";
        foreach (var asm in snapshot)
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.Contains(".Localization.", StringComparison.Ordinal)) continue;
                // "App.Localization.Main.es.json" matches the suffix ".es.json"; pt-BR needs
                // ".pt-BR.json".
                if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                using var stream = asm.GetManifestResourceStream(name);
                if (stream is null) continue;
                var doc = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                if (doc is null) continue;
                // Later resources overwrite earlier keys, and assemblies are read in registration
                // order, core first.
                foreach (var kv in doc) dict[kv.Key] = kv.Value;
            }
        return dict;
    }
}
