using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>A custom icon reference: a file of the package, a data URI or an https address.</summary>
public sealed record WidgetIconSource(WidgetIconSourceKind Kind, string Value);

public sealed record WidgetIconResult(bool IsSuccess, byte[]? Bytes, bool IsSvg, string? ErrorCode)
{
    public static WidgetIconResult Success(byte[] bytes, bool isSvg) => new(true, bytes, isSvg, null);
    public static WidgetIconResult Fail(string code) => new(false, null, false, code);
}

/// <summary>
/// Custom widget icons. Anything that is not a picture reference (icon names, glyphs) is left to
/// the icon catalog: <see cref="TryParse"/> accepts only data URIs, http(s) addresses and paths to
/// picture files.
/// </summary>
public static class WidgetIconLoader
{
    public const int MaxIconBytes = 256 * 1024;
    /// <summary>Data URIs live inside widget.json, whose whole size is 64 KB.</summary>
    public const int MaxDataUriBytes = 32 * 1024;
    private static readonly string[] FileExtensions = [".svg", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".ico"];
    private static readonly string[] IconTypes =
        ["image/svg+xml", "image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "image/x-icon", "image/vnd.microsoft.icon"];

    public static bool TryParse(string value, out WidgetIconSource source)
    {
        source = null!;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var text = value.Trim();
        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            source = new WidgetIconSource(WidgetIconSourceKind.DataUri, text);
            return true;
        }
        if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            source = new WidgetIconSource(WidgetIconSourceKind.Remote, text);
            return true;
        }
        var extension = Path.GetExtension(text.Split('?', '#')[0]);
        if (!FileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        source = new WidgetIconSource(WidgetIconSourceKind.PackageFile, text);
        return true;
    }

    /// <summary>Null when the icon may be used; otherwise the problem, for the manifest's error list.</summary>
    public static string? Validate(WidgetIconSource source, IReadOnlyCollection<WidgetPermission> permissions, bool fullTrust)
    {
        switch (source.Kind)
        {
            case WidgetIconSourceKind.DataUri:
                if (!WidgetImageLoader.TryDecodeDataUri(source.Value, out var type, out var data))
                    return "data URI malformado";
                if (!IconTypes.Contains(type))
                    return $"tipo {type} não é uma imagem aceita";
                return data.Length > MaxDataUriBytes ? $"data URI excede {MaxDataUriBytes / 1024} KB" : null;
            case WidgetIconSourceKind.Remote:
                if (!source.Value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || !Uri.TryCreate(source.Value, UriKind.Absolute, out _))
                    return "ícones remotos precisam de um endereço https";
                return permissions.Any(permission => permission.Capability == WidgetImageLoader.RemoteCapability)
                    ? null
                    : "ícones remotos exigem a permissão \"images.remote\"";
            default:
                if (Path.IsPathRooted(source.Value) || source.Value.StartsWith('~') || source.Value.StartsWith('%'))
                    return fullTrust ? null : "o caminho deve ser relativo ao pacote";
                return source.Value.Split('/', '\\').Any(segment => segment == "..")
                    ? "o caminho não pode sair do pacote"
                    : null;
        }
    }

    public static async Task<WidgetIconResult> LoadAsync(WidgetManifest manifest, string packageDirectory, WidgetIconSource source)
    {
        var problem = Validate(source, manifest.Permissions, manifest.FullTrust);
        if (problem is not null)
        {
            return WidgetIconResult.Fail(source.Kind == WidgetIconSourceKind.Remote && source.Value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "permission.denied"
                : "icon.invalid");
        }
        switch (source.Kind)
        {
            case WidgetIconSourceKind.DataUri:
                WidgetImageLoader.TryDecodeDataUri(source.Value, out var type, out var data);
                return WidgetIconResult.Success(data, type == "image/svg+xml");
            case WidgetIconSourceKind.Remote:
            {
                var (bytes, contentType, code) = await WidgetImageLoader.DownloadAsync(new Uri(source.Value), MaxIconBytes, CancellationToken.None)
                    .ConfigureAwait(false);
                if (bytes is null)
                    return WidgetIconResult.Fail(code!.Replace("image.", "icon.", StringComparison.Ordinal));
                if (contentType is not null && !IconTypes.Contains(contentType))
                    return WidgetIconResult.Fail("icon.invalid");
                return WidgetIconResult.Success(bytes, contentType == "image/svg+xml"
                    || contentType is null && Path.GetExtension(new Uri(source.Value).AbsolutePath).Equals(".svg", StringComparison.OrdinalIgnoreCase));
            }
            default:
            {
                string path;
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageDirectory));
                if (Path.IsPathRooted(source.Value) || source.Value.StartsWith('~') || source.Value.StartsWith('%'))
                {
                    if (!Scripting.ScriptFileBridge.TryResolve(source.Value, out path))
                        return WidgetIconResult.Fail("icon.invalid");
                }
                else
                {
                    path = Path.GetFullPath(Path.Combine(root, source.Value));
                    // The package folder is the limit for relative paths.
                    if (!path.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        return WidgetIconResult.Fail("icon.invalid-path");
                }
                var (bytes, code) = await WidgetImageLoader.ReadFileAsync(path, MaxIconBytes, rejectLinks: !manifest.FullTrust, CancellationToken.None)
                    .ConfigureAwait(false);
                return bytes is null
                    ? WidgetIconResult.Fail("icon." + code)
                    : WidgetIconResult.Success(bytes, Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
