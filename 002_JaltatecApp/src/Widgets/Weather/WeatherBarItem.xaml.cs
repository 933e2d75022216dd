using System.Linq;
using Jaltatec.Core.Models;
using Jaltatec.Core.Weather;
using Jaltatec_App.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Jaltatec_App.Widgets.Weather;

/// <summary>
/// The weather widget on the bar: the current condition icon plus the temperature
/// (and, by setting, the condition text or the day's high/low range) — clicked to
/// anchor the detail popover.
/// </summary>
public sealed partial class WeatherBarItem : UserControl
{
    public WeatherBarItem() => InitializeComponent();

    /// <summary>The bar-sized button, exposed for the popover's dismissal deferral.</summary>
    internal Button Button => ItemButton;

    public void ApplyMetrics(double height, Thickness padding, double gap)
    {
        ItemButton.Height = height;
        ItemButton.Padding = padding;
        ItemContent.Spacing = gap;
    }

    /// <summary>
    /// Refreshes the bar content from the latest state; null = no data yet (shows
    /// the neutral placeholder so the anchor stays clickable).
    /// </summary>
    public void Update(WeatherSnapshot? snapshot, WeatherBarDisplay display)
    {
        if (snapshot is null)
        {
            // A placeholder icon and dash keep the button sized and clickable before the first
            // snapshot arrives.
            ConditionIcon.Icon = "Sun03Icon";
            TemperatureText.Text = "—";
            AutomationProperties.SetName(ItemButton, L.T("weather.title"));
            return;
        }

        var (condition, icon) = WeatherCodes.Describe(snapshot.Current.WeatherCode, snapshot.Current.IsDay);
        var temperature = WeatherPresentation.Temperature(snapshot.Current.Temperature, snapshot.Units);
        ConditionIcon.Icon = icon;
        TemperatureText.Text = display switch
        {
            WeatherBarDisplay.TemperatureAndCondition => $"{temperature} · {condition}",
            WeatherBarDisplay.TemperatureAndRange when snapshot.Daily.FirstOrDefault() is { } today
                => $"{temperature} · {today.Min:0}°/{today.Max:0}°",
            _ => temperature,
        };
        // The accessible name always includes the location and condition, whichever display mode
        // is chosen.
        AutomationProperties.SetName(ItemButton, $"{snapshot.Location.Name}, {temperature}, {condition}");
    }
}
