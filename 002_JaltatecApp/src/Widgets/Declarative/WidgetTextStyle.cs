using MediaFontFamily = Microsoft.UI.Xaml.Media.FontFamily;

namespace Jaltatec_App.Widgets.Declarative;

/// <summary>
/// The text tokens a declarative view may set (<c>font-family</c>, <c>text-size</c>,
/// <c>line-height</c>), resolved to the sizes and fonts the renderer applies.
/// </summary>
internal sealed record WidgetTextStyle(string? FontFamily = null, string? FontSize = null, string? LineHeight = null)
{
    /// <summary>
    /// All tokens null: body size 12, the control's own line height, and the theme's font.
    /// </summary>
    public static readonly WidgetTextStyle Default = new();

    /// <summary>Body font size: 11/12/14/16 for sm/md/lg/xl, 12 when unset.</summary>
    public double BodySize => FontSize switch
    {
        "sm" => 11,
        "lg" => 14,
        "xl" => 16,
        _ => 12
    };

    /// <summary>Line height as a factor of the font size, or null for the control's default.</summary>
    public double? LineHeightFactor => LineHeight switch
    {
        "compact" => 1.15,
        "normal" => 1.4,
        "relaxed" => 1.7,
        _ => null
    };

    /// <summary>The font family for the token, or null to keep the theme's font.</summary>
    public MediaFontFamily? Family => FontFamily switch
    {
        "system" => new MediaFontFamily("Segoe UI Variable Text, Segoe UI"),
        "serif" => new MediaFontFamily("Georgia, Cambria, Times New Roman"),
        "reading" => new MediaFontFamily("Atkinson Hyperlegible, Lexend, Segoe UI Variable Text, Segoe UI"),
        "mono" => new MediaFontFamily("Cascadia Code, Cascadia Mono, Consolas"),
        _ => null
    };

    /// <summary>Builds a style from raw token values, dropping any value that is not recognised.</summary>
    public static WidgetTextStyle From(string? family, string? size, string? lineHeight)
    {
        // Only known tokens survive, so the size, line-height and font switches never see a stray
        // value. "md" is kept even though BodySize maps it to 12 through the default arm.
        return new WidgetTextStyle(
            family is "system" or "serif" or "reading" or "mono" ? family : null,
            size is "sm" or "md" or "lg" or "xl" ? size : null,
            lineHeight is "compact" or "normal" or "relaxed" ? lineHeight : null);
    }
}
