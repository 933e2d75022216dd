using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Xunit;

namespace Jaltatec.Tests.Runtime;

public sealed class ManifestParserTests
{
    /// <summary>
    /// Wraps the given fields in a minimal manifest. `extra` must end with a comma because it sits
    /// just before `bar`. The `$$` raw string keeps single braces as JSON and uses `{{ }}` for the
    /// values.
    /// </summary>
    static WidgetManifestParseResult Parse(string extra, string runtime = "declarative", string bar = "\"bar\": { \"text\": \"x\" }")
        => WidgetManifestParser.Parse($$"""
            { "manifestVersion": 1, "apiVersion": "1.1", "id": "com.example.w", "name": "W", "version": "1",
              "runtime": "{{runtime}}", {{extra}} {{bar}} }
            """);

    [Fact]
    public void UndeclaredDataCapabilityAndScriptOnOldApiAreErrors()
    {
        // The data source names a capability that no permission entry declares.
        var undeclared = Parse("\"data\": { \"cpu\": { \"capability\": \"system.cpu\" } },");
        Assert.False(undeclared.IsValid);
        Assert.Contains(undeclared.Errors, error => error.Contains("system.cpu"));

        // The only "1.1" in the script fixture is its apiVersion, so only that field changes.
        var old = WidgetManifestParser.Parse(Manifests.Script().Replace("\"1.1\"", "\"1.0\""));
        Assert.Contains(old.Errors, error => error.Contains("exige \"apiVersion\" 1.1"));

        // A manifest saved in a legacy 8-bit encoding is refused, not thrown on.
        var latin1 = WidgetManifestParser.Parse(System.Text.Encoding.Latin1.GetBytes(Manifests.Script().Replace("Counter", "Café")));
        Assert.False(latin1.IsValid);
    }

    [Fact]
    public void FileAndPingScopesAreValidated()
    {
        // Backslashes are doubled so a Windows home path stays a valid JSON string.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace("\\", "\\\\");
        var good = Parse($$"""
            "permissions": [
              { "capability": "fs.read", "scope": { "paths": ["~/notes/*.md", "{{home}}/Pictures/**"] } },
              { "capability": "network.ping", "scope": { "hosts": ["Example.COM.", "[::1]"] } } ],
            """, runtime: "script", bar: "\"script\": { \"entry\": \"main.js\" }, \"bar\": { \"text\": \"x\" }");
        Assert.True(good.IsValid, string.Join("; ", good.Errors));

        var bad = Parse("""
            "permissions": [
              { "capability": "fs.read", "scope": { "paths": ["notes/*.md", "~/*/deep/x.md", "/**"] } },
              { "capability": "network.ping", "scope": { "hosts": ["http://example.com/"] } } ],
            """, runtime: "script", bar: "\"script\": { \"entry\": \"main.js\" }, \"bar\": { \"text\": \"x\" }");
        Assert.Equal(3, bad.Errors.Count(error => error.Contains("scope.paths")));
        // A URL is not accepted where a host is expected.
        Assert.Contains(bad.Errors, error => error.Contains("scope.hosts") && error.Contains("http://example.com/"));
    }

    [Fact]
    public void CustomIconsAreCheckedAgainstPermissions()
    {
        // An icon name belongs to the catalog and is no custom icon at all.
        Assert.True(Parse("", bar: "\"bar\": { \"icon\": \"Sun03Icon\" }").IsValid);
        Assert.True(Parse("", bar: "\"bar\": { \"icon\": \"icons/clock.svg\" }").IsValid);

        var remote = Parse("", bar: "\"bar\": { \"icon\": \"https://cdn.example.com/i.png\" }");
        Assert.Contains(remote.Errors, error => error.Contains("images.remote"));
        Assert.True(Parse("\"permissions\": [ { \"capability\": \"images.remote\" } ],",
            bar: "\"bar\": { \"icon\": \"https://cdn.example.com/i.png\" }").IsValid);

        // A path that leaves the package and a data: URI are both refused.
        Assert.False(Parse("", bar: "\"bar\": { \"icon\": \"../outside.svg\" }").IsValid);
        Assert.False(Parse("", bar: "\"bar\": { \"icon\": \"data:text/html;base64,PGI+\" }").IsValid);
    }
}
