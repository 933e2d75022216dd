// STAND-IN for the finance logo source. The popover tries logo addresses for a symbol in order and
// shows the symbol's initials when none loads; no file names the host those logos come from, so this
// stand-in offers no address and every avatar shows its initials. Compiled into the App.
namespace Jaltatec.Core.Finance;

public static class FinanceLogos
{
    public static IReadOnlyList<Uri> Candidates(string symbol, FinanceAssetKind kind) => [];
}
