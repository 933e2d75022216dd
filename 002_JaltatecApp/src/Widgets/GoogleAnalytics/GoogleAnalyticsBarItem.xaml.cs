/*
 * A toolbar item that shows Google Analytics user counts as compact text, with an optional live
 * dot, and sets a tooltip that is also used as the button's accessible name. The host sizes it
 * through ApplyMetrics and refreshes it by calling Update with the current entry and options.
 * Update picks a placeholder, realtime count, today count or both, depending on credentials,
 * available data and the bar mode.
 */
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec_App.Localization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.GoogleAnalytics;

public sealed partial class GoogleAnalyticsBarItem : UserControl
{
    public GoogleAnalyticsBarItem()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gives other code in the assembly the inner button, so it can attach handlers or placement
    /// without reaching into the XAML.
    /// </summary>
    internal Button Button => ItemButton;

    public void ApplyMetrics(double height, Thickness padding, double gap)
    {
        ItemButton.Height = height;
        ItemButton.Padding = padding;
        ItemContent.Spacing = gap;
    }

    internal void Update(GoogleAnalyticsEntry entry, GoogleAnalyticsOptions options)
    {
        var activeProp = options.GetActiveProperty();

        // With no credentials or no active property, the item shows the fixed "GA4" label instead
        // of numbers.
        if (!entry.HasCredentials || activeProp is null)
        {
            LiveDot.Visibility = Visibility.Collapsed;
            CountText.Text = "GA4";
        }
        else
        {
            var realtime = entry.Realtime;
            var report = entry.Report;

            if (realtime is null && report is null)
            {
                LiveDot.Visibility = Visibility.Collapsed;
                CountText.Text = "—";
            }
            else
            {
                // The dot appears in every mode except Today, and only when realtime data is
                // present.
                var showDot = options.BarMode != GoogleAnalyticsBarMode.Today && realtime is not null;
                LiveDot.Visibility = showDot ? Visibility.Visible : Visibility.Collapsed;

                // Any mode other than Realtime or Today shows "active · today" when both exist,
                // otherwise whichever one exists, otherwise a dash.
                CountText.Text = options.BarMode switch
                {
                    GoogleAnalyticsBarMode.Realtime => realtime is not null ? FormatCompact(realtime.ActiveUsers) : "—",
                    GoogleAnalyticsBarMode.Today => report is not null ? FormatCompact(report.TodayUsers) : "—",
                    _ => realtime is not null && report is not null
                        ? $"{FormatCompact(realtime.ActiveUsers)} · {FormatCompact(report.TodayUsers)}"
                        : realtime is not null
                            ? FormatCompact(realtime.ActiveUsers)
                            : report is not null ? FormatCompact(report.TodayUsers) : "—",
                };
            }
        }

        // This runs on every branch, so the tooltip and the screen-reader name always match the
        // current state.
        var tooltip = BuildTooltip(entry, activeProp);
        ToolTipService.SetToolTip(ItemButton, tooltip);
        AutomationProperties.SetName(ItemButton, tooltip);
    }

    /// <summary>
    /// Examples: 1,234 gives "1.2k", 1,500,000 gives "1.5M", and 999 gives "999" with
    /// current-culture grouping.
    /// </summary>
    internal static string FormatCompact(long value)
    {
        if (value >= 1_000_000) return $"{value / 1_000_000.0:0.#}M";
        if (value >= 1_000) return $"{value / 1_000.0:0.#}k";
        return value.ToString("N0",
            System.Globalization.CultureInfo.CurrentCulture);
    }

    private static string BuildTooltip(GoogleAnalyticsEntry entry, GoogleAnalyticsPropertyConfig? activeProp)
    {
        var header = activeProp is null
            ? L.T("ga.title")
            : $"{L.T("ga.title")} — {activeProp.EffectiveName}";

        // Priority is both counts, then realtime only, then the error text, then the header alone.
        // A report without realtime data adds no numbers to the tooltip.
        if (entry.Realtime is { } realtime && entry.Report is { } report)
            return $"{header}\n{L.F("ga.tooltipFull", realtime.ActiveUsers, report.TodayUsers)}";
        if (entry.Realtime is { } onlyRt)
            return $"{header}\n{L.F("ga.tooltipRealtime", onlyRt.ActiveUsers)}";
        if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
            return $"{header}\n{entry.ErrorMessage}";
        return header;
    }
}
