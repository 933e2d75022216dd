/*
 * Hosts a widget script over standard input and output, speaking a message protocol with whoever
 * started the process. It first runs a throwaway evaluation pass in Jint. It then announces itself
 * with a hello message carrying protocol version 1 and the Jint assembly version, and serves
 * requests one at a time. Messages are dispatched on their type field: one load creates the single
 * ScriptEngine for the process, and later invoke messages are handed to it. Shutdown, end of
 * input, a failed load, or a message out of that order makes Main return.
 */
using Jint;
using Jaltatec.Widgets.Abstractions;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Runs before the protocol is opened, so the hello message is written only after both
        // warm-up evaluations have finished or failed; WarmUpEngine swallows its own exceptions,
        // so nothing from it reaches Main.
        WarmUpEngine();
        // All later reads and writes go through this one protocol instance, which is also passed
        // to ScriptEngine when a load arrives.
        var protocol = new ScriptProtocol(Console.OpenStandardInput(), Console.OpenStandardOutput(), useSynchronousIo: true);
        // Sent before any request is read; the engine field is "jint/" followed by the version of
        // the Jint assembly actually loaded.
        await protocol.WriteAsync(new
        {
            type = "hello",
            protocolVersion = 1,
            engine = $"jint/{typeof(Jint.Engine).Assembly.GetName().Version}",
        });
        // Stays null until a load succeeds; whether it is null is the only state deciding if the
        // next load or invoke is accepted.
        ScriptEngine? worker = null;
        // A null from ReadAsync ends the loop, and Main then returns exactly as it does for
        // shutdown.
        while (await protocol.ReadAsync() is { } message)
        {
            var type = message.GetProperty("type").GetString();
            if (type == "shutdown")
            {
                return;
            }
            // Only the first load is accepted; a second load fails this test and falls through to
            // the final else, ending the session.
            if (type == "load" && worker is null)
            {
                try
                {
                    // The constructor receives the whole load message; if it throws, worker stays
                    // null and no loaded reply is sent.
                    worker = new ScriptEngine(protocol, message);
                    await protocol.WriteAsync(new { type = "loaded" });
                }
                catch (Exception ex)
                {
                    // The exception is turned into an error payload with script.load-failed as its
                    // fallback code, and the host stops instead of waiting for another load.
                    await protocol.WriteAsync(new { type = "error", error = ScriptEngine.Error(ex, "script.load-failed") });
                    return;
                }
            }
            else if (type == "invoke" && worker is not null)
            {
                // Not awaited, so the loop reads the next message as soon as Invoke returns.
                worker.Invoke(message);
            }
            else
            {
                // Unknown types, an invoke before any load and a repeated load all end the session
                // without an error reply.
                return;
            }
        }
    }

    /// <summary>
    /// Evaluates two scripts in a local Jint engine and discards both results; every exception,
    /// including a timeout, is swallowed so the host starts either way.
    /// </summary>
    internal static void WarmUpEngine()
    {
        try
        {
            // TimeoutInterval bounds each Evaluate on this engine to five seconds. When the first
            // script's function is called, it deletes eval, Function, timers, fetch and similar
            // globals, makes the constructor of the four function prototypes undefined and
            // non-writable, and defines defineWidget plus a console whose methods forward to
            // bridge with op log.
            var engine = new Jint.Engine(options => options.TimeoutInterval(TimeSpan.FromSeconds(5)));
            // Evaluating this expression only creates the function that takes bridge; its body
            // does not run here. Inside, call wraps bridge(op, args, ok, fail) in a promise that
            // rejects at once if bridge returns a truthy code. run builds a frozen ctx, accepts
            // only actions that are own properties of widget.actions, and returns an outcome
            // object whose done, failed and value or errorInfo are filled when the action settles.
            // Error codes are cut to 128 characters, and message and stack to 2048. Secret handles
            // print as [secret] and become their key and template only in http headers.
            engine.Evaluate("""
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
                """);
            // An async arrow invoked immediately. UnwrapIfPromise waits for its promise to settle,
            // so Date, padStart, template literals, a JSON round trip, await, spread and repeat
            // each run once. The resulting string is discarded, and a rejection lands in the empty
            // catch.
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
