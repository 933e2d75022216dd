/*
 * Builds the analytics widget's flyout in code and rebuilds it when the source's entry or options
 * change. Update compares the source's Entry and Options with the last pair drawn, and only then
 * calls Rebuild. Rebuild clears the root panel and draws either an onboarding view (no credentials
 * or no active property) or a dashboard: header, optional error banner, realtime tile, KPI grid,
 * trend sparkline, top pages and footer. Controls never change the view themselves; they call the
 * source's SelectProperty, SelectPeriod, RefreshAsync or RequestSettings. Brushes are looked up
 * per theme, and a theme change forces a full rebuild.
 */
using System.Diagnostics;
using System.Globalization;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec.Core.GoogleAnalytics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.ViewManagement;
using Windows.UI.Text;

namespace Jaltatec_App.Widgets.GoogleAnalytics;

/// <summary>
/// Rich flyout for the Google Analytics widget — a live / today dashboard with
/// KPIs, a sparkline trend and top pages. Rebuilt from entry plus config and
/// uses the JaltatecPopover theme resources.
/// </summary>
internal sealed class GoogleAnalyticsPopover : UserControl
{
    /// <summary>
    /// Separator character placed between the desktop and mobile shares in the realtime tile.
    /// </summary>
    private const string Dot = "·";

    /// <summary>
    /// These brushes are static, so every popover instance shares them and they do not follow the
    /// theme, unlike the brushes resolved through Brush.
    /// </summary>
    private static readonly SolidColorBrush GaOrangeDark = new(Windows.UI.Color.FromArgb(255, 0xE3, 0x74, 0x00));
    private static readonly SolidColorBrush GaAmber = new(Windows.UI.Color.FromArgb(255, 0xF9, 0xAB, 0x00));
    private static readonly SolidColorBrush GaYellow = new(Windows.UI.Color.FromArgb(255, 0xFB, 0xBC, 0x04));
    private static readonly SolidColorBrush LiveGreen = new(Windows.UI.Color.FromArgb(255, 0x22, 0xC5, 0x5E));
    private static readonly SolidColorBrush DeltaUpBrush = new(Windows.UI.Color.FromArgb(255, 0x4A, 0xDE, 0x80));
    private static readonly SolidColorBrush DeltaDownBrush = new(Windows.UI.Color.FromArgb(255, 0xF8, 0x71, 0x71));
    /// <summary>
    /// The error brushes reuse the color channels of DeltaDownBrush at low alpha (24 and 64 of
    /// 255), so the banner fill and outline stay faint behind the text.
    /// </summary>
    private static readonly SolidColorBrush ErrorBg = new(Windows.UI.Color.FromArgb(24, 0xF8, 0x71, 0x71));
    private static readonly SolidColorBrush ErrorBorder = new(Windows.UI.Color.FromArgb(64, 0xF8, 0x71, 0x71));

    /// <summary>
    /// Supplies the current entry and options and receives every user action from this control; the
    /// popover holds no data beyond the last snapshot it drew.
    /// </summary>
    private readonly GoogleAnalyticsWidgetSource _source;
    /// <summary>
    /// Last entry and options passed to Rebuild. Update skips the rebuild while both still match,
    /// and clearing _lastEntry is how a rebuild is forced.
    /// </summary>
    private GoogleAnalyticsEntry? _lastEntry;
    private GoogleAnalyticsOptions? _lastOptions;
    /// <summary>
    /// True only while Rebuild runs, so the property selector's handler can tell a user's choice
    /// from a selection change that happens while the tree is being recreated.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Single root panel kept for the control's lifetime; Rebuild empties and refills its children
    /// rather than replacing Content.
    /// </summary>
    private readonly StackPanel _root = new() { Spacing = 12, Padding = new Thickness(2, 4, 2, 0) };

    public GoogleAnalyticsPopover(GoogleAnalyticsWidgetSource source)
    {
        _source = source;
        Content = _root;
        // A theme switch changes neither entry nor options, so the cached entry is dropped first
        // to make Update rebuild with brushes looked up for the new theme.
        ActualThemeChanged += (_, _) =>
        {
            _lastEntry = null;
            Update();
        };
        // Initial build; without it the flyout stays empty until something calls Update.
        Update();
    }

