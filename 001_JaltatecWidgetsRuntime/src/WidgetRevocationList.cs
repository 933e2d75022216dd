namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// One known-bad widget release. At least one selector is required. <c>sha256</c> is the archive
/// digest.
/// </summary>
public sealed record WidgetRevocationEntry(string Id, string? Version = null, string? Sha256 = null,
    string? GenerationHash = null, string? Reason = null)
{
    /// <summary>True when the entry can identify some installation safely.</summary>
    public bool HasSelector =>
        !string.IsNullOrWhiteSpace(Id) || !string.IsNullOrWhiteSpace(GenerationHash) || !string.IsNullOrWhiteSpace(Sha256);

    /// <summary>
    /// Returns whether the supplied identity matches this entry. Every present selector must match;
    /// thus a list can target exactly one archive or broaden to an id/version/generation.
    /// </summary>
    public bool Matches(string id, string version, string? generationHash = null, string? archiveSha256 = null)
    {
        // An entry needs Id, GenerationHash or Sha256 to match anything, so a Version-only entry
        // never revokes every widget at that version.
        if (!HasSelector) return false;
        // Comparisons are ordinal and case-insensitive, so upper- and lower-case hex digests
        // match.
        if (!string.IsNullOrWhiteSpace(Id) && !string.Equals(Id, id, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(Version) && !string.Equals(Version, version, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(GenerationHash)
            && !string.Equals(GenerationHash, generationHash, StringComparison.OrdinalIgnoreCase)) return false;
        // Sha256 is compared only when the caller supplies an archive digest. Without one, the
        // entry still matches on its Id or GenerationHash, and a digest-only entry returns false.
        if (!string.IsNullOrWhiteSpace(Sha256))
        {
            if (!string.IsNullOrWhiteSpace(archiveSha256))
            {
                if (!string.Equals(Sha256, archiveSha256, StringComparison.OrdinalIgnoreCase)) return false;
            }
            else if (string.IsNullOrWhiteSpace(Id) && string.IsNullOrWhiteSpace(GenerationHash))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>Immutable list of widget releases that installed widgets must not run.</summary>
public sealed class WidgetRevocationList : IEquatable<WidgetRevocationList>
{
    /// <summary>The only payload contract this client accepts.</summary>
    public const int SupportedSchemaVersion = 1;
    /// <summary>Maximum accepted JSON payload size.</summary>
    public const int MaxPayloadBytes = 256 * 1024;
    /// <summary>Maximum number of entries accepted from one remote snapshot.</summary>
    public const int MaxEntries = 4096;
    /// <summary>Empty list; nothing is revoked until a valid list is loaded.</summary>
    public static WidgetRevocationList Empty { get; } = new([]);

    /// <summary>
    /// The list is kept as given, not copied, so callers must not change it afterward.
    /// </summary>
    public WidgetRevocationList(IReadOnlyList<WidgetRevocationEntry> entries, DateTimeOffset? updatedAt = null)
    {
        Entries = entries ?? throw new ArgumentNullException(nameof(entries));
        UpdatedAt = updatedAt;
    }

    /// <summary>Revoked releases, in payload order.</summary>
    public IReadOnlyList<WidgetRevocationEntry> Entries { get; }

    /// <summary>Optional advisory last-update timestamp from the publisher.</summary>
    public DateTimeOffset? UpdatedAt { get; }

    /// <summary>Finds the first entry matching an installed widget manifest identity.</summary>
    public WidgetRevocationEntry? FindMatch(Abstractions.WidgetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Manifests carry no archive digest, so digest-scoped entries match here only through
        // their id or generation selectors.
        return FindMatch(manifest.Id, manifest.Version, manifest.GenerationHash);
    }

    /// <summary>Finds a revoked release by untrusted UI/install metadata.</summary>
    public WidgetRevocationEntry? FindMatch(string id, string version, string? generationHash = null,
        string? archiveSha256 = null)
    {
        // The first match in payload order wins, and its Reason is what the caller sees.
        foreach (var entry in Entries)
            if (entry.Matches(id, version, generationHash, archiveSha256)) return entry;
        return null;
    }

    /// <summary>
    /// Parses a payload. Invalid, oversized, or unsupported payloads return null so
    /// the caller can keep its last known-good cache while still running widgets.
    /// </summary>
    public static WidgetRevocationList? TryParse(string json)
    {
        // Blank or oversized text is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxPayloadBytes) return null;
        try
        {
            // Trailing commas and comments are tolerated. Nesting deeper than 16 throws
            // JsonException, which becomes null below.
            using var document = System.Text.Json.JsonDocument.Parse(json, new()
            {
                AllowTrailingCommas = true,
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                MaxDepth = 16
            });
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // A missing, non-integer or different schema version rejects the whole payload rather
            // than guessing at its shape.
            if (!root.TryGetProperty("schemaVersion", out var version)
                || version.ValueKind != System.Text.Json.JsonValueKind.Number
                || !version.TryGetInt32(out var parsedVersion) || parsedVersion != SupportedSchemaVersion)
                return null;
            if (!root.TryGetProperty("revoked", out var revoked) || revoked.ValueKind != System.Text.Json.JsonValueKind.Array)
                return null;

            DateTimeOffset? updatedAt = null;
            // A missing or unparseable updatedAt is ignored. It is advisory and takes no part in
            // equality.
            if (root.TryGetProperty("updatedAt", out var updated)
                && updated.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTimeOffset.TryParse(updated.GetString(), out var parsedUpdated))
                updatedAt = parsedUpdated;

            var entries = new List<WidgetRevocationEntry>();
            foreach (var item in revoked.EnumerateArray())
            {
                // Entries past 4096 are dropped, and the truncated list is still returned.
                if (entries.Count >= MaxEntries) break;
                // Non-object items and entries without a selector are skipped one by one instead
                // of failing the payload.
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                // Fields are trimmed and blank strings become null, so whitespace-only selectors
                // count as absent.
                var entry = new WidgetRevocationEntry(
                    Normalize(ReadOptionalString(item, "id")),
                    Normalize(ReadOptionalString(item, "version")),
                    Normalize(ReadOptionalString(item, "sha256")),
                    Normalize(ReadOptionalString(item, "generationHash")),
                    Normalize(ReadOptionalString(item, "reason")));
                if (entry.HasSelector) entries.Add(entry);
            }
            return new(entries, updatedAt);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Value equality compares the entries only and ignores <see cref="UpdatedAt"/>.</summary>
    public bool Equals(WidgetRevocationList? other) => other is not null && Entries.SequenceEqual(other.Entries);
    public override bool Equals(object? obj) => Equals(obj as WidgetRevocationList);
    /// <summary>
    /// Hashes entries in order, consistent with the ordered SequenceEqual in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var entry in Entries) hash.Add(entry);
        return hash.ToHashCode();
    }

    private static string? ReadOptionalString(System.Text.Json.JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
