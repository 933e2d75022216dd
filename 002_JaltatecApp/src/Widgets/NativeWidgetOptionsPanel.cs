using System.IO;
using System.Linq;
using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Jaltatec_App.Widgets.Declarative;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets;

/// <summary>
/// Builds the per-widget options page for a native widget. Produces one ComboBox
/// (or hotkey recorder) per <see cref="WidgetOptionDefinition"/> declared in
/// <see cref="WidgetOptionCatalog"/>, with writes going through
/// <see cref="SettingsViewModel.SetWidgetOption"/>.
/// </summary>
internal static class NativeWidgetOptionsPanel
{
    /// <summary>
    /// Returns null when the widget declares no options or is not in the widget catalog, so no
    /// options page is built for it.
    /// </summary>
    public static FrameworkElement? Create(string widgetId, SettingsViewModel viewModel)
    {
        var options = WidgetOptionCatalog.For(widgetId);
        var descriptor = WidgetCatalog.Find(widgetId);
        if (options.Count == 0 || descriptor is null)
        {
            return null;
        }

        var content = new StackPanel { Spacing = 20 };
        var origin = L.T("widget.originBuiltin");
        content.Children.Add(WidgetConfigurationPanel.Header(viewModel, widgetId, descriptor.Name, viewModel.AppVersion, origin));

        // Disk widget: enumerate attached volumes up-front so we can hide the
        // source and drive rows when there is at most one volume to choose from,
        // and reveal the Drive picker only when the user lands on "Specific drive".
        var isDiskWidget = string.Equals(widgetId, "disk", StringComparison.OrdinalIgnoreCase);
        // This is null for every widget except disk. The drive-row check below relies on that
        // null.
        var availableDrives = isDiskWidget ? ReadAvailableDrives() : null;

        var settingsRows = new StackPanel();
        var combos = new List<(WidgetOptionDefinition Definition, ComboBox Combo, IReadOnlyList<WidgetOptionChoice> Choices)>();
        var recorders = new List<(WidgetOptionDefinition Definition, HotkeyRecorder Recorder)>();
        FrameworkElement? diskDriveRow = null;
        FrameworkElement? diskDriveDivider = null;
        ComboBox? diskDriveCombo = null;

        // While this is true, SelectionChanged handlers ignore programmatic selections. Reload and
        // the automatic drive pick can then set combos without writing values back to settings.
        bool loading = false;
        var renderedOptionRows = 0;
        for (var optionIndex = 0; optionIndex < options.Count; optionIndex++)
        {
            var definition = options[optionIndex];
            var isDiskSource = isDiskWidget && string.Equals(definition.Key, "source", StringComparison.OrdinalIgnoreCase);
            var isDiskDrive = isDiskWidget && string.Equals(definition.Key, "drive", StringComparison.OrdinalIgnoreCase);
            // Source and drive rows are both dropped when zero or one volume is attached. An empty
            // volume list hides them too.
            var hideDiskSource = isDiskSource && availableDrives is { Count: <= 1 };
            // Skip the drive row entirely when there is at most one volume to pick.
            // UpdateDiskDriveVisibility also hides it dynamically when source != specific.
            var hideDiskDrive = isDiskDrive && (availableDrives is null || availableDrives.Count <= 1);
            if (hideDiskSource || hideDiskDrive)
            {
                continue;
            }

            FrameworkElement? divider = null;
            // Dividers go only between rows that are actually rendered, so skipped options leave
            // no leading or doubled divider.
            if (renderedOptionRows > 0)
            {
                divider = WidgetConfigurationPanel.Divider();
                settingsRows.Children.Add(divider);
            }

            if (definition.Kind == WidgetOptionKind.Hotkey)
            {
                var recorder = new HotkeyRecorder(definition.Label);
                recorder.ValueChanged += value => viewModel.SetWidgetOption(widgetId, definition.Key, value);
                recorders.Add((definition, recorder));
                settingsRows.Children.Add(WidgetConfigurationPanel.Row(definition.Label, definition.Description, recorder));
                renderedOptionRows++;
                continue;
            }

            // The non-null assertion holds because the drive row was skipped above when the list
            // is null or has one entry. Drive choices come from attached volumes, not from the
            // catalog.
            var choices = isDiskDrive ? availableDrives! : definition.Choices;

            // Match the SettingsWindow ComboBox style (JaltatecSettingsComboBoxStyle)
            // so widget combos sit in the middle of the row and stretch to fill any
            // extra width, instead of hugging the right edge with native min-width.
            var combo = WidgetConfigurationPanel.Styled(
                new ComboBox { MinWidth = 220, ItemsSource = choices, DisplayMemberPath = nameof(WidgetOptionChoice.Label) },
                "JaltatecSettingsComboBoxStyle");
            AutomationProperties.SetName(combo, definition.Label);
            // Each selection is written to settings at once; there is no separate save step.
            combo.SelectionChanged += (_, _) =>
            {
                if (loading || combo.SelectedItem is not WidgetOptionChoice selected)
                {
                    return;
                }
                viewModel.SetWidgetOption(widgetId, definition.Key, selected.Value);
                if (isDiskSource)
                {
                    // When the user lands on "Specific drive", default the sub-option to the
                    // first available volume so they do not have to open the second
                    // combo and pick one. If a drive was already selected, preserve it (so a
                    // round-trip Specific -> Largest -> Specific keeps the user's choice).
                    if (string.Equals(selected.Value, "specific", StringComparison.OrdinalIgnoreCase) &&
                        availableDrives is { Count: > 0 } &&
                        diskDriveCombo is not null)
                    {
                        // diskDriveCombo is read when the event fires, not when the handler is
                        // created, so it is set even if the drive row is built after the source
                        // row.
                        var currentDrive = viewModel.GetWidgetOption(widgetId, "drive");
                        // For example, if the saved drive is "E:" but E: is no longer attached,
                        // the first listed volume becomes the target and is saved.
                        var target = availableDrives.FirstOrDefault(m => string.Equals(m.Value, currentDrive, StringComparison.OrdinalIgnoreCase))
                                  ?? availableDrives[0];
                        if (!string.Equals(currentDrive, target.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            viewModel.SetWidgetOption(widgetId, "drive", target.Value);
                        }
                        // The value was already saved above, so the drive combo's own handler is
                        // suppressed to avoid saving it again.
                        loading = true;
                        try { diskDriveCombo.SelectedItem = target; }
                        finally { loading = false; }
                    }
                    UpdateDiskDriveVisibility();
                }
            };
            combos.Add((definition, combo, choices));

            var row = WidgetConfigurationPanel.Row(definition.Label, definition.Description, combo);
            settingsRows.Children.Add(row);
            renderedOptionRows++;

            if (isDiskDrive)
            {
                diskDriveRow = row;
                diskDriveDivider = divider;
                diskDriveCombo = combo;
            }
        }

        // Shows each stored value, falling back to the first choice when the stored value is not
        // in the list. choices[0] requires every choice list to be non-empty.
        void Reload()
        {
            loading = true;
            try
            {
                foreach (var (definition, combo, choices) in combos)
                {
                    var value = viewModel.GetWidgetOption(widgetId, definition.Key);
                    combo.SelectedItem = choices.FirstOrDefault(choice => string.Equals(choice.Value, value, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
                }
            }
            finally
            {
                loading = false;
            }

            foreach (var (definition, recorder) in recorders)
            {
                recorder.Value = viewModel.GetWidgetOption(widgetId, definition.Key);
            }

            // This runs after the selections are set and reads the stored source, so it matches
            // the values just loaded.
            UpdateDiskDriveVisibility();
        }

        // The panel is filled with saved values before it is returned; loading keeps this first
        // pass from writing anything.
        Reload();

        // "About" tab: per-widget info plus the "Restore defaults" danger-zone card.
        // Kept off the Settings tab so the option controls stay focused while About
        // carries the metadata / destructive actions.
        var detailsTab = new StackPanel { Spacing = 20 };
        detailsTab.Children.Add(WidgetConfigurationPanel.Section(L.T("common.about"),
            WidgetConfigurationPanel.Card(WidgetConfigurationPanel.AboutRows(widgetId, viewModel.AppVersion, origin))));
        var restoreButton = WidgetConfigurationPanel.Styled(
            new Button { Content = L.T("widget.restoreDefaults") },
            "JaltatecSettingsSecondaryButtonStyle");
        AutomationProperties.SetName(restoreButton, L.T("widget.restoreAccessible"));
        restoreButton.Click += (_, _) =>
        {
            // Writes the default for every declared option, including disk rows hidden on this
            // machine, then refreshes all controls.
            foreach (var definition in options)
            {
                viewModel.SetWidgetOption(widgetId, definition.Key, definition.Default);
            }
            Reload();
        };
        detailsTab.Children.Add(WidgetConfigurationPanel.Section(L.T("widget.dangerZone"), WidgetConfigurationPanel.Card(
            WidgetConfigurationPanel.Row(L.T("widget.restoreSettings"), L.T("widget.restoreDescription"), restoreButton))));

        content.Children.Add(WidgetConfigurationPanel.Tabs(
            (L.T("widget.tab.settings"), WidgetConfigurationPanel.Section(L.T("widget.appearance"), WidgetConfigurationPanel.Card(settingsRows))),
            (L.T("widget.tab.details"), detailsTab)));

        return content;

        // Hides the drive row together with the divider above it. The divider is null when the
        // drive row is the first rendered row.
        void UpdateDiskDriveVisibility()
        {
            if (diskDriveRow is null)
            {
                return;
            }
            // Uses the stored source rather than the source combo's selection, so it reflects the
            // value the handler has just saved.
            var sourceValue = viewModel.GetWidgetOption(widgetId, "source");
            var visibility = string.Equals(sourceValue, "specific", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
            diskDriveRow.Visibility = visibility;
            if (diskDriveDivider is not null)
            {
                diskDriveDivider.Visibility = visibility;
            }
        }
    }

    /// <summary>
    /// Enumerates removable and fixed drives that are currently attached and ready.
    /// Used by the disk widget options page to populate the "Drive" sub-option
    /// shown when the source is set to "specific".
    /// </summary>
    private static IReadOnlyList<WidgetOptionChoice> ReadAvailableDrives()
    {
        var drives = new List<WidgetOptionChoice>();
        // Each drive is inspected in its own try, so one failing volume does not drop the rest of
        // the list.
        foreach (var info in DriveInfo.GetDrives())
        {
            try
            {
                var type = info.DriveType;
                // Source-axis filters are exclusive: removable = USB/SD/etc, fixed =
                // internal SSD/HDD. Network drives, CD-ROMs and RAM disks do not map
                // onto either axis, so we drop them from the picker entirely.
                if (type != DriveType.Removable && type != DriveType.Fixed)
                {
                    continue;
                }
                // VolumeLabel is read only on ready drives, so a reader with no media is never
                // asked for its label.
                if (!info.IsReady || info.Name.Length < 2)
                {
                    continue;
                }
                // For example, "C:\" becomes "C:", which is the value stored for the drive option.
                var letter = info.Name.Substring(0, 2);
                // For example, a volume labelled Data shows as "C: Data"; an unlabelled volume
                // shows as just "C:".
                var label = string.IsNullOrWhiteSpace(info.VolumeLabel)
                    ? letter
                    : $"{letter} {info.VolumeLabel}";
                drives.Add(new WidgetOptionChoice(letter, label));
            }
            catch (IOException)
            {
                // Drive disappeared between GetDrives() and inspection - skip it.
            }
            catch (UnauthorizedAccessException)
            {
                // Insufficient privileges for this volume - skip it.
            }
        }
        return drives;
    }
}
