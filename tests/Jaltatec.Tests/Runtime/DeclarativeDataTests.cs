using Jaltatec.Core.Widgets;
using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Xunit;
using CoreDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Tests.Runtime;

/// <summary>
/// A declarative package hosted the way the App hosts it: broker client plus DeclarativeWidget
/// inside a NativeWidgetSource, fed by the http.get provider from a local server.
/// </summary>
public sealed class DeclarativeDataTests : IDisposable
{
    /// <summary>
    /// Every request gets the same body, and each test instance has its own server.
    /// </summary>
    private readonly LocalServer _server = new((_, _) => (200, """{"temp":21.5,"label":"ok"}"""));
    private readonly TempFolder _temp = new();

    /// <summary>
    /// The $$ raw string keeps single braces as bindings; only {{…}} interpolates the server
    /// address.
    /// </summary>
    private DeclarativeWidgetManifest Definition() => WidgetManifestParser.Parse($$"""
        { "manifestVersion": 1, "apiVersion": "1.1", "id": "com.example.temp", "name": "Temp", "version": "1",
          "runtime": "declarative",
          "permissions": [ { "capability": "http.get", "scope": { "hosts": ["127.0.0.1"] } } ],
          "settings": { "fields": [ { "key": "city", "type": "text", "label": "City", "default": "São Paulo" } ] },
          "data": { "now": { "capability": "http.get", "params": { "url": "{{_server.BaseAddress}}now?city={settings.city}" } } },
          "bar": { "text": "{now.temp} em {settings.city}" } }
        """).Manifest!;

    private (NativeWidgetSource<WidgetSnapshot> Source, WidgetDataClient Client) Host(DeclarativeWidgetManifest definition, bool grant)
    {
        var logs = new FileWidgetLogStore(_temp.File("logs"));
        var grants = new JsonWidgetGrantStore(_temp.File("grants.json"));
        // Without a grant the store stays empty, and the broker must refuse the fetch.
        if (grant) grants.Grant(definition.Manifest);
        var broker = new WidgetDataBroker([new HttpGetDataProvider()], grants, logs);
        var client = broker.CreateClient(definition.Manifest, definition.Id);
        var source = new NativeWidgetSource<WidgetSnapshot>(new DeclarativeWidget(definition, TimeSpan.FromMilliseconds(10), logs),
            WidgetSnapshot.Loading, static (snapshot, _) => snapshot, new NullLogger(), client, definition.DefaultSettings());
        // The client and the source take different WidgetDemand types, hence the CoreDemand alias.
        client.SetDemand(WidgetDemand.Bar);
        source.SetDemand(CoreDemand.Bar);
        return (source, client);
    }

    private static string? Status(WidgetSnapshot snapshot)
        => snapshot.Payload is { } root && root.TryGetProperty("now", out var now) ? now.GetProperty("status").GetString() : null;

    [Fact]
    public async Task ProviderDataReachesTheBindingsThroughTheBroker()
    {
        var definition = Definition();
        var (source, client) = Host(definition, grant: true);
        // The nested usings dispose the source before the client.
        using (client)
        using (source)
        {
            await Wait.Until(() => Status(source.Current) == "ready");

            var root = source.Current.Payload!.Value;
            Assert.Equal("21.5 em São Paulo", BindingResolver.Resolve(definition.Bar.Text, root));
            Assert.Equal("ready", BindingResolver.Resolve("{now.$status}", root));
            // The setting was percent-encoded into the url before the request.
            Assert.Equal("/now?city=S%C3%A3o%20Paulo", _server.Requests[0].Target);
        }
    }

    [Fact]
    public async Task UngrantedSourceIsUnavailableAndNothingIsFetched()
    {
        var (source, client) = Host(Definition(), grant: false);
        using (client)
        using (source)
        {
            await Wait.Until(() => Status(source.Current) == "unavailable");

            var root = source.Current.Payload!.Value;
            Assert.Equal("permission.denied", root.GetProperty("now").GetProperty("errorCode").GetString());
            Assert.Equal(BindingResolver.Missing, BindingResolver.Resolve("{now.temp}", root));
            // Denied data leaves the widget Stale rather than failed.
            Assert.Equal(WidgetStatus.Stale, source.Current.Status);
            // The denial happens before any request reaches the server.
            Assert.Empty(_server.Requests);
        }
    }

    public void Dispose()
    {
        _server.Dispose();
        _temp.Dispose();
    }
}
