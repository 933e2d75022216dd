/*
 * Shows the foreground application in the bar and in a detail popover. UpdateActiveApplication
 * caches the latest window, highlight flag and icon path, hands them to the bar item, and to the
 * popover when one exists; Refresh replays the cache into the popover while it is open. The
 * popover is created lazily through PopoverContent and dropped by ReleasePopover, so a new one is
 * built on next access. ActiveAppPopover rebuilds its whole tree (hero, details, footer) whenever
 * its inputs or theme change, resolving every brush at build time, and re-decodes the hero icon
 * once the real display scale is known.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Jaltatec.Core.Models;
using System.Diagnostics;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using FontWeights = Microsoft.UI.Text.FontWeights;

namespace Jaltatec_App.Widgets.ActiveApp;

internal sealed class ActiveAppWidgetView : IWidgetModuleView, IPopoverView, IActiveAppWidgetView, IConfigurableWidgetView
{
    /// <summary>
    /// The same string is the settings section that ApplyOptions reads the display option from.
    /// </summary>
    public string Id => "activeApp";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    /// <summary>
    /// A fresh popover has no content until Update, Refresh or a theme change builds it.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= new ActiveAppPopover();
    public double PopoverWidthDip => 300;
    public void ReleasePopover() => _popover = null;
    public void ApplyMetrics(double height, Thickness padding, double innerGap) => _barItem.ApplyMetrics(height, padding);
    public void ApplyOptions(WidgetSettings widgets) => _barItem.SetDisplay(widgets.GetOption("activeApp", "display"));

    public void Refresh(bool popoverOpen)
    {
        // Going through PopoverContent recreates a released popover; unlike
        // UpdateActiveApplication, this path also passes a null window, which the popover shows as
        // the desktop.
        if (popoverOpen)
        {
            ((ActiveAppPopover)PopoverContent).Update(_activeWindow, _highlighted, _iconPath);
        }
    }
    private readonly ActiveAppBarItem _barItem = new();
    private ActiveAppPopover? _popover;
    /// <summary>
    /// Last values from UpdateActiveApplication, kept so Refresh can replay them into a popover
    /// created later.
    /// </summary>
    private ActiveWindowInfo? _activeWindow;
    private bool _highlighted;
    private string? _iconPath;

    public void UpdateActiveApplication(ActiveWindowInfo? activeWindow, bool highlighted, string? iconPath)
    {
        _activeWindow = activeWindow;
        _highlighted = highlighted;
        _iconPath = iconPath;
        _barItem.Update(activeWindow, highlighted, iconPath);
        // With no window the popover is left as it was; the desktop state reaches it only through
        // Refresh.
        if (_popover is not null && activeWindow is not null)
        {
            _popover.Update(activeWindow, highlighted, iconPath);
        }
    }

    // The widget's detail panel: the foreground application's icon, name,
    // process and display, followed by a list of window details and a footer.
    private sealed class ActiveAppPopover : UserControl
    {
        /// <summary>
        /// Edge of the hero icon in DIPs, also the fallback glyph's font size and each detail row's
        /// minimum height.
        /// </summary>
        private const double HeroIconSizeDip = 36;

        private ActiveWindowInfo? _activeWindow;
        private bool _highlighted;
        private string? _iconPath;
        private bool _built;
        private Image? _heroIconImage;
        /// <summary>
        /// Physical pixel size the hero bitmap was last decoded at; 0 means no bitmap is shown.
        /// </summary>
        private int _heroDecodePixels;
        /// <summary>
        /// Shared by all popovers and read in Brush to choose the high-contrast theme dictionary.
        /// </summary>
        private static readonly AccessibilitySettings AccessibilitySettings = new();

        public ActiveAppPopover()
        {
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("JaltatecFontFamily", out var fontObj)
                && fontObj is FontFamily appFont)
            {
                FontFamily = appFont;
            }

            // XamlRoot exists only once loaded, so an icon decoded earlier at scale 1 is redone
            // here at the real scale.
            Loaded += (_, _) => RefreshHeroIconForCurrentDpi();

            // Brushes are looked up once when elements are built, so a theme change needs the
            // whole tree rebuilt.
            ActualThemeChanged += (_, _) =>
            {
                _built = false;
                Rebuild();
            };
        }

        private int GetHeroDecodePixels()
        {
            // Scale is 1 while not in a visual tree; the result never drops below 36, e.g. 1.5
            // gives ceil(54)=54 and 0.8 gives ceil(28.8)=29, raised to 36.
            var scale = XamlRoot?.RasterizationScale ?? 1;
            return Math.Max(36, (int)Math.Ceiling(HeroIconSizeDip * scale));
        }

        private void RefreshHeroIconForCurrentDpi()
        {
            // Only a shown bitmap needs re-decoding; the fallback glyph scales on its own.
            if (_heroIconImage is null || string.IsNullOrWhiteSpace(_iconPath)) return;

            var px = GetHeroDecodePixels();
            // Same size as the last decode, so reloading would gain nothing.
            if (px == _heroDecodePixels) return;

            // A failed load keeps the old bitmap and old size, so the next Loaded tries again.
            try
            {
                _heroIconImage.Source = CreateHeroBitmap(_iconPath, px);
                _heroDecodePixels = px;
            }
            catch { }
        }

        /// <summary>
        /// Physical decode type makes the pixel sizes device pixels, matching GetHeroDecodePixels;
        /// new Uri throws on a path it cannot parse as absolute, which both callers catch.
        /// </summary>
        private static BitmapImage CreateHeroBitmap(string iconPath, int decodePixels) =>
            new()
            {
                DecodePixelType = DecodePixelType.Physical,
                DecodePixelWidth = decodePixels,
                DecodePixelHeight = decodePixels,
                CreateOptions = BitmapCreateOptions.None,
                UriSource = new Uri(iconPath)
            };

        public void Update(ActiveWindowInfo? activeWindow, bool highlighted, string? iconPath)
        {
            // Skips the rebuild only after a first build with equal window, flag and icon path;
            // paths differing only in letter case count as equal.
            if (_built && Equals(_activeWindow, activeWindow) && _highlighted == highlighted
                && string.Equals(_iconPath, iconPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _activeWindow = activeWindow;
            _highlighted = highlighted;
            _iconPath = iconPath;
            Rebuild();
        }

        /// <summary>
        /// Replaces Content outright; the four parts are built in order, and BuildHeroIcon resets
        /// the hero image fields for the new tree.
        /// </summary>
        private void Rebuild()
        {
            _built = true;
            var stack = new StackPanel
            {
                Spacing = 12,
                Padding = new Thickness(2, 4, 2, 0)
            };

            stack.Children.Add(BuildHero());
            stack.Children.Add(Divider());
            stack.Children.Add(BuildDetails());
            stack.Children.Add(BuildFooter());
            Content = stack;
        }

        private FrameworkElement BuildHero()
        {
            var window = _activeWindow;
            var hasApp = window is not null;
            // A null window or blank name shows the desktop label, and a missing process name the
            // no-window text.
            var appName = string.IsNullOrWhiteSpace(window?.DisplayName) ? L.T("common.desktop") : window.DisplayName;
            var process = !string.IsNullOrWhiteSpace(window?.ProcessName) ? window.ProcessName : L.T("activeApp.noWindow");
            var placement = _highlighted ? L.T("activeApp.focusedDisplay") : L.T("activeApp.otherDisplay");

            var col = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };

            col.Children.Add(Centered(Text(L.T("activeApp.name"), size: 15, weight: FontWeights.SemiBold)));

            // The application icon, or a fallback glyph when none is available.
            var icon = BuildHeroIcon(hasApp);
            icon.Margin = new Thickness(0, 6, 0, 2);
            col.Children.Add(icon);

            var appLabel = Text(appName, size: 22, weight: FontWeights.SemiBold);
            appLabel.TextAlignment = TextAlignment.Center;
            appLabel.TextWrapping = TextWrapping.Wrap;
            // Long names wrap to two lines, then end in the ellipsis that Text sets.
            appLabel.MaxLines = 2;
            appLabel.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(appLabel);

            var processLabel = Text(process, "JaltatecPopoverLabel", 13);
            processLabel.TextAlignment = TextAlignment.Center;
            col.Children.Add(Centered(processLabel));

            // Whether this app is on the focused display.
            var focus = Text(placement, size: 12, weight: FontWeights.SemiBold);
            focus.Margin = new Thickness(0, 2, 0, 0);
            focus.TextAlignment = TextAlignment.Center;
            col.Children.Add(Centered(focus));

            // One screen-reader name for the whole column, since its parts are separate text
            // blocks.
            AutomationProperties.SetName(col, $"{L.T("activeApp.name")}, {appName}, {process}, {placement}");
            return col;
        }

        // Hero mark: the process's own icon, or a fallback glyph tinted cool
        // while an app is present and neutral for the desktop.
        private FrameworkElement BuildHeroIcon(bool hasApp)
        {
            // Cleared first so a failed or skipped bitmap leaves no stale image for
            // RefreshHeroIconForCurrentDpi to reload.
            _heroIconImage = null;
            _heroDecodePixels = 0;

            if (!string.IsNullOrWhiteSpace(_iconPath))
            {
                // Any exception from building the bitmap drops through to the glyph below.
                try
                {
                    var px = GetHeroDecodePixels();
                    var image = new Image
                    {
                        Width = HeroIconSizeDip,
                        Height = HeroIconSizeDip,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Source = CreateHeroBitmap(_iconPath, px)
                    };

                    _heroIconImage = image;
                    _heroDecodePixels = px;
                    return image;
                }
                catch { }
            }

            return new HugeIcon
            {
                Icon = hasApp ? "AppWindowIcon" : "ComputerIcon",
                FontSize = HeroIconSizeDip,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush(hasApp ? "JaltatecToneCoolBrush" : "JaltatecToneNeutralBrush")
            };
        }

        // The window's details as a small aligned list: process, install folder
        // (with the full path on hover) and window handle.
        private FrameworkElement BuildDetails()
        {
            var panel = new StackPanel { Spacing = 0 };
            var header = SectionHeader("InformationCircleIcon", L.T("activeApp.details"));
            header.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(header);

            // Each missing value shows a dash.
            var process = !string.IsNullOrWhiteSpace(_activeWindow?.ProcessName) ? _activeWindow!.ProcessName : "—";
            var exePath = _activeWindow?.ExecutablePath;
            // The folder is the executable's parent, e.g. C:\Tools\app.exe gives C:\Tools; a blank
            // path or one without a parent gives the dash.
            var folder = !string.IsNullOrWhiteSpace(exePath) ? Path.GetDirectoryName(exePath) : null;
            var folderText = !string.IsNullOrWhiteSpace(folder) ? folder! : "—";
            // A handle of 0 counts as missing; otherwise it shows as upper-case hex, e.g. 1234
            // becomes 0x4D2.
            var handle = _activeWindow is { Handle: not 0 } ? $"0x{_activeWindow.Handle:X}" : "—";

            panel.Children.Add(DetailRow("AppWindowIcon", _activeWindow is not null ? "JaltatecToneCoolBrush" : "JaltatecToneNeutralBrush", L.T("activeApp.process"), process, process));
            panel.Children.Add(Divider());
            // The location tooltip carries the full executable path when known, not just the
            // folder.
            panel.Children.Add(DetailRow("Folder01Icon", !string.IsNullOrWhiteSpace(folder) ? "JaltatecToneSoftBrush" : "JaltatecToneNeutralBrush", L.T("activeApp.location"), folderText, exePath ?? folderText));
            panel.Children.Add(Divider());
            panel.Children.Add(DetailRow("LayoutTopIcon", handle != "—" ? "JaltatecToneVioletBrush" : "JaltatecToneNeutralBrush", L.T("activeApp.window"), handle, handle));
            return panel;
        }

        /// <summary>
        /// The label column fits its content and the value takes the rest, trimming with an
        /// ellipsis; the tooltip holds text that may be cut off.
        /// </summary>
        private FrameworkElement DetailRow(string icon, string toneBrushKey, string label, string value, string tooltip)
        {
            var grid = new Grid();
            grid.MinHeight = HeroIconSizeDip;
            grid.ColumnSpacing = 10;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            labelStack.VerticalAlignment = VerticalAlignment.Center;
            labelStack.Children.Add(new HugeIcon { Icon = icon, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(toneBrushKey) });
            labelStack.Children.Add(Text(label, "JaltatecPopoverLabel"));

            var valueText = Text(value, "JaltatecPopoverValue", weight: FontWeights.SemiBold);
            ToolTipService.SetToolTip(valueText, tooltip);
            Grid.SetColumn(valueText, 1);

            grid.Children.Add(labelStack);
            grid.Children.Add(valueText);
            // Screen readers get label and value together rather than two separate texts.
            AutomationProperties.SetName(grid, label + ": " + value);
            return grid;
        }

        // The foot of the panel: a caption and, when the window's executable
        // is known, a button that opens its install folder in File Explorer,
        // with the executable selected.
        private FrameworkElement BuildFooter()
        {
            // Equal 28-wide side columns keep the caption centered whether or not the button
            // appears.
            var grid = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            var credit = Centered(Text(L.T("activeApp.footer"), "JaltatecPopoverCaption"));
            Grid.SetColumn(credit, 1);
            grid.Children.Add(credit);

            if (!string.IsNullOrWhiteSpace(_activeWindow?.ExecutablePath))
            {
                // Captured now, so a click opens the path shown when the popover was built even if
                // the window has changed since.
                var executablePath = _activeWindow!.ExecutablePath!;
                var label = L.T("activeApp.openLocation");
                var button = new Button
                {
                    Content = new HugeIcon { Icon = "Folder01Icon", FontSize = 13 },
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["JaltatecPopoverSmallIconButtonStyle"],
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                ToolTipService.SetToolTip(button, label);
                AutomationProperties.SetName(button, label);
                button.Click += (_, _) => OpenLocation(executablePath);
                Grid.SetColumn(button, 2);
                grid.Children.Add(button);
            }

            return grid;
        }

        /// <summary>
        /// Selects the executable in Explorer if the file exists, otherwise opens its folder if
        /// that exists, and does nothing when neither does; launch errors are swallowed.
        /// </summary>
        private static void OpenLocation(string executablePath)
        {
            try
            {
                if (File.Exists(executablePath))
                {
                    // Select the executable inside its folder — the quoted path
                    // keeps spaces intact.
                    using (Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + executablePath + "\"")
                        { UseShellExecute = true })) { }
                }
                else
                {
                    // Fallback when the file is gone: open the folder it lived in.
                    var folder = Path.GetDirectoryName(executablePath);
                    if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                    {
                        // The using disposes the returned Process handle; Explorer keeps running.
                        using (Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                            { UseShellExecute = true })) { }
                    }
                }
            }
            catch { }
        }

        private FrameworkElement SectionHeader(string icon, string title)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            row.Children.Add(new HugeIcon { Icon = icon, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("JaltatecTextSecondaryBrush") });
            row.Children.Add(Text(title, "JaltatecPopoverSubheader", 12.5));
            // Marks the row as a level-2 heading for screen readers.
            AutomationProperties.SetHeadingLevel(row, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
            return row;
        }

        private Border Divider()
        {
            return new Border
            {
                Height = 1,
                Background = Brush("JaltatecPopoverDividerBrush")
            };
        }

        private Brush Brush(string key)
        {
            // HighContrast, Light and Default are the ThemeDictionaries keys XAML uses; Default
            // serves the dark theme.
            var themeKey = AccessibilitySettings.HighContrast
                ? "HighContrast"
                : ActualTheme == ElementTheme.Light
                    ? "Light"
                    : "Default";

            // Themed entries win over a plain resource of the same key; with neither, gray is
            // returned so a missing key never throws.
            if (FindThemed(Microsoft.UI.Xaml.Application.Current.Resources, themeKey, key) is Brush theme)
            {
                return theme;
            }

            return Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var resource) && resource is Brush brush
                ? brush
                : new SolidColorBrush(Colors.Gray);
        }

        // Resolve a ThemeDictionaries entry by name, searching merged
        // dictionaries as well.
        private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
        {
            // Depth-first: this dictionary's theme entry, then each merged dictionary in order;
            // the first match wins.
            if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var theme) && theme is ResourceDictionary themed
                && themed.TryGetValue(key, out var value))
            {
                return value;
            }

            foreach (var merged in dictionary.MergedDictionaries)
            {
                var found = FindThemed(merged, themeKey, key);
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        private TextBlock Text(string text, string? style = null, double? size = null, FontWeight? weight = null)
        {
            var block = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            // With a named style the foreground is left to the style; only unstyled text gets the
            // primary brush. The style key must exist, as the indexer throws otherwise.
            if (style is not null)
            {
                block.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[style];
            }
            else
            {
                block.Foreground = Brush("JaltatecTextPrimaryBrush");
            }

            // Size and weight are set as local values after the style, so they override the
            // style's setters.
            if (size is double valueSize)
            {
                block.FontSize = valueSize;
            }

            if (weight is FontWeight valueWeight)
            {
                block.FontWeight = valueWeight;
            }

            return block;
        }

        /// <summary>
        /// Returns the same element so it can wrap a call inline.
        /// </summary>
        private static T Centered<T>(T element) where T : FrameworkElement
        {
            element.HorizontalAlignment = HorizontalAlignment.Center;
            return element;
        }
    }
}
