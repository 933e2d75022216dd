/*
 * Builds the localized descriptor lists for the native widgets and republishes every list the
 * catalog exposes. BuildBuiltIns and BuildNativeModules create new descriptors on each call,
 * reading each name and summary through Strings.Get, so the text matches the language active at
 * that moment. RefreshLocalizedDescriptors runs on each Strings.LanguageChanged event, which the
 * static constructor subscribes to. It rebuilds both native lists and recombines them with the
 * current external packages. All of the catalog's shared static lists are written here with
 * Volatile.Write and read by the public properties with Volatile.Read.
 */
namespace Jaltatec.Core.Models;

/// <summary>Catálogo (nativos).</summary>
public static partial class WidgetCatalog
{
    /// <summary>
    /// Arguments are id, localized name, region, priority, IsEnabled and IsAvailable. Media is the
    /// only built-in with IsEnabled false. The right-side priorities here do not shape
    /// DefaultRightOrder, because that property appends Battery, Network, Volume, ControlCenter and
    /// Clock in a fixed order after the modules.
    /// </summary>
    private static IReadOnlyList<WidgetDescriptor> BuildBuiltIns() =>
    [
        new(ActiveApp, Jaltatec.Core.Localization.Strings.Get("catalog.widget.activeApp.name"), WidgetRegion.Left, 10, true, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.activeApp.summary") },
        new(Clock, Jaltatec.Core.Localization.Strings.Get("catalog.widget.clock.name"), WidgetRegion.Right, 10, true, true) { Category = WidgetCategories.Productivity, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.clock.summary") },
        new(Battery, Jaltatec.Core.Localization.Strings.Get("catalog.widget.battery.name"), WidgetRegion.Right, 20, true, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.battery.summary") },
        new(Network, Jaltatec.Core.Localization.Strings.Get("catalog.widget.network.name"), WidgetRegion.Right, 30, true, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.network.summary") },
        new(Volume, Jaltatec.Core.Localization.Strings.Get("catalog.widget.volume.name"), WidgetRegion.Right, 40, true, true) { Category = WidgetCategories.Media, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.volume.summary") },
        new(ControlCenter, Jaltatec.Core.Localization.Strings.Get("catalog.widget.controlCenter.name"), WidgetRegion.Right, 45, true, true) { Category = WidgetCategories.Utilities, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.controlCenter.summary") },
        new(Media, Jaltatec.Core.Localization.Strings.Get("catalog.widget.media.name"), WidgetRegion.Center, 10, false, true) { Category = WidgetCategories.Media, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.media.summary") }
    ];

    /// <summary>
    /// Every native module sits in the right region, and only Notifications and Privacy start
    /// enabled. DefaultRightOrder sorts these by Priority with a stable OrderBy, so ties keep list
    /// order. For example, Weather and Finance share 9 and stay in that order, and GitHub, AiUsage
    /// and GoogleAnalytics share 11 and come out in that order. The result begins Privacy(3),
    /// Cpu(4) … and ends with Notifications(17). SetPackages drops any package whose id matches one
    /// of these ids, compared without regard to case.
    /// </summary>
    private static IReadOnlyList<WidgetDescriptor> BuildNativeModules() =>
    [
        new(Notifications, Jaltatec.Core.Localization.Strings.Get("catalog.widget.notifications.name"), WidgetRegion.Right, 17, true, true) { Category = WidgetCategories.Utilities, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.notifications.summary") },
        new(Privacy, Jaltatec.Core.Localization.Strings.Get("catalog.widget.privacy.name"), WidgetRegion.Right, 3, true, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.privacy.summary") },
        new(Cpu, Jaltatec.Core.Localization.Strings.Get("catalog.widget.cpu.name"), WidgetRegion.Right, 4, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.cpu.summary") },
        new(Memory, Jaltatec.Core.Localization.Strings.Get("catalog.widget.memory.name"), WidgetRegion.Right, 5, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.memory.summary") },
        new(NetworkTraffic, Jaltatec.Core.Localization.Strings.Get("catalog.widget.networkTraffic.name"), WidgetRegion.Right, 6, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.networkTraffic.summary") },
        new(Disk, Jaltatec.Core.Localization.Strings.Get("catalog.widget.disk.name"), WidgetRegion.Right, 7, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.disk.summary") },
        new(Uptime, Jaltatec.Core.Localization.Strings.Get("catalog.widget.uptime.name"), WidgetRegion.Right, 8, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.uptime.summary") },
        new(Weather, Jaltatec.Core.Localization.Strings.Get("catalog.widget.weather.name"), WidgetRegion.Right, 9, false, true) { Category = WidgetCategories.Weather, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.weather.summary") },

        new(GitHub, Jaltatec.Core.Localization.Strings.Get("catalog.widget.github.name"), WidgetRegion.Right, 11, false, true) { Category = WidgetCategories.Dev, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.github.summary") },
        new(AiUsage, Jaltatec.Core.Localization.Strings.Get("catalog.widget.aiUsage.name"), WidgetRegion.Right, 11, false, true) { Category = WidgetCategories.Dev, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.aiUsage.summary") },
        new(GoogleAnalytics, Jaltatec.Core.Localization.Strings.Get("catalog.widget.googleAnalytics.name"), WidgetRegion.Right, 11, false, true) { Category = WidgetCategories.Dev, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.googleAnalytics.summary") },
        new(Gpu, Jaltatec.Core.Localization.Strings.Get("catalog.widget.gpu.name"), WidgetRegion.Right, 12, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.gpu.summary") },
        new(Bluetooth, Jaltatec.Core.Localization.Strings.Get("catalog.widget.bluetooth.name"), WidgetRegion.Right, 13, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.bluetooth.summary") },
        new(Keyboard, Jaltatec.Core.Localization.Strings.Get("catalog.widget.keyboard.name"), WidgetRegion.Right, 14, false, true) { Category = WidgetCategories.Utilities, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.keyboard.summary") },
        new(Focus, Jaltatec.Core.Localization.Strings.Get("catalog.widget.focus.name"), WidgetRegion.Right, 15, false, true) { Category = WidgetCategories.Productivity, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.focus.summary") },
        new(BreakReminder, Jaltatec.Core.Localization.Strings.Get("catalog.widget.breakReminder.name"), WidgetRegion.Right, 16, false, true) { Category = WidgetCategories.Productivity, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.breakReminder.summary") },
        new(Reminders, Jaltatec.Core.Localization.Strings.Get("catalog.widget.reminders.name"), WidgetRegion.Right, 16, false, true) { Category = WidgetCategories.Productivity, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.reminders.summary") },
        new(Finance, Jaltatec.Core.Localization.Strings.Get("catalog.widget.finance.name"), WidgetRegion.Right, 9, false, true) { Category = WidgetCategories.Utilities, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.finance.summary") },

        new(Clipboard, Jaltatec.Core.Localization.Strings.Get("catalog.widget.clipboard.name"), WidgetRegion.Right, 14, false, true) { Category = WidgetCategories.Utilities, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.clipboard.summary") },
        new(SystemTray, Jaltatec.Core.Localization.Strings.Get("catalog.widget.systemTray.name"), WidgetRegion.Right, 10, false, true) { Category = WidgetCategories.System, Summary = Jaltatec.Core.Localization.Strings.Get("catalog.widget.systemTray.summary") }
    ];

    /// <summary>
    /// Only the native lists are rebuilt because their text comes from localization keys. Package
    /// descriptors keep the names the packages supplied.
    /// </summary>
    private static void RefreshLocalizedDescriptors()
    {
        // Each list is fully built before it is published, so a reader of any one field sees
        // either the old list or the complete new one. The four fields are still written one after
        // another, not swapped together.
        var builtIns = BuildBuiltIns();
        var nativeModules = BuildNativeModules();
        // Packages is read once, so _modules and _all are built from the same package snapshot.
        var packages = Packages;
        Volatile.Write(ref _builtIns, builtIns);
        Volatile.Write(ref _nativeModules, nativeModules);
        // Modules keeps natives ahead of packages, matching the layout SetPackages writes.
        Volatile.Write(ref _modules, [.. nativeModules, .. packages]);
        // The order is built-ins, then native modules, then packages, and Find returns the first
        // case-insensitive match in this order. Package ids that collide with native ids are
        // already filtered out by SetPackages.
        Volatile.Write(ref _all, [.. builtIns, .. nativeModules, .. packages]);
    }
}
