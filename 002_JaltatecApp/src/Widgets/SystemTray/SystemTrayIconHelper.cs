using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltatec_App.Icons;

namespace Jaltatec_App.Widgets.SystemTray;

// Helpers for rendering tray-style item icons inside WinUI, with a shared bitmap cache
// and per-DPI decode sizing.
internal static class SystemTrayIconHelper
{
    /// <summary>
    /// Logical icon edge in device-independent pixels. GetDecodePixels scales it into physical
    /// pixels.
    /// </summary>
    public const double IconSizeDip = 16;

    // Small LRU bound for icon bitmaps.
    private const int IconCacheCapacity = 64;

    /// <summary>
    /// Keys compare case-insensitively, so two URIs that differ only in letter case share one
    /// cached bitmap.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, BitmapImage Bitmap)>> CachedIcons =
        new Dictionary<string, LinkedListNode<(string Key, BitmapImage Bitmap)>>(StringComparer.OrdinalIgnoreCase);

    // Head = most recently used; Tail holds the least recently used entry for eviction.
    private static readonly LinkedList<(string Key, BitmapImage Bitmap)> IconRecency =
        new LinkedList<(string Key, BitmapImage Bitmap)>();

    // Fallback double click time when UISettings cannot report one.
    private const int FallbackDoubleClickMs = 500;

    // After a real double tap, swallow the button's Click so the item action does not run twice.
    private const long DoubleTapClickSuppressionMs = 450;

    // Single-click invoke is deferred by this much so a double click can cancel it.
    // Follows the user's double click speed, clamped so single-action clicks never feel laggy.
    private static TimeSpan GetDoubleClickDelay()
    {
        // Creating UISettings or reading from it can throw. Any failure ends in the fallback
        // delay.
        try
        {
            // DoubleClickTime is unsigned. A value above int.MaxValue wraps negative here and
            // falls to the fallback.
            int ms = (int)new Windows.UI.ViewManagement.UISettings().DoubleClickTime;
            if (ms > 0)
            {
                // For example, 1000 ms becomes 700 and 100 ms becomes 150.
                return TimeSpan.FromMilliseconds(Math.Clamp(ms, 150, 700));
            }
        }
        catch
        {
            // Fall through to the fallback delay.
        }
        return TimeSpan.FromMilliseconds(FallbackDoubleClickMs);
    }

    public static int GetDecodePixels(XamlRoot? xamlRoot, double dipSize = IconSizeDip)
    {
        // With no XamlRoot yet, the icon is treated as unscaled.
        double scale = xamlRoot?.RasterizationScale ?? 1.0;
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            scale = 1.0;
        }