    /// <summary>
    /// Public refresh point that rebuilds only when the entry differs from the last one by == or
    /// the options differ by ValueEquals, so repeated calls with unchanged data do no work.
    /// </summary>
    public void Update()
    {
        var entry = _source.Entry;
        var options = _source.Options;
        if (entry == _lastEntry && options.ValueEquals(_lastOptions)) return;
        _lastEntry = entry;
        _lastOptions = options;
        Rebuild(entry, options);
    }

    private void Rebuild(GoogleAnalyticsEntry entry, GoogleAnalyticsOptions options)
    {
        // The flag is reset in finally, so an exception while building never leaves the selector
        // handler permanently muted.
        _syncing = true;
        try
        {
            // All previous elements are discarded; nothing from an earlier build is reused.
            _root.Children.Clear();
            var activeProp = options.GetActiveProperty();

            // A missing credential or a missing active property routes to the onboarding view. The
            // early return skips the dividers and footer, and the finally block still clears
            // _syncing.
            if (!entry.HasCredentials || activeProp is null)
            {
                BuildOnboardingView(hasCredentials: entry.HasCredentials, hasProperty: activeProp is not null);
                return;
            }

            _root.Children.Add(BuildHeader(options, activeProp));
            _root.Children.Add(Divider());

            // The error banner sits above the data rather than replacing it, so a failed refresh
            // still shows whatever realtime and report data the entry carries.
            if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
                _root.Children.Add(BuildErrorBanner(entry.ErrorMessage!));

            // The realtime tile is added even when Realtime is null; it then shows a dash in place
            // of the count.
            _root.Children.Add(BuildRealtimeTile(entry.Realtime));

            // The report sections need a report. The loading message appears only when there is no
            // report yet, so a reload with an existing report keeps showing the old numbers.
            var report = entry.Report;
            if (report is not null)
            {
                _root.Children.Add(BuildKpiGrid(report));
                // A sparkline needs at least two points to form a line, and BuildTrendCard relies
                // on a non-empty Trend for its Max call.
                if (report.Trend.Count >= 2) _root.Children.Add(BuildTrendCard(report));
                // The Count check keeps BuildTopPagesSection from calling Max on an empty list,
                // which would throw.
                if (report.TopPages.Count > 0) _root.Children.Add(BuildTopPagesSection(report.TopPages));
            }
            else if (entry.IsLoading)
            {
                var loading = Text(L.T("ga.loading"), "JaltatecPopoverLabel", size: 12);
                loading.HorizontalAlignment = HorizontalAlignment.Center;
                loading.Margin = new Thickness(0, 10, 0, 10);
                _root.Children.Add(loading);
            }

            _root.Children.Add(Divider());
            _root.Children.Add(BuildFooter(entry, activeProp));
        }
        finally
        {
            _syncing = false;
        }
    }

    // --- header: icon + (property selector or name) + period segmented -------------

