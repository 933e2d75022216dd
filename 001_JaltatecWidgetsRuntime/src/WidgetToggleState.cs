using System.Threading.Tasks;

namespace Jaltatec.Widgets.Runtime;

/// <summary>Keeps a toggle visually stable until its confirmed-state mutation completes.</summary>
public sealed class WidgetToggleState
{
    private Task? _pending;
    private bool _requested;

    public void Request(bool value, Task completion)
    {
        _requested = value;
        _pending = completion;
    }

    /// <summary>
    /// Faulted or cancelled tasks also count as completed, so the confirmed value shows again.
    /// </summary>
    public bool DisplayValue(bool confirmed)
        => _pending is { IsCompleted: false } ? _requested : confirmed;
}
