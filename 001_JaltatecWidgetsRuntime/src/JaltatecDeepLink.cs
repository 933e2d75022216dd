using System.Text.RegularExpressions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// <c>jaltatec:</c> links. The only action is installing a marketplace widget:
/// <c>jaltatec://install/&lt;widget id&gt;</c> (also <c>jaltatec://install?id=&lt;widget id&gt;</c>).
/// </summary>
public static partial class JaltatecDeepLink
{
    public const string Scheme = "jaltatec";

    [GeneratedRegex("^[a-z0-9-]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex IdPattern();

    /// <summary>The first argument that is a <c>jaltatec:</c> link, as given.</summary>
    public static string? FindInArguments(IEnumerable<string> arguments)
        => arguments.Select(argument => argument.Trim().Trim('"'))
            .FirstOrDefault(argument => argument.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>The widget id of an install link; null for any other link or a malformed id.</summary>
    public static string? TryParseInstall(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }
        var text = uri.Trim();
        if (!text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        text = text[(Scheme.Length + 1)..].TrimStart('/');
        string? id;
        if (text.StartsWith("install?", StringComparison.OrdinalIgnoreCase) || text.StartsWith("install/?", StringComparison.OrdinalIgnoreCase))
        {
            id = text[(text.IndexOf('?') + 1)..].Split('&')
                .Select(pair => pair.Split('=', 2))
                .FirstOrDefault(pair => pair.Length == 2 && pair[0] == "id")?[1];
        }
        else if (text.StartsWith("install/", StringComparison.OrdinalIgnoreCase))
        {
            id = text["install/".Length..].TrimEnd('/');
        }
        else
        {
            return null;
        }
        if (id is null)
        {
            return null;
        }
        try
        {
            id = Uri.UnescapeDataString(id);
        }
        catch (UriFormatException)
        {
            return null;
        }
        return id.Length <= 128 && IdPattern().IsMatch(id) ? id : null;
    }
}
