using System.Globalization;
using System.Reflection;
using System.Text;
using Jaltatec.Core.Localization;
using Xunit;

namespace Jaltatec.Tests.Localization;

/// <summary>
/// Strings holds one process-wide language, so every test touching it runs in this collection,
/// never beside another test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StringsCollection
{
    /// <summary>
    /// LocalizationTablesTests joins this collection too, since it switches the language.
    /// </summary>
    public const string Name = "Strings language";
}

[Collection(StringsCollection.Name)]
public sealed class StringsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test's language is restored by Dispose.
    /// </summary>
    private readonly string _previous = Strings.Language;

    public void Dispose() => Strings.SetLanguage(_previous);

    [Fact]
    public void SetLanguageSwitchesTheTableAndRaisesLanguageChangedOnlyOnARealChange()
    {
        // Starting from Portuguese makes the switch to es-MX a real change.
        Strings.SetLanguage(Strings.Portuguese);
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        Strings.LanguageChanged += handler;
        try
        {
            Assert.Equal("Salvar", Strings.Get("common.save"));

            // A regional tag maps to its base language.
            Strings.SetLanguage("es-MX");
            Assert.Equal(Strings.Spanish, Strings.Language);
            Assert.Equal("Guardar", Strings.Get("common.save"));
            Assert.Equal(1, raised);

            // Any tag of the same language resolves to the current one, so nothing is raised.
            Strings.SetLanguage("ES");
            Assert.Equal(1, raised);

            Strings.SetLanguage("en-GB");
            Assert.Equal("Save", Strings.Get("common.save"));
            Strings.SetLanguage("pt-PT");
            Assert.Equal(Strings.Portuguese, Strings.Language);
            // Three real changes: to Spanish, to English and back to Portuguese.
            Assert.Equal(3, raised);
        }
        finally
        {
            Strings.LanguageChanged -= handler;
        }
    }

    [Fact]
    public void ResolveFollowsTheOsForSystemAndSendsUnknownLanguagesToEnglish()
    {
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("es-AR");
            Assert.Equal(Strings.Spanish, Strings.Resolve("system"));
            // Null, "system" and blank all follow the OS UI culture.
            Assert.Equal(Strings.Spanish, Strings.Resolve(null));
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-BR");
            Assert.Equal(Strings.Portuguese, Strings.Resolve(" "));
            // A language with no table falls back to English, not Portuguese.
            Assert.Equal(Strings.English, Strings.Resolve("fr-FR"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
        }
    }

    [Fact]
    public void GetFallsBackFromTheRequestedLanguageToPortugueseAndThenToTheKey()
    {
        // The test.l10n. prefix keeps these entries apart from real keys.
        Strings.RegisterAssembly(new TableAssembly(new()
        {
            ["Tests.Localization.Fallback.pt-BR.json"] = """{ "test.l10n.both": "ambos", "test.l10n.ptOnly": "só em português" }""",
            ["Tests.Localization.Fallback.es.json"] = """{ "test.l10n.both": "ambos (es)" }""",
        }));

        Strings.SetLanguage(Strings.Spanish);
        Assert.Equal("ambos (es)", Strings.Get("test.l10n.both"));
        Assert.Equal("só em português", Strings.Get("test.l10n.ptOnly"));
        // A key missing from every table comes back as itself.
        Assert.Equal("test.l10n.nowhere", Strings.Get("test.l10n.nowhere"));

        // A missing key is its own format string.
        Assert.Equal("test 7", Strings.Format("test {0}", 7));
    }

    [Fact]
    public void FormatUsesTheCultureOfTheCurrentLanguage()
    {
        Strings.SetLanguage(Strings.Portuguese);
        // pt-BR groups with "." and separates decimals with ",".
        Assert.Equal("1.234,5", Strings.Format("{0:N1}", 1234.5));
        Strings.SetLanguage(Strings.English);
        Assert.Equal("1,234.5", Strings.Format("{0:N1}", 1234.5));
    }

    /// <summary>An assembly holding only the given manifest resources, as a registered part would.</summary>
    private sealed class TableAssembly(Dictionary<string, string> resources) : Assembly
    {
        public override string[] GetManifestResourceNames() => [.. resources.Keys];

        public override Stream? GetManifestResourceStream(string name)
            => resources.TryGetValue(name, out var json) ? new MemoryStream(Encoding.UTF8.GetBytes(json)) : null;
    }
}
