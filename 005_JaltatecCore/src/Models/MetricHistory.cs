/*
 * Keeps a bounded rolling window of samples and publishes it as an immutable list that compares by
 * value. MetricHistory writes each sample into a circular buffer, then copies it oldest-first into
 * a fresh MetricSeries. When the contents are unchanged it reuses the previous snapshot, so
 * callers comparing by reference or by value see no spurious change. MetricSeries serializes as a
 * plain JSON array through the converter factory, which has a direct path for int elements and a
 * generic path that defers to the options' element converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltatec.Core.Models;

[JsonConverter(typeof(MetricSeriesJsonConverterFactory))]
public sealed class MetricSeries<T> :
    IReadOnlyList<T>,
    IEquatable<MetricSeries<T>>
{
    public static MetricSeries<T> Empty { get; } = new([]);

    private readonly T[] _values;

    public MetricSeries(IEnumerable<T> values)
        : this(values.ToArray())
    {
    }

    /// <summary>
    /// Stores the array without copying, so the caller must not modify it afterwards; the public
    /// constructor copies through ToArray first.
    /// </summary>
    internal MetricSeries(T[] ownedValues)
    {
        _values = ownedValues;
    }

    public int Count => _values.Length;
    public T this[int index] => _values[index];

    public bool Equals(MetricSeries<T>? other) => ReferenceEquals(this, other) ||
        (other is not null && _values.AsSpan().SequenceEqual(other._values));

    public override bool Equals(object? obj) => obj is MetricSeries<T> other && Equals(other);

    /// <summary>
    /// Mixes every element in order, which keeps the hash consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var value in _values)
            hash.Add(value);

        return hash.ToHashCode();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_values).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Fixed-capacity sample ring that owns an immutable snapshot for readers.
/// </summary>
public sealed class MetricHistory<T>
    where T : struct, IEquatable<T>
{
    private readonly T[] _values;
    private int _next, _count;
    private MetricSeries<T> _snapshot;

    public MetricHistory(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        _values = new T[capacity];
        _snapshot = MetricSeries<T>.Empty;
    }

    public MetricSeries<T> Add(T value)
    {
        _values[_next] = value;
        _next = (_next + 1) % _values.Length;
        _count = Math.Min(_count + 1, _values.Length);

        // With capacity 4 after 6 adds, _next is 2 and _count is 4, so oldest is 2: tail covers
        // indices 2..3 and head covers 0..1, giving oldest-to-newest order.
        var oldest = (_next + _values.Length - _count) % _values.Length;
        var tail = _values.AsSpan(oldest, Math.Min(_count, _values.Length - oldest));
        var head = _values.AsSpan(0, _count - tail.Length);
        // When the length and every element match, the previously returned series is handed back
        // and no array is allocated; a full buffer receiving the same sample repeatedly is one
        // such case.
        if (_snapshot.Count == _count && MatchesSnapshot(tail, head))
            return _snapshot;

        // Builds a new array owned by the new series, so earlier snapshots never change.
        var next = new T[_count];
        tail.CopyTo(next);
        head.CopyTo(next.AsSpan(tail.Length));
        return _snapshot = new(next);
    }

    /// <summary>
    /// Walks the logical oldest-first order across the two spans and compares each element with the
    /// cached snapshot through IEquatable.
    /// </summary>
    private bool MatchesSnapshot(ReadOnlySpan<T> tail, ReadOnlySpan<T> head)
    {
        for (var i = 0; i < _count; i++)
        {
            var value = i < tail.Length ? tail[i] : head[i - tail.Length];
            if (!value.Equals(_snapshot[i]))
                return false;
        }

        return true;
    }
}

public sealed class MetricSeriesJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType &&
        typeToConvert.GetGenericTypeDefinition() == typeof(MetricSeries<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var arguments = typeToConvert.GetGenericArguments();
        // int series get a dedicated converter; any other element type builds Converter<T> through
        // reflection, passing the options to its constructor.
        return arguments[0] == typeof(int)
            ? new Int32MetricSeriesConverter()
            : (JsonConverter)Activator.CreateInstance(
                typeof(Converter<>).MakeGenericType(arguments),
                options)!;
    }

    private sealed class Int32MetricSeriesConverter : JsonConverter<MetricSeries<int>>
    {
        public override MetricSeries<int> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            var values = JsonSerializer.Deserialize<int[]>(ref reader, options);
            // A null JSON value and an empty array both map to the shared Empty instance.
            return values is { Length: > 0 } ? new(values) : MetricSeries<int>.Empty;
        }

        public override void Write(
            Utf8JsonWriter writer,
            MetricSeries<int> value,
            JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            for (var index = 0; index < value.Count; index++)
                writer.WriteNumberValue(value[index]);
            writer.WriteEndArray();
        }
    }

    private sealed class Converter<T>(JsonSerializerOptions options) : JsonConverter<MetricSeries<T>>
    {
        /// <summary>
        /// Resolved once per converter from the options it was created with.
        /// </summary>
        private readonly JsonConverter<T> _elementConverter =
            (JsonConverter<T>)options.GetConverter(typeof(T));

        public override MetricSeries<T> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            var values = JsonSerializer.Deserialize<T[]>(ref reader, options);
            return values is { Length: > 0 } ? new(values) : MetricSeries<T>.Empty;
        }

        public override void Write(
            Utf8JsonWriter writer,
            MetricSeries<T> value,
            JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            for (var index = 0; index < value.Count; index++)
            {
                var element = value[index];
                // Null elements are written as JSON null unless the element converter handles
                // nulls itself.
                if (element is null && !_elementConverter.HandleNull)
                    writer.WriteNullValue();
                else
                    _elementConverter.Write(writer, element, options);
            }
            writer.WriteEndArray();
        }
    }
}
