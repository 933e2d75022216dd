using System.Text;
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// Runs each script widget in its own isolated Jaltatec.WidgetHost worker, started through
/// <see cref="WindowsScriptProcess"/>, and speaks the <see cref="ScriptProtocol"/> with it: hello,
/// load, then one invoke at a time with the broker calls answered in between.
/// </summary>
public sealed class ProcessScriptHost : IScriptHost
{
    /// <summary>The host project's assembly name; the App ships it beside its own executable.</summary>
    public const string ExecutableName = "Jaltatec.WidgetHost";
    /// <summary>
    /// Must equal the protocolVersion in the worker's hello, or LoadAsync fails with
    /// script.protocol.
    /// </summary>
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Workers alive at once across every script widget. One more start fails with
    /// script.capacity, which the widget backs off from.
    /// </summary>
    private const int MaxWorkers = 8;
    /// <summary>
    /// The worker warms its engine up before the greeting, under a 5 % CPU cap, so the greeting
    /// and the load get a generous wait.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Parent-side watchdog for one invocation, broker calls included. The worker's own budgets
    /// are far smaller; this only catches a worker that stopped answering.
    /// </summary>
    internal static readonly TimeSpan InvokeTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// One budget covers both the shutdown write and the wait for exit.
    /// </summary>
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Counts slots from their reservation in StartAsync until Instance.DisposeAsync releases them.
    /// </summary>
    private int _live;

    public async Task<IScriptInstance> StartAsync(ScriptLoad load, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Incrementing first reserves the slot atomically, and a start over the limit gives it
        // back. With 8 live, a ninth start sees 9 and returns the count to 8.
        if (Interlocked.Increment(ref _live) > MaxWorkers)
        {
            Interlocked.Decrement(ref _live);
            throw new ScriptFailure("script.capacity", "Há workers de script demais em execução.");
        }
        Instance? instance = null;
        try
        {
            var executable = Path.Combine(AppContext.BaseDirectory,
                OperatingSystem.IsWindows() ? ExecutableName + ".exe" : ExecutableName);
            if (!File.Exists(executable))
            {
                throw new ScriptFailure("script.host-error", "O worker Jaltatec.WidgetHost não foi encontrado ao lado do Jaltatec.");
            }
            instance = new Instance(this, WindowsScriptProcess.Start(executable));
            await instance.LoadAsync(load, cancellationToken).ConfigureAwait(false);
            return instance;
        }
        catch
        {
            // Each slot is released exactly once: by the instance's disposal once the instance
            // exists, otherwise here.
            if (instance is not null)
            {
                await instance.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                Interlocked.Decrement(ref _live);
            }
            throw;
        }
    }

    private sealed class Instance : IScriptInstance
    {
        private const int ErrorTailChars = 2048;
        private readonly ProcessScriptHost _owner;
        private readonly IScriptProcess _process;
        private readonly ScriptProtocol _protocol;
        private readonly StringBuilder _errors = new();
        private readonly Task _drain;
        /// <summary>
        /// Incremented only by InvokeAsync, so the first invocation has id 1.
        /// </summary>
        private int _nextId;
        private int _disposed;
        /// <summary>
        /// Never cleared; a broken instance only fails and has to be replaced.
        /// </summary>
        private bool _broken;

        public Instance(ProcessScriptHost owner, IScriptProcess process)
        {
            _owner = owner;
            _process = process;
            // The worker's stdout is what this side reads; its stdin is where this side writes.
            _protocol = new ScriptProtocol(process.Output, process.Input);
            // Started before any message is read, so stderr is drained from its first byte.
            _drain = Task.Run(DrainErrorsAsync);
        }

        public async Task LoadAsync(ScriptLoad load, CancellationToken cancellationToken)
        {
            using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One deadline covers the hello, the load and its reply together, not each step.
            watchdog.CancelAfter(StartTimeout);
            // Ending the worker is what unblocks a pending read when the deadline passes or the
            // caller cancels.
            using var stop = watchdog.Token.Register(Kill);
            var hello = await ReadAsync(watchdog.Token, cancellationToken).ConfigureAwait(false);
            // The version must be a JSON integer equal to ProtocolVersion; a missing or string
            // value counts as another protocol.
            if (Type(hello) != "hello" || !hello.TryGetProperty("protocolVersion", out var version)
                || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number) || number != ProtocolVersion)
            {
                throw Broken(new ScriptFailure("script.protocol", "O worker respondeu com outro protocolo."));
            }
            await WriteAsync(new
            {
                type = "load",
                widgetId = load.WidgetId,
                entry = load.Entry,
                files = load.Files,
                manifest = load.Manifest,
                ui = load.Ui,
                fullTrust = load.FullTrust,
            }, watchdog.Token, cancellationToken).ConfigureAwait(false);
            var reply = await ReadAsync(watchdog.Token, cancellationToken).ConfigureAwait(false);
            switch (Type(reply))
            {
                case "loaded":
                    return;
                case "error":
                    // An error reply without a code reports script.load-failed.
                    var (code, message, _) = ReadError(reply, "script.load-failed");
                    throw Broken(new ScriptFailure(code, message));
                default:
                    throw Broken(new ScriptFailure("script.protocol"));
            }
        }

