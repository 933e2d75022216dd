/*
 * Builds the weather widget's settings panel: a locations card with city search, a GPS toggle and
 * the saved location list, a card of display choices, and an about card, then moves them into
 * tabs. Every edit builds a new WeatherOptions, using a record `with` expression or a helper such
 * as Add, Move or Remove, and passes it to SettingsViewModel.SetWeatherOptions. LoadLocations then
 * rebuilds the location rows and syncs the search box and GPS toggle from the saved options. The
 * search and GPS lookups are async, and each keeps its own CancellationTokenSource, which is
 * cancelled on unload or replaced, so results from a cancelled request are dropped.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Declarative;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Models;
using Jaltatec.Core.Weather;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Weather;

internal sealed class WeatherOptionsPanel : StackPanel
{
    private readonly SettingsViewModel _viewModel;
    private readonly IWeatherService _service;
    private readonly Func<CancellationToken, Task<WeatherLocation?>> _locate;
    private readonly StackPanel _locations = new();
    /// <summary>
    /// With UpdateTextOnSelect off, highlighting a suggestion leaves the typed text alone; adding a
    /// suggestion happens only in QuerySubmitted.
    /// </summary>
    private readonly AutoSuggestBox _search = new()
    {
        PlaceholderText = L.T("weather.searchCity"),
        UpdateTextOnSelect = false
    };
    private readonly ToggleSwitch _gps = WidgetConfigurationPanel.Styled(new ToggleSwitch(), "JaltatecSettingsToggleSwitchStyle");
    private readonly TextBlock _searchStatus = Status();
    private readonly TextBlock _gpsStatus = Status();
    /// <summary>
    /// Each field holds the request in flight, or null. A non-null _locationRequest also marks a
    /// running GPS lookup, which GpsToggled and LoadLocations both check.
    /// </summary>
    private CancellationTokenSource? _searchRequest;
    private CancellationTokenSource? _locationRequest;
    /// <summary>
    /// Set while LoadLocations writes _gps.IsOn, so GpsToggled ignores the Toggled event that this
    /// write raises.
    /// </summary>
    private bool _loadingLocations;
    public WeatherOptionsPanel(SettingsViewModel viewModel, IWeatherService service,
        Func<CancellationToken, Task<WeatherLocation?>> locate)
    {
        _viewModel = viewModel;
        _service = service;
        _locate = locate;
        Spacing = 20;
        var origin = L.T("widget.originBuiltin");
        Children.Add(WidgetConfigurationPanel.Header(viewModel, "weather", L.T("weather.title"), viewModel.AppVersion, origin));

        AutomationProperties.SetName(_search, L.T("weather.searchCity"));
        AutomationProperties.SetName(_gps, L.T("weather.useMyLocation"));
        _search.TextChanged += SearchTextChanged;
        // Pressing Enter on free text with no chosen suggestion adds nothing. After an add,
        // LoadLocations runs again, which also disables search if the list is now full.
        _search.QuerySubmitted += (_, args) =>
        {
            if (args.ChosenSuggestion is not Suggestion selected)
            {
                return;
            }
            _viewModel.SetWeatherOptions(_viewModel.WeatherOptions.Add(selected.Location));
            _search.ItemsSource = null;
            _search.Text = "";
            _searchStatus.Text = "";
            LoadLocations();
        };
        _gps.Toggled += GpsToggled;
        // Cancelling on unload makes any pending handler drop its result instead of writing to a
        // removed panel.
        Unloaded += (_, _) =>
        {
            _searchRequest?.Cancel();
            _locationRequest?.Cancel();
        };

        var locations = new StackPanel();
        var search = new StackPanel { Spacing = 6, Padding = new Thickness(16, 12, 16, 12) };
        search.Children.Add(_search);
        search.Children.Add(_searchStatus);
        locations.Children.Add(search);
        locations.Children.Add(WidgetConfigurationPanel.Divider());
        locations.Children.Add(WidgetConfigurationPanel.Row(L.T("weather.useMyLocation"), L.T("weather.useMyLocationDesc"), _gps));
        locations.Children.Add(_gpsStatus);
        locations.Children.Add(_locations);
        Children.Add(WidgetConfigurationPanel.Section(L.T("weather.locations"), WidgetConfigurationPanel.Card(locations)));

        var presentation = new StackPanel();
        // The chosen index is cast straight to the enum, so the order of the items must match the
        // numeric order of WeatherBarDisplay and WeatherUnits.
        Choice(presentation, L.T("weather.bar"), [L.T("weather.barTemp"), L.T("weather.barTempCondition"), L.T("weather.barTempMinMax")],
            (int)viewModel.WeatherOptions.BarDisplay,
            (options, index) => options with { BarDisplay = (WeatherBarDisplay)index });
        Choice(presentation, L.T("weather.units"), [L.T("weather.unitsMetric"), L.T("weather.unitsImperial")], (int)viewModel.WeatherOptions.Units,
            (options, index) => options with { Units = (WeatherUnits)index });
        // A saved RefreshMinutes outside this array, such as 45, gives IndexOf −1, so the combo
        // shows no selection and Choice does not write that −1 back.
        int[] intervals = [15, 30, 60];
        Choice(presentation, L.T("weather.refreshEvery"), [L.T("weather.refresh15m"), L.T("weather.refresh30m"), L.T("weather.refresh60m")],
            Array.IndexOf(intervals, viewModel.WeatherOptions.RefreshMinutes), (options, index) => options with { RefreshMinutes = intervals[index] });
        Toggle(presentation, L.T("weather.feelsLike"), viewModel.WeatherOptions.ShowFeelsLike, (options, value) => options with { ShowFeelsLike = value });
        Toggle(presentation, L.T("weather.humidity"), viewModel.WeatherOptions.ShowHumidity, (options, value) => options with { ShowHumidity = value });
        Toggle(presentation, L.T("weather.wind"), viewModel.WeatherOptions.ShowWind, (options, value) => options with { ShowWind = value });
        Children.Add(WidgetConfigurationPanel.Section(L.T("weather.forecastAndDisplay"), WidgetConfigurationPanel.Card(presentation)));
        Children.Add(WidgetConfigurationPanel.Section(L.T("common.about"),
            WidgetConfigurationPanel.Card(WidgetConfigurationPanel.AboutRows("weather", viewModel.AppVersion, origin))));
        WidgetConfigurationPanel.MoveIntoTabs(this, 2, 0, 1);
        // The first load sets the toggle state, the search state and the location rows from the
        // saved options.
        LoadLocations();
    }
    private async void SearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Programmatic changes, such as clearing Text after a submission, are skipped, so only
        // typing starts a search.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }
        // Each keystroke cancels the previous request first, so a slower older search cannot
        // overwrite newer suggestions.
        _searchRequest?.Cancel();
        sender.ItemsSource = null;
        _searchStatus.Text = "";
        string query = sender.Text.Trim();
        // A query shorter than two trimmed characters, such as "a", only clears the suggestions
        // and status.
        if (query.Length < 2)
        {
            return;
        }
        using var request = new CancellationTokenSource();
        _searchRequest = request;
        try
        {
            // This is a 300 ms debounce. A newer keystroke cancels this token, Delay throws
            // OperationCanceledException, and the first catch swallows it.
            await Task.Delay(300, request.Token);
            // The search language is the two-letter code of the current culture, for example "de".
            var results = await _service.SearchLocationsAsync(query, Jaltatec.Core.Localization.Strings.Culture.TwoLetterISOLanguageName, request.Token);
            if (!request.IsCancellationRequested)
            {
                var existing = _viewModel.WeatherOptions.Locations;
                // Results whose Id is already saved are dropped, so the same place cannot be added
                // twice.
                var suggestions = results.Where(location => !existing.Any(item => item.Id == location.Id)).Select(location => new Suggestion(location)).ToArray();
                sender.ItemsSource = suggestions;
                _searchStatus.Text = suggestions.Length == 0 ? L.T("weather.noCitiesFound") : "";
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception)
        {
            // Errors from a request that has already been cancelled stay silent; only the live
            // request shows the unavailable message.
            if (!request.IsCancellationRequested)
            {
                _searchStatus.Text = L.T("weather.searchUnavailable");
            }
        }
        finally
        {
            // The field is cleared only if no newer keystroke has already replaced it with its own
            // source.
            if (_searchRequest == request)
            {
                _searchRequest = null;
            }
        }
    }
    private async void GpsToggled(object sender, RoutedEventArgs args)
    {
        // Toggles raised by LoadLocations, or made while a lookup is running, are ignored.
        if (_loadingLocations || _locationRequest is not null)
        {
            return;
        }
        var existing = _viewModel.WeatherOptions.Locations.FirstOrDefault(location => location.IsCurrentLocation);
        // Turning the switch off removes the saved current-location entry through EditLocations,
        // which also rebuilds the list.
        if (!_gps.IsOn)
        {
            if (existing is not null)
            {
                EditLocations(options => options.Remove(existing.Id));
            }
            return;
        }
        // A current-location entry already exists, so there is nothing to look up.
        if (existing is not null)
        {
            return;
        }
        using var request = new CancellationTokenSource();
        _locationRequest = request;
        // The switch is disabled during the lookup. LoadLocations in the finally block re-enables
        // it, and it keeps IsOn true while _locationRequest is set.
        _gps.IsEnabled = false;
        SetGpsStatus(L.T("weather.gettingLocation"));
        try
        {
            var current = await _locate(request.Token);
            if (!request.IsCancellationRequested)
            {
                // The options are read after the await, so cities added by search during the
                // lookup count toward MaxLocations.
                var options = _viewModel.WeatherOptions;
                if (current is null)
                {
                    SetGpsStatus(L.T("weather.locationUnavailableCheckPermissions"));
                    return;
                }
                if (options.Locations.Count >= WeatherOptions.MaxLocations)
                {
                    SetGpsStatus(L.T("weather.removeCityForLocation"));
                    return;
                }
                // The located place is stored under the fixed Id "current", whatever Id the
                // locator returned.
                _viewModel.SetWeatherOptions(options.Add(current with { Id = "current" }));
                SetGpsStatus("");
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!request.IsCancellationRequested)
            {
                SetGpsStatus(L.T("weather.locationAccessError"));
            }
        }
        finally
        {
            // Clearing the marker before LoadLocations lets the rebuild sync the switch: if no
            // entry was added, the switch goes back off.
            _locationRequest = null;
            LoadLocations();
        }
    }
    private void LoadLocations()
    {
        var options = _viewModel.WeatherOptions;
        // Once the count reaches MaxLocations, search is disabled and the GPS switch can only be
        // turned off.
        bool canAdd = options.Locations.Count < WeatherOptions.MaxLocations;
        _loadingLocations = true;
        _gps.IsOn = _locationRequest is not null || options.Locations.Any(location => location.IsCurrentLocation);
        // When the list is full, the switch stays enabled only if it is on, so the user can remove
        // the current location to free a slot.
        _gps.IsEnabled = _locationRequest is null && (canAdd || _gps.IsOn);
        _search.IsEnabled = canAdd;
        if (!canAdd)
        {
            _searchRequest?.Cancel();
            _search.ItemsSource = null;
            _searchStatus.Text = L.T("weather.maxLocationsReached");
        }
        else if (!_search.IsSuggestionListOpen)
        {
            // The status is cleared only when no suggestion list is open, so a "no cities found"
            // message stays visible while the user is searching.
            _searchStatus.Text = "";
        }
        // All rows are rebuilt on every call. The handlers capture location.Id rather than the
        // index, so each action targets the right entry after a reorder.
        _locations.Children.Clear();
        for (int index = 0; index < options.Locations.Count; index++)
        {
            WeatherLocation location = options.Locations[index];
            bool primary = location.Id == options.PrimaryLocationId;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var primaryButton = new Button { Content = primary ? L.T("weather.primary") : L.T("weather.makePrimary"), IsEnabled = !primary };
            primaryButton.Click += (_, _) => EditLocations(current => current with { PrimaryLocationId = location.Id });
            actions.Children.Add(primaryButton);
            // The up button is disabled on the first row and the down button on the last; Move
            // shifts the entry by −1 or +1.
            actions.Children.Add(LocationButton("ArrowUp01Icon", L.F("weather.moveUp", location.Name), index > 0, () => EditLocations(current => current.Move(location.Id, -1))));
            actions.Children.Add(LocationButton("ArrowDown01Icon", L.F("weather.moveDown", location.Name), index < options.Locations.Count - 1, () => EditLocations(current => current.Move(location.Id, 1))));
            actions.Children.Add(LocationButton("Delete02Icon", L.F("weather.removeLocation", location.Name), true, () => EditLocations(current => current.Remove(location.Id))));
            _locations.Children.Add(WidgetConfigurationPanel.Divider());
            // The current-location row shows the user's custom name when one is saved, and the
            // located name otherwise.
            _locations.Children.Add(WidgetConfigurationPanel.Row(location.IsCurrentLocation ? options.CurrentLocationName ?? location.Name : location.Name, LocationDetails(location), actions));
            if (location.IsCurrentLocation)
            {
                var rename = new TextBox
                {
                    Text = options.CurrentLocationName ?? "",
                    PlaceholderText = L.T("weather.currentLocationNameAuto"),
                    MaxLength = 60,
                    MinWidth = 200
                };
                AutomationProperties.SetName(rename, L.T("weather.currentLocationName"));
                rename.LostFocus += (_, _) =>
                {
                    // Blank or whitespace-only text becomes null, which falls back to the
                    // automatic name. Comparing with the saved name first avoids a save and
                    // rebuild on every focus loss.
                    string? name = string.IsNullOrWhiteSpace(rename.Text) ? null : rename.Text.Trim();
                    if (name != _viewModel.WeatherOptions.CurrentLocationName)
                    {
                        EditLocations(current => (current with { CurrentLocationName = name }).Normalize());
                    }
                };
                _locations.Children.Add(WidgetConfigurationPanel.Divider());
                _locations.Children.Add(WidgetConfigurationPanel.Row(L.T("weather.currentLocationName"), L.T("weather.currentLocationNameDesc"), rename));
            }
        }
        _loadingLocations = false;
    }
    private void EditLocations(Func<WeatherOptions, WeatherOptions> edit)
    {
        // Each list edit saves, clears any earlier GPS message, and rebuilds the rows from the new
        // options.
        _viewModel.SetWeatherOptions(edit(_viewModel.WeatherOptions));
        SetGpsStatus("");
        LoadLocations();
    }
    private static Button LocationButton(string icon, string label, bool enabled, Action action)
    {
        var button = new Button { Content = new HugeIcon { Icon = icon, FontSize = 14 }, IsEnabled = enabled };
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }
    private void Choice(StackPanel panel, string title, string[] items, int index, Func<WeatherOptions, int, WeatherOptions> edit)
    {
        // SelectedIndex is set before SelectionChanged is attached, so the initial selection is
        // not written back as an edit.
        var combo = WidgetConfigurationPanel.Styled(new ComboBox { ItemsSource = items, SelectedIndex = index }, "JaltatecSettingsComboBoxStyle");
        AutomationProperties.SetName(combo, title);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex >= 0)
            {
                // The edit starts from the latest saved options, so changes made by other controls
                // are kept.
                _viewModel.SetWeatherOptions(edit(_viewModel.WeatherOptions, combo.SelectedIndex));
            }
        };
        AddRow(panel, title, combo);
    }
    private void Toggle(StackPanel panel, string title, bool value, Func<WeatherOptions, bool, WeatherOptions> edit)
    {
        var toggle = WidgetConfigurationPanel.Styled(new ToggleSwitch { IsOn = value }, "JaltatecSettingsToggleSwitchStyle");
        AutomationProperties.SetName(toggle, title);
        // Like Choice, the edit starts from the current WeatherOptions, not from a copy captured
        // at construction.
        toggle.Toggled += (_, _) => _viewModel.SetWeatherOptions(edit(_viewModel.WeatherOptions, toggle.IsOn));
        AddRow(panel, title, toggle);
    }
    private void SetGpsStatus(string value)
    {
        _gpsStatus.Text = value;
        // Empty text collapses the block so that it takes no layout space.
        _gpsStatus.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    private static TextBlock Status()
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // A polite live region makes screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        return status;
    }
    private static void AddRow(StackPanel panel, string title, FrameworkElement control)
    {
        // A divider is added only between rows, never above the first one.
        if (panel.Children.Count > 0)
        {
            panel.Children.Add(WidgetConfigurationPanel.Divider());
        }
        panel.Children.Add(WidgetConfigurationPanel.Row(title, null, control));
    }
    /// <summary>
    /// Blank parts are skipped: Name "Paris", a blank Region and Country "France" give "Paris,
    /// France".
    /// </summary>
    private static string LocationLabel(WeatherLocation location) =>
        string.Join(", ", new[] { location.Name, location.Region, location.Country }.Where(part => !string.IsNullOrWhiteSpace(part)));
    /// <summary>
    /// The current location shows a fixed label in place of its region and country.
    /// </summary>
    private static string? LocationDetails(WeatherLocation location) => location.IsCurrentLocation
        ? L.T("weather.windowsLocation")
        : string.Join(", ", new[] { location.Region, location.Country }.Where(part => !string.IsNullOrWhiteSpace(part)));
    private sealed record Suggestion(WeatherLocation Location)
    {
        /// <summary>
        /// With no display member set, AutoSuggestBox shows each item through ToString, so this
        /// label is what the user sees in the list.
        /// </summary>
        public override string ToString() => LocationLabel(Location);
    }
}
