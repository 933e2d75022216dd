/*
 * Holds a widget's status, timestamp, error code and sequence number, plus a payload. The payload
 * is either a JsonElement given up front or a typed value that is serialized to JSON only on the
 * first read of Payload. Ready serializes at once, ReadyDeferred defers, Unavailable carries an
 * error code, and Loading is one shared instance. Equality and printing are customized so that
 * comparing or printing does not always force deferred serialization.
 */
using System.Text;
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

public partial record WidgetSnapshot(
    WidgetStatus Status,
    JsonElement? Payload = null,
    DateTimeOffset? SampledAtUtc = null,
    string? ErrorCode = null)
{
    /// <summary>
    /// Set only by the private constructor, and cleared whenever Payload is assigned, for example
    /// by a with-expression.
    /// </summary>
    private readonly DeferredPayload? _deferred;

    public JsonElement? Payload
    {
        // An explicit element wins. Otherwise the deferred value is serialized on demand, and the
        // result is null when neither exists.
        get => field ?? _deferred?.GetElement();
        init { field = value; _deferred = null; }
    } = Payload;

    public long Sequence { get; init; }

    /// <summary>
    /// Passes a null payload so the getter falls through to the deferred value.
    /// </summary>
    private WidgetSnapshot(DeferredPayload deferred, DateTimeOffset sampledAtUtc)
        : this(WidgetStatus.Ready, null, sampledAtUtc) => _deferred = deferred;

    public static WidgetSnapshot Ready<T>(T payload, DateTimeOffset sampledAtUtc,
        JsonSerializerOptions? options = null) =>
        new(WidgetStatus.Ready, JsonSerializer.SerializeToElement(payload,
            options ?? WidgetJson.Options), sampledAtUtc);

    /// <summary>
    /// Typed data with JSON serialization deferred until the payload is first read as JSON.
    /// </summary>
    public static WidgetSnapshot ReadyDeferred<T>(T payload, DateTimeOffset sampledAtUtc,
        JsonSerializerOptions? options = null) =>
        new(new DeferredPayload(payload, typeof(T), options ?? WidgetJson.Options), sampledAtUtc);

    public static WidgetSnapshot Unavailable(string errorCode) => new(
        WidgetStatus.Unavailable, ErrorCode: errorCode);

    public static WidgetSnapshot Loading { get; } = new(WidgetStatus.Loading);

    /// <summary>Returns a deferred typed payload without any JSON serialization.</summary>
    public bool TryGetTypedPayload<T>(out T value)
    {
        // True only for deferred snapshots whose stored value is a T. Eagerly serialized snapshots
        // always return false.
        if (_deferred?.Value is T typed) { value = typed; return true; }
        value = default!;
        return false;
    }

    public T? ReadPayload<T>(JsonSerializerOptions? options = null)
    {
        // Caller-supplied options skip the typed shortcut, so the result comes from a JSON round
        // trip using those options.
        if (options is null && TryGetTypedPayload<T>(out var value)) return value;
        return Payload is { } element ?
            JsonSerializer.Deserialize<T>(element, options ?? WidgetJson.Options) :
            default;
    }

    /// <summary>
    /// Sharing the same deferred instance counts as equal without serializing. Otherwise Payload is
    /// compared, which serializes any deferred side.
    /// </summary>
    public virtual bool Equals(WidgetSnapshot? other) =>
        ReferenceEquals(this, other) ||
        other is not null && EqualityContract == other.EqualityContract &&
        Status == other.Status && SampledAtUtc == other.SampledAtUtc &&
        ErrorCode == other.ErrorCode && Sequence == other.Sequence &&
        (_deferred is not null && ReferenceEquals(_deferred, other._deferred) ||
            Nullable.Equals(Payload, other.Payload));

    /// <summary>
    /// Reading Payload here forces serialization of a deferred payload.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Status, Payload, SampledAtUtc, ErrorCode, Sequence);

    protected virtual bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Status = ").Append(Status).Append(", Payload = ");
        // Prints a placeholder until serialization has happened, so ToString does not trigger it.
        if (_deferred is { HasElement: false }) builder.Append("<deferred>");
        else builder.Append(Payload);
        builder.Append(", SampledAtUtc = ").Append(SampledAtUtc).Append(", ErrorCode = ")
            .Append(ErrorCode).Append(", Sequence = ").Append(Sequence);
        return true;
    }

    private sealed class DeferredPayload(
        object? value, Type payloadType, JsonSerializerOptions options)
    {
        private JsonElement _element;
        private bool _hasElement;
        public object? Value { get; } = value;
        public bool HasElement => Volatile.Read(ref _hasElement);

        public JsonElement GetElement()
        {
            // The volatile read is the lock-free fast path, and the flag is rechecked under the
            // lock. The flag is written after the element, so a reader that sees true also sees
            // the element.
            if (!HasElement)
                lock (this)
                    if (!_hasElement)
                    {
                        _element = JsonSerializer.SerializeToElement(Value, payloadType, options);
                        Volatile.Write(ref _hasElement, true);
                    }
            return _element;
        }
    }
}

public static class WidgetJson
{
    /// <summary>
    /// Shared default options, used when callers pass none.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
