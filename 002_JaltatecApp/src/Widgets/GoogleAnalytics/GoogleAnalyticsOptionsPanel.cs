/*
 * Builds the settings panel for the Google Analytics widget: a list of analytics properties,
 * refresh and bar-mode choices, service-account credential import and test, and a static setup
 * guide. Option edits go through UpdateOptions, which copies the view model's current
 * GoogleAnalyticsOptions, applies the change and hands the copy back. Credentials never live in
 * this class; they are read and written through the two delegates passed in, and
 * RefreshCredentialUi re-derives the button states and status text from whatever the reader
 * returns. The _syncing flag is shared between UpdateOptions and the combo box handlers so that a
 * selection change raised while options are being pushed is not written back a second time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Declarative;
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Jaltatec_App.Widgets.GoogleAnalytics;

internal sealed class GoogleAnalyticsOptionsPanel : StackPanel
{
    private const string CloudServiceAccountsUrl = "https://console.cloud.google.com/iam-admin/serviceaccounts/create";
    private const string AnalyticsDataApiUrl = "https://console.cloud.google.com/apis/library/analyticsdata.googleapis.com";
    private const string GaAdminUrl = "https://analytics.google.com/analytics/web/#/a/admin";

    /// <summary>
    /// The source of truth for the widget options; every handler reads from and writes to it rather
    /// than keeping its own copy.
    /// </summary>
    private readonly SettingsViewModel _viewModel;
    private readonly IGoogleAnalyticsService _service;
    /// <summary>
    /// Returns the stored service-account JSON, or null or blank when none is stored; called on
    /// each refresh and each connection test, so the panel always reflects current storage.
    /// </summary>
    private readonly Func<string?> _readServiceAccountJson;
    /// <summary>
    /// Persists the given JSON; passing null is how the remove button clears stored credentials.
    /// </summary>
    private readonly Action<string?> _saveServiceAccountJson;
    /// <summary>
    /// The owner window handle that the file picker must be initialized with before it can be shown
    /// from a desktop app.
    /// </summary>
    private readonly IntPtr _windowHandle;
    /// <summary>
    /// The three status blocks are created by the static Status factory because instance field
    /// initializers cannot call instance members.
    /// </summary>
    private readonly TextBlock _credStatus = Status();
    private readonly Button _copyEmailBtn = new() { Content = L.T("ga.copyEmail"), Visibility = Visibility.Collapsed };
    private readonly Button _testBtn = new() { Content = L.T("ga.testConnection") };
    private readonly Button _clearBtn = new() { Content = L.T("ga.removeCredentials") };
    private readonly TextBlock _testStatus = Status();
    private readonly StackPanel _propertiesList = new();
    private readonly TextBox _propIdInput = new() { PlaceholderText = L.T("ga.propertyIdPlaceholder") };
    private readonly TextBox _propNameInput = new() { PlaceholderText = L.T("ga.propertyNamePlaceholder") };
    private readonly TextBlock _propStatus = Status();
    /// <summary>
    /// The client email from the last successful parse, kept so the copy button can use it without
    /// parsing the JSON again.
    /// </summary>
    private string? _cachedEmail;
    /// <summary>
    /// True only while UpdateOptions is pushing a new options object into the view model, so
    /// selection handlers fired during that call return without writing.
    /// </summary>
    private bool _syncing;

    public GoogleAnalyticsOptionsPanel(
        SettingsViewModel viewModel,
        IGoogleAnalyticsService service,
        Func<string?> readServiceAccountJson,
        Action<string?> saveServiceAccountJson,
        IntPtr windowHandle)
    {
        _viewModel = viewModel;
        _service = service;
        _readServiceAccountJson = readServiceAccountJson;
        _saveServiceAccountJson = saveServiceAccountJson;
        _windowHandle = windowHandle;
        // Spacing is set before the children are added. The sections are built first because the
        // refresh calls at the end fill controls that the card builders create and wire up.
        Spacing = 20;
        var origin = L.T("widget.originBuiltin");
        Children.Add(WidgetConfigurationPanel.Header(viewModel, "googleAnalytics", L.T("ga.title"), viewModel.AppVersion, origin));
        Children.Add(WidgetConfigurationPanel.Section(L.T("ga.propertiesSection"), WidgetConfigurationPanel.Card(BuildPropertiesCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("ga.displaySection"), WidgetConfigurationPanel.Card(BuildDisplayCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("ga.credentialsSection"), WidgetConfigurationPanel.Card(BuildCredentialsCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("ga.setupGuideSection"), WidgetConfigurationPanel.Card(BuildSetupGuideCard())));
        Children.Add(WidgetConfigurationPanel.Section(L.T("common.about"), WidgetConfigurationPanel.Card(WidgetConfigurationPanel.AboutRows("googleAnalytics", viewModel.AppVersion, origin))));
        // Runs only after all sections have been added, because it rearranges the children that
        // already exist on this panel.
        WidgetConfigurationPanel.MoveIntoTabs(this, 2, 2, 1);
        // Sets the initial credential status and button visibility, so nothing depends on the
        // defaults given in the field initializers.
        RefreshCredentialUi();
        RefreshPropertiesList();
    }

    /// <summary>
    /// Lays out the help text, an add row with the ID box, the name box and an Add button, the
    /// shared property status line, and the list container that RefreshPropertiesList fills.
    /// </summary>
    private FrameworkElement BuildPropertiesCard()
    {
        var root = new StackPanel();
        var header = new StackPanel { Padding = new Thickness(16, 12, 16, 10) };
        header.Children.Add(new TextBlock { Text = L.T("ga.propertiesHelp"), FontSize = 12, Opacity = 0.72, TextWrapping = TextWrapping.WrapWholeWords });
        root.Children.Add(header);
        root.Children.Add(WidgetConfigurationPanel.Divider());
        var addRow = new Grid { ColumnSpacing = 8, Padding = new Thickness(16, 12, 16, 12) };
        // The ID column has a fixed width of 210, the name column takes the remaining space, and
        // the button column sizes to its content.
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_propIdInput, 0);
        Grid.SetColumn(_propNameInput, 1);
        var addBtn = new Button { Content = L.T("bar.add") };
        addBtn.Click += (_, _) => AddProperty();
        Grid.SetColumn(addBtn, 2);
        addRow.Children.Add(_propIdInput);
        addRow.Children.Add(_propNameInput);
        addRow.Children.Add(addBtn);
        root.Children.Add(addRow);
        var statusPad = new StackPanel { Padding = new Thickness(16, 0, 16, 8) };
        statusPad.Children.Add(_propStatus);
        root.Children.Add(statusPad);
        root.Children.Add(_propertiesList);
        return root;
    }

    private FrameworkElement BuildDisplayCard()
    {
        var root = new StackPanel();
        // Each combo box below starts from this snapshot of the options. After that it changes
        // them only through UpdateOptions.
        var o = _viewModel.GoogleAnalyticsOptions;
        var barModeCombo = WidgetConfigurationPanel.Styled(new ComboBox(), "JaltatecSettingsComboBoxStyle");
        barModeCombo.Items.Add(new ComboBoxItem { Content = L.T("ga.barModeBoth"), Tag = GoogleAnalyticsBarMode.Both });
        barModeCombo.Items.Add(new ComboBoxItem { Content = L.T("ga.barModeRealtime"), Tag = GoogleAnalyticsBarMode.Realtime });
        barModeCombo.Items.Add(new ComboBoxItem { Content = L.T("ga.barModeToday"), Tag = GoogleAnalyticsBarMode.Today });
        // The enum value is used directly as the index, so the three items are added in the order
        // Both, Realtime, Today.
        barModeCombo.SelectedIndex = (int)o.BarMode;
        barModeCombo.SelectionChanged += (_, _) =>
        {
            // The handler ignores events raised during an UpdateOptions push, and it also ignores
            // any item whose Tag is not a bar mode.
            if (_syncing || barModeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not GoogleAnalyticsBarMode mode) return;
            UpdateOptions(v => v.BarMode = mode);
        };
        root.Children.Add(WidgetConfigurationPanel.Row(L.T("ga.barModeLabel"), null, barModeCombo));
        root.Children.Add(WidgetConfigurationPanel.Divider());
        var rtCombo = WidgetConfigurationPanel.Styled(new ComboBox(), "JaltatecSettingsComboBoxStyle");
        int[] rtSeconds = [30, 60, 120, 300];
        foreach (var sec in rtSeconds)
        {
            // Values under a minute are shown in seconds. Longer ones are shown in whole minutes:
            // 30 gives "30s", 120 gives "2 min" and 300 gives "5 min".
            rtCombo.Items.Add(new ComboBoxItem { Content = sec < 60 ? $"{sec}s" : $"{sec / 60} min", Tag = sec });
        }
        // If the stored interval is not one of the listed values, IndexOf returns -1 and Math.Max
        // clamps it to 0. A stored 45, for example, shows as the 30s entry.
        rtCombo.SelectedIndex = Math.Max(0, Array.IndexOf(rtSeconds, o.RealtimeRefreshSeconds));
        rtCombo.SelectionChanged += (_, _) =>
        {
            if (_syncing || rtCombo.SelectedItem is not ComboBoxItem item || item.Tag is not int sec) return;
            UpdateOptions(v => v.RealtimeRefreshSeconds = sec);
        };
        root.Children.Add(WidgetConfigurationPanel.Row(L.T("ga.realtimeIntervalLabel"), null, rtCombo));
        root.Children.Add(WidgetConfigurationPanel.Divider());
        var repCombo = WidgetConfigurationPanel.Styled(new ComboBox(), "JaltatecSettingsComboBoxStyle");
        int[] repMinutes = [5, 10, 15, 30];
        foreach (var min in repMinutes)
        {
            repCombo.Items.Add(new ComboBoxItem { Content = $"{min} min", Tag = min });
        }
        // The same clamp applies here: an unlisted stored value selects the 5 min entry.
        repCombo.SelectedIndex = Math.Max(0, Array.IndexOf(repMinutes, o.ReportRefreshMinutes));
        repCombo.SelectionChanged += (_, _) =>
        {
            if (_syncing || repCombo.SelectedItem is not ComboBoxItem item || item.Tag is not int min) return;
            UpdateOptions(v => v.ReportRefreshMinutes = min);
        };
        root.Children.Add(WidgetConfigurationPanel.Row(L.T("ga.reportIntervalLabel"), null, repCombo));
        return root;
    }

    private FrameworkElement BuildCredentialsCard()
    {
        var root = new StackPanel { Spacing = 10, Padding = new Thickness(16, 12, 16, 12) };
        root.Children.Add(_credStatus);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var importBtn = new Button { Content = L.T("ga.importJson") };
        importBtn.Click += async (_, _) => await ImportJsonFileAsync();
        btnRow.Children.Add(importBtn);
        // The copy handler does nothing when no email has been cached. It reports the copy in the
        // test status line rather than the credential line.
        _copyEmailBtn.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_cachedEmail)) return;
            var dp = new DataPackage();
            dp.SetText(_cachedEmail);
            Clipboard.SetContent(dp);
            _testStatus.Text = L.T("ga.emailCopied");
        };
        btnRow.Children.Add(_copyEmailBtn);
        _testBtn.Click += async (_, _) => await TestConnectionAsync();
        btnRow.Children.Add(_testBtn);
        _clearBtn.Click += (_, _) =>
        {
            // The credentials are cleared in storage first, so the refresh that follows reads
            // nothing back and switches to the not-configured state.
            _saveServiceAccountJson(null);
            _testStatus.Text = string.Empty;
            RefreshCredentialUi();
        };
        btnRow.Children.Add(_clearBtn);
        root.Children.Add(btnRow);
        root.Children.Add(_testStatus);
        return root;
    }

    /// <summary>
    /// This builder is static because it uses only localized text and the constant link targets.
    /// Step 3 has no link button.
    /// </summary>
    private static FrameworkElement BuildSetupGuideCard()
    {
        var root = new StackPanel();
        var intro = new StackPanel { Padding = new Thickness(16, 12, 16, 10) };
        intro.Children.Add(new TextBlock { Text = L.T("ga.setupIntro"), FontSize = 12, Opacity = 0.78, TextWrapping = TextWrapping.WrapWholeWords });
        root.Children.Add(intro);
        root.Children.Add(WidgetConfigurationPanel.Divider());
        root.Children.Add(BuildGuideStep("1", L.T("ga.setupStep1Title"), L.T("ga.setupStep1Body"), L.T("ga.openAnalyticsApi"), AnalyticsDataApiUrl));
        root.Children.Add(WidgetConfigurationPanel.Divider());
        root.Children.Add(BuildGuideStep("2", L.T("ga.setupStep2Title"), L.T("ga.setupStep2Body"), L.T("ga.createServiceAccount"), CloudServiceAccountsUrl));
        root.Children.Add(WidgetConfigurationPanel.Divider());
        root.Children.Add(BuildGuideStep("3", L.T("ga.setupStep3Title"), L.T("ga.setupStep3Body")));
        root.Children.Add(WidgetConfigurationPanel.Divider());
        root.Children.Add(BuildGuideStep("4", L.T("ga.setupStep4Title"), L.T("ga.setupStep4Body"), L.T("ga.openGaAdmin"), GaAdminUrl));
        return root;
    }

    private static FrameworkElement BuildGuideStep(string num, string title, string body, string? linkLabel = null, string? url = null)
    {
        var stack = new StackPanel { Spacing = 3, Padding = new Thickness(16, 10, 16, 10) };
        stack.Children.Add(new TextBlock { Text = $"{num}. {title}", FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = body, FontSize = 12, Opacity = 0.72, TextWrapping = TextWrapping.WrapWholeWords });
        // A link button is added only when both a label and a target are given and neither is
        // blank.
        if (!string.IsNullOrWhiteSpace(linkLabel) && !string.IsNullOrWhiteSpace(url))
        {
            var link = new Button { Content = linkLabel, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
            link.Click += (_, _) =>
            {
                // If the shell cannot open the target, the exception is caught and the click has
                // no visible effect.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                }
            };
            stack.Children.Add(link);
        }
        return stack;
    }

    /// <summary>
    /// Lets the user pick a .json file, then trims and validates its text before saving it. Invalid
    /// content leaves the stored credentials as they were.
    /// </summary>
    private async Task ImportJsonFileAsync()
    {
        try
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".json");
            // A WinRT picker opened from a WinUI desktop window throws unless it is first
            // associated with a window handle.
            InitializeWithWindow.Initialize(picker, _windowHandle);
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null, which exits silently without changing the status.
            if (file is null) return;
            var contents = (await File.ReadAllTextAsync(file.Path)).Trim();
            if (!ServiceAccountCredentials.TryParse(contents, out _, out var error))
            {
                // The parser's own message is preferred, and the generic invalid-JSON text is used
                // when it gives none.
                _testStatus.Text = error ?? L.T("ga.invalidJson");
                return;
            }
            // The trimmed text is what gets stored, so later reads parse exactly what was
            // validated here.
            _saveServiceAccountJson(contents);
            _testStatus.Text = L.T("ga.credentialsSaved");
            RefreshCredentialUi();
        }
        catch (Exception ex)
        {
            // Errors from the picker or the file read land here and are shown alongside the
            // exception message.
            _testStatus.Text = $"{L.T("ga.invalidJson")} ({ex.Message})";
        }
    }

    /// <summary>
    /// Checks are made in a fixed order. Missing credentials are reported before a missing
    /// property, and the service is called only when both are present.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        var json = _readServiceAccountJson();
        if (string.IsNullOrWhiteSpace(json))
        {
            _testStatus.Text = L.T("ga.errorAuthRequired");
            return;
        }
        var prop = _viewModel.GoogleAnalyticsOptions.GetActiveProperty();
        if (prop is null)
        {
            _testStatus.Text = L.T("ga.errorPropertyRequired");
            return;
        }
        // The button stays disabled for the duration of the call to prevent overlapping tests. The
        // finally block turns it back on even if the service throws.
        _testBtn.IsEnabled = false;
        _testStatus.Text = L.T("ga.testing");
        try
        {
            var result = await _service.TestConnectionAsync(json, prop.PropertyId);
            // On failure, the service's own error message is preferred over the generic failure
            // text.
            _testStatus.Text = result.IsSuccess
                ? L.F("ga.testSuccess", prop.EffectiveName)
                : result.ErrorMessage ?? L.T("ga.testFailed");
        }
        finally
        {
            _testBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Re-reads and parses the stored JSON on each call. A successful parse with non-null
    /// credentials shows the email and enables copy, clear and test; anything else hides copy and
    /// clear and disables test.
    /// </summary>
    private void RefreshCredentialUi()
    {
        var raw = _readServiceAccountJson();
        if (ServiceAccountCredentials.TryParse(raw, out var credentials, out _) && credentials is not null)
        {
            _cachedEmail = credentials.ClientEmail;
            _credStatus.Text = L.F("ga.credentialsConfigured", credentials.ClientEmail);
            _copyEmailBtn.Visibility = Visibility.Visible;
            _clearBtn.Visibility = Visibility.Visible;
            _testBtn.IsEnabled = true;
        }
        else
        {
            _cachedEmail = null;
            _credStatus.Text = L.T("ga.credentialsNotConfigured");
            _copyEmailBtn.Visibility = Visibility.Collapsed;
            _clearBtn.Visibility = Visibility.Collapsed;
            _testBtn.IsEnabled = false;
        }
    }

    private void AddProperty()
    {
        // The typed ID is normalized first. If normalization yields null or empty, the input is
        // rejected and the boxes keep their text.
        var id = GoogleAnalyticsPropertyConfig.NormalizePropertyId(_propIdInput.Text);
        if (string.IsNullOrEmpty(id))
        {
            _propStatus.Text = L.T("ga.propertyIdInvalid");
            return;
        }
        // The display name may be empty; the list then shows each entry's EffectiveName.
        var name = _propNameInput.Text?.Trim() ?? string.Empty;
        UpdateOptions(o =>
        {
            // Adding an ID that is already listed changes nothing, but the input boxes are still
            // cleared below.
            if (o.Properties.Any(p => p.PropertyId == id)) return;
            o.Properties.Add(new GoogleAnalyticsPropertyConfig { PropertyId = id, DisplayName = name });
            // The first property added while none is selected becomes the selected one. Later
            // additions leave the current selection alone.
            o.SelectedPropertyId ??= id;
        });
        _propIdInput.Text = string.Empty;
        _propNameInput.Text = string.Empty;
        _propStatus.Text = string.Empty;
        RefreshPropertiesList();
    }

    private void RemoveProperty(string propertyId)
    {
        UpdateOptions(o =>
        {
            // RemoveAll removes every entry with that ID. If the removed property was selected,
            // the selection moves to the first remaining one, or to null when the list is now
            // empty.
            o.Properties.RemoveAll(p => p.PropertyId == propertyId);
            if (o.SelectedPropertyId == propertyId)
            {
                o.SelectedPropertyId = o.Properties.FirstOrDefault()?.PropertyId;
            }
        });
        RefreshPropertiesList();
    }

    /// <summary>
    /// Rebuilds the list from scratch on each call. The view model's current options are read, so
    /// the list shows the state after the last UpdateOptions.
    /// </summary>
    private void RefreshPropertiesList()
    {
        _propertiesList.Children.Clear();
        var properties = _viewModel.GoogleAnalyticsOptions.Properties;
        if (properties.Count == 0)
        {
            var empty = new StackPanel { Padding = new Thickness(16, 0, 16, 12) };
            empty.Children.Add(new TextBlock { Text = L.T("ga.noProperties"), FontSize = 12, Opacity = 0.6 });
            _propertiesList.Children.Add(empty);
            return;
        }
        foreach (var p in properties)
        {
            // A divider goes before every row, including the first, which separates it from the
            // status line above.
            _propertiesList.Children.Add(WidgetConfigurationPanel.Divider());
            var actions = new Button { Content = L.T("ga.removeCredentials"), FontSize = 11 };
            // The ID is copied into a local so that each button's handler removes its own
            // property.
            var capturedId = p.PropertyId;
            actions.Click += (_, _) => RemoveProperty(capturedId);
            _propertiesList.Children.Add(WidgetConfigurationPanel.Row(p.EffectiveName, $"Property ID: {p.PropertyId}", actions));
        }
    }

    /// <summary>
    /// Builds a fresh options object from the current one, normalizing each property, applies the
    /// caller's change to that copy and hands the copy to the view model, so the current object is
    /// not mutated in place.
    /// </summary>
    private void UpdateOptions(Action<GoogleAnalyticsOptions> mutate)
    {
        var current = _viewModel.GoogleAnalyticsOptions;
        var copy = new GoogleAnalyticsOptions
        {
            Properties = current.Properties.Select(p => p.Normalize()).ToList(),
            SelectedPropertyId = current.SelectedPropertyId,
            SelectedPeriod = current.SelectedPeriod,
            BarMode = current.BarMode,
            RealtimeRefreshSeconds = current.RealtimeRefreshSeconds,
            ReportRefreshMinutes = current.ReportRefreshMinutes
        };
        mutate(copy);
        // The flag is set only around the view model call, and the finally block clears it even if
        // that call throws, so the combo boxes are never left ignoring user input.
        _syncing = true;
        try
        {
            _viewModel.SetGoogleAnalyticsOptions(copy);
        }
        finally
        {
            _syncing = false;
        }
    }

    private static TextBlock Status() => new()
    {
        FontSize = 12,
        Opacity = 0.72,
        TextWrapping = TextWrapping.WrapWholeWords
    };
}
