/*
 * Code-behind for the settings window. It sizes, centres and themes the window, switches
 * categories with a short fade and slide, filters the category list from a search box, and builds
 * the widget context menu and Alt+arrow reordering. It also drives a live clock preview and shows
 * the restore-defaults and marketplace dialogs. State is shared across handlers: _theme and
 * _material let repeated appearance calls be skipped, and _lastCategoryId keeps a category
 * transition from replaying. _hasActiveSearchFilter records whether the list currently shows a
 * filtered copy, and _clockPreviewTimer is re-armed on each preview refresh. ApplyWindowAppearance
 * sets RequestedTheme before calling UpdateTitleBarColors, which reads ActualTheme, so that order
 * must be kept.
 */
using System.ComponentModel;
using Jaltatec.Core;
using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Composition;
using Microsoft.Win32;
using Windows.System;
using WinRT.Interop;
using Jaltatec_App.Localization;
using Jaltatec_App.Icons;
using Jaltatec_App.Widgets;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Http;
using Windows.Graphics;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Abstractions;
using Color = Windows.UI.Color;

namespace Jaltatec_App;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Takes the part of the label before the first " (" as the name. For "Monitor (A @ B)" the
    /// separator sits at index 7, so the name is "Monitor". The check is &gt; 0, so a label that
    /// starts with " (" keeps its whole trimmed text. A match on DisplayNumberPattern replaces the
    /// name with the display-number text built from capture group 1. Otherwise a leading \\.\
    /// device prefix is stripped.
    /// </summary>
    public static string FormatDisplayName(string label)
    {
        var screenSeparator = label.IndexOf(" (", StringComparison.Ordinal);
        var primary = screenSeparator > 0
            ? label[..screenSeparator].Trim()
            : label.Trim();
        var match = DisplayNumberPattern.Match(primary);
        if (match.Success)
            return L.F("settings.displays.displayNumber", match.Groups[1].Value);

        const string devicePrefix = @"\\.\";
        return primary.StartsWith(devicePrefix, StringComparison.Ordinal)
            ? primary[devicePrefix.Length..]
            : primary;
    }

    /// <summary>
    /// Returns the text inside the parentheses that follow the first " (", with " @ " turned into "
    /// · ". "Monitor (A @ B)" becomes "A · B". A label with no separator, or one that doesn't end
    /// in ')', gives an empty string.
    /// </summary>
    public static string FormatDisplayDetails(string label)
    {
        var screenSeparator = label.IndexOf(" (", StringComparison.Ordinal);
        if (screenSeparator < 0 || !label.EndsWith(')'))
            return string.Empty;

        // The start skips the two characters of " (", and ^1 drops the closing ')'.
        var details = label[(screenSeparator + 2)..^1];
        return details.Replace(" @ ", " · ", StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank or whitespace version gets the development label; any other value gets a "v" prefix,
    /// so "1.2" shows as "v1.2".
    /// </summary>
    private string FormatVersionBadge(string version)
        => string.IsNullOrWhiteSpace(version)
            ? L.T("settings.about.versionDev")
            : $"v{version}";

    private Visibility CategoryVisibility(SettingsCategory category, string id)
        => category.Id == id ? Visibility.Visible : Visibility.Collapsed;

    private Visibility HasTextVisibility(string? value)
        => string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;

    private Visibility NonEmptyCountVisibility(int count) => count == 0 ? Visibility.Collapsed : Visibility.Visible;

    private Visibility EmptyCountVisibility(int count) => count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A null mode, or any value other than "all" in any letter case, hides the hint.
    /// </summary>
    private Visibility AllDisplaysHintVisibility(SettingsOption? mode)
        => string.Equals(mode?.Value, "all", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

    private void ConfigureWindowChrome()
    {
        // Title-bar setup runs outside the try, so the custom drag region is in place even if the
        // sizing below fails.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        try
        {
            AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));

            var hwnd = WindowNative.GetWindowHandle(this);
            var dpi = GetDpiForWindow(hwnd);
            // Sizes are in logical pixels scaled by DPI/96, so 144 DPI gives 1.5. A zero DPI,
            // which the Win32 call returns for a bad handle, falls back to 1.0.
            var scale = dpi > 0 ? dpi / 96.0 : 1.0;

            var display = DisplayArea.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd), DisplayAreaFallback.Primary);
            var workArea = display.WorkArea;
            // The scaled 900×640 size is capped at the work area less 64 pixels, but that cap
            // never drops below 640×480. At scale 1.5 on a work area 1280 wide, the width is
            // min(1350, 1216) = 1216.
            var width = Math.Min((int)Math.Round(900 * scale), Math.Max(640, workArea.Width - 64));
            var height = Math.Min((int)Math.Round(640 * scale), Math.Max(480, workArea.Height - 64));

            AppWindow.Resize(new SizeInt32(width, height));
            // Centres the window inside the work area, offset by the work area's own origin so it
            // lands on the right monitor.
            var x = workArea.X + (workArea.Width - width) / 2;
            var y = workArea.Y + (workArea.Height - height) / 2;
            AppWindow.Move(new PointInt32(x, y));

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                // Minimums are scaled the same way, so at 1.5 the window can't shrink below
                // 1020×720.
                presenter.PreferredMinimumWidth = (int)Math.Round(680 * scale);
                presenter.PreferredMinimumHeight = (int)Math.Round(480 * scale);
            }
        }
        catch (Exception ex)
        {
            // Any failure in icon, sizing or placement is only logged, and the window opens with
            // whatever size it already had.
            _logger.Warning($"Could not customize SettingsWindow chrome: {ex.Message}");
        }
    }

    public event Action? RestartRequested;

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The restart notice stays open only while the chosen language differs from the one in
        // effect when the window was created; choosing the original again closes it.
        LanguageRestartInfo.IsOpen = ViewModel.Language.Value != _initialLanguage;
    }

    private void RestartNow_Click(object sender, RoutedEventArgs e) => RestartRequested?.Invoke();

    private void OnSettingsChanged(JaltatecSettings settings)
    {
        ApplyWindowAppearance(settings.Appearance.Theme, settings.Appearance.Material);
    }

    private void OnRootActualThemeChanged(FrameworkElement sender, object args)
    {
        UpdateTitleBarColors();
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        // License changes refresh the panel and stop there, so they never trigger the category
        // logic below.
        if (args.PropertyName is "LicenseStatus" or "PausedFeatures")
        {
            RefreshLicensePanel();
            return;
        }

        if (args.PropertyName != "SelectedCategory") return;

        var category = ViewModel.SelectedCategory.Id;
        // Raising SelectedCategory again for the same category doesn't scroll, close configuration
        // or replay the animation.
        if (category == _lastCategoryId) return;
        _lastCategoryId = category;

        // Opening the widgets category with no widgets added and no configuration open jumps
        // straight to the explore tab.
        if (category == "widgets" && ViewModel.AddedWidgetCount == 0 && ConfiguredWidgetId is null)
            ExploreWidgetsTab.IsSelected = true;
        // Any open widget configuration is closed, and the content scrolls to the top with no
        // animation before the transition plays.
        if (ConfiguredWidgetId is not null) HideWidgetConfiguration();
        ContentScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
        PlayCategoryTransition();
    }

    private void UpdateClockPreviewTimer()
    {
        // Stopping first means a tick armed under the previous clock options can't fire once the
        // options panel is gone or the format has changed.
        _clockPreviewTimer.Stop();
        if (WidgetConfigPresenter.Content is not Widgets.Clock.ClockOptionsPanel panel) return;

        var now = _clock.Now;
        panel.Refresh(now);
        var showsSeconds = ClockFormatting.BarShowsSeconds(
            ViewModel.ClockOptions, System.Globalization.CultureInfo.CurrentCulture);
        // When the bar shows seconds, the timer repeats every second. Otherwise it fires once at
        // the next minute boundary, and OnClockPreviewTick then re-arms it through this method, so
        // the preview stays aligned to whole minutes.
        _clockPreviewTimer.IsRepeating = showsSeconds;
        _clockPreviewTimer.Interval = showsSeconds
            ? TimeSpan.FromSeconds(1)
            : ClockFormatting.UntilNextMinute(now);
        _clockPreviewTimer.Start();
    }

    private void OnClockPreviewTick(DispatcherQueueTimer sender, object args)
    {
        // A non-repeating tick is the minute-boundary case. It goes back through
        // UpdateClockPreviewTimer, which refreshes the panel and schedules the next boundary.
        if (!sender.IsRepeating)
        {
            UpdateClockPreviewTimer();
            return;
        }

        if (WidgetConfigPresenter.Content is Widgets.Clock.ClockOptionsPanel panel)
            panel.Refresh(_clock.Now);
    }

    private void PlayCategoryTransition()
    {
        // Stopping the previous storyboard keeps fast category switches from running two
        // animations on the same targets.
        _categoryTransition?.Stop();
        // Start values are set before Begin so the new content doesn't flash at full opacity in
        // its final place for a frame.
        CategoryContentHost.Opacity = 0;
        CategorySlideTransform.Y = 8;

        // The fade takes 160 ms and the 8-pixel upward slide takes 180 ms, both eased out, so the
        // motion settles just after the content is opaque.
        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(160)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(fade, CategoryContentHost);
        Storyboard.SetTargetProperty(fade, "Opacity");

        var slideUp = new DoubleAnimation
        {
            From = 8,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(180)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(slideUp, CategorySlideTransform);
        Storyboard.SetTargetProperty(slideUp, "Y");

        _categoryTransition = new Storyboard();
        _categoryTransition.Children.Add(fade);
        _categoryTransition.Children.Add(slideUp);
        _categoryTransition.Begin();
    }

    private void ApplyWindowAppearance(string themeName, string material)
    {
        // Settings-changed events fire for unrelated settings too; unchanged theme and material
        // skip rebuilding the backdrop.
        if (_theme == themeName && _material == material) return;
        _theme = themeName;
        _material = material;

        var elementTheme = GlassBackdropFactory.ResolveElementTheme(themeName);
        // The factory reports whether the backdrop is glass, and that flag picks which of the two
        // background layers is shown.
        var (backdrop, isGlass) = GlassBackdropFactory.Create(material, elementTheme, true, null);
        try
        {
            SystemBackdrop = backdrop;
        }
        catch (Exception ex)
        {
            // If the backdrop can't be assigned, the window drops to no system backdrop and is
            // treated as non-glass, so the solid layer covers the background.
            _logger.Warning($"Could not apply settings backdrop: {ex.Message}");
            SystemBackdrop = null;
            isGlass = false;
        }
        RootGrid.RequestedTheme = elementTheme;
        // The tint and solid layers are always opposite, so exactly one of them is visible.
        GlassBackdropTint.Visibility = isGlass ? Visibility.Visible : Visibility.Collapsed;
        SolidBackdropLayer.Visibility = isGlass ? Visibility.Collapsed : Visibility.Visible;

        UpdateTitleBarColors();
    }

    private void UpdateTitleBarColors()
    {
        try
        {
            // Where title-bar customization isn't supported, the system colours stay as they are.
            if (!AppWindowTitleBar.IsCustomizationSupported()) return;

            var titleBar = AppWindow.TitleBar;
            // ActualTheme is read, not RequestedTheme, so a Default theme resolves to the light or
            // dark mode actually shown.
            var isLight = RootGrid.ActualTheme == ElementTheme.Light;

            // Transparent button backgrounds let the app's own title bar show behind the caption
            // buttons.
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

            if (isLight)
            {
                // On light themes the buttons use black with low alpha for hover (20) and press
                // (32) overlays, and a dimmer foreground (120) when the window is inactive.
                titleBar.ButtonForegroundColor = Color.FromArgb(235, 0, 0, 0);
                titleBar.ButtonHoverForegroundColor = Colors.Black;
                titleBar.ButtonHoverBackgroundColor = Color.FromArgb(20, 0, 0, 0);
                titleBar.ButtonPressedForegroundColor = Colors.Black;
                titleBar.ButtonPressedBackgroundColor = Color.FromArgb(32, 0, 0, 0);
                titleBar.ButtonInactiveForegroundColor = Color.FromArgb(120, 0, 0, 0);
            }
            else
            {
                // On dark themes the same scheme uses white: hover 26, press 40, and inactive
                // foreground 130.
                titleBar.ButtonForegroundColor = Color.FromArgb(240, 255, 255, 255);
                titleBar.ButtonHoverForegroundColor = Colors.White;
                titleBar.ButtonHoverBackgroundColor = Color.FromArgb(26, 255, 255, 255);
                titleBar.ButtonPressedForegroundColor = Colors.White;
                titleBar.ButtonPressedBackgroundColor = Color.FromArgb(40, 255, 255, 255);
                titleBar.ButtonInactiveForegroundColor = Color.FromArgb(130, 255, 255, 255);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"Could not update title bar colors: {ex.Message}");
        }
    }

    private void CategoryListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers and items that aren't categories are skipped, as are containers
        // whose template hasn't been built yet.
        if (args.InRecycleQueue || args.Item is not SettingsCategory category) return;
        var root = args.ItemContainer.ContentTemplateRoot;
        if (root is null) return;

        var chip = FindDescendantByName<Border>(root, "CategoryChip");
        if (chip is not null)
        {
            // Each category can have its own chip style, found by the key "JaltatecSettingsChip_"
            // plus its id. If there is no such resource, the chip keeps its template style.
            var sectionKey = $"JaltatecSettingsChip_{category.Id}";
            if (Application.Current.Resources.TryGetValue(sectionKey, out var resource)
                && resource is Style chipStyle)
            {
                chip.Style = chipStyle;
            }
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        var wasSelected = ViewModel.SelectedCategory;
        IReadOnlyList<SettingsCategory> visibleItems;

        if (string.IsNullOrEmpty(query))
        {
            // An empty query with no filter active returns early, so clearing an already empty box
            // doesn't reset ItemsSource or the selection.
            if (!_hasActiveSearchFilter) return;
            _hasActiveSearchFilter = false;
            visibleItems = ViewModel.Categories;
            CategoryListView.ItemsSource = ViewModel.Categories;
        }
        else
        {
            _hasActiveSearchFilter = true;
            visibleItems = ViewModel.Categories
                .Where(c => MatchesCategory(c, query))
                .ToList();
            CategoryListView.ItemsSource = visibleItems;
        }

        EmptySearchPanel.Visibility = visibleItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The earlier selection is kept if it's still listed. Otherwise the first visible category
        // becomes selected in both the view model and the list. If nothing matches, only the empty
        // panel appears and the selection stays as it was.
        if (visibleItems.Contains(wasSelected))
        {
            CategoryListView.SelectedItem = wasSelected;
        }
        else if (visibleItems.Count > 0)
        {
            ViewModel.SelectedCategory = visibleItems[0];
            CategoryListView.SelectedItem = visibleItems[0];
        }
    }

    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape clears the text, which raises TextChanged and brings back the full list. Escape
        // on an empty box isn't handled and carries on up the tree.
        if (e.Key == VirtualKey.Escape && !string.IsNullOrEmpty(SearchBox.Text))
        {
            SearchBox.Text = string.Empty;
            e.Handled = true;
            return;
        }

        // Enter or Down moves keyboard focus into the category list, but only when it has items to
        // land on.
        if (e.Key is VirtualKey.Enter or VirtualKey.Down
            && CategoryListView.Items.Count > 0)
        {
            CategoryListView.Focus(FocusState.Keyboard);
            e.Handled = true;
        }
    }

    private static bool MatchesCategory(SettingsCategory category, string query)
    {
        // Title and description are checked first. A category with no entry in CategoryKeywords
        // can match only on those two.
        if (category.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
            || category.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return CategoryKeywords.TryGetValue(category.Id, out var keywords)
            && keywords.Any(keyword => keyword.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private void WidgetRow_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Selecting the right-clicked row first makes the flyout's move commands act on that
        // widget.
        if (sender is FrameworkElement { DataContext: SettingsToggleItem item })
            ViewModel.SelectedWidget = item;
    }

    private void WidgetContextFlyout_Opening(object sender, object e)
    {
        if (sender is not MenuFlyout flyout) return;
        if (flyout.Target is not FrameworkElement { DataContext: SettingsToggleItem item } target) return;

        // The menu is rebuilt on every opening, so enabled states and the current area match the
        // widget's present position. The target's theme decides the icon colours.
        ViewModel.SelectedWidget = item;
        PopulateWidgetMenuFlyout(flyout, item, target.ActualTheme);
    }

    private void PopulateWidgetMenuFlyout(MenuFlyout flyout, SettingsToggleItem item, ElementTheme theme)
    {
        // Earlier entries are cleared because the same flyout is reused for every row.
        flyout.Items.Clear();

        if (ConfigurableVisibility(item.Id) == Visibility.Visible)
        {
            var configureItem = new MenuFlyoutItem
            {
                Text = L.T("settings.widgets.myWidgets.configure"),
                Icon = HugeIcon.CreateIconElement("Settings01Icon", theme)
            };
            configureItem.Click += (_, _) => ShowWidgetConfiguration(item.Id);
            flyout.Items.Add(configureItem);
            flyout.Items.Add(new MenuFlyoutSeparator());
        }

        var regionOptions = item.RegionOptions;
        // The move-to-area submenu appears only when there are at least two areas to choose
        // between. The current area is disabled and ticked.
        if (regionOptions is not null && regionOptions.Count > 1)
        {
            var moveSubItem = new MenuFlyoutSubItem
            {
                Text = L.T("settings.widgets.myWidgets.moveToArea"),
                Icon = HugeIcon.CreateIconElement("LayoutTopIcon", theme)
            };

            foreach (var area in regionOptions)
            {
                var isCurrent = item.Region?.Value == area.Value;
                var areaItem = new MenuFlyoutItem
                {
                    Text = area.Label,
                    IsEnabled = !isCurrent,
                    Icon = isCurrent
                        ? HugeIcon.CreateIconElement("Tick02Icon", theme)
                        : null!
                };
                var areaId = area.Value;
                areaItem.Click += (_, _) => ViewModel.MoveWidgetToArea(item, areaId);
                moveSubItem.Items.Add(areaItem);
            }

            flyout.Items.Add(moveSubItem);
        }

        var moveUpItem = new MenuFlyoutItem
        {
            Text = L.T("settings.widgets.moveUp"),
            Icon = HugeIcon.CreateIconElement("ArrowUp01Icon", theme),
            IsEnabled = ViewModel.MoveUpCommand.CanExecute(null)
        };
        moveUpItem.Click += (_, _) =>
        {
            ViewModel.SelectedWidget = item;
            if (ViewModel.MoveUpCommand.CanExecute(null)) ViewModel.MoveUpCommand.Execute(null);
        };
        flyout.Items.Add(moveUpItem);

        var moveDownItem = new MenuFlyoutItem
        {
            Text = L.T("settings.widgets.moveDown"),
            Icon = HugeIcon.CreateIconElement("ArrowDown01Icon", theme),
            IsEnabled = ViewModel.MoveDownCommand.CanExecute(null)
        };
        moveDownItem.Click += (_, _) =>
        {
            ViewModel.SelectedWidget = item;
            if (ViewModel.MoveDownCommand.CanExecute(null)) ViewModel.MoveDownCommand.Execute(null);
        };
        flyout.Items.Add(moveDownItem);

        // Remove appears only for widgets that can be toggled.
        if (item.CanToggle)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());

            var removeItem = new MenuFlyoutItem
            {
                Text = L.T("settings.widgets.myWidgets.remove"),
                Icon = HugeIcon.CreateIconElement("Delete02Icon", theme)
            };
            removeItem.Click += (_, _) => ViewModel.RemoveWidgetFromHub(item.Id);
            flyout.Items.Add(removeItem);
        }
    }

    private void WidgetsListView_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Reordering needs Alt (VirtualKey.Menu) to be held; plain arrow keys keep their normal
        // list navigation.
        if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            return;

        var listView = sender as ListView;
        if (listView?.SelectedItem is SettingsToggleItem item)
            ViewModel.SelectedWidget = item;

        if (e.Key == VirtualKey.Up && ViewModel.MoveUpCommand.CanExecute(null))
        {
            ViewModel.MoveUpCommand.Execute(null);
            FocusSelectedWidgetContainer(listView);
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Down && ViewModel.MoveDownCommand.CanExecute(null))
        {
            ViewModel.MoveDownCommand.Execute(null);
            FocusSelectedWidgetContainer(listView);
            e.Handled = true;
        }
    }

    private void FocusSelectedWidgetContainer(ListView? listView)
    {
        if (listView is null || ViewModel.SelectedWidget is not { } selected) return;

        // Focus is restored through the dispatcher queue, so the container lookup runs after the
        // list has handled the move. A container that can't be found is left unfocused.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (listView.ContainerFromItem(selected) is Control container)
                container.Focus(FocusState.Keyboard);
        });
    }

    private async void RestoreDefaults_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = L.T("settings.restoreDefaults.title"),
            Content = new TextBlock
            {
                Text = L.F("settings.restoreDefaults.scope", ViewModel.SelectedCategory.Title),
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = L.T("settings.restoreDefaults.confirm"),
            CloseButtonText = L.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.RestoreDefaultsForSelectedCategory();
    }

    /// <summary>
    /// The import button runs the archive import of ImportWidget_Click (picker, then
    /// RunWidgetImportAsync with its replace prompt and result dialog).
    /// </summary>
    private void ImportWidgetZip_Click(object sender, RoutedEventArgs e) => ImportWidget_Click(sender, e);

    /// <summary>
    /// Called by the coordinator for a jaltatec:// install link: looks the widget up, asks for
    /// confirmation, downloads and imports it (ImportFromMarketplaceAsync).
    /// </summary>
    public Task InstallFromMarketplaceAsync(string widgetId, MarketplaceClient client) =>
        ImportFromMarketplaceAsync(client, widgetId);

    /// <summary>
    /// Only "not_found" puts the widget id in its message. Any other or unknown code falls back to
    /// the invalid-package message.
    /// </summary>
    private static string MarketplaceError(MarketplaceInstallException exception, string widgetId)
        => exception.Code switch
        {
            "not_found" => L.F("settings.widgets.marketplace.notFound", widgetId),
            "hash_mismatch" => L.T("settings.widgets.marketplace.hashMismatch"),
            "unavailable" => L.T("settings.widgets.marketplace.unavailable"),
            _ => L.T("settings.widgets.marketplace.invalid")
        };
}
