/*
 * Shows hidden notification-area items as a grid of icon buttons in a popover. A footer names the
 * hovered item, and an empty or loading panel appears when there are no items. Update is the entry
 * point: it records the items, then ReconcileSlots reuses or creates slot buttons, and
 * ArrangeGridSlots places them row by row across the configured column count. Slot callbacks feed
 * hover tracking, ItemInteracted and CloseRequested. Loading subscribes to language and XamlRoot
 * changes so text and icon decode size follow the current language and display scale; unloading
 * drops those subscriptions and cancels pending slot invokes.
 */
using System;
using System.Collections.Generic;
using Jaltatec.Core.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Jaltatec_App.Localization;

namespace Jaltatec_App.Widgets.SystemTray;

/// <summary>
/// Glass grid popover for hidden Windows notification area icons.
/// Content is programmatically populated via <see cref="Update"/>; supports clamped column configuration and DPI-resolved icon decode.
/// </summary>
public sealed partial class SystemTrayPopover : UserControl
{
    /// <summary>
    /// Recommended popover width in DIPs.
    /// </summary>
    public const double RecommendedWidthDip = 240d;

    /// <summary>
    /// Default number of icons per row.
    /// </summary>
    public const int DefaultColumns = 4;

    /// <summary>
    /// Slots in display order; after a non-empty Update, slot i holds _items[i], which
    /// HasMatchingIdSequence relies on.
    /// </summary>
    private readonly List<SystemTrayIconHelper.TrayIconSlot> _slots = new();
    private IReadOnlyList<TrayItem> _items = Array.Empty<TrayItem>();
    /// <summary>
    /// Item under the pointer, shown by name in the footer; it is cleared when the item leaves the
    /// list, when the list becomes empty, or when the control unloads.
    /// </summary>
    private TrayItem? _hoveredItem;
    /// <summary>
    /// Only chooses the empty-state text; it has no visible effect while items are shown.
    /// </summary>
    private bool _isLoading;
    private int _columns = DefaultColumns;
    /// <summary>
    /// Decode size last applied to the slots, starting at 16; RefreshIconsForCurrentDpi compares
    /// against it to skip work when the scale has not changed.
    /// </summary>
    private int _lastDecodePixels = 16;
    /// <summary>
    /// The XamlRoot whose Changed event is subscribed, kept so the handler is removed from that
    /// exact instance even if XamlRoot later points elsewhere.
    /// </summary>
    private Microsoft.UI.Xaml.XamlRoot? _subscribedXamlRoot;

