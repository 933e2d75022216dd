/*
 * Lists tray-item interaction kinds; Invoke is zero, the others distinct bits.
 */
using Jaltatec.Core.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;


namespace Jaltatec_App.Widgets.SystemTray;


internal enum TrayItemInteraction
{
    Invoke = 0,
    ContextMenu = 1 << 0,
    DoubleClick = 1 << 1,
}
