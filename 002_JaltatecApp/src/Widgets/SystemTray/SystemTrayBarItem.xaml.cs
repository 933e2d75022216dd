/*
 * Shows a row of tray icon buttons followed by an overflow toggle, keeping button instances alive
 * across refreshes and drawing drag-and-drop previews. Update stores the visible and overflow
 * lists, sets visibility for the bar, the toggle and the drop zone, then reconciles the icon slots
 * by item Id. ApplyMetrics sets the sizes that later slot creation reuses. Hit testing, insertion
 * indexes and preview offsets all assume that each icon occupies one fixed pitch of icon width
 * plus spacing. While loaded, the control listens for XamlRoot and language changes, re-decodes
 * icons when the scale changes and raises IconDecodePixelsChanged.
 */
using Jaltatec.Core.Localization;
using Jaltatec_App.Icons;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Numerics;
using Windows.UI.ViewManagement;

namespace Jaltatec_App.Widgets.SystemTray;

public sealed partial class SystemTrayBarItem : UserControl
{
    public const int DefaultMaxVisibleItems = 6;

    /// <summary>
    /// Kept in the same order as IconsPanel.Children after each reconcile, so a slot's index times
    /// the pitch gives its x position.
    /// </summary>
    private readonly List<SystemTrayIconHelper.TrayIconSlot> _slots = [];

    private IReadOnlyList<TrayItem> _visibleItems = Array.Empty<TrayItem>();
    private IReadOnlyList<TrayItem> _overflowItems = Array.Empty<TrayItem>();
    /// <summary>
    /// Defaults that hold until ApplyMetrics is called.
    /// </summary>
    private double _buttonHeight = 22;
    private double _iconButtonWidth = 22;
    private double _overflowButtonWidth = 20;
    private double _iconSpacing = 2;
    private readonly LazyToolTip _overflowToolTip;
    private bool _isPopoverOpen;
    private XamlRoot? _subscribedXamlRoot;
    /// <summary>
    /// Last decode size given to the slots, compared in RefreshIconsForCurrentDpi so unchanged
    /// scales do no work.
    /// </summary>
    private int _lastDecodePixels = 16;

