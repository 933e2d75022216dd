using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Xunit;

namespace Jaltatec.Tests.Localization;

/// <summary>
/// Checks the embedded pt-BR, en and es tables against every key the six parts look up, so no label,
/// menu or toast shows its raw key.
/// </summary>
[Collection(StringsCollection.Name)]
public sealed class LocalizationTablesTests
{
    private static readonly Regex Call = new(@"\b(?:L\.(?<kind>[TF])|Strings\.(?<kind>Get|Format))\s*\(", RegexOptions.Compiled);
    private static readonly Regex Literal = new(@"""((?:\\.|[^""\\])*)""", RegexOptions.Compiled);
    private static readonly Regex XamlCall = new(@"L\.(?<kind>[TF])\('(?<key>[^']+)'(?<rest>[^)]*)\)", RegexOptions.Compiled);
    private static readonly Regex XamlLoc = new(@"\{\w+:Loc\s+(?:Key=)?(?<key>[\w.\-]+)\s*\}", RegexOptions.Compiled);
    // Generated SettingsWindow pieces keep TabLabel('key', count) in their binding comments, and
    // SystemTrayStrings looks its keys up through Resolve("key", …).
    private static readonly Regex Indirect = new(@"TabLabel\('(?<key>[^']+)'|\bResolve\(""(?<key>[\w.]+)""", RegexOptions.Compiled);
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);

    [Fact]
    public void EveryKeyTheSourcesLookUpHasAnEntryInEachTableWithMatchingPlaceholders()
    {
        var uses = ScanSources(Repo.Root());
        var tables = LoadTables();
        Assert.True(uses.Count > 1000, $"only {uses.Count} keys found; the source scan is broken");

        var problems = new List<string>();
        foreach (var (key, argCounts) in uses)
        {
            foreach (var (language, table) in tables)
                if (!table.ContainsKey(key)) problems.Add($"{language}: missing {key}");
            if (!tables.All(t => t.Value.ContainsKey(key))) continue;

            var indexes = tables.ToDictionary(t => t.Key, t => Indexes(t.Value[key]));
            var reference = indexes[Strings.Portuguese];
            foreach (var (language, set) in indexes)
                if (!set.SetEquals(reference)) problems.Add($"{key}: placeholders of {language} differ from pt-BR");

            if (argCounts.Count == 0)
            {
                if (reference.Count > 0) problems.Add($"{key}: has placeholders but is only read with L.T/Strings.Get");
                continue;
            }

            // string.Format throws for an index at or past the argument count.
            foreach (var count in argCounts)
                if (reference.Any(index => index >= count)) problems.Add($"{key}: a caller passes {count} argument(s)");
        }

        Assert.True(problems.Count == 0, string.Join(Environment.NewLine, problems));
    }

    [Fact]
    public void EveryWidgetOptionTextHasATranslationInEachTable()
    {
        var tables = LoadTables();
        var previous = Strings.Language;
        var ids = typeof(WidgetCatalog).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.IsLiteral && field.FieldType == typeof(string))
            .Select(field => (string)field.GetRawConstantValue()!)
            // The tray's labels come from catalog.widget.systemTray.* keys, which the source scan covers.
            .Where(id => id != WidgetCatalog.SystemTray)
            .ToList();
        try
        {
            // In English every "option.<text>" entry is the text itself, so For hands back the
            // authored English labels; a missing en entry would surface the Portuguese one instead.
            Strings.SetLanguage(Strings.English);
            var texts = ids.SelectMany(id => WidgetOptionCatalog.For(id))
                // A choice shown as its own value (a drive letter, a count) is data, not text.
                .SelectMany(option => option.Choices.Where(choice => choice.Label != choice.Value)
                    .Select(choice => choice.Label).Append(option.Label).Append(option.Description))
                .Where(text => !string.IsNullOrEmpty(text))
                .Distinct()
                .ToList();
            Assert.Contains("Display on the bar", texts);

            var missing = texts
                .SelectMany(text => tables.Where(t => !t.Value.ContainsKey("option." + text)).Select(t => $"{t.Key}: option.{text}"))
                .ToList();
            Assert.True(missing.Count == 0, string.Join(Environment.NewLine, missing));
        }
        finally
        {
            Strings.SetLanguage(previous);
        }
    }

    private static HashSet<int> Indexes(string text)
        => Placeholder.Matches(text).Select(match => int.Parse(match.Groups[1].Value)).ToHashSet();

    private static Dictionary<string, Dictionary<string, string>> LoadTables()
    {
        var assembly = typeof(Strings).Assembly;
        var tables = new Dictionary<string, Dictionary<string, string>>();
        foreach (var language in Strings.Supported)
        {
            var name = assembly.GetManifestResourceNames().SingleOrDefault(resource =>
                resource.Contains(".Localization.", StringComparison.Ordinal)
                && resource.EndsWith("." + language + ".json", StringComparison.OrdinalIgnoreCase));
            Assert.True(name is not null, $"no embedded {language} table in {assembly.GetName().Name}");
            using var stream = assembly.GetManifestResourceStream(name!)!;
            tables[language] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }
        return tables;
    }

    /// <summary>Key → argument counts passed by format callers (empty when only read as plain text).</summary>
    private static Dictionary<string, HashSet<int>> ScanSources(string root)
    {
        var uses = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        void Add(string key, int? args)
        {
            if (!uses.TryGetValue(key, out var set)) uses[key] = set = [];
            if (args is { } count) set.Add(count);
        }

        var parts = Directory.GetDirectories(root).Where(dir => Regex.IsMatch(Path.GetFileName(dir), @"^\d{3}_"));
        var files = parts.SelectMany(dir => Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
            .Where(file => file.EndsWith(".cs", StringComparison.Ordinal) || file.EndsWith(".xaml", StringComparison.Ordinal))
            .Where(file => !file.Split(Path.DirectorySeparatorChar).Any(segment => segment is "bin" or "obj"));
        foreach (var file in files)
        {
            var text = File.ReadAllText(file);
            foreach (Match match in Indirect.Matches(text)) Add(match.Groups["key"].Value, null);
            if (file.EndsWith(".xaml", StringComparison.Ordinal))
            {
                foreach (Match match in XamlLoc.Matches(text)) Add(match.Groups["key"].Value, null);
                foreach (Match match in XamlCall.Matches(text))
                    Add(match.Groups["key"].Value, match.Groups["kind"].Value == "F" ? match.Groups["rest"].Value.Count(c => c == ',') : null);
                continue;
            }

            foreach (Match match in Call.Matches(text))
            {
                var args = Arguments(text, match.Index + match.Length);
                if (args.Count == 0) continue;
                var isFormat = match.Groups["kind"].Value is "F" or "Format";
                // The first argument may be a literal or a conditional choosing between literals; an
                // interpolated key cannot be checked here.
                if (args[0].TrimStart().StartsWith('$')) continue;
                foreach (Match literal in Literal.Matches(args[0]))
                    Add(literal.Groups[1].Value, isFormat ? args.Count - 1 : null);
            }
        }
        return uses;
    }

    /// <summary>Top-level arguments of the call whose '(' ends just before <paramref name="start"/>.</summary>
    private static List<string> Arguments(string text, int start)
    {
        var args = new List<string>();
        var depth = 0;
        var from = start;
        for (var i = start; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '"':
                    for (i++; i < text.Length && text[i] != '"'; i++)
                        if (text[i] == '\\') i++;
                    break;
                // A char literal such as '(' or '\'' must not change the depth.
                case '\'' when i + 3 < text.Length && (text[i + 2] == '\'' || text[i + 1] == '\\'):
                    i += text[i + 1] == '\\' ? 3 : 2;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}' when depth > 0:
                    depth--;
                    break;
                case ')':
                    args.Add(text[from..i]);
                    return args.Where(arg => arg.Trim().Length > 0).ToList();
                case ',' when depth == 0:
                    args.Add(text[from..i]);
                    from = i + 1;
                    break;
            }
        }
        return [];
    }
}
