using Jaltatec_App.Icons;
using Jaltatec_App.Themes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace Jaltatec_App.Widgets.Common;

/// <summary>
/// A status-bar item: a styled button holding a horizontal icon + label pair.
/// Also hosts the small shared builders widget popovers use (dividers, text, meter bars,
/// and the "open settings" link button).
/// </summary>
internal sealed class NativeBarItem : UserControl
{
    private readonly Button _button;
    private readonly StackPanel _content;
    private readonly HugeIcon _icon;
    private readonly TextBlock _text;
    private string? _iconBrushKey;
    private string? _textBrushKey;

    public NativeBarItem(string defaultIcon)
    {
        // The brushes are resolved with ElementTheme.Default here, so ResolveBrush falls back to
        // JaltatecThemeState.Current. ActualThemeChanged later reapplies them for the real theme.
        _icon = new HugeIcon
        {
            Icon = defaultIcon,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ResolveBrush(ElementTheme.Default, "JaltatecTextPrimaryBrush")
        };
        // The glyph is hidden from screen readers. The button's automation name carries the
        // meaning.
        AutomationProperties.SetAccessibilityView(_icon, AccessibilityView.Raw);

        // Falls back to 12.5 when the resource is missing or is not a double.
        _text = new TextBlock
        {
            FontSize = Application.Current.Resources.TryGetValue("JaltatecPrimaryFontSize", out var size) && size is double barSize
                ? barSize : 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ResolveBrush(ElementTheme.Default, "JaltatecTextPrimaryBrush")
        };
        // Tabular digits keep the label width steady as numbers change.
        Typography.SetNumeralAlignment(_text, FontNumeralAlignment.Tabular);

        _content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 5
        };
        _content.Children.Add(_icon);
        _content.Children.Add(_text);

        _button = new Button
        {
            Style = (Style)Application.Current.Resources["JaltatecMenuItemButtonStyle"],
            Content = _content
        };

        Content = _button;

