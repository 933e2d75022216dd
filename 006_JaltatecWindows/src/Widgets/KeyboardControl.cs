using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Jaltatec.Core.Models;
using Microsoft.Win32;

namespace Jaltatec.Windows.Widgets;

/// <summary>One input language and keyboard layout the user has installed.</summary>
public sealed record InstalledKeyboardLayout(nint Handle, string LanguageTag, string DisplayName, string? LayoutName);

/// <summary>
/// Lock-key toggles and input-language switching for the keyboard popover, and the layout-name
/// lookup the keyboard sampler shares.
/// </summary>
public static class KeyboardControl {
  private const byte VkCapital = 0x14;
  private const byte VkNumLock = 0x90;
  private const uint KeyEventExtendedKey = 0x1;
  private const uint KeyEventKeyUp = 0x2;
  /// <summary>WM_INPUTLANGCHANGEREQUEST: asks a window's thread to switch to the HKL in lParam.</summary>
  private const uint WmInputLangChangeRequest = 0x0050;
  private const string LayoutsKey = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";

  [DllImport("user32.dll")]
  private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);

  [DllImport("user32.dll")]
  private static extern int GetKeyboardLayoutList(int count, [Out] nint[]? layouts);

  [DllImport("user32.dll")]
  internal static extern nint GetKeyboardLayout(uint threadId);

  [DllImport("user32.dll")]
  internal static extern short GetKeyState(int virtualKey);

  [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
  private static extern int SHLoadIndirectString(string source, StringBuilder output, int capacity, nint reserved);

  /// <summary>Presses and releases Caps Lock, as if the user had.</summary>
  public static void ToggleCapsLock() => Tap(VkCapital, 0);

  /// <summary>Presses and releases Num Lock; it is an extended key.</summary>
  public static void ToggleNumLock() => Tap(VkNumLock, KeyEventExtendedKey);

  private static void Tap(byte key, uint flags) {
    keybd_event(key, 0, flags, 0);
    keybd_event(key, 0, flags | KeyEventKeyUp, 0);
  }

  public static IReadOnlyList<InstalledKeyboardLayout> GetInstalledLayouts() {
    var count = GetKeyboardLayoutList(0, null);
    if (count <= 0) {
      return [];
    }

    var handles = new nint[count];
    count = GetKeyboardLayoutList(count, handles);
    var layouts = new List<InstalledKeyboardLayout>(Math.Max(0, count));
    for (var index = 0; index < count; index++) {
      var handle = handles[index];
      var (tag, display) = KeyboardLayoutResolver.ResolveCulture(KeyboardLayoutResolver.ExtractLanguageId(handle));
      var languageTag = tag ?? KeyboardLayoutResolver.ExtractLanguageId(handle).ToString("x4", CultureInfo.InvariantCulture);
      layouts.Add(new InstalledKeyboardLayout(handle, languageTag, display ?? languageTag, ResolveLayoutName(handle)));
    }

    return layouts;
  }

  /// <summary>
  /// Switches the foreground window to <paramref name="handle"/>. With Windows' default of one
  /// input method for all apps the choice applies everywhere.
  /// </summary>
  public static void SwitchLayout(nint handle) {
    var foreground = Jaltatec.Windows.Native.User32.GetForegroundWindow();
    if (foreground != 0) {
      Jaltatec.Windows.Native.User32.PostMessage(foreground, WmInputLangChangeRequest, 0, handle);
    }
  }

  /// <summary>
  /// The localized name of the layout an HKL selects ("Portuguese (Brazil ABNT2)"), from the
  /// layout's registry entry; null when the entry cannot be found.
  /// </summary>
  internal static string? ResolveLayoutName(nint handle) {
    try {
      var klid = LayoutId(handle);
      if (klid is null) {
        return null;
      }

      using var key = Registry.LocalMachine.OpenSubKey(LayoutsKey + "\\" + klid);
      if (key is null) {
        return null;
      }

      // "@%SystemRoot%\system32\input.dll,-5030" resolves to the name in the UI language.
      if (key.GetValue("Layout Display Name") is string indirect && indirect.StartsWith('@')) {
        var buffer = new StringBuilder(256);
        if (SHLoadIndirectString(indirect, buffer, buffer.Capacity, 0) == 0 && buffer.Length > 0) {
          return buffer.ToString();
        }
      }

      return key.GetValue("Layout Text") as string;
    } catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException) {
      return null;
    }
  }

  /// <summary>
  /// The KLID (e.g. "00000416") an HKL's high word stands for: the language's default layout, a
  /// layout variant (0xFxxx, matched through each layout's "Layout Id"), or a layout id itself.
  /// </summary>
  private static string? LayoutId(nint handle) {
    var device = KeyboardLayoutResolver.ExtractDeviceHandle(handle);
    var language = KeyboardLayoutResolver.ExtractLanguageId(handle);
    if (device == language || device == 0) {
      return language.ToString("x8", CultureInfo.InvariantCulture);
    }

    if ((device & 0xF000) != 0xF000) {
      return device.ToString("x8", CultureInfo.InvariantCulture);
    }

    var layoutId = (device & 0x0FFF).ToString("x4", CultureInfo.InvariantCulture);
    using var layouts = Registry.LocalMachine.OpenSubKey(LayoutsKey);
    if (layouts is null) {
      return null;
    }

    foreach (var name in layouts.GetSubKeyNames()) {
      using var layout = layouts.OpenSubKey(name);
      if (layout?.GetValue("Layout Id") is string id && string.Equals(id, layoutId, StringComparison.OrdinalIgnoreCase)) {
        return name;
      }
    }

    return null;
  }
}
