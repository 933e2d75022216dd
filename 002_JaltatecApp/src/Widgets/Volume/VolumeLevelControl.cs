/*
 * A horizontal volume slider built as a Grid that stacks three bordered layers: a track, a fill
 * and a thumb. A value from 0 to 100 maps to a pixel offset across the control's width minus the
 * thumb's width. Pointer presses, drags and arrow, Home and End keys all go through SetFromUser,
 * which rounds the value and raises ValueChanged only when it changes. Setting Value directly
 * redraws the slider without raising the event.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;

namespace Jaltatec_App.Widgets.Volume;

internal sealed class VolumeLevelControl : Grid
{
    /// <summary>
    /// The 7-pixel margins below are half this size, so the track and the fill line up with the
    /// thumb's centre.
    /// </summary>
    private const double ThumbSize = 14;

    private readonly Border _track;
    private readonly Border _fill;
    private readonly Border _thumb;
    private double _value;
    private bool _dragging;

    public VolumeLevelControl()
    {
        Height = 22;
        Background = new SolidColorBrush(Colors.Transparent);
        IsTabStop = true;
        UseSystemFocusVisuals = true;
        PointerCursor.SetIsEnabled(this, true);
        AutomationProperties.SetName(this, L.T("common.volume"));

        _track = new Border
        {
            Style = AppStyle("JaltatecVolumeTrackStyle"),
            Margin = new Thickness(7, 0, 7, 0),
        };
        // The fill starts at 7 and is offset wide, so it ends at the thumb's centre, which sits at
        // offset + 7.
        _fill = new Border
        {
            Style = AppStyle("JaltatecVolumeFillStyle"),
            Margin = new Thickness(7, 0, 0, 0),
        };
        _thumb = new Border
        {
            Style = AppStyle("JaltatecVolumeThumbStyle"),
        };
        Children.Add(_track);
        Children.Add(_fill);
        Children.Add(_thumb);

        // The offset depends on ActualWidth, so it is recomputed whenever the control is resized.
        SizeChanged += (_, _) => UpdateVisuals();
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerEnded;
        PointerCanceled += OnPointerEnded;
        PointerCaptureLost += OnPointerEnded;
        KeyDown += OnKeyDown;
    }

    public event Action<double>? ValueChanged;
    public bool IsDragging => _dragging;

    public double Value
    {
        get => _value;
        set
        {
            // Clamps the value and redraws, but does not raise ValueChanged.
            _value = Math.Clamp(value, 0, 100);
            UpdateVisuals();
        }
    }

    public Style TrackStyle
    {
        set => _track.Style = value;
    }

    public Style FillStyle
    {
        set => _fill.Style = value;
    }

    /// <summary>
    /// Returns null when the key is missing or does not hold a Style.
    /// </summary>
    private static Style? AppStyle(string key)
        => Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var value) ? value as Style : null;

    private void UpdateVisuals()
    {
        // For a width of 114, the range is 100, so a value of 50 places the thumb and the fill end
        // at 50 pixels.
        var range = Math.Max(0, ActualWidth - ThumbSize);
        var offset = range * _value / 100;
        _fill.Width = offset;
        _thumb.Margin = new Thickness(offset, 0, 0, 0);
    }

    private void SetFromUser(double value)
    {
        // The value is rounded to a whole number, so a difference below 0.5 means the level is
        // unchanged and no event fires.
        var next = Math.Clamp(Math.Round(value), 0, 100);
        if (Math.Abs(next - _value) < 0.5)
        {
            return;
        }
        Value = next;
        ValueChanged?.Invoke(next);
    }

    private void SetFromPointer(PointerRoutedEventArgs e)
    {
        var range = ActualWidth - ThumbSize;
        // Before layout, or when the control is narrower than the thumb, the pointer position
        // cannot be mapped, so it is ignored.
        if (range <= 0)
        {
            return;
        }
        // Subtracting half the thumb makes the pointer aim at the thumb's centre; with a width of
        // 114, a pointer at x = 57 gives 50 / 100 × 100 = 50.
        var x = e.GetCurrentPoint(this).Position.X - ThumbSize / 2;
        SetFromUser(x / range * 100);
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Dragging only starts if capture succeeds, but the press still sets the value once.
        _dragging = CapturePointer(e.Pointer);
        Focus(FocusState.Pointer);
        SetFromPointer(e);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        SetFromPointer(e);
        e.Handled = true;
    }

    /// <summary>
    /// Release, cancel and capture loss all end the drag the same way.
    /// </summary>
    private void OnPointerEnded(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        _dragging = false;
        ReleasePointerCaptures();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Each arrow key moves the value by 5; at 0, Left gives -5, which clamps back to 0, so no
        // event fires.
        double? next = e.Key switch
        {
            VirtualKey.Left or VirtualKey.Down => _value - 5,
            VirtualKey.Right or VirtualKey.Up => _value + 5,
            VirtualKey.Home => 0,
            VirtualKey.End => 100,
            _ => null,
        };
        if (next.HasValue)
        {
            SetFromUser(next.Value);
            e.Handled = true;
        }
    }
}
