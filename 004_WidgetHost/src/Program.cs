using Jint;
using Jaltatec.Widgets.Abstractions;

internal class Program
{
    private static async Task Main(string[] args)
    {
        RcWorkaround();
        // The console streams stay open after the protocol is done with them, since it only
        // borrows them from the process.
        var protocol = new ScriptProtocol(Console.OpenStandardInput(), Console.OpenStandardOutput(), useSynchronousIo: true);
        // The greeting goes out before any input is read, so the parent learns the protocol
        // version and the Jint assembly version first. The engine field takes the form "jint/"
        // followed by that version.
        await protocol.WriteAsync(new
        {
            type = "hello",
            protocolVersion = 1,
            engine = $"jint/{typeof(Jint.Engine).Assembly.GetName().Version}",
        });
        // Stays null until a load succeeds. After that it never changes for the rest of the
        // process.
        ScriptEngine? worker = null;
        // A null read ends the loop and Main returns. This is treated the same as a shutdown.
        while (await protocol.ReadAsync() is { } message)
        {
            var type = message.GetProperty("type").GetString();
            // Shutdown returns at once, even while a widget is loaded.
            if (type == "shutdown")
            {
                return;
            }
            // Only the first load is accepted. A second load fails both conditions, falls to the
            // final branch and ends the host. An invoke sent before any load does the same.
            if (type == "load" && worker is null)
            {
                try
                {
                    // Any exception from building the engine becomes a "script.load-failed" error.
                    // The host then exits rather than waiting for another load.
                    worker = new ScriptEngine(protocol, message);
                    await protocol.WriteAsync(new { type = "loaded" });
                }
                catch (Exception ex)
                {
                    // The error is written before returning, so the parent gets a reason for the
                    // exit.
                    await protocol.WriteAsync(new { type = "error", error = ScriptEngine.Error(ex, "script.load-failed") });
                    return;
                }
            }
            else if (type == "invoke" && worker is not null)
            {
                // This call is not awaited. The next message is read only after it returns, so
                // invocations are handled one at a time and in order.
                worker.Invoke(message);
            }
            else
            {
                // Any other type ends the host with no reply. That covers unknown, missing-order
                // or null types.
                return;
            }
        }
    }

    /// <summary>
    /// Builds a throwaway engine and runs script through it before the greeting, so that first-use
    /// costs are paid at startup. Nothing from it is kept, and any failure is swallowed so that
    /// startup always reaches the hello.
    /// </summary>
    internal static void RcWorkaround()
    {
        try
        {
            // The five-second timeout bounds how long warm-up can delay the greeting. If the
            // timeout fires, the exception it raises is caught below and ignored.
            var engine = new Jint.Engine(options => options.TimeoutInterval(TimeSpan.FromSeconds(5)));
            // The outer arrow function is only evaluated, never called. This exercises parsing and
            // function creation for the whole body without running it, and without touching the
            // globals it would delete or freeze.
            engine.Evaluate(Jaltatec.WidgetHost.ScriptBootstrap.Source);
            // The async body covers Date, template literals, JSON, array methods, spread and a
            // promise round trip. UnwrapIfPromise drives the promise to settlement inside this
            // engine. The result is discarded.
            _ = engine.Evaluate("""
                (async () => {
                  const d = new Date(1000); const o = { a: [1, 2, 3].map(x => x * 2), s: `${String(d.getHours()).padStart(2, "0")}:${d.getMinutes()}` };
                  const j = JSON.parse(JSON.stringify(o)); Object.keys(j).forEach(k => j[k]); await Promise.resolve(Number("1") || 0);
                  return new Date().toISOString() + Math.max(...o.a) + "x".repeat(3).toUpperCase();
                })()
                """).UnwrapIfPromise();
        }
        catch
        {
        }
    }
}