    private FrameworkElement BuildHeader(GoogleAnalyticsOptions options, GoogleAnalyticsPropertyConfig activeProp)
    {
        // Three columns: the icon at its natural size, the property name or selector filling the
        // remaining width, and the period segment at its natural size on the right. The icon stays
        // in column 0 by default.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(CreateGaIcon(16));

        // A drop-down appears only when more than one property is configured; with exactly one,
        // the name and id are shown as plain text.
        if (options.Properties.Count > 1)
        {
            var selector = new ComboBox { MinWidth = 135, MaxWidth = 175, FontSize = 12.5, Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
            // Uses the app's pill combo box style when that resource exists and is a Style;
            // otherwise the default ComboBox style stays.
            if (Application.Current?.Resources.TryGetValue("JaltatecSettingsComboBoxStyle", out var comboBoxStyle) == true && comboBoxStyle is Style comboBoxPillStyle)
                selector.Style = comboBoxPillStyle;
            foreach (var prop in options.Properties)
                selector.Items.Add(new ComboBoxItem { Content = prop.EffectiveName, Tag = prop.PropertyId });
            // FindIndex returns -1 when the active id is not in the list, and Max turns that into
            // 0, so the first property is shown selected instead of none.
            selector.SelectedIndex = System.Math.Max(0, options.Properties.FindIndex(p => p.PropertyId == activeProp.PropertyId));
            selector.SelectionChanged += (_, _) =>
            {
                // Ignores selection changes raised during a rebuild; only a user's choice reaches
                // SelectProperty.
                if (_syncing) return;
                if (selector.SelectedItem is ComboBoxItem item && item.Tag is string id)
                    _source.SelectProperty(id);
            };
            Grid.SetColumn(selector, 1);
            header.Children.Add(selector);
        }
        else
        {
            var nameStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(Text(activeProp.EffectiveName, size: 14, weight: FontWeights.SemiBold));
            nameStack.Children.Add(Text("GA4 · " + activeProp.PropertyId, "JaltatecPopoverLabel", size: 11.5));
            Grid.SetColumn(nameStack, 1);
            header.Children.Add(nameStack);
        }

        // The three period buttons form a segmented control. Which one looks active comes from
        // options.SelectedPeriod, not from the click.
        var periodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        periodRow.Children.Add(CreatePeriodPill(L.T("ga.periodToday"), GoogleAnalyticsPeriod.Today, options.SelectedPeriod));
        periodRow.Children.Add(CreatePeriodPill(L.T("ga.period7d"), GoogleAnalyticsPeriod.Last7Days, options.SelectedPeriod));
        periodRow.Children.Add(CreatePeriodPill(L.T("ga.period30d"), GoogleAnalyticsPeriod.Last30Days, options.SelectedPeriod));

        var segmentCard = new Border
        {
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = periodRow
        };
        Grid.SetColumn(segmentCard, 2);
        header.Children.Add(segmentCard);

        return header;
    }

    private Button CreatePeriodPill(string label, GoogleAnalyticsPeriod period, GoogleAnalyticsPeriod current)
    {
        // The active pill gets the track background, semibold weight and the primary text brush;
        // the others are transparent with secondary text.
        var active = period == current;
        var pill = new Button
        {
            Content = label,
            FontSize = 11.5,
            FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
            Padding = new Thickness(8, 3, 8, 3),
            MinWidth = 0,
            MinHeight = 0,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(0),
            Background = active ? Brush("JaltatecPopoverTrackBrush") : new SolidColorBrush(Colors.Transparent),
            Foreground = active ? Brush("JaltatecTextPrimaryBrush") : Brush("JaltatecTextSecondaryBrush")
        };
        // Clicking only notifies the source. The pill's look changes after the source publishes
        // new options and Update rebuilds the header.
        pill.Click += (_, _) => _source.SelectPeriod(period);
        return pill;
    }

    // --- realtime tile -----------------------------------------------------------

    private FrameworkElement BuildRealtimeTile(GaRealtimeSnapshot? rt)
    {
        // Shows the active-user count, or a dash when no realtime snapshot exists. The five-minute
        // count and the device split are added only when a snapshot is present.
        var tile = new StackPanel { Spacing = 6 };

        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var liveStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        liveStack.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = LiveGreen, VerticalAlignment = VerticalAlignment.Center });
        var activeNow = Text(rt?.ActiveUsers.ToString("N0", CultureInfo.CurrentCulture) ?? "—", size: 16, weight: FontWeights.SemiBold);
        // Tabular numerals give every digit the same width, so the count does not shift sideways
        // as it changes between rebuilds.
        Typography.SetNumeralAlignment(activeNow, FontNumeralAlignment.Tabular);
        liveStack.Children.Add(activeNow);
        liveStack.Children.Add(Text(L.T("ga.activeNow"), "JaltatecPopoverLabel", size: 12));
        Grid.SetColumn(liveStack, 0);
        row.Children.Add(liveStack);

        if (rt is not null)
        {
            var fiveMinuteStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            var count = Text(rt.ActiveUsers5m.ToString("N0", CultureInfo.CurrentCulture), size: 13, weight: FontWeights.SemiBold);
            Typography.SetNumeralAlignment(count, FontNumeralAlignment.Tabular);
            fiveMinuteStack.Children.Add(count);
            fiveMinuteStack.Children.Add(Text(L.T("ga.active5m"), "JaltatecPopoverLabel", size: 11.5));
            Grid.SetColumn(fiveMinuteStack, 1);
            row.Children.Add(fiveMinuteStack);
        }

        tile.Children.Add(row);

