using Jaltatec.Core.Interfaces;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Tests.Runtime;

/// <summary>widget.json texts for package tests.</summary>
internal static class Manifests
{
    /// <summary>
    /// Tests run Replace on "1.1" and "Counter" in these texts, so each may appear only in the
    /// field meant.
    /// </summary>
    public static string Declarative(string id = "com.example.clock", string version = "1.0.0") => $$"""
        {
          "manifestVersion": 1, "apiVersion": "1.1", "id": "{{id}}", "name": "Clock", "version": "{{version}}",
          "runtime": "declarative",
          "bar": { "text": "{settings.label}" }
        }
        """;

    /// <summary>
    /// The secret is limited to api.example.com. StoreTests relies on that host and no other.
    /// </summary>
    public static string Script(string id = "com.example.counter") => $$"""
        {
          "manifestVersion": 1, "apiVersion": "1.1", "id": "{{id}}", "name": "Counter", "version": "1.0.0",
          "runtime": "script",
          "script": { "entry": "main.js", "intervalSeconds": 30 },
          "secrets": [ { "key": "token", "label": "Token", "hosts": ["api.example.com"] } ],
          "bar": { "text": "{script.text}" }
        }
        """;

    /// <summary>
    /// Compared character for character with what the catalog loads back from the package.
    /// </summary>
    public const string ScriptMain = "export default { update(ctx) { return { text: 'hi' }; } };";
}

/// <summary>The context a host hands a widget: no settings, a data client and a sink that keeps the last snapshot.</summary>
internal sealed class TestContext(IWidgetDataClient data) : IWidgetContext, IWidgetStateSink
{
    /// <summary>
    /// The widget may publish from another thread while a test polls Last, hence the volatile read
    /// and write.
    /// </summary>
    private WidgetSnapshot? _last;

    public string InstanceId => "instance-1";
    public WidgetSettingsSnapshot Settings => WidgetSettingsSnapshot.Empty;
    public IWidgetDataClient Data { get; } = data;
    public IWidgetStateSink State => this;
    public WidgetSnapshot? Last => Volatile.Read(ref _last);

    public void Publish(WidgetSnapshot snapshot) => Volatile.Write(ref _last, snapshot);
}

internal static class Wait
{
    /// <summary>
    /// Polls every 20 ms and throws TimeoutException once the deadline passes (30 s by default). A
    /// condition that is already true returns at once.
    /// </summary>
    public static async Task Until(Func<bool> condition, int milliseconds = 30_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached.");
            await Task.Delay(20);
        }
    }
}
