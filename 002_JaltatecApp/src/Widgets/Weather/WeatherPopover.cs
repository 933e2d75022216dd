/*
 * Builds a weather popover with one tab per configured location, each showing current conditions,
 * an hourly strip, a seven-day list with temperature range bars, optional stat tiles and a footer
 * with refresh and settings buttons. Update rebuilds the tab set only when the location list
 * changes, then hands the selected tab id to UpdateTab, which renders that tab's content from the
 * source's Options and its GetEntry result. Each Tab remembers the options instance and entry it
 * was last built from, so an unchanged tab is skipped. A theme change clears that memory, so
 * colors are looked up again through Brush, which picks the high-contrast, light or default theme
 * dictionary. Until Update is first called, no tabs exist.
 */
using Jaltatec.Core.Models;
using Jaltatec.Core.Weather;
using Jaltatec_App.Icons;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Jaltatec_App.Widgets.Weather;

internal sealed class WeatherPopover : UserControl
{
    private const string Dot = "·";

    private readonly WeatherWidgetSource _source;
    private readonly TextBlock _empty;
    private readonly PopoverTabView _tabs = new();
    /// <summary>
    /// Keyed by location id and rebuilt together with the tab view, so every key matches a tab id
    /// added in Update.
    /// </summary>
    private readonly Dictionary<string, Tab> _pages = new();
    /// <summary>
    /// Starts empty, so the first Update with at least one location sees a difference and builds
    /// the tabs.
    /// </summary>
    private IReadOnlyList<WeatherLocation> _locations = Array.Empty<WeatherLocation>();

    public WeatherPopover(WeatherWidgetSource source)
    {
        _source = source;
        _empty = Text(
            Localization.L.T("weather.emptyLocations"),
            "JaltatecPopoverLabel");
        _empty.TextWrapping = TextWrapping.Wrap;
        Content = new Grid { Children = { _tabs, _empty } };
        // Content is built lazily: only the tab being shown is rendered, and other tabs are
        // rendered when first selected.
        _tabs.SelectedTabChanged += (_, id) => UpdateTab(id);
        ActualThemeChanged += (_, _) =>
        {
            // Nulling the cached options makes the ReferenceEquals check in UpdateTab fail, so the
            // next render rebuilds with brushes for the new theme. Only the selected tab is
            // rebuilt here; the others rebuild when they are next selected.
            foreach (var page in _pages.Values) page.Options = null;
            if (_tabs.SelectedTabId is { } id) UpdateTab(id);
        };
    }

    public void Update()
    {
        var options = _source.Options;
        // The empty-state message and the tab view are shown exclusively: exactly one is visible.
        var hasLocations = options.Locations.Count > 0;
        _empty.Visibility = hasLocations ? Visibility.Collapsed : Visibility.Visible;
        _tabs.Visibility = hasLocations ? Visibility.Visible : Visibility.Collapsed;
        // Tabs are torn down and recreated only when the location sequence differs element by
        // element. Otherwise the existing pages and the current selection are kept.
        if (!_locations.SequenceEqual(options.Locations))
        {
            // Read before ClearTabs so the user's tab can be restored if its location still
            // exists.
            var selected = _tabs.SelectedTabId;
            _tabs.ClearTabs();
            _pages.Clear();
            _locations = options.Locations;
            foreach (var location in _locations)
            {
                var page = new Tab();
                _pages.Add(location.Id, page);
                // For the current-location tab, the header prefers the configured current name,
                // then the name resolved in the latest snapshot, then the stored location name.
                _tabs.AddTab(location.Id, location.IsCurrentLocation
                    ? options.CurrentLocationName ?? _source.GetEntry(location.Id)?.Snapshot?.Location.Name ?? location.Name
                    : location.Name,
                    page.Host,
                    icon: location.IsCurrentLocation ? "Location01Icon" : null);
            }
            // Keeps the previous selection when its id survived the rebuild, otherwise falls back
            // to the primary location. If that id has no page, UpdateTab returns at its lookup.
            _tabs.SelectedTabId = selected != null && _pages.ContainsKey(selected)
                ? selected
                : options.PrimaryLocationId;
        }
        // Runs on every Update, not just after a rebuild, so fresh data reaches the visible tab.
        // UpdateTab's cache check skips the rebuild when nothing changed.
        if (_tabs.SelectedTabId is { } id) UpdateTab(id);
    }

