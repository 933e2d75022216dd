namespace Jaltatec.Core.Models;

/// <summary>
/// Catálogo dos widgets disponíveis. A ordem padrão do bar: esquerda → [activeApp];
/// centro → [media]; direita → ordem por <see cref="WidgetDescriptor.Priority"/>.
/// </summary>
public static partial class WidgetCatalog
{
    public const string ActiveApp = "activeApp";
    public const string Clock = "clock";
    public const string Battery = "battery";
    public const string Network = "network";
    public const string Volume = "volume";
    public const string Media = "media";
    public const string Privacy = "privacy";
    public const string Memory = "memory";
    public const string Cpu = "cpu";
    public const string NetworkTraffic = "networkTraffic";
    public const string Disk = "disk";
    public const string Uptime = "uptime";
    public const string Weather = "weather";
    public const string GitHub = "github";
    public const string AiUsage = "aiUsage";
    public const string GoogleAnalytics = "googleAnalytics";
    public const string Gpu = "gpu";
    public const string Bluetooth = "bluetooth";
    public const string Keyboard = "keyboard";
    public const string Focus = "focus";
    public const string BreakReminder = "breakReminder";
    public const string Reminders = "reminders";
    public const string Finance = "finance";
    public const string Clipboard = "clipboard";
    public const string SystemTray = "systemTray";
    public const string Notifications = "notifications";
    public const string ControlCenter = "controlCenter";

    private static IReadOnlyList<WidgetDescriptor> _builtIns = BuildBuiltIns();
    private static IReadOnlyList<WidgetDescriptor> _nativeModules = BuildNativeModules();
    private static IReadOnlyList<WidgetDescriptor> _packages = [];
    private static IReadOnlyList<WidgetDescriptor> _modules = _nativeModules;
    private static IReadOnlyList<WidgetDescriptor> _all = [.. _builtIns, .. _nativeModules];

    /// <summary>
    /// Runs once, on first use of the class, after the field initializers; the subscription lasts
    /// for the process.
    /// </summary>
    static WidgetCatalog()
    {
        Jaltatec.Core.Localization.Strings.LanguageChanged += (_, _) => RefreshLocalizedDescriptors();
    }

    public static IReadOnlyList<WidgetDescriptor> BuiltIns => Volatile.Read(ref _builtIns);

    public static IReadOnlyList<WidgetDescriptor> NativeModules => Volatile.Read(ref _nativeModules);

    public static IReadOnlyList<WidgetDescriptor> Packages => Volatile.Read(ref _packages);

    /// <summary>Native modules + external packages.</summary>
    public static IReadOnlyList<WidgetDescriptor> Modules => Volatile.Read(ref _modules);

    /// <summary>
    /// Raised when available non-native widget packages changed.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Replaces the external widget packages while preserving native built-ins/modules.
    /// If a package ID collides with a native module ID, the native wins and the package
    /// is silently dropped from <see cref="Modules"/>/<see cref="All"/> (natives are
    /// protected).
    /// </summary>
    public static void SetPackages(IEnumerable<WidgetDescriptor> packages)
    {
        // Matching ignores case, so a package with ID "Clock" collides with "clock" and is
        // dropped.
        var native = new HashSet<string>(
            BuiltIns.Concat(NativeModules).Select(d => d.Id),
            StringComparer.OrdinalIgnoreCase);

        var cleaned = new List<WidgetDescriptor>();
        // DistinctBy keeps the first descriptor for each ID in input order, before sorting.
        // Sorting is by display name under the current culture, so the stored order can differ
        // between cultures.
        cleaned.AddRange(packages
            .Where(d => !native.Contains(d.Id))
            .DistinctBy(d => d.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase));
        IReadOnlyList<WidgetDescriptor> next = cleaned.AsReadOnly();

        // Records compare by value, so an identical list in the same order changes nothing and
        // raises no event. This includes an empty list replacing an empty one.
        if (next.SequenceEqual(Packages))
        {
            return;
        }

        Volatile.Write(ref _packages, next);
        Volatile.Write(ref _modules, [.. NativeModules, .. next]);
        Volatile.Write(ref _all, [.. BuiltIns, .. NativeModules, .. next]);
        // Raised only after all three lists are written.
        Changed?.Invoke();
    }

    /// <summary>Format validator for external widget IDs — reverse-DNS identifiers like "com.acme.kit".</summary>
    public static bool IsPackageId(string? id)
    {
        // Examples: "com.acme.kit" and "a-b.c" pass; "acme" (no dot), ".a.b", "a..b" and "a_b.c"
        // fail. Letters outside ASCII fail.
        return !string.IsNullOrWhiteSpace(id)
            && id.Contains('.')
            && id.All(ch => ch == '-' || ch == '.' || char.IsAsciiLetterOrDigit(ch))
            && !id.StartsWith('.') && !id.EndsWith('.')
            && !id.Contains("..", StringComparison.Ordinal);
    }

    /// <summary>Ordem padrão de widgets da direita: módulos por <c>Priority</c>, seguidos dos built-ins.</summary>
    public static IReadOnlyList<string> DefaultRightOrder
    {
        get
        {
            var ids = new List<string>();
            ids.AddRange(Modules
                .Where(module => module.Region == WidgetRegion.Right)
                .OrderBy(module => module.Priority)
                .Select(module => module.Id));
            // Built-ins follow the modules in this fixed order whatever their Priority. Packages
            // outside the Right region get no default place.
            ids.Add(Battery);
            ids.Add(Network);
            ids.Add(Volume);
            ids.Add(ControlCenter);
            ids.Add(Clock);
            return ids.AsReadOnly();
        }
    }

    public static IReadOnlyList<string> DefaultOrder =>
        new List<string> { ActiveApp, Media }.Concat(DefaultRightOrder).ToList();

    public static IReadOnlyList<WidgetDescriptor> All => Volatile.Read(ref _all);

    /// <summary>Returns whether an ID belongs to a native built-in or native module.</summary>
    public static bool IsNativeId(string id)
    {
        return BuiltIns.Concat(NativeModules).Any(descriptor => string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Returns the static descriptor by ID, whether native or discovered in external packages. Null if it does not exist.</summary>
    public static WidgetDescriptor? Find(string id) =>
        All.FirstOrDefault(descriptor => string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase));
}
