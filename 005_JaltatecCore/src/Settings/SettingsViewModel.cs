/*
 * Keeps an editable, bindable copy of the app settings for the settings screen. Load copies a
 * JaltatecSettings into fields and observable lists while _loading holds back saving. Each later
 * edit goes through ApplyAndScheduleSave, which builds a fresh normalized JaltatecSettings from
 * that state, raises SettingsChanged and restarts the save timer, so that FlushPendingSave writes
 * the snapshot through the settings service. Widgets is the master ordered list of catalog
 * widgets, and AddedWidgets (its enabled subset) and WidgetAreaGroups (enabled widgets per bar
 * area) mirror it. Reorders made in either mirror are written back into Widgets, while
 * _syncingAdded and _syncingAreas stop the handlers from re-triggering one another. The widget hub
 * shows the same widgets filtered by search text and category, and notifications keep their own
 * working copy that is cloned into each snapshot.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows.Input;
using Jaltatec.Core.AiUsage;
using Jaltatec.Core.GitHub;
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Licensing;
using Jaltatec.Core.Models;
using Jaltatec.Core.Telemetry;

namespace Jaltatec.Core.Settings;

/// <summary>
/// SetProperty and NotifyPropertyChanged come from SettingsObservable. The bool returned by
/// SetProperty decides whether UpdateSetting goes on to save, so setters that assign fields
/// directly must raise their own notifications.
/// </summary>
public sealed class SettingsViewModel : SettingsObservable
{
    /// <summary>
    /// Used only by FlushPendingSave to write a snapshot.
    /// </summary>
    private readonly Interfaces.ISettingsService _settingsService;
    /// <summary>
    /// Restart arms it with SaveDelay and FlushPendingSave as the callback. Stop is called before
    /// every direct flush and on Reload.
    /// </summary>
    private readonly ISettingsSaveTimer _saveTimer;
    /// <summary>
    /// Displays connected when the view model was built. They decide which enabled display ids
    /// count as disconnected, and they feed PausedFeatures.
    /// </summary>
    private readonly IReadOnlyList<DisplayInfo> _availableDisplays;
    /// <summary>
    /// Optional. When it is null, LicenseStatus falls back to a locally built trial status.
    /// </summary>
    private readonly Licensing.ILicenseService? _licenseService;
    /// <summary>
    /// The latest normalized snapshot, replaced by Load and by every ApplyAndScheduleSave. It
    /// supplies LastSeenVersion, the base for per-category restores and the input to
    /// PausedFeatures.
    /// </summary>
    private JaltatecSettings _currentSettings = new();
    private readonly SettingsCommand _moveUp;
    private readonly SettingsCommand _moveDown;
    private SettingsCategory _selectedCategory;
    private SettingsToggleItem? _selectedWidget;
    /// <summary>
    /// Empty until a flush fails, and cleared again by the next successful flush.
    /// </summary>
    private string _saveError = string.Empty;
    /// <summary>
    /// Passed to the timer on every edit, so writes happen after this delay instead of once per
    /// keystroke or slider step.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// The snapshot not yet written. It stays set after a failed save so a later flush can retry,
    /// and it is dropped by a successful flush or by Reload.
    /// </summary>
    private JaltatecSettings? _pendingSave;
    /// <summary>
    /// True only inside Load. Property setters still store values, but ApplyAndScheduleSave and the
    /// collection-sync handlers return early, so loading never schedules a save.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Copied unchanged into every snapshot and into RestoreDefaults.
    /// </summary>
    private int _schemaVersion;
    private double _barHeight;
    private double _spacing;
    private SettingsOption _theme;
    private SettingsOption _language;
    private SettingsOption _material;
    private SettingsOption _density;
    private SettingsOption _clockFormat;
    /// <summary>
    /// Null means no structured clock format is stored; ClockOptions then derives one from the
    /// legacy ClockFormat string.
    /// </summary>
    private ClockOptions? _clockOptions;
    /// <summary>
    /// This field and the three below stay null when the widget has no options stored. The public
    /// getters hand out a new default instance, but snapshots keep the null.
    /// </summary>
    private WeatherOptions? _weatherOptions;
    private GitHubOptions? _gitHubOptions;
    private AiUsageOptions? _aiUsageOptions;
    private GoogleAnalyticsOptions? _googleAnalyticsOptions;
    private SettingsOption _displayMode;
    private bool _startupEnabled;
    /// <summary>
    /// Not edited on this screen: the loaded value is carried into each snapshot as is.
    /// </summary>
    private TrayIconPreferences _trayIcons = new();
    private bool _usageStatisticsEnabled = true;
    /// <summary>
    /// Ids of every catalog widget in bar order, flattened area by area. Written to Widgets.Order.
    /// </summary>
    private string[] _widgetOrder = [];
    /// <summary>
    /// The Widgets order last accepted. OnWidgetOrderChanged compares against it to tell a real
    /// reorder from a no-op change.
    /// </summary>
    private string[] _visibleWidgetOrder = [];
    /// <summary>
    /// Enabled display ids with no matching connected display. They are appended back on save, so
    /// an unplugged monitor keeps its enabled state.
    /// </summary>
    private string[] _disconnectedDisplayIds = [];
    /// <summary>
    /// Working copy of per-widget key/value options, deep-copied from the loaded settings by
    /// CloneOptions.
    /// </summary>
    private WidgetSettings _optionStore = new();
    /// <summary>
    /// Id is what RestoreDefaultsForSelectedCategory switches on, and the first entry is the page
    /// selected at construction.
    /// </summary>
    public IReadOnlyList<SettingsCategory> Categories { get; } =
    [
        new("general", Strings.Get("catalog.category.general.title"), "Settings01Icon", Strings.Get("catalog.category.general.description")),
        new("appearance", Strings.Get("catalog.category.appearance.title"), "PaintBrush01Icon", Strings.Get("catalog.category.appearance.description")),
        new("bar", Strings.Get("catalog.category.bar.title"), "LayoutTopIcon", Strings.Get("catalog.category.bar.description")),
        new("widgets", Strings.Get("catalog.category.widgets.title"), "DashboardSquare01Icon", Strings.Get("catalog.category.widgets.description")),
        new("notifications", Strings.Get("catalog.category.notifications.title"), "Notification01Icon", Strings.Get("catalog.category.notifications.description")),
        new("privacy", Strings.Get("catalog.category.privacy.title"), "Shield01Icon", Strings.Get("catalog.category.privacy.description")),
        new("license", Strings.Get("catalog.category.license.title"), "LockIcon", Strings.Get("catalog.category.license.description")),
        new("about", Strings.Get("catalog.category.about.title"), "InformationCircleIcon", Strings.Get("catalog.category.about.description")),
        new("advanced", Strings.Get("catalog.category.advanced.title"), "SlidersHorizontalIcon", Strings.Get("catalog.category.advanced.description"))
    ];
    public IReadOnlyList<SettingsOption> ThemeOptions { get; } =
    [
        new("system", Strings.Get("catalog.option.theme.system")),
        new("light", Strings.Get("catalog.option.theme.light")),
        new("dark", Strings.Get("catalog.option.theme.dark"))
    ];
    public IReadOnlyList<SettingsOption> MaterialOptions { get; } =
    [
        new("acrylic", Strings.Get("catalog.option.material.acrylic")),
        new("mica", Strings.Get("catalog.option.material.mica")),
        new("solid", Strings.Get("catalog.option.material.solid"))
    ];
    public IReadOnlyList<SettingsOption> DensityOptions { get; } =
    [
        new("comfortable", Strings.Get("catalog.option.density.comfortable")),
        new("compact", Strings.Get("catalog.option.density.compact"))
    ];
    /// <summary>
    /// Labels start empty; RefreshClockPreviews fills them. Load looks the saved ClockFormat up
    /// with Single, so the stored value must equal exactly one of these patterns or Load throws.
    /// </summary>
    public IReadOnlyList<SettingsOption> ClockFormatOptions { get; } =
    [
        new("HH:mm", ""),
        new("HH:mm:ss", ""),
        new("ddd HH:mm", ""),
        new("dd/MM HH:mm", "")
    ];
    public IReadOnlyList<SettingsOption> DisplayModeOptions { get; } =
    [
        new("all", Strings.Get("catalog.option.displayMode.all")),
        new("selected", Strings.Get("catalog.option.displayMode.selected"))
    ];
    /// <summary>
    /// Rebuilt by every Load with one option per bar area, in _areas order. The same list instance
    /// is handed to each widget item as RegionOptions.
    /// </summary>
    public IReadOnlyList<SettingsOption> AreaOptions { get; private set; } = [];
    /// <summary>
    /// Bar areas sorted by anchor position, with each Items list reduced to catalog-known widget
    /// ids.
    /// </summary>
    private List<BarArea> _areas = [];
    /// <summary>
    /// Each area's item ids as loaded, before filtering, including ids the catalog does not know.
    /// ApplyAndScheduleSave merges the current items into these so unknown ids are not lost on
    /// save.
    /// </summary>
    private Dictionary<string, List<string>> _loadedAreaItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Module entries whose ids the catalog does not know, kept so they can be written back
    /// unchanged.
    /// </summary>
    private Dictionary<string, bool> _missingModules = new(StringComparer.OrdinalIgnoreCase);
    private bool _allowScriptWidgets;
    private bool _allowDeveloperWidgets;
    private bool _allowFullTrustWidgets;
    private bool _widgetsGuideDismissed;
    /// <summary>
    /// Set while SyncAddedWidgets or OnAddedWidgetsChanged rewrites a list. OnWidgetOrderChanged,
    /// OnAddedWidgetsChanged and OnAreaGroupItemsChanged check it so a programmatic change is not
    /// mistaken for a user reorder.
    /// </summary>
    private bool _syncingAdded;
    /// <summary>
    /// Same guard for WidgetAreaGroups: SyncWidgetAreaGroups returns at once while it is set, and
    /// OnAreaGroupItemsChanged ignores group changes.
    /// </summary>
    private bool _syncingAreas;
    /// <summary>
    /// The master list: one item per catalog widget found in the areas, enabled or not, in bar
    /// order. Its order is what gets saved.
    /// </summary>
    public ObservableCollection<SettingsToggleItem> Widgets { get; } = [];
    /// <summary>
    /// Connected displays only; disconnected ones live in _disconnectedDisplayIds.
    /// </summary>
    public ObservableCollection<SettingsToggleItem> Displays { get; } = [];
    /// <summary>
    /// Unlike the other option lists, Load accepts an unknown saved language here and falls back to
    /// the first entry.
    /// </summary>
    public IReadOnlyList<SettingsOption> LanguageOptions { get; } =
    [
        new("system", Strings.Get("catalog.option.language.system")),
        new("pt-BR", "Português (Brasil)"),
        new("en", "English"),
        new("es", "Español")
    ];
    /// <summary>
    /// Every toggleable, catalog-backed widget, sorted by name. RebuildHub refills it, and HubItems
    /// is a filtered view of it.
    /// </summary>
    private readonly List<WidgetHubItem> _hubAll = [];
    private string _hubSearchText = string.Empty;
    /// <summary>
    /// "all" is the sentinel meaning no category filter. Any other value must match a HubCategories
    /// id or it is reset to "all".
    /// </summary>
    private string _selectedHubCategory = "all";

    /// <summary>Widgets do catálogo que passam pela busca e pela categoria atuais.</summary>
    public ObservableCollection<WidgetHubItem> HubItems { get; } = [];

    /// <summary>Categorias com contagens, sempre na ordem definida pelo catálogo.</summary>
    public ObservableCollection<WidgetHubCategory> HubCategories { get; } = [];

    /// <summary>Widgets instalados, na ordem em que aparecem na barra.</summary>
    public ObservableCollection<SettingsToggleItem> AddedWidgets { get; } = [];

    /// <summary>Widgets instalados agrupados pela posição que ocupam na barra.</summary>
    public ObservableCollection<WidgetAreaGroup> WidgetAreaGroups { get; } = [];
    public IReadOnlyList<SettingsOption> NotificationPositionOptions { get; } =
    [
        new("right", Strings.Get("catalog.option.notificationPosition.right")),
        new("left", Strings.Get("catalog.option.notificationPosition.left"))
    ];

    public ObservableCollection<NotificationSourceItem> NotificationSources { get; } = [];

    /// <summary>
    /// Working copy, mutated in place by the notification setters and the source callbacks, and
    /// cloned into each snapshot.
    /// </summary>
    private NotificationSettings _notifications = new();
    private SettingsOption _notificationPosition;

    /// <summary>
    /// The order matters: commands and the Widgets and AddedWidgets handlers are attached before
    /// Load, which relies on _loading to keep them from saving. RefreshClockPreviews runs last so
    /// the clock labels are filled. The settings object is passed to Load directly, while Reload
    /// passes a clone.
    /// </summary>
    public SettingsViewModel(JaltatecSettings settings, IReadOnlyList<DisplayInfo> displays, bool startupEnabled, Interfaces.ISettingsService settingsService, ISettingsSaveTimer saveTimer, string appVersion, string settingsFilePath, Licensing.ILicenseService? licenseService = null)
    {
        _settingsService = settingsService;
        _saveTimer = saveTimer;
        _availableDisplays = displays;
        _licenseService = licenseService;
        _selectedCategory = Categories[0];
        AppVersion = appVersion;
        SettingsFilePath = settingsFilePath;
        // An offset of -1 moves the selected widget one slot toward the start of AddedWidgets, and
        // +1 toward the end.
        _moveUp = new SettingsCommand(() => MoveWidget(-1), () => CanMoveWidget(-1));
        _moveDown = new SettingsCommand(() => MoveWidget(1), () => CanMoveWidget(1));
        // Every change to Widgets re-evaluates the move commands, resyncs AddedWidgets and may
        // save a new order.
        Widgets.CollectionChanged += (_, _) => OnWidgetOrderChanged();
        InitializeHub();
        Load(settings, startupEnabled);
        RefreshClockPreviews(DateTime.Now);
    }

    /// <summary>
    /// Raised with each new snapshot right after the save is scheduled, before it reaches disk. The
    /// argument is the same instance held in _currentSettings and _pendingSave.
    /// </summary>
    public event Action<JaltatecSettings>? SettingsChanged;

    public ILicenseService? LicenseService => _licenseService;
    public ITelemetryService? Telemetry { get; set; }

    /// <summary>
    /// Recomputed on every read. Without a license service, the result is an active trial built
    /// from a date 14 days after the current UTC time.
    /// </summary>
    public LicenseStatus LicenseStatus => _licenseService?.Status ?? LicenseStatus.ActiveTrial(DateTimeOffset.UtcNow.AddDays(14), 14);

    /// <summary>Recursos que estão pausados pelo status atual da licença.</summary>
    public PausedFeaturesSummary PausedFeatures => LicensePolicy.SummarizePausedFeatures(_currentSettings, _availableDisplays, LicenseStatus);

    /// <summary>Avisa a tela de Configurações que o status da licença mudou.</summary>
    public void NotifyLicenseChanged()
    {
        NotifyPropertyChanged(nameof(LicenseStatus));
        NotifyPropertyChanged(nameof(PausedFeatures));
    }
    /// <summary>
    /// Null assignments are ignored, so a binding that clears its selection keeps the current page.
    /// </summary>
    public SettingsCategory SelectedCategory { get => _selectedCategory; set { if (value is not null) SetProperty(ref _selectedCategory, value); } }
    public string AppVersion { get; }
    public string SettingsFilePath { get; }
    public string SaveError { get => _saveError; private set => SetProperty(ref _saveError, value); }
    // Numeric inputs are rounded and clamped here, so a stray fraction or an
    // out-of-range value never reaches the saved settings.
    public double BarHeight { get => _barHeight; set => UpdateSetting(ref _barHeight, NormalizeNumber(value, 32, 24, 96)); }
    /// <summary>
    /// Same rule with range 0 to 24 and fallback 8: 12.6 becomes 13, 30 becomes 24 and NaN becomes
    /// 8.
    /// </summary>
    public double Spacing { get => _spacing; set => UpdateSetting(ref _spacing, NormalizeNumber(value, 8, 0, 24)); }
    /// <summary>
    /// UpdateOption drops any value that LanguageOptions does not contain, null included. The same
    /// holds for the option properties below with their own lists.
    /// </summary>
    public SettingsOption Language { get => _language; set => UpdateOption(ref _language, value, LanguageOptions); }
    public SettingsOption Theme { get => _theme; set => UpdateOption(ref _theme, value, ThemeOptions); }
    public SettingsOption Material { get => _material; set => UpdateOption(ref _material, value, MaterialOptions); }
    public SettingsOption Density { get => _density; set => UpdateOption(ref _density, value, DensityOptions); }
    public SettingsOption ClockFormat { get => _clockFormat; set => UpdateOption(ref _clockFormat, value, ClockFormatOptions); }
    public SettingsOption DisplayMode { get => _displayMode; set => UpdateOption(ref _displayMode, value, DisplayModeOptions); }
    public bool StartupEnabled { get => _startupEnabled; set => UpdateSetting(ref _startupEnabled, value); }
    public bool UsageStatisticsEnabled { get => _usageStatisticsEnabled; set => UpdateSetting(ref _usageStatisticsEnabled, value); }
    public bool AllowScriptWidgets { get => _allowScriptWidgets; set => UpdateSetting(ref _allowScriptWidgets, value); }
    public bool AllowDeveloperWidgets { get => _allowDeveloperWidgets; set => UpdateSetting(ref _allowDeveloperWidgets, value); }
    public bool WidgetsGuideDismissed { get => _widgetsGuideDismissed; set => UpdateSetting(ref _widgetsGuideDismissed, value); }
    public bool AllowFullTrustWidgets { get => _allowFullTrustWidgets; set => UpdateSetting(ref _allowFullTrustWidgets, value); }
    /// <summary>
    /// Changing the selection re-evaluates whether Move Up and Move Down can run.
    /// </summary>
    public SettingsToggleItem? SelectedWidget
    {
        get => _selectedWidget;
        set
        {
            if (SetProperty(ref _selectedWidget, value))
            {
                NotifyMoveCommands();
            }
        }
    }
    /// <summary>
    /// Reads the working option store, which may hold edits that are not written to disk yet.
    /// </summary>
    public string? GetWidgetOption(string widgetId, string key) => _optionStore.GetOption(widgetId, key);

    /// <summary>Formato estruturado do relógio; sem ele, é derivado do formato legado.</summary>
    public ClockOptions ClockOptions => _clockOptions ?? ClockOptions.FromLegacy(ClockFormat.Value);

    /// <summary>Formato legado, quando não há <see cref="ClockOptions"/> salvo.</summary>
    public string? LegacyClockFormat => _clockOptions is null ? ClockFormat.Value : null;

    /// <summary>
    /// Stored as given; unlike the weather, GitHub, AI usage and Google Analytics setters, no
    /// Normalize call is applied.
    /// </summary>
    public void SetClockOptions(ClockOptions value)
    {
        UpdateSetting(ref _clockOptions, value);
    }

    /// <summary>
    /// A default is returned when nothing is stored, but snapshots keep the field's null, so
    /// reading this does not store defaults.
    /// </summary>
    public WeatherOptions WeatherOptions => _weatherOptions ?? new WeatherOptions();

    public void SetWeatherOptions(WeatherOptions value)
    {
        // The normalized value is what SetProperty compares with the current one to decide whether
        // a save is scheduled.
        UpdateSetting(ref _weatherOptions, value.Normalize());
    }

    public GitHubOptions GitHubOptions => _gitHubOptions ?? new GitHubOptions();

    public void SetGitHubOptions(GitHubOptions value)
    {
        UpdateSetting(ref _gitHubOptions, value.Normalize());
    }

    public AiUsageOptions AiUsageOptions => _aiUsageOptions ?? new AiUsageOptions();
    public GoogleAnalyticsOptions GoogleAnalyticsOptions => _googleAnalyticsOptions ?? new GoogleAnalyticsOptions();

    public void SetGoogleAnalyticsOptions(GoogleAnalyticsOptions value)
    {
        UpdateSetting(ref _googleAnalyticsOptions, value.Normalize());
    }

    public void SetAiUsageOptions(AiUsageOptions value)
    {
        UpdateSetting(ref _aiUsageOptions, value.Normalize());
    }

    /// <summary>Grava uma opção de widget conhecida pelo <see cref="WidgetOptionCatalog"/>,
    /// ignorando valores iguais ao atual.</summary>
    public void SetWidgetOption(string widgetId, string key, string value)
    {
        // Keys unknown to the catalog for this widget are dropped without storing or saving.
        if (WidgetOptionCatalog.Find(widgetId, key) is null)
        {
            return;
        }

        var normalized = WidgetOptionCatalog.Normalize(widgetId, key, value);
        // The comparison uses the catalog-normalized form, so input that normalizes to the stored
        // value causes no save.
        if (string.Equals(GetWidgetOption(widgetId, key), normalized, StringComparison.Ordinal))
        {
            return;
        }

        _optionStore.SetOption(widgetId, key, value);
        // Option values are not bound properties, so no property change is raised here; the
        // snapshot and SettingsChanged carry the update.
        ApplyAndScheduleSave();
    }
    public ICommand MoveUpCommand => _moveUp;
    public ICommand MoveDownCommand => _moveDown;
    /// <summary>
    /// The caller supplies the time, and labels change only when this runs; the constructor calls
    /// it once with DateTime.Now.
    /// </summary>
    public void RefreshClockPreviews(DateTime now)
    {
        // Each option keeps its format pattern as the Value; only the rendered
        // example under it changes with the current time, so the list reads as
        // a menu of real formats instead of opaque codes.
        foreach (var option in ClockFormatOptions)
        {
            // DateTime.ToString(string) formats with the thread's current culture, so a day name
            // from "ddd" follows that culture. At 14:05:09, "HH:mm:ss" renders as "14:05:09".
            option.Label = now.ToString(option.Value);
        }
    }

    /// <summary>
    /// Replaces the in-memory state with settings read from elsewhere. Stopping the timer and
    /// dropping the pending snapshot keeps an older unsaved edit from overwriting them. The startup
    /// flag is kept from the current state, and the page and widget selection survive.
    /// </summary>
    public void Reload(JaltatecSettings settings)
    {
        _saveTimer.Stop();
        _pendingSave = null;
        var selectedId = SelectedWidget?.Id;
        var category = SelectedCategory;
        Load(settings.Clone(), StartupEnabled);
        SelectedCategory = category;
        // A null or vanished id matches nothing, so selection falls back to the first widget, or
        // to null when there are none.
        SelectedWidget = Widgets.FirstOrDefault(item => item.Id == selectedId) ?? Widgets.FirstOrDefault();
    }
    /// <summary>
    /// Only the schema version and LastSeenVersion survive, and startup is turned off. Load never
    /// saves, so the save is scheduled explicitly afterwards.
    /// </summary>
    public void RestoreDefaults()
    {
        Load(new JaltatecSettings { SchemaVersion = _schemaVersion, LastSeenVersion = _currentSettings.LastSeenVersion }, false);
        ApplyAndScheduleSave();
    }

    /// <summary>
    /// Restores only what the selected page edits and keeps everything else. License and About
    /// edit no settings, so they restore nothing.
    /// </summary>
    public void RestoreDefaultsForSelectedCategory()
    {
        // A fresh default object provides the reset values. The clone keeps _currentSettings
        // untouched until Load replaces it.
        var defaults = new JaltatecSettings();
        var settings = _currentSettings.Clone();
        var startupEnabled = StartupEnabled;
        switch (SelectedCategory.Id)
        {
            case "general":
                startupEnabled = defaults.Startup.Enabled;
                settings.Appearance.Language = defaults.Appearance.Language;
                break;
            case "appearance":
                settings.Appearance.Theme = defaults.Appearance.Theme;
                settings.Appearance.Material = defaults.Appearance.Material;
                break;
            case "bar":
                // The bar page also owns display selection, density and spacing, so all of them
                // reset together.
                settings.Bar = defaults.Bar;
                settings.Displays = defaults.Displays;
                settings.Appearance.Density = defaults.Appearance.Density;
                settings.Appearance.Spacing = defaults.Appearance.Spacing;
                break;
            case "widgets":
                // The developer switches belong to the Advanced page and the guide stays dismissed.
                defaults.Widgets.AllowScriptWidgets = settings.Widgets.AllowScriptWidgets;
                defaults.Widgets.AllowDeveloperWidgets = settings.Widgets.AllowDeveloperWidgets;
                defaults.Widgets.AllowFullTrustWidgets = settings.Widgets.AllowFullTrustWidgets;
                defaults.Widgets.GuideDismissed = settings.Widgets.GuideDismissed;
                // Replacing the whole Widgets block also resets areas, modules, order, per-widget
                // options and the weather, GitHub, AI usage and Google Analytics options.
                settings.Widgets = defaults.Widgets;
                // Tray icons and both clock formats are reset together with the widgets page.
                settings.TrayIcons = defaults.TrayIcons;
                settings.Appearance.ClockFormat = defaults.Appearance.ClockFormat;
                settings.Appearance.ClockOptions = defaults.Appearance.ClockOptions;
                break;
            case "notifications":
                settings.Notifications = defaults.Notifications;
                break;
            case "privacy":
                settings.Privacy = defaults.Privacy;
                break;
            case "advanced":
                settings.Widgets.AllowScriptWidgets = defaults.Widgets.AllowScriptWidgets;
                settings.Widgets.AllowDeveloperWidgets = defaults.Widgets.AllowDeveloperWidgets;
                settings.Widgets.AllowFullTrustWidgets = defaults.Widgets.AllowFullTrustWidgets;
                break;
            // License, about and any unknown page id return before Load, so nothing is reloaded or
            // saved.
            default:
                return;
        }

        Load(settings, startupEnabled);
        ApplyAndScheduleSave();
    }
    /// <summary>
    /// Also callable directly to write at once; stopping the timer keeps its callback from firing
    /// again for the same snapshot.
    /// </summary>
    public void FlushPendingSave()
    {
        _saveTimer.Stop();
        var settings = _pendingSave;
        if (settings is null)
        {
            return;
        }

        try
        {
            // On an exception, _pendingSave is kept so the next flush retries, and only a
            // localized message is surfaced through SaveError.
            _settingsService.Save(settings);
            _pendingSave = null;
            SaveError = string.Empty;
        }
        catch (Exception)
        {
            SaveError = Strings.Get("catalog.settings.saveError");
        }
    }
    /// <summary>
    /// Load runs with _loading set: setters store and notify, but nothing is saved and the
    /// collection handlers stay passive. It must leave Widgets, AddedWidgets, WidgetAreaGroups,
    /// Displays and the hub consistent with the given settings.
    /// </summary>
    private void Load(JaltatecSettings settings, bool startupEnabled)
    {
        // Normalize runs before the lookups below. Each Single there requires the stored value to
        // match exactly one option, and only Language tolerates a mismatch.
        settings.Normalize();
        _currentSettings = settings.Clone();
        _loading = true;
        try
        {
            _schemaVersion = settings.SchemaVersion;
            // The option store is deep-copied so edits never write into the settings object that
            // was passed in.
            _optionStore = new WidgetSettings { Options = CloneOptions(settings.Widgets.Options) };
            BarHeight = settings.Bar.Height;
            Spacing = settings.Appearance.Spacing;
            Theme = ThemeOptions.Single(option => option.Value == settings.Appearance.Theme);
            Language = LanguageOptions.FirstOrDefault(option => option.Value == settings.Appearance.Language) ?? LanguageOptions[0];
            Material = MaterialOptions.Single(option => option.Value == settings.Appearance.Material);
            Density = DensityOptions.Single(option => option.Value == settings.Appearance.Density);
            ClockFormat = ClockFormatOptions.Single(option => option.Value == settings.Appearance.ClockFormat);
            // These fields are assigned directly, bypassing UpdateSetting. Change notification for
            // them is not raised here.
            _clockOptions = settings.Appearance.ClockOptions;
            _weatherOptions = settings.Widgets.WeatherOptions?.Normalize();
            _gitHubOptions = settings.Widgets.GitHubOptions?.Normalize();
            _aiUsageOptions = settings.Widgets.AiUsageOptions?.Normalize();
            _googleAnalyticsOptions = settings.Widgets.GoogleAnalyticsOptions?.Normalize();
            _trayIcons = settings.TrayIcons;
            DisplayMode = DisplayModeOptions.Single(option => option.Value == settings.Displays.Mode);
            StartupEnabled = startupEnabled;
            UsageStatisticsEnabled = settings.Privacy.UsageStatistics;
            AllowScriptWidgets = settings.Widgets.AllowScriptWidgets;
            AllowDeveloperWidgets = settings.Widgets.AllowDeveloperWidgets;
            AllowFullTrustWidgets = settings.Widgets.AllowFullTrustWidgets;
            WidgetsGuideDismissed = settings.Widgets.GuideDismissed;
            LoadNotifications(settings);

            // As áreas ficam ordenadas pela posição na barra (Esquerda, Centro, Direita);
            // âncoras desconhecidas contam como Direita.
            _areas = [.. BarAreas.Materialize(settings.Widgets).OrderBy(area => WidgetSettings.TryParseRegion(area.Anchor, out var r) ? (int)r : (int)WidgetRegion.Right)];
            // Taken before the catalog filter below, so unknown ids remain in these lists for the
            // merge done on save.
            _loadedAreaItems = _areas.ToDictionary(area => area.Id, area => area.Items.ToList(), StringComparer.Ordinal);
            // Only entries the catalog cannot resolve are kept; known modules are rebuilt from
            // Widgets when saving.
            _missingModules = settings.Widgets.Modules
                .Where(entry => WidgetCatalog.Find(entry.Key) is null)
                .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
            // Only widgets found in the catalog are shown in the areas.
            foreach (var area in _areas)
            {
                area.Items = [.. area.Items.Where(id => WidgetCatalog.Find(id) is not null)];
            }
            var options = new List<SettingsOption>();
            // One option per area, labelled by FormatAreaLabel; widget items take their Region
            // from this list.
            options.AddRange(_areas.Select(area => new SettingsOption(area.Id, FormatAreaLabel(area))));
            AreaOptions = options;
            NotifyPropertyChanged(nameof(AreaOptions));
            // Maps widget id to area id. ToDictionary throws if the same id, ignoring case,
            // appears in two areas, so each widget must sit in at most one area.
            var areaOf = _areas.SelectMany(area => area.Items.Select(id => (id, area.Id))).ToDictionary(pair => pair.Item1, pair => pair.Item2, StringComparer.OrdinalIgnoreCase);
            _widgetOrder = [.. _areas.SelectMany(area => area.Items)];
            // Starting equal to _widgetOrder means the ReplaceItems below is not seen as a
            // reorder.
            _visibleWidgetOrder = _widgetOrder;
            // ReplaceItems raises Widgets.CollectionChanged for each item, but
            // OnWidgetOrderChanged only refreshes the move commands while _loading is set.
            ReplaceItems(Widgets, _widgetOrder.Select(id => CreateWidgetItem(id, settings.Widgets, areaOf[id])));
            SelectedWidget = Widgets.FirstOrDefault();
            // RebuildHub also syncs AddedWidgets and the area groups directly. The handlers those
            // changes trigger return early because of _loading or the sync flags.
            RebuildHub();
            var connectedIds = _availableDisplays.Select(display => display.StableId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Enabled ids with no connected display, compared ignoring case, are held aside so
            // saving keeps them.
            _disconnectedDisplayIds = settings.Displays.Enabled.Where(id => !connectedIds.Contains(id)).ToArray();
            var enabledIds = settings.Displays.Enabled.ToHashSet(StringComparer.OrdinalIgnoreCase);
            ReplaceItems(Displays, _availableDisplays.Select(display => CreateDisplayItem(display, enabledIds)));
        }
        finally
        {
            _loading = false;
        }
    }
    /// <summary>
    /// Any anchor other than "left" or "center" is labelled as right, matching how Load sorts
    /// unknown anchors.
    /// </summary>
    private static string AnchorLabel(string anchor) => anchor switch
    {
        "left" => Strings.Get("catalog.anchor.left"),
        "center" => Strings.Get("catalog.anchor.center"),
        _ => Strings.Get("catalog.anchor.right")
    };

    /// <summary>Label for an area chip: the user's name next to the position. Areas
    /// that kept the default name are shown by their position alone, so the common
    /// case stays uncluttered.</summary>
    private static string FormatAreaLabel(Jaltatec.Core.Models.BarArea area)
    {
        // Example: an area named "Work" anchored at center reads "Work · " followed by the
        // capitalized center label, while one named "centro" reads just the label.
        var position = Capitalize(AnchorLabel(area.Anchor));
        return string.IsNullOrWhiteSpace(area.Name) || IsDefaultAreaName(area.Name, area.Anchor)
            ? position
            : $"{area.Name} · {position}";
    }

    /// <summary>
    /// A name counts as default when, after trimming, it matches the current-language label or a
    /// fixed English, Portuguese or Spanish word for that anchor, ignoring case. For example, "
    /// Esquerda " on a left area is default.
    /// </summary>
    private static bool IsDefaultAreaName(string name, string anchor)
    {
        var value = name.Trim();
        return string.Equals(value, AnchorLabel(anchor), StringComparison.OrdinalIgnoreCase)
            || anchor switch
            {
                "left" => value.Equals("left", StringComparison.OrdinalIgnoreCase) || value.Equals("esquerda", StringComparison.OrdinalIgnoreCase) || value.Equals("izquierda", StringComparison.OrdinalIgnoreCase),
                "center" => value.Equals("center", StringComparison.OrdinalIgnoreCase) || value.Equals("centro", StringComparison.OrdinalIgnoreCase),
                _ => value.Equals("right", StringComparison.OrdinalIgnoreCase) || value.Equals("direita", StringComparison.OrdinalIgnoreCase) || value.Equals("derecha", StringComparison.OrdinalIgnoreCase)
            };
    }

    /// <summary>
    /// Only the first character is upper-cased, using Strings.Culture; null or empty input comes
    /// back unchanged.
    /// </summary>
    private static string Capitalize(string value) => string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0], Strings.Culture) + value[1..];
    /// <summary>
    /// An id the catalog does not know gets a placeholder that cannot be toggled. For known
    /// widgets, Single requires areaId to match exactly one AreaOptions value.
    /// </summary>
    private SettingsToggleItem CreateWidgetItem(string id, WidgetSettings settings, string areaId)
    {
        var widget = WidgetCatalog.Find(id);
        if (widget is null)
        {
            return new SettingsToggleItem(id, id, false, false);
        }

        var isPackage = WidgetCatalog.Packages.Any(package => string.Equals(package.Id, widget.Id, StringComparison.OrdinalIgnoreCase));
        return new SettingsToggleItem(widget.Id, widget.Name, settings.IsEnabled(widget.Id), true)
        {
            Description = widget.Summary,
            IsPackage = isPackage,
            RegionOptions = AreaOptions,
            Region = AreaOptions.Single(option => option.Value == areaId)
        };
    }
    /// <summary>
    /// The label has the form name (width×height @ dpi DPI), for example "name (1920×1080 @ 96
    /// DPI)". The StableId stands in for the name when DeviceName is blank.
    /// </summary>
    private static SettingsToggleItem CreateDisplayItem(DisplayInfo display, HashSet<string> enabledIds)
    {
        var name = string.IsNullOrWhiteSpace(display.DeviceName) ? display.StableId : display.DeviceName;
        var metadata = $"{name} ({display.Bounds.Width}×{display.Bounds.Height} @ {display.Dpi} DPI)";
        return new SettingsToggleItem(display.StableId, metadata, enabledIds.Contains(display.StableId), true);
    }
    /// <summary>
    /// Old items are unsubscribed first so discarded items can no longer schedule saves. Clear and
    /// each Add raise their own CollectionChanged.
    /// </summary>
    private void ReplaceItems(ObservableCollection<SettingsToggleItem> target, IEnumerable<SettingsToggleItem> items)
    {
        foreach (var previous in target)
        {
            previous.PropertyChanged -= OnToggleChanged;
        }
        target.Clear();
        foreach (var item in items)
        {
            item.PropertyChanged += OnToggleChanged;
            target.Add(item);
        }
    }

    /// <summary>
    /// Shared by widget and display items. Membership in Widgets tells them apart, and a change to
    /// any property of any subscribed item schedules a save.
    /// </summary>
    private void OnToggleChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is SettingsToggleItem item && Widgets.Contains(item))
        {
            if (args.PropertyName == nameof(SettingsToggleItem.Enabled))
            {
                OnWidgetEnabledChanged(item);
            }
            else if (args.PropertyName == nameof(SettingsToggleItem.Region))
            {
                // A region change moves the widget between area groups, and the saved Areas follow
                // from each item's Region.
                SyncWidgetAreaGroups();
            }
        }

        ApplyAndScheduleSave();
    }

    /// <summary>
    /// Fires for every change to Widgets, including each Clear and Add during ReplaceItems.
    /// </summary>
    private void OnWidgetOrderChanged()
    {
        NotifyMoveCommands();
        if (!_syncingAdded && !_loading)
        {
            SyncAddedWidgets();
        }

        // A count different from _visibleWidgetOrder marks a list mid-replacement, and only a
        // complete list with a changed sequence is saved as the new order.
        if (_loading || Widgets.Count != _visibleWidgetOrder.Length)
        {
            return;
        }

        var current = Widgets.Select(item => item.Id).ToArray();
        if (!current.SequenceEqual(_visibleWidgetOrder, StringComparer.OrdinalIgnoreCase))
        {
            _visibleWidgetOrder = current;
            _widgetOrder = current;
            ApplyAndScheduleSave();
        }
    }
    /// <summary>
    /// The index is taken in AddedWidgets, so disabled widgets are skipped over; a disabled or
    /// missing selection gives -1 and disables both commands.
    /// </summary>
    private bool CanMoveWidget(int offset)
    {
        var index = SelectedWidget is null ? -1 : AddedWidgets.IndexOf(SelectedWidget);
        return index >= 0 && index + offset >= 0 && index + offset < AddedWidgets.Count;
    }
    /// <summary>
    /// Example: Widgets [a, b(off), c] with AddedWidgets [a, c]. Moving c up picks a as the
    /// neighbour, and Widgets.Move(2, 0) gives [c, a, b], which then resyncs AddedWidgets to [c,
    /// a].
    /// </summary>
    private void MoveWidget(int offset)
    {
        var selected = SelectedWidget!;
        var other = AddedWidgets[AddedWidgets.IndexOf(selected) + offset];
        Widgets.Move(Widgets.IndexOf(selected), Widgets.IndexOf(other));
        SelectedWidget = selected;
    }
    private void NotifyMoveCommands()
    {
        _moveUp.RaiseCanExecuteChanged();
        _moveDown.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// The caller's member name becomes the property name, so a save is scheduled only when
    /// SetProperty reports a change.
    /// </summary>
    private void UpdateSetting<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (SetProperty(ref field, value, name))
        {
            ApplyAndScheduleSave();
        }
    }
    /// <summary>
    /// Values outside the given list, including null, are ignored without notification or save.
    /// </summary>
    private void UpdateOption(ref SettingsOption field, SettingsOption value, IReadOnlyList<SettingsOption> options, [CallerMemberName] string? name = null)
    {
        if (options.Contains(value))
        {
            UpdateSetting(ref field, value, name);
        }
    }
    /// <summary>
    /// Builds the complete snapshot from view-model state instead of patching _currentSettings. Any
    /// settings field not copied below is reset to its default on the first edit.
    /// </summary>
    private void ApplyAndScheduleSave()
    {
        if (_loading)
        {
            return;
        }

        // Set of enabled widget ids, ignoring case, used for the legacy flags and the modules map.
        var enabled = Widgets.Where(item => item.Enabled).Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var settings = new JaltatecSettings
        {
            SchemaVersion = _schemaVersion,
            LastSeenVersion = _currentSettings.LastSeenVersion,
            Bar = new BarSettings { Height = (int)BarHeight },
            Appearance = new()
            {
                Theme = Theme.Value,
                Language = Language.Value,
                Material = Material.Value,
                Density = Density.Value,
                Spacing = (int)Spacing,
                ClockFormat = ClockFormat.Value,
                ClockOptions = _clockOptions
            },
            Startup = new() { Enabled = StartupEnabled },
            Privacy = new() { UsageStatistics = UsageStatisticsEnabled },
            TrayIcons = _trayIcons,
            Notifications = _notifications.Clone(),
            Displays = new()
            {
                Mode = DisplayMode.Value,
                Enabled = Displays.Where(item => item.Enabled).Select(item => item.Id).Concat(_disconnectedDisplayIds).ToList()
            },
            Widgets = new WidgetSettings
            {
                WeatherOptions = _weatherOptions,
                GitHubOptions = _gitHubOptions,
                AiUsageOptions = _aiUsageOptions,
                GoogleAnalyticsOptions = _googleAnalyticsOptions,
                AllowScriptWidgets = AllowScriptWidgets,
                AllowDeveloperWidgets = AllowDeveloperWidgets,
                AllowFullTrustWidgets = AllowFullTrustWidgets,
                GuideDismissed = WidgetsGuideDismissed,
                ActiveApp = enabled.Contains("activeApp"),
                Battery = enabled.Contains("battery"),
                Clock = enabled.Contains("clock"),
                Media = enabled.Contains("media"),
                Network = enabled.Contains("network"),
                Volume = enabled.Contains("volume"),
                ControlCenter = enabled.Contains("controlCenter"),
                Areas = _areas.Select(area => new BarArea
                {
                    Id = area.Id,
                    Name = area.Name,
                    Anchor = area.Anchor,
                    Items = BarAreas.MergeMissing(_loadedAreaItems.GetValueOrDefault(area.Id) ?? [], [.. Widgets.Where(item => item.Region?.Value == area.Id).Select(item => item.Id)], id => WidgetCatalog.Find(id) is null)
                }).ToList(),
                Modules = new Dictionary<string, bool>(WidgetCatalog.Modules.Select(widget => KeyValuePair.Create(widget.Id, enabled.Contains(widget.Id))).Concat(_missingModules.Where(entry => WidgetCatalog.Find(entry.Key) is null)), StringComparer.OrdinalIgnoreCase),
                Order = [.. _widgetOrder],
                Options = CloneOptions(_optionStore.Options)
            }
        };
        // The snapshot becomes current and pending together. Re-arming the timer starts the write
        // delay again, and listeners get the snapshot before it is on disk.
        settings.Normalize();
        _currentSettings = settings;
        _pendingSave = settings;
        _saveTimer.Restart(SaveDelay, FlushPendingSave);
        SettingsChanged?.Invoke(settings);
        // Paused features depend on the new settings, so bindings must re-read them.
        NotifyPropertyChanged(nameof(PausedFeatures));
    }

    /// <summary>
    /// A two-level copy with case-insensitive keys at both levels. A null map or a null inner map
    /// becomes empty.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> CloneOptions(Dictionary<string, Dictionary<string, string>> options) =>
        new((options ?? []).Select(entry => KeyValuePair.Create(entry.Key, new Dictionary<string, string>(entry.Value ?? [], StringComparer.OrdinalIgnoreCase))), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// NaN and infinities return the fallback. Otherwise Math.Round uses round-half-to-even before
    /// clamping, so 95.5 becomes 96 and 24.5 becomes 24.
    /// </summary>
    private static double NormalizeNumber(double value, int fallback, int min, int max)
    {
        if (!double.IsFinite(value))
        {
            return fallback;
        }

        return Math.Clamp(Math.Round(value), min, max);
    }

    /// <summary>
    /// These setters compare with the current value, write into _notifications, raise the change
    /// under the caller's name and schedule a save.
    /// </summary>
    public bool NotificationsEnabled { get => _notifications.Enabled; set => SetNotification(_notifications.Enabled, value, v => _notifications.Enabled = v); }
    public bool NotificationsDoNotDisturb { get => _notifications.DoNotDisturb; set => SetNotification(_notifications.DoNotDisturb, value, v => _notifications.DoNotDisturb = v); }
    public bool NotificationsAllowHighPriority { get => _notifications.AllowHighPriority; set => SetNotification(_notifications.AllowHighPriority, value, v => _notifications.AllowHighPriority = v); }
    public bool NotificationsSound { get => _notifications.Sound; set => SetNotification(_notifications.Sound, value, v => _notifications.Sound = v); }
    /// <summary>
    /// The range is 2 to 60 seconds with fallback 6. For example, 6.4 rounds to 6, which equals a
    /// stored 6, so nothing is saved.
    /// </summary>
    public double NotificationDurationSeconds { get => _notifications.DurationSeconds; set => SetNotification(_notifications.DurationSeconds, NormalizeNumber(value, 6, 2, 60), v => _notifications.DurationSeconds = (int)v); }
    /// <summary>
    /// The range is 1 to 5 with fallback 3; 7 becomes 5.
    /// </summary>
    public double NotificationMaxVisible { get => _notifications.MaxVisible; set => SetNotification(_notifications.MaxVisible, NormalizeNumber(value, 3, 1, 5), v => _notifications.MaxVisible = (int)v); }
    /// <summary>
    /// Values not in NotificationPositionOptions are ignored. The stored string is updated only
    /// after SetProperty reports a change.
    /// </summary>
    public SettingsOption NotificationPosition
    {
        get => _notificationPosition;
        set
        {
            if (!NotificationPositionOptions.Contains(value) || !SetProperty(ref _notificationPosition, value))
            {
                return;
            }

            _notifications.Position = value.Value;
            ApplyAndScheduleSave();
        }
    }

    /// <summary>
    /// The equality test runs before apply, so an unchanged value neither writes nor notifies.
    /// </summary>
    private void SetNotification<T>(T current, T value, Action<T> apply, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(current, value))
        {
            return;
        }

        apply(value);
        NotifyPropertyChanged(name);
        ApplyAndScheduleSave();
    }

    /// <summary>
    /// The fields are assigned directly, so each notification property is announced by hand. Single
    /// requires the stored Position to match one option.
    /// </summary>
    private void LoadNotifications(JaltatecSettings settings)
    {
        _notifications = settings.Notifications.Clone();
        _notificationPosition = NotificationPositionOptions.Single(option => option.Value == _notifications.Position);
        foreach (var name in new[] { nameof(NotificationsEnabled), nameof(NotificationsDoNotDisturb), nameof(NotificationsAllowHighPriority), nameof(NotificationsSound), nameof(NotificationDurationSeconds), nameof(NotificationMaxVisible), nameof(NotificationPosition) })
        {
            NotifyPropertyChanged(name);
        }

        // Source order: the app itself first, then each catalog package, then leftover ids.
        var sources = new List<NotificationSourceItem>
        {
            CreateNotificationSource("jaltatec", Strings.Get("catalog.notifications.sourceJaltatec"))
        };
        foreach (var package in WidgetCatalog.Packages)
        {
            sources.Add(CreateNotificationSource(package.Id, package.Name));
        }

        // Ids that appear only in the disabled or muted lists still get a row, labelled by their
        // id, so they can be switched back on.
        foreach (var id in _notifications.DisabledSources.Concat(_notifications.SoundMutedSources))
        {
            if (!sources.Any(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                sources.Add(CreateNotificationSource(id, id));
            }
        }

        NotificationSources.Clear();
        foreach (var source in sources)
        {
            NotificationSources.Add(source);
        }
    }

    /// <summary>
    /// Each item reports its edits back through OnNotificationSourceChanged.
    /// </summary>
    private NotificationSourceItem CreateNotificationSource(string id, string name) => new(
        id,
        name,
        _notifications.IsSourceEnabled(id),
        _notifications.IsSourceSoundEnabled(id),
        OnNotificationSourceChanged);

    /// <summary>
    /// Both flags are written on every callback, whichever one changed.
    /// </summary>
    private void OnNotificationSourceChanged(NotificationSourceItem item)
    {
        _notifications.SetSourceEnabled(item.Id, item.Enabled);
        _notifications.SetSourceSoundEnabled(item.Id, item.SoundEnabled);
        ApplyAndScheduleSave();
    }

    /// <summary>
    /// Execute checks canExecute again, so a stale enabled button cannot move past either end.
    /// </summary>
    private sealed class SettingsCommand(Action execute, Func<bool> canExecute) : ICommand
    {
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => canExecute();
        public void Execute(object? parameter) { if (canExecute()) execute(); }
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
    public bool HasUnavailableHubWidgets => _hubAll.Any(item => !item.IsAvailable);
    /// <summary>
    /// Null becomes empty, and the hub filter refreshes only when the text actually changes.
    /// </summary>
    public string HubSearchText { get => _hubSearchText; set { if (SetProperty(ref _hubSearchText, value ?? string.Empty)) RefreshHubFilter(); } }
    public string SelectedHubCategory => _selectedHubCategory;
    public int AddedWidgetCount => AddedWidgets.Count;
    public int HubTotalCount => _hubAll.Count;
    /// <summary>
    /// An id not present in HubCategories falls back to "all" instead of showing an empty list.
    /// </summary>
    public void SelectHubCategory(string id)
    {
        if (HubCategories.All(category => category.Id != id))
        {
            id = "all";
        }

        if (SetProperty(ref _selectedHubCategory, id))
        {
            RefreshHubFilter();
        }
    }
    /// <summary>
    /// Adding or removing only flips Enabled on the existing item; position and area come from that
    /// item.
    /// </summary>
    public void AddWidgetFromHub(string id) => SetWidgetEnabled(id, true);
    public void RemoveWidgetFromHub(string id) => SetWidgetEnabled(id, false);
    /// <summary>
    /// The area id is matched ordinally against the item's own options, and an unknown id is
    /// ignored. Setting Region runs OnToggleChanged, which regroups and saves.
    /// </summary>
    public void MoveWidgetToArea(SettingsToggleItem item, string areaId)
    {
        if (item.RegionOptions?.FirstOrDefault(o => string.Equals(o.Value, areaId, StringComparison.Ordinal)) is { } option)
        {
            item.Region = option;
        }
    }
    /// <summary>
    /// Availability is read from the catalog only when the hub is rebuilt.
    /// </summary>
    public void RefreshWidgetAvailability()
    {
        RebuildHub();
    }
    /// <summary>
    /// Ids not present in Widgets are ignored. A widget the catalog does not know passes the
    /// availability check but is never in Widgets.
    /// </summary>
    private void SetWidgetEnabled(string id, bool enabled)
    {
        if (enabled && WidgetCatalog.Find(id)?.IsAvailable == false)
        {
            // An unavailable widget stays listed but cannot be turned on.
            return;
        }

        var item = Widgets.FirstOrDefault(widget => string.Equals(widget.Id, id, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
        {
            item.Enabled = enabled;
        }
    }
    /// <summary>
    /// Attached in the constructor before Load, so reorders the user makes in AddedWidgets are
    /// written back to Widgets.
    /// </summary>
    private void InitializeHub()
    {
        AddedWidgets.CollectionChanged += OnAddedWidgetsChanged;
    }
    /// <summary>
    /// Only toggleable items with a catalog entry enter the hub. Categories the catalog does not
    /// list as known are filed under "utilities".
    /// </summary>
    private void RebuildHub()
    {
        _hubAll.Clear();
        foreach (var item in Widgets.Where(item => item.CanToggle))
        {
            var descriptor = WidgetCatalog.Find(item.Id);
            if (descriptor is not null)
            {
                var category = WidgetCategories.IsKnown(descriptor.Category) ? descriptor.Category : "utilities";
                var isPackage = WidgetCatalog.Packages.Any(package => string.Equals(package.Id, item.Id, StringComparison.OrdinalIgnoreCase));
                _hubAll.Add(new WidgetHubItem(item.Id, descriptor.Name, descriptor.Summary, category)
                {
                    IsAdded = item.Enabled,
                    IsAvailable = descriptor.IsAvailable,
                    IsPackage = isPackage
                });
            }
        }

        // Sorted by display name with the current culture, ignoring case.
        _hubAll.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        var present = _hubAll.Select(item => item.Category).ToHashSet(StringComparer.Ordinal);
        HubCategories.Clear();
        // "all" comes first, followed by known categories that have at least one widget, in
        // WidgetCategories.Ids order.
        HubCategories.Add(new WidgetHubCategory("all"));
        foreach (var id in WidgetCategories.Ids.Where(present.Contains))
        {
            HubCategories.Add(new WidgetHubCategory(id));
        }

        // If the selected category no longer has widgets, the selection falls back to "all".
        if (HubCategories.All(category => category.Id != _selectedHubCategory))
        {
            _selectedHubCategory = "all";
            NotifyPropertyChanged(nameof(SelectedHubCategory));
        }

        NotifyPropertyChanged(nameof(HubTotalCount));
        NotifyPropertyChanged(nameof(HasUnavailableHubWidgets));
        RefreshHubFilter();
        SyncAddedWidgets();
        SyncWidgetAreaGroups();
    }
    /// <summary>
    /// Counts reflect the search alone, not the selected category. If a search matches five widgets
    /// and two are in one category, "all" shows 5 and that category shows 2.
    /// </summary>
    private void RefreshHubFilter()
    {
        var searched = _hubAll.Where(MatchesSearch).ToList();
        foreach (var category in HubCategories)
        {
            category.Count = category.Id == "all" ? searched.Count : searched.Count(item => item.Category == category.Id);
            category.IsSelected = category.Id == _selectedHubCategory;
        }

        var visible = searched.Where(item => _selectedHubCategory == "all" || item.Category == _selectedHubCategory).ToList();
        // HubItems is rebuilt only when the visible sequence changes, which avoids resetting the
        // list on every keystroke.
        if (!visible.SequenceEqual(HubItems))
        {
            HubItems.Clear();
            foreach (var item in visible)
            {
                HubItems.Add(item);
            }
        }
    }
    /// <summary>
    /// Matching ignores case and diacritics, so "cafe" finds "Café", and the search looks at name,
    /// summary and category name.
    /// </summary>
    private bool MatchesSearch(WidgetHubItem item)
    {
        var query = _hubSearchText.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        var compare = CultureInfo.InvariantCulture.CompareInfo;
        const CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        return compare.IndexOf(item.Name, query, options) >= 0
            || compare.IndexOf(item.Summary, query, options) >= 0
            || compare.IndexOf(item.CategoryName, query, options) >= 0;
    }
    /// <summary>
    /// Keeps the hub's added flag in step with the widget toggle before refreshing the added list.
    /// </summary>
    private void OnWidgetEnabledChanged(SettingsToggleItem item)
    {
        var hub = _hubAll.FirstOrDefault(hub => string.Equals(hub.Id, item.Id, StringComparison.OrdinalIgnoreCase));
        if (hub is not null)
        {
            hub.IsAdded = item.Enabled;
        }

        SyncAddedWidgets();
    }
    /// <summary>
    /// Updates AddedWidgets in place so existing items keep their identity. For example, [a, b, c]
    /// against enabled [c, a] removes b, then moves c to the front.
    /// </summary>
    private void SyncAddedWidgets()
    {
        var added = Widgets.Where(item => item.Enabled).ToList();
        if (added.SequenceEqual(AddedWidgets))
        {
            return;
        }

        _syncingAdded = true;
        try
        {
            // Removals run from the end so the remaining indices stay valid.
            for (var index = AddedWidgets.Count - 1; index >= 0; index--)
            {
                if (!added.Contains(AddedWidgets[index]))
                {
                    AddedWidgets.RemoveAt(index);
                }
            }

            for (var index = 0; index < added.Count; index++)
            {
                var existing = AddedWidgets.IndexOf(added[index]);
                if (existing < 0)
                {
                    AddedWidgets.Insert(index, added[index]);
                }
                else if (existing != index)
                {
                    AddedWidgets.Move(existing, index);
                }
            }
        }
        finally
        {
            _syncingAdded = false;
        }

        NotifyPropertyChanged(nameof(AddedWidgetCount));
        // Enabling or disabling a widget changes which area groups have items.
        SyncWidgetAreaGroups();
    }
    /// <summary>
    /// Builds one group per area that has at least one enabled widget, in _areas order, and leaves
    /// out empty areas.
    /// </summary>
    private void SyncWidgetAreaGroups()
    {
        if (_syncingAreas)
        {
            return;
        }

        _syncingAreas = true;
        try
        {
            var target = new List<(BarArea Area, List<SettingsToggleItem> Items)>();
            foreach (var area in _areas)
            {
                var items = Widgets.Where(item => item.Enabled && item.Region?.Value == area.Id).ToList();
                if (items.Count > 0)
                {
                    target.Add((area, items));
                }
            }

            var presentAreaIds = target.Select(entry => entry.Area.Id).ToHashSet(StringComparer.Ordinal);
            for (var index = WidgetAreaGroups.Count - 1; index >= 0; index--)
            {
                if (!presentAreaIds.Contains(WidgetAreaGroups[index].Id))
                {
                    WidgetAreaGroups.RemoveAt(index);
                }
            }

            for (var position = 0; position < target.Count; position++)
            {
                var (area, items) = target[position];
                var existing = -1;
                for (var index = 0; index < WidgetAreaGroups.Count; index++)
                {
                    if (WidgetAreaGroups[index].Id == area.Id)
                    {
                        existing = index;
                        break;
                    }
                }

                WidgetAreaGroup group;
                var title = FormatAreaLabel(area);
                // A group whose label no longer matches is replaced with a new group rather than
                // updated.
                if (existing < 0 || WidgetAreaGroups[existing].Title != title)
                {
                    if (existing >= 0)
                    {
                        WidgetAreaGroups.RemoveAt(existing);
                    }

                    group = new WidgetAreaGroup(area.Id, title, area.Anchor);
                    // The handler captures this group, so a later drag within it is written back
                    // to Widgets.
                    group.Items.CollectionChanged += (_, _) => OnAreaGroupItemsChanged(group);
                    WidgetAreaGroups.Insert(position, group);
                }
                else
                {
                    group = WidgetAreaGroups[existing];
                    if (existing != position)
                    {
                        WidgetAreaGroups.Move(existing, position);
                    }
                }

                SyncCollection(group.Items, items);
            }
        }
        finally
        {
            _syncingAreas = false;
        }

    }

    /// <summary>
    /// Makes the collection match target in place: removals from the end first, then inserts or
    /// moves front to back.
    /// </summary>
    private static void SyncCollection(ObservableCollection<SettingsToggleItem> collection, IReadOnlyList<SettingsToggleItem> target)
    {
        for (var index = collection.Count - 1; index >= 0; index--)
        {
            if (!target.Contains(collection[index]))
            {
                collection.RemoveAt(index);
            }
        }

        for (var index = 0; index < target.Count; index++)
        {
            var existing = collection.IndexOf(target[index]);
            if (existing < 0)
            {
                collection.Insert(index, target[index]);
            }
            else if (existing != index)
            {
                collection.Move(existing, index);
            }
        }
    }

    /// <summary>
    /// Writes a reorder made inside one area group back into Widgets.
    /// </summary>
    private void OnAreaGroupItemsChanged(WidgetAreaGroup group)
    {
        if (_syncingAreas || _syncingAdded || _loading)
        {
            return;
        }

        var current = Widgets
            .Where(item => item.Enabled && item.Region?.Value == group.Id)
            .ToList();
        // Acts only when the group holds exactly this area's enabled widgets in a new order.
        // Intermediate states of a drag, such as the removal half of a move, leave a different
        // count and are skipped.
        if (group.Items.Count != current.Count || !current.All(group.Items.Contains) || current.SequenceEqual(group.Items))
        {
            return;
        }

        // Example: Widgets [a(L), x(R), b(L)] with group L reordered to [b, a] gives [b, x, a].
        // Other areas' widgets and disabled ones keep their slots.
        var updated = new List<SettingsToggleItem>(Widgets.Count);
        var position = 0;
        foreach (var item in Widgets)
        {
            updated.Add(item.Enabled && item.Region?.Value == group.Id ? group.Items[position++] : item);
        }

        // The flag makes the nested SyncWidgetAreaGroups call return early, while each move still
        // runs OnWidgetOrderChanged, which saves the new order.
        _syncingAreas = true;
        try
        {
            for (var index = 0; index < updated.Count; index++)
            {
                var existing = Widgets.IndexOf(updated[index]);
                if (existing != index)
                {
                    Widgets.Move(existing, index);
                }
            }
        }
        finally
        {
            _syncingAreas = false;
        }

        SyncAddedWidgets();
    }

    /// <summary>
    /// Writes a reorder of AddedWidgets back into Widgets, leaving disabled widgets in their slots.
    /// </summary>
    private void OnAddedWidgetsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (_syncingAdded || _loading)
        {
            return;
        }

        var expected = Widgets.Where(item => item.Enabled).ToList();
        // Acts only when AddedWidgets holds exactly the enabled widgets in a new order; partial
        // states during a drag are skipped.
        if (AddedWidgets.Count != expected.Count || !expected.All(AddedWidgets.Contains) || expected.SequenceEqual(AddedWidgets))
        {
            return;
        }

        // Example: Widgets [a, b(off), c] with AddedWidgets reordered to [c, a] gives [c, b, a].
        var updated = new List<SettingsToggleItem>(Widgets.Count);
        var position = 0;
        foreach (var item in Widgets)
        {
            updated.Add(item.Enabled ? AddedWidgets[position++] : item);
        }

        _syncingAdded = true;
        try
        {
            for (var index = 0; index < updated.Count; index++)
            {
                var existing = Widgets.IndexOf(updated[index]);
                if (existing != index)
                {
                    Widgets.Move(existing, index);
                }
            }
        }
        finally
        {
            _syncingAdded = false;
        }

        // Regrouping runs after the flag is cleared, so area groups show the new order.
        SyncWidgetAreaGroups();
    }
}
