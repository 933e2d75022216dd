using System.Text;
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;
using Xunit;

namespace Jaltatec.Tests.WidgetHost;

public sealed class ScriptProtocolTests
{
    static ScriptProtocol Reading(string text) =>
        new(new MemoryStream(Encoding.UTF8.GetBytes(text)), Stream.Null);

    static string Code(Func<Task> read) =>
        Assert.ThrowsAsync<ScriptFailure>(read).GetAwaiter().GetResult().Code;

    [Fact]
    public async Task ReadsOneObjectPerLineAndEndsAtEof()
    {
        var protocol = Reading("{\"type\":\"load\",\"n\":1}\n{\"type\":\"shutdown\"}\n");
        Assert.Equal(1, (await protocol.ReadAsync())!.Value.GetProperty("n").GetInt32());
        Assert.Equal("shutdown", (await protocol.ReadAsync())!.Value.GetProperty("type").GetString());
        Assert.Null(await protocol.ReadAsync());
    }

    [Fact]
    public void RejectsMalformedFrames()
    {
        var oversized = "{\"type\":\"load\",\"s\":\"" + new string('a', ScriptProtocol.MaxFrameBytes) + "\"}\n";
        Assert.Equal("script.protocol", Code(() => Reading(oversized).ReadAsync()));
        Assert.Equal("script.protocol", Code(() => Reading("{\"type\":\"load\",\"type\":\"invoke\"}\n").ReadAsync()));
        Assert.Equal("script.protocol", Code(() => Reading("[1]\n").ReadAsync()));
        Assert.Equal("script.protocol", Code(() => Reading("{\"kind\":\"load\"}\n").ReadAsync()));
        Assert.Equal("script.protocol", Code(() => Reading("{\"type\":\"load\"}").ReadAsync()));
    }

    [Fact]
    public async Task ChunksLargeMessagesAndReassemblesThem()
    {
        var output = new MemoryStream();
        var big = new string('x', 600_000);
        await new ScriptProtocol(Stream.Null, output).WriteAsync(new { type = "result", big });
        var lines = Encoding.UTF8.GetString(output.ToArray()).TrimEnd('\n').Split('\n');
        Assert.True(lines.Length > 1);
        Assert.All(lines, line =>
        {
            Assert.True(Encoding.UTF8.GetByteCount(line) <= ScriptProtocol.MaxFrameBytes);
            Assert.Equal("chunk", JsonDocument.Parse(line).RootElement.GetProperty("type").GetString());
        });

        output.Position = 0;
        var message = (await new ScriptProtocol(output, Stream.Null).ReadAsync())!.Value;
        Assert.Equal(big, message.GetProperty("big").GetString());

        // Another frame between chunks, or a chunked type that may not be chunked, aborts the message.
        var interrupted = lines[0] + "\n{\"type\":\"shutdown\"}\n";
        Assert.Equal("script.protocol", Code(() => Reading(interrupted).ReadAsync()));
        var hello = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"type\":\"hello\"}"));
        Assert.Equal("script.protocol", Code(() =>
            Reading($"{{\"type\":\"chunk\",\"data\":\"{hello}\",\"more\":false}}\n").ReadAsync()));
        await Assert.ThrowsAsync<ScriptFailure>(() =>
            new ScriptProtocol(Stream.Null, Stream.Null).WriteAsync(new { type = "hello", big }));
    }
}
