using Jaltatec.Core.Models;


namespace Jaltatec_App.Widgets;


/// <summary>
/// Контракт WinUI-content виджета «Активное приложение».
/// </summary>
internal interface IActiveAppWidgetView
{
    /// <summary>
    /// iconPath may be null, so the view must handle a missing icon.
    /// </summary>
    void UpdateActiveApplication( ActiveWindowInfo activeWindow, bool highlighted, string? iconPath );
}
