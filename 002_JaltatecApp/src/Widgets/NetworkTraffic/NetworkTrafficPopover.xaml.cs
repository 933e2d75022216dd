/*
 * Fills a network traffic popover from a NetworkTrafficState snapshot. Each Update call rewrites
 * the rates, the totals and the active interface's details. The history graph and its scale label
 * are redrawn only when the history differs from the one last drawn. Setting UseBits to a new
 * value clears that remembered history, so the next Update redraws the scale in the new unit.
 */
using System;
using System.Globalization;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Jaltatec_App.Localization;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.NetworkTraffic;

public sealed partial class NetworkTrafficPopover : UserControl {
    private static CultureInfo Culture => Strings.Culture;
    private MetricSeries<TrafficBytes>? _lastHistory;
    private bool _bits;

    public NetworkTrafficPopover() => InitializeComponent();

    public bool UseBits {
        get => _bits;
        set {
            if (_bits != value) {
                _bits = value;
                _lastHistory = null;
            }
        }
    }

    public void Update(NetworkTrafficState state) {
        DownloadText.Text = RateFormatter.Format(state.Rates.Download, _bits, Culture);
        UploadText.Text = RateFormatter.Format(state.Rates.Upload, _bits, Culture);
        DownloadHeroText.Text = DownloadText.Text;
        UploadHeroText.Text = L.F("network.uploadRate", UploadText.Text);
        ReceivedText.Text = ByteFormatter.Format(state.Totals.Download, Culture);
        SentText.Text = ByteFormatter.Format(state.Totals.Upload, Culture);
        var active = state.ActiveInterface;
        NameText.Text     = active?.Name ?? L.T("network.noActiveInterface");
        // A dash stands in when there is no active interface or the field is null.
        TypeText.Text     = active?.Type ?? "—";
        AddressText.Text  = active?.IPv4 ?? "—";
        LinkText.Text     = active is null ? "—" : RateFormatter.FormatLinkSpeed(active.LinkBitsPerSecond, Culture);
        if (Equals(_lastHistory, state.History)) return;
        _lastHistory = state.History;
        // The scale is the largest download or upload value over all samples; for example, samples
        // (5,9) and (12,3) give 12, and an empty history gives 0.
        ulong scale = 0;
        foreach (var sample in state.History) {
            scale = Math.Max(scale, Math.Max(sample.Download, sample.Upload));
        }
        // The floor of 1 keeps the graph maximum nonzero for an empty or all-zero history, while
        // the label still shows the true 0.
        ulong maximum = Math.Max(1UL, scale);
        ScaleText.Text = RateFormatter.Format(scale, _bits, Culture);
        MetricGraph.Update(TrafficCanvas, DownloadLine, state.History, NetworkTrafficState.HistoryCapacity, maximum, sample => sample.Download);
        MetricGraph.Update(TrafficCanvas, UploadLine, state.History, NetworkTrafficState.HistoryCapacity, maximum, sample => sample.Upload);
    }
}
