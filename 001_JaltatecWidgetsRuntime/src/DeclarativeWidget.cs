using System.Text.Json;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// Runs a package's declared data sources and publishes one combined object the templates bind
/// to: <c>{"settings": {…}, "&lt;key&gt;": {"status", "sampledAt", "errorCode", "value"}, …}</c>.
/// With demand the sources are subscribed (their parameters interpolated against the settings);
/// without demand they are released. Changes are published after <c>dataDelay</c>, so a burst of
/// updates renders once.
/// </summary>
public sealed class DeclarativeWidget : IWidget
{
    private readonly DeclarativeWidgetManifest _definition;
    private readonly TimeSpan _dataDelay;
    private readonly IWidgetLogStore? _logs;
    /// <summary>
    /// Serializes SetDemandAsync and DisposeAsync across their awaits, so subscribing and closing
    /// never interleave. A lock could not be held over an await.
    /// </summary>
    private readonly SemaphoreSlim _demandGate = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// PublishNow takes this before _gate, and nothing takes it while holding _gate, so the two
    /// locks always nest in one order. It keeps whole snapshots from being built and published
    /// concurrently.
    /// </summary>
    private readonly object _publishGate = new();
    private readonly Dictionary<string, IWidgetDataSubscription> _subscriptions = new(StringComparer.Ordinal);
    /// <summary>Sources that could not be subscribed, with the code shown in their envelope.</summary>
    private readonly Dictionary<string, string> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// The last envelope published per source. A source subscribed again after a pause shows it as
    /// stale until its first new sample, instead of falling back to loading.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _lastEnvelopes = new(StringComparer.Ordinal);
    private readonly Timer _publishTimer;
    private IWidgetContext? _context;
    private bool _publishPending;
    private bool _open;
    private bool _disposed;

