using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Jaltatec.Core.Finance;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;

namespace Jaltatec_App.Widgets.Finance;

internal sealed partial class FinancePopover
{
    /// <summary>
    /// The list page: header with the manage action, the global error banner, kind filter chips,
    /// one row per watched symbol of the chosen kind, and a footer with the last update and a
    /// refresh button.
    /// </summary>
    private void BuildList ()
    {
        var manage = PopoverKit.IconButton ("Edit02Icon", L.T ("finance.manage"), () => Navigate (new ManagePage ()), small: false, size: 14);
        _root.Children.Add (PopoverKit.Header (ActualTheme, "ChartLineData01Icon", L.T ("finance.title"), null, null, null, manage));
        AddGlobalBanner ();

        var entries = _source.Entries;
        if (entries.Count == 0)
        {
            _root.Children.Add (PopoverKit.Empty (ActualTheme, "ChartLineData01Icon", L.T ("finance.empty"), L.T ("finance.emptyHint")));
            _root.Children.Add (PopoverKit.ActionButton (L.T ("finance.manage"), () => Navigate (new ManagePage ()), primary: true));
            return;
        }

        // Chips appear once the list mixes kinds. A filter whose kind left the list falls back to
        // all, so the list never shows empty behind a stale chip.
        var kinds = entries.Select (KindOf).Distinct ().OrderBy (kind => kind).ToList ();
        if (_filter is { } chosen && !kinds.Contains (chosen))
        {
            _filter = null;
        }

        if (kinds.Count > 1)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            chips.Children.Add (FilterChip (null, L.T ("finance.filterAll")));
            foreach (var kind in kinds)
            {
                chips.Children.Add (FilterChip (kind, KindLabel (kind)));
            }

            _root.Children.Add (PopoverKit.HorizontalStrip (chips));
        }

        var list = new StackPanel { Spacing = 2 };
        foreach (var entry in entries.Where (entry => _filter is null || KindOf (entry) == _filter))
        {
            list.Children.Add (BuildRow (entry));
        }

        _root.Children.Add (list);
        _root.Children.Add (NativeBarItem.Divider (ActualTheme));

        var footer = new Grid { ColumnSpacing = 6 };
        footer.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
        var status = _source.IsRefreshing
            ? L.T ("common.loading")
            : _source.LastUpdated is { } updated
                ? L.F ("finance.updatedAt", FormatQuoteTime (updated))
                : string.Empty;
        footer.Children.Add (NativeBarItem.Text (status, style: "JaltatecPopoverLabel", fontSize: 11));
        var refresh = PopoverKit.IconButton ("Refresh01Icon", L.T ("common.refresh"), _source.RequestRefresh);
        // A refresh in flight disables the button; the source's Changed rebuilds the page after.
        refresh.IsEnabled = !_source.IsRefreshing;
        Grid.SetColumn (refresh, 1);
        footer.Children.Add (refresh);
        _root.Children.Add (footer);
    }
}