        // Never below the DIP size rounded up. For example, 16 DIP at scale 1.25 gives 20 px, at
        // 1.5 gives 24 px, and at 0.5 still gives 16 px.
        return Math.Max((int)Math.Ceiling(dipSize), (int)Math.Ceiling(dipSize * scale));
    }

    // Swaps a file-backed bitmap for the shared cached one at the requested decode size,
    // so repeated slots reuse one bitmap instead of re-decoding.
    public static ImageSource? ResolveCrispSource(ImageSource? source, int decodePixels)
    {
        if (source is null)
        {
            return null;
        }

        // Only URI-backed BitmapImages can be re-decoded. Streams, writeable bitmaps and other
        // sources pass through unchanged.
        if (source is BitmapImage bitmap && bitmap.UriSource is Uri uri)
        {
            // A bitmap already decoded at exactly this physical size is used as is and never
            // enters the cache.
            if (bitmap.DecodePixelType == DecodePixelType.Physical
                && bitmap.DecodePixelWidth == decodePixels
                && bitmap.DecodePixelHeight == decodePixels)
            {
                return bitmap;
            }

            try
            {
                return GetCachedBitmap(uri, decodePixels);
            }
            catch
            {
                // If the cached bitmap cannot be built, the original source stays in use.
                return source;
            }
        }

        return source;
    }

    public static TrayIconSlot CreateSlot(
        TrayItem item,
        Style buttonStyle,
        Style? fallbackIconStyle,
        double iconDipSize,
        int decodePixels,
        Action<TrayItem, TrayItemInteraction>? onInteracted,
        Action<TrayItem>? onHoverChanged = null)
    {
        // Starts collapsed behind the fallback glyph until ApplyIcon finds a usable source.
        Image image = new Image
        {
            Width = iconDipSize,
            Height = iconDipSize,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        HugeIcon fallback = new HugeIcon
        {
            Style = fallbackIconStyle,
            Icon = "AppWindowIcon",
            FontSize = Math.Max(11, iconDipSize - 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Visible
        };

        Grid layer = new Grid
        {
            Width = iconDipSize,
            Height = iconDipSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        layer.Children.Add(image);
        // Later Grid children draw on top. ApplyIcon keeps exactly one of the two visible.
        layer.Children.Add(fallback);

        Button button = new Button
        {
            Style = buttonStyle,
            Content = layer,
            IsRightTapEnabled = true,
            IsDoubleTapEnabled = true
        };

        TrayIconSlot slot = new TrayIconSlot(button, image, fallback, item, onInteracted, onHoverChanged);
        // Forced, because a null icon equals the initial null _appliedRawIcon. Without forcing,
        // the first apply would skip recording decodePixels.
        slot.ApplyItem(item, decodePixels, forceIconRefresh: true);
        return slot;
    }

    private static BitmapImage GetCachedBitmap(Uri uri, int decodePixels)
    {
        // The same file at two scales gets two entries, for example "…|20" and "…|24".
        string key = $"{uri.AbsoluteUri}|{decodePixels}";
        if (CachedIcons.TryGetValue(key, out LinkedListNode<(string Key, BitmapImage Bitmap)>? node))
        {
            // Cache hit: mark as most recently used.
            IconRecency.Remove(node);
            IconRecency.AddFirst(node);
            return node.Value.Bitmap;
        }

        BitmapImage bitmap = new BitmapImage
        {
            DecodePixelType = DecodePixelType.Physical,
            DecodePixelWidth = decodePixels,
            DecodePixelHeight = decodePixels,
            CreateOptions = BitmapCreateOptions.None,
            UriSource = uri
        };

        // The lookup above just missed, so Add cannot hit a duplicate key.
        CachedIcons.Add(key, IconRecency.AddFirst((key, bitmap)));
        // Each miss adds one entry, so dropping a single tail entry restores the bound. The new
        // entry is at the head and is never the one evicted.
        if (CachedIcons.Count > IconCacheCapacity)
        {
            LinkedListNode<(string Key, BitmapImage Bitmap)>? oldest = IconRecency.Last;
            if (oldest is not null)
            {
                // Eviction only drops the cache's reference. A slot still showing this bitmap
                // keeps it.
                CachedIcons.Remove(oldest.Value.Key);
                IconRecency.RemoveLast();
            }
        }

        return bitmap;
    }

    // A tray item button with its icon image, fallback glyph and input handling.
    internal sealed class TrayIconSlot
    {
        private readonly Image _image;
        private readonly HugeIcon _fallback;
        private readonly LazyToolTip _toolTip;
        private readonly Action<TrayItem, TrayItemInteraction>? _onInteracted;
        private readonly Action<TrayItem>? _onHoverChanged;
        private ImageSource? _appliedRawIcon;
        private int _appliedDecodePixels;
        private string? _appliedName;

        // Set by the host while a tile drag is in progress, so the button's Click (fired at
        // pointer release) does not double as an invoke.
        internal bool SuppressDragClick { get; set; }

        private long _suppressClickUntilTick;
        private DispatcherTimer? _pendingInvokeTimer;
        private TrayItem? _pendingInvokeItem;

        public TrayIconSlot(
            Button button,
            Image image,
            HugeIcon fallback,
            TrayItem item,
            Action<TrayItem, TrayItemInteraction>? onInteracted,
            Action<TrayItem>? onHoverChanged)
        {
            Button = button;
            _image = image;
            _fallback = fallback;
            Item = item;
            _onInteracted = onInteracted;
            _onHoverChanged = onHoverChanged;

            // Lazy: the tooltip text is resolved from the current item when it is shown.
            _toolTip = LazyToolTip.Attach(button, () => GetDisplayName(Item));

            button.Click += OnClick;
            button.RightTapped += OnRightTapped;
            // Marked handled so the context menu opens only through RightTapped.
            button.ContextRequested += (_, args) => args.Handled = true;
            button.DoubleTapped += OnDoubleTapped;
            button.Unloaded += OnUnloaded;

            // Cancel and capture loss count as leaving, so the host's hover state is always
            // cleared.
            if (_onHoverChanged is not null)
            {
                button.PointerEntered += OnPointerEntered;
                button.PointerExited += OnPointerExited;
                button.PointerCanceled += OnPointerExited;
                button.PointerCaptureLost += OnPointerExited;
            }
        }

        public Button Button { get; }

        public TrayItem Item { get; private set; }

        // Cancels a deferred single-click invoke that has not fired yet.
        public void CancelPendingInvoke()
        {
            _pendingInvokeTimer?.Stop();
            _pendingInvokeItem = null;
        }

        public void ApplyItem(TrayItem item, int decodePixels, bool forceIconRefresh = false)
        {
            Item = item;

            string name = GetDisplayName(item);
            if (!string.Equals(_appliedName, name, StringComparison.Ordinal))
            {
                // Automation name tracks the live identity. An already-open tooltip refreshes its text.
                _appliedName = name;
                AutomationProperties.SetName(Button, name);
                _toolTip.RefreshIfOpen();
            }

            // Same icon reference counts as unchanged, unless it is a URI bitmap whose decode size
            // differs.
            bool iconUnchanged = !forceIconRefresh
                && ReferenceEquals(_appliedRawIcon, item.Icon)
                && (item.Icon is not BitmapImage bitmap || bitmap.UriSource is null || _appliedDecodePixels == decodePixels);

            if (iconUnchanged)
            {
                return;
            }

            _appliedRawIcon = item.Icon;
            _appliedDecodePixels = decodePixels;
            ApplyIcon(item.Icon, decodePixels);
        }

        // Re-decodes the crisp icon only when the computed decode size actually changes.
        public void RefreshForDpi(int decodePixels)
        {
            if (_appliedDecodePixels == decodePixels)
            {
                return;
            }

            // Recorded even for size-independent sources, so later ApplyItem calls compare against
            // the current size.
            _appliedDecodePixels = decodePixels;

            // Only file-backed BitmapImages are size-dependent; other sources are left untouched.
            if (_appliedRawIcon is BitmapImage bitmap && bitmap.UriSource is not null)
            {
                ApplyIcon(_appliedRawIcon, decodePixels);
            }
        }

        private void ApplyIcon(ImageSource? rawIcon, int decodePixels)
        {
            ImageSource? crisp = SystemTrayIconHelper.ResolveCrispSource(rawIcon, decodePixels);

            if (crisp is not null)
            {
                _image.Source = crisp;
                _image.Visibility = Visibility.Visible;
                _fallback.Visibility = Visibility.Collapsed;
            }
            else
            {
                _image.Source = null;
                _image.Visibility = Visibility.Collapsed;
                _fallback.Visibility = Visibility.Visible;
            }
        }

        // When the item also has a double-click action, the invoke is deferred so a
        // double click can cancel it.
        private void OnClick(object sender, RoutedEventArgs e)
        {
            if (SuppressDragClick)
            {
                return;
            }

            if (_suppressClickUntilTick != 0)
            {
                // Cleared on the first Click after a double tap, so the suppression swallows at
                // most one Click.
                bool suppressed = Environment.TickCount64 <= _suppressClickUntilTick;
                _suppressClickUntilTick = 0;
                if (suppressed)
                {
                    return;
                }
            }

            // Items without Invoke ignore Click entirely, and _onInteracted is not reported.
            if (Item.Invoke is null)
            {
                return;
            }

            if (Item.DoubleClick is not null)
            {
                ScheduleDeferredInvoke(Item);
                return;
            }

            // With no double-click action, the invoke runs at once without the delay.
            ExecuteInvoke(Item);
        }

        // Replaces any earlier deferred invoke so rapid clicks never stack timers.
        private void ScheduleDeferredInvoke(TrayItem item)
        {
            _pendingInvokeItem = item;
            _pendingInvokeTimer ??= new DispatcherTimer();
            // Removing before adding keeps exactly one handler on the reused timer.
            _pendingInvokeTimer.Tick -= OnPendingInvokeTick;
            _pendingInvokeTimer.Tick += OnPendingInvokeTick;
            _pendingInvokeTimer.Stop();
            // Reread on every schedule, so a changed double-click setting takes effect on the next
            // click.
            _pendingInvokeTimer.Interval = GetDoubleClickDelay();
            _pendingInvokeTimer.Start();
        }

        private void OnPendingInvokeTick(object? sender, object e)
        {
            // Captured first, because CancelPendingInvoke clears the field and stops the timer so
            // it fires only once.
            TrayItem? item = _pendingInvokeItem;
            CancelPendingInvoke();
            if (item is not null)
            {
                ExecuteInvoke(item);
            }
        }

        private void ExecuteInvoke(TrayItem item)
        {
            // Uses the item captured at click time, which may differ from Item after a later
            // ApplyItem.
            item.Invoke?.Invoke();
            _onInteracted?.Invoke(item, TrayItemInteraction.Invoke);
        }

        // Right-click opens the item's context menu.
        private void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            // A deferred single-click invoke must never fire once the gesture is a right tap.
            CancelPendingInvoke();
            e.Handled = true;
            Item.ContextMenu?.Invoke(Button);
            _onInteracted?.Invoke(Item, TrayItemInteraction.ContextMenu);
        }

        // A double tap cancels the deferred single-click invoke and runs only the
        // item's double-click action.
        private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            // During a drag, or with no double-click action, the double tap is left unhandled and
            // any pending invoke stays scheduled.
            if (SuppressDragClick || Item.DoubleClick is not Action action)
            {
                return;
            }

            CancelPendingInvoke();
            e.Handled = true;

            // A Click may still follow the double tap; swallow it so Item.Invoke does not run as well.
            _suppressClickUntilTick = Environment.TickCount64 + DoubleTapClickSuppressionMs;
            action();
            _onInteracted?.Invoke(Item, TrayItemInteraction.DoubleClick);
        }

        // The host may rebuild its visual wrapper while a deferred invoke is pending.
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            CancelPendingInvoke();
        }

        private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            _onHoverChanged?.Invoke(Item);
        }

        private void OnPointerExited(object sender, PointerRoutedEventArgs e)
        {
            // A null item tells the host that nothing is hovered.
            _onHoverChanged?.Invoke(null);
        }

        public static string GetDisplayName(TrayItem item)
        {
            // A missing or whitespace-only Name falls back to Id.
            return string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name;
        }
    }
}
