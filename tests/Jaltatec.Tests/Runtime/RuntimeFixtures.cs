using System.IO.Compression;
using System.Text;
using Jaltatec.Core.Interfaces;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Tests.Runtime;

/// <summary>A temporary folder per test, and small builders for widget packages.</summary>
internal sealed class TempRoot : IDisposable
{
    public TempRoot() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jaltatec-runtime-" + Guid.NewGuid().ToString("N"));

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Writes a .zip whose entries are the given (path, text) pairs.</summary>
    public string Zip(string name, params (string Path, string Text)[] entries)
    {
        var zip = File(name);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (path, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(path).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
        return zip;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}

internal static class Manifests
{
    public static string Declarative(string id = "com.example.clock", string version = "1.0.0", string extra = "") => $$"""
        {
          "manifestVersion": 1, "apiVersion": "1.1", "id": "{{id}}", "name": "Clock", "version": "{{version}}",
          "runtime": "declarative", {{extra}}
          "bar": { "text": "{settings.label}" }
        }
        """;

    public static string Script(string id = "com.example.counter") => $$"""
        {
          "manifestVersion": 1, "apiVersion": "1.1", "id": "{{id}}", "name": "Counter", "version": "1.0.0",
          "runtime": "script",
          "script": { "entry": "main.js", "intervalSeconds": 30 },
          "secrets": [ { "key": "token", "label": "Token", "hosts": ["api.example.com"] } ],
          "bar": { "text": "{script.text}" }
        }
        """;

    public const string ScriptMain = "export default { update(ctx) { return { text: 'hi' }; } };";
}

/// <summary>The context a host hands a widget: settings, a data client and a sink that keeps the last snapshot.</summary>
internal sealed class TestContext(IWidgetDataClient data, WidgetSettingsSnapshot? settings = null) : IWidgetContext, IWidgetStateSink
{
    private WidgetSnapshot? _last;

    public string InstanceId => "instance-1";
    public WidgetSettingsSnapshot Settings { get; } = settings ?? WidgetSettingsSnapshot.Empty;
    public IWidgetDataClient Data { get; } = data;
    public IWidgetStateSink State => this;
    public WidgetSnapshot? Last => Volatile.Read(ref _last);

    public void Publish(WidgetSnapshot snapshot) => Volatile.Write(ref _last, snapshot);
}

internal static class Wait
{
    public static async Task Until(Func<bool> condition, int milliseconds = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached.");
            await Task.Delay(20);
        }
    }
}
