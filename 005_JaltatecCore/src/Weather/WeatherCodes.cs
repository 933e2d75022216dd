/*
 * Turns a numeric weather code into a pair: a localized text fetched through Strings.Get under a
 * key built from the code, and an icon name. Only codes 0, 1 and 2 change their icon between day
 * and night. Unlisted codes fall back to the "weather.code.unknown" text and the plain
 * "CloudIcon".
 */
using Jaltatec.Core.Localization;

namespace Jaltatec.Core.Weather;

/// <summary>
/// Maps WMO weather interpretation codes to a short localized description and an
/// <https://hugeicons.com/> icon name.
/// </summary>
public static class WeatherCodes
{
    /// <param name="code">WMO weather code.</param>
    /// <param name="isDay">Whether it's daytime (affects the sun/moon variant of icons).</param>
    public static (string Description, string IconName) Describe(int code, bool isDay)
    {
        // Codes 0 and 1 share this icon, so code 1 at night yields "Moon02Icon".
        string sun = isDay ? "Sun03Icon" : "Moon02Icon";
        // Only code 2 uses this icon, so every code from 3 upward keeps the same icon by day or
        // night.
        string cloudSun = isDay ? "SunCloud01Icon" : "MoonCloudIcon";

        // Each listed code has its own key "weather.code.N", while related codes share an icon;
        // for example, 61, 63 and 65 all give "CloudRainIcon". Any other value, negatives
        // included, reaches the default arm instead of throwing.
        return code switch
        {
            0  => (Strings.Get("weather.code.0"),  sun),
            1  => (Strings.Get("weather.code.1"),  sun),
            2  => (Strings.Get("weather.code.2"),  cloudSun),
            3  => (Strings.Get("weather.code.3"),  "CloudIcon"),
            45 => (Strings.Get("weather.code.45"), "CloudFogIcon"),
            48 => (Strings.Get("weather.code.48"), "CloudFogIcon"),
            51 => (Strings.Get("weather.code.51"), "CloudDrizzleIcon"),
            53 => (Strings.Get("weather.code.53"), "CloudDrizzleIcon"),
            55 => (Strings.Get("weather.code.55"), "CloudDrizzleIcon"),
            56 => (Strings.Get("weather.code.56"), "CloudDrizzleIcon"),
            57 => (Strings.Get("weather.code.57"), "CloudDrizzleIcon"),
            61 => (Strings.Get("weather.code.61"), "CloudRainIcon"),
            63 => (Strings.Get("weather.code.63"), "CloudRainIcon"),
            65 => (Strings.Get("weather.code.65"), "CloudRainIcon"),
            66 => (Strings.Get("weather.code.66"), "CloudHailIcon"),
            67 => (Strings.Get("weather.code.67"), "CloudHailIcon"),
            71 => (Strings.Get("weather.code.71"), "CloudSnowIcon"),
            73 => (Strings.Get("weather.code.73"), "CloudSnowIcon"),
            75 => (Strings.Get("weather.code.75"), "CloudSnowIcon"),
            77 => (Strings.Get("weather.code.77"), "CloudSnowIcon"),
            80 => (Strings.Get("weather.code.80"), "CloudRainIcon"),
            81 => (Strings.Get("weather.code.81"), "CloudRainIcon"),
            82 => (Strings.Get("weather.code.82"), "CloudRainIcon"),
            85 => (Strings.Get("weather.code.85"), "CloudSnowIcon"),
            86 => (Strings.Get("weather.code.86"), "CloudSnowIcon"),
            95 => (Strings.Get("weather.code.95"), "CloudLightningIcon"),
            96 => (Strings.Get("weather.code.96"), "CloudLightningIcon"),
            99 => (Strings.Get("weather.code.99"), "CloudLightningIcon"),
            _  => (Strings.Get("weather.code.unknown"), "CloudIcon"),
        };
    }
}
