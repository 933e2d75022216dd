using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// How long the user has gone without keyboard or mouse input in this session, from
/// GetLastInputInfo. It is no bar module: the data broker samples it for package widgets, and
/// <see cref="ReadState"/> serves sources that pause their polling while the user is away.
/// </summary>
public sealed class IdleWidget : SampledWidget<IdleState> {
  private const string WidgetId = "idle";

  [StructLayout(LayoutKind.Sequential)]
  private struct LastInputInfo {
    public uint Size;
    public uint Time;
  }

  [DllImport("user32.dll")]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool GetLastInputInfo(ref LastInputInfo info);

  [DllImport("kernel32.dll")]
  private static extern uint GetTickCount();

  public IdleWidget(ILogger logger)
    : base(WidgetId, IdleState.Empty, logger) {
  }

  protected override IdleState Sample(bool detailed) => ReadState();

  public static IdleState ReadState() {
    var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
    // The tick count is read after the last-input time, so "now" is never before the input.
    if (!GetLastInputInfo(ref info)) {
      return IdleState.Empty;
    }

    return new IdleState(true, IdleState.ComputeElapsedSeconds(GetTickCount(), info.Time));
  }
}
