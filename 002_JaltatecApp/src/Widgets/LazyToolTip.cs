using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;


namespace Jaltatec_App.Widgets;


/// <summary>
/// A tooltip whose text is built only when it opens, so bar items that update every second do not
/// format text nobody reads. While it is showing, RefreshIfOpen rebuilds the text.
/// </summary>
internal sealed class LazyToolTip
{
    private readonly ToolTip _toolTip = new();
    private readonly Func<string> _text;

    private LazyToolTip(FrameworkElement target, Func<string> text)
    {
        _text = text;
        _toolTip.Opened += (_, _) => _toolTip.Content = _text();
        ToolTipService.SetToolTip(target, _toolTip);
    }

    public static LazyToolTip Attach(FrameworkElement target, Func<string> text) => new(target, text);

    /// <summary>
    /// Called when the value behind the text changed; a closed tooltip waits for its next opening.
    /// </summary>
    public void RefreshIfOpen()
    {
        if (_toolTip.IsOpen)
        {
            _toolTip.Content = _text();
        }
    }
}