        public async Task<ScriptResult> InvokeAsync(
            ScriptInvocation invocation,
            Func<string, JsonElement, CancellationToken, Task<object>> call,
            CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_broken)
            {
                // Fails without touching the pipes of a worker that has already ended.
                throw new ScriptFailure("script.crashed", "O worker já terminou.");
            }
            using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            watchdog.CancelAfter(InvokeTimeout);
            // The pipes are read synchronously underneath, so ending the worker is what unblocks a
            // pending read when the watchdog fires or the caller cancels.
            using var stop = watchdog.Token.Register(Kill);
            // Not interlocked: invocations must not overlap, since each read loop takes every
            // message until its own result.
            var id = ++_nextId;
            await WriteAsync(new
            {
                type = "invoke",
                id,
                kind = invocation.Kind,
                input = invocation.Input,
                name = invocation.Name,
                payload = invocation.Payload,
            }, watchdog.Token, cancellationToken).ConfigureAwait(false);
            List<Task> calls = [];
            while (true)
            {
                var message = await ReadAsync(watchdog.Token, cancellationToken).ConfigureAwait(false);
                var type = Type(message);
                // A call with a malformed id or op falls through to the result check and breaks
                // the worker.
                if (type == "call" && message.TryGetProperty("id", out var callId) && callId.TryGetInt32(out var callNumber)
                    && message.TryGetProperty("op", out var op) && op.ValueKind == JsonValueKind.String)
                {
                    // A missing payload is passed on as a default (Undefined) element.
                    var payload = message.TryGetProperty("payload", out var args) ? args : default;
                    // Not awaited here, so the loop keeps reading while broker calls run; replies
                    // may go out in any order.
                    calls.Add(AnswerAsync(callNumber, op.GetString()!, payload, call, watchdog.Token));
                    continue;
                }
                if (type != "result" || !message.TryGetProperty("id", out var resultId)
                    || !resultId.TryGetInt32(out var resultNumber) || resultNumber != id)
                {
                    // A result for another id is treated like any unknown message, and the worker
                    // is ended.
                    throw Broken(new ScriptFailure("script.protocol"));
                }
                // The worker only reports once every call is answered, so these are all done.
                await Task.WhenAll(calls).ConfigureAwait(false);
                return ReadResult(message);
            }
        }

        private async Task AnswerAsync(int id, string op, JsonElement payload,
            Func<string, JsonElement, CancellationToken, Task<object>> call, CancellationToken token)
        {
            object reply;
            try
            {
                var value = await call(op, payload, token).ConfigureAwait(false);
                reply = new { type = "reply", id, ok = true, value };
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The invocation itself is ending; its read loop reports why.
                return;
            }
            catch (ScriptFailure failure)
            {
                reply = new { type = "reply", id, ok = false, error = new { code = failure.Code, message = failure.Message } };
            }
            catch (Exception)
            {
                // The exception's own text is not sent to the worker.
                reply = new { type = "reply", id, ok = false, error = new { code = "script.host-error", message = "A chamada falhou no Jaltatec." } };
            }
            try
            {
                try
                {
                    await _protocol.WriteAsync(reply, token).ConfigureAwait(false);
                }
                catch (ScriptFailure)
                {
                    // A value beyond the message limit is refused before anything is written, so
                    // the call can still be answered with an error.
                    await _protocol.WriteAsync(new
                    {
                        type = "reply", id, ok = false,
                        error = new { code = "script.limit", message = "A resposta excede o limite do protocolo." },
                    }, token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // The worker is gone; the read loop sees the end of its output.
            }
        }

        private static ScriptResult ReadResult(JsonElement message)
        {
            // Only a literal true counts as success; a missing or non-boolean "ok" is a failure.
            var ok = message.TryGetProperty("ok", out var okJson) && okJson.ValueKind == JsonValueKind.True;
            // A JSON null value is treated the same as no value.
            JsonElement? value = message.TryGetProperty("value", out var valueJson) && valueJson.ValueKind != JsonValueKind.Null
                ? valueJson : null;
            ScriptError? error = null;
            if (!ok)
            {
                var (code, text, stack) = ReadError(message, "script.execution-failed");
                error = new ScriptError(code, text, stack);
            }
            // Log entries that are not strings are dropped.
            var logs = message.TryGetProperty("logs", out var logsJson) && logsJson.ValueKind == JsonValueKind.Array
                ? logsJson.EnumerateArray().Where(line => line.ValueKind == JsonValueKind.String).Select(line => line.GetString()!).ToArray()
                : [];
            var requestUpdate = message.TryGetProperty("action", out var action) && action.ValueKind == JsonValueKind.True;
            return new ScriptResult(ok, value, error, logs, requestUpdate);
        }

        private static (string Code, string Message, string? Stack) ReadError(JsonElement message, string fallback)
        {
            if (!message.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
            {
                // Without an error object, both the code and the message are the fallback.
                return (fallback, fallback, null);
            }
            var code = error.TryGetProperty("code", out var codeJson) && codeJson.ValueKind == JsonValueKind.String
                ? codeJson.GetString()! : fallback;
            var text = error.TryGetProperty("message", out var messageJson) && messageJson.ValueKind == JsonValueKind.String
                ? messageJson.GetString()! : code;
            var stack = error.TryGetProperty("stack", out var stackJson) && stackJson.ValueKind == JsonValueKind.String
                && stackJson.GetString() is { Length: > 0 } value ? value : null;
            return (code, text, stack);
        }

        /// <summary>
        /// Every message must carry "type"; GetProperty throws KeyNotFoundException when it is
        /// absent.
        /// </summary>
        private static string? Type(JsonElement message) => message.GetProperty("type").GetString();

        /// <summary>
        /// Reads the next message. The end of the worker's output is a crash, unless the watchdog or
        /// the caller ended the worker.
        /// </summary>
        private async Task<JsonElement> ReadAsync(CancellationToken watchdog, CancellationToken caller)
        {
            JsonElement? message;
            try
            {
                message = await _protocol.ReadAsync(watchdog).ConfigureAwait(false);
            }
            catch (ScriptFailure failure)
            {
                // Caller cancellation takes precedence, then the watchdog's timeout, and only then
                // the failure itself.
                throw Ended(watchdog, caller) ?? Broken(failure);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                throw Ended(watchdog, caller) ?? Broken(Crashed());
            }
            // A null message is the end of the worker's output.
            return message ?? throw Ended(watchdog, caller) ?? Broken(Crashed());
        }

        private async Task WriteAsync(object message, CancellationToken watchdog, CancellationToken caller)
        {
            try
            {
                await _protocol.WriteAsync(message, watchdog).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                throw Ended(watchdog, caller) ?? Broken(Crashed());
            }
        }

        private Exception? Ended(CancellationToken watchdog, CancellationToken caller)
        {
            if (caller.IsCancellationRequested)
            {
                // The linked watchdog's Kill registration has already ended the worker, so only
                // the flag is set here. The exception carries the caller's token.
                _broken = true;
                return new OperationCanceledException(caller);
            }
            return watchdog.IsCancellationRequested
                ? Broken(new ScriptFailure("script.timeout", "O worker não respondeu a tempo."))
                : null;
        }

        private ScriptFailure Crashed()
        {
            string tail;
            lock (_errors)
            {
                tail = _errors.ToString().Trim();
            }
            // The last non-empty stderr line is appended to the message, e.g. "...\nError: boom\n"
            // adds "Error: boom". The tail holds at most 2048 chars, so that line may be cut at
            // its start.
            var last = tail.Split('\n').LastOrDefault(line => line.Trim().Length > 0)?.Trim();
            return new ScriptFailure("script.crashed", last is null
                ? "O worker terminou inesperadamente."
                : "O worker terminou inesperadamente: " + last);
        }

        private ScriptFailure Broken(ScriptFailure failure)
        {
            _broken = true;
            // Every broken path ends the worker; callers write throw Broken(...).
            Kill();
            return failure;
        }

        private void Kill()
        {
            try
            {
                _process.Kill();
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the worker's stderr flowing so it never blocks on a full pipe, and remembers the
        /// tail for the crash message.
        /// </summary>
        private async Task DrainErrorsAsync()
        {
            var buffer = new byte[4096];
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the worst case so GetChars never overflows. The decoder carries a split
            // multi-byte sequence over to the next read.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                int read;
                while ((read = await _process.Errors.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    var count = decoder.GetChars(buffer, 0, read, chars, 0);
                    lock (_errors)
                    {
                        _errors.Append(chars, 0, count);
                        if (_errors.Length > ErrorTailChars)
                        {
                            // Keeps the last 2048 chars: at 2500, the first 452 are dropped.
                            _errors.Remove(0, _errors.Length - ErrorTailChars);
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The body runs once, even when disposal is called concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            try
            {
                // A broken worker has already been ended and gets no shutdown message.
                if (!_broken)
                {
                    // A polite shutdown first; a worker that does not leave in time is ended.
                    using var timeout = new CancellationTokenSource(ShutdownWait);
                    using var stop = timeout.Token.Register(Kill);
                    await _protocol.WriteAsync(new { type = "shutdown" }, timeout.Token).ConfigureAwait(false);
                    // The same 2 s token ends the worker, so the write and the wait together last
                    // about 2 s, not 4. The wait is synchronous, so it runs on the thread pool.
                    await Task.Run(() => _process.WaitForExit((int)ShutdownWait.TotalMilliseconds)).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
            }
            finally
            {
                // Unconditional, even after a clean exit.
                Kill();
                _process.Dispose();
                // Waits for the stderr drain to finish before the slot is released.
                await _drain.ConfigureAwait(false);
                // The slot is released last, once the process and its drain are done.
                Interlocked.Decrement(ref _owner._live);
            }
        }
    }
}