    public DeclarativeWidget(DeclarativeWidgetManifest definition, TimeSpan dataDelay, IWidgetLogStore? logs)
    {
        _definition = definition;
        _dataDelay = dataDelay;
        _logs = logs;
        // Created disarmed; only SchedulePublish arms it, once per burst.
        _publishTimer = new Timer(_ => OnPublishTimer(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public WidgetManifest Manifest => _definition.Manifest;

    public ValueTask InitializeAsync(IWidgetContext context, CancellationToken cancellationToken)
    {
        _context = context;
        // The first render gets the settings and a loading envelope per source at once.
        PublishNow();
        return ValueTask.CompletedTask;
    }

    public async ValueTask SetDemandAsync(WidgetDemand demand, CancellationToken cancellationToken)
    {
        await _demandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Demand that arrives before InitializeAsync or after disposal is ignored.
            if (_disposed || _context is not { } context)
            {
                return;
            }
            if (demand == WidgetDemand.Off)
            {
                await CloseAsync().ConfigureAwait(false);
                return;
            }
            // A second On while open changes nothing. Parameters are interpolated only below, so
            // they keep the settings this open started with.
            if (_open)
            {
                return;
            }
            _open = true;
            var settings = JsonSerializer.SerializeToElement(context.Settings.Values);
            foreach (var source in _definition.Data)
            {
                var missing = new List<string>();
                var parameters = BindingResolver.InterpolateParameters(source.Parameters, settings, missing.Add);
                // A path used several times in the parameters is warned about once.
                foreach (var path in missing.Distinct())
                {
                    Log(WidgetLogLevel.Warning, $"Os parâmetros de \"{source.Key}\" usam {{{path}}}, que não tem valor.");
                }
                try
                {
                    var subscription = await context.Data.SubscribeAsync(
                        new WidgetDataQuery(source.Capability, source.SchemaVersion, parameters), cancellationToken).ConfigureAwait(false);
                    subscription.Changed += SchedulePublish;
                    lock (_gate)
                    {
                        _subscriptions[source.Key] = subscription;
                        // A source that failed on an earlier open and subscribes now loses its
                        // failure code.
                        _failures.Remove(source.Key);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Releases the sources already subscribed in this pass and clears _open before
                    // the cancellation propagates.
                    await CloseAsync().ConfigureAwait(false);
                    throw;
                }
                catch (Exception exception)
                {
                    // Any failure other than caller cancellation marks only this source, and the
                    // loop goes on. ArgumentException also catches subclasses such as
                    // ArgumentNullException.
                    var code = exception switch
                    {
                        UnauthorizedAccessException => "permission.denied",
                        NotSupportedException => "data.unsupported",
                        ArgumentException => "data.invalid-params",
                        _ => "data.unavailable",
                    };
                    lock (_gate)
                    {
                        _failures[source.Key] = code;
                    }
                    Log(WidgetLogLevel.Error, $"Não foi possível assinar \"{source.Key}\" ({source.Capability}): {code}: {exception.Message}");
                }
            }
            // One publish after every source has been tried, rather than one per source.
            PublishNow();
        }
        finally
        {
            _demandGate.Release();
        }
    }

    private async Task CloseAsync()
    {
        IWidgetDataSubscription[] open;
        lock (_gate)
        {
            // _lastEnvelopes is kept, so a source that is reopened later shows its last value as
            // stale.
            _open = false;
            open = [.. _subscriptions.Values];
            _subscriptions.Clear();
            _failures.Clear();
        }
        foreach (var subscription in open)
        {
            // Unhooked before disposal. Disposal runs outside _gate, so no await happens under the
            // lock.
            subscription.Changed -= SchedulePublish;
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void SchedulePublish()
    {
        lock (_gate)
        {
            // The delay counts from the first change of a burst and is never extended. With
            // dataDelay 200 ms, changes at 0, 50 and 150 ms publish once, at 200 ms.
            if (_disposed || _publishPending)
            {
                return;
            }
            _publishPending = true;
            _publishTimer.Change(_dataDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnPublishTimer()
    {
        lock (_gate)
        {
            // Cleared before publishing, so a change that arrives during PublishNow arms the timer
            // again instead of being lost.
            _publishPending = false;
            if (_disposed)
            {
                return;
            }
        }
        // A timer thread must not end the process because of one faulty consumer.
        try
        {
            PublishNow();
        }
        catch (Exception exception)
        {
            Log(WidgetLogLevel.Error, "Falha ao publicar os dados: " + exception.Message);
        }
    }

    /// <summary>Builds the combined object from the current state of every source and publishes it.</summary>
    private void PublishNow()
    {
        lock (_publishGate)
        {
            if (_context is not { } context)
            {
                return;
            }
            // Ready unless some envelope is stale or unavailable; any other status, such as
            // loading, leaves it Ready.
            var status = WidgetStatus.Ready;
            DateTimeOffset? sampledAt = null;
            var buffer = new System.Buffers.ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WritePropertyName(BindingResolver.SettingsKey);
                JsonSerializer.Serialize(writer, context.Settings.Values);
                lock (_gate)
                {
                    foreach (var source in _definition.Data)
                    {
                        var envelope = Envelope(source.Key);
                        var envelopeStatus = envelope.GetProperty("status").GetString();
                        if (envelopeStatus is "stale" or "unavailable")
                        {
                            status = WidgetStatus.Stale;
                        }
                        // The snapshot carries the newest sample time across all sources, or the
                        // publish time when none has one.
                        if (envelope.GetProperty("sampledAt").ValueKind == JsonValueKind.String
                            && envelope.GetProperty("sampledAt").TryGetDateTimeOffset(out var sampled)
                            && (sampledAt is null || sampled > sampledAt))
                        {
                            sampledAt = sampled;
                        }
                        writer.WritePropertyName(source.Key);
                        envelope.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }
            // Cloned so the element outlives the disposed document.
            using var document = JsonDocument.Parse(buffer.WrittenMemory);
            context.State.Publish(new WidgetSnapshot(status, document.RootElement.Clone(), sampledAt ?? DateTimeOffset.UtcNow));
        }
    }

    /// <summary>Runs under <see cref="_gate"/>.</summary>
    private JsonElement Envelope(string key)
    {
        JsonElement envelope;
        if (_failures.TryGetValue(key, out var failure))
        {
            envelope = Write("unavailable", null, failure, null);
        }
        else if (_subscriptions.TryGetValue(key, out var subscription))
        {
            var snapshot = subscription.Current;
            // Returned without being stored, so _lastEnvelopes keeps the last real sample until a
            // new one arrives. A remembered failure has a null value and so never turns into
            // stale.
            if (snapshot.Status == WidgetStatus.Loading && _lastEnvelopes.TryGetValue(key, out var previous)
                && previous.GetProperty("value").ValueKind != JsonValueKind.Null)
            {
                return Write("stale", previous.GetProperty("sampledAt"), null, previous.GetProperty("value"));
            }
            envelope = Write(snapshot.Status.ToString().ToLowerInvariant(),
                snapshot.SampledAtUtc is { } at ? JsonSerializer.SerializeToElement(at) : null,
                snapshot.ErrorCode,
                snapshot.Payload);
        }
        else
        {
            // This branch covers a source that is neither subscribed nor failed, as after
            // CloseAsync or before the first open. It returns the remembered envelope, else
            // loading, and stores neither.
            return _lastEnvelopes.TryGetValue(key, out var previous) ? previous : Write("loading", null, null, null);
        }
        // Only failure envelopes and live subscription envelopes are remembered.
        _lastEnvelopes[key] = envelope;
        return envelope;
    }

    private static JsonElement Write(string status, JsonElement? sampledAt, string? errorCode, JsonElement? value)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("status", status);
            writer.WritePropertyName("sampledAt");
            // A default (Undefined) element counts as absent and is written as null.
            if (sampledAt is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } at) at.WriteTo(writer);
            else writer.WriteNullValue();
            if (errorCode is null) writer.WriteNull("errorCode");
            else writer.WriteString("errorCode", errorCode);
            writer.WritePropertyName("value");
            if (value is { ValueKind: not JsonValueKind.Undefined } payload) payload.WriteTo(writer);
            else writer.WriteNullValue();
            writer.WriteEndObject();
        }
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    private void Log(WidgetLogLevel level, string message)
        => _logs?.Write(new WidgetLogEntry(DateTimeOffset.UtcNow, Manifest.Id, level, "data", message));

    public async ValueTask DisposeAsync()
    {
        // No token here: disposal waits for an in-flight SetDemandAsync to finish.
        await _demandGate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                // Set under _gate so SchedulePublish stops arming the timer before the timer is
                // disposed; OnPublishTimer checks it too.
                _disposed = true;
            }
            // Timer disposal completes after any running callback, so no publish overlaps the
            // closing of the sources.
            await _publishTimer.DisposeAsync().ConfigureAwait(false);
            await CloseAsync().ConfigureAwait(false);
        }
        finally
        {
            _demandGate.Release();
        }
    }
}
