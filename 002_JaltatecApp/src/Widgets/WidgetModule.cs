using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec_App.Widgets;

/// <summary>
/// One unit that can show up in the widget menu / on the canvas. Pairs an
/// <see cref="IWidgetSource"/> (data side) with a factory that knows how to build the
/// matching <see cref="IWidgetModuleView"/> (rendering side).
/// </summary>
internal sealed class WidgetModule
{
    private readonly Func<IWidgetModuleView> _createView;

    public WidgetModule(
        IWidgetSource source,
        Func<IWidgetModuleView> createView)
    {
        Source = source;
        _createView = createView;
    }

    public string Id => Source.Id;
    public IWidgetSource Source { get; }

    /// <summary>
    /// The factory is called on every call; views are not cached here, while Source is shared by
    /// all of them.
    /// </summary>
    public IWidgetModuleView CreateView() => _createView();
}
