namespace Jaltatec.Core.Models;

/// <summary>
/// Maps discovered Bluetooth devices to a coarse icon category and dedupes double reports
/// into a single list of paired devices.
/// </summary>
/// <remarks>
/// <para>
/// Candidates may carry device-category strings, a Class-of-Device major/minor class and a
/// BLE appearance value. Each source alone misses devices the others catch, so
/// <see cref="Classify"/> consults them in turn.
/// </para>
/// <para>
/// A device that shows up in more than one list is deduped on its normalised address when it
/// has one, falling back to its name. The first name seen is kept, the more specific kind wins,
/// and the first battery reading that exists is kept.
/// </para>
/// </remarks>
public static partial class BluetoothDeviceClassifier
{
    public const string Audio = "audio";
    public const string Keyboard = "keyboard";
    public const string Mouse = "mouse";
    public const string Gamepad = "gamepad";
    public const string Phone = "phone";
    public const string Computer = "computer";
    public const string Wearable = "wearable";
    public const string Peripheral = "peripheral";
    public const string Other = "other";

    // BLE Appearance values: the upper ten bits select the category, the low six bits the
    // subcategory. We only bucket the categories we can sensibly represent; everything else
    // falls through to the class-of-device check.
    private const ushort AppearanceCategoryPhone = 64;
    private const ushort AppearanceCategoryComputer = 128;
    private const ushort AppearanceCategoryWearable = 192;
    private const ushort AppearanceCategoryPeripheral = 960;
    private const ushort AppearanceSubcategoryPeripheralKeyboard = 961;
    private const ushort AppearanceSubcategoryPeripheralMouse = 962;
    private const ushort AppearanceSubcategoryPeripheralJoystick = 963;
    private const ushort AppearanceSubcategoryPeripheralGamepad = 964;

