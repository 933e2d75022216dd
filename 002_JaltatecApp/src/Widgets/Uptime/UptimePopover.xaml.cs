/*
 * Fills the uptime popover's fields from an UptimeState on each Update call, showing a dash in
 * each field and an empty detail line when the state is not available.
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
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT;

namespace Jaltatec_App.Widgets.Uptime;

public sealed partial class UptimePopover : UserControl
{
    public UptimePopover()
    {
        InitializeComponent();
    }

    public void Update(UptimeState state)
    {
        CompactText.Text = state.IsAvailable ? state.CompactText : "—";
        DetailText.Text = state.IsAvailable ? state.DetailText : string.Empty;
        // Boot time uses the "g" short date and short time pattern of the current culture.
        BootTimeText.Text = state.IsAvailable ? state.BootTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "—";
        // A dash is also shown when the state is available but the version is null or whitespace,
        // so the null-forgiving read only sees a non-blank value.
        WindowsVersionText.Text = state.IsAvailable && !string.IsNullOrWhiteSpace(state.WindowsVersion)
            ? state.WindowsVersion!
            : "—";
    }
}
