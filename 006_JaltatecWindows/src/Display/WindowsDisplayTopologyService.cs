/*
 * Keeps a cached list of displays and raises DisplaysChanged only when a re-enumeration differs
 * from that list. GetSnapshot fills the cache on first use and records the reference window.
 * Refresh reuses that window, so a Refresh before any GetSnapshot enumerates with window 0 and
 * gets no nearest-monitor fallback.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Display;

/// <summary>
/// Polls Windows monitor topology outside the command pipeline.
/// </summary>
public sealed class WindowsDisplayTopologyService : IDisplayTopologyService
{
    private readonly WindowsDisplayService _displayService;
    private IReadOnlyList<DisplayInfo> _snapshot = [];
    private nint _referenceWindow;

    public WindowsDisplayTopologyService(ILogger logger)
    {
        _displayService = new WindowsDisplayService(logger);
    }

    public event Action? DisplaysChanged;

    public IReadOnlyList<DisplayInfo> GetSnapshot(nint referenceWindow)
    {
        _referenceWindow = referenceWindow;
        // An empty cache is treated as unloaded, so a snapshot that is still empty is
        // re-enumerated on every call.
        if (_snapshot.Count == 0)
        {
            _snapshot = _displayService.GetDisplays(referenceWindow);
        }

        return _snapshot;
    }

    public void Refresh()
    {
        IReadOnlyList<DisplayInfo> current = _displayService.GetDisplays(_referenceWindow);
        // When DisplayTopologyDiff reports no changes, the stored snapshot is kept and no event is
        // raised.
        if (!DisplayTopologyDiff.Compute(_snapshot, current).HasChanges)
        {
            return;
        }

        _snapshot = current;
        DisplaysChanged?.Invoke();
    }
}
