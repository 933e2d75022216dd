using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// The file calls of a script (<c>ctx.fs</c>). Reads of a sandboxed script must fall under the
/// <c>scope.paths</c> patterns of its fs.read permission; listing and writing are for full trust
/// only (the caller checks that).
/// </summary>
public static class ScriptFileBridge
{
    public const int MaxFileBytes = 1024 * 1024;
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Checks one <c>fs.read</c> <c>scope.paths</c> entry. A pattern is an absolute path, or one
    /// starting with <c>~</c> or an environment variable such as <c>%USERPROFILE%</c>; <c>*</c> and
    /// <c>?</c> may appear in its last segment, and a whole <c>**</c> segment matches any depth.
    /// Returns null when the pattern is accepted, else the reason.
    /// </summary>
    public static string? ValidatePattern(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return "não pode ser vazio";
        if (pattern.Any(char.IsControl))
            return "contém caracteres de controle";
        var expanded = Expand(pattern);
        if (expanded.Contains('%'))
            return "usa uma variável de ambiente desconhecida";
        if (expanded.StartsWith(@"\\?\", StringComparison.Ordinal) || expanded.StartsWith(@"\\.\", StringComparison.Ordinal))
            return "caminhos de dispositivo não são aceitos";
        if (!Path.IsPathFullyQualified(expanded))
            return "deve ser um caminho absoluto ou começar com ~ ou %VARIÁVEL%";
        var segments = Segments(expanded);
        if (segments.Any(segment => segment is "." or ".."))
            return "não pode conter \".\" ou \"..\"";
        var literal = 0;
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            var wild = segment.IndexOfAny(['*', '?']) >= 0;
            if (wild && segment != "**" && (segment.Contains("**") || i != segments.Length - 1))
                return "curingas só valem no último segmento ou como um segmento \"**\" inteiro";
            if (!wild && literal == i)
                literal++;
        }
        // The root counts as the first segment ("C:" on Windows, "/" elsewhere), so "C:\*" or
        // "/**" is refused.
        if (literal + (expanded.StartsWith('/') ? 1 : 0) < 2 && segments.Length > literal)
            return "é amplo demais; comece por uma pasta";
        return null;
    }

    public static async Task<object?> ReadAsync(WidgetPermission? grant, JsonElement args, CancellationToken cancellationToken)
    {
        var path = RequiredPath(args);
        if (grant is not null && !IsAllowed(grant, path))
        {
            throw new ScriptFailure("permission.denied", "O caminho não está em scope.paths de fs.read.");
        }
        var encoding = OptionalString(args, "encoding");
        if (encoding is not (null or "utf8" or "utf-8" or "base64"))
        {
            throw new ScriptFailure("fs.invalid", "encoding deve ser \"utf8\" ou \"base64\".");
        }
        var bytes = await Guard(async () =>
        {
            var info = new FileInfo(path);
            // A link could lead a sandboxed read outside its granted folders.
            if (grant is not null && info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ScriptFailure("permission.denied", "Links não são seguidos.");
            }
            if (info.Exists && info.Length > MaxFileBytes)
            {
                throw new ScriptFailure("fs.too-large", $"O arquivo excede {MaxFileBytes / 1024} KB.");
            }
            return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
        if (bytes.Length > MaxFileBytes)
        {
            throw new ScriptFailure("fs.too-large", $"O arquivo excede {MaxFileBytes / 1024} KB.");
        }
        if (encoding == "base64")
        {
            return Convert.ToBase64String(bytes);
        }
        try
        {
            return Utf8.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            throw new ScriptFailure("fs.invalid", "O arquivo não é texto UTF-8; use encoding \"base64\".");
        }
    }

    public static object List(JsonElement args)
    {
        var path = RequiredPath(args);
        return Guard(() =>
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException(path);
            }
            return Task.FromResult<object>(directory.EnumerateFileSystemInfos()
                .Select(entry => new
                {
                    name = entry.Name,
                    type = (entry.Attributes & FileAttributes.Directory) != 0 ? "directory" : "file",
                    size = entry is FileInfo file ? file.Length : (long?)null,
                    modified = new DateTimeOffset(entry.LastWriteTimeUtc, TimeSpan.Zero),
                })
                .ToArray());
        }).GetAwaiter().GetResult();
    }

    public static async Task<object?> WriteAsync(JsonElement args, CancellationToken cancellationToken)
    {
        var path = RequiredPath(args);
        var text = OptionalString(args, "text") ?? throw new ScriptFailure("fs.invalid", "text é obrigatório.");
        var bytes = OptionalString(args, "encoding") switch
        {
            null or "utf8" or "utf-8" => Utf8.GetBytes(text),
            "base64" => Convert.TryFromBase64String(text, new byte[text.Length], out _)
                ? Convert.FromBase64String(text)
                : throw new ScriptFailure("fs.invalid", "text não é base64 válido."),
            _ => throw new ScriptFailure("fs.invalid", "encoding deve ser \"utf8\" ou \"base64\"."),
        };
        if (bytes.Length > MaxFileBytes)
        {
            throw new ScriptFailure("fs.too-large", $"O conteúdo excede {MaxFileBytes / 1024} KB.");
        }
        await Guard(async () =>
        {
            await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
        return null;
    }

    /// <summary>True when <paramref name="fullPath"/> matches one of the grant's scope.paths.</summary>
    internal static bool IsAllowed(WidgetPermission grant, string fullPath)
    {
        if (grant.Scope is not { ValueKind: JsonValueKind.Object } scope || !scope.TryGetProperty("paths", out var paths)
            || paths.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        return paths.EnumerateArray().Any(pattern => pattern.ValueKind == JsonValueKind.String
            && ValidatePattern(pattern.GetString()) is null
            && Matches(Expand(pattern.GetString()!), fullPath));
    }

    /// <summary>Expands <c>~</c> and environment variables and normalises the result.</summary>
    internal static bool TryResolve(string path, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl))
        {
            return false;
        }
        var expanded = Expand(path);
        if (!Path.IsPathFullyQualified(expanded) || Segments(expanded).Any(segment => segment == ".."))
        {
            return false;
        }
        fullPath = Path.GetFullPath(expanded);
        return true;
    }

    private static string Expand(string path)
    {
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        }
        return Environment.ExpandEnvironmentVariables(path);
    }

    private static string[] Segments(string path)
        => path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

    private static bool Matches(string pattern, string fullPath)
    {
        var expression = new StringBuilder("^");
        var segments = Segments(pattern);
        for (var i = 0; i < segments.Length; i++)
        {
            if (segments[i] == "**")
            {
                // Any number of folders, including none.
                expression.Append(@"(?:[^/]+/)*");
                continue;
            }
            expression.Append(Regex.Escape(segments[i]).Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]"));
            if (i < segments.Length - 1)
            {
                expression.Append('/');
            }
        }
        // A trailing ** also matches the files right under the folder before it.
        var text = expression.ToString();
        if (text.EndsWith("(?:[^/]+/)*", StringComparison.Ordinal))
        {
            text += "[^/]+";
        }
        var candidate = string.Join('/', Segments(fullPath));
        return Regex.IsMatch(candidate, text + "$",
            PathComparison == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.CultureInvariant);
    }

    private static string RequiredPath(JsonElement args)
    {
        var path = OptionalString(args, "path");
        return path is not null && TryResolve(path, out var full)
            ? full
            : throw new ScriptFailure("fs.invalid", "path deve ser um caminho absoluto.");
    }

    private static string? OptionalString(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Turns file-system failures into the codes a script can test for.</summary>
    private static async Task<T> Guard<T>(Func<Task<T>> action)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new ScriptFailure("fs.not-found", "Arquivo ou pasta não encontrado.");
        }
        catch (IOException exception)
        {
            throw new ScriptFailure("fs.io-error", exception.Message);
        }
    }
}