    private void UpdateTab(string id)
    {
        if (!_pages.TryGetValue(id, out var page)) return;
        var options = _source.Options;
        var entry = _source.GetEntry(id);
        // Options are compared by reference, so a new options object always forces a rebuild even
        // if its values are identical. The entry is compared with ==.
        if (ReferenceEquals(page.Options, options) && page.Entry == entry) return;
        page.Options = options;
        page.Entry = entry;
        var location = _locations.FirstOrDefault(item => item.Id == id);
        // The header is renamed once a non-blank name for the current location becomes known. Null
        // or whitespace names leave the header as it was.
        if (location?.IsCurrentLocation == true &&
            (options.CurrentLocationName ?? entry?.Snapshot?.Location.Name) is { } currentName &&
            !string.IsNullOrWhiteSpace(currentName))
            _tabs.SetTabHeader(id, currentName);
        // Replaces the whole content tree. The Host control itself stays the same object the tab
        // view was given.
        page.Host.Content = BuildTab(id, location, options, entry);
    }

    /// <summary>
    /// Order of sections: an error line if any, then hero, hourly, daily and stats from the
    /// snapshot, each later section preceded by a divider. A waiting message appears only when
    /// there is neither a snapshot nor an error. The footer is always added, so an error can appear
    /// above the last good snapshot.
    /// </summary>
    private FrameworkElement BuildTab(string id, WeatherLocation? location, WeatherOptions options, WeatherEntry? entry)
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(2, 4, 2, 0) };
        var error = entry?.Error;
        if (error != null)
        {
            var errorText = Text(error, "JaltatecPopoverLabel");
            errorText.TextWrapping = TextWrapping.Wrap;
            errorText.Foreground = Brush("JaltatecToneWarmBrush");
            // Polite live setting lets screen readers announce the error when it appears without
            // interrupting speech in progress.
            AutomationProperties.SetLiveSetting(errorText, AutomationLiveSetting.Polite);
            panel.Children.Add(errorText);
        }

        if (entry?.Snapshot is { } snapshot)
        {
            panel.Children.Add(Hero(snapshot, location, options));
            if (snapshot.Hourly.Count > 0)
            {
                panel.Children.Add(Divider());
                panel.Children.Add(Hourly(snapshot));
            }

            if (snapshot.Daily.Count > 0)
            {
                panel.Children.Add(Divider());
                panel.Children.Add(Daily(snapshot));
            }

            // Stats returns null when every tile is switched off or missing, which avoids a
            // trailing divider with nothing under it.
            if (Stats(snapshot, options) is { } stats)
            {
                panel.Children.Add(Divider());
                panel.Children.Add(stats);
            }
        }
        else if (entry?.Error == null)
        {
            panel.Children.Add(Text(Localization.L.T("weather.waitingForecast"), "JaltatecPopoverLabel"));
        }

        panel.Children.Add(Footer(id, entry));
        return panel;
    }

    private FrameworkElement Hero(WeatherSnapshot snapshot, WeatherLocation? location, WeatherOptions options)
    {
        var current = snapshot.Current;
        var (description, icon) = WeatherCodes.Describe(current.WeatherCode, current.IsDay);
        var stack = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        var isCurrentLocation = location?.IsCurrentLocation == true;
        // Current location: configured current name, then the snapshot's name. Other locations:
        // the stored name, then the snapshot's name.
        var place = isCurrentLocation
            ? options.CurrentLocationName ?? snapshot.Location.Name
            : location?.Name ?? snapshot.Location.Name;
        if (!string.IsNullOrWhiteSpace(place))
        {
            if (isCurrentLocation)
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 5,
                };
                row.Children.Add(new HugeIcon { Icon = "Location01Icon", FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(Text(place, 15, FontWeights.SemiBold));
                // The row gets the place as its automation name, so icon and text are read as one
                // item.
                AutomationProperties.SetName(row, place);
                stack.Children.Add(row);
            }
            else
            {
                stack.Children.Add(Centered(Text(place, 15, FontWeights.SemiBold)));
            }
        }

        var temperatureRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10,
        };
        temperatureRow.Children.Add(ToneIcon(icon, 40));
        var temperature = Text(
            WeatherPresentation.Temperature(current.Temperature, snapshot.Units),
            44,
            FontWeights.Light);
        // A fixed line height keeps the 44-point figure from adding extra vertical space from the
        // font's default leading.
        temperature.LineHeight = 52;
        temperatureRow.Children.Add(temperature);
        stack.Children.Add(temperatureRow);
        stack.Children.Add(Centered(Text(description, "JaltatecPopoverLabel", 13)));

        var today = snapshot.Daily.FirstOrDefault();
        var feels = ShortTemperature(current.ApparentTemperature);
        // Four cases. No daily data and ShowFeelsLike off gives null and no line. No daily data
        // with it on shows only feels-like. With daily data, today's high and low are shown, plus
        // feels-like when enabled.
        var extremes = today == null
            ? options.ShowFeelsLike ? Localization.L.F("weather.feelsLikeValue", feels) : null
            : options.ShowFeelsLike
                ? Localization.L.F("weather.hiLoFeels", ShortTemperature(today.Max), ShortTemperature(today.Min), feels)
                : Localization.L.F("weather.hiLo", ShortTemperature(today.Max), ShortTemperature(today.Min));
        if (extremes is not null)
        {
            var secondaryLine = Centered(Text(extremes, 12, FontWeights.SemiBold));
            secondaryLine.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(secondaryLine);
        }

        // The whole hero is exposed to assistive technology as one name combining place, full
        // temperature and description.
        AutomationProperties.SetName(stack, $"{place}, {WeatherPresentation.Temperature(current.Temperature, snapshot.Units)}, {description}");
        return stack;
    }

    private FrameworkElement Hourly(WeatherSnapshot snapshot)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(SectionHeader("Clock01Icon", Localization.L.T("weather.hourlyForecast")));
        stack.Children.Add(Text(RainSummary(snapshot), 12.5));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        var index = 0;
        // At most 24 hours are shown. At 42 px per cell, the strip can reach 1008 px, which is why
        // it sits in a horizontal scroller.
        foreach (var hour in snapshot.Hourly.Take(24))
        {
            var (description, icon) = WeatherCodes.Describe(hour.WeatherCode, hour.IsDay);
            var cell = new Grid { Width = 42, RowSpacing = 4 };
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Fixed heights for the icon and rain rows keep temperatures aligned across cells,
            // including cells that have no rain text.
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The first cell is labeled as now regardless of its timestamp. Later cells show the
            // two-digit hour.
            var label = index == 0
                ? Localization.L.T("weather.now")
                : hour.Time.ToString("HH", WeatherPresentation.Culture);
            Row(cell, Centered(Text(label, "JaltatecPopoverLabel", 12)), 0);
            Row(cell, Centered(ToneIcon(icon, 20)), 1);
            if (RainAmount(hour) is { } amount)
            {
                var rain = Centered(Text(amount, 10));
                rain.Foreground = Brush("JaltatecToneCoolBrush");
                Row(cell, rain, 2);
            }

            Row(cell, Centered(Text(ShortTemperature(hour.Temperature), 13, FontWeights.SemiBold)), 3);
            var hourly = Localization.L.F("weather.hourlyTooltip", description, hour.PrecipitationProbability);
            ToolTipService.SetToolTip(cell, hourly);
            AutomationProperties.SetName(cell, $"{label}, {ShortTemperature(hour.Temperature)}, {hourly}");
            row.Children.Add(cell);
            index++;
        }

        // Scrolling is horizontal only, with the scroll bar hidden and vertical scrolling
        // disabled.
        stack.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = row,
        });
        return stack;
    }

    private static string RainSummary(WeatherSnapshot snapshot)
    {
        // Reports rain now when the current code counts as wet or at least 0.1 mm is falling.
        if (IsWet(snapshot.Current.WeatherCode) || snapshot.Current.Precipitation >= 0.1)
            return Localization.L.T("weather.rainNow");
        // Take(12).Skip(1) checks hours 1 to 11 and skips the first entry, which the current
        // conditions already cover. Example: probabilities 80, 10, 60 report the time of the third
        // entry.
        var when = snapshot.Hourly.Take(12)
            .Skip(1)
            .FirstOrDefault(hour => hour.PrecipitationProbability >= 50 || hour.Precipitation >= 0.3);
        return when == null
            ? Localization.L.T("weather.noRainAhead")
            : Localization.L.F("weather.rainAround", when.Time.ToString("HH:mm", WeatherPresentation.Culture));
    }

    /// <summary>
    /// Prefers a measured amount of 0.1 mm or more, for example 0.46 shown as "0.5 mm". Otherwise
    /// it shows a probability of 30% or more as a percent. Otherwise it returns null, and the
    /// cell's rain row stays empty.
    /// </summary>
    private static string? RainAmount(HourlyForecast hour) =>
        hour.Precipitation >= 0.1
            ? hour.Precipitation.ToString("0.#", WeatherPresentation.Culture) + " mm"
            : hour.PrecipitationProbability >= 30 ? $"{hour.PrecipitationProbability}%" : null;

    /// <summary>
    /// True for codes 51–67, 80–82 and 95 and above. RainSummary treats these as precipitation
    /// happening now.
    /// </summary>
    private static bool IsWet(int code) =>
        code is >= 51 and <= 67 or >= 80 and <= 82 or >= 95;

    private FrameworkElement Daily(WeatherSnapshot snapshot)
    {
        // Callers add this section only when Daily is non-empty; Min and Max throw on an empty
        // sequence. The minimum and spread come from the shown days only, so all bars share one
        // scale.
        var days = snapshot.Daily.Take(7).ToArray();
        var minimum = days.Min(day => day.Min);
        var spread = days.Max(day => day.Max) - minimum;

        var stack = new StackPanel { Spacing = 0 };
        var header = SectionHeader("Calendar03Icon", Localization.L.T("weather.sevenDayForecast"));
        header.Margin = new Thickness(0, 0, 0, 4);
        stack.Children.Add(header);

        for (var i = 0; i < days.Length; i++)
        {
            var day = days[i];
            if (i > 0) stack.Children.Add(Divider());

            var grid = new Grid { MinHeight = 36, ColumnSpacing = 8 };
            // Fixed columns for label, icon, low, range bar and high. The width 0 is a marker for
            // the star column that holds the range bar.
            foreach (var width in new double[] { 52, 40, 30, 0, 34 })
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = width == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width),
                });

            // Other days use the abbreviated weekday with a trailing period removed and the first
            // letter upper-cased, for example "mar." becomes "Mar".
            var label = i == 0
                ? Localization.L.T("weather.today")
                : Capitalize(day.Date.ToString("ddd", WeatherPresentation.Culture).TrimEnd('.'));
            // Daily rows always use the daytime icon variant.
            var (description, icon) = WeatherCodes.Describe(day.WeatherCode, true);
            Put(grid, Text(label, 12.5, FontWeights.SemiBold), 0);

            var weatherIcon = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            weatherIcon.Children.Add(Centered(ToneIcon(icon, 19)));
            // A total of 0.5 mm or more is shown in whole millimetres and takes priority.
            // Otherwise a probability of 40% or more is shown as a percent.
            if (day.PrecipitationSum is double amount && amount >= 0.5)
            {
                var rain = Centered(Text(amount.ToString("0", WeatherPresentation.Culture) + " mm", 10));
                rain.Foreground = Brush("JaltatecToneCoolBrush");
                weatherIcon.Children.Add(rain);
            }
            else if (day.PrecipitationProbability >= 40)
            {
                var rain = Centered(Text(day.PrecipitationProbability + "%", 10));
                rain.Foreground = Brush("JaltatecToneCoolBrush");
                weatherIcon.Children.Add(rain);
            }

            ToolTipService.SetToolTip(weatherIcon, description);
            Put(grid, weatherIcon, 1);

            var low = Text(ShortTemperature(day.Min), "JaltatecPopoverLabel", 12.5);
            low.HorizontalAlignment = HorizontalAlignment.Right;
            Put(grid, low, 2);
            Put(grid, RangeBar(day, minimum, spread, snapshot.Units), 3);
            var high = Text(ShortTemperature(day.Max), 12.5, FontWeights.SemiBold);
            high.HorizontalAlignment = HorizontalAlignment.Right;
            Put(grid, high, 4);
            AutomationProperties.SetName(grid, $"{label}, {description}, {ShortTemperature(day.Min)} – {ShortTemperature(day.Max)}");
            stack.Children.Add(grid);
        }

        return stack;
    }

    private Grid RangeBar(DailyForecast day, double min, double spread, WeatherUnits units)
    {
        // Positions are fractions of the week's range, turned into three star columns: leading
        // gap, bar, trailing gap. Example: week minimum 10 and spread 10; a day of 12–18 gives
        // 0.2, 0.6 and 0.2 stars. A zero spread makes the bar fill the whole track.
        var low = spread > 0 ? Math.Clamp((day.Min - min) / spread, 0, 1) : 0;
        // Clamping high to at least low keeps the middle width from going negative.
        var high = spread > 0 ? Math.Clamp((day.Max - min) / spread, low, 1) : 1;
        var grid = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center };
        var track = new Border { Background = Brush("JaltatecPopoverTrackBrush"), CornerRadius = new CornerRadius(2) };
        Grid.SetColumnSpan(track, 3);
        grid.Children.Add(track);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(low, GridUnitType.Star) });
        // The 0.02-star floor and the 4 px minimum keep a day with equal high and low visible as a
        // short bar.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(high - low, 0.02), GridUnitType.Star), MinWidth = 4 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - high, GridUnitType.Star) });
        // High contrast uses a single text brush; otherwise the bar is a horizontal gradient from
        // the low temperature's color to the high temperature's color.
        var fill = HighContrast
            ? Brush("JaltatecTextPrimaryBrush")
            : new LinearGradientBrush
            {
                StartPoint = new Point(0, .5),
                EndPoint = new Point(1, .5),
                GradientStops =
                {
                    new GradientStop { Color = TemperatureColor(day.Min, units), Offset = 0 },
                    new GradientStop { Color = TemperatureColor(day.Max, units), Offset = 1 },
                },
            };
        var bar = new Border { Background = fill, CornerRadius = new CornerRadius(2) };
        Put(grid, bar, 1);
        return grid;
    }

    private static Windows.UI.Color TemperatureColor(double value, WeatherUnits units)
    {
        // Imperial values are converted from Fahrenheit to Celsius before the scale lookup. Values
        // below the first stop or above the last take that stop's color.
        var celsius = units == WeatherUnits.Imperial ? (value - 32) * 5 / 9 : value;
        if (celsius <= TemperatureScale[0].Celsius) return TemperatureScale[0].Color;
        for (var i = 1; i < TemperatureScale.Length; i++)
        {
            if (celsius > TemperatureScale[i].Celsius) continue;
            var (low, lowColor) = TemperatureScale[i - 1];
            var (high, highColor) = TemperatureScale[i];
            // Linear interpolation between the two stops around the value, per channel. Example:
            // 6°C lies halfway between the stops at 2 and 10. Math.Round rounds halves to even,
            // giving R 100, G 204, B 208.
            var position = (celsius - low) / (high - low);
            byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * position);
            return Windows.UI.Color.FromArgb(
                255,
                Mix(lowColor.R, highColor.R),
                Mix(lowColor.G, highColor.G),
                Mix(lowColor.B, highColor.B));
        }
        return TemperatureScale[^1].Color;
    }

    /// <summary>
    /// Stops must stay in strictly ascending Celsius order. The search loop relies on that order,
    /// and the divisor high - low relies on no two stops being equal.
    /// </summary>
    private static readonly (double Celsius, Windows.UI.Color Color)[] TemperatureScale =
    {
        (-10, Windows.UI.Color.FromArgb(255, 122, 140, 255)),
        (2, Windows.UI.Color.FromArgb(255, 88, 196, 240)),
        (10, Windows.UI.Color.FromArgb(255, 111, 211, 176)),
        (17, Windows.UI.Color.FromArgb(255, 156, 216, 106)),
        (23, Windows.UI.Color.FromArgb(255, 227, 207, 78)),
        (29, Windows.UI.Color.FromArgb(255, 242, 154, 60)),
        (36, Windows.UI.Color.FromArgb(255, 236, 91, 62)),
    };

    private FrameworkElement? Stats(WeatherSnapshot snapshot, WeatherOptions options)
    {
        var current = snapshot.Current;
        var today = snapshot.Daily.FirstOrDefault();
        // Tile order is fixed: humidity, wind, UV, sunrise. Each tile is included only when its
        // option is on or its value exists.
        var tiles = new List<FrameworkElement>();
        if (options.ShowHumidity)
            tiles.Add(Tile("DropletIcon", Localization.L.T("weather.humidity"),
                $"{current.Humidity}%", HumidityLabel(current.Humidity)));
        if (options.ShowWind)
        {
            var unit = snapshot.Units == WeatherUnits.Imperial ? "mph" : "km/h";
            // The comparison value is converted from mph to km/h so WindLabel's km/h thresholds
            // apply to both unit systems. Example: 10 mph becomes 16.09, labeled gentle. The
            // displayed number stays in the snapshot's own unit.
            var value = snapshot.Units == WeatherUnits.Imperial ? current.WindSpeed * 1.609 : current.WindSpeed;
            tiles.Add(Tile("FastWindIcon", Localization.L.T("weather.wind"),
                current.WindSpeed.ToString("0", WeatherPresentation.Culture) + " " + unit, WindLabel(value)));
        }
        if (today?.UvIndexMax is { } uv)
            tiles.Add(Tile("Sun01Icon", Localization.L.T("weather.uvIndex"), uv.ToString("0", WeatherPresentation.Culture), UvLabel(uv)));
        if (today?.Sunrise is { } sunrise)
            tiles.Add(Tile(
                "SunriseIcon",
                Localization.L.T("weather.sunrise"),
                sunrise.ToString("HH:mm", WeatherPresentation.Culture),
                today.Sunset is { } sunset ? Localization.L.F("weather.sunsetValue", sunset.ToString("HH:mm", WeatherPresentation.Culture)) : null));
        if (tiles.Count == 0) return null;

        // Two tile columns with a 1 px column between them for the vertical divider. Rows
        // alternate auto-height tile rows with 1 px separator rows.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Example: 3 tiles give 2 tile rows and 3 row definitions (tile, separator, tile). Tile 2
        // lands in row 2, column 0, and the cell beside it stays empty.
        var rows = (tiles.Count + 1) / 2;
        for (var i = 0; i < rows * 2 - 1; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = i % 2 == 1 ? new GridLength(1) : GridLength.Auto });
        for (var i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            // Even-index tiles pad on the right and odd-index tiles pad on the left, keeping both
            // clear of the central divider.
            tile.Margin = new Thickness(i % 2 == 0 ? 0 : 14, 10, i % 2 == 0 ? 14 : 0, 10);
            Grid.SetRow(tile, i / 2 * 2);
            Grid.SetColumn(tile, i % 2 * 2);
            grid.Children.Add(tile);
        }

        var divider = new Border
        {
            Background = Brush("JaltatecPopoverDividerBrush"),
            Margin = new Thickness(0, 10, 0, 10),
        };
        Grid.SetColumn(divider, 1);
        // The vertical divider spans every row definition, separator rows included.
        Grid.SetRowSpan(divider, grid.RowDefinitions.Count);
        grid.Children.Add(divider);
        // A separator goes on each odd row, which are the 1 px rows between tile rows.
        for (var row = 1; row < grid.RowDefinitions.Count; row += 2)
        {
            var separator = new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brush("JaltatecPopoverDividerBrush"),
            };
            Grid.SetRow(separator, row);
            Grid.SetColumnSpan(separator, 3);
            grid.Children.Add(separator);
        }
        return grid;
    }

    private FrameworkElement Tile(string icon, string title, string value, string? caption)
    {
        var root = new StackPanel { Spacing = 2 };
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var titleIcon = new HugeIcon
        {
            Icon = icon,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("JaltatecTextSecondaryBrush"),
        };
        label.Children.Add(titleIcon);
        label.Children.Add(Text(title, "JaltatecPopoverLabel", 12, FontWeights.SemiBold));
        root.Children.Add(label);
        root.Children.Add(Text(value, 22, FontWeights.Normal));
        if (caption != null) root.Children.Add(Text(caption, "JaltatecPopoverLabel", 12));
        // The automation name reads title, value and, when present, caption as one phrase.
        AutomationProperties.SetName(root, caption == null ? $"{title}: {value}" : $"{title}: {value}, {caption}");
        return root;
    }

    private static string HumidityLabel(int value) => value switch
    {
        < 30 => Localization.L.T("weather.humidityDry"),
        < 60 => Localization.L.T("weather.humidityComfortable"),
        _     => Localization.L.T("weather.humidityHumid"),
    };

    /// <summary>
    /// Thresholds are in km/h; Stats converts imperial speeds before calling.
    /// </summary>
    private static string WindLabel(double kmh) => kmh switch
    {
        < 2 => Localization.L.T("weather.windCalm"),
        < 12 => Localization.L.T("weather.windLight"),
        < 20 => Localization.L.T("weather.windGentle"),
        < 39 => Localization.L.T("weather.windModerate"),
        _     => Localization.L.T("weather.windStrong"),
    };

    private static string UvLabel(double uv) => uv switch
    {
        < 3 => Localization.L.T("weather.uvLow"),
        < 6 => Localization.L.T("weather.uvModerate"),
        < 8 => Localization.L.T("weather.uvHigh"),
        < 11 => Localization.L.T("weather.uvVeryHigh"),
        _ => Localization.L.T("weather.uvExtreme"),
    };

    private FrameworkElement Footer(string id, WeatherEntry? entry)
    {
        // Equal 64 px side columns keep the update caption centered. Only the right column holds
        // buttons; the left one stays empty as a counterweight.
        var panel = new Grid
        {
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 2),
        };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        var snapshot = entry?.Snapshot;
        if (snapshot != null)
        {
            // The fetch time is converted to local time. Same-day fetches show only the time;
            // older ones also show day and month.
            var fetched = snapshot.FetchedAt.ToLocalTime();
            var date = fetched.Date == DateTime.Today
                ? fetched.ToString("HH:mm", WeatherPresentation.Culture)
                : fetched.ToString("dd/MM HH:mm", WeatherPresentation.Culture);
            var updatedSource = Centered(Text(Localization.L.F("weather.updatedSource", date),
                "JaltatecPopoverCaption"));
            Put(panel, updatedSource, 1);
        }

        // The button's label switches to retry while the entry carries an error.
        var refresh = FooterButton("Refresh01Icon", entry?.Error == null ? Localization.L.T("common.refresh") : Localization.L.T("common.retry"));
        var settings = FooterButton("Settings01Icon", Localization.L.T("weather.openSettings"));
        settings.Click += (_, _) => _source.RequestSettings();
        // Disabling the button stops overlapping refreshes from repeated clicks. The finally block
        // re-enables it even if the refresh throws.
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            try { await _source.RefreshAsync(id); }
            finally { refresh.IsEnabled = true; }
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(refresh);
        actions.Children.Add(settings);
        Put(panel, actions, 2);
        return panel;
    }

    private static Button FooterButton(string icon, string label)
    {
        var button = new Button
        {
            Content = new HugeIcon { Icon = icon, FontSize = 14 },
            Style = (Style)Application.Current.Resources["JaltatecPopoverSmallIconButtonStyle"],
        };
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    private FrameworkElement SectionHeader(string icon, string title)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        panel.Children.Add(new HugeIcon
        {
            Icon = icon,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("JaltatecTextSecondaryBrush"),
        });
        panel.Children.Add(Text(title, "JaltatecPopoverSubheader", 12.5));
        // Marks the header as a level-2 heading so screen-reader users can jump between sections.
        AutomationProperties.SetHeadingLevel(panel, AutomationHeadingLevel.Level2);
        return panel;
    }

    private Border Divider() => new()
    {
        Height = 1,
        Background = Brush("JaltatecPopoverDividerBrush"),
    };

    private HugeIcon ToneIcon(string name, double size)
    {
        var icon = new HugeIcon { Icon = name, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        // The first matching rule wins. Lightning is tested before rain, so a name containing both
        // gets the violet brush. The precipitation substrings are tested before the Moon and Sun
        // prefixes.
        var key = name.Contains("Lightning", StringComparison.Ordinal) ? "JaltatecToneVioletBrush"
            : name.Contains("Rain", StringComparison.Ordinal) || name.Contains("Drizzle", StringComparison.Ordinal)
                || name.Contains("Hail", StringComparison.Ordinal) || name.Contains("Snow", StringComparison.Ordinal) ? "JaltatecToneCoolBrush"
            : name.StartsWith("Moon", StringComparison.Ordinal) ? "JaltatecToneSoftBrush"
            : name.StartsWith("Sun", StringComparison.Ordinal) ? "JaltatecToneWarmBrush"
            : "JaltatecToneNeutralBrush";
        icon.Foreground = Brush(key);
        return icon;
    }

    /// <summary>
    /// A new AccessibilitySettings is read on each access, so each call reflects the system's
    /// current high-contrast state.
    /// </summary>
    private bool HighContrast => new AccessibilitySettings().HighContrast;

    private Brush Brush(string key)
    {
        // High contrast takes precedence over the element's theme. Any theme other than Light uses
        // the Default dictionary.
        var theme = HighContrast ? "HighContrast" : ActualTheme == ElementTheme.Light ? "Light" : "Default";
        // A themed match searched through merged dictionaries wins. The top-level resources come
        // next, and gray is the last resort, so a missing key still yields a brush.
        if (FindThemed(Application.Current.Resources, theme, key) is Brush themed) return themed;
        return Application.Current.Resources.TryGetValue(key, out var resource) && resource is Brush brush
            ? brush : new SolidColorBrush(Colors.Gray);
    }

    private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
    {
        // Depth-first search: this dictionary's own theme dictionary is checked before its merged
        // dictionaries, and the first match found is returned.
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var themedDictionary) &&
            themedDictionary is ResourceDictionary themed && themed.TryGetValue(key, out var value))
            return value;
        foreach (var merged in dictionary.MergedDictionaries)
            if (FindThemed(merged, themeKey, key) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Text is trimmed with an ellipsis unless a caller later sets wrapping, as the empty-state and
    /// error texts do. Size and weight are set as local values, so they override the style's
    /// setters.
    /// </summary>
    private static TextBlock Text(string text, string? style = null, double? size = null, FontWeight? weight = null)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (style != null) label.Style = (Style)Application.Current.Resources[style];
        if (size is double value) label.FontSize = value;
        if (weight is { } fontWeight) label.FontWeight = fontWeight;
        return label;
    }

    private static TextBlock Text(string text, double size, FontWeight? weight = null) =>
        Text(text, null, size, weight);

    /// <summary>
    /// Rounds to whole degrees with no unit letter, for example 21.6 becomes "22°".
    /// </summary>
    private static string ShortTemperature(double value) =>
        value.ToString("0", WeatherPresentation.Culture) + "°";

    private static string Capitalize(string value) =>
        value.Length == 0 ? value : char.ToUpper(value[0], WeatherPresentation.Culture) + value[1..];

    /// <summary>
    /// Returns the same element so centering can be applied inline while building a tree.
    /// </summary>
    private static T Centered<T>(T element) where T : FrameworkElement
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        return element;
    }

    private static void Put(Grid grid, FrameworkElement item, int column)
    {
        Grid.SetColumn(item, column);
        grid.Children.Add(item);
    }

    private static void Row(Grid grid, FrameworkElement item, int row)
    {
        Grid.SetRow(item, row);
        grid.Children.Add(item);
    }

    /// <summary>
    /// Options and Entry record what the content was last built from, for UpdateTab's skip check.
    /// Host is created once and keeps its identity, because the tab view holds it from AddTab.
    /// </summary>
    private sealed class Tab
    {
        public WeatherOptions? Options { get; set; }
        public WeatherEntry? Entry { get; set; }
        public ContentControl Host { get; } = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }
}
