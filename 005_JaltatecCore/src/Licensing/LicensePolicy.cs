using Jaltatec.Core.Models;

namespace Jaltatec.Core.Licensing;

/// <summary>
/// What the license allows. With Pro access (trial running or licensed) everything is allowed.
/// In free mode only the primary display gets a bar and only the built-in widgets run; native
/// modules and package widgets are paused.
/// </summary>
public static class LicensePolicy
{
    public static bool IsDisplayAllowed(DisplayInfo display, IReadOnlyList<DisplayInfo> allDisplays, LicenseStatus status) =>
        status.HasProAccess
        || display.IsPrimary
        // Without a reported primary the first display stands in for it, so one bar always shows.
        || !allDisplays.Any(item => item.IsPrimary) && allDisplays.Count > 0 && allDisplays[0] == display;

    public static bool IsWidgetAllowed(string widgetId, LicenseStatus status) =>
        status.HasProAccess
        || WidgetCatalog.BuiltIns.Any(descriptor => string.Equals(descriptor.Id, widgetId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The settings as the bars apply them: with Pro access the same instance, otherwise a copy in
    /// which every widget the license does not allow is switched off. The user's own settings are
    /// left as they are, so everything comes back with Pro access.
    /// </summary>
    public static JaltatecSettings ProjectEffectiveSettings(JaltatecSettings settings, LicenseStatus status)
    {
        if (status.HasProAccess)
        {
            return settings;
        }

        var projected = settings.Clone();
        foreach (var id in WidgetCatalog.Modules.Select(descriptor => descriptor.Id)
                     .Concat(settings.Widgets.Modules.Keys)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            if (!IsWidgetAllowed(id, status) && projected.Widgets.IsEnabled(id))
            {
                projected.Widgets.SetEnabled(id, false);
            }
        }

        return projected;
    }

    /// <summary>
    /// Counts what the user has switched on but the license pauses: connected displays that would
    /// get a bar, enabled native modules and enabled package widgets. All zero with Pro access.
    /// </summary>
    public static PausedFeaturesSummary SummarizePausedFeatures(
        JaltatecSettings settings,
        IReadOnlyList<DisplayInfo> displays,
        LicenseStatus status)
    {
        if (status.HasProAccess)
        {
            return new PausedFeaturesSummary(0, 0, 0);
        }

        var allDisplays = string.Equals(settings.Displays.Mode, "all", StringComparison.OrdinalIgnoreCase);
        var enabledDisplays = (settings.Displays.Enabled ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var extraDisplays = displays.Count(display =>
            !IsDisplayAllowed(display, displays, status)
            && (allDisplays || enabledDisplays.Contains(display.StableId)));
        var nativeModules = WidgetCatalog.NativeModules.Count(descriptor =>
            settings.Widgets.IsEnabled(descriptor.Id) && !IsWidgetAllowed(descriptor.Id, status));
        var packageWidgets = WidgetCatalog.Packages.Count(descriptor =>
            settings.Widgets.IsEnabled(descriptor.Id) && !IsWidgetAllowed(descriptor.Id, status));
        return new PausedFeaturesSummary(extraDisplays, nativeModules, packageWidgets);
    }
}
