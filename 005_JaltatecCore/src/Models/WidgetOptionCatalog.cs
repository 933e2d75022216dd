/*
 * Holds the settings options each bar widget offers, each given as key, label, description,
 * choices and default, with labels written in English. For picks a widget's list through
 * ForSource, matching the widget id ignoring case. It then passes that list through Localize,
 * which copies every definition with its label, description and choice labels run through
 * Translate. Find, HasOptions and Normalize all start from For, so each call builds a new
 * localized list. Normalize turns a stored value into the exact value of a known choice, or into
 * the option's default, or into null when the widget has no option with that key.
 */
namespace Jaltatec.Core.Models;

public static class WidgetOptionCatalog
{
    /// <summary>
    /// Option keys. Find and Normalize compare these against a requested key ignoring case, so
    /// "Display" and "display" select the same option.
    /// </summary>
    public const string Display = "display";
    public const string Unit = "unit";
    public const string DiskSource = "source";
    public const string DiskDrive = "drive";
    public const string DiskShowLetter = "showLetter";
    public const string DisplayActivity = "activity";
    public const string ShowHiddenTrayIcons = "showHidden";
    public const string ExcludeSystemTrayIcons = "excludeSystem";
    public const string MaxTrayIcons = "maxVisible";
    public const string Enabled = "enabled";
    public const string BreakIntervalMinutes = "intervalMinutes";
    public const string BypassDoNotDisturb = "bypassDnd";
    public const string NotifyWhenInactive = "notifyWhenInactive";
    public const string RefreshSeconds = "refreshSeconds";
    public const string HistoryLimit = "historyLimit";
    public const string Hotkey = "hotkey";
    public const string Persist = "persist";
    public const string RecordPrivate = "recordPrivate";
    /// <summary>
    /// Yes and No are the values of several on/off options. The system tray options use Enabled and
    /// "disabled" instead, so those two pairs cannot be swapped.
    /// </summary>
    public const string Yes = "yes";
    public const string No = "no";
    /// <summary>
    /// Display values are shared across widgets and mean different things per widget: DisplayBoth
    /// is graph and percentage for the CPU item but icon and name for the active application item.
    /// </summary>
    public const string DisplayNext = "next";
    public const string DisplayPrice = "price";
    public const string DisplayChange = "change";
    public const string HotkeyNone = "none";
    public const string DisplayGraph = "graph";
    public const string DisplayPercent = "percent";
    public const string DisplayBoth = "both";
    public const string DisplayDownload = "download";
    public const string DisplayUpload = "upload";
    public const string DisplayUsed = "used";
    public const string DisplayFree = "free";
    public const string DisplayIcon = "icon";
    public const string DisplayText = "text";
    public const string DisplayControls = "controls";
    public const string DisplayVram = "vram";
    public const string DisplayCount = "count";
    public const string DisplayLanguage = "language";
    public const string DisplayCaps = "caps";
    public const string DisplayRemaining = "remaining";
    public const string DisplayElapsed = "elapsed";
    /// <summary>
    /// Rate units for the network traffic item, whose description ties bytes to 1024 steps and bits
    /// to 1000 steps.
    /// </summary>
    public const string UnitBytes = "bytes";
    public const string UnitBits = "bits";
    /// <summary>
    /// Values of the disk item's source option. DiskSourceSpecific is the one that makes the
    /// separate drive option matter.
    /// </summary>
    public const string DiskSourceSystem = "system";
    public const string DiskSourceSpecific = "specific";
    public const string DiskSourceAll = "all";

    /// <summary>Choices for the disk item's specific drive: automatic, then A: to Z:.</summary>
    private static readonly IReadOnlyList<WidgetOptionChoice> DriveLetterChoices =
        new[] { new WidgetOptionChoice(string.Empty, "Automatic") }
            .Concat(Enumerable.Range('A', 26).Select(letter =>
                new WidgetOptionChoice($"{(char)letter}:", $"{(char)letter}:")))
            .ToArray();

