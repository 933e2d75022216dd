namespace Jaltatec.Core.Models;

/// <summary>
/// Describes the input language and keyboard layout for the target window.
/// </summary>
/// <param name="LanguageTag">Culture name of the active input language, for example <c>pt-BR</c>.</param>
/// <param name="DisplayName">Human-readable language name.</param>
/// <param name="LayoutName">Short name for the keyboard layout, for example <c>ABNT2</c>.</param>
/// <param name="CapsLock">Whether Caps Lock is currently toggled on.</param>
/// <param name="NumLock">Whether Num Lock is currently toggled on.</param>
public sealed record KeyboardState(
    string? LanguageTag,
    string? DisplayName,
    string? LayoutName,
    bool CapsLock,
    bool NumLock)
{
    /// <summary>Neutral state before explicit keyboard facts are loaded.</summary>
    public static KeyboardState Empty { get; } = new(null, null, null, false, false);
}
