/*
 * Hosts the settings UI on top of a SettingsViewModel. The constructor wires the view model, clock
 * service and logger, applies window chrome and appearance, and subscribes to theme, settings,
 * property and close events. Widget rows and hub cards that are tapped go through
 * ConfigurableVisibility, then ShowWidgetConfiguration, which hides the widget list and shows a
 * configuration page built fresh for that id. HideWidgetConfiguration reverses that swap and stops
 * the clock preview timer the clock page uses. Static helpers feed bindings with visibilities,
 * localized labels, icon names and subtitles.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.Clock;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Jaltatec.Widgets.Runtime;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace Jaltatec_App
{
    public sealed partial class SettingsWindow : Window, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Language value read once in the constructor; being readonly, it keeps that startup value
        /// for the window's lifetime.
        /// </summary>
        private readonly string _initialLanguage;

        private readonly IClockService _clock;
        private readonly ILogger _logger;

        // Live preview timer for the clock options page; it is stopped as
        // soon as the widget configuration page is hidden.
        private readonly DispatcherQueueTimer _clockPreviewTimer;

        /// <summary>
        /// Null until a category transition has been created.
        /// </summary>
        private Storyboard? _categoryTransition;
        private string _theme;
        private string _material;
        /// <summary>
        /// Seeded in the constructor from the selected category, so the view model must already
        /// have a non-null SelectedCategory or construction throws.
        /// </summary>
        private string _lastCategoryId;

        private bool _hasActiveSearchFilter;

        // ---------- Win32 P/Invokes ----------

        private const int SwShow = 5;
        private const int SwRestore = 9;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpShowWindow = 0x0040;
        private bool _marketplaceInstallRunning;

        /// <summary>
        /// Native window helpers from user32 and kernel32, declared with nint handles so they work
        /// on both 32-bit and 64-bit processes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hwnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            nint hwnd,
            nint hwndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            uint flags);
        public SettingsWindow(
            SettingsViewModel viewModel,
            IClockService clock,
            ILogger logger)
        {
            // ViewModel is assigned before InitializeComponent, so it is already set when the XAML
            // content is created.
            ViewModel = viewModel;
            _clock = clock;
            _logger = logger;
            _lastCategoryId = viewModel.SelectedCategory.Id;
            InitializeComponent();

            // The title comes from the localization table rather than a fixed string.
            Title = L.T("settings.windowTitle");
            ConfigureWindowChrome();
            ApplyWindowAppearance(ViewModel.Theme.Value, ViewModel.Material.Value);
            RootGrid.ActualThemeChanged += OnRootActualThemeChanged;
            // The timer comes from this window's DispatcherQueue, so its ticks run on the UI
            // thread. It is only created here, not started.
            _clockPreviewTimer = DispatcherQueue.CreateTimer();
            _clockPreviewTimer.Tick += OnClockPreviewTick;
            ViewModel.SettingsChanged += OnSettingsChanged;
            // Captured only after SettingsChanged is subscribed, but before PropertyChanged is, so
            // it reflects the language as the window opened.
            _initialLanguage = ViewModel.Language.Value;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            Closed += OnClosed;
            // Runs last, once every field and subscription above is in place.
            RefreshLicensePanel();
        }

        public SettingsViewModel ViewModel { get; }

        public event Action? EditBarRequested;

        private void EditOnBarButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            EditBarRequested?.Invoke();
        }

        // Builds native widget options pages. Returns null for ids without a page.
        public Func<string, FrameworkElement?>? WidgetConfigurationFactory { get; set; }

        public Func<WidgetRevocationList>? WidgetRevocationsProvider { get; set; }

        // Widget whose configuration page is currently shown (null = hub).
        public string? ConfiguredWidgetId { get; private set; }

        /// <summary>
        /// The package lookup ignores case, but HasConfiguration matches built-in ids exactly. For
        /// example, "weather" with no matching package still returns Visible through the literal
        /// list, while "Weather" relies on WidgetOptionCatalog.HasOptions or a package match.
        /// </summary>
        public static Visibility ConfigurableVisibility(string id) =>
            HasConfiguration(
                    id,
                    WidgetCatalog.Packages.Any(package =>
                        string.Equals(package.Id, id, StringComparison.OrdinalIgnoreCase)))
                ? Visibility.Visible
                : Visibility.Collapsed;

        // Packages always expose the options surface. Built-ins keep theirs.
        internal static bool HasConfiguration(string id, bool isPackage)
        {
            // Three sources can qualify an id: it is a package, it is one of five named built-ins,
            // or the option catalog lists options for it.
            return isPackage ||
                id is "clock" or "weather" or "github" or "aiUsage" or "googleAnalytics" ||
                    WidgetOptionCatalog.HasOptions(id);
        }

        public static string ConfigureLabel(string label) =>
            L.F("settings.widgets.configureLabel", label);

        // Builds a widget's options pane FRESH on every request (never a
        // shared/cached instance). The clock uses its dedicated pane;
        // everything else goes through the factory, with the generic
        // options panel as a last resort so a page always appears.
        public void ShowWidgetConfiguration(string id)
        {
            try
            {
                // The clock branch never yields null. For other ids, a null from the factory, or a
                // missing factory, falls through to the native options panel. Content ends up null
                // only if that panel also returns null.
                var content = id == "clock"
                    ? new ClockOptionsPanel(ViewModel, UpdateClockPreviewTimer)
                    : WidgetConfigurationFactory?.Invoke(id)
                        ?? NativeWidgetOptionsPanel.Create(id, ViewModel);
                if (content is null)
                {
                    // Nothing to show, so the hub list is restored instead of leaving an empty
                    // page.
                    HideWidgetConfiguration();
                    return;
                }

                // Opening a configuration page from elsewhere first switches to the widgets
                // category so the page is visible. If no such category exists, the current one
                // stays.
                var category = ViewModel.Categories.FirstOrDefault(
                    category => category.Id == "widgets");
                if (category is not null && ViewModel.SelectedCategory != category)
                {
                    ViewModel.SelectedCategory = category;
                }

                // The id and the presenter content are set before UpdateClockPreviewTimer runs, so
                // the timer update happens with this page already in place.
                ConfiguredWidgetId = id;
                WidgetConfigBreadcrumbTitle.Text =
                    WidgetCatalog.Find(id)?.Name ?? id;
                WidgetConfigPresenter.Content = content;
                UpdateClockPreviewTimer();
                WidgetsListContent.Visibility = Visibility.Collapsed;
                WidgetConfigPage.Visibility = Visibility.Visible;
                // Jumps to the top without animation, so a page opened from deep in the list
                // starts at its header.
                ContentScrollViewer.ChangeView(null, 0, null, true);
            }
            catch (Exception exception)
            {
                // A broken options page must never crash the app: fall back to
                // the widget hub and keep the failure diagnosable.
                _logger.Error(
                    $"Could not open the configuration of widget {id}.",
                    exception);
                // Any exception from building or showing the page, including from the factory,
                // ends here and leaves the hub visible.
                HideWidgetConfiguration();
            }
        }

        public void HideWidgetConfiguration()
        {
            ConfiguredWidgetId = null;
            // Dropping the content means the next ShowWidgetConfiguration always builds a new
            // pane.
            WidgetConfigPresenter.Content = null;
            // Stopped on every hide, whichever widget was shown, so the clock preview never ticks
            // behind the hub.
            _clockPreviewTimer.Stop();
            WidgetConfigPage.Visibility = Visibility.Collapsed;
            WidgetsListContent.Visibility = Visibility.Visible;
        }

        private void WidgetRow_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Rows without a string Tag, or whose widget has no options surface, ignore taps.
            if (sender is not FrameworkElement row ||
                row.Tag is not string id ||
                ConfigurableVisibility(id) != Visibility.Visible)
            {
                return;
            }

            // Toggles and combos inside the row keep their own input.
            for (DependencyObject? parent = e.OriginalSource as DependencyObject;
                parent is not null && parent != row;
                parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is ComboBox or ToggleSwitch or ButtonBase)
                {
                    return;
                }
            }

            // Marked handled only when a configuration page actually opens.
            e.Handled = true;
            ShowWidgetConfiguration(id);
        }

        // x:Bind function for widget-counted tab headers ("Mis widgets · 5"):
        // simple bindings cannot concatenate, and a manual Text assignment
        // would stop reflecting rebuilds of the hub.
        private string TabLabel(string key, int count) => $"{L.T(key)} · {count}";

        public static Visibility VisibleIf(bool value) =>
            value ? Visibility.Visible : Visibility.Collapsed;

        public static Visibility CollapsedIf(bool value) =>
            value ? Visibility.Collapsed : Visibility.Visible;

        public static string HubAddLabel(string name) =>
            L.F("settings.widgets.hub.addLabel", name);

        public static string HubRemoveLabel(string name) =>
            L.F("settings.widgets.hub.removeLabel", name);

        private void WidgetsTabBar_SelectionChanged(
            SelectorBar sender,
            SelectorBarSelectionChangedEventArgs args)
        {
            // One flag drives all five controls. Explore shows its panel and the zip import
            // button, while the other tab shows my widgets, the edit-on-bar button and the add
            // button.
            var explore = sender.SelectedItem == ExploreWidgetsTab;
            ExploreWidgetsPanel.Visibility =
                explore ? Visibility.Visible : Visibility.Collapsed;
            MyWidgetsPanel.Visibility =
                explore ? Visibility.Collapsed : Visibility.Visible;
            EditOnBarButton.Visibility =
                explore ? Visibility.Collapsed : Visibility.Visible;
            ImportWidgetZipButton.Visibility =
                explore ? Visibility.Visible : Visibility.Collapsed;
            AddWidgetButton.Visibility =
                explore ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DismissWidgetsGuide_Click(
            object sender,
            RoutedEventArgs e)
        {
            ViewModel.WidgetsGuideDismissed = true;
        }

        private void ExploreWidgets_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Selecting the tab raises WidgetsTabBar_SelectionChanged, which swaps the panels
            // before the search box takes focus.
            ExploreWidgetsTab.IsSelected = true;
            HubSearchBox.Focus(FocusState.Programmatic);
        }

        // "Advanced settings" entry of the guide banner: jump to the
        // Advanced category.
        private void OpenAdvancedCategory_Click(
            object sender,
            RoutedEventArgs e)
        {
            var advanced = ViewModel.Categories.FirstOrDefault(
                category => category.Id == "advanced");
            // Does nothing when no category has the id "advanced".
            if (advanced is not null)
            {
                ViewModel.SelectedCategory = advanced;
            }
        }

        private void RemoveWidgetRow_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string id })
            {
                ViewModel.RemoveWidgetFromHub(id);
            }
        }

        private void WidgetRowMenuButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button ||
                button.DataContext is not SettingsToggleItem item)
            {
                return;
            }

            // The row becomes the selected widget before its menu is built, so the menu opens for
            // the same item the view model holds.
            ViewModel.SelectedWidget = item;
            var flyout = new MenuFlyout();
            PopulateWidgetMenuFlyout(flyout, item, button.ActualTheme);
            flyout.ShowAt(button);
        }

        private void AreaWidgetsListView_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (sender is ListView { SelectedItem: SettingsToggleItem item })
            {
                ViewModel.SelectedWidget = item;
            }
        }

        private void HubChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton { Tag: string id } chip)
            {
                ViewModel.SelectHubCategory(id);
                // Re-syncs the chip with the view model, overriding the toggle's own click flip.
                // If no hub category has this id, the chip ends up unchecked.
                chip.IsChecked = ViewModel.HubCategories
                    .FirstOrDefault(category => category.Id == id)?.IsSelected == true;
            }
        }

        private void HubAdd_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string id })
            {
                ViewModel.AddWidgetFromHub(id);
            }
        }

        private void HubRemove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string id })
            {
                ViewModel.RemoveWidgetFromHub(id);
            }
        }

        private void HubCard_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Unlike WidgetRow_Tapped, only button ancestors block the tap here, and the event is
            // never marked handled.
            if (sender is not FrameworkElement { Tag: string id } ||
                IsInsideButton(e.OriginalSource as DependencyObject, sender as DependencyObject))
            {
                return;
            }

            if (ConfigurableVisibility(id) == Visibility.Visible)
            {
                ShowWidgetConfiguration(id);
            }
        }

        /// <summary>
        /// Returns true on the first ButtonBase between element and stop. A null stop walks up to
        /// the root of the visual tree.
        /// </summary>
        private static bool IsInsideButton(DependencyObject? element, DependencyObject? stop)
        {
            for (; element is not null && element != stop;
                element = VisualTreeHelper.GetParent(element))
            {
                if (element is ButtonBase)
                {
                    return true;
                }
            }
            return false;
        }

        private void WidgetConfigBack_Click(
            object sender,
            RoutedEventArgs e)
        {
            HideWidgetConfiguration();
        }

        /// <summary>
        /// Lower-casing makes the match case-insensitive, so "NetworkTraffic" maps to
        /// ArrowDataTransferVerticalIcon. A null id throws. "cpu" and "aiusage" share CpuIcon, and
        /// unknown ids get the dashboard icon.
        /// </summary>
        public static string GetWidGetIcon(string id) =>
            id.ToLowerInvariant() switch
            {
                "activeapp" => "AppWindowIcon",
                "clock" => "Clock01Icon",
                "battery" => "BatteryFullIcon",
                "network" => "Wifi01Icon",
                "volume" => "VolumeHighIcon",
                "media" => "MusicNote01Icon",
                "privacy" => "Mic01Icon",
                "cpu" => "CpuIcon",
                "memory" => "RamMemoryIcon",
                "networktraffic" => "ArrowDataTransferVerticalIcon",
                "disk" => "HardDriveIcon",
                "uptime" => "Timer02Icon",
                "weather" => "Sun03Icon",
                "github" => "GithubIcon",
                "aiusage" => "CpuIcon",
                "googleanalytics" => "ChartLineData01Icon",
                "gpu" => "GpuIcon",
                "bluetooth" => "BluetoothIcon",
                "keyboard" => "KeyboardIcon",
                "focus" => "Moon02Icon",
                "breakreminder" => "Coffee01Icon",
                "controlcenter" => "SlidersHorizontalIcon",
                "systemtray" => "LayoutTopIcon",
                _ => "DashboardSquare01Icon"
            };

        /// <summary>
        /// Battery always uses its desktop hint and ignores the description. Media appends the
        /// experimental hint, so "Now playing" becomes "Now playing · " plus that hint, or the hint
        /// alone if the description is blank. Other ids show their description, or the region hint
        /// when it is blank.
        /// </summary>
        public static string GetWidgetSubtitle(string id, string description) =>
            string.Equals(id, "battery", StringComparison.OrdinalIgnoreCase)
                ? L.T("settings.widgets.hint.batteryDesktop")
                : string.Equals(id, "media", StringComparison.OrdinalIgnoreCase)
                    ? string.IsNullOrWhiteSpace(description)
                        ? L.T("settings.widgets.hint.experimental")
                        : $"{description} · {L.T("settings.widgets.hint.experimental")}"
                    : string.IsNullOrWhiteSpace(description)
                        ? GetWidgetRegionHint(id)
                        : description;

        public static string GetWidgetRegionHint(string id)
        {
            var descriptor = WidgetCatalog.Find(id);
            // Ids missing from the catalog get the legacy hint.
            if (descriptor is null)
            {
                return L.T("settings.widgets.hint.legacy");
            }

            // Packages are checked before modules, so an id listed in both gets the package hint.
            // Catalog entries that are neither fall through to the system hint.
            if (WidgetCatalog.Packages.Any(package => string.Equals(package.Id, descriptor.Id, StringComparison.OrdinalIgnoreCase)))
            {
                return L.T("settings.widgets.hint.package");
            }

            return WidgetCatalog.Modules.Any(module => string.Equals(module.Id, descriptor.Id, StringComparison.OrdinalIgnoreCase))
                ? L.T("settings.widgets.hint.module")
                : L.T("settings.widgets.hint.system");
        }
    }
}
