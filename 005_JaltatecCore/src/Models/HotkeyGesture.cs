using System;
using System.Collections.Generic;

namespace Jaltatec.Core.Models;

/// <summary>
/// A small, dependency-free description of a keyboard chord: a final key plus
/// optional Ctrl / Alt / Shift / Win modifiers.
/// </summary>
public readonly record struct HotkeyGesture(
    bool Control,
    bool Alt,
    bool Shift,
    bool Windows,
    string Key)
{
    /// <summary>
    /// The canonical name for the gesture that can never fire - no shortcut.
    /// Settings are often carried around as text, so the word lives here rather
    /// than being repeated as a bare literal everywhere a gesture is cleared or
    /// skipped.
    /// </summary>
    public const string None = "none";

    /// <summary>
    /// Every name here also needs a code in VirtualKey, a name in KeyFromVirtualKey and a label in
    /// DisplayKey. A name missing from VirtualKey still parses, but its gesture maps to code 0.
    /// </summary>
    private static readonly string[] NamedKeys =
    [
        "space", "enter", "tab", "backspace", "delete", "insert", "home",
        "end", "pageup", "pagedown", "up", "down", "left", "right", "pause",
        "printscreen",
        // The OEM punctuation keys, spelled by Windows' names for them rather
        // than the character printed on the cap, which differs between layouts.
        "oem1", "oemplus", "oemcomma", "oemminus", "oemperiod", "oem2", "oem3",
        "oem4", "oem5", "oem6", "oem7",
        // The keypad, and only the keypad: "numpad0" is a digit that is not up
        // at the top of the keyboard, which is why it has a name of its own.
        "numpad0", "numpad1", "numpad2", "numpad3", "numpad4", "numpad5",
        "numpad6", "numpad7", "numpad8", "numpad9",
    ];

    /// <summary>
    /// Parses a stored value: either a gesture in its normalised form
    /// ("ctrl+shift+k") or the word used when there is no shortcut ("none").
    /// </summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        // On an early false the caller gets the default gesture, whose Key is null.
        gesture = default;

        // Settings are hand-editable text, so matters are tidied on the way
        // in: capitalisation, stray spaces and trailing separators all happen.
        if (string.IsNullOrWhiteSpace(text) || text.Trim() == None)
        {
            // Here "none" is only a failure. Normalize answers "none" itself before calling this.
            return false;
        }

        var control = false;
        var alt = false;
        var shift = false;
        var windows = false;
        string? key = null;

        // Lower-casing first lets the cases below match "Ctrl" or "SHIFT". Empty pieces are
        // dropped, so "ctrl++k" and "ctrl+k+" both read as "ctrl+k". That is also why the plus key
        // has to be written "oemplus".
        foreach (var part in text.ToLowerInvariant().Split(
            '+',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            // Only flags are set, so a modifier may repeat ("ctrl+ctrl+k" is just "ctrl+k") or
            // come after the key.
            switch (part)
            {
                case "ctrl" or "control":
                    control = true;
                    continue;
                case "alt":
                    alt = true;
                    continue;
                case "shift":
                    shift = true;
                    continue;
                // Win, Windows and Meta all name the same physical key, and
                // what people call it is down to their operating system. Any
                // of those names leaves the same stored form.
                case "meta" or "windows" or "win":
                    windows = true;
                    continue;
                default:
                    // Exactly one non-modifier key is allowed: "ctrl+a+b" or an unknown word fails
                    // the whole text.
                    if (key is not null || !IsKey(part))
                    {
                        return false;
                    }

                    key = part;
                    continue;
            }
        }

        // Modifiers alone, such as "ctrl+shift", make no gesture.
        if (key is null)
        {
            return false;
        }

        // This is built before the modifier check, so on that last false the out value still holds
        // the chord; callers must go by the return value. For example, "k" gives false, "f5" true
        // and "shift+k" true.
        gesture = new HotkeyGesture(control, alt, shift, windows, key);

        // A chord needs a modifier; a bare letter would collide with normal
        // typing. A function key, though, is a fine shortcut on its own: it
        // names no character, and on a keyboard without one it is the only key
        // left for the job.
        return gesture.HasModifier || IsFunctionKey(key);
    }

    /// <summary>
    /// Returns the canonical form of <paramref name="text"/>, or
    /// <c>null</c> when it is not a usable gesture.
    /// </summary>
    public static string? Normalize(string? text)
    {
        // The match ignores case and surrounding spaces, so " None " is stored as "none", which
        // TryParse alone would reject.
        if (text?.Trim().Equals(None, System.StringComparison.OrdinalIgnoreCase) == true)
        {
            return None;
        }

        // The result takes the fixed order of ToString: "Shift + Ctrl + K" gives "ctrl+shift+k",
        // "meta+t" gives "win+t", and "k" gives null.
        return TryParse(text, out var gesture) ? gesture.ToString() : null;
    }

    public bool Control { get; init; } = Control;

    public bool Alt { get; init; } = Alt;

    public bool Shift { get; init; } = Shift;

    public bool Windows { get; init; } = Windows;

    /// <summary>
    /// The non-modifier key, in the lower-case form <see cref="TryParse"/> and
    /// <see cref="ToString"/> agree on ("t", "f1", "space"), so two gestures
    /// for the same chord always compare equal.
    /// </summary>
    public string Key { get; init; } = Key;

    /// <summary>
    /// TryParse requires this unless the key is F1-F24.
    /// </summary>
    public bool HasModifier => Control || Alt || Shift || Windows;

    /// <summary>
    /// Windows' name for the final key, or 0 when there is none (the struct's
    /// empty default) or the key is not one Windows has a name for.
    /// </summary>
    /// <remarks>
    /// A function key's name is the letter F with its position, which is why
    /// its code is worked out from that number rather than paired off against
    /// a list. The names cover the keys people actually bind to; a key that
    /// cannot be named is one a chord cannot be built from anyway.
    /// </remarks>
    public uint VirtualKey => Key switch
    {
        null => 0,
        _ when Key.Length == 1 && char.IsAsciiLetterOrDigit(Key[0]) => char.ToUpperInvariant(Key[0]),
        _ when Key.Length >= 2 && Key[0] == 'f' && int.TryParse(Key.AsSpan(1), out var number) => (uint)(0x70 + number - 1),
        "space" => 0x20,
        "enter" => 0x0D,
        "tab" => 0x09,
        "backspace" => 0x08,
        "delete" => 0x2E,
        "insert" => 0x2D,
        "home" => 0x24,
        "end" => 0x23,
        "pageup" => 0x21,
        "pagedown" => 0x22,
        "up" => 0x26,
        "down" => 0x28,
        "left" => 0x25,
        "right" => 0x27,
        "pause" => 0x13,
        "printscreen" => 0x2C,
        "oem1" => 0xBA,
        "oemplus" => 0xBB,
        "oemcomma" => 0xBC,
        "oemminus" => 0xBD,
        "oemperiod" => 0xBE,
        "oem2" => 0xBF,
        "oem3" => 0xC0,
        "oem4" => 0xDB,
        "oem5" => 0xDC,
        "oem6" => 0xDD,
        "oem7" => 0xDE,

        // The keypad digits lie in order from 0x60 upwards.
        _ when Key.Length == 7 && Key.StartsWith("numpad", System.StringComparison.Ordinal)
            => (uint)(0x60 + (Key[6] - '0')),
        _ => 0,
    };

    /// <summary>
    /// The gesture's key in the form used elsewhere in settings - "t", "f1",
    /// "space" - or <c>null</c> when the code has no name.
    /// </summary>
    public static string? KeyFromVirtualKey(uint code) => code switch
    {
        >= (uint)'A' and <= (uint)'Z' => ((char)code).ToString().ToLowerInvariant(),
        >= (uint)'0' and <= (uint)'9' => ((char)code).ToString(),
        >= 0x70 and <= 0x87 => $"f{code - 0x70 + 1}",
        _ => code switch
        {
            // The keypad digits sit with the named set, not with the "0"-"9"
            // of the top row: "numpad5" is how every other key in the family
            // is written down.
            _ when code >= 0x60 && code <= 0x69 => $"numpad{code - 0x60}",

            0x20 => "space",
            0x0D => "enter",
            0x09 => "tab",
            0x08 => "backspace",
            0x2E => "delete",
            0x2D => "insert",
            0x24 => "home",
            0x23 => "end",
            0x21 => "pageup",
            0x22 => "pagedown",
            0x26 => "up",
            0x28 => "down",
            0x25 => "left",
            0x27 => "right",
            0x13 => "pause",
            0x2C => "printscreen",
            0xBA => "oem1",
            0xBB => "oemplus",
            0xBC => "oemcomma",
            0xBD => "oemminus",
            0xBE => "oemperiod",
            0xBF => "oem2",
            0xC0 => "oem3",
            0xDB => "oem4",
            0xDC => "oem5",
            0xDD => "oem6",
            0xDE => "oem7",
            _ => null,
        },
    };

    /// <summary>
    /// This is the stored form: the modifiers always come in the order ctrl, alt, shift, win, then
    /// the key. Equal chords therefore give equal text, and the text parses back to the same
    /// gesture. For the default struct the null key joins as "".
    /// </summary>
    public override string ToString()
    {
        // The capacity is four modifiers plus the key.
        var parts = new List<string>(5);

        if (Control)
        {
            parts.Add("ctrl");
        }

        if (Alt)
        {
            parts.Add("alt");
        }

        if (Shift)
        {
            parts.Add("shift");
        }

        if (Windows)
        {
            parts.Add("win");
        }

        parts.Add(Key);
        return string.Join('+', parts);
    }

    /// <summary>
    /// The gesture as it is read: "Ctrl + Shift + T", with the modifiers it
    /// holds in a fixed order and the same capitalisation a key cap gets.
    /// </summary>
    public string ToDisplayString()
    {
        // Same order as ToString, so "ctrl+shift+oem2" reads "Ctrl + Shift + /" and "win+left"
        // reads "Win + ←".
        var parts = new List<string>(5);

        if (Control)
        {
            parts.Add("Ctrl");
        }

        if (Alt)
        {
            parts.Add("Alt");
        }

        if (Shift)
        {
            parts.Add("Shift");
        }

        if (Windows)
        {
            parts.Add("Win");
        }

        parts.Add(DisplayKey(Key));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// The stored text in its readable form, or <see cref="string.Empty"/> when
    /// it does not parse.
    /// </summary>
    public static string Display(string? value) =>
        TryParse(value, out var gesture) ? gesture.ToDisplayString() : string.Empty;

    /// <summary>
    /// The arms are tried in order, and no named word starts with "f" or "num", so the pattern arms
    /// cannot take one. "numpad7" shows as "Num 7" because the last character is used, which works
    /// since every keypad name ends in one digit. A null key stays null.
    /// </summary>
    private static string DisplayKey(string key) => key switch
    {
        null => key!,
        "printscreen" => "PrtSc",
        "pageup" => "PgUp",
        "pagedown" => "PgDn",
        "up" => "\u2191",
        "down" => "\u2193",
        "left" => "\u2190",
        "right" => "\u2192",
        // A one-letter key is a letter, and a letter is what the key cap shows.
        { Length: 1 } => key.ToUpperInvariant(),
        // A function key is the letter F and a number, and reads with a
        // capital F.
        _ when IsFunctionKey(key) => key.ToUpperInvariant(),
        "space" => "Space",
        "enter" => "Enter",
        "tab" => "Tab",
        "backspace" => "Backspace",
        "delete" => "Del",
        "insert" => "Ins",
        "home" => "Home",
        "end" => "End",
        "pause" => "Pause",
        "oem1" => ";",
        "oemplus" => "=",
        "oemcomma" => ",",
        "oemminus" => "-",
        "oemperiod" => ".",
        "oem2" => "/",
        "oem3" => "`",
        "oem4" => "[",
        "oem5" => "\\",
        "oem6" => "]",
        "oem7" => "'",
        _ when key.Length >= 3 && key[0] == 'n' && key[1] == 'u' && key[2] == 'm' => $"Num {key[^1]}",
        _ => key,
    };

    /// <summary>
    /// Only F1-F24 are accepted, the range KeyFromVirtualKey turns back into names (0x70-0x87).
    /// "f0" and "f25" are rejected.
    /// </summary>
    private static bool IsFunctionKey(string key) =>
        key.Length >= 2 && key[0] == 'f' && int.TryParse(key.AsSpan(1), out var number)
        && number is >= 1 and <= 24;

    /// <summary>
    /// This is called with lower-case text, and NamedKeys holds lower-case names that Contains
    /// compares exactly.
    /// </summary>
    private static bool IsKey(string key)
    {
        // ASCII only, because VirtualKey uses the upper-cased character as the code, which holds
        // for A-Z and 0-9 and for no other letter.
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
        {
            return true;
        }

        // A function key is neither typed nor meant to be. F1-F24 exist only
        // for shortcuts: none of them types a character, so none of them is
        // ever text a bare chord would swallow.
        return IsFunctionKey(key) || NamedKeys.Contains(key);
    }
}
