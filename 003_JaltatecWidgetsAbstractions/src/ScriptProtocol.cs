/*
 * Exchanges JSON messages over a pair of streams as newline-terminated UTF-8 frames, each of which
 * must be a JSON object with a string "type". A message larger than one frame is split into base64
 * "chunk" frames, but only for the four types CanChunk accepts, and ReadAsync reassembles those
 * frames before returning the message. A semaphore serializes writes. Reads share a buffer and
 * cursor with no locking, so only one read should run at a time. The constructor flag picks
 * synchronous or asynchronous stream calls.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

public sealed class ScriptProtocol
{
    /// <summary>
    /// Limit per frame, excluding the newline. A full 180 KiB chunk is 184320 bytes, which becomes
    /// 245760 base64 characters, leaving 16384 bytes of the 262144 for the envelope.
    /// </summary>
    public const int MaxFrameBytes = 256 * 1024;
    /// <summary>
    /// Caps both a serialized outgoing message and the running total of reassembled chunks.
    /// </summary>
    private const int MaxMessageBytes = 4 * 1024 * 1024;
    private static readonly byte[] Newline = [10];
    // Keeps every base64 JSON chunk within the same visible bound as ordinary frames.
    private const int ChunkBytes = 180 * 1024;

    /// <summary>
    /// Web defaults plus relaxed escaping, so characters such as non-ASCII text are written
    /// unescaped.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly Stream _input;
    private readonly Stream _output;
    private readonly bool _useSynchronousIo;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Bytes from _cursor up to _end are read but not yet consumed. They persist across calls, so
    /// data after one newline feeds the next frame.
    /// </summary>
    private readonly byte[] _readBuffer = new byte[8 * 1024];
    private int _cursor, _end;

    public ScriptProtocol(Stream input, Stream output, bool useSynchronousIo)
    {
        _input = input; _output = output; _useSynchronousIo = useSynchronousIo;
    }
    public ScriptProtocol(Stream input, Stream output) : this(input, output, false) { }

    /// <summary>
    /// Returns null only when input ends cleanly before any frame. Throws ScriptFailure when input
    /// ends inside a chunk sequence or when a frame is malformed.
    /// </summary>
    public async Task<JsonElement?> ReadAsync(CancellationToken token = default)
    {
        using MemoryStream fragments = new();
        do
        {
            byte[]? frame = await ReadFrameAsync(token).ConfigureAwait(false);
            if (frame is null)
                return fragments.Length == 0 ? null : throw ProtocolFailure();
            JsonElement message = Parse(frame);
            // A non-chunk frame is returned directly, but only when no chunks are pending. If one
            // arrives mid-sequence, it is an error.
            if (message.GetProperty("type").GetString() != "chunk")
                return fragments.Length == 0 ? message : throw ProtocolFailure();
            // Each chunk needs non-empty base64 data of at most ChunkBytes, a total still within
            // MaxMessageBytes, and a boolean "more".
            if (!message.TryGetProperty("data", out JsonElement data) ||
                data.ValueKind != JsonValueKind.String ||
                !data.TryGetBytesFromBase64(out byte[]? decoded) ||
                decoded.Length == 0 || decoded.Length > ChunkBytes ||
                fragments.Length + decoded.Length > MaxMessageBytes ||
                !message.TryGetProperty("more", out JsonElement more) ||
                more.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw ProtocolFailure();
            fragments.Write(decoded);
            if (!more.GetBoolean()) break;
        } while (true);
        // The reassembled type must be chunkable. "chunk" is not on that list, so chunk frames
        // cannot be nested.
        JsonElement complete = Parse(fragments.ToArray());
        return CanChunk(complete.GetProperty("type").GetString()) ? complete : throw ProtocolFailure();
    }

    public async Task WriteAsync(object message, CancellationToken token = default)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // && binds tighter than ||, so this rejects anything over 4 MiB, or anything over one
        // frame whose type cannot be chunked. Only these oversized messages get parsed, and the
        // check runs before the gate so nothing is written on failure.
        if (bytes.Length > MaxMessageBytes || bytes.Length > MaxFrameBytes &&
            !CanChunk(Parse(bytes).GetProperty("type").GetString())) throw ProtocolFailure();
        // Holding the gate across the loop keeps one message's chunks contiguous, even when other
        // writers are waiting.
        await _writeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (bytes.Length <= MaxFrameBytes)
            { await WriteFrameAsync(bytes, token).ConfigureAwait(false); return; }
            // A 409600-byte message yields chunks at offsets 0, 184320 and 368640, of 184320,
            // 184320 and 40960 bytes, with more true, true and false.
            for (int offset = 0; offset < bytes.Length; offset += ChunkBytes)
            {
                int count = Math.Min(ChunkBytes, bytes.Length - offset);
                var envelope = new { type = "chunk", data = Convert.ToBase64String(
                    bytes, offset, count), more = offset + count < bytes.Length };
                await WriteFrameAsync(JsonSerializer.SerializeToUtf8Bytes(envelope, Json), token)
                    .ConfigureAwait(false);
            }
        }
        finally { _writeGate.Release(); }
    }

    private async Task WriteFrameAsync(byte[] bytes, CancellationToken token)
    {
        // On the synchronous path, cancellation is checked only once, before writing.
        if (_useSynchronousIo)
        {
            token.ThrowIfCancellationRequested(); _output.Write(bytes); _output.Write(Newline);
            _output.Flush(); return;
        }
        await _output.WriteAsync(bytes, token).ConfigureAwait(false);
        await _output.WriteAsync(Newline, token).ConfigureAwait(false);
        await _output.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns one line without its newline. Returns null at end of input with nothing buffered. A
    /// partial line at end of input is an error.
    /// </summary>
    private async Task<byte[]?> ReadFrameAsync(CancellationToken token)
    {
        using MemoryStream line = new();
        while (true)
        {
            if (_cursor == _end)
            {
                _cursor = 0; token.ThrowIfCancellationRequested();
                _end = _useSynchronousIo ? _input.Read(_readBuffer) :
                    await _input.ReadAsync(_readBuffer, token).ConfigureAwait(false);
                if (_end == 0)
                    return line.Length == 0 ? null : throw ProtocolFailure();
            }
            int newline = Array.IndexOf(_readBuffer, (byte)'\n', _cursor, _end - _cursor);
            int count = (newline < 0 ? _end : newline) - _cursor;
            // The size is checked before copying, so a line that grows past MaxFrameBytes without
            // a newline fails even across several buffer fills.
            if (line.Length + count > MaxFrameBytes) throw ProtocolFailure();
            line.Write(_readBuffer, _cursor, count); _cursor += count;
            // Steps past the newline so the next call starts on the following frame.
            if (newline >= 0) { _cursor++; return line.ToArray(); }
        }
    }

    private static JsonElement Parse(byte[] bytes)
    {
        try
        {
            // A strict UTF-8 decoder throws on invalid bytes. The count itself is discarded.
            new UTF8Encoding(false, true).GetCharCount(bytes);
            using JsonDocument doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowDuplicateProperties = false });
            var root = doc.RootElement;
            // Clone is needed because the document is disposed on return. The ScriptFailure thrown
            // here passes through, since the catch filter only matches JSON and decoding errors.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var kind) ||
                kind.ValueKind != JsonValueKind.String) throw ProtocolFailure(); return root.Clone();
        }
        catch (Exception exception) when (exception is JsonException or System.Text.DecoderFallbackException)
        { throw new ScriptFailure("script.protocol", cause: exception); }
    }

    private static ScriptFailure ProtocolFailure() => new("script.protocol");
    private static bool CanChunk(string? type) => type is "load" or "invoke" or "reply" or "result";
}
