/*
 * Shows a finance watchlist popover with three pages: a list of quotes, a detail view for one
 * symbol, and an editor for the watchlist. Every change of page, filter, range or data goes
 * through Rebuild, which clears the root panel and builds the current page again from the shared
 * FinanceWidgetSource. Update compares a text signature of the source data against the one taken
 * at the last Rebuild, and rebuilds only when they differ. Detail charts and search results arrive
 * through async calls that first cancel the previous call, and they are dropped if the user has
 * since moved to another page, symbol or range.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltatec.Core.Finance;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using ManagedCornerRadius = Microsoft.UI.Xaml.CornerRadius;

namespace Jaltatec_App.Widgets.Finance;

internal sealed partial class FinancePopover : UserControl
{
    /// <summary>
    /// Shared data and actions for the watchlist. Every page reads entries, cached details and
    /// search results from it.
    /// </summary>
    private readonly FinanceWidgetSource _source;
    /// <summary>
    /// Single content root. Each Rebuild clears and refills its children, so no element survives
    /// from one page build to the next.
    /// </summary>
    private readonly StackPanel _root = new () { Spacing = 10, Padding = new Thickness (2, 4, 2, 0) };
    /// <summary>
    /// Pages left through Navigate, popped by Back. It is empty at the first page, so Back then
    /// falls back to the list.
    /// </summary>
    private readonly Stack<Page> _history = new ();
    private Page _page = new ListPage ();
    /// <summary>
    /// Asset-kind filter set by the filter chips; null selects the chip created with a null kind.
    /// </summary>
    private FinanceAssetKind? _filter;
    /// <summary>
    /// Chart range for the detail page. It defaults to Day and is reset to Day whenever a list row
    /// opens a detail page.
    /// </summary>
    private FinanceRange _range;
    /// <summary>
    /// Token for the latest detail load. LoadDetail compares the reference against this field to
    /// tell whether its result is stale.
    /// </summary>
    private CancellationTokenSource? _detailCancel;
    private CancellationTokenSource? _searchCancel;
    /// <summary>
    /// Search text kept outside the TextBox, because Rebuild recreates the TextBox and would
    /// otherwise lose what was typed.
    /// </summary>
    private string? _searchQuery;
    private IReadOnlyList<FinanceSearchResult> _searchResults = [];
    /// <summary>
    /// Signature of the data as it was when the current page was built; Update compares against it.
    /// </summary>
    private string _signature = string.Empty;

    public FinancePopover (FinanceWidgetSource source)
    {
        // Rebuilds on theme change because every brush is resolved for the theme in effect at
        // build time.
        _source = source;
        Content = _root;
        ActualThemeChanged += (_, _) => Rebuild ();
        Rebuild ();
    }

    public void Update ()
    {
        // A signature that has not changed means the page already shows the current data, so a
        // refresh tick costs nothing.
        if (Signature () != _signature && _page is not ManagePage)
        {
            // Manage holds an edit buffer (search text, scroll) that a live
            // refresh would wipe out from under the user.
            Rebuild ();
        }
    }

    /// <summary>
    /// Joins symbol, price, quote time and error for each entry, then adds the refresh flag and
    /// global error. Any change in price, a new quote time, an error, or an added, removed or
    /// reordered entry yields a different string.
    /// </summary>
    private string Signature () => string.Join ('|', _source.Entries.Select (entry =>
        $"{entry.Item.Symbol}{entry.Quote?.Price}{entry.Quote?.UpdatedAt}{entry.Error}"))
        + _source.IsRefreshing + _source.GlobalError;

    private void Navigate (Page page)
    {
        // The page being left is saved so that Back returns to it, for example list → detail →
        // back to the list.
        _history.Push (_page);
        _page = page;
        Rebuild ();
    }

    private void Back ()
    {
        _page = _history.Count > 0 ? _history.Pop () : new ListPage ();
        Rebuild ();
    }

    private void Rebuild ()
    {
        // The signature is stored before building, so a later Update sees no change until the
        // source data really moves.
        _signature = Signature ();
        _root.Children.Clear ();
        switch (_page)
        {
            case DetailPage detail:
                BuildDetail (detail.Symbol);
                break;
            case ManagePage:
                BuildManage ();
                break;
            default:
                BuildList ();
                break;
        }
    }

    /// <summary>
    /// Looks a brush up by resource key for the current theme. The result is not tracked after
    /// that, which is why a theme change triggers a full rebuild.
    /// </summary>
    private Brush Brush (string key) => NativeBarItem.ResolveBrush (ActualTheme, key);

    private void AddGlobalBanner ()
    {
        // Without a global error no banner is added. The value "rate" selects the rate-limit text;
        // any other non-null value shows the offline text.
        if (_source.GlobalError is not { } error)
        {
            return;
        }

        var text = NativeBarItem.Text (
            error == "rate" ? L.T ("finance.rateLimited") : L.T ("finance.offline"),
            style: "JaltatecPopoverLabel", fontSize: 11.5);
        text.TextWrapping = TextWrapping.Wrap;
        text.Foreground = Brush ("JaltatecToneWarmBrush");
        _root.Children.Add (text);
    }

    /// <summary>
    /// Prefers the kind reported by the quote. Without a quote, a symbol ending in "=X" counts as
    /// forex and every other symbol as Other.
    /// </summary>
    private static FinanceAssetKind KindOf (FinanceEntry entry) =>
        entry.Quote?.Kind ?? (entry.Item.Symbol.EndsWith ("=X", StringComparison.Ordinal) ? FinanceAssetKind.Forex : FinanceAssetKind.Other);

    private static string KindLabel (FinanceAssetKind kind) => kind switch
    {
        FinanceAssetKind.Crypto => L.T ("finance.filterCrypto"),
        FinanceAssetKind.Stock => L.T ("finance.filterStocks"),
        FinanceAssetKind.Forex => L.T ("finance.filterFx"),
        _ => L.T ("finance.filterOther"),
    };

    private ToggleButton FilterChip (FinanceAssetKind? kind, string label)
    {
        // The chip appears checked when its kind equals the current filter, so the chip for null
        // is the one checked when no filter is set.
        var chip = new ToggleButton { Content = label, IsChecked = _filter == kind };
        chip.Padding = new Thickness (10, 3, 10, 4);
        chip.Height = 26;
        chip.FontSize = 12;
        chip.CornerRadius = new ManagedCornerRadius (13);
        chip.Click += (_, _) =>
        {
            _filter = kind;
            Rebuild ();
        };
        return chip;
    }

    /// <summary>
    /// Builds one list row in four columns: avatar, name labels, sparkline, and price with change.
    /// The star column gives the labels all space that is left.
    /// </summary>
    private FrameworkElement BuildRow (FinanceEntry entry)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        row.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
        // Inserting at index 0 puts the auto-width avatar column first and shifts labels, chart
        // and price to columns 1, 2 and 3.
        row.ColumnDefinitions.Insert (0, new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add (Avatar (entry.Item.Symbol, KindOf (entry), 28));

        var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add (NativeBarItem.Text (FinanceWidgetView.ShortSymbol (entry.Item.Symbol), fontSize: 12.5, weight: FontWeights.SemiBold));
        labels.Children.Add (NativeBarItem.Text (entry.Quote?.Name ?? entry.Item.Name ?? entry.Item.Symbol, style: "JaltatecPopoverLabel", fontSize: 11.5));
        Grid.SetColumn (labels, 1);
        row.Children.Add (labels);

        var right = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        if (entry.Quote is { } quote)
        {
            // One tone brush, chosen from the change percent, colours both the sparkline and the
            // percent text, so the two always agree.
            var tone = Brush (FinanceWidgetView.ToneKey (quote.ChangePercent));
            var chart = PopoverKit.Chart (quote.Points.Select (point => point.Price).ToList (), width: 64, height: 24, tone, false, 1.25);
            chart.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn (chart, 2);
            row.Children.Add (chart);
            var price = NativeBarItem.Text (FinanceWatchlist.FormatPrice (quote.Price, quote.Currency), fontSize: 12.5, weight: FontWeights.SemiBold);
            price.HorizontalAlignment = HorizontalAlignment.Right;
            Typography.SetNumeralAlignment (price, FontNumeralAlignment.Tabular);
            right.Children.Add (price);
            var percent = NativeBarItem.Text (FinanceWatchlist.FormatPercent (quote.ChangePercent), fontSize: 11.5);
            percent.Foreground = tone;
            percent.HorizontalAlignment = HorizontalAlignment.Right;
            right.Children.Add (percent);
        }
        else
        {
            // A dash marks an entry still waiting for its first quote. A warm-toned "unavailable"
            // label marks an entry whose fetch failed.
            var missing = NativeBarItem.Text (entry.Error is null ? "—" : L.T ("finance.unavailable"), style: "JaltatecPopoverLabel", fontSize: 11.5);
            if (entry.Error is not null)
            {
                missing.Foreground = Brush ("JaltatecToneWarmBrush");
            }

            right.Children.Add (missing);
        }

        right.MinWidth = 78;
        Grid.SetColumn (right, 3);
        row.Children.Add (right);
        // Rows without a quote get no tap action, so there is no detail page for a symbol that has
        // no data. Tapping sets the range back to Day before navigating.
        return PopoverKit.Row (row, entry.Quote is null ? null : () =>
        {
            _range = FinanceRange.Day;
            Navigate (new DetailPage (entry.Item.Symbol));
        });
    }

    /// <summary>
    /// Builds the detail page from the cached detail for the current range. For Day it falls back
    /// to the live list quote. If there is still no quote, the page shows a loading body and starts
    /// a fetch.
    /// </summary>
    private void BuildDetail (string symbol)
    {
        var entry = _source.Entries.FirstOrDefault (item => string.Equals (item.Item.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        // The live quote only serves the Day range. Week, Month or Year without a cached detail
        // leave quote null and show the loading state.
        var quote = _source.CachedDetail (symbol, _range) ?? (_range == FinanceRange.Day ? entry?.Quote : null);
        var displayName = quote?.Name ?? entry?.Item.Name ?? symbol;
        _root.Children.Add (PopoverKit.Header (ActualTheme, "ChartLineData01Icon", FinanceWidgetView.ShortSymbol (symbol), displayName, Back, L.T ("finance.back")));

        var ranges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var (range, label) in new[]
        {
            (FinanceRange.Day, "1D"), (FinanceRange.Week, "1W"), (FinanceRange.Month, "1M"), (FinanceRange.Year, "1Y"),
        })
        {
            var chip = new ToggleButton
            {
                Content = label,
                IsChecked = range == _range,
                Padding = new Thickness (12, 3, 12, 4),
                Height = 26,
                FontSize = 12,
                CornerRadius = new ManagedCornerRadius (13),
            };
            // Each range chip reads from _range and rebuilds. The rebuilt page then loads that
            // range if it has no cached detail yet.
            chip.Click += (_, _) =>
            {
                _range = range;
                Rebuild ();
            };
            ranges.Children.Add (chip);
        }

        if (quote is null)
        {
            // The range chips stay usable while loading, so the user can switch ranges before the
            // first fetch ends.
            _root.Children.Add (ranges);
            var loading = NativeBarItem.Text (L.T ("finance.loading"), style: "JaltatecPopoverLabel");
            loading.Margin = new Thickness (0, 40, 0, 40);
            loading.HorizontalAlignment = HorizontalAlignment.Center;
            _root.Children.Add (loading);
            // LoadDetail later replaces the last child, which is this loading text, or rebuilds
            // the whole page.
            LoadDetail (symbol, _range);
            return;
        }

        var tone = Brush (FinanceWidgetView.ToneKey (quote.ChangePercent));
        var status = new StackPanel { Spacing = 0 };
        var hero = new Grid { ColumnSpacing = 12 };
        hero.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
        hero.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        var avatar = Avatar (symbol, quote.Kind, 40);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        hero.Children.Add (avatar);
        Grid.SetColumn (status, 1);
        hero.Children.Add (status);
        var price = NativeBarItem.Text (FinanceWatchlist.FormatPrice (quote.Price, quote.Currency), fontSize: 30, weight: FontWeights.Light);
        Typography.SetNumeralAlignment (price, FontNumeralAlignment.Tabular);
        status.Children.Add (price);
        // A "+" is added only for zero or positive changes; negative values get their sign from
        // the N2 format. For example, Change 1.5 renders as "+1.50" and −2 as "-2.00", followed by
        // the percent and the range name.
        var changeLabel = NativeBarItem.Text (
            $"{(quote.Change >= 0 ? "+" : string.Empty)}{quote.Change.ToString ("N2", CultureInfo.CurrentCulture)} ({FinanceWatchlist.FormatPercent (quote.ChangePercent)}) · {RangeLabel (_range)}", fontSize: 12);
        changeLabel.Foreground = tone;
        status.Children.Add (changeLabel);
        status.Children.Add (NativeBarItem.Text (L.F ("finance.quoteTime", FormatQuoteTime (quote.UpdatedAt)), style: "JaltatecPopoverLabel", fontSize: 11));
        _root.Children.Add (hero);
        _root.Children.Add (ranges);

        var chart = PopoverKit.Chart (quote.Points.Select (point => point.Price).ToList (), width: 340, height: 130, tone, true, 1.75);
        chart.HorizontalAlignment = HorizontalAlignment.Stretch;
        _root.Children.Add (chart);
        // Axis labels need a start time and an end time that differ, so a chart with zero or one
        // point gets no labels.
        if (quote.Points.Count > 1)
        {
            var axis = new Grid ();
            axis.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
            axis.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
            axis.Children.Add (NativeBarItem.Text (FormatAxis (quote.Points [0].Time, _range), style: "JaltatecPopoverLabel", fontSize: 10.5));
            var end = NativeBarItem.Text (FormatAxis (quote.Points [^1].Time, _range), style: "JaltatecPopoverLabel", fontSize: 10.5);
            Grid.SetColumn (end, 1);
            axis.Children.Add (end);
            _root.Children.Add (axis);
        }

        _root.Children.Add (NativeBarItem.Divider (ActualTheme));

        // Provider-reported session stats; nothing is computed here.
        var stats = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        stats.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        stats.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        // The hero reflects the selected range while day high / low / previous
        // close are a day-scoped fact, so they always read from the live quote
        // instead of following the range that was last clicked.
        var day = _source.Entries.FirstOrDefault (item => item.Item.Symbol == symbol)?.Quote ?? quote;
        var pairs = new List<(string Label, string Value)>
        {
            (L.T ("finance.dayHigh"), day.DayHigh is { } dayHigh ? FinanceWatchlist.FormatPrice (dayHigh, day.Currency) : "—"),
            (L.T ("finance.dayLow"), day.DayLow is { } dayLow ? FinanceWatchlist.FormatPrice (dayLow, day.Currency) : "—"),
            (L.T ("finance.yearHigh"), day.YearHigh is { } yearHigh ? FinanceWatchlist.FormatPrice (yearHigh, day.Currency) : "—"),
            (L.T ("finance.yearLow"), day.YearLow is { } yearLow ? FinanceWatchlist.FormatPrice (yearLow, day.Currency) : "—"),
        };
        if (day.Volume is { } volume && volume > 0)
        {
            pairs.Add ((L.T ("finance.volume"), FinanceWatchlist.FormatCompact (volume)));
        }

        pairs.Add ((L.T ("finance.previousClose"), FinanceWatchlist.FormatPrice (day.PreviousClose, day.Currency)));
        // Lays the pairs out two per row and adds a new row at each even index. With volume there
        // are six pairs in rows 0 to 2. Without it, previous close at index 4 sits alone in row 2,
        // column 0.
        for (var index = 0; index < pairs.Count; index++)
        {
            if (index % 2 == 0)
            {
                stats.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
            }

            var cell = new StackPanel { Spacing = 1 };
            cell.Children.Add (NativeBarItem.Text (pairs [index].Label, style: "JaltatecPopoverLabel", fontSize: 11));
            cell.Children.Add (NativeBarItem.Text (pairs [index].Value, fontSize: 12.5, weight: FontWeights.SemiBold));
            Grid.SetRow (cell, index / 2);
            Grid.SetColumn (cell, index % 2);
            stats.Children.Add (cell);
        }

        _root.Children.Add (stats);

        // The first watchlist entry is the one shown on the bar. For that symbol the button reads
        // "on bar" and is disabled; for any other symbol, Move with −15 shifts it toward the
        // front.
        var onBar = _source.Entries.FirstOrDefault ()?.Item.Symbol == symbol;
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        var moveButton = PopoverKit.ActionButton (onBar ? L.T ("finance.onBar") : L.T ("finance.showOnBar"), () => _source.Move (symbol, -15), fill: false);
        moveButton.IsEnabled = !onBar;
        actions.Children.Add (moveButton);
        var webButton = PopoverKit.ActionButton (L.T ("finance.openWeb"), () => OpenWeb (symbol), fill: false);
        Grid.SetColumn (webButton, 1);
        actions.Children.Add (webButton);
        _root.Children.Add (actions);

        // Also covers a Day page drawn from the live quote: the fuller detail is fetched, and
        // LoadDetail rebuilds once it is cached. After that rebuild the cache hit stops any
        // further load.
        if (_source.CachedDetail (symbol, _range) is null)
        {
            LoadDetail (symbol, _range);
        }
    }

    /// <summary>Open the symbol's Yahoo Finance page in the default browser.</summary>
    private static void OpenWeb (string symbol)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler. Escaping keeps symbol
            // characters such as "^" or "=" valid inside the URL path.
            var info = new ProcessStartInfo ("https://finance.yahoo.com/quote/" + Uri.EscapeDataString (symbol)) { UseShellExecute = true };
            // The returned Process, which may be null, is only disposed; the popover does not wait
            // on the browser.
            using var ignored = Process.Start (info);
        }
        catch
        {
            // No handler registered — nothing to do from a popover.
        }
    }

    /// <summary>
    /// Fetches detail for one symbol and range. Each call cancels the one before it and is limited
    /// to 20 seconds. Service errors and cancellation are swallowed; the checks after the await
    /// then decide what the page shows.
    /// </summary>
    private async void LoadDetail (string symbol, FinanceRange range)
    {
        // Cancelling the older token makes its await end. The older call then fails the reference
        // check below and leaves the page untouched.
        _detailCancel?.Cancel ();
        var cancel = _detailCancel = new CancellationTokenSource (TimeSpan.FromSeconds (20));
        try
        {
            await _source.GetDetailAsync (symbol, range, cancel.Token);
        }
        catch (Exception caught) when (caught is FinanceServiceException or OperationCanceledException)
        {
        }

        // Drops the result if a newer load has started, the page is no longer a detail page, or
        // the symbol or range has changed since the call began.
        if (!ReferenceEquals (_detailCancel, cancel) || _page is not DetailPage current
            || current.Symbol != symbol || _range != range)
        {
            return;
        }

        // Success shows up in the source's cache, not in a return value, so a cache hit means a
        // rebuild will now draw the full chart.
        if (_source.CachedDetail (symbol, range) is not null)
        {
            Rebuild ();
            return;
        }

        // A page drawn from the live list quote keeps its chart; there is no loading body to replace.
        if (range == FinanceRange.Day && _source.Entries.Any (item => string.Equals (item.Item.Symbol, symbol, StringComparison.OrdinalIgnoreCase) && item.Quote is not null))
        {
            return;
        }

        // The header stays in place; only the body says why the chart is gone.
        _root.Children.RemoveAt (_root.Children.Count - 1);
        var failed = NativeBarItem.Text (L.T ("finance.chartFailed"), style: "JaltatecPopoverLabel");
        failed.Margin = new Thickness (0, 40, 0, 40);
        failed.HorizontalAlignment = HorizontalAlignment.Center;
        _root.Children.Add (failed);
    }

    // Times in the machine's own culture, with the date only when it is not today.
    private static string FormatQuoteTime (DateTimeOffset time)
    {
        // The "t" short time is used for today's quotes. Older quotes use "g", the short date with
        // short time, both in the current culture.
        var local = time.ToLocalTime ();
        return local.Date == DateTime.Today
            ? local.ToString ("t", CultureInfo.CurrentCulture)
            : local.ToString ("g", CultureInfo.CurrentCulture);
    }

    private static string RangeLabel (FinanceRange range) => range switch
    {
        FinanceRange.Week => L.T ("finance.rangeWeek"),
        FinanceRange.Month => L.T ("finance.rangeMonth"),
        FinanceRange.Year => L.T ("finance.rangeYear"),
        _ => L.T ("finance.rangeDay"),
    };

    /// <summary>
    /// Picks axis label detail by range: the time for Day, the weekday plus time for Week, month
    /// and year for Year, and month and day for Month and any other value.
    /// </summary>
    private static string FormatAxis (DateTimeOffset time, FinanceRange range)
    {
        var local = time.ToLocalTime ();
        return range switch
        {
            FinanceRange.Day => local.ToString ("t", CultureInfo.CurrentCulture),
            FinanceRange.Week => local.ToString ("ddd ", CultureInfo.CurrentCulture) + local.ToString ("t", CultureInfo.CurrentCulture),
            FinanceRange.Year => local.ToString ("MMM yyyy", CultureInfo.CurrentCulture),
            _ => local.ToString ("MMM d", CultureInfo.CurrentCulture),
        };
    }

    /// <summary>
    /// Builds a round tile showing up to two initials, with logo candidates tried in order on top
    /// of it. The initials stay visible until a logo opens, and stay for good if every candidate
    /// fails.
    /// </summary>
    private FrameworkElement Avatar (string symbol, FinanceAssetKind kind, double size)
    {
        // Slashes are removed before the initials are taken, so a short symbol "AB/C" becomes
        // "ABC" and shows "AB".
        var letters = FinanceWidgetView.ShortSymbol (symbol).Replace ("/", string.Empty, StringComparison.Ordinal);
        var initials = NativeBarItem.Text (letters.Length > 2 ? letters [..2] : letters,
            fontSize: size * 0.36, weight: FontWeights.SemiBold);
        initials.HorizontalAlignment = HorizontalAlignment.Center;

        // The tile tint sits behind the logo and shows until it arrives.
        var root = new Grid
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius (size / 2),
            Background = Brush ("JaltatecPopoverTileBackgroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        root.Children.Add (initials);

        var candidates = FinanceLogos.Candidates (symbol, kind);
        if (candidates.Count == 0)
        {
            return root;
        }

        var index = 0;
        // Decodes at twice the tile size, so a 28-pixel avatar asks for a 56-pixel-wide bitmap.
        var bitmap = new BitmapImage { DecodePixelWidth = (int) (size * 2), UriSource = candidates [0] };
        var isForex = kind == FinanceAssetKind.Forex || symbol.EndsWith ("=X", StringComparison.OrdinalIgnoreCase);
        // Forex logos fill the whole circle. Other logos keep a 14% inset and stay fully visible.
        // The image stays invisible until a load succeeds.
        var image = new Image
        {
            Source = bitmap,
            Stretch = isForex ? Stretch.UniformToFill : Stretch.Uniform,
            Margin = new Thickness (isForex ? 0 : size * 0.14),
            Opacity = 0,
        };
        // Once a logo is loaded the initials are hidden and the tile turns white to sit behind the
        // logo.
        bitmap.ImageOpened += (_, _) =>
        {
            image.Opacity = 1;
            initials.Visibility = Visibility.Collapsed;
            root.Background = new SolidColorBrush (Colors.White);
        };
        bitmap.ImageFailed += (_, _) =>
        {
            // Each failure moves on to the next candidate URI. After the last one fails nothing
            // more is tried, and the initials remain.
            index++;
            if (index < candidates.Count)
            {
                bitmap.UriSource = candidates [index];
            }
        };
        root.Children.Add (image);
        return root;
    }

    /// <summary>
    /// Builds the watchlist editor: a debounced symbol search, a results list, and the current
    /// entries with reorder and remove buttons. Each edit rebuilds the page. The search text and
    /// results live in fields so that they survive those rebuilds.
    /// </summary>
    private void BuildManage ()
    {
        _root.Children.Add (PopoverKit.Header (ActualTheme, "Edit02Icon", L.T ("finance.manage"), L.F ("finance.manageCount", _source.Count, 15), Back, L.T ("finance.back")));

        // The TextBox is new on every rebuild, so its text is restored from _searchQuery.
        var search = new TextBox { PlaceholderText = L.T ("finance.searchPlaceholder"), Text = _searchQuery ?? string.Empty };
        var results = new StackPanel { Spacing = 2 };
        search.TextChanged += async (_, _) =>
        {
            _searchQuery = search.Text;
            _searchCancel?.Cancel ();
            // Each keystroke cancels the previous token. Only input followed by 350 ms without
            // typing reaches SearchAsync.
            var cancel = _searchCancel = new CancellationTokenSource ();
            try
            {
                await Task.Delay (350, cancel.Token);
                _searchResults = await _source.SearchAsync (search.Text, cancel.Token);
            }
            catch (Exception caught) when (caught is OperationCanceledException or FinanceServiceException)
            {
                // A cancelled token means a newer keystroke took over, so this handler stops
                // without touching the results. A service error without cancellation clears the
                // results instead.
                if (cancel.IsCancellationRequested)
                {
                    return;
                }

                _searchResults = [];
            }

            RenderResults (results, search.Text);
        };
        search.KeyDown += (_, args) =>
        {
            if (args.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }

            // Enter does nothing unless the text normalizes to a symbol; in that case the key is
            // marked handled.
            var typed = FinanceWatchlist.NormalizeSymbol (search.Text);
            if (typed is null)
            {
                return;
            }

            args.Handled = true;
            // The pending search may not have landed yet; an unknown symbol is
            // still addable, resolving against the provider on the next fetch.
            var best = _searchResults.FirstOrDefault ();
            // The first search result wins over the typed text, and the typed symbol is used only
            // when there are no results.
            if (best is not null)
            {
                _source.Add (best.Symbol, best.Name);
            }
            else
            {
                _source.Add (typed);
            }

            // Clears the query and results and rebuilds, which also redraws the list with the new
            // entry.
            ClearSearch ();
        };
        _root.Children.Add (search);
        _root.Children.Add (results);
        RenderResults (results, _searchQuery);

        var hint = NativeBarItem.Text (L.T ("finance.symbolHint"), style: "JaltatecPopoverLabel", fontSize: 11);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Opacity = 0.8;
        _root.Children.Add (hint);
        _root.Children.Add (PopoverKit.Section (L.T ("finance.watchlist")));
        var list = new StackPanel { Spacing = 2 };
        var entries = _source.Entries;
        // Entry 0 carries the "on bar" tag. The up button is disabled for the first entry and the
        // down button for the last.
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries [index];
            var symbol = entry.Item.Symbol;
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
            row.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add (Avatar (symbol, KindOf (entry), 24));

            var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn (labels, 1);
            labels.Children.Add (NativeBarItem.Text (FinanceWidgetView.ShortSymbol (symbol) + (index == 0 ? "  · " + L.T ("finance.onBar") : string.Empty), fontSize: 12.5, weight: FontWeights.SemiBold));
            labels.Children.Add (NativeBarItem.Text (entry.Quote?.Name ?? entry.Item.Name ?? symbol, style: "JaltatecPopoverLabel", fontSize: 11.5));
            row.Children.Add (labels);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var up = PopoverKit.IconButton ("ArrowUp01Icon", L.T ("finance.moveUp"), () =>
            {
                _source.Move (symbol, -1);
                Rebuild ();
            }, fill: true, iconSize: 12);
            up.IsEnabled = index > 0;
            buttons.Children.Add (up);
            var down = PopoverKit.IconButton ("ArrowDown01Icon", L.T ("finance.moveDown"), () =>
            {
                _source.Move (symbol, 1);
                Rebuild ();
            }, fill: true, iconSize: 12);
            down.IsEnabled = index < entries.Count - 1;
            buttons.Children.Add (down);
            buttons.Children.Add (PopoverKit.IconButton ("Delete02Icon", L.T ("finance.remove"), () =>
            {
                _source.Remove (symbol);
                Rebuild ();
            }, fill: true, iconSize: 12));
            Grid.SetColumn (buttons, 2);
            row.Children.Add (buttons);
            list.Children.Add (PopoverKit.Row (row));
        }

        // The 300-pixel limit lets a long watchlist scroll while the search box stays in view.
        _root.Children.Add (new ScrollViewer { MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });

        // Focus is set on Loaded because the TextBox cannot take focus before it is in the visual
        // tree.
        search.Loaded += (_, _) => search.Focus (FocusState.Programmatic);
    }

    private void ClearSearch ()
    {
        _searchQuery = null;
        _searchResults = [];
        Rebuild ();
    }

    /// <summary>
    /// Fills the results panel for the current query. A blank query leaves it empty. When there are
    /// no results, a typed symbol that normalizes still gets one synthetic row. Otherwise the first
    /// six results are shown.
    /// </summary>
    private void RenderResults (StackPanel panel, string? query)
    {
        panel.Children.Clear ();
        if (string.IsNullOrWhiteSpace (query))
        {
            return;
        }

        if (_searchResults.Count == 0)
        {
            // Typed-but-unknown symbols stay addable: the provider search index
            // lags new listings, while the quote endpoint knows them.
            if (FinanceWatchlist.NormalizeSymbol (query) is { } typed)
            {
                // The synthetic result uses the normalized symbol, an "add typed" label as its
                // name, kind Other and no exchange.
                panel.Children.Add (ResultRow (new FinanceSearchResult (typed, L.T ("finance.addTyped"), FinanceAssetKind.Other, null)));
            }

            return;
        }

        foreach (var result in _searchResults.Take (6))
        {
            panel.Children.Add (ResultRow (result));
        }
    }

    private FrameworkElement ResultRow (FinanceSearchResult result)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        row.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
        var labels = new StackPanel { Spacing = 1 };
        labels.Children.Add (NativeBarItem.Text (result.Symbol, fontSize: 12.5, weight: FontWeights.SemiBold));
        // The exchange is appended after a dot only when the result has one.
        labels.Children.Add (NativeBarItem.Text (result.Exchange is null ? result.Name : result.Name + " · " + result.Exchange, style: "JaltatecPopoverLabel", fontSize: 11.5));
        row.Children.Add (labels);
        // Symbols already on the watchlist show a tick and a disabled button. The button is also
        // disabled once the watchlist holds 15 entries.
        var added = _source.Contains (result.Symbol);
        var add = PopoverKit.IconButton (added ? "Tick02Icon" : "Add01Icon", L.T ("finance.addAsset"), () =>
        {
            // Add reports success. The search is cleared only then, so after a rejected add the
            // query and results stay on screen.
            if (_source.Add (result.Symbol, result.Name))
            {
                ClearSearch ();
            }
        }, fill: true, iconSize: 12);
        add.IsEnabled = !added && _source.Count < 15;
        Grid.SetColumn (add, 1);
        row.Children.Add (add);
        return PopoverKit.Row (row);
    }

    /// <summary>
    /// Page markers for Rebuild's switch. Any page other than detail or manage builds the list. As
    /// records, detail pages with the same symbol compare equal.
    /// </summary>
    private abstract record Page;

    private sealed record ListPage : Page;

    private sealed record DetailPage (string Symbol) : Page;

    private sealed record ManagePage : Page;
}