    /// <summary>
    /// Returned for any widget id that ForSource does not know. Localize hands it back untouched
    /// because it is empty, and HasOptions then reports false.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> None = [];

    /// <summary>
    /// The last constructor argument is the default, and it need not be the first choice; the
    /// memory and disk lists below are examples. Normalize returns this default whenever a stored
    /// value matches no choice.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> CpuOptions =
    [
        new(Display,
            "Display on the bar",
            "What the CPU item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Graph and percentage"),
                new WidgetOptionChoice(DisplayGraph, "Graph only"),
                new WidgetOptionChoice(DisplayPercent, "Percentage only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// Default is DisplayPercent. The used and free choices are labelled in GB.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> MemoryOptions =
    [
        new(Display,
            "Display on the bar",
            "What the memory item shows next to its icon.",
            new[]
            {
                new WidgetOptionChoice(DisplayPercent, "Percentage in use"),
                new WidgetOptionChoice(DisplayUsed, "Memory in use (GB)"),
                new WidgetOptionChoice(DisplayFree, "Memory available (GB)")
            },
            DisplayPercent)
    ];

    /// <summary>
    /// Four options, matched by key rather than position. Normalize("disk", "drive", "c:") finds
    /// the drive option, matches the "C:" choice ignoring case and returns "C:". A drive value not
    /// in the A: to Z: list falls back to the default, which is the value of the "Automatic"
    /// choice.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> DiskOptions =
    [
        new(Display,
            "Display on the bar",
            "What the disk item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayPercent, "Percentage in use"),
                new WidgetOptionChoice(DisplayFree, "Free space"),
                new WidgetOptionChoice(DisplayActivity, "Active time (%)"),
                new WidgetOptionChoice(DisplayIcon, "Icon only")
            },
            DisplayPercent),
        new(DiskShowLetter,
            "Show drive letter",
            "Shows the drive letter (for example C:) next to the value on the bar.",
            new[]
            {
                new WidgetOptionChoice(No, "No"),
                new WidgetOptionChoice(Yes, "Yes")
            },
            No),
        new(DiskSource,
            "Drive on the bar",
            "Which drive the disk item shows on the bar.",
            new[]
            {
                new WidgetOptionChoice(DiskSourceSystem, "System drive"),
                new WidgetOptionChoice(DiskSourceSpecific, "Specific drive"),
                new WidgetOptionChoice(DiskSourceAll, "All drives combined")
            },
            DiskSourceSystem),
        new(DiskDrive,
            "Specific drive",
            "Drive shown when \"Specific drive\" is selected.",
            DriveLetterChoices,
            string.Empty)
    ];

    /// <summary>
    /// Same three display values as the battery item, with DisplayBoth as default.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> VolumeOptions =
    [
        new(Display,
            "Display on the bar",
            "What the volume item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Icon and percentage"),
                new WidgetOptionChoice(DisplayIcon, "Icon only"),
                new WidgetOptionChoice(DisplayPercent, "Percentage only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// The battery description tells the user the item stays hidden without a battery. The choices
    /// here do not decide that.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> BatteryOptions =
    [
        new(Display,
            "Display on the bar",
            "What the battery item shows. It stays hidden on computers without a battery.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Percentage and icon"),
                new WidgetOptionChoice(DisplayIcon, "Icon only"),
                new WidgetOptionChoice(DisplayPercent, "Percentage only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// Uses DisplayText rather than DisplayPercent for the name-only choice.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> ActiveAppOptions =
    [
        new(Display,
            "Display on the bar",
            "What the active application item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Icon and name"),
                new WidgetOptionChoice(DisplayIcon, "Icon only"),
                new WidgetOptionChoice(DisplayText, "Name only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// DisplayControls is used only by this list.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> MediaOptions =
    [
        new(Display,
            "Display on the bar",
            "What the media strip shows. It only appears while a media session exists.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Track and controls"),
                new WidgetOptionChoice(DisplayText, "Track only"),
                new WidgetOptionChoice(DisplayControls, "Controls only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// Two options. The display choice picks the directions shown and the unit choice picks the
    /// rate unit, defaulting to UnitBytes.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> NetworkTrafficOptions =
    [
        new(Display,
            "Display on the bar",
            "Which directions the item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Upload and download"),
                new WidgetOptionChoice(DisplayDownload, "Download only"),
                new WidgetOptionChoice(DisplayUpload, "Upload only")
            },
            DisplayBoth),
        new(Unit,
            "Rate unit",
            "Bytes use 1024 steps (KB/s); bits use 1000 steps (kbit/s).",
            new[]
            {
                new WidgetOptionChoice(UnitBytes, "Bytes per second (KB/s)"),
                new WidgetOptionChoice(UnitBits, "Bits per second (Mbit/s)")
            },
            UnitBytes)
    ];

    /// <summary>
    /// DisplayBoth here means usage and VRAM together, while the default is usage alone.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> GpuOptions =
    [
        new(Display,
            "Display on the bar",
            "What the GPU item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayPercent, "GPU usage (%)"),
                new WidgetOptionChoice(DisplayVram, "VRAM in use"),
                new WidgetOptionChoice(DisplayBoth, "GPU usage and VRAM")
            },
            DisplayPercent)
    ];

    /// <summary>
    /// DisplayCount and DisplayBoth differ only in whether battery information may appear beside
    /// the count.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> BluetoothOptions =
    [
        new(Display,
            "Display on the bar",
            "What the Bluetooth item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Icon and battery/count"),
                new WidgetOptionChoice(DisplayCount, "Icon and connected count"),
                new WidgetOptionChoice(DisplayIcon, "Icon only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// DisplayCaps covers both Caps Lock and Num Lock, going by its label.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> KeyboardOptions =
    [
        new(Display,
            "Display on the bar",
            "What the keyboard item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Language and Caps Lock"),
                new WidgetOptionChoice(DisplayLanguage, "Language only"),
                new WidgetOptionChoice(DisplayCaps, "Caps/Num Lock only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// Only two choices, so a stored "percent" or "text" normalizes to DisplayBoth.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> FocusOptions =
    [
        new(Display,
            "Display on the bar",
            "What the Focus item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Icon and status"),
                new WidgetOptionChoice(DisplayIcon, "Icon only")
            },
            DisplayBoth)
    ];

    /// <summary>
    /// Interval values are plain numeric strings compared as text. Normalize turns "045" into the
    /// default "45" because it matches no choice exactly, even ignoring case.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> BreakReminderOptions =
    [
        new(BreakIntervalMinutes,
            "Break interval",
            "How long you stay active before a break is recommended.",
            new[]
            {
                new WidgetOptionChoice("25", "25 minutes"),
                new WidgetOptionChoice("45", "45 minutes"),
                new WidgetOptionChoice("60", "60 minutes"),
                new WidgetOptionChoice("90", "90 minutes")
            },
            "45"),
        new(Display,
            "Display on the bar",
            "What the break reminder shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayRemaining, "Time until break"),
                new WidgetOptionChoice(DisplayElapsed, "Active session time"),
                new WidgetOptionChoice(DisplayIcon, "Icon only")
            },
            DisplayRemaining)
    ];

    /// <summary>
    /// Three options. The two yes/no options default to No, so notifications stop when the widget
    /// is off the bar and stay quiet during Do Not Disturb unless the user turns them on.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> RemindersOptions =
    [
        new(Display,
            "Display on the bar",
            "What the reminders item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayNext, "Next reminder and countdown"),
                new WidgetOptionChoice(DisplayCount, "Icon and overdue count"),
                new WidgetOptionChoice(DisplayIcon, "Icon only")
            },
            DisplayNext),
        new(NotifyWhenInactive,
            "Notify when the widget is off the bar",
            "By default reminders only notify while the widget is enabled. Turn this on to keep getting reminders after removing it from the bar.",
            new[]
            {
                new WidgetOptionChoice(No, "No"),
                new WidgetOptionChoice(Yes, "Yes")
            },
            No),
        new(BypassDoNotDisturb,
            "Show during Do Not Disturb",
            "Reminder notifications still pop up while Do Not Disturb is on. They always reach the notification center.",
            new[]
            {
                new WidgetOptionChoice(No, "No"),
                new WidgetOptionChoice(Yes, "Yes")
            },
            No)
    ];

    /// <summary>
    /// Refresh values are seconds as strings: "60", "300" and "900" are 1, 5 and 15 minutes, with
    /// "300" as default.
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> FinanceOptions =
    [
        new(Display,
            "Display on the bar",
            "What the bar shows for the first asset of the watchlist.",
            new[]
            {
                new WidgetOptionChoice(DisplayBoth, "Symbol, price and change"),
                new WidgetOptionChoice(DisplayPrice, "Symbol and price"),
                new WidgetOptionChoice(DisplayChange, "Symbol and change"),
                new WidgetOptionChoice(DisplayIcon, "Icon only")
            },
            DisplayBoth),
        new(RefreshSeconds,
            "Refresh every",
            "How often quotes are updated. Quotes come from Yahoo Finance and may be delayed.",
            new[]
            {
                new WidgetOptionChoice("60", "1 minute"),
                new WidgetOptionChoice("300", "5 minutes"),
                new WidgetOptionChoice("900", "15 minutes")
            },
            "300")
    ];

    /// <summary>
    /// The hotkey option has an empty choice list. Without its Kind, Normalize would match no
    /// choice and always return "alt+shift+v".
    /// </summary>
    private static readonly IReadOnlyList<WidgetOptionDefinition> ClipboardOptions =
    [
        new(Hotkey,
            "Keyboard shortcut",
            "Opens the clipboard history from anywhere. Click and press the keys you want; Backspace clears it.",
            [],
            "alt+shift+v")
        {
            // Setting Kind to Hotkey sends this option through HotkeyGesture.Normalize instead of
            // choice matching. The object initializer runs after the constructor, so it overrides
            // whatever Kind the constructor sets.
            Kind = WidgetOptionKind.Hotkey
        },
        new(HistoryLimit,
            "History size",
            "How many entries are kept. Pinned entries are never removed.",
            new[]
            {
                new WidgetOptionChoice("25", "25 entries"),
                new WidgetOptionChoice("50", "50 entries"),
                new WidgetOptionChoice("100", "100 entries"),
                new WidgetOptionChoice("200", "200 entries")
            },
            "50"),
        new(Display,
            "Display on the bar",
            "What the clipboard item shows.",
            new[]
            {
                new WidgetOptionChoice(DisplayIcon, "Icon only"),
                new WidgetOptionChoice(DisplayCount, "Icon and number of items")
            },
            DisplayIcon),
        new(RecordPrivate,
            "Record content marked as private",
            "Password managers mark copied passwords as private. When on, they are also kept in the history (and saved encrypted on disk). Not recommended.",
            new[]
            {
                new WidgetOptionChoice(No, "No"),
                new WidgetOptionChoice(Yes, "Yes")
            },
            No),
        new(Persist,
            "Keep history after restart",
            "Saves the history encrypted for your Windows account. When off, it is kept in memory only.",
            new[]
            {
                new WidgetOptionChoice(Yes, "Yes"),
                new WidgetOptionChoice(No, "No")
            },
            Yes)
    ];

    /// <summary>
    /// Returns a new localized copy on each call, or the shared empty list for unknown ids. Callers
    /// that check several keys for one widget rebuild the list each time.
    /// </summary>
    public static IReadOnlyList<WidgetOptionDefinition> For(string widgetId)
    {
        // ForSource picks the English list and Localize translates it. The order matters, because
        // ForSource's lists are shared static arrays that Localize copies rather than changes.
        return Localize(ForSource(widgetId));
    }

    /// <summary>
    /// Translates an authored English label or choice through the shared language
    /// strings, using the "option.X" entries. Text without a translation is
    /// returned unchanged so another language never hides a value.
    /// </summary>
    public static string Translate(string? text)
    {
        // Null and empty text come back as they are. The null-forgiving operator only silences the
        // nullable warning, so a null label stays null.
        if (string.IsNullOrEmpty(text))
            return text!;

        // For example, "Icon only" is looked up as "option.Icon only".
        var key = "option." + text;
        var translated = Localization.Strings.Get(key);
        // A result equal to the key or to the input text counts as no translation, so the English
        // text is kept. Only a different string replaces it.
        return translated != key && translated != text ? translated : text;
    }

    /// <summary>
    /// Widget options are authored with English labels. This translates labels,
    /// descriptions and choice labels, leaving keys and values unchanged.
    /// </summary>
    private static IReadOnlyList<WidgetOptionDefinition> Localize(
        IReadOnlyList<WidgetOptionDefinition> definitions)
    {
        // Empty lists skip the copy, so None passes straight through.
        if (definitions.Count == 0)
            return definitions;

        // Each record is copied with `with`, so Key, Default and Kind stay as authored. Choice
        // values also stay unchanged, which keeps Normalize matching stored values in any
        // language.
        return definitions.Select(definition => definition with
        {
            Label = Translate(definition.Label),
            Description = Translate(definition.Description),
            Choices = definition.Choices.Select(choice =>
                choice with { Label = Translate(choice.Label) }).ToArray()
        }).ToArray();
    }

    private static IReadOnlyList<WidgetOptionDefinition> ForSource(string widgetId)
    {
        // System tray labels are read from "catalog.widget.systemTray.*" strings, not written in
        // English. They are still passed through Translate afterwards, which keeps any text that
        // has no "option." entry. The list is built anew on each call.
        if (string.Equals(widgetId, "systemTray", StringComparison.OrdinalIgnoreCase))
        {
            // One choice array serves both on/off options. Localize gives each returned definition
            // its own translated array, so callers do not see it shared.
            var yesNo = new[]
            {
                new WidgetOptionChoice(Enabled, Localization.Strings.Get("catalog.widget.systemTray.yes")),
                new WidgetOptionChoice("disabled", Localization.Strings.Get("catalog.widget.systemTray.no"))
            };

            // The maximum visible count is stored as "4", "6", "8" or "12", with "6" as default.
            // Any other number normalizes to "6".
            return
            [
                new(ShowHiddenTrayIcons,
                    Localization.Strings.Get("catalog.widget.systemTray.hidden"),
                    Localization.Strings.Get("catalog.widget.systemTray.hiddenDescription"),
                    yesNo,
                    Enabled),
                new(ExcludeSystemTrayIcons,
                    Localization.Strings.Get("catalog.widget.systemTray.exclude"),
                    Localization.Strings.Get("catalog.widget.systemTray.excludeDescription"),
                    yesNo,
                    Enabled),
                new(MaxTrayIcons,
                    Localization.Strings.Get("catalog.widget.systemTray.maxVisible"),
                    Localization.Strings.Get("catalog.widget.systemTray.maxVisibleDescription"),
                    new[]
                    {
                        new WidgetOptionChoice("4", "4"),
                        new WidgetOptionChoice("6", "6"),
                        new WidgetOptionChoice("8", "8"),
                        new WidgetOptionChoice("12", "12")
                    },
                    "6")
            ];
    }

        // Checked before the switch and returned as built by ControlCenterTiles: one show/hide
        // option per tile, with keys like "tile.Network".
        if (string.Equals(widgetId, "controlCenter", StringComparison.OrdinalIgnoreCase))
            return ControlCenterTiles.Options;

        // Every arm is a guard on the discard pattern, so the arms are tried top to bottom.
        // Matching ignores case, so "CPU" and "cpu" both give CpuOptions. A null id equals no name
        // and ends in None.
        return widgetId switch
        {
            _ when string.Equals(widgetId, "cpu", StringComparison.OrdinalIgnoreCase) => CpuOptions,
            _ when string.Equals(widgetId, "memory", StringComparison.OrdinalIgnoreCase) => MemoryOptions,
            _ when string.Equals(widgetId, "disk", StringComparison.OrdinalIgnoreCase) => DiskOptions,
            _ when string.Equals(widgetId, "activeApp", StringComparison.OrdinalIgnoreCase) => ActiveAppOptions,
            _ when string.Equals(widgetId, "media", StringComparison.OrdinalIgnoreCase) => MediaOptions,
            _ when string.Equals(widgetId, "volume", StringComparison.OrdinalIgnoreCase) => VolumeOptions,
            _ when string.Equals(widgetId, "battery", StringComparison.OrdinalIgnoreCase) => BatteryOptions,
            _ when string.Equals(widgetId, "gpu", StringComparison.OrdinalIgnoreCase) => GpuOptions,
            _ when string.Equals(widgetId, "bluetooth", StringComparison.OrdinalIgnoreCase) => BluetoothOptions,
            _ when string.Equals(widgetId, "keyboard", StringComparison.OrdinalIgnoreCase) => KeyboardOptions,
            _ when string.Equals(widgetId, "focus", StringComparison.OrdinalIgnoreCase) => FocusOptions,
            _ when string.Equals(widgetId, "reminders", StringComparison.OrdinalIgnoreCase) => RemindersOptions,
            _ when string.Equals(widgetId, "finance", StringComparison.OrdinalIgnoreCase) => FinanceOptions,
            _ when string.Equals(widgetId, "clipboard", StringComparison.OrdinalIgnoreCase) => ClipboardOptions,
            _ when string.Equals(widgetId, "breakReminder", StringComparison.OrdinalIgnoreCase) => BreakReminderOptions,
            _ when string.Equals(widgetId, "networkTraffic", StringComparison.OrdinalIgnoreCase) =>
                NetworkTrafficOptions,
            _ => None
        };
    }

    /// <summary>
    /// Builds the full localized list just to count it. The result is false only for ids that reach
    /// None, since every known list has at least one option.
    /// </summary>
    public static bool HasOptions(string widgetId)
    {
        return For(widgetId).Count > 0;
    }

    /// <summary>
    /// Returns the first option whose key matches ignoring case, with localized labels. The result
    /// is null when the widget is unknown or the key is not in its list.
    /// </summary>
    public static WidgetOptionDefinition? Find(string widgetId, string key)
    {
        return For(widgetId).FirstOrDefault(option =>
            string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null only when Find fails, so callers can tell an unknown key from a value that was
    /// replaced by the default.
    /// </summary>
    public static string? Normalize(string widgetId, string key, string? value)
    {
        var option = Find(widgetId, key);
        if (option is null)
            return null;

        // Hotkey values are checked by HotkeyGesture.Normalize. Whenever that returns null, the
        // option's default is returned instead.
        if (option.Kind == WidgetOptionKind.Hotkey)
            return HotkeyGesture.Normalize(value) ?? option.Default;

        // Returns the choice's own Value, so casing becomes the catalog's: Normalize("cpu",
        // "display", "GRAPH") gives "graph", while "sparkline" matches nothing and gives the
        // default "both". A null value matches no choice here and also gives the default.
        return option.Choices.FirstOrDefault(choice =>
            string.Equals(choice.Value, value, StringComparison.OrdinalIgnoreCase))?.Value
            ?? option.Default;
    }
}
