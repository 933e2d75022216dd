/*
 * Builds the keyboard popover as a stack that is rebuilt from a KeyboardState on every Update, and
 * again on theme changes because brushes are resolved against ActualTheme at build time. It shows
 * the language tag and names, switches for Caps Lock and Num Lock, a list of installed layouts
 * when there is more than one, and a link to the region and language settings page. User actions
 * go straight to KeyboardControl: the switches toggle the lock keys and the layout rows switch the
 * active layout. No handler rebuilds the popover, so a change appears only after the next Update
 * or theme rebuild.
 */
using Jaltatec.Core.Models;
using Jaltatec.Windows.Widgets;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.Keyboard;

internal sealed class KeyboardPopover : UserControl
{
    /// <summary>
    /// Kept so that a theme change can rebuild with the last data; it stays null before the first
    /// Update.
    /// </summary>
    private KeyboardState? _lastState;

    private readonly StackPanel _root = new()
    {
        Spacing = 12,
        Padding = new Thickness(2, 4, 2, 0),
    };

    public KeyboardPopover()
    {
        Content = _root;

        ActualThemeChanged += (_, _) =>
        {
            if (_lastState is not null)
                Rebuild(_lastState);
        };
    }

    public void Update(KeyboardState state)
    {
        _lastState = state;
        Rebuild(state);
    }

    private void Rebuild(KeyboardState state)
    {
        _root.Children.Clear();

        // Hero: active language tag + layout/display name
        var hero = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        // The language tag is upper-cased with invariant rules, or replaced by a dash when it is
        // blank.
        var languageText = NativeBarItem.Text(
            string.IsNullOrWhiteSpace(state.LanguageTag) ? "—" : state.LanguageTag.ToUpperInvariant(),
            fontSize: 32, weight: FontWeights.Light);
        languageText.HorizontalAlignment = HorizontalAlignment.Center;
        hero.Children.Add(languageText);
        // The display name and layout name lines are left out entirely when blank, so the hero can
        // shrink to just the tag.
        if (!string.IsNullOrWhiteSpace(state.DisplayName))
        {
            var displayText = NativeBarItem.Text(Capitalize(state.DisplayName), fontSize: 13, weight: FontWeights.SemiBold);
            displayText.HorizontalAlignment = HorizontalAlignment.Center;
            hero.Children.Add(displayText);
        }
        if (!string.IsNullOrWhiteSpace(state.LayoutName))
        {
            var layoutText = NativeBarItem.Text(
                state.LayoutName,
                resourceKey: "JaltatecPopoverLabel",
                fontSize: 11.5);
            layoutText.HorizontalAlignment = HorizontalAlignment.Center;
            layoutText.TextWrapping = TextWrapping.Wrap;
            layoutText.TextAlignment = TextAlignment.Center;
            hero.Children.Add(layoutText);
        }
        _root.Children.Add(hero);

        _root.Children.Add(NativeBarItem.Divider(ActualTheme));

        // Lock toggles
        var locks = new StackPanel { Spacing = 8 };
        // Caps Lock uses the warm tone when it is on and Num Lock uses the cool tone; each row is
        // bound to its own KeyboardControl toggle.
        locks.Children.Add(LockRow(L.T("keyboard.capsLock"), state.CapsLock, highlightWarm: true,
            onToggle: KeyboardControl.ToggleCapsLock));
        locks.Children.Add(LockRow(L.T("keyboard.numLock"), state.NumLock, highlightWarm: false,
            onToggle: KeyboardControl.ToggleNumLock));
        _root.Children.Add(locks);

        // Layout switcher — only when more than one layout is installed
        var layouts = KeyboardControl.GetInstalledLayouts();
        // Installed layouts are queried again on every rebuild; with one layout or none, the
        // switcher and its leading divider are skipped.
        if (layouts.Count > 1)
        {
            _root.Children.Add(NativeBarItem.Divider(ActualTheme));

            var list = new StackPanel { Spacing = 4 };
            foreach (var layout in layouts)
            {
                var sameLanguage = string.Equals(layout.LanguageTag, state.LanguageTag, StringComparison.OrdinalIgnoreCase);
                // When either side has no layout name, the match falls back to language alone, so
                // a state of en-US with a blank layout marks every en-US layout as active. When
                // both names are present, they must match ignoring case.
                var sameLayout = string.IsNullOrWhiteSpace(state.LayoutName)
                                 || string.IsNullOrWhiteSpace(layout.LayoutName)
                    ? sameLanguage
                    : string.Equals(layout.LayoutName, state.LayoutName, StringComparison.OrdinalIgnoreCase);
                var isActive = sameLanguage && sameLayout;
                list.Children.Add(LayoutRow(layout, isActive));
            }
            _root.Children.Add(list);
        }

        _root.Children.Add(NativeBarItem.Divider(ActualTheme));

        _root.Children.Add(NativeBarItem.SettingsLinkButton(
            L.T("keyboard.openSettings"),
            "ms-settings:regionlanguage"));
    }