    public SystemTrayPopover()
    {
        InitializeComponent();
        // Sets the header, empty text and footer hint before the control is loaded.
        ApplyLocalizedChrome();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Maximum number of columns in the glass grid (2..6). Assigning clamps the value and re-arranges existing slots without recreating controls.
    /// </summary>
    public int Columns
    {
        get => _columns;
        set
        {
            // Out-of-range values are coerced rather than rejected: 1 becomes 2 and 9 becomes 6.
            var clamped = Math.Clamp(value, 2, 6);
            if (_columns == clamped)
            {
                return;
            }

            _columns = clamped;
            // With no items there are no slots to place; the next rebuild in ReconcileSlots
            // arranges them with the new count.
            if (_items.Count > 0)
            {
                ArrangeGridSlots();
            }
        }
    }

    /// <summary>
    /// Invoked only for newly created slots, so drag setup runs once per button and reused slots
    /// keep what they already have.
    /// </summary>
    internal Action<SystemTrayIconHelper.TrayIconSlot>? ConfigureDrag { get; set; }

    internal event Action<TrayItem, TrayItemInteraction>? ItemInteracted;

    public event Action<int>? IconDecodePixelsChanged;

    public event Action? CloseRequested;

    /// <summary>
    /// Effective icon decode edge length (DIP-derived 16 * raster scale) from the hosting <see cref="XamlRoot"/>.
    /// </summary>
    public int IconDecodePixels => SystemTrayIconHelper.GetDecodePixels(XamlRoot, 16d);

    /// <summary>
    /// Replaces grid content with icons for the supplied hidden tray items.
    /// Reuses slots whose <see cref="TrayItem.Id"/> matches the new sequence; otherwise rebuilds, reusing slots by id.
    /// Passing an empty sequence shows a themed empty state.
    /// </summary>
    /// <param name="hiddenItems">Hidden tray items in desired display order.</param>
    /// <param name="isLoading">When true with no items, shows loading copy instead of the empty-state message.</param>
    internal void Update(IReadOnlyList<TrayItem> hiddenItems, bool isLoading = false)
    {
        // A null list is treated as empty and leads to the empty state.
        _items = hiddenItems ?? Array.Empty<TrayItem>();
        _isLoading = isLoading;

        if (_items.Count == 0)
        {
            // Cancels pending invokes on the dropped slots before they are discarded.
            ClearSlots();
            _hoveredItem = null;
            IconsGrid.Visibility = Visibility.Collapsed;
            FooterPanel.Visibility = Visibility.Collapsed;
            CountText.Visibility = Visibility.Collapsed;
            EmptyStatePanel.Visibility = Visibility.Visible;
            ApplyLocalizedChrome();
            return;
        }

        EmptyStatePanel.Visibility = Visibility.Collapsed;
        IconsGrid.Visibility = Visibility.Visible;
        FooterPanel.Visibility = Visibility.Visible;
        CountText.Visibility = Visibility.Visible;
        CountText.Text = _items.Count.ToString(Strings.Culture);

        ReconcileSlots(_items);
        // A hovered item that is no longer in the list is cleared, so the ApplyLocalizedChrome
        // call below shows the generic hint again.
        if (_hoveredItem is not null && !ContainsId(_items, _hoveredItem.Id))
        {
            _hoveredItem = null;
        }

        ApplyLocalizedChrome();
    }

    private void ReconcileSlots(IReadOnlyList<TrayItem> items)
    {
        // Read once so every slot in this pass decodes at the same size.
        var decode = IconDecodePixels;
        _lastDecodePixels = decode;

        // Fast path for the same ids in the same order: each slot only receives its new item data,
        // and the grid is rebuilt only if the column definitions no longer match _columns.
        if (HasMatchingIdSequence(items))
        {
            for (var i = 0; i < items.Count; i++)
            {
                _slots[i].ApplyItem(items[i], decode);
            }

            if (IconsGrid.ColumnDefinitions.Count != _columns)
            {
                ArrangeGridSlots();
            }

            return;
        }

        // Match by Id so existing Button instances are reused instead of recreated.
        var poolById = new Dictionary<string, Queue<SystemTrayIconHelper.TrayIconSlot>>(StringComparer.Ordinal);
        // Each id maps to a queue, so duplicate ids are handed out in their old order. Example:
        // old [a, b, c] and new [b, a, d] reuse the b and a buttons, create one for d, and leave
        // c's slot in its queue.
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (!poolById.TryGetValue(slot.Item.Id, out var queue))
            {
                queue = new Queue<SystemTrayIconHelper.TrayIconSlot>();
                poolById[slot.Item.Id] = queue;
            }

            queue.Enqueue(slot);
        }

        // Tile and fallback-icon styles come from this control's resources and are passed to each
        // newly created slot.
        var fallbackStyle = (Style)Resources["TrayPopoverFallbackIconStyle"];
        var tileStyle = (Style)Resources["TrayPopoverTileButtonStyle"];
        var next = new List<SystemTrayIconHelper.TrayIconSlot>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            SystemTrayIconHelper.TrayIconSlot reused;
            if (poolById.TryGetValue(item.Id, out var pool) && pool.Count > 0)
            {
                reused = pool.Dequeue();
                reused.ApplyItem(item, decode);
            }
            else
            {
                // A new slot gets a 16 DIP icon at the current decode size and reports
                // interactions and hover back to this control.
                reused = SystemTrayIconHelper.CreateSlot(
                    item,
                    tileStyle,
                    fallbackStyle,
                    16d,
                    decode,
                    OnSlotInteracted,
                    OnSlotHoverChanged);
                ConfigureDrag?.Invoke(reused);
            }

            next.Add(reused);
        }

        // Cancel pending invokes on slots that were not reused.
        foreach (var queue in poolById.Values)
        {
            while (queue.Count > 0)
            {
                queue.Dequeue().CancelPendingInvoke();
            }
        }

