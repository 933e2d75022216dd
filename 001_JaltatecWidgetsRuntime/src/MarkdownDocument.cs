/*
 * Records modelling Markdown as a flat sequence of immutable blocks, most carrying styled text
 * spans; records compare by value.
 */
namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// The style flags and Url are optional, so a plain span needs only Text.
/// </summary>
public sealed record MarkdownSpan(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Url = null);

public abstract record MarkdownBlock;

public sealed record MarkdownHeading(int Level, IReadOnlyList<MarkdownSpan> Spans) : MarkdownBlock;

public sealed record MarkdownParagraph(IReadOnlyList<MarkdownSpan> Spans) : MarkdownBlock;

public sealed record MarkdownQuote(IReadOnlyList<MarkdownSpan> Spans) : MarkdownBlock;

public sealed record MarkdownCode(string Text) : MarkdownBlock;

public sealed record MarkdownRule : MarkdownBlock;

public sealed record MarkdownImage(string Alt, string Url, string? Href = null) : MarkdownBlock;

/// <summary>
/// List items hold no child blocks, so nesting can be expressed only through Indent.
/// </summary>
public sealed record MarkdownListItem(int Indent, int? Number, IReadOnlyList<MarkdownSpan> Spans) : MarkdownBlock;
