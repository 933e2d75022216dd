using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Jaltatec_App.Widgets.SystemTray;

/// <summary>
/// The "systemTray" module: the other apps' notification-area icons on the bar, split into
/// visible icons and a popover of hidden ones by the saved <see cref="TrayIconPreferences"/>.
/// Icons are reordered by dragging them along the bar and hidden by dropping them on the
/// overflow button; each drop saves new preferences.
/// </summary>
internal sealed class SystemTrayWidgetView : IWidgetModuleView, IPopoverView
{
    /// <summary>
    /// A tray icon's context menu belongs to its app and takes focus from the popover; the popover
    /// stays open this long after one is opened.
    /// </summary>
    private static readonly TimeSpan ContextMenuGrace = TimeSpan.FromSeconds(2);

    private readonly SystemTrayWidgetSource _source;
    private readonly ILogger _logger;
    private readonly Action<TrayIconPreferences> _savePreferences;
    private readonly SystemTrayBarItem _barItem = new();
    /// <summary>
    /// One bitmap per icon file, so an unchanged icon keeps its reference and its slot skips
    /// re-decoding.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _icons = new(StringComparer.OrdinalIgnoreCase);
    private SystemTrayPopover? _popover;
    private JaltatecSettings _settings = new();
    private IReadOnlyList<NotificationAreaItem>? _lastItems;
    private JaltatecSettings? _lastSettings;
    private int _lastMaxVisible;
    private IReadOnlyList<TrayItem> _visible = Array.Empty<TrayItem>();
    private IReadOnlyList<TrayItem> _hidden = Array.Empty<TrayItem>();
    private string? _draggedKey;
    private int? _insertionIndex;
    private DateTime _deferDismissUntil;

    public SystemTrayWidgetView(SystemTrayWidgetSource source, ILogger logger, Action<TrayIconPreferences> savePreferences)
    {
        _source = source;
        _logger = logger;
        _savePreferences = savePreferences;
        _barItem.ConfigureDrag = ConfigureDrag;
        _barItem.ItemInteracted += OnItemInteracted;

        var inline = _barItem.InlineDropTarget;
        inline.AllowDrop = true;
        inline.DragOver += OnInlineDragOver;
        inline.DragLeave += (_, _) => ClearPreview();
        inline.Drop += OnInlineDrop;

        var hidden = _barItem.HiddenDropTarget;
        hidden.AllowDrop = true;
        hidden.DragOver += OnHiddenDragOver;
        hidden.DragLeave += (_, _) => ClearPreview();
        hidden.Drop += OnHiddenDrop;
    }

    public event Action? CloseRequested;

    /// <summary>Set by the page: true while the bar layout is being edited.</summary>
    public Func<bool>? IsEditing { get; set; }

    public string Id => "systemTray";

    public ButtonBase BarItem => _barItem.Button;

    public FrameworkElement BarElement => _barItem;

    /// <summary>Built on first access; ReleasePopover drops it.</summary>
    public FrameworkElement PopoverContent
    {
        get
        {
            if (_popover is null)
            {
                _popover = new SystemTrayPopover { ConfigureDrag = ConfigureDrag };
                _popover.ItemInteracted += OnItemInteracted;
                _popover.CloseRequested += OnPopoverCloseRequested;
                _popover.Update(_hidden);
            }

            return _popover;
        }
    }

    public double PopoverWidthDip => SystemTrayPopover.RecommendedWidthDip;

    public void ReleasePopover()
    {
        if (_popover is not null)
        {
            _popover.ItemInteracted -= OnItemInteracted;
            _popover.CloseRequested -= OnPopoverCloseRequested;
            _popover = null;
        }
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _barItem.ApplyMetrics(height, padding, innerGap);
    }

