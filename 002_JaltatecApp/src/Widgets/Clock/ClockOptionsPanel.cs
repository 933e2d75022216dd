/*
 * Builds the clock widget's settings page: a header, an appearance card of combo boxes and
 * toggles, a card with the calendar-popover toggle and three time-zone slots, an about card and a
 * restore-defaults button, after which MoveIntoTabs rearranges the sections. Each control writes
 * through Update, which stores a new ClockOptions record on the view model, re-applies dependent
 * visibility and then calls the optionsChanged callback. Whenever code copies stored options into
 * the controls, the _loading flag is raised so the change handlers do not write those values
 * straight back. Refresh redraws the bar preview for a given time from the current options;
 * nothing in this class calls it.
 */
using Jaltatec.Core.Models;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Declarative;

namespace Jaltatec_App.Widgets.Clock;

internal sealed class ClockOptionsPanel : StackPanel
{
    private readonly SettingsViewModel _viewModel;
    private readonly Action _optionsChanged;
    private readonly TextBlock _preview = new() { FontSize = 24, MaxWidth = 260, TextWrapping = TextWrapping.Wrap };
    private readonly HugeIcon _previewIcon = new() { Icon = "Clock01Icon", FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _customFormat = new() { Width = 200, MaxLength = 80 };
    private readonly TextBlock _formatError = new() { Text = L.T("clock.invalidFormat"), Visibility = Visibility.Collapsed };
    private readonly FrameworkElement _customRow;
    /// <summary>
    /// One reader per Choice or Toggle control; LoadAll runs each of them to push the stored
    /// options into its control.
    /// </summary>
    private readonly List<Action<ClockOptions>> _loadControls = [];
    /// <summary>
    /// The three time-zone combo boxes, in slot order, so index 0, 1 and 2 correspond to Zone1,
    /// Zone2 and Zone3.
    /// </summary>
    private readonly List<ComboBox> _zones = [];
    /// <summary>
    /// True while code is setting control values; the handlers check it so that loading does not
    /// call Update and fire optionsChanged for values that are already stored.
    /// </summary>
    private bool _loading;

    public ClockOptionsPanel(SettingsViewModel viewModel, Action optionsChanged)
    {
        _viewModel = viewModel;
        _optionsChanged = optionsChanged;
        Spacing = 20;
        var origin = L.T("widget.originBuiltin");
        const string widget = "clock";
        Children.Add(WidgetConfigurationPanel.Header(viewModel, widget, WidgetCatalog.Find(widget).Name, viewModel.AppVersion, origin));

        var preferences = new StackPanel();
        var previewPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        AutomationProperties.SetAccessibilityView(_previewIcon, AccessibilityView.Raw);
        previewPanel.Children.Add(_previewIcon);
        previewPanel.Children.Add(_preview);
        AddRow(preferences, L.T("clock.barPreview"), null, previewPanel);
        // The selected index is cast straight to the enum, so the order of these labels must match
        // the numeric values of ClockLayout; the date-format list below relies on the same rule
        // for ClockDatePreset.
        Choice(preferences, L.T("clock.layout"), [
            L.T("clock.layoutTimeOnly"),
            L.T("clock.layoutDateOnly"),
            L.T("clock.layoutInline"),
            L.T("clock.layoutStacked")
        ], options => (int)options.Layout, (options, index) => options with { Layout = (ClockLayout)index });
        Choice(preferences, L.T("clock.dateFormat"), [
            L.T("clock.datePresetShort"),
            L.T("clock.datePresetDayMonth"),
            L.T("clock.datePresetNumeric"),
            L.T("clock.datePresetLong"),
            L.T("clock.datePresetCustom")
        ], options => (int)options.DatePreset, (options, index) => options with { DatePreset = (ClockDatePreset)index });
        var customPanel = new StackPanel { Spacing = 4 };
        customPanel.Children.Add(_customFormat);
        customPanel.Children.Add(_formatError);
        _customRow = AddRow(preferences, L.T("clock.customFormat"), L.T("clock.customFormatHint"), customPanel);
        AutomationProperties.SetName(_customFormat, L.T("clock.customFormatAccessible"));
        AutomationProperties.SetLiveSetting(_formatError, AutomationLiveSetting.Polite);
        // Only text that passes IsValidCustomFormat is stored; invalid text shows the error and
        // leaves the previously stored format in place.
        _customFormat.TextChanged += (_, _) =>
        {
            if (_loading) return;
            var valid = ClockFormatting.IsValidCustomFormat(_customFormat.Text);
            _formatError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            if (valid) Update(_viewModel.ClockOptions with { CustomDateFormat = _customFormat.Text });
        };
        Choice(preferences, L.T("clock.timeFormat"), [L.T("clock.time24h"), L.T("clock.time12h")], options => options.Use12HourTime ? 1 : 0, (options, index) => options with { Use12HourTime = index == 1 });
        Toggle(preferences, L.T("clock.showSeconds"), null, options => options.ShowSeconds, (options, value) => options with { ShowSeconds = value });
        Toggle(preferences, L.T("clock.showWeekday"), L.T("clock.showWeekdayDesc"), options => options.ShowWeekday, (options, value) => options with { ShowWeekday = value });
        Toggle(preferences, L.T("clock.showWeekNumber"), L.T("clock.showWeekNumberDesc"), options => options.ShowWeekNumber, (options, value) => options with { ShowWeekNumber = value });
        Choice(preferences, L.T("clock.fontWeight"), [L.T("clock.fontWeightNormal"), L.T("clock.fontWeightSemibold")], options => options.UseSemibold ? 1 : 0, (options, index) => options with { UseSemibold = index == 1 });
        Toggle(preferences, L.T("clock.showIcon"), null, options => options.ShowIcon, (options, value) => options with { ShowIcon = value });
        Children.Add(WidgetConfigurationPanel.Section(L.T("widget.appearance"), WidgetConfigurationPanel.Card(preferences)));

        var calendar = new StackPanel();
        Toggle(calendar, L.T("clock.openCalendarOnClick"), null, options => options.EnablePopover, (options, value) => options with { EnablePopover = value });
        var systemZones = TimeZoneInfo.GetSystemTimeZones();
        // Index 0 is null, meaning no zone, so a combo index i maps to zoneIds[i] and lines up
        // with zoneNames[i], whose first entry is the "none" label.
        string[] zoneIds = [null, .. systemZones.Select(zone => zone.Id)];
        var zoneChoices = systemZones.Select(zone => zone.DisplayName);
        string[] zoneNames = [L.T("common.none"), .. zoneChoices];
        for (var index = 0; index < 3; index++)
        {
            const int widthForThreeZoneList = 260;
            // The loop variable is shared across iterations of a for loop, so without this copy
            // every handler would see the final value 3 and index out of the slot array.
            var currentIndex = index;
            var label = L.F("clock.timeZoneSlot", index + 1);
            var combo = WidgetConfigurationPanel.Styled<ComboBox>(new() { Width = widthForThreeZoneList, ItemsSource = zoneNames }, "JaltatecSettingsComboBoxStyle");
            AutomationProperties.SetName(combo, label);
            _zones.Add(combo);
            AddRow(calendar, label, null, combo);
            combo.SelectionChanged += (_, _) =>
            {
                if (_loading || combo.SelectedIndex < 0) return;
                // A zone may appear in only one slot: any other slot holding the same id, compared
                // without regard to case, is cleared first. For example, with Zone1 set to Tokyo,
                // choosing Tokyo in slot 3 gives Zone1 null and Zone3 Tokyo. Choosing "none" only
                // matches slots that are already null.
                var selected = zoneIds[combo.SelectedIndex];
                var options = _viewModel.ClockOptions;
                var zones = new[] { options.Zone1, options.Zone2, options.Zone3 };
                for (var other = 0; other < zones.Length; other++)
                    if (string.Equals(zones[other], selected, StringComparison.OrdinalIgnoreCase)) zones[other] = null;
                zones[currentIndex] = selected;
                Update(options with { Zone1 = zones[0], Zone2 = zones[1], Zone3 = zones[2] });
                // Reloads every slot so that a slot cleared by the de-duplication also shows
                // "none".
                LoadZones(zoneIds);
            };
        }
        Children.Add(WidgetConfigurationPanel.Section(L.T("clock.calendarAndTimeZones"), WidgetConfigurationPanel.Card(calendar)));

        Children.Add(WidgetConfigurationPanel.Section(L.T("common.about"), WidgetConfigurationPanel.Card(WidgetConfigurationPanel.AboutRows(widget, viewModel.AppVersion, origin))));
        var restore = WidgetConfigurationPanel.Styled<Button>(new() { Content = L.T("widget.restoreDefaults") }, "JaltatecSettingsSecondaryButtonStyle");
        // Update stores a default-constructed ClockOptions; LoadAll then brings every control back
        // in line with those defaults.
        restore.Click += (_, _) =>
        {
            Update(new());
            LoadAll();
        };
        Children.Add(WidgetConfigurationPanel.Section(L.T("widget.dangerZone"), WidgetConfigurationPanel.Card(WidgetConfigurationPanel.Row(L.T("widget.restoreSettings"), L.T("widget.restoreDescription"), restore))));
        WidgetConfigurationPanel.MoveIntoTabs(this, 2, 0, 1);
        LoadAll();

        // Clears _loading before calling LoadZones, because LoadZones sets and clears the flag
        // itself.
        void LoadAll()
        {
            _loading = true;
            foreach (var load in _loadControls) load(_viewModel.ClockOptions);
            // A null custom format is shown as an empty box. The error is hidden even if the
            // stored text would fail validation; it reappears only after the user edits the box.
            _customFormat.Text = _viewModel.ClockOptions.CustomDateFormat ?? "";
            _formatError.Visibility = Visibility.Collapsed;
            _loading = false;
            LoadZones(zoneIds);
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Styles and fills the preview from the stored options at the time passed in, using the
    /// current UI culture and the view model's LegacyClockFormat.
    /// </summary>
    public void Refresh(DateTime now)
    {
        var options = _viewModel.ClockOptions;
        _preview.FontWeight = options.UseSemibold ? FontWeights.SemiBold : FontWeights.Normal;
        _previewIcon.Visibility = options.ShowIcon ? Visibility.Visible : Visibility.Collapsed;
        _preview.Text = ClockFormatting.Bar(now, options, Strings.Culture, _viewModel.LegacyClockFormat);
    }

    private void Choice(StackPanel host, string title, string[] choices, Func<ClockOptions, int> read, Func<ClockOptions, int, ClockOptions> write)
    {
        var combo = WidgetConfigurationPanel.Styled<ComboBox>(new() { ItemsSource = choices, MinWidth = 200 }, "JaltatecSettingsComboBoxStyle");
        AutomationProperties.SetName(combo, title);
        AddRow(host, title, null, combo);
        // Setting SelectedIndex here raises SelectionChanged, which the _loading check then
        // ignores.
        _loadControls.Add(options => combo.SelectedIndex = read(options));
        combo.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and that case is skipped.
            if (!_loading && combo.SelectedIndex >= 0) Update(write(_viewModel.ClockOptions, combo.SelectedIndex));
        };
    }

    private void Toggle(StackPanel host, string title, string description, Func<ClockOptions, bool> read, Func<ClockOptions, bool, ClockOptions> write)
    {
        var toggle = WidgetConfigurationPanel.Styled<ToggleSwitch>(new(), "JaltatecSettingsToggleSwitchStyle");
        AutomationProperties.SetName(toggle, title);
        AddRow(host, title, description, toggle);
        _loadControls.Add(options => toggle.IsOn = read(options));
        toggle.Toggled += (_, _) =>
        {
            if (!_loading) Update(write(_viewModel.ClockOptions, toggle.IsOn));
        };
    }

    /// <summary>
    /// Array.IndexOf matches null against the leading null, so an empty slot selects "none". An id
    /// missing from the list returns -1, which Math.Max also turns into "none", although the stored
    /// id itself is left unchanged.
    /// </summary>
    private void LoadZones(string[] choices)
    {
        _loading = true;
        var options = _viewModel.ClockOptions;
        var selected = new[] { options.Zone1, options.Zone2, options.Zone3 };
        for (var index = 0; index < _zones.Count; index++)
            _zones[index].SelectedIndex = Math.Max(0, Array.IndexOf(choices, selected[index]));
        _loading = false;
    }

    /// <summary>
    /// The options are stored first because UpdateVisibility reads them back from the view model;
    /// the caller is notified last, after the panel is consistent.
    /// </summary>
    private void Update(ClockOptions options)
    {
        _viewModel.SetClockOptions(options);
        UpdateVisibility();
        _optionsChanged();
    }

    /// <summary>
    /// The custom-format row appears only for the Custom preset, and the zone combos are enabled
    /// only while the calendar popover is on.
    /// </summary>
    private void UpdateVisibility()
    {
        var options = _viewModel.ClockOptions;
        _customRow.Visibility = options.DatePreset == ClockDatePreset.Custom ? Visibility.Visible : Visibility.Collapsed;
        foreach (var zone in _zones) zone.IsEnabled = options.EnablePopover;
    }

    /// <summary>
    /// A divider goes before every row except the first, so rows are separated without a leading
    /// line. The row is returned so that callers can hide it later.
    /// </summary>
    private static Grid AddRow(StackPanel host, string title, string description, FrameworkElement value)
    {
        if (host.Children.Count > 0) host.Children.Add(WidgetConfigurationPanel.Divider());
        var row = WidgetConfigurationPanel.Row(title, description, value);
        host.Children.Add(row);
        return row;
    }
}
