namespace Jaltatec.Widgets.Runtime;

/// <summary>The icon/text/tooltip a widget asks the bar to show for itself.</summary>
public sealed record WidgetBarTemplate(string Icon, string Text, string Tooltip, string? Action = null, string? Tone = null)
{
    /// <summary>
    /// Optional class constant for the icon, like <see cref="Tone"/> for the label.
    /// </summary>
    public string? IconTone { get; init; }
}
