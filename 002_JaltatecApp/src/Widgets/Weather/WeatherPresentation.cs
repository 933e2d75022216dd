using System.Globalization;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Jaltatec.Core.Weather;

namespace Jaltatec_App.Widgets.Weather;

/// <summary>
/// Weather formatting shared by the bar glyph, marquee, and popover.
/// </summary>
internal static class WeatherPresentation
{
    public static CultureInfo Culture => Strings.Culture;

    /// <summary>
    /// Rounds to whole degrees in the UI culture: 21.6 in metric gives "22°C".
    /// </summary>
    public static string Temperature(double value, WeatherUnits units) =>
        value.ToString("0", Culture) + "°" + (units is WeatherUnits.Imperial ? "F" : "C");
}
