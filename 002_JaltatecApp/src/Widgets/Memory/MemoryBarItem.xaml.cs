/*
 * Shows the percentage of used memory on a button, with a tooltip built only when needed. Update
 * stores the latest state, rewrites the text block only when the text differs from the last one,
 * then asks the lazy tooltip to refresh if it is open. FormatTooltip reads that stored state,
 * showing used and total bytes when memory data is available and a generic label otherwise.
 */
using Jaltatec.Core.Models;
using Jaltatec_App.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Memory;

/// <summary>
/// Бар-элемент виджета memory: процент занятой памяти.
/// </summary>
public sealed partial class MemoryBarItem : UserControl
{
    private readonly LazyToolTip _lazyToolTip;
    private string? _lastText;
    private MemoryState _state = MemoryState.Empty;

    public MemoryBarItem()
    {
        InitializeComponent();
        _lazyToolTip = LazyToolTip.Attach(ItemButton, FormatTooltip);
    }

    public ButtonBase Button => ItemButton;

    /// <summary>
    /// Процент занятой памяти (текст кнопки). Тот же текст — не дёргаем binding-target.
    /// </summary>
    public void Update(string text, MemoryState state)
    {
        // The state is stored before the refresh so that FormatTooltip, called through the lazy
        // tooltip, formats the new values.
        _state = state;
        if (_lastText != text)
        {
            _lastText = text;
            PercentText.Text = text;
        }
        _lazyToolTip.RefreshIfOpen();
    }

    private string FormatTooltip()
        => _state.IsAvailable
            ? L.F("memory.tooltip", ByteFormatter.Format(_state.UsedBytes), ByteFormatter.Format(_state.TotalBytes))
            : L.T("common.memory");
}
