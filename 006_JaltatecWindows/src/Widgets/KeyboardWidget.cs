using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native keyboard sampler: the input language and layout of the foreground window's thread
/// (what the user types into) and the Caps Lock and Num Lock toggles.
/// </summary>
public sealed class KeyboardWidget : SampledWidget<KeyboardState> {
  private const int VkCapital = 0x14;
  private const int VkNumLock = 0x90;

  /// <summary>The last layout and its resolved names; the registry is read only when the layout changes.</summary>
  private (nint Handle, string? Tag, string? Display, string? Layout)? _resolved;

  public KeyboardWidget(ILogger logger)
    : base(WidgetCatalog.Keyboard, KeyboardState.Empty, logger) {
  }

  protected override KeyboardState Sample(bool detailed) {
    var foreground = User32.GetForegroundWindow();
    var thread = foreground == 0 ? 0 : User32.GetWindowThreadProcessId(foreground, out _);
    var handle = KeyboardControl.GetKeyboardLayout(thread);
    if (_resolved is not { } resolved || resolved.Handle != handle) {
      var (tag, display) = KeyboardLayoutResolver.ResolveCulture(KeyboardLayoutResolver.ExtractLanguageId(handle));
      resolved = (handle, tag, display, handle == 0 ? null : KeyboardControl.ResolveLayoutName(handle));
      _resolved = resolved;
    }

    // The low bit of GetKeyState is the toggle state of a lock key.
    return new KeyboardState(
      resolved.Tag,
      resolved.Display,
      resolved.Layout,
      (KeyboardControl.GetKeyState(VkCapital) & 1) != 0,
      (KeyboardControl.GetKeyState(VkNumLock) & 1) != 0);
  }
}