    public void ApplySettings(JaltatecSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// True while the popover must not close on losing focus: just after an icon's context menu
    /// opened, or while an icon is being dragged.
    /// </summary>
    public bool DeferPopoverDismiss() => _draggedKey is not null || DateTime.UtcNow < _deferDismissUntil;

    public void Refresh(bool popoverOpen)
    {
        _barItem.SetPopoverOpen(popoverOpen);
        var items = _source.Current;
        // The partition is redone only when the icons, the settings snapshot or the limit changed.
        if (!ReferenceEquals(items, _lastItems)
            || !ReferenceEquals(_settings, _lastSettings)
            || _source.MaxVisibleItems != _lastMaxVisible)
        {
            _lastItems = items;
            _lastSettings = _settings;
            _lastMaxVisible = _source.MaxVisibleItems;
            var widgets = _settings.Widgets;
            var showHidden = widgets.GetOption(Id, WidgetOptionCatalog.ShowHiddenTrayIcons) == WidgetOptionCatalog.Enabled;
            var excludeSystem = widgets.GetOption(Id, WidgetOptionCatalog.ExcludeSystemTrayIcons) == WidgetOptionCatalog.Enabled;
            var (visible, hidden) = _settings.TrayIcons.Partition(items, _source.MaxVisibleItems, showHidden, excludeSystem);
            ForgetIcons(items);
            _visible = visible.Select(ToTrayItem).ToList();
            _hidden = hidden.Select(ToTrayItem).ToList();
            _barItem.Update(_visible, _hidden);
            _popover?.Update(_hidden);
        }
    }

    private TrayItem ToTrayItem(NotificationAreaItem item) => new(item.Id, item.Name, IconOf(item.IconPath))
    {
        PreferenceKey = item.PreferenceKey,
        Invoke = () => Act(item, NotificationAreaAction.Invoke, null),
        ContextMenu = element => Act(item, NotificationAreaAction.ContextMenu, AnchorOf(element)),
        DoubleClick = () => Act(item, NotificationAreaAction.DoubleClick, null),
    };

    private BitmapImage? IconOf(string? path)
    {
        if (string.IsNullOrEmpty(path) || !Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (!_icons.TryGetValue(path, out var bitmap))
        {
            bitmap = new BitmapImage { UriSource = uri };
            _icons[path] = bitmap;
        }

        return bitmap;
    }

    /// <summary>Bitmaps of icons that left the notification area are let go.</summary>
    private void ForgetIcons(IReadOnlyList<NotificationAreaItem> items)
    {
        var live = items.Select(item => item.IconPath).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in _icons.Keys.Where(path => !live.Contains(path)).ToList())
        {
            _icons.Remove(path);
        }
    }

    /// <summary>
    /// The bottom-left corner of the icon in screen pixels, where the app's menu opens; null when
    /// the icon is not in a window.
    /// </summary>
    private static NotificationMenuAnchor? AnchorOf(FrameworkElement element)
    {
        if (element.XamlRoot is not { } root)
        {
            return null;
        }

        var point = element.TransformToVisual(null).TransformPoint(new Point(0, element.ActualHeight));
        var scale = root.RasterizationScale;
        var position = AppWindow.GetFromWindowId(root.ContentIslandEnvironment.AppWindowId).Position;
        return new NotificationMenuAnchor(
            position.X + (int)Math.Round(point.X * scale),
            position.Y + (int)Math.Round(point.Y * scale));
    }

    private async void Act(NotificationAreaItem item, NotificationAreaAction action, NotificationMenuAnchor? anchor)
    {
        try
        {
            if (!await _source.TryActAsync(item, action, anchor))
            {
                _logger.Warning($"Tray icon {item.Name} did not accept {action}.");
            }
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not send {action} to tray icon {item.Name}.", exception);
        }
    }

    private void OnItemInteracted(TrayItem item, TrayItemInteraction interaction)
    {
        if (interaction == TrayItemInteraction.ContextMenu)
        {
            _deferDismissUntil = DateTime.UtcNow + ContextMenuGrace;
        }
    }

    private void OnPopoverCloseRequested() => CloseRequested?.Invoke();

    /// <summary>
    /// Every slot of the bar and the popover: icons the user can place are draggable, and a click
    /// is swallowed while the bar layout is edited or an icon is being dragged.
    /// </summary>
    private void ConfigureDrag(SystemTrayIconHelper.TrayIconSlot slot)
    {
        var button = slot.Button;
        button.CanDrag = true;
        button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) =>
            slot.SuppressDragClick = _draggedKey is not null || IsEditing?.Invoke() == true), true);
        button.DragStarting += (_, args) =>
        {
            // Icons without a preference key cannot be placed, and the bar layout editor owns
            // dragging while it runs.
            if (slot.Item.PreferenceKey is not { } key || IsEditing?.Invoke() == true)
            {
                args.Cancel = true;
                return;
            }

            _draggedKey = key;
            slot.SuppressDragClick = true;
            args.Data.SetText(key);
            args.Data.RequestedOperation = DataPackageOperation.Move;
        };
        button.DropCompleted += (_, _) =>
        {
            _draggedKey = null;
            slot.SuppressDragClick = false;
            ClearPreview();
        };
    }

    private void OnInlineDragOver(object sender, DragEventArgs e)
    {
        if (_draggedKey is not { } key)
        {
            return;
        }

        e.AcceptedOperation = DataPackageOperation.Move;
        _insertionIndex = _barItem.GetInsertionIndex(e.GetPosition(_barItem.InlineDropTarget).X, key);
        _barItem.PreviewInsertion(key, _insertionIndex);
    }

    private void OnInlineDrop(object sender, DragEventArgs e)
    {
        if (_draggedKey is { } key && _insertionIndex is { } index)
        {
            Save(key, index);
        }

        ClearPreview();
    }

    private void OnHiddenDragOver(object sender, DragEventArgs e)
    {
        // Only a visible icon can be hidden; a hidden one dropped here changes nothing.
        if (_draggedKey is not { } key || !_visible.Any(item => item.PreferenceKey == key))
        {
            return;
        }

        e.AcceptedOperation = DataPackageOperation.Move;
        _barItem.PreviewHidden(true);
    }

    private void OnHiddenDrop(object sender, DragEventArgs e)
    {
        if (_draggedKey is { } key && _visible.Any(item => item.PreferenceKey == key))
        {
            Save(key, null);
        }

        ClearPreview();
    }

    /// <summary>A null index hides the icon; otherwise it is shown at that place on the bar.</summary>
    private void Save(string key, int? index)
    {
        var visibleKeys = _visible.Select(item => item.PreferenceKey).OfType<string>().ToList();
        _savePreferences(_settings.TrayIcons.Move(key, index, visibleKeys));
    }

    private void ClearPreview()
    {
        _insertionIndex = null;
        _barItem.PreviewInsertion(null, null);
        _barItem.PreviewHidden(false);
    }
}
