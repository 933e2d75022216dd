/*
 * Records a keyboard shortcut. Clicking the button toggles a recording state, and while it is on,
 * PreviewKeyDown turns the next non-modifier key and the modifiers held at that moment into a
 * gesture string, which is normalized and committed. The current value lives in _value, with
 * "none" meaning no shortcut. Every change of state or value ends in Render, which rebuilds the
 * button text and sets whether the clear button shows. Commit is the path that both stores a value
 * from user input and raises ValueChanged. Setting Value from code renders without raising it.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using Windows.System;
using Windows.UI.Core;

namespace Jaltatec_App.Widgets.Common;

/// <summary>A single-key capture control used for global hotkey setup.</summary>
internal sealed class HotkeyRecorder : UserControl
{
    /// <summary>
    /// True from the click that starts capture until a commit, a cancel, a second click or loss of
    /// focus.
    /// </summary>
    private bool _recording;
    private readonly Button _button = new()
    {
        MinWidth = 180,
        HorizontalContentAlignment = HorizontalAlignment.Left
    };

    private readonly Button _clear = new()
    {
        Content = new HugeIcon { Icon = "Cancel01Icon", FontSize = 12 },
        Padding = new Thickness(8)
    };

    private readonly TextBlock _hint = new()
    {
        FontSize = 11.5,
        Opacity = 0.75,
        TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// "none" means no shortcut; Render, the clear button and the Backspace/Delete path all use
    /// this string as the empty value.
    /// </summary>
    private string _value = "none";

    /// <summary>
    /// Fired with <c>true</c> when capture starts and <c>false</c> when it ends.
    /// </summary>
    public static event Action<bool>? RecordingChanged;

    public HotkeyRecorder(string accessibleName)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(_button);
        panel.Children.Add(_clear);

        var group = new StackPanel { Spacing = 4 };
        group.Children.Add(panel);
        group.Children.Add(_hint);
        Content = group;

        AutomationProperties.SetName(_button, accessibleName);
        AutomationProperties.SetName(_clear, L.T("hotkey.clear"));
        ToolTipService.SetToolTip(_clear, L.T("hotkey.clear"));
        // Clicking again while recording cancels capture and leaves the value unchanged.
        _button.Click += (_, _) => SetRecording(!_recording);
        _button.PreviewKeyDown += OnKeyDown;
        // Leaving the button, for example by tabbing away, stops capture so a later key press is
        // not recorded.
        _button.LostFocus += (_, _) => SetRecording(false);
        // Clearing goes through Commit, so it raises ValueChanged with "none".
        _clear.Click += (_, _) => Commit("none");

        Render();
    }

    public event Action<string>? ValueChanged;

    public string Value
    {
        get => _value;
        set
        {
            // A value that Normalize rejects with null is stored as "none" rather than kept as
            // given.
            _value = HotkeyGesture.Normalize(value) ?? "none";
            Render();
        }
    }

    private void SetRecording(bool recording)
    {
        // Returns early so the static RecordingChanged is not raised twice for the same state, for
        // example when Commit runs while not recording.
        if (_recording == recording)
        {
            return;
        }

        _recording = recording;
        _hint.Visibility = Visibility.Collapsed;
        RecordingChanged?.Invoke(recording);
        Render();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (!_recording)
        {
            return;
        }

        // Every key is marked handled while recording, so it is not routed on to the button's own
        // key handling or to its ancestors.
        args.Handled = true;
        var key = args.Key;
        if (key is VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftWindows or VirtualKey.RightWindows)
        {
            // A modifier pressed on its own keeps recording active; the chord is read when the
            // main key arrives.
            return;
        }

        // Modifier state is read from the thread's keyboard state at this moment. The Windows key
        // has no combined code, so both the left and right keys are checked.
        var control = IsDown(VirtualKey.Control);
        var alt = IsDown(VirtualKey.Menu);
        var shift = IsDown(VirtualKey.Shift);
        var win = IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows);

        // Escape with no modifier cancels; Escape with modifiers is a perfectly good chord.
        if (key == VirtualKey.Escape && !(control || alt || shift || win))
        {
            SetRecording(false);
            return;
        }

        // Backspace or Delete with no modifier clears the shortcut. Through a modifier they
        // stay ordinary chord keys, so `Ctrl+Alt+Delete`-style bindings remain recordable.
        if (!(control || alt || shift || win) && (key == VirtualKey.Back || key == VirtualKey.Delete))
        {
            Commit("none");
            return;
        }

        var name = HotkeyGesture.KeyFromVirtualKey((uint)key);
        if (name is null)
        {
            ShowHint(L.T("hotkey.unsupportedKey"));
            return;
        }

        // Example: holding Ctrl+Shift and pressing K gives control and shift true with K's name,
        // and the gesture built from these is normalized before it is stored.
        var gesture = HotkeyGesture.Normalize(new HotkeyGesture(control, alt, shift, win, name).ToString());
        // A null or "none" result shows the modifier hint, and recording stays on so the user can
        // try again.
        if (gesture is null || gesture == "none")
        {
            ShowHint(L.T("hotkey.needsModifier"));
            return;
        }

        Commit(gesture);
    }

    private static bool IsDown(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private void ShowHint(string text)
    {
        _hint.Text = text;
        _hint.Visibility = Visibility.Visible;
    }

    private void Commit(string value)
    {
        _value = value;
        // Recording ends first so Render shows the new value. The explicit Render is still needed
        // for the clear button, because there recording is already off and SetRecording returns
        // early.
        SetRecording(false);
        Render();
        ValueChanged?.Invoke(value);
    }

    private void Render()
    {
        // While recording, the button shows the recording prompt instead of the value.
        _button.Content = _recording
            ? L.T("hotkey.recording")
            : _value == "none" ? L.T("hotkey.none") : HotkeyGesture.Display(_value);
        // The clear button is hidden when there is nothing to clear and while capturing.
        _clear.Visibility = _value == "none" || _recording ? Visibility.Collapsed : Visibility.Visible;
    }
}
