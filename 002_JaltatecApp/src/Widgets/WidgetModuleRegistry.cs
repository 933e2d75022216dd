/*
 * Keeps widget modules in a list and finds them by case-insensitive id, so "Disk" and "disk" count
 * as one id for lookup and for Add's duplicate check. Dispose disposes each module's Source.
 */
using Jaltatec.Core.Interfaces;

namespace Jaltatec_App.Widgets;

/// <summary>
/// Lookup table from widget id to <see cref="WidgetModule"/>.
/// </summary>
internal sealed class WidgetModuleRegistry : IDisposable
{
    private List<WidgetModule> _modules;

    public WidgetModuleRegistry(IEnumerable<WidgetModule> modules)
    {
        _modules = modules.ToList();
    }

    public IReadOnlyList<WidgetModule> Modules => _modules;

    public WidgetModule? Find(string id) =>
        _modules.FirstOrDefault(module => string.Equals(module.Id, id, StringComparison.OrdinalIgnoreCase));

    public void Add(WidgetModule module)
    {
        if (Find(module.Id) is not null)
        {
            throw new InvalidOperationException($"Module '{module.Id}' is already registered.");
        }

        var seed = new[] { module };
        // Add and Remove build a new list instead of changing the old one, so a list obtained
        // earlier from Modules does not change.
        _modules = _modules.Concat(seed).ToList();
    }

    public WidgetModule? Remove(string id)
    {
        var module = Find(id);
        if (module is not null)
        {
            _modules = _modules.Where(item => item != module).ToList();
        }

        return module;
    }

    public void Dispose()
    {
        foreach (var module in _modules)
        {
            module.Source.Dispose();
        }
    }
}
