using Jaltatec_App;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Jaltatec.Widgets.Runtime;
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Text;

namespace Jaltatec_App.Widgets.Declarative;

/// <summary>
/// Renders a parsed markdown document as WinUI 3 elements. The output is treated as
/// documentation text: no interactive elements other than links and the per-code-block
/// Copy button (copy glyph Segoe MDL2 <c>\uE8C8</c>). Link clicks are handed back to the
/// caller through the <c>openLink</c> callback.
/// </summary>
internal static class WidgetMarkdownRenderer
{
    /// <summary>
    /// XamlReader.Load needs these namespace declarations on every root element it parses, or the
    /// ThemeResource and StaticResource references below won't resolve.
    /// </summary>
    private const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// This is an iterator: elements are built only as the caller enumerates. Enumerating twice
    /// builds a second, separate set of elements.
    /// </summary>
    public static IEnumerable<FrameworkElement> Build(
        IReadOnlyList<MarkdownBlock> blocks,
        Action<string> openLink,
        Func<MarkdownImage, FrameworkElement>? createImage = null,
        WidgetTextStyle? style = null,
        string? copyLabel = null)
    {
        style ??= WidgetTextStyle.Default;

        // Body-relative sizes: the renderer honours the declared
        // <c>text-size</c>/<c>font-family</c>/<c>line-height</c> tokens — every size
        // derives from the body size, which defaults to 12 (the md default) and maps to
        // 11/12/14/16 for sm/md/lg/xl. Headings scale up from body (the renderer already
        // emits them bolder + larger).
        var BodySize = style.BodySize;
        foreach (var block in blocks)
        {
            switch (block)
            {
                case MarkdownHeading heading:
                    {
                        // With body 12: level 1 gives 15, level 2 gives 13.5, level 3 and deeper
                        // give 12.5.
                        var headingSize = BodySize + (heading.Level == 1 ? 3 : heading.Level == 2 ? 1.5 : 0.5);
                        var rt = Rich(heading.Spans, headingSize, "JaltatecTextPrimaryBrush", openLink, style,
                            FontWeights.SemiBold);
                        rt.Margin = new Thickness(0, 4, 0, 0);
                        yield return rt;
                        break;
                    }
                case MarkdownParagraph paragraph:
                    yield return Rich(paragraph.Spans, BodySize, "JaltatecTextPrimaryBrush", openLink, style);
                    break;
                case MarkdownQuote quote:
                    {
                        // Built through XAML so the brush is a ThemeResource and follows theme
                        // changes, which a brush set in code would not.
                        var border = (Border)XamlReader.Load(
                            $"<Border {Ns} BorderBrush=\"{{ThemeResource JaltatecPopoverSectionBorderBrush}}\" " +
                            $"BorderThickness=\"2,0,0,0\" Padding=\"8,0,0,0\" />");
                        border.Child = Rich(quote.Spans, BodySize, "JaltatecTextSecondaryBrush", openLink, style);
                        yield return border;
                        break;
                    }
                case MarkdownCode code:
                    {
                        var card = (Border)XamlReader.Load(
                            $"<Border {Ns} Background=\"{{ThemeResource JaltatecPopoverTrackBrush}}\" " +
                            $"CornerRadius=\"6\" Padding=\"8,6\" />");
                        var grid = new Grid();
                        grid.Children.Add(new TextBlock
                        {
                            Text = code.Text,
                            FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas"),
                            FontSize = Math.Max(10.5, BodySize - 0.5),
                            TextWrapping = TextWrapping.Wrap,
                            IsTextSelectionEnabled = true,
                            Margin = new Thickness(0, 0, 28, 0)
                        });
                        // Added after the text, so it draws on top of it in the same cell.
                        grid.Children.Add(CopyButton(code.Text, copyLabel ?? "Copy"));
                        card.Child = grid;
                        yield return card;
                        break;
                    }
                case MarkdownRule:
                    {
                        var rule = (Border)XamlReader.Load(
                            $"<Border {Ns} Style=\"{{StaticResource JaltatecPopoverDivider}}\" />");
                        rule.Margin = new Thickness(0, 4, 0, 4);
                        yield return rule;
                        break;
                    }
                case MarkdownImage image:
                    // A Feed row's bitmap thumbnail, when the caller supplied an HTTPS source. The
                    // alt text stays the fallback (and what a non-Feed surface degrades to) so an
                    // image still carries its screen-reader label and its click-through link.
                    yield return createImage?.Invoke(image)
                        ?? Rich(new[]
                            {
                                new MarkdownSpan(image.Alt.Length > 0 ? image.Alt : "image",
                                    false, false, false, image.Href)
                            }, BodySize, "JaltatecTextSecondaryBrush", openLink, style);
                    break;
                case MarkdownListItem item:
                    yield return ListItem(item, openLink, style);
                    break;
            }
        }
    }

