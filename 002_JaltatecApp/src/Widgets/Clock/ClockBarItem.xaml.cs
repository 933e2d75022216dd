/*
 * Shows a read-only clock on a bar button and refreshes its text from the options and time it is
 * given. ApplyMetrics stores a bar height and padding, and Update restyles the text when the
 * options change, then writes the formatted time. Both methods call UpdateHeight, which combines
 * the stored height with the current layout.
 */
using System;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Jaltatec_App.Icons;

namespace Jaltatec_App.Widgets.Clock;

/// <summary>
/// The read-only Clock widget bar content, independent of taskbar visibility.
/// </summary>
public sealed partial class ClockBarItem : UserControl
{
    private ClockOptions? _options;
    /// <summary>
    /// NaN leaves the button height automatic until ApplyMetrics supplies a value.
    /// </summary>
    private double _itemHeight = double.NaN;
    private const double StackedLineHeight = 11;
    internal Button Button => this.ItemButton;

    public ClockBarItem()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Retains taskbar geometry while a live preview uses this widget outside a bar.
    /// </summary>
    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _itemHeight = height;
        UpdateHeight();
        ItemButton.Padding = padding;
        ItemContent.Spacing = innerGap;
    }

    /// <summary>
    /// Refreshes the displayed time for the supplied date and time.
    /// </summary>
    public void Update(DateTime now, ClockOptions options, string legacyFormat)
    {
        // Styling is reapplied only when the options compare unequal to those last applied;
        // otherwise only the text below is refreshed.
        if (_options != options)
        {
            _options = options;
            bool vertical = options.Layout == ClockLayout.VerticalBars;
            ClockText.FontSize = vertical ? 9.5
                : (double)Application.Current.Resources["JaltatecPrimaryFontSize"];
            // A LineHeight of 0 keeps the default spacing, while the vertical layout uses fixed
            // 11-pixel lines.
            ClockText.LineHeight = vertical ? StackedLineHeight : 0;
            ClockText.TextAlignment = vertical ? TextAlignment.Center : TextAlignment.Left;
            ClockText.FontWeight = options.UseSemibold
                ? FontWeights.SemiBold : FontWeights.Normal;
            ClockIcon.Visibility = options.ShowIcon ? Visibility.Visible : Visibility.Collapsed;
            ItemButton.IsTabStop = options.EnablePopover;
            UpdateHeight();
        }
        string text = ClockFormatting.Bar(now, options, Strings.Culture, legacyFormat);
        // When the text is unchanged, the method returns early and leaves both the text and the
        // accessible name alone.
        if (ClockText.Text == text)
        { return; }
        ClockText.Text = text;
        // The formatted text may contain line breaks, so they are flattened to spaces for the
        // accessible name.
        AutomationProperties.SetName(ItemButton, text.Replace('\n', ' '));
    }

    private void UpdateHeight()
    {
        // Vertical layouts get at least 22 pixels: with height 18 the result is 22, and with 30 it
        // is 30. A NaN height stays NaN because Math.Max returns NaN.
        ItemButton.Height = _options?.Layout == ClockLayout.VerticalBars
            ? Math.Max(_itemHeight, 22) : _itemHeight;
    }

}
