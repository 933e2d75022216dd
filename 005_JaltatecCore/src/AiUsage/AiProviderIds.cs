/*
 * Defines the fixed set of AI provider ids, with a descriptor for each that carries a display name
 * and two web pages. It also lists which providers are on by default: every id except OpenCode.
 */
namespace Jaltatec.Core.AiUsage;

public static class AiProviderIds
{
    public const string Codex = "codex";
    public const string Claude = "claude";
    public const string Cursor = "cursor";
    public const string Antigravity = "antigravity";
    public const string Gemini = "gemini";
    public const string Copilot = "copilot";
    public const string OpenCode = "opencode";

    /// <summary>All known providers.</summary>
    public static IReadOnlyList<AiProviderDescriptor> All { get; } =
    [
        new(Codex, "Codex", "https://chatgpt.com/codex/settings/usage", "https://status.openai.com"),
        new(Claude, "Claude", "https://claude.ai/settings/usage", "https://status.claude.com"),
        new(Cursor, "Cursor", "https://cursor.com/dashboard?tab=usage", "https://status.cursor.com"),
        new(Antigravity, "Antigravity", "https://antigravity.google", "https://status.cloud.google.com"),
        new(Gemini, "Gemini", "https://aistudio.google.com/usage", "https://status.cloud.google.com"),
        new(Copilot, "Copilot", "https://github.com/settings/copilot/features", "https://www.githubstatus.com"),
        new(OpenCode, "OpenCode", "https://opencode.ai/zen", "https://status.opencode.ai"),
    ];

    /// <summary>Providers that are on by default.</summary>
    public static IReadOnlyList<string> DefaultEnabled { get; } = [Codex, Claude, Cursor, Antigravity, Gemini, Copilot];

    /// <summary>
    /// Returns null for null, empty or whitespace ids without scanning. Otherwise it returns the
    /// first descriptor whose Id matches ignoring case, so "CLAUDE" finds Claude and an unknown id
    /// gives null.
    /// </summary>
    public static AiProviderDescriptor? Find(string id)
    {
        return string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
