/*
 * Shows uptime as short text on a bar button and builds its tooltip only on demand. Update stores
 * the state that FormatTooltip later reads, writes the compact text or a dash, then refreshes the
 * tooltip if it is open.
 */
using Jaltatec_App.Localization;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Text;
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT;

namespace Jaltatec_App.Widgets.Uptime;

public sealed partial class UptimeBarItem : UserControl
{
    private readonly LazyToolTip _lazyToolTip;
    private UptimeState _state = UptimeState.Empty;
    /// <summary>
    /// Holds the text last written to the TextBlock, so repeated updates with the same text skip
    /// reassigning it.
    /// </summary>
    private string? _lastCompactText;

    public UptimeBarItem()
    {
        InitializeComponent();
        _lazyToolTip = LazyToolTip.Attach(ItemButton, FormatTooltip);
    }

    public ButtonBase Button => ItemButton;

    public void Update(UptimeState state)
    {
        _state = state;
        var text = state.IsAvailable ? state.CompactText : "—";
        if (!string.Equals(_lastCompactText, text, StringComparison.Ordinal))
        {
            _lastCompactText = text;
            CompactText.Text = text;
        }

        // An open tooltip is rebuilt from the newly stored state; a closed one is formatted when
        // it next opens.
        _lazyToolTip.RefreshIfOpen();
    }

    private string FormatTooltip()
    {
        if (!_state.IsAvailable) return L.T("uptime.title");
        return L.F("uptime.tooltip", _state.DetailText);
    }
}