    public SystemTrayBarItem()
    {
        InitializeComponent();
        // The tooltip text is computed when shown, so it reflects the overflow count at that
        // moment.
        _overflowToolTip = LazyToolTip.Attach(
            OverflowToggleButton,
            () => SystemTrayStrings.OverflowTooltip(_overflowItems.Count));
        UpdateOverflowLabels();
        Loaded   += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public ButtonBase OverflowButton => OverflowToggleButton;
    public ButtonBase Button => OverflowToggleButton;

    // Raised if the effective XamlRoot scale changes after the bar has been
    // built (e.g. display scaling change while the app is running) and icons
    // were re-decoded at a new resolution.
    public event Action<int>? IconDecodePixelsChanged;

    internal IReadOnlyList<TrayItem> VisibleItems => _visibleItems;
    internal IReadOnlyList<TrayItem> OverflowItems => _overflowItems;
    internal event Action<TrayItem, TrayItemInteraction>? ItemInteracted;
    internal FrameworkElement InlineDropTarget => IconsDropZone;
    internal FrameworkElement HiddenDropTarget => OverflowToggleButton;
    internal Action<SystemTrayIconHelper.TrayIconSlot>? ConfigureDrag { get; set; }

    // Pixel width/height the item renders into, taken from this instance's
    // XamlRoot rather than one shared decode size.
    public int IconDecodePixels => SystemTrayIconHelper.GetDecodePixels(XamlRoot, 16);

    /// <summary>
    /// With width 22 and spacing 2 (pitch 24), x=30 gives 30 % 24 = 6 &lt; 22, so it is over an
    /// icon, while x=23 falls in the gap; any x past the last slot returns false.
    /// </summary>
    internal bool IsOverIcon(double x)
    {
        var pitch = _iconButtonWidth + _iconSpacing;
        return x < _slots.Count * pitch && x % pitch < _iconButtonWidth;
    }

    /// <summary>
    /// Skips the dragged item's own slot, so the result indexes the list without it, and stops at
    /// the first slot whose original midpoint lies right of x. With pitch 24 and slots A,B,C where
    /// A is dragged, x=40: A is skipped, B's midpoint 35 is passed (index 1), C's midpoint 59 stops
    /// the loop, giving 1.
    /// </summary>
    internal int GetInsertionIndex(double x, string key)
    {
        var index = 0;
        for (var i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].Item.PreferenceKey == key)
                continue;

            if (x < i * (_iconButtonWidth + _iconSpacing) + _iconButtonWidth / 2)
                break;
            index++;
        }
        return index;
    }

    /// <summary>
    /// Height 30 clamps to a button height and icon width of 26 and an overflow width of 22;
    /// innerGap 5 rounds half-to-even to 2 spacing. The padding argument is not read.
    /// </summary>
    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _buttonHeight = Math.Clamp(height, 18, 26);
        _iconButtonWidth = Math.Clamp(height, 20, 26);
        _overflowButtonWidth = Math.Clamp(height - 2, 18, 22);
        _iconSpacing = Math.Clamp(Math.Round(innerGap / 2), 1, 4);
        RootPanel.Spacing = _iconSpacing;
        IconsPanel.Spacing = _iconSpacing;
        IconsDropZone.MinWidth = _iconButtonWidth;
        IconsDropZone.MinHeight = _buttonHeight;
        ApplyOverflowButtonSize();

        // Existing buttons are resized here; new ones pick up the same sizes in
        // ReconcileVisibleSlots.
        for (var i = 0; i < _slots.Count; i++)
            ApplyIconButtonSize(_slots[i].Button);
    }

    public void SetPopoverOpen(bool isOpen)
    {
        // Skipping repeated calls avoids swapping styles when the state has not changed.
        if (_isPopoverOpen == isOpen)
            return;

        _isPopoverOpen = isOpen;
        OverflowChevronIcon.Icon = isOpen ? "ArrowUp01Icon" : "ArrowDown01Icon";
        OverflowChevronIcon.Style = (Style)Resources[
            isOpen ? "TrayChevronActiveIconStyle" : "TrayChevronNormalIconStyle"];
        OverflowToggleButton.Style = (Style)Resources[
            isOpen ? "TrayOverflowButtonOpenStyle" : "TrayOverflowButtonStyle"];
        // Sizes are set again after the style swap so the toggle keeps the metrics from
        // ApplyMetrics.
        ApplyOverflowButtonSize();
    }

    internal void Update(IReadOnlyList<TrayItem> visible, IReadOnlyList<TrayItem> overflow)
    {
        _visibleItems = visible;
        _overflowItems = overflow;
        // Items with a PreferenceKey are the user-managed ones; the toggle stays visible while any
        // visible item is managed, since the toggle is also the HiddenDropTarget for hiding items.
        var hasVisibleManagedItem = visible.Any(item => item.PreferenceKey != null);
        var hasOverflowManagedItem = overflow.Any(item => item.PreferenceKey != null);
        var showOverflow = hasVisibleManagedItem || overflow.Count > 0;
        // The bar hides completely only when neither visible nor hidden items exist.
        Visibility = visible.Count == 0 && !showOverflow ? Visibility.Collapsed : Visibility.Visible;
        OverflowHost.Visibility = showOverflow ? Visibility.Visible : Visibility.Collapsed;
        // The drop zone stays visible when there are no inline icons but a managed item is hidden,
        // so that item can still be dragged back into the row.
        IconsDropZone.Visibility = visible.Count > 0 || hasOverflowManagedItem
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateOverflowLabels();

        // Preserve button instances across refreshes.
        ReconcileVisibleSlots(visible);
    }

    /// <summary>
    /// A null key means the dragged item is not in this row; a null index removes the offsets and
    /// the marker. The source slot stays dimmed as long as a key is given, so passing nulls for
    /// both fully resets the preview.
    /// </summary>
    internal void PreviewInsertion(string? key, int? index)
    {
        var sourceIndex = key == null
            ? -1
            : _slots.FindIndex(slot => slot.Item.PreferenceKey == key);
        var pitch = _iconButtonWidth + _iconSpacing;
        var insertionIndex = index ?? -1;
        for (var i = 0; i < _slots.Count; i++)
        {
            UIElement element = _slots[i].Button;
            element.Opacity = i == sourceIndex ? .25 : 1;
            var offset = 0d;
            if (index.HasValue && i != sourceIndex)
            {
                if (sourceIndex >= 0)
                {
                    // Places each slot where it would land after removing the source and inserting
                    // at the index. With slots A,B,C,D, source B (1), insertion 2 and pitch 24: C
                    // (effective 1, below 2) moves by -24 into B's place, while D (effective 2,
                    // shifted to 3) stays put.
                    var effectiveIndex = i > sourceIndex ? i - 1 : i;
                    var displayIndex = effectiveIndex >= insertionIndex
                        ? effectiveIndex + 1
                        : effectiveIndex;
                    offset = (displayIndex - i) * pitch;
                }
                else
                {
                    // An item dragged in from outside only nudges neighbours 4 px apart around the
                    // insertion point.
                    offset = i < insertionIndex ? -4 : 4;
                }
            }
            element.Translation = new Vector3((float)offset, 0, 0);
        }

        InsertionMarker.Visibility = index.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (index.HasValue)
        {
            // For an outside item the marker sits in the gap before slot insertionIndex; for a
            // reorder it sits at the centre of the target position. The clamp keeps it inside the
            // drop zone.
            var markerX = sourceIndex < 0
                ? insertionIndex * pitch - _iconSpacing / 2
                : insertionIndex * pitch + _iconButtonWidth / 2;
            InsertionMarker.Translation = new Vector3((float)Math.Clamp(
                markerX,
                0,
                Math.Max(0, IconsDropZone.ActualWidth - 2)), 0, 0);
        }
    }

    internal void PreviewHidden(bool active)
    {
        HideMarker.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    // Matches _slots against the new visible list by Id, in order, so that
    // existing buttons are reused.
    private void ReconcileVisibleSlots(IReadOnlyList<TrayItem> visible)
    {
        var decodePixels = IconDecodePixels;
        // Recorded here so a later scale check does not decode again at the same size.
        _lastDecodePixels = decodePixels;

        if (visible.Count == 0)
        {
            if (_slots.Count > 0)
            {
                // Pending invokes are cancelled before the slots are dropped.
                for (var i = 0; i < _slots.Count; i++)
                    _slots[i].CancelPendingInvoke();
                _slots.Clear();
                IconsPanel.Children.Clear();
            }
            return;
        }

        // Same Ids in the same order: only the item data is refreshed, and the panel children are
        // left untouched.
        if (HasMatchingIdSequence(visible))
        {
            for (var i = 0; i < visible.Count; i++)
                _slots[i].ApplyItem(visible[i], decodePixels);
            return;
        }

        // One queue per Id handles duplicate Ids: the first old slot with an Id goes to the first
        // new item with that Id, and so on.
        var existingById = new Dictionary<string, Queue<SystemTrayIconHelper.TrayIconSlot>>(StringComparer.Ordinal);
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (!existingById.TryGetValue(slot.Item.Id, out var reusable))
            {
                reusable = new Queue<SystemTrayIconHelper.TrayIconSlot>();
                existingById[slot.Item.Id] = reusable;
            }
            reusable.Enqueue(slot);
        }

        var iconStyle = (Style)Resources["TrayBarIconButtonStyle"];
        var fallbackStyle = (Style)Resources["TrayFallbackIconStyle"];
        var nextSlots = new List<SystemTrayIconHelper.TrayIconSlot>(visible.Count);
        for (var i = 0; i < visible.Count; i++)
        {
            var item = visible[i];
            SystemTrayIconHelper.TrayIconSlot slot;
            if (existingById.TryGetValue(item.Id, out var reusableSlots) && reusableSlots.Count > 0)
            {
                slot = reusableSlots.Dequeue();
                slot.ApplyItem(item, decodePixels);
            }
            else
            {
                // New slots get animated transitions only if system animations are enabled.
                // ConfigureDrag runs only for newly created slots, so it must be set before the
                // first Update for every button to be draggable.
                slot = SystemTrayIconHelper.CreateSlot(
                    item, iconStyle, fallbackStyle, SystemTrayIconHelper.IconSizeDip, decodePixels,
                    onInteracted: OnSlotInteracted);
                if (new UISettings().AnimationsEnabled)
                {
                    slot.Button.TranslationTransition =
                        new Vector3Transition { Duration = TimeSpan.FromMilliseconds(130) };
                    slot.Button.OpacityTransition =
                        new ScalarTransition { Duration = TimeSpan.FromMilliseconds(130) };
                }
                ConfigureDrag?.Invoke(slot);
            }

            // Reused slots are resized too, in case metrics changed since they were created.
            ApplyIconButtonSize(slot.Button);
            nextSlots.Add(slot);
        }

        // Anything left in the pool belongs to an item the new visible list dropped.
        foreach (var pool in existingById.Values)
        {
            while (pool.Count > 0)
                pool.Dequeue().CancelPendingInvoke();
        }

        _slots.Clear();
        _slots.AddRange(nextSlots);

        // The panel is rebuilt in the new order, removing reused buttons and adding them back at
        // their new positions.
        IconsPanel.Children.Clear();
        for (var i = 0; i < _slots.Count; i++)
            IconsPanel.Children.Add(_slots[i].Button);
    }

    private bool HasMatchingIdSequence(IReadOnlyList<TrayItem> visible)
    {
        if (_slots.Count != visible.Count)
            return false;
        for (var i = 0; i < visible.Count; i++)
        {
            if (!string.Equals(_slots[i].Item.Id, visible[i].Id, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    private void OnSlotInteracted(TrayItem item, TrayItemInteraction interaction)
        => ItemInteracted?.Invoke(item, interaction);

    private void ApplyIconButtonSize(Button button)
    {
        button.Height = _buttonHeight;
        button.Width = _iconButtonWidth;
    }

    private void ApplyOverflowButtonSize()
    {
        OverflowToggleButton.Height = _buttonHeight;
        OverflowToggleButton.Width = _overflowButtonWidth;
    }

    /// <summary>
    /// Keeps the automation name in step with the overflow count and updates the tooltip if it is
    /// currently shown.
    /// </summary>
    private void UpdateOverflowLabels()
    {
        var tooltip = SystemTrayStrings.OverflowTooltip(_overflowItems.Count);
        AutomationProperties.SetName(OverflowToggleButton, tooltip);
        _overflowToolTip.RefreshIfOpen();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Own the XamlRoot.Changed subscription here rather than per icon:
        // only ever one instance per bar, re-subscribing is idempotent.
        AttachXamlRoot();
        Strings.LanguageChanged += OnLanguageChanged;
        UpdateOverflowLabels();
        // Pick up a scale change that happened while this view was being
        // built or before it was first attached.
        RefreshIconsForCurrentDpi();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachXamlRoot();
        Strings.LanguageChanged -= OnLanguageChanged;
    }

    // LanguageChanged is static and long-lived — unsubscribing on unload is
    // what stops each fresh bar item accumulating a handler that would keep
    // firing UpdateOverflowLabels against a dead control.
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // LanguageChanged may fire off the UI thread, so the update is queued onto this control's
        // dispatcher; with no dispatcher it runs directly.
        var dispatcher = DispatcherQueue;
        if (dispatcher?.HasThreadAccess == false)
        {
            dispatcher.TryEnqueue(UpdateOverflowLabels);
            return;
        }
        UpdateOverflowLabels();
    }

    private void AttachXamlRoot()
    {
        var xamlRoot = XamlRoot;
        // A no-op for the same root; a new root moves the subscription from the old one.
        if (ReferenceEquals(_subscribedXamlRoot, xamlRoot))
            return;

        DetachXamlRoot();
        _subscribedXamlRoot = xamlRoot;
        if (_subscribedXamlRoot != null)
            _subscribedXamlRoot.Changed += OnXamlRootChanged;
    }

    private void DetachXamlRoot()
    {
        if (_subscribedXamlRoot != null)
        {
            _subscribedXamlRoot.Changed -= OnXamlRootChanged;
            _subscribedXamlRoot = null;
        }
    }

    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
        => RefreshIconsForCurrentDpi();

    // Bitmaps don't track later DPI/scale changes on their own, so re-decode
    // when the XamlRoot's effective scale changes.
    private void RefreshIconsForCurrentDpi()
    {
        var decodePixels = IconDecodePixels;
        // Slots are re-decoded and listeners notified only when the decode size differs from the
        // last one applied.
        if (decodePixels == _lastDecodePixels)
            return;
        _lastDecodePixels = decodePixels;

        for (var i = 0; i < _slots.Count; i++)
            _slots[i].RefreshForDpi(decodePixels);

        IconDecodePixelsChanged?.Invoke(decodePixels);
    }
}
