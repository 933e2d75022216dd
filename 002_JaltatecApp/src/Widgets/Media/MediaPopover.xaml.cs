/*
 * Shows the current track, artist and playback status in a popover and raises each of the three
 * transport button clicks as a MediaCommand through CommandRequested.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltatec_App.Icons;
using Jaltatec_App.Widgets.Battery;
using Jaltatec.Core.Models;
using System;
using L = Jaltatec_App.Localization.L;

namespace Jaltatec_App.Widgets.Media;

public sealed partial class MediaPopover : UserControl
{
    private MediaState _state;

    public MediaPopover()
    {
        InitializeComponent();
    }

    public event Action<MediaCommand> CommandRequested;

    public void Update(MediaState state)
    {
        // MediaWidgetView passes the state on every Refresh while the popover is open, so a state
        // that compares equal with == skips the redraw.
        if (_state == state)
        {
            return;
        }

        _state = state;
        // With no title a localized placeholder is shown; an empty artist collapses its line.
        TrackText.Text = string.IsNullOrWhiteSpace(state.Title) ? L.T("media.nowPlaying") : state.Title;
        ArtistText.Text = state.Artist;
        ArtistText.Visibility = string.IsNullOrWhiteSpace(state.Artist) ? Visibility.Collapsed : Visibility.Visible;
        PlaybackText.Text = L.T(!state.HasSession ? "media.noSession" : state.IsPlaying ? "media.playing" : "media.paused");
        PlayGlyph.Icon = state.IsPlaying ? "PauseIcon" : "PlayIcon";
        // The three buttons are enabled or disabled together, only when a session exists and can
        // be controlled.
        PreviousButton.IsEnabled = PlayButton.IsEnabled = NextButton.IsEnabled = state.HasSession && state.CanControl;
    }

    private void Previous_Click(object sender, RoutedEventArgs args) => CommandRequested?.Invoke(MediaCommand.Previous);
    private void Play_Click(object sender, RoutedEventArgs args) => CommandRequested?.Invoke(MediaCommand.PlayPause);
    private void Next_Click(object sender, RoutedEventArgs args) => CommandRequested?.Invoke(MediaCommand.Next);
}
