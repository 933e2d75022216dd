/*
 * Records serialized as the clipboard history: each entry holds text or image bytes with
 * dimensions, and the state bundles entries with a pause flag and ignored app names.
 */
using System.Text.Json.Serialization;

namespace Jaltatec.Core.ClipboardHistory;

public sealed record ClipEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Stored as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ClipKind Kind { get; init; }

    public string? Text { get; init; }

    public byte[]? Image { get; init; }

    public int ImageWidth { get; init; }

    public int ImageHeight { get; init; }

    public string? SourceApp { get; init; }

    public bool Pinned { get; init; }

    public DateTimeOffset CopiedAt { get; init; }
}

public sealed record ClipboardHistoryState
{
    public List<ClipEntry> Entries { get; init; } = [];

    public bool Paused { get; init; }

    public List<string> IgnoredApps { get; init; } = [];
}
