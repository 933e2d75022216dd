using System.Net;
using System.Text.Json;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Tests.Services;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Xunit;

namespace Jaltatec.Tests.Runtime;

public sealed class StoreTests
{
    /// <summary>
    /// Builds a manifest with one http.get permission whose hosts scope is the given JSON array
    /// text. The id stays fixed so every variant is looked up under the same grant.
    /// </summary>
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
        // Nothing is granted yet.
        Assert.False(store.Covers(manifest));

        store.Grant(manifest);

        // A fresh store on the same file shows that the grant was written to disk.
        var reloaded = new JsonWidgetGrantStore(path);
        Assert.True(reloaded.Covers(manifest));
        Assert.Equal(["com.example.w"], reloaded.ScriptWidgetIds);
        // An update that widens its scope or asks for full trust needs consent again.
        Assert.False(reloaded.Covers(Manifest("[\"a.example.com\",\"b.example.com\"]")));
        Assert.False(reloaded.Covers(Manifest("[\"a.example.com\"]", fullTrust: true)));
        // The same hosts under a declarative runtime are not covered either.
        Assert.False(reloaded.Covers(Manifest("[\"a.example.com\"]", WidgetRuntimeKind.Declarative)));

        // The ids are copied into an array first, so revoking does not change the collection being
        // enumerated.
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
        // Two widgets with the same key must keep separate values.
        store.Set("com.example.w", "token", "s3cr3t");
        store.Set("com.example.other", "token", "other");

        var reloaded = new WidgetSecretStore(path);
        Assert.Equal("s3cr3t", reloaded.Read("com.example.w")["token"]);
        Assert.True(reloaded.IsDefined("com.example.w", "token"));
        Assert.False(reloaded.IsDefined("com.example.w", "missing"));

        // Setting null removes the key rather than storing an empty value.
        reloaded.Set("com.example.w", "token", null);
        Assert.Empty(reloaded.Read("com.example.w"));
        // Delete drops every secret of one widget, and the change reaches the file.
        reloaded.Delete("com.example.other");
        Assert.Empty(new WidgetSecretStore(path).Read("com.example.other"));
    }

    [Fact]
    public void RedactorMasksSecretsInTextAndJson()
    {
        // "abc" is a prefix of "abcdef". The expected "key=[secret]" shows the longer secret is
        // masked whole, not left as "[secret]def".
        var redactor = new ScriptRedactor(["abc", "abcdef"]);
        var json = JsonDocument.Parse("""{"abcdef":"x abc y","n":1}""").RootElement;

        Assert.Equal("key=[secret]; short=[secret]", redactor.Text("key=abcdef; short=abc"));
        // Property names are masked as well as values, and numbers are untouched.
        Assert.Equal("""{"[secret]":"x [secret] y","n":1}""", redactor.Json(json).GetRawText());
    }

    [Fact]
    public async Task HttpBridgeSendsASecretOnlyToItsHostsAndMasksWhatComesBack()
    {
        using var temp = new TempFolder();
        // Both hosts are allowed by the http.get permission, but the secret's own hosts list only
        // api.example.com.
        var definition = WidgetManifestParser.Parse(Manifests.Script().Replace("\"secrets\"",
            "\"permissions\": [ { \"capability\": \"http.get\", \"scope\": { \"hosts\": [\"api.example.com\", \"other.example.com\"] } } ], \"secrets\"")).Manifest!;
        var grants = new JsonWidgetGrantStore(temp.File("grants.json"));
        grants.Grant(definition.Manifest);
        // The server echoes the Authorization header in its body and in a header.
        var handler = new StubHandler(request =>
        {
            var echo = request.Headers.Authorization?.ToString() ?? "";
            var response = StubHandler.Json(JsonSerializer.Serialize(new { echo }));
            response.Headers.Add("X-Echo", echo);
            return response;
        });
        var bridge = new ScriptHttpBridge(new WidgetDataBroker([], grants, new FileWidgetLogStore(temp.File("logs"))), new HttpClient(handler), null);
        var secrets = new Dictionary<string, string> { ["token"] = "s3cr3t" };
        // The header value is a secret reference, and "{}" in the template takes the secret,
        // giving "Bearer s3cr3t".
        JsonElement Args(string host) => JsonDocument.Parse("{\"url\":\"https://" + host
            + "/me\",\"headers\":{\"Authorization\":{\"$secret\":\"token\",\"template\":\"Bearer {}\"}}}").RootElement;

        var result = JsonSerializer.Serialize(await bridge.SendAsync(definition, "http.get", Args("api.example.com"), secrets, CancellationToken.None));
        // The outgoing request carries the real secret.
        Assert.Equal("Bearer s3cr3t", Assert.Single(handler.Requests).Request.Headers.Authorization!.ToString());
        // The echoed value comes back masked, whether it arrived in the body or in the header.
        Assert.DoesNotContain("s3cr3t", result);
        Assert.Contains("Bearer [secret]", result);

        // other.example.com passes the permission but not the secret's hosts. The call is refused
        // before sending, so the request count stays at one.
        var denied = await Assert.ThrowsAsync<ScriptFailure>(() => bridge.SendAsync(definition, "http.get", Args("other.example.com"), secrets, CancellationToken.None));
        Assert.Equal("secret.host-denied", denied.Code);
        Assert.Single(handler.Requests);
    }
}
