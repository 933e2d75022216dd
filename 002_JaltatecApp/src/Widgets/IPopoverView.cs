using Microsoft.UI.Xaml;


namespace Jaltatec_App.Widgets;


/// <summary>
/// Контракт представления, которое может предоставить WinUI-содержимое для
/// Popup. Представление возвращает содержимое через ReleasePopover.
/// </summary>
internal interface IPopoverView
{
    string Id { get; }

    /// <summary>
    /// Null means the view has no popover content to show.
    /// </summary>
    FrameworkElement? PopoverContent { get; }

    /// <summary>
    /// Returns PopoverContent to the view.
    /// </summary>
    void ReleasePopover();

    double PopoverWidthDip { get; }

    /// <param name="popoverOpen">Признак открытого Popup.</param>
    void Refresh( bool popoverOpen );
}