        ActualThemeChanged += (_, _) => ReapplyDefaultBrushes();
    }

    public Button Button => _button;

    public void ApplyMetrics(double height, Thickness padding, double gap)
    {
        _button.Height = height;
        _button.Padding = padding;
        _content.Spacing = gap;
    }

    /// <summary>
    /// Update the displayed icon and label text.
    /// Pass an empty string or null for <paramref name="text"/> to hide the label.
    /// Pass a <paramref name="iconBrushKey"/> / <paramref name="textBrushKey"/> to use a
    /// semantic colour rather than the default primary text brush.
    /// </summary>
    public void Update(string icon, string? text, string accessibleName, string? tooltip = null, string? iconBrushKey = null, string? textBrushKey = null)
    {
        _icon.Icon = icon;
        // The keys are stored so a later theme change recolours with the same semantic brushes.
        // Passing null returns to the primary text brush.
        _iconBrushKey = iconBrushKey;
        _textBrushKey = textBrushKey;
        ReapplyDefaultBrushes();

        if (string.IsNullOrEmpty(text))
        {
            _text.Text = string.Empty;
            _text.Visibility = Visibility.Collapsed;
        }
        else
        {
            _text.Text = text;
            _text.Visibility = Visibility.Visible;
        }

        AutomationProperties.SetName(_button, accessibleName);
        // Without an explicit tooltip, the accessible name is shown.
        ToolTipService.SetToolTip(_button, tooltip ?? accessibleName);
    }

    /// <summary>
    /// Reapply the icon and label brushes for the current theme.
    /// </summary>
    private void ReapplyDefaultBrushes()
    {
        _icon.Foreground = ResolveBrush(ActualTheme, _iconBrushKey ?? "JaltatecTextPrimaryBrush");
        _text.Foreground = ResolveBrush(ActualTheme, _textBrushKey ?? "JaltatecTextPrimaryBrush");
    }

    internal static Brush ResolveBrush(ElementTheme actualTheme, string key)
    {
        if (actualTheme == ElementTheme.Default)
        {
            actualTheme = JaltatecThemeState.Current;
        }
        var accessibility = new AccessibilitySettings();
        // High contrast wins over the app theme. Any theme other than Light maps to the "Default"
        // dictionary.
        var themeKey = accessibility.HighContrast ? "HighContrast"
            : actualTheme == ElementTheme.Light ? "Light" : "Default";

        // Lookup order: the themed dictionaries, then the flat resources, then a gray brush, so a
        // missing key never yields null.
        if (FindThemed(Application.Current.Resources, themeKey, key) is Brush themed)
        {
            return themed;
        }

        return Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush
            ? brush
            : new SolidColorBrush(Colors.Gray);
    }

    // Application.Resources.TryGetValue does not consult the themed sub-dictionaries;
    // walk them explicitly.
    private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
    {
        // The root's own theme dictionary is checked before its merged dictionaries. Merged
        // dictionaries are searched depth-first, and the first match wins.
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var themed) &&
            themed is ResourceDictionary themedDictionary &&
            themedDictionary.TryGetValue(key, out var value))
        {
            return value;
        }

        foreach (var merged in dictionary.MergedDictionaries)
        {
            if (FindThemed(merged, themeKey, key) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// A thin hairline used inside content popovers to separate content regions.
    /// </summary>
    internal static Border Divider(ElementTheme theme) => new()
    {
        Height = 1,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Background = ResolveBrush(theme, "JaltatecPopoverSubtleBorderBrush")
    };

    /// <summary>
    /// The popover text builder. <paramref name="style"/> names an optional style resource;
    /// <paramref name="size"/> and <paramref name="weight"/> override it when given.
    /// <paramref name="fontSize"/> and <paramref name="resourceKey"/> are other names for size and style.
    /// </summary>
    internal static TextBlock Text(string text, string? style = null, double? size = null, Windows.UI.Text.FontWeight? weight = null, double? fontSize = null, string? resourceKey = null)
    {
        style ??= resourceKey;
        size ??= fontSize;
        var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // A missing style key, or a resource that is not a Style, is ignored.
        if (style != null && Application.Current.Resources.TryGetValue(style, out var resource) && resource is Style s)
        {
            block.Style = s;
        }

        // Size and weight are set after the style, so they override it.
        if (size is { } textSize)
        {
            block.FontSize = textSize;
        }

        if (weight is { } fontWeight)
        {
            block.FontWeight = fontWeight;
        }

        return block;
    }

    internal static Grid MeterBar(double ratio, ElementTheme theme, string fillBrushKey)
    {
        // For example, 0.25 gives a 0.25* fill column and a 0.75* empty column. The fill Border
        // sits in column 0 by default.
        var fraction = System.Math.Clamp(ratio, 0, 1);
        var bar = new Grid
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = ResolveBrush(theme, "JaltatecPopoverTileBackgroundBrush")
        };

        // At 0 or below, only the rounded track is drawn, with no columns and no fill.
        if (fraction > 0)
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            var fill = new Border
            {
                CornerRadius = new CornerRadius(3),
                Background = ResolveBrush(theme, fillBrushKey)
            };
            bar.Children.Add(fill);
        }

        return bar;
    }

    /// <summary>The popover "Open settings" affordance: label on the left, an external-link
    /// glyph on the right, full-width, opening the named Windows Settings page.</summary>
    internal static Button SettingsLinkButton(string label, string settingsUri)
    {
        var content = new Grid { ColumnSpacing = 8 };
        // The star column takes the remaining width, pushing the glyph to the right edge. A long
        // label trims with an ellipsis.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(Text(label, size: 12.5));
        var link = new HugeIcon
        {
            Icon = "ExternalLinkIcon",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.65
        };
        Grid.SetColumn(link, 1);
        content.Children.Add(link);

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 7, 8, 7),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = content
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => OpenWindowsSettings(settingsUri);
        return button;
    }

    internal static void OpenWindowsSettings(string uri)
    {
        try
        {
            // UseShellExecute must be true for the shell to resolve a settings URI instead of
            // treating it as an executable path.
            var psi = new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true };
            // The returned Process is only disposed to release its handle, and the call does not
            // wait for it.
            using var _ = System.Diagnostics.Process.Start(psi);
        }
        catch
        {
            // Opening the settings page is best effort; failures are ignored.
        }
    }
}
