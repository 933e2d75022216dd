/*
 * Turns notification options from a widget script, or a direct C# call, into a
 * NotificationRequest, and defines the stored notification record and the limits shared by both.
 * FromScript rejects unknown keys and reads each field through Text. It cleans title, body and
 * labels with NotificationText.Clean and parses each button through ReadAction. It then builds the
 * request with the caller-supplied source id and name, never values from the script. Simple builds
 * a request from C# with the same title and body cleaning and no sound or buttons.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Jaltatec.Core.Notifications;

/// <summary>
/// Absent optional fields stay null; DurationMs is null when the script gave no duration. Action is
/// the single primary action, and Actions holds the extra buttons.
/// </summary>
public sealed record NotificationRequest(
    string SourceId,
    string SourceName,
    string? Key,
    string Title,
    string? Body,
    string? Icon,
    int? DurationMs,
    NotificationPriority Priority,
    bool Sound,
    NotificationAction? Action,
    IReadOnlyList<NotificationAction> Actions)
{
    /// <summary>
    /// Not in the positional constructor, so neither Simple nor FromScript sets it and it stays
    /// false unless a caller uses an initializer.
    /// </summary>
    public bool BypassDoNotDisturb { get; init; }

    /// <summary>
    /// A blank title cleans to null and falls back to an empty string, so Title is never null here;
    /// for example "\nHello\n" becomes "Hello".
    /// </summary>
    public static NotificationRequest Simple(
        string sourceId,
        string sourceName,
        string title,
        string? body = null,
        string? icon = null,
        string? key = null,
        NotificationPriority priority = NotificationPriority.Normal) => new(
            SourceId: sourceId,
            SourceName: sourceName,
            Key: key,
            Title: NotificationText.Clean(title, NotificationLimits.MaxTitle) ?? string.Empty,
            Body: NotificationText.Clean(body, NotificationLimits.MaxBody),
            Icon: icon,
            DurationMs: null,
            Priority: priority,
            Sound: false,
            Action: null,
            Actions: Array.Empty<NotificationAction>());
}

public sealed record JaltatecNotification
{
    /// <summary>
    /// Each new instance gets a fresh id unless one is supplied in an initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string SourceId { get; init; } = "";
    public string SourceName { get; init; } = "";
    public string? Key { get; init; }
    public string Title { get; init; } = "";
    public string? Body { get; init; }
    public string? Icon { get; init; }

    public int DurationMs { get; init; } = NotificationLimits.DefaultDurationMs;

    /// <summary>
    /// Serializes the priority as its enum name rather than its number.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public NotificationPriority Priority { get; init; } = NotificationPriority.Normal;

    public bool Sound { get; init; }
    public NotificationAction? Action { get; init; }

    /// <summary>
    /// Additional buttons, in order (at most <see cref="NotificationLimits.MaxActions"/>).
    /// A single primary action lives in <see cref="Action"/>; plugins may supply up to two.
    /// </summary>
    public List<NotificationAction> Actions { get; init; } = new();

    /// <summary>
    /// Has no default, so it is the zero DateTimeOffset unless set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public bool Read { get; init; }

    /// <summary>
    /// Kept out of JSON, so it is zero after deserialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Revision { get; init; }
}

public static class NotificationLimits
{
    public const string AppSourceId = "jaltatec";

    public const int MaxTitle = 80;
    public const int MaxBody = 240;
    public const int MaxLabel = 24;
    public const int MaxActions = 2;
    public const int MaxKey = 128;
    public const int MaxActionName = 64;
    public const int MaxUrl = 2048;

    public const int DefaultDurationMs = 6000;
    /// <summary>
    /// 600000 ms is ten minutes; FromScript clamps longer durations to this.
    /// </summary>
    public const int MaxDurationMs = 600_000;

    public const int HistoryLimit = 200;
    public const int RatePerMinute = 5;
    public static readonly TimeSpan HistoryRetention = TimeSpan.FromDays(30);
}

public static class NotificationText
{
    /// <summary>
    /// Notification text arrives from plugins: collapse control characters (a newline would
    /// tear the layout) and bound the length. Returns null for blank input.
    /// </summary>
    public static string? Clean(string? value, int max)
    {
        if (value is null)
        {
            return null;
        }

        // Each control character becomes a space before trimming, so inner runs are not collapsed:
        // "\tA\n\nB " becomes "A  B".
        var sanitized = new string(value.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
        if (sanitized.Length == 0)
        {
            return null;
        }

        // Length counts UTF-16 code units, so a surrogate pair counts as two.
        if (sanitized.Length <= max)
        {
            return sanitized;
        }

        // One place is kept for the ellipsis, so the result never exceeds max: with max 80 and 100
        // characters, 79 are kept, trailing spaces trimmed, then "…" added.
        var cut = max - 1;
        // Dropping a high surrogate at the cut keeps a pair from being split into an invalid half
        // character.
        if (cut > 0 && char.IsHighSurrogate(sanitized[cut - 1]))
        {
            cut--;
        }

        return sanitized[..cut].TrimEnd() + "…";
    }
}

public static partial class NotificationRequestParser
{
    /// <summary>
    /// Anchored at both ends, so the whole name must use letters, digits, "_", "." or "-".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_.-]+$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// The JS boundary. Validates field types (data arrives from a plugin sandbox),
    /// bounds lengths, and pins the sender identity to the calling widget instance.
    /// </summary>
    public static NotificationRequest FromScript(string sourceId, string sourceName, System.Text.Json.JsonElement options)
    {
        if (options.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new ArgumentException("notify expects an options object.");
        }

        foreach (var property in options.EnumerateObject())
        {
            // Any key outside these nine fails the whole request, so a misspelled option is
            // reported instead of ignored.
            if (property.Name is not ("id" or "title" or "sound" or "body" or "icon" or "duration" or "priority"
                or "action" or "actions"))
            {
                throw new ArgumentException($"Unknown notification option \"{property.Name}\".");
            }
        }

        // A missing, null or whitespace-only title cleans to null and is rejected.
        var title = NotificationText.Clean(Text(options, "title"), NotificationLimits.MaxTitle);
        if (title is null)
        {
            throw new ArgumentException("\"title\" is required.");
        }

        var key = Text(options, "id");
        // The key is neither trimmed nor cleaned; only its length of 1 to 128 characters is
        // checked.
        if (key is not null && key.Length is 0 or > NotificationLimits.MaxKey)
        {
            throw new ArgumentException($"\"id\" must have 1 to {NotificationLimits.MaxKey} characters.");
        }

        var icon = Text(options, "icon");
        // The icon is bounded by the action-name limit of 64, then trimmed when the request is
        // built; whitespace-only becomes null.
        if (icon is not null && icon.Length > NotificationLimits.MaxActionName)
        {
            throw new ArgumentException($"\"icon\" must have at most {NotificationLimits.MaxActionName} characters.");
        }

        int? durationMs = null;
        if (options.TryGetProperty("duration", out var durationElement) && durationElement.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            // TryGetInt64 fails for fractions, so 1.5 is rejected, as is any negative value.
            if (durationElement.ValueKind != System.Text.Json.JsonValueKind.Number ||
                !durationElement.TryGetInt64(out var ms) || ms < 0)
            {
                throw new ArgumentException("\"duration\" must be a whole number of milliseconds (0 keeps the toast until it is closed).");
            }

            // Values above the cap are clamped, so 900000 becomes 600000; 0 passes through
            // unchanged.
            durationMs = (int)Math.Min(ms, NotificationLimits.MaxDurationMs);
        }

        var priority = NotificationPriority.Normal;
        if (options.TryGetProperty("priority", out var priorityElement) && priorityElement.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            // Matching is exact and case-sensitive, so "High" is rejected, as is any non-string
            // value.
            priority = priorityElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? priorityElement.GetString() switch
                {
                    "normal" => NotificationPriority.Normal,
                    "high" => NotificationPriority.High,
                    _ => throw new ArgumentException("\"priority\" must be \"normal\" or \"high\"."),
                }
                : throw new ArgumentException("\"priority\" must be \"normal\" or \"high\".");
        }

        var sound = false;
        if (options.TryGetProperty("sound", out var soundElement) && soundElement.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            // Only JSON booleans pass; the string "true" is rejected.
            if (soundElement.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
            {
                throw new ArgumentException("\"sound\" must be true or false.");
            }

            sound = soundElement.GetBoolean();
        }

        NotificationAction? action = null;
        if (options.TryGetProperty("action", out var actionElement) && actionElement.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            // The primary action may omit its label, unlike buttons.
            action = ReadAction(actionElement, "action", requireLabel: false);
        }

        var actions = new List<NotificationAction>();
        if (options.TryGetProperty("actions", out var actionsElement) && actionsElement.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            if (actionsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                throw new ArgumentException("\"actions\" must be an array.");
            }

            // The count is checked before any item is read, so three buttons fail without parsing
            // any of them.
            if (actionsElement.GetArrayLength() > NotificationLimits.MaxActions)
            {
                throw new ArgumentException($"\"actions\" accepts at most {NotificationLimits.MaxActions} buttons.");
            }

            var index = 0;
            foreach (var item in actionsElement.EnumerateArray())
            {
                // The index feeds error paths such as "actions[1].label".
                actions.Add(ReadAction(item, $"actions[{index++}]", requireLabel: true));
            }
        }

        // Sender identity comes from the parameters, so a script cannot choose another source id
        // or name.
        return new NotificationRequest(
            sourceId,
            sourceName,
            key,
            title,
            NotificationText.Clean(Text(options, "body"), NotificationLimits.MaxBody),
            string.IsNullOrWhiteSpace(icon) ? null : icon.Trim(),
            durationMs,
            priority,
            sound,
            action,
            actions);
    }

    /// <summary>
    /// Returns null for an absent or JSON-null field and throws for any non-string; the text is
    /// returned raw, so callers clean or bound it themselves.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement options, string name)
    {
        if (!options.TryGetProperty(name, out var element) || element.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }

        return element.ValueKind == System.Text.Json.JsonValueKind.String
            ? element.GetString()
            : throw new ArgumentException($"\"{name}\" must be text.");
    }

    private static NotificationAction ReadAction(System.Text.Json.JsonElement item, string path, bool requireLabel)
    {
        if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new ArgumentException($"\"{path}\" must be an object.");
        }

        // Url and name are accepted whatever the type, so an unused field (a name on openUrl) is
        // silently ignored.
        foreach (var property in item.EnumerateObject())
        {
            if (property.Name is not ("type" or "label" or "url" or "name"))
            {
                throw new ArgumentException($"Unknown option \"{path}.{property.Name}\".");
            }
        }

        string? label = null;
        if (item.TryGetProperty("label", out var labelElement) && labelElement.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            if (labelElement.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                throw new ArgumentException($"\"{path}.label\" must be text.");
            }

            // A whitespace-only label cleans to null, which then fails the button check below.
            label = NotificationText.Clean(labelElement.GetString(), NotificationLimits.MaxLabel);
        }

        if (requireLabel && label is null)
        {
            throw new ArgumentException($"\"{path}.label\" is required for buttons.");
        }

        // A missing type reads as null and falls to the default case.
        switch (Text(item, "type"))
        {
            case "openUrl":
                {
                    var url = Text(item, "url");
                    if (url is null || url.Length > NotificationLimits.MaxUrl ||
                        !Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
                        (parsed.Scheme is not ("http" or "https")))
                    {
                        throw new ArgumentException($"\"{path}.url\" must be an http or https URL.");
                    }

                    // Stores the parsed, normalized AbsoluteUri rather than the raw input text.
                    return new NotificationAction(NotificationActionKind.OpenUri, label, parsed.AbsoluteUri);
                }

            case "openWidget":
                // Carries no target; any url or name given is ignored.
                return new NotificationAction(NotificationActionKind.OpenWidgetSettings, label, null);

            case "event":
                {
                    var name = Text(item, "name");
                    // A missing name, a name over 64 characters, or one with other characters such
                    // as spaces is rejected.
                    if (name is null || name.Length > NotificationLimits.MaxActionName || !NamePattern().IsMatch(name))
                    {
                        throw new ArgumentException($"\"{path}.name\" must be the name of a widget action (letters, digits, \"_\", \".\" or \"-\").");
                    }

                    return new NotificationAction(NotificationActionKind.WidgetEvent, label, name);
                }

            // Type names are case-sensitive, so "openurl" lands here.
            default:
                throw new ArgumentException($"\"{path}.type\" must be \"openUrl\", \"openWidget\" or \"event\".");
        }
    }
}
