using System.Net;
using System.Text;
using System.Text.Json;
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
    private readonly HttpListener _server = new();
    private readonly TempRoot _temp = new();
    private readonly int _port;
    private string? _lastQuery;

    public DeclarativeDataTests()
    {
        // A free port, then a listener on it; only 127.0.0.1 is ever served.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _server.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            _lastQuery = context.Request.Url!.Query;
            var body = Encoding.UTF8.GetBytes("""{"temp":21.5,"label":"ok"}""");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private DeclarativeWidgetManifest Definition() => WidgetManifestParser.Parse($$"""
        { "manifestVersion": 1, "apiVersion": "1.1", "id": "com.example.temp", "name": "Temp", "version": "1",
          "runtime": "declarative",
          "permissions": [ { "capability": "http.get", "scope": { "hosts": ["127.0.0.1"] } } ],
          "settings": { "fields": [ { "key": "city", "type": "text", "label": "City", "default": "São Paulo" } ] },
          "data": { "now": { "capability": "http.get", "params": { "url": "http://127.0.0.1:{{_port}}/now?city={settings.city}" } } },
          "bar": { "text": "{now.temp} em {settings.city}" } }
        """).Manifest!;

    private (NativeWidgetSource<WidgetSnapshot> Source, WidgetDataClient Client) Host(DeclarativeWidgetManifest definition, bool grant)
    {
        var logs = new FileWidgetLogStore(_temp.File("logs"));
        var grants = new JsonWidgetGrantStore(_temp.File("grants.json"));
        if (grant) grants.Grant(definition.Manifest);
        var broker = new WidgetDataBroker([new HttpGetDataProvider()], grants, logs);
        var client = broker.CreateClient(definition.Manifest, definition.Id);
        var source = new NativeWidgetSource<WidgetSnapshot>(new DeclarativeWidget(definition, TimeSpan.FromMilliseconds(10), logs),
            WidgetSnapshot.Loading, static (snapshot, _) => snapshot, new Jaltatec.Tests.Services.NullLogger(), client, definition.DefaultSettings());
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
        using (client)
        using (source)
        {
            await Wait.Until(() => Status(source.Current) == "ready");

            var root = source.Current.Payload!.Value;
            Assert.Equal("21.5 em São Paulo", BindingResolver.Resolve(definition.Bar.Text, root));
            Assert.Equal("ready", BindingResolver.Resolve("{now.$status}", root));
            // The setting was percent-encoded into the url before the request.
            Assert.Equal("?city=S%C3%A3o%20Paulo", _lastQuery);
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
            Assert.Equal(WidgetStatus.Stale, source.Current.Status);
            Assert.Null(_lastQuery);
        }
    }

    public void Dispose()
    {
        _server.Stop();
        _server.Close();
        _temp.Dispose();
    }
}
