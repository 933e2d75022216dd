using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Jaltatec.Tests.WidgetHost;

/// <summary>
/// Parallelization is turned off for this collection, so none of these tests run alongside tests
/// from other collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class WidgetHostCollection { public const string Name = "widget host process"; }

/// <summary>
/// Runs the real Jaltatec.WidgetHost executable as a child process and speaks the line protocol
/// on its standard input and output, as the runtime does. The host measures its time budget by the
/// wall clock off Windows, so these run alone.
/// </summary>
[Collection(WidgetHostCollection.Name)]
public sealed class WidgetHostProcessTests
{
    /// <summary>
    /// Assertions below depend on name "Ana", locale "pt-BR", instanceId "w-1" and trust
    /// "sandboxed".
    /// </summary>
    const string Input = """{"settings":{"name":"Ana"},"data":{},"now":"2026-12-13T12:00:00Z","locale":"pt-BR","theme":"dark","instanceId":"w-1","trust":"sandboxed","secrets":{}}""";

    static string Load(string main) => JsonSerializer.Serialize(new
    {
        type = "load", widgetId = "com.example.test", entry = "main.js",
        files = new Dictionary<string, string> { ["main.js"] = main },
    });

    sealed class Host : IDisposable
    {
        readonly Process _process;

        public Host()
        {
            // The host dll is expected in the test output folder.
            var dll = Path.Combine(AppContext.BaseDirectory, "Jaltatec.WidgetHost.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, UseShellExecute = false,
            };
            start.ArgumentList.Add(dll);
            _process = Process.Start(start)!;
        }

        public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

        public JsonElement? Read()
        {
            // Waiting on the read task with a limit makes a hung host fail the test instead of
            // blocking the run for good. A null result means the host closed its output without
            // writing another line.
            var line = _process.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(30)), "the host did not answer");
            // Clone detaches the element from its JsonDocument, so callers can keep it after this
            // method returns.
            return line.Result is null ? null : JsonDocument.Parse(line.Result).RootElement.Clone();
        }

        public bool Exited() => _process.WaitForExit(TimeSpan.FromSeconds(30));

        public void Dispose() { if (!_process.HasExited) _process.Kill(); _process.Dispose(); }
    }

    /// <summary>
    /// Every host writes a hello line first, so it must be read before any reply. It carries
    /// protocol version 1 and an engine name starting with "jint/".
    /// </summary>
    static Host Started()
    {
        var host = new Host();
        var hello = host.Read()!.Value;
        Assert.Equal("hello", hello.GetProperty("type").GetString());
        Assert.Equal(1, hello.GetProperty("protocolVersion").GetInt32());
        Assert.StartsWith("jint/", hello.GetProperty("engine").GetString());
        return host;
    }

    static void Loaded(Host host)
    {
        var reply = host.Read()!.Value;
        Assert.True(reply.GetProperty("type").GetString() == "loaded", reply.GetRawText());
    }

    [Fact]
    public void LoadsAModuleAndAnswersUpdateActionAndBrokerCalls()
    {
        using var host = Started();
        host.Send(Load("""
            export default defineWidget({
              async update(ctx) {
                console.log("tick", ctx.locale);
                const greeting = await ctx.storage.get("greeting");
                return { text: greeting + ", " + ctx.settings.name, instance: ctx.instanceId, trust: ctx.trust };
              },
              actions: { bump(ctx) { ctx.requestUpdate(); }, wait() { return new Promise(() => {}); } }
            });
            """));
        Loaded(host);

        // With $$, single braces stay literal JSON and only {{Input}} is interpolated.
        host.Send($$"""{"type":"invoke","id":1,"kind":"update","input":{{Input}}}""");
        var call = host.Read()!.Value;
        Assert.Equal("call", call.GetProperty("type").GetString());
        Assert.Equal("storage.get", call.GetProperty("op").GetString());
        Assert.Equal("greeting", call.GetProperty("payload").GetProperty("key").GetString());
        // The reply must echo the id the host chose for its call. The update result arrives only
        // after this reply.
        host.Send($$"""{"type":"reply","id":{{call.GetProperty("id").GetInt32()}},"ok":true,"value":"Hello"}""");
        var result = host.Read()!.Value;
        Assert.Equal(1, result.GetProperty("id").GetInt32());
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("Hello, Ana", result.GetProperty("value").GetProperty("text").GetString());
        Assert.Equal("w-1", result.GetProperty("value").GetProperty("instance").GetString());
        Assert.Equal("sandboxed", result.GetProperty("value").GetProperty("trust").GetString());
        // Each log line is the level, then the arguments joined by spaces: "info", "tick",
        // "pt-BR".
        Assert.Equal("info tick pt-BR", result.GetProperty("logs")[0].GetString());

        host.Send($$"""{"type":"invoke","id":2,"kind":"action","name":"bump","input":{{Input}}}""");
        var action = host.Read()!.Value;
        Assert.True(action.GetProperty("ok").GetBoolean());
        Assert.True(action.GetProperty("action").GetBoolean());

        host.Send($$"""{"type":"invoke","id":3,"kind":"action","name":"missing","input":{{Input}}}""");
        Assert.Equal("script.action-not-found",
            host.Read()!.Value.GetProperty("error").GetProperty("code").GetString());

        // A handler that awaits nothing the broker can settle fails instead of waiting for replies.
        host.Send($$"""{"type":"invoke","id":4,"kind":"action","name":"wait","input":{{Input}}}""");
        Assert.Equal("script.execution-failed",
            host.Read()!.Value.GetProperty("error").GetProperty("code").GetString());

        host.Send("""{"type":"shutdown"}""");
        Assert.True(host.Exited());
    }

    [Fact]
    public void EndsSilentlyOnAnInvokeBeforeLoadOrASecondLoad()
    {
        using (var host = Started())
        {
            host.Send($$"""{"type":"invoke","id":1,"kind":"update","input":{{Input}}}""");
            // The host closed its output without answering.
            Assert.Null(host.Read());
            Assert.True(host.Exited());
        }
        using (var host = Started())
        {
            var load = Load("export default defineWidget({ update() { return {}; } });");
            host.Send(load);
            Loaded(host);
            host.Send(load);
            Assert.Null(host.Read());
            Assert.True(host.Exited());
        }
    }

    [Fact]
    public void RefusesDynamicImportAtLoad()
    {
        using var host = Started();
        // The import sits inside update, which never runs, so the refusal happens at load.
        host.Send(Load("export default defineWidget({ update() { return import('./x.js'); } });"));
        var error = host.Read()!.Value;
        Assert.Equal("error", error.GetProperty("type").GetString());
        Assert.Equal("script.load-failed", error.GetProperty("error").GetProperty("code").GetString());
        Assert.True(host.Exited());
    }

    [Fact]
    public void StopsARunawayLoopWithTimeoutAndExits()
    {
        using var host = Started();
        host.Send(Load("export default defineWidget({ update() { for (;;) {} } });"));
        Loaded(host);
        host.Send($$"""{"type":"invoke","id":1,"kind":"update","input":{{Input}}}""");
        var result = host.Read()!.Value;
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("script.timeout", result.GetProperty("error").GetProperty("code").GetString());
        // A timeout ends the host, so another invoke would need a new host.
        Assert.True(host.Exited());
    }
}
