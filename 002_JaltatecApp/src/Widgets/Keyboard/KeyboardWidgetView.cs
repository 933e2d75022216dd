/*
 * Drives a keyboard status item in the bar and a lazily built popover from a polled keyboard state
 * source. Refresh reads the source's current state and pushes it to the bar or the open popover
 * only when that object differs by reference from the last one each of them received, so the bar
 * and popover track their last-seen states separately. Changing the display option clears the
 * bar's cached state so the next Refresh redraws it.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using L = Jaltatec_App.Localization.L;

namespace Jaltatec_App.Widgets.Keyboard;

internal sealed class KeyboardWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<KeyboardState> _source;
    private readonly NativeBarItem _barItem = new("KeyboardIcon");

    private KeyboardPopover _popover;
    private KeyboardState _lastBarState;
    private KeyboardState _lastPopoverState;
    private string _display = "both";

    public KeyboardWidgetView(IWidgetSource<KeyboardState> source) => _source = source;

    public string Id => "keyboard";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new KeyboardPopover();
    public double PopoverWidthDip => 300;

    public void ReleasePopover()
    {
        // Clearing the popover's last state makes the next Refresh fill a newly built popover even
        // when the source still returns the same state object.
        _popover = null;
        _lastPopoverState = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap) => _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        var display = widgets.GetOption("keyboard", "display");
        if (_display == display) return;
        _display = display;
        // The source state may be unchanged, so nulling the cache is what forces UpdateBar to run
        // with the new display mode.
        _lastBarState = null;
    }

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            UpdateBar(state);
        }
        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((KeyboardPopover)PopoverContent).Update(state);
        }
    }

    private void UpdateBar(KeyboardState state)
    {
        var language = ShortLanguage(state.LanguageTag);
        // For example, "caps" with both locks on gives "CAPS · NUM" and with neither gives "—";
        // any unmatched value, including the default "both", gives e.g. "EN · CAPS" when caps lock
        // is on.
        var text = _display switch
        {
            "language" => language,
            "caps" => state.CapsLock ? state.NumLock ? "CAPS · NUM" : "CAPS" : state.NumLock ? "NUM" : "—",
            _ => state.CapsLock ? $"{language} · CAPS" : language
        };
        var toggle = state.CapsLock;
        var toggleText = toggle ? L.T("keyboard.on") : L.T("keyboard.off");
        var accessible = $"{(string.IsNullOrWhiteSpace(state.DisplayName) ? language : state.DisplayName)} · {L.T("keyboard.capsLock")}: {toggleText}";
        // Caps lock on tints the item with the warm tone resource; null leaves its default look.
        var accent = toggle ? "JaltatecToneWarmBrush" : null;
        _barItem.Update("KeyboardIcon", text, accessible, accessible, accent, accent);
    }

    internal static string ShortLanguage(string languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag)) return "—";
        var dash = languageTag.IndexOf('-');
        // Keeps the text before the first dash, so "en-US" gives "EN"; a tag with no dash, or one
        // starting with a dash, is upper-cased whole.
        return (dash > 0 ? languageTag[..dash] : languageTag).ToUpperInvariant();
    }
}