        _slots.Clear();
        _slots.AddRange(next);
        // This path always rebuilds the grid because slot order or count may have changed.
        ArrangeGridSlots();
    }

    private void ArrangeGridSlots()
    {
        // Children are removed and re-added so each button lands in the cell for its current
        // index; the button instances themselves are kept.
        IconsGrid.Children.Clear();
        IconsGrid.ColumnDefinitions.Clear();
        IconsGrid.RowDefinitions.Clear();

        for (var column = 0; column < _columns; column++)
        {
            IconsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Ceiling division: 7 slots in 4 columns gives (7 + 3) / 4 = 2 rows.
        var rowCount = (_slots.Count + _columns - 1) / _columns;
        for (var row = 0; row < rowCount; row++)
        {
            IconsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (var i = 0; i < _slots.Count; i++)
        {
            var button = _slots[i].Button;
            // Row-major placement: with 4 columns, slot 5 goes to row 1, column 1.
            Grid.SetRow(button, i / _columns);
            Grid.SetColumn(button, i % _columns);
            IconsGrid.Children.Add(button);
        }
    }

    private void ClearSlots()
    {
        if (_slots.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _slots.Count; i++)
        {
            _slots[i].CancelPendingInvoke();
        }

        _slots.Clear();
        IconsGrid.Children.Clear();
        IconsGrid.RowDefinitions.Clear();
    }

    private bool HasMatchingIdSequence(IReadOnlyList<TrayItem> items)
    {
        // The check is ordinal and position by position; a different count or any reordering fails
        // it and forces the rebuild path.
        if (_slots.Count != items.Count)
        {
            return false;
        }

        for (var i = 0; i < items.Count; i++)
        {
            if (!string.Equals(_slots[i].Item.Id, items[i].Id, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ContainsId(IReadOnlyList<TrayItem> items, string id)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (string.Equals(items[i].Id, id, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private void OnSlotInteracted(TrayItem item, TrayItemInteraction interaction)
    {
        // ItemInteracted is raised before CloseRequested, so handlers receive the item while the
        // popover is still open.
        ItemInteracted?.Invoke(item, interaction);
        // Invoke and DoubleClick close the popover; any other interaction kind leaves it open.
        if (interaction is TrayItemInteraction.Invoke or TrayItemInteraction.DoubleClick)
        {
            CloseRequested?.Invoke();
        }
    }

    private void OnSlotHoverChanged(TrayItem item)
    {
        // Each hover callback replaces the hovered item, and the footer switches between the
        // item-name style and the hint style.
        _hoveredItem = item;
        UpdateFooterHint();
    }

    private void ApplyLocalizedChrome()
    {
        HeaderTitleText.Text = SystemTrayStrings.HiddenIcons;
        // Loading copy comes from the shared localization table, and the empty message comes from
        // the tray strings.
        EmptyStateText.Text = _isLoading
            ? L.T("common.loading")
            : SystemTrayStrings.EmptyHiddenIcons;
        UpdateFooterHint();
    }

    private void UpdateFooterHint()
    {
        if (_hoveredItem is not null)
        {
            FooterHintText.Style = (Style)Resources["TrayPopoverFooterItemNameStyle"];
            FooterHintText.Text = SystemTrayIconHelper.TrayIconSlot.GetDisplayName(_hoveredItem);
            return;
        }

        FooterHintText.Style = (Style)Resources["TrayPopoverFooterHintStyle"];
        FooterHintText.Text = SystemTrayStrings.Hint;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The XamlRoot is attached only once the control is loaded; the decode refresh then picks
        // up a scale that differs from the one last used.
        AttachXamlRoot();
        Strings.LanguageChanged += OnLanguageChanged;
        ApplyLocalizedChrome();
        RefreshIconsForCurrentDpi();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachXamlRoot();
        Strings.LanguageChanged -= OnLanguageChanged;
        _hoveredItem = null;
        // Slots are kept so a reload can reuse them; only their pending invokes are cancelled.
        for (var i = 0; i < _slots.Count; i++)
        {
            _slots[i].CancelPendingInvoke();
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        var queue = DispatcherQueue;
        // LanguageChanged may be raised off the UI thread; in that case the text update is queued
        // to this control's dispatcher instead of running directly.
        if (queue is not null && !queue.HasThreadAccess)
        {
            queue.TryEnqueue(ApplyLocalizedChrome);
            return;
        }

        ApplyLocalizedChrome();
    }

    private void AttachXamlRoot()
    {
        var currentRoot = XamlRoot;
        // Loaded can fire more than once, and the reference check prevents subscribing twice to
        // the same root.
        if (ReferenceEquals(_subscribedXamlRoot, currentRoot))
        {
            return;
        }

        // Unsubscribes from any previous root before switching to the current one.
        DetachXamlRoot();
        _subscribedXamlRoot = currentRoot;
        if (_subscribedXamlRoot is not null)
        {
            _subscribedXamlRoot.Changed += OnXamlRootChanged;
        }
    }

    private void DetachXamlRoot()
    {
        if (_subscribedXamlRoot is not null)
        {
            _subscribedXamlRoot.Changed -= OnXamlRootChanged;
            _subscribedXamlRoot = null;
        }
    }

    private void OnXamlRootChanged(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
    {
        RefreshIconsForCurrentDpi();
    }

    private void RefreshIconsForCurrentDpi()
    {
        var decode = IconDecodePixels;
        // XamlRoot.Changed also fires for size and visibility changes, so an unchanged decode size
        // returns here without touching the slots.
        if (decode == _lastDecodePixels)
        {
            return;
        }

        _lastDecodePixels = decode;
        for (var i = 0; i < _slots.Count; i++)
        {
            _slots[i].RefreshForDpi(decode);
        }

        // Raised only when the size actually changes, after all slots have been refreshed.
        IconDecodePixelsChanged?.Invoke(decode);
    }
}
