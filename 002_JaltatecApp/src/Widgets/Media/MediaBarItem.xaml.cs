/*
 * Shows the current media session as a bar item: a text label of the artist and title, plus
 * previous, play/pause and next buttons that raise CommandRequested with the matching
 * MediaCommand. Update takes a MediaState and compares it with the last one stored, so repeated
 * identical states cause no UI work. SetDisplay and ApplyMetrics change layout, and the pointer
 * handlers swap the border style between normal and hover.
 */
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;

namespace Jaltatec_App.Widgets.Media;

public sealed partial class MediaBarItem : UserControl
{
    private MediaState? _last;

    public MediaBarItem()
    {
        InitializeComponent();
    }

    public Button Button => PopoverButton;

    public event Action<MediaCommand>? CommandRequested;

    private string _display = "both";

    /// <summary>
    /// The value "controls" hides the text, "text" hides the buttons, and any other value shows
    /// both. The early return means a first call with "both" leaves the visibility from the XAML
    /// unchanged.
    /// </summary>
    public void SetDisplay(string display)
    {
        if (_display == display) return;
        _display = display;
        var showText = display != "controls";
        MediaText.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
        ControlsPanel.Visibility = display == "text" ? Visibility.Collapsed : Visibility.Visible;
    }

    public void ApplyMetrics(double height, Thickness padding)
    {
        ItemBorder.Height = height;
        const double padDip = 1d;
        PopoverButton.Width = double.NaN;
        // Width NaN lets the button size itself to its content. The height is the item height
        // minus one unit per side, kept within 16 to 22. For example, 28 becomes 26 and is clamped
        // to 22, while 14 becomes 12 and is raised to 16.
        PopoverButton.Height = System.Math.Clamp(height - padDip * 2, 16, 22);
        ItemBorder.Padding = new Thickness(padding.Left, 0, padding.Right - 1, 0);

        double iconDip = System.Math.Clamp(height - padDip * 2, 16, 22);
        foreach (var button in new[] { MediaPreviousButton, MediaPlayButton, MediaNextButton })
        {
            button.Width = iconDip;
            button.Height = iconDip;
        }
    }

    public void Update(MediaState state)
    {
        // Equals also handles a null _last, so the first state always goes through.
        if (Equals(_last, state)) return;
        // The previous values are read before _last is overwritten so the icon check below can
        // compare old with new.
        var wasPlaying = _last?.IsPlaying;
        var wasHasSession = _last?.HasSession;
        _last = state;

        // _last is still stored here, so when a session returns it is compared against this
        // session-less state.
        if (!state.HasSession)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;

        // With Artist "A" and Title "B" the text is "A — B". A blank or whitespace artist shows
        // the title alone.
        var display = string.IsNullOrWhiteSpace(state.Artist)
            ? state.Title
            : state.Artist + " — " + state.Title;
        if (!string.Equals(MediaText.Text, display, StringComparison.Ordinal))
        {
            MediaText.Text = display;
            ToolTipService.SetToolTip(PopoverButton, display);
        }

        // wasPlaying is null when no state was stored before, which forces the icons to be set on
        // the first visible update.
        if (wasPlaying != state.IsPlaying || wasHasSession != state.HasSession || wasPlaying == null)
        {
            MediaPlayIcon.Icon = state.IsPlaying ? "PauseIcon" : "PlayIcon";
            MediaNoteIcon.Style = (Style)Resources[state.IsPlaying ? "StatusIconNormalStyle" : "StatusIconSecondaryStyle"];
        }

        MediaPreviousButton.IsEnabled = state.CanControl;
        MediaPlayButton.IsEnabled = state.CanControl;
        MediaNextButton.IsEnabled = state.CanControl;
    }

    private void MediaPreviousButton_Click(object sender, RoutedEventArgs e)
    {
        CommandRequested?.Invoke(MediaCommand.Previous);
    }

    private void MediaPlayButton_Click(object sender, RoutedEventArgs e)
    {
        CommandRequested?.Invoke(MediaCommand.PlayPause);
    }

    private void MediaNextButton_Click(object sender, RoutedEventArgs e)
    {
        CommandRequested?.Invoke(MediaCommand.Next);
    }

    private void Item_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        ItemBorder.Style = (Style)Application.Current.Resources["JaltatecMenuItemHoverBorderStyle"];
    }

    private void Item_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        ItemBorder.Style = (Style)Application.Current.Resources["JaltatecMenuItemBorderStyle"];
    }
}
