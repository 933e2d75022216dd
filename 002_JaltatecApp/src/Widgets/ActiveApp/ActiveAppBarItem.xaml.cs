/*
 * Shows the foreground app's name and icon on a bar button, and skips UI writes whose values have
 * not changed since the last Update. Icons are decoded at a physical pixel size derived from the
 * XamlRoot's rasterization scale. While loaded, the control listens to XamlRoot.Changed so that a
 * DPI change re-decodes the current icon. Decoded bitmaps sit in a static least-recently-used
 * cache shared by all instances, keyed by path and pixel size. SetDisplay and Update both end in
 * ApplyIconVisibility, which chooses between the bitmap and a named fallback icon.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec_App.Localization;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltatec.Core.Models;
using System;

namespace Jaltatec_App.Widgets.ActiveApp;

/// <summary>
/// Custom control for displaying active application information.
/// </summary>
public sealed partial class ActiveAppBarItem : UserControl
{
    /// <summary>
    /// When a 33rd entry is added, the least recently used one is evicted.
    /// </summary>
    private const int IconCacheCapacity = 32;

    /// <summary>
    /// Maps a "path|pixels" key to its node in IconRecency, so a hit can be moved to the front
    /// without searching the list. Keys match ignoring case, like Update's path comparison.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string key, BitmapImage bitmap)>> CachedIcons =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The front holds the most recently used entry and the back holds the next one to evict; it
    /// always holds the same entries as CachedIcons.
    /// </summary>
    private static readonly LinkedList<(string key, BitmapImage bitmap)> IconRecency = new();
    private const double IconSizeDip = 16.0;
    private bool _showIcon = true;
    private string _display = "both";
    private string _lastName;
    /// <summary>
    /// Nullable, so the first Update always sets the opacity.
    /// </summary>
    private bool? _lastHighlighted;
    private string _lastIconPath;
    /// <summary>
    /// Zero means no bitmap is currently decoded.
    /// </summary>
    private int _lastDecodePixels;
    private string _lastFallbackIcon;
    private bool _hasIcon;
    private XamlRoot _subscribedXamlRoot;

    public ActiveAppBarItem()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachXamlRoot();
        RefreshIconForCurrentDpi();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachXamlRoot();

    private void AttachXamlRoot()
    {
        var root = XamlRoot;
        // Returns early when Loaded fires again on the same root, so the handler is not subscribed
        // twice.
        if (ReferenceEquals(_subscribedXamlRoot, root)) return;

        // Unsubscribes from the previous root before switching to the new one.
        DetachXamlRoot();
        _subscribedXamlRoot = root;
        if (_subscribedXamlRoot != null)
            _subscribedXamlRoot.Changed += OnXamlRootChanged;
    }

    private void DetachXamlRoot()
    {
        if (_subscribedXamlRoot == null) return;
        _subscribedXamlRoot.Changed -= OnXamlRootChanged;
        _subscribedXamlRoot = null;
    }

    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => RefreshIconForCurrentDpi();

    private void RefreshIconForCurrentDpi()
    {
        if (string.IsNullOrWhiteSpace(_lastIconPath)) return;
        var decodePixels = GetDecodePixels();
        // Changed also fires for size and visibility changes, so the icon is re-decoded only when
        // the pixel size actually differs.
        if (decodePixels == _lastDecodePixels) return;
        ActiveAppIcon.Source = GetCachedIcon(_lastIconPath, decodePixels);
        _lastDecodePixels = decodePixels;
    }

    private int GetDecodePixels()
    {
        var scale = XamlRoot?.RasterizationScale ?? 1.0;
        // For example, scale 1.5 gives ceil(24) = 24 and scale 1.25 gives 20; any scale at or
        // below 1 clamps to 16.
        return Math.Max(16, (int)Math.Ceiling(IconSizeDip * scale));
    }

    public ButtonBase Button => ItemButton;

    public void ApplyMetrics(double height, Thickness padding)
    {
        ItemButton.Height = height;
        ItemButton.Padding = padding;
    }

    public void SetDisplay(string display)
    {
        if (_display == display) return;
        _display = display;
        // Only "text" hides the icons and only "icon" hides the text; any other value shows both.
        _showIcon = display != "text";
        ActiveAppText.Visibility = display == "icon" ? Visibility.Collapsed : Visibility.Visible;
        ApplyIconVisibility();
    }

    public void Update(ActiveWindowInfo activeWindow, bool highlighted, string iconPath)
    {
        // A null window or a blank name falls back to the localized desktop label.
        var appName = string.IsNullOrWhiteSpace(activeWindow?.DisplayName) ? L.T("common.desktop") : activeWindow.DisplayName;

        if (!string.Equals(_lastName, appName, StringComparison.Ordinal))
        {
            _lastName = appName;
            ActiveAppText.Text = appName;
            ToolTipService.SetToolTip(ItemButton, appName);
            AutomationProperties.SetName(ItemButton, $"{L.T("activeApp.name")}: {appName}");
        }

        if (_lastHighlighted != highlighted)
        {
            _lastHighlighted = highlighted;
            ItemButton.Opacity = highlighted ? 1.0 : 0.68;
        }

        if (!string.IsNullOrWhiteSpace(iconPath))
        {
            var decodePixels = GetDecodePixels();
            // Re-decodes when the path differs ignoring case, or when the DPI changed since the
            // last decode.
            if (!string.Equals(_lastIconPath, iconPath, StringComparison.OrdinalIgnoreCase) ||
                _lastDecodePixels != decodePixels)
            {
                ActiveAppIcon.Source = GetCachedIcon(iconPath, decodePixels);
                _lastIconPath = iconPath;
                _lastDecodePixels = decodePixels;
            }

            _hasIcon = true;
        }
        else
        {
            if (_lastIconPath != null)
            {
                _lastIconPath = null;
                _lastDecodePixels = 0;
                ActiveAppIcon.Source = null;
            }

            // Compares against the localized desktop label, so an app whose display name equals
            // that label also gets the computer icon.
            var fallbackIcon = string.Equals(appName, L.T("common.desktop"), StringComparison.OrdinalIgnoreCase)
                ? "ComputerIcon"
                : "AppWindowIcon";
            if (!string.Equals(_lastFallbackIcon, fallbackIcon, StringComparison.Ordinal))
            {
                _lastFallbackIcon = fallbackIcon;
                ActiveAppFallbackIcon.Icon = fallbackIcon;
            }

            _hasIcon = false;
        }

        ApplyIconVisibility();
    }

    private void ApplyIconVisibility()
    {
        ActiveAppIcon.Visibility = _showIcon && _hasIcon ? Visibility.Visible : Visibility.Collapsed;
        ActiveAppFallbackIcon.Visibility = _showIcon && !_hasIcon ? Visibility.Visible : Visibility.Collapsed;
    }

    private static BitmapImage GetCachedIcon(string iconPath, int decodePixels)
    {
        // For example, path "C:\a.png" at 24 pixels gives the key "C:\a.png|24".
        var key = $"{iconPath}|{decodePixels}";
        if (CachedIcons.TryGetValue(key, out var existing))
        {
            // A hit moves its node to the front, which marks it as most recently used.
            IconRecency.Remove(existing);
            IconRecency.AddFirst(existing);
            return existing.Value.bitmap;
        }

        var bitmap = new BitmapImage
        {
            DecodePixelType = DecodePixelType.Physical,
            DecodePixelWidth = decodePixels,
            DecodePixelHeight = decodePixels,
            CreateOptions = BitmapCreateOptions.None,
            UriSource = new Uri(iconPath)
        };

        CachedIcons.Add(key, IconRecency.AddFirst((key, bitmap)));
        // Each call adds one entry, so removing a single entry from the tail keeps the count at
        // capacity.
        if (CachedIcons.Count > IconCacheCapacity)
        {
            var oldest = IconRecency.Last;
            if (oldest != null)
            {
                CachedIcons.Remove(oldest.Value.key);
                IconRecency.RemoveLast();
            }
        }

        return bitmap;
    }
}
