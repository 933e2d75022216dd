/*
 * Shows CPU usage in a bar button as percentage text, a history graph, or both. SetDisplay picks
 * which part is visible, and Update redraws the text, tooltip and graph only when a value differs
 * from the cached one. The tooltip text is built on demand from the last cached percentage.
 */
using Jaltatec_App;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec.Widgets.Runtime;

namespace Jaltatec_App.Widgets.Cpu;

/// <summary>
/// One <c>cpu</c> item in the bar: a button showing the percentage text, the rolling
/// mini-graph, or both per <c>displayInBar</c>, with its own hover tooltip.
/// </summary>
public sealed partial class CpuBarItem : UserControl
{
    private readonly LazyToolTip _lazyToolTip;
    private string? _display;
    private int? _lastPercent;
    private MetricSeries<int>? _lastHistory;

    public CpuBarItem()
    {
        InitializeComponent();
        _lazyToolTip = LazyToolTip.Attach(ItemButton, FormatTooltip);
    }

    public ButtonBase Button => ItemButton;

    /// <summary>The bar item's display mode (<c>displayInBar</c>) changed.</summary>
    public void SetDisplay(string display)
    {
        if (_display == display)
        {
            return;
        }
        _display = display;
        HistoryCanvas.Visibility = display == "percent" ? Visibility.Collapsed : Visibility.Visible;
        PercentText.Visibility = display == "graph" ? Visibility.Collapsed : Visibility.Visible;
        // Forgetting the drawn series makes the next Update redraw the graph, which was not kept
        // current while hidden.
        _lastHistory = null;
    }

    public void Update(CpuState state)
    {
        // A missing usage reading becomes null, shown as a dash and as a plain "CPU" tooltip.
        var percent = state.HasUsage ? state.Usage.Total : (int?)null;
        if (_lastPercent != percent)
        {
            _lastPercent = percent;
            PercentText.Text = percent is { } value ? $"{value}%" : "—";
            _lazyToolTip.RefreshIfOpen();
        }

        // A hidden graph is not drawn, so its history is picked up only once it is visible.
        if (HistoryCanvas.Visibility == Visibility.Visible && !Equals(_lastHistory, state.History))
        {
            _lastHistory = state.History;
            MetricGraph.Update(HistoryCanvas, HistoryLine, state.History,
                CpuState.HistoryCapacity, 100, value => value);
        }
    }

    private string FormatTooltip()
    {
        return _lastPercent is { } percent ? $"CPU: {percent}%" : "CPU";
    }
}