        // The ActiveUsers > 0 check prevents dividing by zero when nobody is active; the device
        // line is then omitted.
        if (rt is not null && rt.ActiveUsers > 0)
        {
            // Each share is rounded separately with Math.Round's default to-even rule, so the two
            // can miss 100, and tablets count as mobile. Example: 3 desktop, 4 mobile and 1 tablet
            // of 8 users gives 37.5 → 38 and 62.5 → 62.
            var desktopPct = (int)System.Math.Round(rt.DesktopUsers * 100.0 / rt.ActiveUsers);
            var mobilePct = (int)System.Math.Round((rt.MobileUsers + rt.TabletUsers) * 100.0 / rt.ActiveUsers);
            tile.Children.Add(Text($"Desktop {desktopPct}% {Dot} Mobile {mobilePct}%", "JaltatecPopoverLabel", size: 11));
        }

        return new Border
        {
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Child = tile
        };
    }

    // --- KPI grid ----------------------------------------------------------------

    private FrameworkElement BuildKpiGrid(GaReportSnapshot report)
    {
        // Three equal star columns hold users, sessions and page views, each paired with its own
        // delta from the report.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var tile0 = BuildKpiTile(L.T("ga.kpiUsers"), report.Users, report.UsersDeltaPercent);
        var tile1 = BuildKpiTile(L.T("ga.kpiSessions"), report.Sessions, report.SessionsDeltaPercent);
        var tile2 = BuildKpiTile(L.T("ga.kpiViews"), report.PageViews, report.PageViewsDeltaPercent);

        Grid.SetColumn(tile0, 0);
        Grid.SetColumn(tile1, 1);
        Grid.SetColumn(tile2, 2);
        grid.Children.Add(tile0);
        grid.Children.Add(tile1);
        grid.Children.Add(tile2);
        return grid;
    }

    /// <summary>
    /// The value is shortened by GoogleAnalyticsBarItem.FormatCompact, and the delta is drawn only
    /// when the report supplies one.
    /// </summary>
    private Border BuildKpiTile(string label, long value, double? delta)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(Text(label, "JaltatecPopoverLabel", size: 11));

        var valueRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var valueText = Text(GoogleAnalyticsBarItem.FormatCompact(value), size: 17, weight: FontWeights.SemiBold);
        Typography.SetNumeralAlignment(valueText, FontNumeralAlignment.Tabular);
        valueRow.Children.Add(valueText);

        if (delta is not null)
        {
            // Zero counts as positive, so a flat metric shows "+0%" in the up color.
            var positive = delta.Value >= 0;
            var deltaText = new TextBlock
            {
                Text = (positive ? "+" : "") + $"{delta.Value:0.#}%",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = positive ? DeltaUpBrush : DeltaDownBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2)
            };
            Typography.SetNumeralAlignment(deltaText, FontNumeralAlignment.Tabular);
            valueRow.Children.Add(deltaText);
        }

        stack.Children.Add(valueRow);

        return new Border
        {
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 9),
            Child = stack
        };
    }

    // --- trend card (sparkline) --------------------------------------------------

    private FrameworkElement BuildTrendCard(GaReportSnapshot report)
    {
        // Max is floored at 1, so an all-zero trend divides by 1 instead of 0 and the line lies
        // flat along the bottom.
        var maxUsers = System.Math.Max(1, report.Trend.Max(p => p.Users));

        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The hourly label is used for the Today period and the daily label otherwise, based on
        // the report's own period rather than the selected one.
        var trendLabel = Text(
            report.Period == GoogleAnalyticsPeriod.Today ? L.T("ga.trendHourly") : L.T("ga.trendDaily"),
            "JaltatecPopoverLabel", size: 11);
        var peakLabel = Text(L.F("ga.trendPeak", GoogleAnalyticsBarItem.FormatCompact(maxUsers)), "JaltatecPopoverLabel", size: 11);
        Grid.SetColumn(trendLabel, 0);
        Grid.SetColumn(peakLabel, 1);
        topRow.Children.Add(trendLabel);
        topRow.Children.Add(peakLabel);

        // The sparkline uses a fixed 330 by 52 canvas rather than measuring the available width.
        const double width = 330, height = 52;
        var sparkCell = new Canvas { Height = height, Width = width, Margin = new Thickness(0, 6, 0, 0) };
        var line = new Polyline
        {
            Stroke = GaAmber,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        };
        var n = report.Trend.Count;
        // Points are spread evenly from 0 to the full width. With 5 points, step is 330 / 4 =
        // 82.5, so x runs 0, 82.5, 165, 247.5, 330.
        var step = n > 1 ? width / (n - 1) : width;
        for (var i = 0; i < n; i++)
        {
            var x = i * step;
            var ratio = report.Trend[i].Users / (double)maxUsers;
            // Canvas y grows downward, so the value is inverted: a peak (ratio 1) lands at 52 - 4
            // - 42 = 6 and a zero at 48. This leaves 4 units of margin at the bottom and 6 at the
            // top.
            var y = height - 4 - ratio * (height - 10);
            line.Points.Add(new Windows.Foundation.Point(x, y));
        }
        sparkCell.Children.Add(line);

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(topRow);
        stack.Children.Add(sparkCell);

        return new Border
        {
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Child = stack
        };
    }

    // --- top pages ---------------------------------------------------------------

    private FrameworkElement BuildTopPagesSection(IReadOnlyList<GaTopPage> pages)
    {
        // The bar scale comes from the largest count in the whole list, though only the first five
        // entries are drawn, so the order the report gives decides which pages appear.
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(Text(L.T("ga.topPages"), "JaltatecPopoverLabel", size: 11.5, weight: FontWeights.SemiBold));

        var card = new StackPanel { Spacing = 6 };
        // Flooring at 1 avoids division by zero when every page has zero views.
        var maxViews = System.Math.Max(1, pages.Max(p => p.Views));
        foreach (var page in pages.Take(5))
        {
            var item = new StackPanel { Spacing = 4 };

            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var path = Text(page.Path, size: 12);
            var views = Text(GoogleAnalyticsBarItem.FormatCompact(page.Views), "JaltatecPopoverLabel", size: 11.5, weight: FontWeights.SemiBold);
            Typography.SetNumeralAlignment(views, FontNumeralAlignment.Tabular);
            Grid.SetColumn(path, 0);
            Grid.SetColumn(views, 1);
            row.Children.Add(path);
            row.Children.Add(views);
            item.Children.Add(row);

            var ratio = (double)page.Views / maxViews;
            // Two overlaid borders: the track fills the row, and the amber bar on top is
            // left-aligned with a width proportional to views.
            var barHost = new Grid { Height = 2.5 };
            barHost.Children.Add(new Border { Background = Brush("JaltatecPopoverTrackBrush"), CornerRadius = new CornerRadius(1.5) });
            barHost.Children.Add(new Border
            {
                Background = GaAmber,
                CornerRadius = new CornerRadius(1.5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = System.Math.Max(12, 330 * ratio)
            });
            item.Children.Add(barHost);
            card.Children.Add(item);
        }
        section.Children.Add(new Border
        {
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 10),
            Child = card
        });
        return section;
    }

    // --- footer utilities --------------------------------------------------------

    private FrameworkElement BuildFooter(GoogleAnalyticsEntry entry, GoogleAnalyticsPropertyConfig activeProp)
    {
        // The left column shows how long ago data was sampled; the right column holds the refresh,
        // open-in-browser and settings buttons.
        var footer = new Grid { ColumnSpacing = 6 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The realtime sample time is preferred, and the report's time is used only when no
        // realtime snapshot exists. With neither, the not-synced text is shown.
        var updatedAt = entry.Realtime?.SampledAt ?? entry.Report?.SampledAt;
        // The elapsed text is computed once per rebuild and does not tick on its own; it changes
        // only when the popover rebuilds.
        var updatedText = updatedAt is { } at
            ? FormatElapsed(DateTimeOffset.UtcNow - at)
            : L.T("ga.notSynced");
        var meta = Text(updatedText, "JaltatecPopoverLabel", size: 11.5, weight: FontWeights.Normal);
        Grid.SetColumn(meta, 0);
        footer.Children.Add(meta);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var refresh = CreateFooterGhostButton(L.T("ga.refresh"), "RefreshIcon");
        // The returned task is not awaited here, so the click handler returns immediately.
        refresh.Click += (_, _) => _source.RefreshAsync();
        actions.Children.Add(refresh);

        var openGa = CreateFooterGhostButton(L.T("ga.openGa4"), "LinkSquare01Icon");
        // The web address embeds the active property id after a "p" prefix, so it follows whatever
        // property the header shows.
        openGa.Click += (_, _) => OpenUrl($"https://analytics.google.com/analytics/web/#/p{activeProp.PropertyId}/reports/intelligenthome");
        actions.Children.Add(openGa);

        // A null label makes an icon-only button, so the tooltip carries its meaning.
        var settings = CreateFooterGhostButton(null, "Settings01Icon");
        ToolTipService.SetToolTip(settings, L.T("ga.openSettings"));
        settings.Click += (_, _) => _source.RequestSettings();
        actions.Children.Add(settings);

        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);
        return footer;
    }

    /// <summary>
    /// Builds a borderless, transparent button holding an icon and an optional label; an icon-only
    /// button (null label) gets tighter horizontal padding.
    /// </summary>
    private Button CreateFooterGhostButton(string? label, string iconName)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(new HugeIcon
        {
            Icon = iconName,
            FontSize = 12,
            Foreground = Brush("JaltatecTextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        if (!string.IsNullOrWhiteSpace(label))
            content.Children.Add(Text(label, "JaltatecPopoverLabel", size: 11.5));

        return new Button
        {
            Content = content,
            Padding = label is null ? new Thickness(6, 4, 6, 4) : new Thickness(8, 4, 8, 4),
            MinWidth = 0,
            MinHeight = 0,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6)
        };
    }

    // --- progressive onboarding view (missing credentials or property) -------------

    private void BuildOnboardingView(bool hasCredentials, bool hasProperty)
    {
        // Fills _root directly instead of returning an element: a title, a description, four fixed
        // setup steps, a message naming what is missing, and two buttons.
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(CreateGaIcon(15));
        titleRow.Children.Add(Text(L.T("ga.title"), size: 14, weight: FontWeights.SemiBold));
        _root.Children.Add(titleRow);

        var description = Text(L.T("ga.onboardingDesc"), "JaltatecPopoverLabel", size: 12);
        description.TextWrapping = TextWrapping.Wrap;
        _root.Children.Add(description);

        var stepsCard = new StackPanel { Spacing = 5 };
        stepsCard.Children.Add(CreateStepLine("1.", L.T("ga.step1Short")));
        stepsCard.Children.Add(CreateStepLine("2.", L.T("ga.step2Short")));
        stepsCard.Children.Add(CreateStepLine("3.", L.T("ga.step3Short")));
        stepsCard.Children.Add(CreateStepLine("4.", L.T("ga.step4Short")));

        _root.Children.Add(new Border
        {
            Background = Brush("JaltatecPopoverSectionBackgroundBrush"),
            BorderBrush = Brush("JaltatecPopoverSectionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = stepsCard
        });

        // Three cases: both missing, credentials missing, or otherwise property missing. Rebuild
        // calls this only when at least one is missing, so the last branch means credentials exist
        // but no property does.
        var missing = !hasCredentials && !hasProperty ? L.T("ga.missingBoth")
            : !hasCredentials ? L.T("ga.missingCredentials")
            : L.T("ga.missingProperty");
        var missingText = Text(missing, "JaltatecPopoverLabel", size: 11.5);
        missingText.TextWrapping = TextWrapping.Wrap;
        _root.Children.Add(missingText);

        var createSaButton = new Button
        {
            Content = L.T("ga.createServiceAccount"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Opens the service account creation page in the system's default browser through OpenUrl.
        createSaButton.Click += (_, _) => OpenUrl("https://console.cloud.google.com/iam-admin/serviceaccounts/create");
        _root.Children.Add(createSaButton);

        var configureButton = new Button
        {
            Content = L.T("ga.configureNow"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = Application.Current?.Resources.TryGetValue("AccentButtonStyle", out var accentButtonStyle) == true
                ? accentButtonStyle as Style
                : null
        };
        configureButton.Click += (_, _) => _source.RequestSettings();
        _root.Children.Add(configureButton);
    }

    /// <summary>
    /// Draws the mark from three bottom-aligned rounded bars at 38%, 67% and 100% of the height.
    /// For height 16, the bars are 3.5 wide (16 × 0.22 = 3.52, rounded to one decimal) with a 1.75
    /// radius, and 6.08, 10.72 and 16 tall.
    /// </summary>
    private static UIElement CreateGaIcon(double height)
    {
        var barWidth = System.Math.Round(height * 0.22, 1);
        var barRadius = new CornerRadius(barWidth / 2);
        var icon = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = height, VerticalAlignment = VerticalAlignment.Center };
        icon.Children.Add(new Border
        {
            Width = barWidth,
            Height = height * 0.38,
            CornerRadius = barRadius,
            Background = GaOrangeDark,
            VerticalAlignment = VerticalAlignment.Bottom
        });
        icon.Children.Add(new Border
        {
            Width = barWidth,
            Height = height * 0.67,
            CornerRadius = barRadius,
            Background = GaAmber,
            VerticalAlignment = VerticalAlignment.Bottom
        });
        icon.Children.Add(new Border
        {
            Width = barWidth,
            Height = height,
            CornerRadius = barRadius,
            Background = GaYellow,
            VerticalAlignment = VerticalAlignment.Bottom
        });
        return icon;
    }

    /// <summary>
    /// Two-column row: the step number at natural width in the amber brush, and wrapping body text
    /// filling the rest.
    /// </summary>
    private UIElement CreateStepLine(string num, string text)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var numText = new TextBlock { Text = num, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = GaAmber };
        var bodyText = Text(text, size: 11.5);
        bodyText.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(numText, 0);
        Grid.SetColumn(bodyText, 1);
        grid.Children.Add(numText);
        grid.Children.Add(bodyText);
        return grid;
    }

    /// <summary>
    /// Static because it uses only the fixed error brushes, not theme lookups; the message wraps
    /// instead of being trimmed.
    /// </summary>
    private static UIElement BuildErrorBanner(string message)
    {
        return new Border
        {
            Background = ErrorBg,
            BorderBrush = ErrorBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new TextBlock { Text = message, FontSize = 11.5, Foreground = DeltaDownBrush, TextWrapping = TextWrapping.Wrap }
        };
    }

    /// <summary>
    /// Creates a new one-pixel line on each call, since an element can have only one parent and
    /// Rebuild adds two dividers.
    /// </summary>
    private Border Divider() => new()
    {
        Height = 1,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Background = Brush("JaltatecPopoverDividerBrush")
    };

    // --- shared helpers ------------------------------------------------------------

    // Theme resolution: high contrast wins, then the control's own light/dark
    // theme, falling back to plain Resources lookup.
    private bool HighContrast => new AccessibilitySettings().HighContrast;

    /// <summary>
    /// Resolution order: the HighContrast, Light or Default theme dictionary anywhere in the
    /// application resources, then a plain key lookup, then gray, so a missing key never yields a
    /// null brush. Any theme other than Light, including Dark, uses the Default dictionary.
    /// </summary>
    private Brush Brush(string key)
    {
        var themeKey = HighContrast ? "HighContrast"
            : ActualTheme is ElementTheme.Light ? "Light"
            : "Default";
        if (FindThemed(Application.Current!.Resources, themeKey, key) is Brush themed) return themed;
        return (Application.Current.Resources.TryGetValue(key, out var any) && any is Brush fallback)
            ? fallback
            : new SolidColorBrush(Colors.Gray);
    }

    /// <summary>
    /// Checks this dictionary's theme entry first, then each merged dictionary depth-first in
    /// order, and returns the first hit. A key absent at every level yields null.
    /// </summary>
    private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
    {
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var themeDictionary)
            && themeDictionary is ResourceDictionary themed
            && themed.TryGetValue(key, out var value))
            return value;
        foreach (var merged in dictionary.MergedDictionaries)
        {
            var found = FindThemed(merged, themeKey, key);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Every label is vertically centered and ends in an ellipsis when it overflows, unless a
    /// caller turns on wrapping. Size and weight are set after the style, so they override what the
    /// style sets.
    /// </summary>
    private static TextBlock Text(string text, string? style = null, double? size = null, FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (style is not null && Application.Current!.Resources.TryGetValue(style, out var resource) && resource is Style s)
            block.Style = s;
        if (size is double d) block.FontSize = d;
        if (weight is { } w) block.FontWeight = w;
        return block;
    }

    /// <summary>
    /// Under 45 seconds reads as just now. Under an hour shows whole minutes, floored at 1, so 50
    /// seconds reads as 1 minute. Otherwise it shows whole hours, so 150 minutes reads as 2 hours.
    /// Counts are truncated, not rounded.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed.TotalSeconds < 45) return L.T("ga.updatedJustNow");
        if (elapsed.TotalMinutes < 60) return L.F("ga.updatedMinutesAgo", System.Math.Max(1, (int)elapsed.TotalMinutes));
        return L.F("ga.updatedHoursAgo", System.Math.Max(1, (int)elapsed.TotalHours));
    }

    /// <summary>
    /// Shell execution hands the address to the system's default handler. Any exception is
    /// swallowed, so a failed launch leaves the popover unchanged.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
