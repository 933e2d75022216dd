using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native Focus Assist (quiet hours / Do not disturb) sampler. The shell publishes the active
/// quiet-hours profile (0 off, 1 priority only, 2 alarms only) as a WNF state, which is read
/// directly; <see cref="ReadState"/> serves callers that need the value once, such as the
/// notification service deciding whether to stay silent.
/// </summary>
public sealed class FocusWidget : SampledWidget<FocusAssistState> {
  /// <summary>WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED.</summary>
  private const ulong QuietHoursActiveProfileChanged = 0x0D83063EA3BF1C75;

  [DllImport("ntdll.dll")]
  private static extern int NtQueryWnfStateData(
    in ulong stateName,
    nint typeId,
    nint explicitScope,
    out uint changeStamp,
    out int buffer,
    ref uint bufferSize);

  public FocusWidget(ILogger logger)
    : base(WidgetCatalog.Focus, FocusAssistState.Unknown, logger) {
  }

  protected override FocusAssistState Sample(bool detailed) => ReadState();

  /// <summary>The current quiet-hours state, or <see cref="FocusAssistState.Unknown"/> when Windows does not publish it.</summary>
  public static FocusAssistState ReadState() {
    try {
      uint size = sizeof(int);
      var stateName = QuietHoursActiveProfileChanged;
      var status = NtQueryWnfStateData(in stateName, 0, 0, out _, out var profile, ref size);
      // A negative NTSTATUS is a failure; a short read means the state was never published.
      return status < 0 || size < sizeof(int)
        ? FocusAssistState.Unknown
        : FocusAssistState.FromQuietHoursProfile(profile);
    } catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) {
      return FocusAssistState.Unknown;
    }
  }
}
