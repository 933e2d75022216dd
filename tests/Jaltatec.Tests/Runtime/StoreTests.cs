using System.Text.Json;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Xunit;

namespace Jaltatec.Tests.Runtime;

public sealed class StoreTests
{
    static WidgetManifest Manifest(string hosts, WidgetRuntimeKind runtime = WidgetRuntimeKind.Script, bool fullTrust = false)
        => new("com.example.w", "W", "1", new Version(1, 1), runtime,
            [new WidgetPermission("http.get", true, JsonDocument.Parse($"{{\"hosts\":{hosts}}}").RootElement.Clone())])
        { FullTrust = fullTrust };

    [Fact]
    public void GrantCoversOnlyWhatWasAllowedSurvivesRestartAndFailsClosed()
    {
        using var temp = new TempFolder();
        var path = temp.File("widget-grants.json");
        var store = new JsonWidgetGrantStore(path);
        var manifest = Manifest("[\"a.example.com\"]");
        Assert.False(store.Covers(manifest));

        store.Grant(manifest);

        var reloaded = new JsonWidgetGrantStore(path);
        Assert.True(reloaded.Covers(manifest));
        Assert.Equal(["com.example.w"], reloaded.ScriptWidgetIds);
        // An update that widens its scope or asks for full trust needs consent again.
        Assert.False(reloaded.Covers(Manifest("[\"a.example.com\",\"b.example.com\"]")));
        Assert.False(reloaded.Covers(Manifest("[\"a.example.com\"]", fullTrust: true)));
        Assert.False(reloaded.Covers(Manifest("[\"a.example.com\"]", WidgetRuntimeKind.Declarative)));

        foreach (var id in reloaded.ScriptWidgetIds) reloaded.Revoke(id);
        Assert.False(new JsonWidgetGrantStore(path).Covers(manifest));

        // An unreadable grant file fails closed.
        File.WriteAllText(path, "{ not json");
        Assert.False(new JsonWidgetGrantStore(path).Covers(manifest));
    }

    [Fact]
    public void SecretsPersistPerWidgetAndClear()
    {
        using var temp = new TempFolder();
        var path = temp.File("widget-secrets.json");
        var store = new WidgetSecretStore(path);
        store.Set("com.example.w", "token", "s3cr3t");
        store.Set("com.example.other", "token", "other");

        var reloaded = new WidgetSecretStore(path);
        Assert.Equal("s3cr3t", reloaded.Read("com.example.w")["token"]);
        Assert.True(reloaded.IsDefined("com.example.w", "token"));
        Assert.False(reloaded.IsDefined("com.example.w", "missing"));

        reloaded.Set("com.example.w", "token", null);
        Assert.Empty(reloaded.Read("com.example.w"));
        reloaded.Delete("com.example.other");
        Assert.Empty(new WidgetSecretStore(path).Read("com.example.other"));
    }

    [Fact]
    public void RedactorMasksSecretsInTextAndJson()
    {
        var redactor = new ScriptRedactor(["abc", "abcdef"]);
        var json = JsonDocument.Parse("""{"abcdef":"x abc y","n":1}""").RootElement;

        Assert.Equal("key=[secret]; short=[secret]", redactor.Text("key=abcdef; short=abc"));
        Assert.Equal("""{"[secret]":"x [secret] y","n":1}""", redactor.Json(json).GetRawText());
    }
}
