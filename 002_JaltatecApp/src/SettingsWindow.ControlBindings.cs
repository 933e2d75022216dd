/*
 * Keeps the settings window's controls and a SettingsViewModel in step both ways. The constructor
 * wires each control's change event to a setter on the view model. If a view model is present, it
 * then subscribes to the view model's PropertyChanged and fills every control once from it.
 * Control edits pass through UpdateViewModel, which does nothing until that first fill is done, so
 * values pushed during setup are not written back. View-model changes come back through
 * OnViewModelPropertyChanged to RefreshSettingsControls, which rewrites only the controls tied to
 * the named property.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using Jaltatec.Core.Branding;
using Jaltatec.Core.I18n;
using Jaltatec.Core.Settings;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
namespace Jaltatec_App;

/// <summary>Settings window host. Core owns Settings IA and VM.</summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Reads the backing field on each access, so every handler below works with whichever view
    /// model the field holds when the event fires.
    /// </summary>
    internal SettingsViewModel? ViewModel => _vm;

    /// <summary>
    /// Controls are created in code. The slider and number-box pairs for duration, spacing and bar
    /// height each write to one shared view-model property and are both refreshed from it.
    /// </summary>
    private readonly NumberBox _notificationMaxVisibleBox = new();
    private readonly Slider _notificationDurationSlider = new();
    private readonly NumberBox _notificationDurationBox = new();
    private readonly ToggleSwitch _notificationsHighPriorityToggle = new();
    private readonly ToggleSwitch _notificationsDoNotDisturbToggle = new();
    private readonly ToggleSwitch _notificationsEnabledToggle = new();
    private readonly TextBox _hubSearchBox = new();
    private readonly Slider _spacingSlider = new();
    private readonly NumberBox _spacingBox = new();
    private readonly ComboBox _densityCombo = new();
    private readonly Slider _barHeightSlider = new();
    private readonly NumberBox _barHeightBox = new();
    private readonly ComboBox _materialCombo = new();
    private readonly ComboBox _themeCombo = new();
    private readonly ToggleSwitch _usageStatisticsToggle = new();
    private readonly ToggleSwitch _startupToggle = new();
    private readonly ComboBox _languageCombo = new();
    private readonly ListView _categoryList = new();

    /// <summary>
    /// Stays false until ConnectSettingsBindings has finished its first fill, so control events
    /// raised while the controls are being populated are dropped by UpdateViewModel.
    /// </summary>
    private bool _settingsBindingsReady;

    public SettingsWindow()
    {
        // If ViewModel is null when this runs, no PropertyChanged handler is attached and the
        // controls stay unfilled. Later edits still reach a view model that is assigned
        // afterwards, because UpdateViewModel reads ViewModel on every event.
        ConnectSettingsBindings();
    }

    /// <summary>Two-way links between the settings controls and the view model.</summary>
    private void ConnectSettingsBindings()
    {
        // Each handler reads the control's current value, not the event args. Combo and list
        // selections are hard-cast, so their items must be SettingsOption or SettingsCategory
        // instances or the cast throws.
        _notificationMaxVisibleBox.ValueChanged += (_, _) => UpdateViewModel(vm => vm.NotificationMaxVisible = _notificationMaxVisibleBox.Value);
        _notificationDurationSlider.ValueChanged += (_, _) => UpdateViewModel(vm => vm.NotificationDurationSeconds = _notificationDurationSlider.Value);
        // Slider and box both set the same property. The other control of the pair catches up only
        // when the view model raises PropertyChanged for NotificationDurationSeconds.
        _notificationDurationBox.ValueChanged += (_, _) => UpdateViewModel(vm => vm.NotificationDurationSeconds = _notificationDurationBox.Value);
        _notificationsHighPriorityToggle.Toggled += (_, _) => UpdateViewModel(vm => vm.NotificationsAllowHighPriority = _notificationsHighPriorityToggle.IsOn);
        _notificationsDoNotDisturbToggle.Toggled += (_, _) => UpdateViewModel(vm => vm.NotificationsDoNotDisturb = _notificationsDoNotDisturbToggle.IsOn);
        _notificationsEnabledToggle.Toggled += (_, _) => UpdateViewModel(vm => vm.NotificationsEnabled = _notificationsEnabledToggle.IsOn);
        _hubSearchBox.TextChanged += (_, _) => UpdateViewModel(vm => vm.HubSearchText = _hubSearchBox.Text);
        _spacingSlider.ValueChanged += (_, _) => UpdateViewModel(vm => vm.Spacing = _spacingSlider.Value);
        _spacingBox.ValueChanged += (_, _) => UpdateViewModel(vm => vm.Spacing = _spacingBox.Value);
        _densityCombo.SelectionChanged += (_, _) => UpdateViewModel(vm => vm.Density = (SettingsOption)_densityCombo.SelectedItem);
        _barHeightSlider.ValueChanged += (_, _) => UpdateViewModel(vm => vm.BarHeight = _barHeightSlider.Value);
        _barHeightBox.ValueChanged += (_, _) => UpdateViewModel(vm => vm.BarHeight = _barHeightBox.Value);
        _materialCombo.SelectionChanged += (_, _) => UpdateViewModel(vm => vm.Material = (SettingsOption)_materialCombo.SelectedItem);
        _themeCombo.SelectionChanged += (_, _) => UpdateViewModel(vm => vm.Theme = (SettingsOption)_themeCombo.SelectedItem);
        _usageStatisticsToggle.Toggled += (_, _) => UpdateViewModel(vm => vm.UsageStatisticsEnabled = _usageStatisticsToggle.IsOn);
        _startupToggle.Toggled += (_, _) => UpdateViewModel(vm => vm.StartupEnabled = _startupToggle.IsOn);
        _languageCombo.SelectionChanged += (_, _) => UpdateViewModel(vm => vm.Language = (SettingsOption)_languageCombo.SelectedItem);
        _categoryList.SelectionChanged += (_, _) => UpdateViewModel(vm => vm.SelectedCategory = (SettingsCategory)_categoryList.SelectedItem);

        // Subscribes through the INotifyPropertyChanged interface. The null property name then
        // passed to the refresh fills every control at once.
        if (ViewModel is { } viewModel)
        {
            ((INotifyPropertyChanged)viewModel).PropertyChanged += OnViewModelPropertyChanged;
            RefreshSettingsControls(viewModel, null);
        }
        _settingsBindingsReady = true;
    }

    private void UpdateViewModel(Action<SettingsViewModel> apply)
    {
        // Both checks matter: before setup the flag blocks echoed writes, and after setup a null
        // ViewModel turns the edit into a no-op.
        if (_settingsBindingsReady && ViewModel is { } viewModel)
        {
            apply(viewModel);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from any sender that is not a SettingsViewModel are ignored. The refresh uses the
        // sender, not the ViewModel property.
        if (sender is SettingsViewModel viewModel)
        {
            RefreshSettingsControls(viewModel, e.PropertyName);
        }
    }

    private void RefreshSettingsControls(SettingsViewModel vm, string? propertyName)
    {
        // A null or empty name, the PropertyChanged signal that everything changed, refreshes all
        // controls. Otherwise only matching branches run: for example, "Spacing" updates just
        // _spacingSlider and _spacingBox, and a name not listed here changes nothing.
        bool all = string.IsNullOrEmpty(propertyName);
        if (all || propertyName == nameof(SettingsViewModel.NotificationMaxVisible))
        {
            _notificationMaxVisibleBox.Value = vm.NotificationMaxVisible;
        }
        if (all || propertyName == nameof(SettingsViewModel.NotificationDurationSeconds))
        {
            // Writing both controls here is what keeps the pair aligned after either one was
            // edited.
            _notificationDurationSlider.Value = vm.NotificationDurationSeconds;
            _notificationDurationBox.Value = vm.NotificationDurationSeconds;
        }
        if (all || propertyName == nameof(SettingsViewModel.NotificationsAllowHighPriority))
        {
            _notificationsHighPriorityToggle.IsOn = vm.NotificationsAllowHighPriority;
        }
        if (all || propertyName == nameof(SettingsViewModel.NotificationsDoNotDisturb))
        {
            _notificationsDoNotDisturbToggle.IsOn = vm.NotificationsDoNotDisturb;
        }
        if (all || propertyName == nameof(SettingsViewModel.NotificationsEnabled))
        {
            _notificationsEnabledToggle.IsOn = vm.NotificationsEnabled;
        }
        if (all || propertyName == nameof(SettingsViewModel.HubSearchText))
        {
            _hubSearchBox.Text = vm.HubSearchText;
        }
        if (all || propertyName == nameof(SettingsViewModel.Spacing))
        {
            _spacingSlider.Value = vm.Spacing;
            _spacingBox.Value = vm.Spacing;
        }
        if (all || propertyName == nameof(SettingsViewModel.Density))
        {
            _densityCombo.SelectedItem = vm.Density;
        }
        if (all || propertyName == nameof(SettingsViewModel.BarHeight))
        {
            _barHeightSlider.Value = vm.BarHeight;
            _barHeightBox.Value = vm.BarHeight;
        }
        if (all || propertyName == nameof(SettingsViewModel.Material))
        {
            _materialCombo.SelectedItem = vm.Material;
        }
        if (all || propertyName == nameof(SettingsViewModel.Theme))
        {
            _themeCombo.SelectedItem = vm.Theme;
        }
        if (all || propertyName == nameof(SettingsViewModel.UsageStatisticsEnabled))
        {
            _usageStatisticsToggle.IsOn = vm.UsageStatisticsEnabled;
        }
        if (all || propertyName == nameof(SettingsViewModel.StartupEnabled))
        {
            _startupToggle.IsOn = vm.StartupEnabled;
        }
        if (all || propertyName == nameof(SettingsViewModel.Language))
        {
            _languageCombo.SelectedItem = vm.Language;
        }
        if (all || propertyName == nameof(SettingsViewModel.SelectedCategory))
        {
            // Writing values and selections here can raise the controls' own change events. After
            // setup, those events call UpdateViewModel and set the same value back on the view
            // model.
            _categoryList.SelectedItem = vm.SelectedCategory;
        }
    }
}
