using Microsoft.UI.Dispatching;


namespace Jaltatec_App.Widgets;


/// <summary>
/// Узкий контракт WinUI-области модулей: добавление и удаление модулей.
/// </summary>
internal interface IWidgetModuleHost
{
    void AddModule( WidgetModule module );
    /// <summary>
    /// Modules are removed by id, not by instance.
    /// </summary>
    void RemoveModule( string id );
}
