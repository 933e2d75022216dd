using Jaltatec.Core.AiUsage;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Jaltatec_App.Widgets.AiUsage;

/// <summary>
/// Bar item of the AI usage widget: the bar provider's mark and, per <see cref="AiUsageBarDisplay"/>,
/// the used percent of its session and/or weekly window.
/// </summary>
internal sealed class AiUsageBarItem : UserControl
{
    private const double IconSize = 14;

    private readonly Button _button;
    private readonly StackPanel _content;
    private readonly TextBlock _text;
    private string? _iconProviderId;

    public AiUsageBarItem()
    {
        // The font size comes from JaltatecPrimaryFontSize, or is 12.5 when that resource is
        // missing or not a double.
        _text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = Application.Current.Resources.TryGetValue("JaltatecPrimaryFontSize", out var size) && size is double barSize
                ? barSize : 12.5
        };
        // Tabular digits keep the label width steady as the percent changes.
        Typography.SetNumeralAlignment(_text, FontNumeralAlignment.Tabular);
        _content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 5
        };
        _content.Children.Add(_text);
        _button = new Button
        {
            Style = PopoverKit.Style("JaltatecMenuItemButtonStyle"),
            Content = _content
        };
        Content = _button;
        // A theme change recolours the text at once. Clearing _iconProviderId forces the mark to
        // be rebuilt on the next Update.
        ActualThemeChanged += (_, _) =>
        {
            _text.Foreground = TextBrush();
            // The mark takes its colours when built, so the next update rebuilds it.
            _iconProviderId = null;
        };
        _text.Foreground = TextBrush();
    }

    public ButtonBase Button => _button;

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _button.Height = height;
        _button.Padding = padding;
        _content.Spacing = innerGap;
    }

    public void Update(AiUsageEntry entry, AiUsageOptions options, string barProviderId)
    {
        // The mark is rebuilt only when the bar provider or the theme changes.
        if (!string.Equals(_iconProviderId, barProviderId, StringComparison.OrdinalIgnoreCase))
        {
            // Children holds the text and, once a mark exists, the mark at index 0. The first
            // update has only the text, so nothing is removed.
            if (_content.Children.Count > 1)
            {
                _content.Children.RemoveAt(0);
            }
            _content.Children.Insert(0, AiProviderIcons.Create(barProviderId, IconSize, TextBrush()));
            _iconProviderId = barProviderId;
        }

        var name = AiProviderIds.Find(barProviderId)?.DisplayName ?? barProviderId;
        // A provider missing from the snapshot leaves snapshot null, so both windows are null.
        entry.Snapshot.Providers.TryGetValue(barProviderId, out var snapshot);
        // Without a "session" window the primary window counts as the session, and that can be the
        // weekly window itself.
        var session = snapshot is { Ok: true } ? FindWindow(snapshot, "session") ?? snapshot.PrimaryWindow : null;
        var weekly = snapshot is { Ok: true } ? FindWindow(snapshot, "weekly") : null;

        string? text;
        if (options.BarDisplay == AiUsageBarDisplay.IconOnly)
        {
            text = null;
        }
        else if (session is null && weekly is null)
        {
            // A dash rather than 0% shows that nothing usable has loaded.
            text = entry.IsLoading ? "…" : "—";
        }
        else
        {
            // For example, session 42 and weekly 80 used give "42% · 80%" in SessionAndWeekly.
            // When only one window exists, or both are the same window, that single percent is
            // shown. Weekly falls back to the session.
            text = options.BarDisplay switch
            {
                AiUsageBarDisplay.Weekly => Percent(weekly ?? session),
                AiUsageBarDisplay.SessionAndWeekly when session is not null && weekly is not null
                    && !ReferenceEquals(session, weekly) => $"{Percent(session)} · {Percent(weekly)}",
                _ => Percent(session ?? weekly)
            };
        }

        _text.Text = text ?? string.Empty;
        _text.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;

        // The tooltip names the provider and lists every window, or the error when there is none.
        var tooltip = snapshot switch
        {
            { Ok: true, Windows.Count: > 0 } => name + " — " + string.Join(" · ",
                snapshot.Windows.Select(window => $"{window.Label} {L.F("aiUsage.percentUsed", AiUsageFormatting.ClampPercent(window.UsedPercent))}")),
            { Ok: false, ErrorMessage: { Length: > 0 } error } => name + " — " + error,
            _ => name + " — " + (entry.IsLoading ? L.T("aiUsage.loading") : L.T("aiUsage.noData"))
        };
        // The tooltip doubles as the automation name, so screen readers read the same summary.
        ToolTipService.SetToolTip(_button, tooltip);
        AutomationProperties.SetName(_button, tooltip);
    }

    /// <summary>
    /// Keys match case-insensitively, and the first match wins.
    /// </summary>
    private static AiUsageWindow? FindWindow(AiProviderSnapshot snapshot, string key) =>
        snapshot.Windows.FirstOrDefault(window => string.Equals(window.Key, key, StringComparison.OrdinalIgnoreCase));

    private static string Percent(AiUsageWindow? window) =>
        window is null ? "—" : $"{AiUsageFormatting.ClampPercent(window.UsedPercent)}%";

    private Brush TextBrush() => NativeBarItem.ResolveBrush(ActualTheme, "JaltatecTextPrimaryBrush");
}
