/*
 * Runs one widget script package inside a Jint engine and answers host messages for it. The
 * constructor checks the module files, rejects any dynamic import, builds a limited engine and
 * evaluates a JavaScript bootstrap that hardens the globals and returns helper functions; it then
 * imports the entry module's default export and computes its initial state. Invoke runs update or
 * a named action through the bootstrap's run helper. It then keeps reading reply messages, which
 * settle the promises created by broker calls, until the handler is done and no call is left
 * pending. Bridge is the one native function the script can reach: it records logs and update
 * requests, or writes call messages and stores resolve/reject pairs in _pending by call id.
 * ExecutionBudget adds up statements, thread CPU time and allocations over the segments that
 * RunSegment brackets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acornima;
using Acornima.Ast;
using Jint;
using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Runtime.Interop;
using Jint.Runtime.Modules;
using Jaltatec.Widgets.Abstractions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ScriptFailure = Jaltatec.Widgets.Abstractions.ScriptFailure;

/// <summary>
/// Invoke resets the per-invocation fields below and blocks on every protocol read and write, so
/// one invocation must finish before the next one starts.
/// </summary>
internal sealed class ScriptEngine
{
    /// <summary>
    /// The bootstrap is evaluated once as a function of bridge. It captures built-ins first, so
    /// later changes by the script to Object, JSON or Promise do not reach these helpers. It then
    /// blanks the constructor property on the function prototypes and deletes eval, Function and
    /// similar globals. Every broker method goes through call, which hands ok/fail callbacks to
    /// bridge and rejects at once when bridge returns a code string. Secret handles stringify as a
    /// placeholder, and their key and template are kept in a WeakMap so that http headers send that
    /// record. run returns an outcome object that the host polls: done, failed, value, and
    /// errorInfo, which truncates the code to 128 characters and the message and stack to 2048.
    /// </summary>
    private const string Bootstrap = """
    (bridge => {
      "use strict";
      const freeze = Object.freeze;
      const keys = Object.keys;
      const own = Object.hasOwn;
      const create = Object.create;
      const define = Object.defineProperty;
      const parse = JSON.parse;
      const stringify = JSON.stringify;
      const getPrototype = Object.getPrototypeOf;
      const asString = String;
      const arrayFrom = Array.from;
      const NativeDate = Date;
      const NativeError = Error;
      const NativePromise = Promise;
      const then = Function.call.bind(Promise.prototype.then);
      const resolve = Promise.resolve.bind(Promise);
      const apply = Reflect.apply;
      const handles = new WeakMap();
      const setHandle = WeakMap.prototype.set.bind(handles);
      const getHandle = WeakMap.prototype.get.bind(handles);

      for (const prototype of [Function.prototype, getPrototype(async function() {}),
        getPrototype(function* () {}), getPrototype(async function* () {})]) {
        define(prototype, "constructor", { value: undefined, configurable: false, writable: false });
      }
      for (const name of ["eval", "Function", "WebAssembly", "SharedArrayBuffer", "Atomics",
        "setTimeout", "setInterval", "fetch", "require", "gc", "print"]) {
        delete globalThis[name];
      }
      define(globalThis, "defineWidget", { value: freeze(definition => definition) });

      function immutable(value) {
        if (value !== null && typeof value === "object") {
          for (const key of keys(value)) immutable(value[key]);
          freeze(value);
        }
        return value;
      }
      function failure(detail) {
        return Object.assign(new NativeError(detail?.message ?? "Broker call failed"), { code: detail?.code ?? "script.execution-failed" });
      }
      function call(op, args) {
        const promise = new NativePromise((ok, fail) => {
          const code = bridge(op, args, ok, detail => fail(failure(detail)));
          if (code) fail(failure({ code, message: code }));
        });
        // Fire-and-forget calls still complete; their rejection never leaks into another invocation.
        then(promise, undefined, () => {});
        return promise;
      }
      function http(method, url, options) {
        const headers = create(null);
        if (options?.headers) {
          for (const key of keys(options.headers)) {
            const value = options.headers[key];
            headers[key] = getHandle(value) ?? asString(value);
          }
        }
        return call(method, { url, headers, json: options?.json, text: options?.text });
      }
      function secret(key, template = "{}") {
        key = asString(key);
        template = asString(template);
        const handle = create(null);
        define(handle, "toJSON", { value: () => "[secret]" });
        define(handle, Symbol.toPrimitive, { value: () => "[secret]" });
        setHandle(handle, freeze({ $secret: key, template }));
        return freeze(handle);
      }
      const log = freeze({
        info: (...args) => bridge("log", "info " + args.map(asString).join(" ")),
        warn: (...args) => bridge("log", "warn " + args.map(asString).join(" ")),
        error: (...args) => bridge("log", "error " + args.map(asString).join(" ")),
      });
      define(globalThis, "console", { value: freeze({ ...log, log: log.info }) });

      return {
        parse,
        stringify,
        initial(widget) {
          const state = widget.initialState?.() ?? {};
          if (typeof state !== "object" || state === null) throw new NativeError("initialState must return an object");
          return state;
        },
        run(widget, state, kind, name, input, payload, widgetId) {
          const ctx = freeze({
            settings: immutable(input.settings),
            data: immutable(input.data),
            state,
            storage: freeze({
              get: key => call("storage.get", { key }),
              set: (key, value) => then(call("storage.set", { key, value }), () => undefined),
              remove: key => then(call("storage.remove", { key }), () => undefined),
            }),
            http: freeze({
              get: (url, options) => http("http.get", url, options),
              post: (url, options) => http("http.post", url, options),
            }),
            fs: freeze({
              read: (path, options) => call("fs.read", { path: asString(path), encoding: options?.encoding == null ? undefined : asString(options.encoding) }),
              list: path => call("fs.list", { path: asString(path) }),
              write: (path, text, options) => then(call("fs.write", { path: asString(path), text: asString(text), encoding: options?.encoding == null ? undefined : asString(options.encoding) }), () => undefined),
              watch: (path, options) => then(call("fs.watch", { path: asString(path), recursive: options?.recursive === true }), () => undefined),
              unwatch: path => then(call("fs.unwatch", { path: asString(path) }), () => undefined),
            }),
            process: freeze({
              run: (file, args, options) => call("process.run", {
                file: asString(file),
                args: args == null ? [] : arrayFrom(args, asString),
                cwd: options?.cwd == null ? undefined : asString(options.cwd),
                timeoutMs: options?.timeoutMs,
              }),
              spawn: (id, file, args, options) => call("process.spawn", {
                id: asString(id),
                file: asString(file),
                args: args == null ? [] : arrayFrom(args, asString),
                cwd: options?.cwd == null ? undefined : asString(options.cwd),
              }),
              output: id => call("process.output", { id: asString(id) }),
              kill: id => call("process.kill", { id: asString(id) }),
            }),
            trust: input.trust === "full" ? "full" : "sandboxed",
            system: freeze({
              cpu: () => call("system.cpu", {}),
              memory: () => call("system.memory", {}),
              network: () => call("system.network", {}),
              disk: () => call("system.disk", {}),
              uptime: () => call("system.uptime", {}),
              battery: () => call("system.battery", {}),
              volume: () => call("system.volume", {}),
              media: () => call("system.media", {}),
              gpu: () => call("system.gpu", {}),
              bluetooth: () => call("system.bluetooth", {}),
              privacy: () => call("system.privacy", {}),
              focus: () => call("system.focus", {}),
              keyboard: () => call("system.keyboard", {}),
              idle: () => call("system.idle", {}),
            }),
            now: () => new NativeDate(input.now),
            hasSecret: key => input.secrets?.[asString(key)] === true,
            secret,
            log,
            notify: options => call("notify", options === undefined ? {} : options),
            dismissNotification: id => call("notify.dismiss", { id: asString(id) }),
            requestUpdate: () => { bridge("requestUpdate"); return resolve(); },
            instanceId: input.instanceId ?? widgetId,
            widgetId,
            locale: input.locale,
            theme: input.theme,
          });
          const outcome = { done: false, failed: false };
          const rejected = err => {
            outcome.failed = true;
            outcome.done = true;
            outcome.errorInfo = () => ({
              code: typeof err?.code === "string" ? err.code.slice(0, 128) : "script.execution-failed",
              message: asString(err?.message ?? err).slice(0, 2048),
              stack: typeof err?.stack === "string" ? err.stack.slice(0, 2048) : ""
            });
          };
          try {
            const update = kind === "update";
            const receiver = update ? widget : widget.actions;
            if (!receiver || (!update && !own(receiver, name))) {
              throw failure({ code: "script.action-not-found", message: "Action not found" });
            }
            const fn = update ? receiver.update : receiver[name];
            const result = apply(fn, receiver, update ? [ctx] : [ctx, immutable(payload ?? {})]);
            then(resolve(result), value => { outcome.value = value; outcome.done = true; }, rejected);
          } catch (error) {
            rejected(error);
          }
          return outcome;
        }
      };
    })
    """;

    private readonly ScriptProtocol _protocol;
    private readonly Engine _engine;
    /// <summary>
    /// _run first holds the bootstrap function and then the run helper; _state is the object from
    /// initialState and is passed to every run, so it persists across invocations.
    /// </summary>
    private readonly Jint.Native.JsValue _run, _stringify, _parse, _widget, _state;
    private readonly string _widgetId;
    private readonly bool _ui;
    /// <summary>
    /// _nextCall only ever increases, so call ids never repeat within the instance; _callCount is
    /// zeroed per Invoke.
    /// </summary>
    private int _nextCall;
    private int _callCount;
    /// <summary>
    /// While this is false, Bridge ignores every operation, so broker calls made during module load
    /// or initialState write nothing and their promises never settle.
    /// </summary>
    private bool _active;
    private bool _requestUpdate;
    /// <summary>
    /// Each entry holds the resolve/reject functions of one outstanding broker call; a matching
    /// reply removes it.
    /// </summary>
    private readonly Dictionary<int, (Jint.Native.JsValue Resolve, Jint.Native.JsValue Reject)> _pending = [];
    private readonly Queue<string> _logs = new();
    private readonly ExecutionBudget _budget = new();

    /// <summary>
    /// The load message must carry widgetId, entry and files; a fullTrust value of true raises the
    /// CPU budget from 100 ms to 500 ms.
    /// </summary>
    public ScriptEngine(ScriptProtocol protocol, JsonElement load)
    {
        _protocol = protocol;
        _widgetId = load.GetProperty("widgetId").GetString()!;
        _ui = load.TryGetProperty("ui", out var ui) && ui.ValueKind == JsonValueKind.True;
        _budget.CpuLimit = load.TryGetProperty("fullTrust", out var ft) && ft.ValueKind == JsonValueKind.True
            ? TimeSpan.FromMilliseconds(500).Ticks : TimeSpan.FromMilliseconds(100).Ticks;
        var entry = load.GetProperty("entry").GetString()!;
        var files = JsonSerializer.Deserialize<Dictionary<string, string>>(
            load.GetProperty("files"), Jaltatec.Widgets.Abstractions.ScriptProtocol.Json)!;
        // The package is rejected unless it has 1 to 32 files, contains the entry, uses valid
        // paths without backslashes and non-null sources, and totals at most 262,144 UTF-8 bytes;
        // for example, 33 files fail here before any parsing.
        if (files.Count is < 1 or > 32 || !files.ContainsKey(entry)
            || files.Any(file => !ScriptModulePath.IsValid(file.Key) || file.Key.Contains('\\') || file.Value is null)
            || files.Values.Sum(Encoding.UTF8.GetByteCount) > 262_144) throw new ScriptFailure("script.load-failed", "Invalid script files.");
        foreach (var (path, source) in files)
        {
            // Each module is parsed and its whole syntax tree walked with an explicit stack, so an
            // import() anywhere aborts the load before an engine exists.
            var pending = new Stack<Node>([new Parser().ParseModule(source, path)]);
            while (pending.TryPop(out var node))
            {
                if (node is ImportExpression) throw new ScriptFailure("script.load-failed", "Dynamic import is disabled.");
                foreach (var child in node.ChildNodes) pending.Push(child);
            }
        }

        // Jint's own timeout, statement, memory and recursion limits stand beside the custom
        // budget, and module loading is restricted to the files map.
        _engine = new Engine(options =>
        {
            options.DisableStringCompilation();
            options.TimeoutInterval(TimeSpan.FromSeconds(2));
            options.MaxStatements(5_000_000);
            options.LimitMemory(16 * 1024 * 1024);
            options.LimitRecursion(256);
            options.Constraint(_budget);
            options.EnableModules(new InMemoryModules(entry, files));
        });

        // Evaluate yields the bootstrap function; invoking it with the bridge ClrFunction runs the
        // hardening and returns the helper object.
        _run = _engine.Evaluate(Bootstrap)!;
        var api = _engine.Invoke(_run, new ClrFunction(_engine, "bridge", Bridge))!.AsObject();
        _run = api.Get("run");
        _parse = api.Get("parse");
        _stringify = api.Get("stringify");
        // Begin zeroes the totals and Resume starts measuring, so module evaluation and
        // initialState count against the same budget; Pause runs in the finally block even on
        // failure.
        _budget.Begin();
        _engine.Constraints.Reset();
        _budget.Resume();
        try
        {
            _widget = _engine.Modules.Import(entry)!.Get("default");
            // The default export must be an object whose update property is a function.
            if (!_widget.IsObject() || _widget.AsObject().Get("update") is not Function)
                throw new ScriptFailure("script.load-failed", "Export a default widget with an update function.");
            _state = _engine.Invoke(api.Get("initial"), _widget);
            // This final check catches an overrun that fell between the 128-statement checkpoints.
            _budget.Validate();
        }
        finally { _budget.Pause(); }
    }

    /// <summary>
    /// A message carries id, kind and input, with name and payload optional; a missing payload
    /// becomes null in the script.
    /// </summary>
    public void Invoke(JsonElement message)
    {
        var id = message.GetProperty("id").GetInt32();
        var kind = message.GetProperty("kind").GetString()!;
        var input = message.GetProperty("input");
        var name = message.TryGetProperty("name", out var n) ? n.GetString() : null;
        var payload = message.TryGetProperty("payload", out var p) ? p : default;
        _active = true;
        _requestUpdate = false;
        _callCount = 0;
        _logs.Clear();
        _budget.Begin();
        JsonElement? value = null;
        ScriptError? failure = null;
        var started = Stopwatch.GetTimestamp();
        try
        {
            // The first segment calls run and drains the microtask queue, so a handler that never
            // awaits a broker call is already done when it returns.
            var result = RunSegment(() =>
            {
                var promise = _engine.Invoke(_run, _widget, _state, kind, name, ReadJson(input),
                    payload.ValueKind == JsonValueKind.Undefined ? Jint.Native.JsValue.Null : ReadJson(payload), _widgetId)!.AsObject();
                _engine.Advanced.ProcessTasks();
                return promise;
            });
            // The loop also runs after done while calls are outstanding, so fire-and-forget calls
            // get answered before the result is written.
            while (!result.Get("done").AsBoolean() || _pending.Count > 0)
            {
                // With no call outstanding, no reply can ever settle the handler.
                if (_pending.Count == 0) throw new ScriptFailure("script.execution-failed", "The handler did not settle.");
                var reply = _protocol.ReadAsync().GetAwaiter().GetResult()
                    ?? throw new ScriptFailure("script.protocol");
                // A message that is not a reply, or whose id matches no pending call, ends the
                // invocation with script.protocol, as does a null read.
                if (reply.GetProperty("type").GetString() != "reply"
                    || !_pending.Remove(reply.GetProperty("id").GetInt32(), out var promise))
                    throw new ScriptFailure("script.protocol");
                RunSegment(() =>
                {
                    if (reply.GetProperty("ok").GetBoolean())
                    {
                        // A reply without value resolves with undefined; an error reply is parsed
                        // and passed to reject, where the bootstrap's failure turns it into an
                        // Error carrying its code.
                        _engine.Invoke(promise.Resolve, reply.TryGetProperty("value", out var v) ? ReadJson(v) : Jint.Native.JsValue.Undefined);
                    }
                    else _engine.Invoke(promise.Reject, ReadJson(reply.GetProperty("error")));
                    _engine.Advanced.ProcessTasks();
                    return true;
                });
            }
            if (result.Get("failed").AsBoolean())
            {
                // errorInfo runs script code, because it converts values to strings, so it runs
                // inside a measured segment.
                var info = RunSegment(() => _engine.Invoke(result.Get("errorInfo")));
                failure = new ScriptError(info.AsObject().Get("code").AsString(), info.AsObject().Get("message").AsString(), info.AsObject().Get("stack").AsString());
            }
            else if (kind == "update" || _ui) value = RunSegment(() => SerializeResult(result.Get("value"), kind == "update"));
        }
        catch (Exception e) { failure = Error(e, "script.execution-failed"); }
        finally { _active = false; }
        // A result message is always written, carrying the logs, the update-request flag and
        // metrics.
        _protocol.WriteAsync(new
        {
            id, type = "result", ok = failure is null, value,
            error = failure, logs = _logs.ToArray(), action = _requestUpdate,
            metrics = new { milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds, statements = _budget.Statements },
        }).GetAwaiter().GetResult();
        // After pending calls or hard-limit and protocol failures, the process exits with code 0
        // instead of serving another invocation.
        if (_pending.Count > 0 || failure?.Code is "script.timeout" or "script.memory" or "script.limit" or "script.protocol") Environment.Exit(0);
    }

    /// <summary>
    /// Each segment restarts Jint's counters, runs, then checks Jint's constraints and the budget;
    /// Pause in finally keeps the time spent waiting for replies out of the CPU total.
    /// </summary>
    private T RunSegment<T>(Func<T> run)
    {
        _budget.Resume();
        try
        {
            _engine.Constraints.Reset();
            var result = run();
            _engine.Constraints.Check();
            _budget.Validate();
            return result;
        }
        finally { _budget.Pause(); }
    }

    /// <summary>
    /// Parsing with the captured JSON.parse yields plain script values from the raw JSON text.
    /// </summary>
    private Jint.Native.JsValue ReadJson(JsonElement json) => _engine.Invoke(_parse, json.GetRawText());

    /// <summary>
    /// For actions, null or undefined means no value. Without UI the result must be an object
    /// within ScriptResultJson.MaxBytes; with UI, ScriptResultJson.Validate decides, and its
    /// JsonException maps to script.result-too-large.
    /// </summary>
    private JsonElement? SerializeResult(Jint.Native.JsValue value, bool update)
    {
        if (!update && (value.IsUndefined() || value.IsNull())) return null;
        if (!_ui) return Serialize(value, ScriptResultJson.MaxBytes, "script.result-too-large", objectOnly: true);
        var json = _engine.Invoke(_stringify, value);
        if (!json.IsString()) throw new ScriptFailure("script.invalid-result", "The result must be JSON serializable.");
        try
        {
            using var doc = JsonDocument.Parse(json.AsString());
            ScriptResultJson.Validate(doc.RootElement, uiEnabled: true);
            return doc.RootElement.Clone();
        }
        catch (JsonException e) { throw new ScriptFailure("script.result-too-large", inner: e); }
    }

    private JsonElement Serialize(Jint.Native.JsValue value, int bytes, string code, bool objectOnly = false)
    {
        // JSON.stringify returns undefined for values such as functions, which is reported as not
        // serializable.
        var json = _engine.Invoke(_stringify, value);
        if (!json.IsString()) throw new ScriptFailure("script.invalid-result", "The result must be JSON serializable.");
        var text = json.AsString();
        // The size check runs on UTF-8 bytes before parsing, and parsing stops past a depth of 16.
        if (Encoding.UTF8.GetByteCount(text) > bytes) throw new ScriptFailure(code);
        try
        {
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
            if (objectOnly && doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ScriptFailure("script.invalid-result", "Update must return a JSON object.");
            return doc.RootElement.Clone();
        }
        catch (JsonException e) { throw new ScriptFailure(code, inner: e); }
    }

    /// <summary>
    /// The arguments are the operation, the payload and the resolve/reject pair. Returning a string
    /// reports a failure code that the bootstrap's call turns into a rejection.
    /// </summary>
    private Jint.Native.JsValue Bridge(Jint.Native.JsValue receiver, Jint.Native.JsValue[] args)
    {
        if (!_active) return Jint.Native.JsValue.Undefined;
        var op = args[0].AsString();
        if (op == "requestUpdate") _requestUpdate = true;
        else if (op == "log")
        {
            var line = args[1].AsString();
            var units = 0;
            var bytes = 0;
            // Whole runes are kept until the UTF-8 total would pass 1024 bytes, and units counts
            // the UTF-16 characters to slice. For 342 three-byte characters, 341 fit in 1023
            // bytes, the next would make 1026, so 341 are kept.
            foreach (var rune in line.EnumerateRunes())
            {
                bytes += rune.Utf8SequenceLength;
                if (bytes > 1024) break;
                units += rune.Utf16SequenceLength;
            }
            // At most 200 lines are kept per invocation; the oldest is dropped first.
            if (_logs.Count >= 200) _logs.Dequeue();
            _logs.Enqueue(line[..units]);
        }
        else
        {
            // The 65th broker call in one invocation is refused without writing a message.
            if (++_callCount > 64) return Jint.Native.JsValue.FromObject(_engine, "script.limit");
            var id = ++_nextCall;
            try
            {
                // Payloads are capped at 224 KiB. A protocol failure reaches the script as
                // script.limit, and the pending entry is added only after the write succeeds.
                var json = Serialize(args[1], 224 * 1024, "script.limit");
                _protocol.WriteAsync(new { id, type = "call", op, payload = json }).GetAwaiter().GetResult();
            }
            catch (ScriptFailure e) { return Jint.Native.JsValue.FromObject(_engine, e.Code == "script.protocol" ? "script.limit" : e.Code); }
            _pending.Add(id, (args[2], args[3]));
        }
        return Jint.Native.JsValue.Undefined;
    }

    /// <summary>
    /// Exception types map to codes, falling back to the given code; a stack is taken only from
    /// JavaScript exceptions.
    /// </summary>
    public static ScriptError Error(Exception ex, string fallback)
    {
        string code = ex switch
        {
            ScriptFailure e => e.Code, TimeoutException => "script.timeout", Jint.Runtime.MemoryLimitExceededException => "script.memory",
            Jint.Runtime.StatementsCountOverflowException or Jint.Runtime.RecursionDepthOverflowException => "script.limit",
            _ => fallback,
        };
        string stack = ex is Jint.Runtime.JavaScriptException js ? Clip(js.JavaScriptStackTrace) : null!;
        return new ScriptError(code, Clip(ex.Message), stack);
    }

    /// <summary>
    /// Keeps at most the first 2048 UTF-16 units; null becomes an empty string.
    /// </summary>
    private static string Clip(string? text) => (text ?? "")[..Math.Min(2048, text?.Length ?? 0)];

    /// <summary>
    /// A request without a referrer must name the entry exactly; any other is resolved relative to
    /// its referrer by ScriptModulePath, and either way the key must exist in files.
    /// </summary>
    private sealed class InMemoryModules(string entry, IReadOnlyDictionary<string, string> files) : ModuleLoader
    {
        public override ResolvedSpecifier Resolve(string? referencingModuleLocation, ModuleRequest moduleRequest)
        {
            var specifier = moduleRequest.Specifier;
            var key = specifier;
            if (referencingModuleLocation is null ? key != entry
                : !ScriptModulePath.TryResolve(referencingModuleLocation, specifier, out key))
                throw new ScriptFailure("script.load-failed", "Only static imports from the verified package are supported.");
            if (!files.ContainsKey(key)) throw new ScriptFailure("script.load-failed", "Missing JavaScript module.");
            return new ResolvedSpecifier(moduleRequest, key, null!, SpecifierType.Bare);
        }
        /// <summary>
        /// Module text comes straight from the files map under the resolved key.
        /// </summary>
        protected override string LoadModuleContents(Engine engine, ResolvedSpecifier resolved) => files[resolved.Key];
    }

    /// <summary>
    /// Totals build up over the segments of one invocation: Begin zeroes them, and Resume and Pause
    /// bracket each segment.
    /// </summary>
    private sealed class ExecutionBudget : Jint.Constraint
    {
        private const int MemoryBytes = 16 * 1024 * 1024;
        private long _cpuTicks;
        private long _initialCpu;
        private long _allocated;
        private long _initialAllocation;
        private bool _active;

        public int Statements { get; private set; }
        /// <summary>
        /// The limit is in TimeSpan ticks of 100 ns, the same unit GetThreadTimes reports.
        /// </summary>
        public long CpuLimit { get; set; } = TimeSpan.FromMilliseconds(100).Ticks;

        public void Begin()
        {
            _cpuTicks = 0; _allocated = 0; Statements = 0;
        }

        public void Resume()
        {
            _active = true;
            _initialCpu = ThreadCpuTicks();
            _initialAllocation = GC.GetAllocatedBytesForCurrentThread();
        }

        public void Pause()
        {
            _cpuTicks += ThreadCpuTicks() - _initialCpu;
            _allocated += GC.GetAllocatedBytesForCurrentThread() - _initialAllocation;
            _active = false;
        }

        /// <summary>
        /// Left empty so that the Constraints.Reset in RunSegment keeps the totals; only Begin
        /// clears them.
        /// </summary>
        public override void Reset()
        {
        }

        /// <summary>
        /// Jint calls this for each statement. Outside a segment it does nothing, and every 128th
        /// counted statement triggers a full Validate.
        /// </summary>
        public override void Check()
        {
            if (!_active) return;
            // No await boundary exists while running script, so only this engine
            // thread can mutate the budget.
            if (++Statements > 5_000_000) throw new ScriptFailure("script.limit");
            if ((Statements & 127) == 0) Validate();
        }

        /// <summary>
        /// Usage is the stored total plus the current segment; for example, 60 ms earlier plus 45
        /// ms now is 105 ms, which exceeds the 100 ms default and raises script.timeout.
        /// </summary>
        public void Validate()
        {
            if (_allocated + GC.GetAllocatedBytesForCurrentThread() - _initialAllocation > MemoryBytes)
                throw new ScriptFailure("script.memory");
            if (_cpuTicks + ThreadCpuTicks() - _initialCpu > CpuLimit) throw new ScriptFailure("script.timeout");
        }

        // Windows reports actual per-thread execution time, matching an OS
        // thread CPU timer instead of inferring usage from elapsed wall time.
        [DllImport("kernel32", ExactSpelling = true)]
        private static extern nint GetCurrentThread();

        [DllImport("kernel32", ExactSpelling = true)]
        private static extern bool GetThreadTimes(nint thread, out long creation, out long exit, out long kernel, out long user);

        /// <summary>
        /// On Windows this adds kernel and user time; elsewhere the difference between two readings
        /// measures elapsed wall time.
        /// </summary>
        private static long ThreadCpuTicks()
        {
            if (OperatingSystem.IsWindows()
                && GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user))
                return kernel + user;
            return Stopwatch.GetElapsedTime(0, Stopwatch.GetTimestamp()).Ticks; // consistent fail-closed fallback
        }
    }
}
