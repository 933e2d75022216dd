/*
 * Runs one script-backed widget on top of a declarative widget. The declarative widget sends its
 * settings and data snapshots back through Publish. A single background loop (RunAsync) asks
 * GetWork for the next update or debounced action under _gate, runs it through the script host,
 * and folds the outcome back via AcceptResult and ApplyResult. PublishCombined then republishes
 * the declarative payload with an added "script" section. SetDemandAsync starts and stops the
 * active token, RecordError turns failures into backoff or suspension, and Signal wakes the loop
 * whenever shared state changes. During a run the script calls back into CallAsync for HTTP,
 * files, processes, notifications, storage and system data.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Jaltatec.Core.Notifications;
using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// State machine for one script widget instance. The declarative widget supplies settings and data;
/// this class adds permissions, redaction and execution scheduling.
/// </summary>
public sealed class ScriptWidget : IWidget, IWidgetStateSink
{
    /// <summary>
    /// Delay before a follow-up update after data changes, finished actions, script-requested
    /// updates or trusted-resource changes; it is also the declarative widget's own data delay.
    /// </summary>
    private static readonly TimeSpan DataDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The front pending action runs only once this long has passed since it was enqueued.
    /// Re-enqueuing the same control gives it a fresh timestamp.
    /// </summary>
    public static readonly TimeSpan ActionDebounce = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// After demand goes off, a live script instance is kept this long after _idleSince before the
    /// loop disposes it.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Indexed by the number of fatal failures in the last five minutes, capped at the last entry:
    /// none before gives 5 s, one gives 30 s, two or more give 2 min.
    /// </summary>
    private static readonly TimeSpan[] Backoffs =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2),
    ];
    /// <summary>
    /// Static, so it is shared by every ScriptWidget: at most two script invocations run at once
    /// across all instances. Host actions do not take it.
    /// </summary>
    private static readonly SemaphoreSlim Scheduler = new(2);

    /// <summary>
    /// Guards every mutable field below; public entry points, callbacks and the loop all take it
    /// before reading or changing state.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Reused by PublishCombined on each call, so it must only be written while _gate is held.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _publishBuffer = new(512);
    /// <summary>
    /// Maximum count of one, so several Signal calls before the loop waits collapse into a single
    /// wakeup.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync; it ends the loop and is the parent of every _active source.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IWidgetLogStore? _widgetLogs;
    private readonly DeclarativeWidget _declarative;
    private readonly DeclarativeWidgetManifest _definition;
    /// <summary>
    /// Pending actions in enqueue order, holding at most one entry per control and at most 16
    /// entries.
    /// </summary>
    private readonly List<PendingAction> _actions = [];
    /// <summary>
    /// The most recent 200 redacted, trimmed log lines, exposed through Diagnostics.
    /// </summary>
    private readonly Queue<string> _logs = new();
    /// <summary>
    /// Times of counted fatal failures, pruned to the last five minutes each time a backoff is
    /// computed.
    /// </summary>
    private readonly Queue<DateTimeOffset> _fatalFailures = new();
    private readonly ScriptLoad _load;
    private readonly ScriptTrustedResources? _trusted;
    private readonly IScriptHost _host;
    private readonly ScriptHttpBridge _http;
    private readonly IWidgetSecretStore _secrets;
    private readonly WidgetStorageStore _storage;
    /// <summary>
    /// Checked before work, during calls and on results; false forces demand off, rejects actions
    /// and drops results.
    /// </summary>
    private readonly Func<bool> _allowed;
    private readonly Func<string> _theme;
    private readonly NotificationService? _notifications;

    public const string NotificationCapability = "notifications";
    /// <summary>
    /// Earliest requested one-shot update. MaxValue means none is pending, and ScheduleUpdate only
    /// ever moves it earlier.
    /// </summary>
    private DateTimeOffset _nextUpdate = DateTimeOffset.MaxValue;
    /// <summary>
    /// Next periodic run, restarted from each update that starts.
    /// </summary>
    private DateTimeOffset _nextInterval = DateTimeOffset.MaxValue;
    /// <summary>
    /// GetWork hands out no work before this time; RecordError sets it and Retry clears it.
    /// </summary>
    private DateTimeOffset _retryAfter = DateTimeOffset.MinValue;
    private IWidgetContext? _context;
    /// <summary>
    /// Non-null exactly while demand is on. Cancelling it aborts the in-flight work of the current
    /// demand period.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Started once on the first demand and awaited by DisposeAsync.
    /// </summary>
    private Task? _runner;
    /// <summary>
    /// Latest declarative payload received through Publish; runs take their settings and data from
    /// it.
    /// </summary>
    private JsonElement? _combined;
    private JsonElement? _lastValue;
    private JsonElement? _lastUiJson;
    private WidgetUiTemplate? _lastUi;
    private DateTimeOffset? _lastSample;
    private DateTimeOffset _idleSince;
    /// <summary>
    /// Cleared by a successful result. _lastError keeps the latest error for Diagnostics even after
    /// a success.
    /// </summary>
    private ScriptError? _currentError;
    private ScriptError? _lastError;
    /// <summary>
    /// While true GetWork returns no work and QueueAction rejects actions, until Retry clears it.
    /// </summary>
    private bool _suspended;
    private bool _disposed;

    public ScriptWidget(WidgetPackage package, IScriptHost host, ScriptHttpBridge http, IWidgetSecretStore secrets,
        WidgetStorageStore storage, Func<bool> allowed, Func<string> theme, IWidgetLogStore? widgetLogs = null, NotificationService? notifications = null)
    {
        // Throws ArgumentException when the package has no manifest, no script definition or no
        // script files.
        _definition = package.Manifest ?? throw new ArgumentException("Invalid widget package.", nameof(package));
        var definition = _definition.Script ?? throw new ArgumentException("Missing script definition.", nameof(package));
        _load = new ScriptLoad(_definition.Id, definition.Entry, package.ScriptFiles ??
            throw new ArgumentException("Missing verified scripts.", nameof(package)),
            new { _definition.Manifest.Permissions, _definition.Secrets }, definition.Ui, definition.FullTrust);
        _declarative = new DeclarativeWidget(_definition, DataDelay, widgetLogs);
        _host = host;
        _http = http;
        _secrets = secrets;
        _storage = storage;
        _allowed = allowed;
        _theme = theme;
        _widgetLogs = widgetLogs;
        _notifications = notifications;
        // Only full-trust scripts get trusted resources; without them CallAsync rejects file
        // listing, writing, watching and process operations with trust.required.
        _trusted = definition.FullTrust ? new ScriptTrustedResources(OnTrustedChanged) : null;
    }

    /// <summary>
    /// Callback from the trusted resources. While demand is on it schedules an update after
    /// DataDelay and wakes the loop; after disposal or with no demand it does nothing.
    /// </summary>
    private void OnTrustedChanged()
    {
        lock (_gate)
        {
            if (_disposed || _active is null)
            {
                return;
            }
            ScheduleUpdate(DateTimeOffset.UtcNow + DataDelay);
            Signal();
        }
    }

    public WidgetManifest Manifest => _definition.Manifest;

    public ScriptDiagnostics Diagnostics
    {
        // Copies the log queue under the lock so callers get a stable snapshot.
        get { lock (_gate) { return new([.. _logs], _lastError, _suspended); } }
    }

    /// <summary>
    /// Wraps the context so the declarative widget publishes into this object's Publish rather than
    /// directly to the host. The stored context is later used for settings, data subscriptions and
    /// publishing, so this must run before demand starts the loop.
    /// </summary>
    public ValueTask InitializeAsync(IWidgetContext context, CancellationToken cancellationToken)
    {
        _context = context;
        return _declarative.InitializeAsync(new DataContext(context, this), cancellationToken);
    }

    public ValueTask SetDemandAsync(WidgetDemand demand, CancellationToken cancellationToken)
    {
        // Without permission any request is treated as Off, both here and for the declarative
        // widget.
        if (!_allowed())
        {
            demand = WidgetDemand.Off;
        }
        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }
            if (demand == WidgetDemand.Off)
            {
                // Cancelling aborts in-flight work; RunAsync treats that as fatal and discards the
                // instance. Pending actions resolve false, schedules are cleared, and the idle
                // timer starts.
                if (_active is not null)
                {
                    _active.Cancel();
                    _active.Dispose();
                    _active = null;
                    _idleSince = DateTimeOffset.UtcNow;
                    CancelPendingActions();
                    _nextInterval = _nextUpdate = DateTimeOffset.MaxValue;
                }
            }
            else if (_active is null)
            {
                // The linked token also ends when _lifetime is cancelled. The update is due
                // immediately, and the runner is started only the first time.
                _active = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                ScheduleUpdate(DateTimeOffset.UtcNow);
                _runner ??= Task.Run(RunAsync);
            }
            // Wakes the loop so it re-evaluates, for example to start its idle countdown.
            Signal();
        }
        // Forwarded outside the lock, using the possibly forced Off value.
        return _declarative.SetDemandAsync(demand, cancellationToken);
    }

    /// <summary>
    /// Builds the payload only from the arguments that were supplied, so with no item and no value
    /// the script receives an empty object. Returns null when the action is rejected.
    /// </summary>
    public Task<bool>? EnqueueAction(string control, string name, JsonElement? item = null, object? value = null)
    {
        Dictionary<string, object?> payload = new(2);
        if (item is not null)
        {
            payload["item"] = item.Value;
        }

        if (value is not null)
        {
            payload["value"] = value;
        }

        return QueueAction(control, name, JsonSerializer.SerializeToElement(payload), null);
    }

    /// <summary>
    /// A declarative widget action backed by host code shares the widget's single-flight
    /// queue with its own scripts: one control action at a time, coalesced like any other.
    /// </summary>
    public Task<bool>? EnqueueHostAction(string control, Func<CancellationToken, Task<bool>> invoke) =>
        QueueAction(control, null, null, invoke);

    /// <summary>
    /// Returns null when disposed, without demand, suspended, not allowed, or when 16 other
    /// controls are already queued. An entry for the same control is replaced and moved to the end
    /// with a fresh timestamp but keeps its completion. For example, two clicks 100 ms apart cause
    /// one run 150 ms after the second click, and both callers get the same result.
    /// </summary>
    private Task<bool>? QueueAction(string control, string? name, JsonElement? payload,
        Func<CancellationToken, Task<bool>>? invoke)
    {
        lock (_gate)
        {
            if (_disposed || _active is null || _suspended || !_allowed())
            {
                return null;
            }
            var existing = _actions.FindIndex(action => action.Control == control);
            if (existing < 0 && _actions.Count >= 16)
            {
                return null;
            }
            var completion = existing < 0
                ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
                : _actions[existing].Completion;
            if (existing >= 0)
            {
                _actions.RemoveAt(existing);
            }
            _actions.Add(new(control, name, payload, invoke, Stopwatch.GetTimestamp(), completion));
            Signal();
            return completion.Task;
        }
    }

    /// <summary>
    /// Caller holds _gate. Each waiting caller gets false.
    /// </summary>
    private void CancelPendingActions()
    {
        foreach (var action in _actions)
        {
            action.Completion.TrySetResult(false);
        }
        _actions.Clear();
    }

    /// <summary>
    /// Clears the failure history, suspension and backoff. An immediate update is scheduled only if
    /// demand is on.
    /// </summary>
    public void Retry()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _fatalFailures.Clear();
            _suspended = false;
            _retryAfter = DateTimeOffset.MinValue;
            if (_active is not null)
            {
                ScheduleUpdate(DateTimeOffset.UtcNow);
            }
            Signal();
        }
    }

    /// <summary>
    /// Reached through DataContext.State. Null payloads and snapshots arriving without demand are
    /// ignored.
    /// </summary>
    public void Publish(WidgetSnapshot snapshot)
    {
        lock (_gate)
        {
            if (_disposed || _active is null || snapshot.Payload is not { } parsed)
            {
                return;
            }
            // _combined is replaced even when unchanged, but only a real change republishes and,
            // for widgets with data sources, triggers a script update after DataDelay.
            var changed = _combined is not { } current || !JsonElement.DeepEquals(current, parsed);
            _combined = parsed;
            if (changed)
            {
                if (_definition.Data.Count > 0)
                {
                    ScheduleUpdate(DateTimeOffset.UtcNow + DataDelay);
                }
                PublishCombined();
                Signal();
            }
        }
    }

    /// <summary>
    /// One script instance is reused across runs. It is started lazily and disposed after idling,
    /// after any fatal outcome, and when the loop exits.
    /// </summary>
    private async Task RunAsync()
    {
        IScriptInstance? instance = null;
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                Work? work;
                TimeSpan wait;
                var idleClose = false;
                (work, wait, idleClose) = GetWork(instance is not null);
                if (idleClose && instance is not null)
                {
                    // Idle close: the instance is dropped and the loop re-evaluates, then waits
                    // without a worker.
                    await instance.DisposeAsync().ConfigureAwait(false);
                    instance = null;
                    continue;
                }
                if (work is null)
                {
                    // Returns on timeout or Signal. Cancellation of _lifetime throws out to the
                    // outer catch, which ends the loop.
                    await _wake.WaitAsync(wait, _lifetime.Token).ConfigureAwait(false);
                    continue;
                }

                var token = work.Token;
                // Starts empty so the catch blocks can redact even when a failure happens before
                // secrets are read.
                IReadOnlyDictionary<string, string> secrets = new Dictionary<string, string>();
                var fatal = false;
                try
                {
                    if (work.Action?.Invoke is { } hostAction)
                    {
                        // Declarative widget code, not a script: it skips the script scheduler.
                        // A declining call (an update supersedes an action) is a skipped refresh
                        // and must not back the widget off.
                        EnsureAllowed(token);
                        var action = work.Action!;
                        // The host action's own result settles the completion. The finally below
                        // then only attempts a second, ignored TrySetResult, and continue skips
                        // the instance disposal check.
                        action.Completion.TrySetResult(await hostAction(token).ConfigureAwait(false));
                        continue;
                    }

                    // Waiting for a shared slot can be cancelled by this work's token.
                    await Scheduler.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        EnsureAllowed(token);
                        secrets = _secrets.Read(Manifest.Id);
                        instance ??= await _host.StartAsync(_load, token).ConfigureAwait(false);
                        // Secrets reach the script only as a flag per declared key saying whether
                        // a value is stored; the values stay in the callback closure.
                        var invocation = new ScriptInvocation(work.Action is null ? "update" : "action",
                            new
                            {
                                settings = work.Settings,
                                data = work.Data,
                                now = DateTimeOffset.UtcNow,
                                locale = CultureInfo.CurrentUICulture.Name,
                                theme = _theme(),
                                instanceId = _context!.InstanceId,
                                trust = Manifest.FullTrust ? "full" : "sandboxed",
                                secrets = _definition.Secrets.ToDictionary(secret => secret.Key, secret => secrets.ContainsKey(secret.Key)),
                            },
                            work.Action?.Name,
                            work.Action?.Payload);
                        // Every call the script makes during this run goes through CallAsync with
                        // the secrets read for this run.
                        var result = await instance.InvokeAsync(invocation, (op, args, ct) => CallAsync(op, args, secrets, ct), token)
                            .ConfigureAwait(false);
                        // AcceptResult reports whether the instance must be discarded.
                        fatal = AcceptResult(work, result, new(secrets.Values));
                    }
                    finally
                    {
                        Scheduler.Release();
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation of this work's token counts as fatal so the instance is
                    // discarded; no error is recorded.
                    fatal = true;
                }
                catch (ScriptFailure failure)
                {
                    fatal = true;
                    lock (_gate)
                    {
                        if (!token.IsCancellationRequested)
                        {
                            // Errors are not recorded after cancellation. The message is redacted
                            // against this run's secret values.
                            RecordError(new(failure.Code, new ScriptRedactor(secrets.Values).Text(failure.Message)));
                            PublishCombined();
                        }
                    }
                }
                catch (Exception)
                {
                    fatal = true;
                    lock (_gate)
                    {
                        if (!token.IsCancellationRequested)
                        {
                            // Any other exception, including cancellation not caused by this
                            // work's token, is recorded under a fixed code and message.
                            RecordError(new("script.host-error", "O Jaltatec não conseguiu concluir a execução."));
                            PublishCombined();
                        }
                    }
                }
                finally
                {
                    // Guarantees every dequeued action completes; this is ignored when
                    // AcceptResult or the host action already set it.
                    work.Action?.Completion.TrySetResult(false);
                }
                if (fatal && instance is not null)
                {
                    // The next run starts a fresh instance through _host.StartAsync.
                    await instance.DisposeAsync().ConfigureAwait(false);
                    instance = null;
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            if (instance is not null)
            {
                await instance.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns the next work item, or how long to wait and whether an idle instance should close.
    /// When several things are ready, backoff comes before due actions, and due actions come before
    /// due updates.
    /// </summary>
    private (Work? Work, TimeSpan Wait, bool IdleClose) GetWork(bool hasWorker)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (_active is null || !_allowed())
            {
                // Without demand or permission, a live instance waits until _idleSince plus 60 s.
                // For example, if demand went off 20 s ago it waits 40 s; once that time has
                // passed it closes.
                var idle = _idleSince + IdleTimeout - now;
                return hasWorker
                    ? (null, idle > TimeSpan.Zero ? idle : TimeSpan.Zero, idle <= TimeSpan.Zero)
                    : (null, Timeout.InfiniteTimeSpan, false);
            }
            if (_suspended)
            {
                return (null, Timeout.InfiniteTimeSpan, false);
            }
            if (_retryAfter > now)
            {
                return (null, _retryAfter - now, false);
            }

            PendingAction? action = null;
            // Only the front action is timed; MaxValue means the queue is empty.
            var debounce = _actions.Count > 0 ? ActionDebounce - Stopwatch.GetElapsedTime(_actions[0].EnqueuedAt) : TimeSpan.MaxValue;
            if (debounce <= TimeSpan.Zero)
            {
                // Action runs also carry the current settings and data.
                action = _actions[0];
                _actions.RemoveAt(0);
            }
            else if (_nextUpdate <= now || _nextInterval <= now)
            {
                // Both due triggers are consumed by one run, and the interval restarts from now;
                // with a 30-second interval the next periodic run is 30 s after this one begins.
                _nextUpdate = DateTimeOffset.MaxValue;
                _nextInterval = now.AddSeconds(_definition.Script!.IntervalSeconds);
            }
            else
            {
                // Otherwise the wait is the soonest of the interval, the update and the front
                // action's debounce, capped at one day. If nothing is scheduled the loop waits for
                // Signal.
                var due = _nextInterval < _nextUpdate ? _nextInterval : _nextUpdate;
                var delay = due == DateTimeOffset.MaxValue ? TimeSpan.MaxValue : due - now;
                if (debounce < delay)
                {
                    delay = debounce;
                }
                if (delay == TimeSpan.MaxValue)
                {
                    return (null, Timeout.InfiniteTimeSpan, false);
                }
                return (null, delay > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : delay, false);
            }
        var combined = _combined;
        // Settings come from the "settings" property of the combined payload, or from the live
        // settings before any payload has arrived.
        var settings = combined?.TryGetProperty("settings", out var recordedSettings) == true
            ? recordedSettings
            : JsonSerializer.SerializeToElement(_context!.Settings.Values, ScriptProtocol.Json);
        // Data is every other top-level property. Before any payload exists, each declared data
        // source gets a loading placeholder.
        var data = combined?.EnumerateObject().Where(entry => entry.Name != "settings")
            .ToDictionary(entry => entry.Name, entry => entry.Value)
            ?? _definition.Data.ToDictionary(source => source.Key, _ => JsonSerializer.SerializeToElement(new
            {
                status = "loading",
                sampledAt = (DateTimeOffset?)null,
                errorCode = (string?)null,
                value = (object?)null,
            }));
            // The work captures the token of the current demand period, so turning demand off
            // cancels exactly this run.
            return (new(action, settings, data, _active!.Token), TimeSpan.Zero, false);
        }
    }

    /// <summary>
    /// Results are dropped and the instance discarded when the work was cancelled or permission is
    /// gone. Otherwise it returns true only for timeout, memory, limit and protocol error codes.
    /// </summary>
    private bool AcceptResult(Work work, ScriptResult result, ScriptRedactor redactor)
    {
        lock (_gate)
        {
            var token = work.Token;
            if (token.IsCancellationRequested || !_allowed())
            {
                return true;
            }
            foreach (var entry in result.Logs)
            {
                if (_logs.Count == 200)
                {
                    _logs.Dequeue();
                }
                // Redacted first and then cut to 1024 UTF-8 bytes; the oldest line is dropped once
                // 200 are held.
                var line = TrimLog(redactor.Text(entry));
                _logs.Enqueue(line);
                if (_widgetLogs is not null)
                {
                    var separator = entry.IndexOf(' ');
                    // The level comes from the first word of the raw entry. For example, "warn
                    // disk low" is logged as a Warning with message "disk low"; an entry with no
                    // space is Info with the whole line.
                    var level = separator < 0 ? WidgetLogLevel.Info : entry.AsSpan(0, separator) switch
                    {
                        var value when value.SequenceEqual("error") => WidgetLogLevel.Error,
                        var value when value.SequenceEqual("warn") => WidgetLogLevel.Warning,
                        _ => WidgetLogLevel.Info,
                    };
                    var message = separator >= 0 && separator < line.Length
                        ? line[(separator + 1)..] : line;
                    _widgetLogs.Write(new(DateTimeOffset.UtcNow, Manifest.Id, level, "console", message));
                }
            }
            var ok = result.Ok;
            if (!ok)
            {
                var error = result.Error!;
                // The unredacted code is passed separately so backoff and suspension still
                // recognise it.
                RecordError(new(redactor.Text(error.Code), redactor.Text(error.Message),
                    error.Stack is null ? null : redactor.Text(error.Stack)), error.Code);
            }
            else if (result.Value is { } value && (work.Action is null || _load.Ui))
            {
                try
                {
                    ApplyResult(value, work.Action is not null, redactor);
                }
                catch (ScriptFailure invalid)
                {
                    RecordError(new(invalid.Code, redactor.Text(invalid.Message)));
                    ok = false;
                }
            }
            // Actions and script requests get a follow-up update after DataDelay so data reflects
            // the change.
            if (work.Action is not null || result.RequestUpdate)
            {
                ScheduleUpdate(DateTimeOffset.UtcNow + DataDelay);
            }
            PublishCombined();
            work.Action?.Completion.TrySetResult(ok);
            return result.Error?.Code is "script.timeout" or "script.memory" or "script.limit" or "script.protocol";
        }
    }

    private void ApplyResult(JsonElement value, bool isAction, ScriptRedactor redactor)
    {
        // For non-UI scripts the whole returned value becomes the data.
        if (!_load.Ui)
        {
            _lastValue = redactor.Json(value);
            _lastSample = DateTimeOffset.UtcNow;
            _currentError = null;
            return;
        }
        ScriptResultJson.Validate(value, true);
        var hasUi = value.TryGetProperty("ui", out var ui);
        var hasData = value.TryGetProperty("data", out var data);
        // An action returning neither ui nor data leaves the previous state, sample time and error
        // untouched.
        if (isAction && !hasUi && !hasData)
        {
            return;
        }
        JsonElement? recordedUi = hasUi ? redactor.Json(ui) : null;
        WidgetUiTemplate? parsedUi = null;
        if (recordedUi is { } template)
        {
            // Identical UI JSON reuses the already parsed template. When only the popover is
            // unchanged, the previous parsed popover is kept.
            if (_lastUiJson is { } current && JsonElement.DeepEquals(template, current))
            {
                parsedUi = _lastUi;
            }
            else
            {
                parsedUi = WidgetManifestParser.ReadScriptUi(template);
                if (template.TryGetProperty("popover", out var nextPopover) && _lastUiJson is { } previousUi &&
                    previousUi.TryGetProperty("popover", out var previousPopover) &&
                    JsonElement.DeepEquals(nextPopover, previousPopover))
                {
                    parsedUi = parsedUi with { Popover = _lastUi!.Popover };
                }
            }
        }
        // Data absent from the result keeps the previous value, whereas an absent ui clears the
        // template.
        if (hasData)
        {
            _lastValue = redactor.Json(data);
        }
        _lastUi = parsedUi;
        _lastUiJson = recordedUi;
        _lastSample = DateTimeOffset.UtcNow;
        _currentError = null;
    }

    /// <summary>
    /// Caller holds _gate. Every error is logged and becomes current, but codes outside the lists
    /// below cause no backoff.
    /// </summary>
    private void RecordError(ScriptError error, string? originalCode = null)
    {
        _lastError = _currentError = error;
        var now = DateTimeOffset.UtcNow;
        _widgetLogs?.Write(new(now, Manifest.Id, WidgetLogLevel.Error, "script",
            error.Stack is null ? $"{error.Code}: {error.Message}" : $"{error.Code}: {error.Message}\n{error.Stack}"));
        var original = originalCode ?? error.Code;
        if (original == "script.isolation-unavailable")
        {
            // Isolation unavailable suspends at once, with no backoff and no failure count.
            _suspended = true;
            CancelPendingActions();
            return;
        }
        if (original is not ("script.timeout" or "script.crashed" or "script.memory" or "script.load-failed" or
            "script.protocol" or "script.capacity" or "script.limit" or "script.host-error"))
        {
            return;
        }
        // Failures older than five minutes no longer count toward the delay or suspension.
        while (_fatalFailures.TryPeek(out var previous) && now - previous > TimeSpan.FromMinutes(5))
        {
            _fatalFailures.Dequeue();
        }
        var index = Math.Min(_fatalFailures.Count, Backoffs.Length - 1);
        _retryAfter = now + Backoffs[index];
        // Capacity and limit errors back off without counting. The other listed codes are counted:
        // the first gives 5 s, the second 30 s, and the third within five minutes gives 2 min and
        // suspends.
        if (original is "script.timeout" or "script.memory" or "script.load-failed" or "script.crashed" or "script.protocol" or "script.host-error")
        {
            _fatalFailures.Enqueue(now);
            _suspended = _fatalFailures.Count >= 3;
            if (_suspended)
            {
                CancelPendingActions();
            }
        }
        // The update lands when the backoff ends, unless an earlier update is already pending.
        ScheduleUpdate(_retryAfter);
    }

    /// <summary>
    /// Dispatches a script call by operation name. Unknown names fall through to permission.denied,
    /// as do UnauthorizedAccessException and NotSupportedException raised inside any branch.
    /// </summary>
    private async Task<object?> CallAsync(string op, JsonElement args, IReadOnlyDictionary<string, string> secrets, CancellationToken token)
    {
        EnsureAllowed(token);
        try
        {
            if (op is "http.get" or "http.post")
            {
                try
                {
                    return await _http.SendAsync(_definition, op, args, secrets, token).ConfigureAwait(false);
                }
                catch (ScriptFailure invalid)
                {
                    // HTTP failures are logged with their code only, then passed on to the script.
                    _widgetLogs?.Write(new(DateTimeOffset.UtcNow, Manifest.Id, WidgetLogLevel.Warning, op, invalid.Code));
                    throw;
                }
            }
            if (op == "fs.read")
            {
                // Full-trust scripts read without broker authorization; sandboxed ones must be
                // authorized for fs.read.
                return await ScriptFileBridge.ReadAsync(Manifest.FullTrust ? null : _http.Broker.Authorize(Manifest, op), args, token)
                    .ConfigureAwait(false);
            }
            if (op is "fs.list" or "fs.write" or "fs.watch" or "fs.unwatch" or "process.run" or "process.spawn" or
                "process.output" or "process.kill")
            {
                if (_trusted is null)
                {
                    throw new ScriptFailure("trust.required");
                }
                // process.run is the default arm of this switch.
                return op switch
                {
                    "fs.list" => ScriptFileBridge.List(args),
                    "fs.write" => await ScriptFileBridge.WriteAsync(args, token).ConfigureAwait(false),
                    "fs.watch" => _trusted.Watch(args),
                    "fs.unwatch" => _trusted.Unwatch(args),
                    "process.spawn" => _trusted.Spawn(args),
                    "process.output" => _trusted.Output(args),
                    "process.kill" => _trusted.Kill(args),
                    _ => await ScriptProcessBridge.RunAsync(args, token).ConfigureAwait(false),
                };
            }
            if (op is "notify" or "notify.dismiss")
            {
                return Notify(op, args);
            }
            if (op is "storage.get" or "storage.set" or "storage.remove")
            {
                // The key must be a string of 1 to 256 characters. Key, value and returned value
                // are redacted, and the store is given a check for cancellation and permission.
                if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("key", out var keyElement) ||
                    keyElement.ValueKind != JsonValueKind.String || keyElement.GetString() is not { Length: > 0 and <= 256 } key)
                {
                    throw new ScriptFailure("storage.invalid");
                }
                var redactor = new ScriptRedactor(secrets.Values);
                return _storage.Access(Manifest.Id, op, redactor.Text(key),
                    args.TryGetProperty("value", out var value) ? redactor.Json(value) : null,
                    () => !token.IsCancellationRequested && _allowed()) is { } stored
                    ? redactor.Json(stored) : null;
            }
            if (op.StartsWith("system.", StringComparison.Ordinal))
            {
                // Subscribes to the system source named by op, and the subscription is disposed
                // when the call returns.
                await using var subscription = await _context!.Data.SubscribeAsync(new(op, 1, null), token).ConfigureAwait(false);
                if (subscription.Current.Status == WidgetStatus.Loading)
                {
                    var sampled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    void OnChanged()
                    {
                        if (subscription.Current.Status != WidgetStatus.Loading)
                        {
                            sampled.TrySetResult();
                        }
                    }
                    subscription.Changed += OnChanged;
                    try
                    {
                        // Checked once after attaching, in case loading finished before the
                        // handler was attached. Waiting is bounded at three seconds, after which
                        // the snapshot is returned as it stands.
                        OnChanged();
                        await sampled.Task.WaitAsync(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        // The widget handles loading; the bridge does not block the script indefinitely.
                    }
                    finally
                    {
                        subscription.Changed -= OnChanged;
                    }
                }
                var snapshot = subscription.Current;
                var status = snapshot.Status.ToString().ToLowerInvariant();
                var redactor = new ScriptRedactor(secrets.Values);
                // Same shape as the loading placeholders in GetWork, with the payload redacted.
                return new
                {
                    status,
                    sampledAt = snapshot.SampledAtUtc,
                    errorCode = snapshot.ErrorCode,
                    value = snapshot.Payload is { } payload ? (JsonElement?)redactor.Json(payload) : null,
                };
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or NotSupportedException)
        {
            throw new ScriptFailure("permission.denied");
        }
        throw new ScriptFailure("permission.denied");
    }

    /// <summary>
    /// Capability authorization happens before anything else. Without a notification service every
    /// call is denied.
    /// </summary>
    private object Notify(string operation, JsonElement arguments)
    {
        _http.Broker.Authorize(Manifest, NotificationCapability);
        if (_notifications is null)
        {
            throw new ScriptFailure("permission.denied");
        }
        if (operation == "notify.dismiss")
        {
            if (arguments.ValueKind != JsonValueKind.Object ||
                !arguments.TryGetProperty("id", out var key) || key.ValueKind != JsonValueKind.String ||
                key.GetString() is not { Length: > 0 } id)
            {
                // Dismissal needs the non-empty id that was used when notifying.
                throw new ScriptFailure("notification.invalid", "dismissNotification expects the id used in notify.");
            }
            return new { retracted = _notifications.Retract(Manifest.Id, id) };
        }
        NotificationRequest request;
        try
        {
            request = NotificationRequestParser.FromScript(Manifest.Id, Manifest.Name, arguments);
        }
        catch (ArgumentException invalid)
        {
            throw new ScriptFailure("notification.invalid", invalid.Message);
        }
        var result = _notifications.Post(request);
        _widgetLogs?.Write(new(DateTimeOffset.UtcNow, Manifest.Id, WidgetLogLevel.Info, "notify", $"{result}: {request.Title}"));
        if (result == NotificationPostStatus.RateLimited)
        {
            _widgetLogs?.Write(new(DateTimeOffset.UtcNow, Manifest.Id, WidgetLogLevel.Warning, "notify",
                "notification.rate-limited: more than 5 notifications in a minute."));
        }
        // Reports the post status in lower case, with rate limiting reported as "rate-limited".
        return new { result = result == NotificationPostStatus.RateLimited ? "rate-limited" : result.ToString().ToLowerInvariant() };
    }

    private void EnsureAllowed(CancellationToken token)
    {
        // Cancellation is checked first so a cancelled run surfaces as cancellation rather than a
        // permission error.
        token.ThrowIfCancellationRequested();
        if (!_allowed())
        {
            throw new ScriptFailure("permission.denied");
        }
    }

    private void ScheduleUpdate(DateTimeOffset time)
    {
        // Only moves the update earlier. With one pending at now+250 ms, a request for now+5 s is
        // ignored.
        if (time < _nextUpdate)
        {
            _nextUpdate = time;
        }
    }

    private void Signal()
    {
        // Releasing at the maximum count would throw SemaphoreFullException; callers hold _gate
        // when signalling.
        if (_wake.CurrentCount == 0)
        {
            _wake.Release();
        }
    }

    /// <summary>
    /// EnqueuedAt is a Stopwatch timestamp used for debouncing. Host actions carry Invoke and no
    /// Name or Payload.
    /// </summary>
    private sealed record PendingAction(string Control, string? Name, JsonElement? Payload, Func<CancellationToken, Task<bool>>? Invoke, long EnqueuedAt, TaskCompletionSource<bool> Completion);
    /// <summary>
    /// Inputs copied under the lock so RunAsync can execute outside it.
    /// </summary>
    private sealed record Work(PendingAction? Action, JsonElement Settings,
        IReadOnlyDictionary<string, JsonElement> Data, CancellationToken Token);

    /// <summary>
    /// Forwards everything to the host context except State, which is redirected to this widget.
    /// </summary>
    private sealed class DataContext(IWidgetContext source, IWidgetStateSink sink) : IWidgetContext
    {
        public string InstanceId => source.InstanceId;
        public WidgetSettingsSnapshot Settings => source.Settings;
        public IWidgetDataClient Data => source.Data;
        public IWidgetStateSink State => sink;
    }

    /// <summary>
    /// Caller holds _gate because the buffer is shared. Every top-level property of the combined
    /// payload is copied, then a "script" object is appended whose status is error, loading if
    /// nothing has been sampled yet, or ok.
    /// </summary>
    private void PublishCombined()
    {
        _publishBuffer.Clear();
        using (var writer = new Utf8JsonWriter(_publishBuffer))
        {
            writer.WriteStartObject();
            if (_combined is { } combined)
            {
                foreach (var entry in combined.EnumerateObject())
                {
                    entry.WriteTo(writer);
                }
            }
            writer.WriteStartObject("script");
            writer.WriteString("status", _currentError is not null ? "error" : _lastSample is null ? "loading" : "ok");
            writer.WriteString("errorCode", _currentError?.Code);
            if (_lastSample is { } sample)
            {
                writer.WriteString("sampledAt", sample);
            }
            else
            {
                writer.WriteNull("sampledAt");
            }
            writer.WritePropertyName("value");
            if (_lastValue is { } value)
            {
                value.WriteTo(writer);
            }
            else
            {
                writer.WriteNullValue();
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        using var payload = JsonDocument.Parse(_publishBuffer.WrittenMemory);
        // Cloned because the parsed document is disposed when this method returns.
        _context?.State.Publish(new ScriptWidgetSnapshot(payload.RootElement.Clone(), _lastSample, _currentError?.Code, _lastUi));
    }

    /// <summary>
    /// Cuts at 1024 UTF-8 bytes without splitting a rune; for example, 600 two-byte characters keep
    /// 512.
    /// </summary>
    private static string TrimLog(string value)
    {
        var utf8 = 0;
        var length = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            utf8 += rune.Utf8SequenceLength;
            if (utf8 > 1024)
            {
                break;
            }
            length += rune.Utf16SequenceLength;
        }
        return value[..length];
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Repeated calls return immediately. Cancelling _lifetime stops the loop and, through
            // the linked token, any in-flight work.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _lifetime.Cancel();
            _active?.Dispose();
            _active = null;
            CancelPendingActions();
        }
        _trusted?.Dispose();
        await _declarative.DisposeAsync().ConfigureAwait(false);
        if (_runner is not null)
        {
            // The runner is awaited before _wake and _lifetime are disposed, because the loop
            // still uses both.
            await _runner.ConfigureAwait(false);
        }
        _wake.Dispose();
        _lifetime.Dispose();
    }
}
