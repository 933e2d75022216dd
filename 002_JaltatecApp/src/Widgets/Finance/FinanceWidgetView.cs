/*
 * Shows the first watchlist entry as the bar label and creates the popover lazily from the same
 * source. Refresh rebuilds the bar and updates the popover while it is open. ApplyOptions passes
 * settings to the source and resets the change check when the display mode changes.
 */
using System;
using System.Linq;
using Jaltatec.Core.Finance;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Jaltatec_App.Widgets.Finance;

/// <summary>Bar capsule showing a quote (icon, price and/or change) and its detail popover.</summary>
internal sealed class FinanceWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly NativeBarItem _barItem;
    private FinancePopover? _popover;
    /// <summary>
    /// "icon", "price" and "change" select a label layout; any other value shows price and change.
    /// </summary>
    private string _display = "both";
    /// <summary>
    /// Last applied label, tone and tooltip key; null forces the next UpdateBar to apply.
    /// </summary>
    private string? _lastBar;
    private FinanceWidgetSource _source;

    public FinanceWidgetView(FinanceWidgetSource source)
    {
        _source = source;
        _barItem = new NativeBarItem("ChartLineData01Icon");
    }

    public string Id => "finance";
    public Microsoft.UI.Xaml.Controls.Primitives.ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    /// <summary>
    /// Created on first access and reused until ReleasePopover clears it.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= new FinancePopover(_source);
    public double PopoverWidthDip => 360;

    public void ReleasePopover() => _popover = null;
    public void ApplyMetrics(double height, Thickness padding, double innerGap) =>
        _barItem.ApplyMetrics(height, padding, innerGap);
    public void ApplyOptions(WidgetSettings widgets)
    {
        _source.Configure(widgets);
        var display = widgets.GetOption(Id, "display");
        if (display != _display)
        {
            _display = display;
            _lastBar = null;
        }
    }

    public void Refresh(bool popoverOpen)
    {
        UpdateBar();
        if (popoverOpen)
            ((FinancePopover)PopoverContent).Update();
    }

    private void UpdateBar()
    {
        // Only the first watchlist entry reaches the bar.
        var featured = _source.Entries.FirstOrDefault();
        string? label = null, tone = null;
        var tooltip = L.T("finance.title");
        if (featured?.Quote is { } quote)
        {
            var symbol = ShortSymbol(quote.Symbol);
            var price = FinanceWatchlist.FormatPrice(quote.Price, quote.Currency);
            var change = FinanceWatchlist.FormatPercent(quote.ChangePercent);
            label = _display switch
            {
                "icon" => null,
                "price" => $"{symbol} {price}",
                "change" => $"{symbol} {change}",
                _ => $"{symbol} {price} {change}",
            };
            tone = ToneKey(quote.ChangePercent);
            tooltip = $"{quote.Name} · {price} ({change})";
            // A global error means this quote may come from an earlier refresh.
            if (_source.GlobalError is not null)
                tooltip += " · " + L.T("finance.cachedTooltip");
        }
        else if (featured is not null && _display != "icon")
            label = ShortSymbol(featured.Item.Symbol) + " —";

        var key = $"{label}|{tone}|{tooltip}";
        // Skips the native update when nothing visible changed.
        if (key == _lastBar)
            return;
        _lastBar = key;
        _barItem.Update("ChartLineData01Icon", label, tooltip, tooltip, tone);
    }

    internal static string ShortSymbol(string symbol)
    {
        // "^ABC" gives "ABC", "ABCDEF=X" gives "ABC/DEF", "ABCD=X" gives "ABCD", and "ABC-XYZ"
        // gives "ABC".
        var core = symbol.TrimStart('^');
        if (core.EndsWith("=X", StringComparison.Ordinal))
        {
            core = core[..^2];
            return core.Length == 6 ? core[..3] + "/" + core[3..] : core;
        }
        var dash = core.IndexOf('-');
        return dash > 0 ? core[..dash] : core;
    }

    internal static string ToneKey(double change) =>
        change >= 0 ? "JaltatecBatteryChargingBrush" : "JaltatecMeterCriticalBrush";
}