    /// <summary>
    /// The whole row is a button, so clicking anywhere on it switches to that layout by its handle.
    /// The active row gets a tile background, a cool-toned badge, a semibold name and a tick.
    /// </summary>
    private Button LayoutRow(InstalledKeyboardLayout layout, bool isActive)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Language tag badge
        var tagBadge = NativeBarItem.Text(
            KeyboardWidgetView.ShortLanguage(layout.LanguageTag),
            fontSize: 11.5,
            weight: FontWeights.SemiBold);
        tagBadge.MinWidth = 24;
        tagBadge.Foreground = NativeBarItem.ResolveBrush(ActualTheme,
            isActive ? "JaltatecToneCoolBrush" : "JaltatecTextSecondaryBrush");
        row.Children.Add(tagBadge);

        // Name block
        var nameBlock = new StackPanel { Spacing = 1 };
        nameBlock.Children.Add(NativeBarItem.Text(Capitalize(layout.DisplayName), fontSize: 12.5,
            weight: isActive ? FontWeights.SemiBold : FontWeights.Normal));
        // The second line falls back to the upper-cased language tag when the layout has no name.
        nameBlock.Children.Add(NativeBarItem.Text(
            string.IsNullOrWhiteSpace(layout.LayoutName) ? layout.LanguageTag.ToUpperInvariant() : layout.LayoutName,
            resourceKey: "JaltatecPopoverLabel",
            fontSize: 11.5));
        Grid.SetColumn(nameBlock, 1);
        row.Children.Add(nameBlock);

        // Check mark for the active layout
        if (isActive)
        {
            var check = new HugeIcon
            {
                Icon = "Tick02Icon",
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecToneCoolBrush"),
            };
            Grid.SetColumn(check, 2);
            row.Children.Add(check);
        }

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 7, 8, 7),
            Background = isActive
                ? NativeBarItem.ResolveBrush(ActualTheme, "JaltatecPopoverTileBackgroundBrush")
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = row,
        };
        // The accessible name is the capitalized display name, followed by ", " and the layout
        // name when one is present.
        var label = string.IsNullOrWhiteSpace(layout.LayoutName)
            ? Capitalize(layout.DisplayName)
            : $"{Capitalize(layout.DisplayName)}, {layout.LayoutName}";
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => KeyboardControl.SwitchLayout(layout.Handle);

        return button;
    }

    /// <summary>
    /// Upper-cases only the first character using the current culture; null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string value)
        => string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value[1..];

    /// <summary>
    /// isOn is captured when the row is built, so the icon colour and the switch reflect the state
    /// at rebuild time rather than the live key state.
    /// </summary>
    private Grid LockRow(string label, bool isOn, bool highlightWarm, Action onToggle)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A lock that is off uses the secondary text brush; a lock that is on uses warm or cool
        // depending on highlightWarm.
        var iconKey = isOn
            ? (highlightWarm ? "JaltatecToneWarmBrush" : "JaltatecToneCoolBrush")
            : "JaltatecTextSecondaryBrush";
        var icon = new HugeIcon
        {
            Icon = "LockIcon",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(ActualTheme, iconKey),
        };
        row.Children.Add(icon);

        var text = NativeBarItem.Text(label, resourceKey: "JaltatecPopoverLabel", fontSize: 12.5);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var toggle = new ToggleSwitch
        {
            IsOn = isOn,
            OnContent = string.Empty,
            OffContent = string.Empty,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(toggle, label);
        // onToggle runs only when the switch value differs from the state the row was built with;
        // a Toggled event that lands back on that state calls nothing.
        toggle.Toggled += (_, _) =>
        {
            if (toggle.IsOn != isOn)
                onToggle();
        };
        Grid.SetColumn(toggle, 2);
        row.Children.Add(toggle);

        return row;
    }
}
