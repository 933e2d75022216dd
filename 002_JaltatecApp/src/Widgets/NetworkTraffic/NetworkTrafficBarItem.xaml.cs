/*
 * Displays upload and download rates as two texts in a bar button, with a tooltip that is built
 * only when needed. SetOptions chooses which texts are visible and whether rates are shown in
 * bits, then replays the last sample. Update stores each sample, rewrites only the visible texts
 * when the sample changes, and refreshes the tooltip if it is open.
 */
using System.Globalization;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml.Controls;
using Primitives = Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec_App.Localization;

namespace Jaltatec_App.Widgets.NetworkTraffic;

public sealed partial class NetworkTrafficBarItem : UserControl
{
    private static CultureInfo PtBrCulture => Jaltatec.Core.Localization.Strings.Culture;
    private readonly LazyToolTip _lazyToolTip;
    /// <summary>
    /// Any value other than "download" shows upload, and any value other than "upload" shows
    /// download, so an unknown value shows both.
    /// </summary>
    private string _display = "both"; // "both", "upload", "download"
    /// <summary>
    /// Last rates written to the texts; null makes the next Update redraw even if the rates are
    /// equal.
    /// </summary>
    private TrafficBytes? _lastRates;
    private TrafficBytes _rates;
    private bool _bits;
    /// <summary>
    /// Until the first Update, _rates holds no real sample; FormatTooltip and SetOptions check this
    /// flag first.
    /// </summary>
    private bool _hasRates;

    public NetworkTrafficBarItem()
    {
        InitializeComponent();
        _lazyToolTip = LazyToolTip.Attach(ItemButton, FormatTooltip);
    }

    public Primitives.ButtonBase Button => ItemButton;

    public void SetOptions(string display, bool bits)
    {
        if (_display == display && _bits == bits) return;
        _display = display;
        _bits = bits;

        UploadText.Visibility = display == "download"
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        DownloadText.Visibility = display == "upload"
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;

        // Clearing this bypasses the equality check in Update, so the texts are redrawn with the
        // new unit and any newly visible text is filled.
        _lastRates = null;
        if (_hasRates) Update(_rates);
    }

    public void Update(TrafficBytes rates)
    {
        _rates = rates;
        _hasRates = true;
        // _rates is stored before this check, so SetOptions and the tooltip use the latest sample
        // even when redrawing is skipped.
        if (_lastRates == rates) return;
        _lastRates = rates;

        if (UploadText.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
        {
            UploadText.Text = $"↑ {RateFormatter.Format(rates.Upload, _bits, PtBrCulture)}";
        }
        if (DownloadText.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
        {
            DownloadText.Text = $"↓ {RateFormatter.Format(rates.Download, _bits, PtBrCulture)}";
        }

        _lazyToolTip.RefreshIfOpen();
    }

    private string FormatTooltip()
    {
        // Before any sample arrives, the tooltip shows only the localized title.
        if (!_hasRates) return L.T("network.traffic");
        return $"Envio: {RateFormatter.Format(_rates.Upload, _bits, PtBrCulture)} · Recebimento: {RateFormatter.Format(_rates.Download, _bits, PtBrCulture)}";
    }
}