    /// <summary>
    /// Classifies a candidate into one of the icon categories. Device-class strings are
    /// consulted first because they are the most specific signal; when they give no answer we
    /// fall back to BLE appearance, then to the classic major class; when all are missing we
    /// settle on <see cref="Other"/>.
    /// </summary>
    public static string Classify(
        IEnumerable<string>? categories,
        uint? majorClass,
        uint? minorClass,
        ushort? bleAppearance)
    {
        if (categories is not null)
        {
            foreach (var entry in categories)
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }

                var trimmed = entry.Trim();
                // The first entry that matches any test decides. Audio is tested before Phone
                // because "Headphone" also contains "Phone", so reordering these tests would turn
                // headphones into phones.
                if (trimmed.StartsWith("Audio", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains("Headphone", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains("Headset", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains("Speaker", StringComparison.OrdinalIgnoreCase))
                {
                    return Audio;
                }

                if (trimmed.Contains("Keyboard", StringComparison.OrdinalIgnoreCase))
                {
                    return Keyboard;
                }

                if (trimmed.Contains("Mouse", StringComparison.OrdinalIgnoreCase))
                {
                    return Mouse;
                }

                if (trimmed.StartsWith("Gaming", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains("Gamepad", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains("Joystick", StringComparison.OrdinalIgnoreCase))
                {
                    return Gamepad;
                }

                // Any "Communications.Phone" entry already contains "Phone", so in practice the
                // Contains test decides this branch.
                if (trimmed.Contains("Phone", StringComparison.OrdinalIgnoreCase)
                    || trimmed.StartsWith("Communications.Phone", StringComparison.OrdinalIgnoreCase))
                {
                    return Phone;
                }

                if (trimmed.StartsWith("Computer", StringComparison.OrdinalIgnoreCase))
                {
                    return Computer;
                }

                if (trimmed.StartsWith("Wearable", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains("Watch", StringComparison.OrdinalIgnoreCase))
                {
                    return Wearable;
                }

                // "Input" device categories that were not sub-classified land in the peripheral
                // bucket so the tile still surfaces a sensible glyph instead of Other.
                if (trimmed.StartsWith("Input", StringComparison.OrdinalIgnoreCase))
                {
                    return Peripheral;
                }
            }
        }

        // An appearance of zero is treated like a missing value and falls through to the major
        // class.
        if (bleAppearance is { } appearance && appearance > 0)
        {
            // The exact values 961–964 must stay above the 960–1023 range, or keyboards, mice and
            // gamepads would all become Peripheral. 961 is 15 × 64 + 1, which is category 15,
            // subcategory 1. 2112–2175 is category 33 and 2368–2431 is category 37.
            var category = appearance switch
            {
                AppearanceSubcategoryPeripheralKeyboard => Keyboard,
                AppearanceSubcategoryPeripheralMouse => Mouse,
                AppearanceSubcategoryPeripheralJoystick or AppearanceSubcategoryPeripheralGamepad => Gamepad,
                >= AppearanceCategoryPeripheral and < (ushort)(AppearanceCategoryPeripheral + 64) => Peripheral,
                >= 2112 and <= 2175 => Audio,
                >= 2368 and <= 2431 => Audio,
                >= AppearanceCategoryWearable and < (ushort)(AppearanceCategoryWearable + 64) => Wearable,
                >= AppearanceCategoryComputer and < (ushort)(AppearanceCategoryComputer + 64) => Computer,
                >= AppearanceCategoryPhone and < (ushort)(AppearanceCategoryPhone + 64) => Phone,
                _ => null as string,
            };
            if (category is not null)
            {
                return category;
            }
        }

        // A major class that is present but not listed returns Other here. It does not fall
        // through.
        if (majorClass is { } major)
        {
            return major switch
            {
                1 => Computer, // Computer major
                2 => Phone, // Phone major
                4 => Audio, // Audio/Video major (headsets, speakers, microphones)
                5 => ClassifyPeripheralMinor(minorClass ?? 0), // Peripheral major (HID)
                7 => Wearable, // Wearable major
                _ => Other,
            };
        }

        return Other;
    }

    /// <summary>
    /// The gamepad test runs first, so 0x12 becomes Gamepad even though the keyboard bit is set.
    /// 0x30 has both the keyboard and pointing bits, so it becomes Peripheral. A missing minor
    /// class arrives as 0 and also gives Peripheral.
    /// </summary>
    private static string ClassifyPeripheralMinor(uint minor)
    {
        // Peripheral minor class:
        //   low nibble 1 or 2:  joystick / gamepad
        //   0x10 alone:         keyboard
        //   0x20 alone:         pointing device
        //   anything else:      combo or unknown peripheral
        var hidType = minor & 0x0F;
        if (hidType == 1 || hidType == 2)
        {
            return Gamepad;
        }

        if ((minor & 0x10) != 0 && (minor & 0x20) == 0)
        {
            return Keyboard;
        }

        if ((minor & 0x20) != 0 && (minor & 0x10) == 0)
        {
            return Mouse;
        }

        return Peripheral;
    }

    /// <summary>
    /// Merges candidates from all sources and dedupes by normalised address (with name as a
    /// fallback for sources that don't surface one), keeping the first battery reading found.
    /// </summary>
    public static MetricSeries<BluetoothDeviceState> Merge(IEnumerable<BluetoothDeviceCandidate> candidates)
    {
        // The keys are case-insensitive, so "AA:BB…" and "aa:bb…" merge, and so do names that
        // differ only in case.
        var byIdentity = new Dictionary<string, BluetoothDeviceState>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            var name = candidate.Name?.Trim();
            // A candidate without a name is dropped even when it carries an address.
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // A report with an address and a report of the same device without one land under
            // different keys and stay separate.
            var key = NormalizeAddress(candidate.Address) ?? name;
            // An out-of-range reading becomes null, so a later valid reading from another source
            // can still fill it in.
            var battery = candidate.BatteryPercent is { } percent && percent is >= 0 and <= 100
                ? percent
                : (int?)null;
            // The kind is taken from the candidate as given; only a blank kind is replaced by
            // Other.
            var state = new BluetoothDeviceState(name, string.IsNullOrWhiteSpace(candidate.Kind) ? Other : candidate.Kind, battery);

            // The name of the first report is kept, including its casing. Once a kind other than
            // Other or Peripheral is stored, later reports never change it.
            if (byIdentity.TryGetValue(key, out var existing))
            {
                // Resolve the merged kind: any specific kind wins over Other, and Keyboard, Mouse
                // or Gamepad win over the less specific Peripheral bucket, so the result doesn't
                // depend on which source reported the device first.
                var mergedKind = existing.Kind == Other && state.Kind != Other
                    ? state.Kind
                    : existing.Kind == Peripheral && state.Kind is Keyboard or Mouse or Gamepad
                        ? state.Kind
                        : existing.Kind;

                // Keep the battery reading already stored; a later one only fills in a missing value.
                var merged = new BluetoothDeviceState(existing.Name, mergedKind, existing.BatteryPercent ?? battery);

                byIdentity[key] = merged;
                continue;
            }

            byIdentity[key] = state;
        }

        // An empty result, whether from no input or only nameless input, returns the shared Empty
        // series.
        if (byIdentity.Count == 0)
        {
            return MetricSeries<BluetoothDeviceState>.Empty;
        }

        // Sort by name then kind so the same set of devices always renders in the same order
        // regardless of which API surfaced it first.
        return new MetricSeries<BluetoothDeviceState>(byIdentity.Values
            .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.Kind, StringComparer.Ordinal));
    }
}
