/*
 * Sorts copied text into color, link, code or plain text, testing in that order so the first match
 * wins. Colors and links are judged on the trimmed text; code detection uses the untrimmed text
 * and needs two of three markers.
 */
using System.Text.RegularExpressions;

namespace Jaltatec.Core.ClipboardHistory;

public static partial class ClipboardClassifier
{
    public static ClipKind Classify(string text)
    {
        var trimmed = text.Trim();
        if (HexColor().IsMatch(trimmed) || RgbColor().IsMatch(trimmed))
        {
            return ClipKind.Color;
        }

        // A link must be one token: any space or newline rules it out. Only absolute http or https
        // URIs count, so a mailto address falls through.
        if (!trimmed.Contains(' ', StringComparison.Ordinal)
            && !trimmed.Contains('\n', StringComparison.Ordinal)
            && Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return ClipKind.Link;
        }

        return LooksLikeCode(text) ? ClipKind.Code : ClipKind.Text;
    }

    private static bool LooksLikeCode(string text)
    {
        var lines = text.Split('\n');
        var markers = 0;
        if (lines.Length > 1 && lines.Count(line => line.StartsWith("    ", StringComparison.Ordinal) || line.StartsWith('\t')) >= 1)
        {
            markers++;
        }

        if (CodeTokens().IsMatch(text))
        {
            markers++;
        }

        // Symbol-density marker: more than one character in twenty must be a bracket, semicolon,
        // equals or angle sign. For example, 40 characters need at least 3.
        if (text.Count(static ch => ch is '{' or '}' or '(' or ')' or ';' or '=' or '<' or '>') * 20 > text.Length)
        {
            markers++;
        }

        return markers >= 2;
    }

    [GeneratedRegex(@"^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex HexColor();

    [GeneratedRegex(@"^rgba?\(\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*(,\s*[\d.]+\s*)?\)$", RegexOptions.IgnoreCase)]
    private static partial Regex RgbColor();

    [GeneratedRegex(@"\b(function|const|let|var|return|class|public|private|def|import|using|namespace|SELECT|FROM|=>|#include)\b|=>|\);\s*$", RegexOptions.Multiline)]
    private static partial Regex CodeTokens();
}