    private static Button CopyButton(string text, string label)
    {
        var button = (Button)XamlReader.Load(
            $"<Button {Ns} Style=\"{{StaticResource JaltatecPopoverSmallIconButtonStyle}}\" />");
        // SmallIcon is the item-row style; a code block's copy control sits top-right of the
        // card, so pin it there.
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.VerticalAlignment = VerticalAlignment.Top;
        var glyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            Glyph = "\uE8C8",
            FontSize = 12
        };
        button.Content = glyph;
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        // One timer slot per button, shared by every click on it.
        DispatcherQueueTimer? reset = null;
        button.Click += (_, _) =>
        {
            try
            {
                var package = new DataPackage();
                package.SetText(text);
                Clipboard.SetContent(package);
            }
            catch (Exception)
            {
                return; // clipboard unavailable (another process holds it) — leave the glyph as is
            }
            // Flash the check glyph for a beat, then back to copy (a one-shot timer).
            glyph.Glyph = "\uE73E";
            // Stopping the previous timer makes a quick second click restart the 1.5 s window.
            // Otherwise the earlier tick would restore the copy glyph too soon.
            reset?.Stop();
            reset = button.DispatcherQueue.CreateTimer();
            reset.Interval = TimeSpan.FromSeconds(1.5);
            reset.IsRepeating = false;
            reset.Tick += (_, _) => glyph.Glyph = "\uE8C8";
            reset.Start();
        };
        return button;
    }

    private static Grid ListItem(MarkdownListItem item, Action<string> openLink, WidgetTextStyle style)
    {
        var bodySize = style.BodySize;
        // Each indent level shifts the item 14 px. The -2 top and bottom margins pull neighbouring
        // items closer together.
        var grid = new Grid { ColumnSpacing = 6, Margin = new Thickness(item.Indent * 14, -2, 0, -2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var bullet = (TextBlock)XamlReader.Load(
            $"<TextBlock {Ns} FontSize=\"{bodySize.ToString(CultureInfo.InvariantCulture)}\" MinWidth=\"12\"\n" +
            "           Foreground=\"{ThemeResource JaltatecTextTertiaryBrush}\" />");
        bullet.Text = item.Number is { } n ? $"{n}." : "•";
        // Numbers are right-aligned so "9." and "10." end at the same edge. Bullets are centred in
        // the minimum 12 px column.
        bullet.TextAlignment = item.Number is null ? TextAlignment.Center : TextAlignment.Right;
        grid.Children.Add(bullet);
        var body = Rich(item.Spans, bodySize, "JaltatecTextPrimaryBrush", openLink, style);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    private static RichTextBlock Rich(
        IReadOnlyList<MarkdownSpan> spans,
        double size,
        string foreground,
        Action<string> openLink,
        WidgetTextStyle style,
        FontWeight? weight = null)
    {
        var rt = (RichTextBlock)XamlReader.Load(
            $"<RichTextBlock {Ns} TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"False\"\n" +
            $"               FontSize=\"{size.ToString(CultureInfo.InvariantCulture)}\" Foreground=\"{{ThemeResource {foreground}}}\" />");
        if (weight is { } w)
        {
            rt.FontWeight = w; // headings pass SemiBold
        }
        if (style.Family is { } family)
        {
            rt.FontFamily = family;
        }
        // Line height: when the view's <c>line-height</c> token names a factor, apply it
        // to the RichTextBlock (compact 1.15 / normal 1.4 / relaxed 1.7). An absent token
        // leaves the RichTextBlock's own default.
        if (style.LineHeightFactor is { } factor)
        {
            // BlockLineHeight makes every line use exactly LineHeight, e.g. 12 × 1.4 = 16.8.
            rt.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            rt.LineHeight = size * factor;
        }
        var paragraph = new Paragraph();
        foreach (var span in spans)
        {
            // A run's explicit weight overrides the block's. Non-bold spans therefore take the
            // passed weight, so heading text stays SemiBold.
            var run = new Run { Text = span.Text, FontWeight = span.Bold ? FontWeights.SemiBold : weight ?? FontWeights.Normal };
            run.FontStyle = span.Italic ? FontStyle.Italic : FontStyle.Normal;
            Inline inline = run;
            if (span.Code)
            {
                run.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            }
            if (span.Url is { } url)
            {
                var link = new Hyperlink { UnderlineStyle = UnderlineStyle.Single };
                link.Inlines.Add(inline);
                // Each link captures its own span's URL. Opening it is left entirely to the
                // caller.
                link.Click += (_, _) => openLink(url);
                paragraph.Inlines.Add(link);
            }
            else
            {
                paragraph.Inlines.Add(inline);
            }
        }
        rt.Blocks.Add(paragraph);
        return rt;
    }
}
