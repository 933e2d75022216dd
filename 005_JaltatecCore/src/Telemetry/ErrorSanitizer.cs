/*
 * Turns exceptions and widget messages into ErrorReport records whose text has been scrubbed and
 * whose fingerprint is a short stable hash. Clean runs four regex replacements in a fixed order
 * and then truncates. CleanStack walks the inner-exception chain, strips file/line suffixes and
 * passes the result through Clean. The three From* builders depend on these, and each one hashes
 * kind, a type token, widget id and a coarse basis so that similar events group together.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Jaltatec.Core.Telemetry;

/// <summary>Deterministic cleanup and fingerprinting for the error channel.</summary>
public static partial class ErrorSanitizer
{
    /// <summary>
    /// Both limits count characters, and Clean enforces them by cutting the string rather than
    /// rejecting it.
    /// </summary>
    public const int MaxMessage = 500;
    public const int MaxStack = 4000;

    private static readonly Regex UserFolder = GeneratedUserFolder();
    private static readonly Regex Url = GeneratedUrl();
    private static readonly Regex Email = GeneratedEmail();
    private static readonly Regex PackageId = GeneratedPackageId();
    private static readonly Regex FileAndLine = GeneratedFileAndLine();
    private static readonly Regex Digits = GeneratedDigits();

    /// <summary>
    /// Replaces everything through the user-name segment, e.g. C:\Users\ann\a.txt becomes
    /// %USERPROFILE%\a.txt.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\(?:Users|Documents and Settings)\\[^\\\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex GeneratedUserFolder();
    [GeneratedRegex(@"\b(https?|wss?)://([^/\s?#""'<>]+)[^\s""'<>]*", RegexOptions.IgnoreCase)]
    private static partial Regex GeneratedUrl();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex GeneratedEmail();

    /// <summary>
    /// The lookbehind keeps the host just after "://" from being replaced. Names beginning with
    /// dev.evnetix. are always kept.
    /// </summary>
    [GeneratedRegex(@"(?<!://)\b(?!dev\.evnetix\.)[a-z][a-z0-9-]*(?:\.[a-z0-9-]+){2,}\b")]
    private static partial Regex GeneratedPackageId();

    [GeneratedRegex(@"\s+in\s+.+?:line\s+\d+")]
    private static partial Regex GeneratedFileAndLine();

    [GeneratedRegex(@"\d+")]
    private static partial Regex GeneratedDigits();
    [GeneratedRegex(@"^([a-z]+(?:\.[a-z0-9-]+){1,3})(?::|\s|$)")]
    private static partial Regex ErrorCode();
    public static string Clean(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var value = UserFolder.Replace(text, "%USERPROFILE%");
        // URLs are collapsed before the package pass, so the host lands directly after "://",
        // where the package lookbehind leaves it untouched.
        value = Url.Replace(value, match => match.Groups[1].Value + "://" + match.Groups[2].Value + "/...");
        value = Email.Replace(value, "<email>");
        // A match needs a lowercase start and at least two further dotted segments, so com.foo.bar
        // becomes <package> while a.b.json is kept.
        value = PackageId.Replace(value, match =>
            match.Value.EndsWith(".json", StringComparison.Ordinal) ||
            match.Value.EndsWith(".js", StringComparison.Ordinal) ? match.Value : "<package>");
        // A max of zero yields an empty string.
        return value.Length <= max ? value : value[..max];
    }

    public static string CleanStack(Exception exception)
    {
        var builder = new StringBuilder();
        // The length check runs only between exceptions, so one long trace can overshoot MaxStack
        // until the final Clean cuts it.
        for (var current = exception; current is not null && builder.Length < MaxStack; current = current.InnerException)
        {
            // The first exception gets no marker, and each inner one is introduced by its type
            // name.
            if (!ReferenceEquals(current, exception)) builder.Append("--- inner ").Append(current.GetType().FullName).Append('\n');
            var text = current.StackTrace ?? string.Empty;
            foreach (var line in text.Split('\n'))
            {
                // Removes " in path:line N" so file paths and line numbers never reach the report,
                // and lines left empty are dropped.
                var cleaned = FileAndLine.Replace(line.Trim(), string.Empty);
                if (cleaned.Length > 0) builder.Append(cleaned).Append('\n');
            }
        }
        return Clean(builder.ToString().TrimEnd(), MaxStack);
    }

    public static ErrorReport FromException(string kind, Exception exception, string? context = null,
        string? widgetId = null, string? source = null)
    {
        // FullName can be null, for example for generic type parameters, so Name is the fallback.
        var type = exception.GetType().FullName ?? exception.GetType().Name;
        var message = Clean(string.IsNullOrWhiteSpace(context) ? exception.Message : context + " " + exception.Message,
            MaxMessage);
        var stack = CleanStack(exception);
        // Up to six trimmed "at " frames form the grouping basis, so differing messages with the
        // same call path share a fingerprint.
        var frames = string.Join('\n', stack.Split('\n').Where(line => line.StartsWith("at ", StringComparison.Ordinal)).Take(6));
        // Without frames, for example for a never-thrown exception, digit runs are masked: "retry
        // 3 of 5" becomes "retry # of #".
        var basis = frames.Length > 0 ? frames : Digits.Replace(message, "#");
        return new(kind, Fingerprint(kind, type, basis, widgetId), type, message, stack, widgetId, source);
    }

    public static ErrorReport FromMessage(string kind, string? message, string? widgetId = null, string? source = null)
    {
        var cleaned = Clean(message, MaxMessage);
        // The source takes the type slot in the hash, while the report's Type and Stack stay
        // empty.
        return new(kind, Fingerprint(kind, source ?? string.Empty, Digits.Replace(cleaned, "#"), widgetId),
            string.Empty, cleaned, string.Empty, widgetId, source);
    }

    public static ErrorReport FromPackageWidget(string source, string message)
    {
        // A recognised runtime code wins over the source-based default.
        var code = RuntimeCode(message) ?? source switch
        {
            "script" => "script.error",
            "console" => "console.error",
            "manifest" => "manifest.invalid",
            "lifecycle" => "package.update-failed",
            _ => "widget.error"
        };
        // Console events always use console.error, even when the message carries a runtime code.
        if (source == "console") code = "console.error";
        // Message and stack are left empty, so no package-authored text is stored, and widget id
        // is fixed to "package".
        return new("widget", Fingerprint("widget", code, source, "package"), code, string.Empty, string.Empty,
            "package", source);
    }

    /// <summary>Public host failure code attached by widget.js, not copied from package-authored text.</summary>
    public static string? RuntimeCode(string? message)
    {
        // Matches a lowercase word plus one to three dotted segments at the start, ending at a
        // colon, whitespace or end, e.g. "http.timeout: x" yields "http.timeout".
        var match = string.IsNullOrEmpty(message) ? null : ErrorCode().Match(message);
        if (match is not { Success: true }) return null;
        var code = match.Groups[1].Value;
        // The regex guarantees a dot, so the prefix before the first dot always exists, and only
        // listed prefixes of at most 48 characters pass.
        return code.Length <= 48 && RuntimeCodePrefixes.Contains(code[..code.IndexOf('.')]) ? code : null;
    }

    private static readonly HashSet<string> RuntimeCodePrefixes =
        new(StringComparer.Ordinal)
        {
            "fs", "http", "icon", "image", "media", "network", "notification", "offline",
            "permission", "process", "script", "secret", "storage", "trust", "ui"
        };

    /// <summary>Hashes coarse type/shape tokens so related events group without exposing raw text.</summary>
    public static string Fingerprint(string kind, string? type, string? basis, string? widgetId)
    {
        // The fields are pipe-joined, and null values interpolate as empty.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}|{type}|{widgetId}|{basis}"));
        // Keeps the first 16 hex characters, which is 64 bits of the digest.
        return Convert.ToHexStringLower(bytes)[..16];
    }
}
