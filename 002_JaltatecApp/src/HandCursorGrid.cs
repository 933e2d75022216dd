using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App;

/// <summary>
/// A Grid that shows the “Hand” (pointing finger) cursor when the pointer is over the panel.
/// </summary>
internal sealed class HandCursorGrid : Grid
{
    public HandCursorGrid()
    {
        // Shows only where hit-tested; empty areas need a non-null Background.
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}
