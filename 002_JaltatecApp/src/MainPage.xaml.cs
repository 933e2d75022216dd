/*
 * Hosts widget module views in three anchored region panels (left, center, right) and relays
 * button, menu and Control Center events to whoever subscribes. Each region holds named area
 * hosts, and each host holds cached item slots that wrap a module's bar element. Settings
 * snapshots arrive through UpdateModules, UpdateWidgets and UpdateAppearance. ApplyLayout resolves
 * the areas and rebuilds the panels from the cached hosts and slots, but skips the work when the
 * snapshot instance or a derived order key is unchanged. In edit mode, pointer drags on slot
 * overlays and area handles measure lanes once, preview the reorder with composition translations,
 * and on release call Commit, which applies a BarLayoutEditor edit, re-lays out the bar and raises
 * LayoutChanged. The Control Center panel is built lazily and receives the last stored refresh
 * inputs.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.SystemTray;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Globalization;
using System.Numerics;
using Windows.Foundation;
using Windows.System;

using Jaltatec_App.Localization;

namespace Jaltatec_App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Key of the composition Translation property that SetIsTranslationEnabled turns on. Drag
    /// movement, reorder previews and settle animations all insert, stop or animate this one key.
    /// </summary>
    private const string DragTranslation = "Translation";
    /// <summary>
    /// Tag on the configure entry of a context flyout. GetOrCreateSlot looks for it so the entry is
    /// added only once per flyout.
    /// </summary>
    private const string ConfigureMenuTag = "jaltatec.configure";
    /// <summary>
    /// Length of every reorder and settle animation started by AnimateDragTranslation.
    /// </summary>
    private static readonly TimeSpan DragAnimationDuration = TimeSpan.FromMilliseconds(175);

    /// <summary>
    /// Views keyed by module id, ignoring case, so lookups by "clock", "activeApp" or an open
    /// module id match regardless of letter case.
    /// </summary>
    private readonly Dictionary<string, IWidgetModuleView> _modules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The drag in progress, from press in BeginDrag until EndDrag. While it is non-null, a second
    /// press starts no drag and hover restyling is suppressed.
    /// </summary>
    private BarDrag? _drag;
    /// <summary>
    /// The last ended drag whose settle animation may still be running. RestoreDragLayer clears its
    /// shadow and z-indices, and hover handlers leave its root's z-index alone until then.
    /// </summary>
    private BarDrag? _settlingDrag;
    /// <summary>
    /// Edit slots per item id, created once and reused by every later layout rebuild.
    /// </summary>
    private readonly Dictionary<string, BarItemSlot> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Area hosts keyed by area id with an ordinal, case-sensitive comparer, unlike the item
    /// dictionaries. Hosts whose area is no longer resolved are dropped at the end of ApplyLayout.
    /// </summary>
    private readonly Dictionary<string, AreaHost> _areaHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Overlay canvas holding the drop indicator, created on the first activated drag and then
    /// reused.
    /// </summary>
    private Canvas? _dropLayer;
    private Border? _dropIndicator;
    /// <summary>
    /// Region spacing used outside edit mode; UpdateAppearance recomputes it from the appearance
    /// settings.
    /// </summary>
    private double _normalSpacing = 4;
    /// <summary>
    /// Inner gap handed to modules through ApplyMetrics; it holds the vertical padding value chosen
    /// in UpdateAppearance.
    /// </summary>
    private double _innerGap = 4;

    // The Control Center panel, created on demand. State updates are no-ops
    // while it is absent; the latest inputs are replayed when it is created.
    private ControlCenter? _controlCenter;

    // Last refresh inputs, replayed to panels created after the latest
    // refresh — see [GetOrCreateControlCenter].
    private (MediaState Media, JaltatecSettings Settings)? _lastControlCenterMedia;
    /// <summary>
    /// Each tuple holds the arguments of the matching Update call and stays null until that call
    /// has run once.
    /// </summary>
    private (SystemWidgetState State, JaltatecSettings Settings)? _lastControlCenterWidgets;
    private (JaltatecSettings Settings, bool HasBackdrop)? _lastControlCenterAppearance;

    public MainPage()
    {
        InitializeComponent();
    }

    /// <summary>Raised when the bar's Control Center button is clicked.</summary>
    public event Action? ControlCenterRequested;

    /// <summary>
    /// Relayed from the Control Center panel. Subscribers attach to the page once and are reached
    /// from whichever panel instance is live.
    /// </summary>
    public event Action<ControlCenterAction>? ControlCenterActionRequested;
    public event Action? ControlCenterSettingsRequested;
    public event Action? ExitRequested;
    public event Action<int>? ControlCenterVolumeChanged;
    public event Action? ControlCenterMuteRequested;

    /// <summary>Raised with a module id and its left edge in physical pixels
    /// when the module's popover should open.</summary>
    public event Action<string, int>? ModulePopoverRequested;

    /// <summary>The Control Center panel, created on first use.</summary>
    public ControlCenter GetOrCreateControlCenter()
    {
        // Later calls return the cached panel. After ReleaseControlCenter, a fresh panel is built
        // and wired again.
        if (_controlCenter is not null) return _controlCenter;

        var panel = new ControlCenter();
        // Each lambda reads the page event when it fires, so handlers subscribed to the page after
        // the panel was built still receive the call.
        panel.ActionRequested += action => ControlCenterActionRequested?.Invoke(action);
        panel.SettingsRequested += () => ControlCenterSettingsRequested?.Invoke();
        panel.VolumeChanged += percentage => ControlCenterVolumeChanged?.Invoke(percentage);
        panel.MuteRequested += () => ControlCenterMuteRequested?.Invoke();
        panel.MediaCommandRequested += command => MediaCommandRequested?.Invoke(command);
        // The panel is freshly constructed, so replay the last refresh inputs.
        if (_lastControlCenterAppearance is { } appearance)
            panel.UpdateAppearance(appearance.Settings, appearance.HasBackdrop);
        // Replays run before the panel is cached and returned, so the caller receives a panel
        // already showing the latest state.
        if (_lastControlCenterWidgets is { } widgets)
            panel.UpdateWidgets(widgets.State, widgets.Settings);
        if (_lastControlCenterMedia is { } media)
            panel.UpdateMedia(media.Media, media.Settings);

        // Cached only after wiring and replay are done.
        _controlCenter = panel;
        return panel;
    }

    /// <summary>Drops the reference to the panel; call on close.
    /// </summary>
    public void ReleaseControlCenter() => _controlCenter = null;

    /// <summary>
    /// The module's bar position, in physical pixels, for anchoring a module
    /// popover. False when the module is absent or not currently in a XAML tree.
    /// </summary>
    internal bool TryGetModuleAnchorPx(string id, out int anchorLeftPx)
    {
        // Preset so the out value is 0 on both false paths.
        anchorLeftPx = 0;
        // The property pattern requires a non-null BarItem that has a XamlRoot. False therefore
        // covers both an unknown id and a bar item that is not in a live tree.
        if (!_modules.TryGetValue(id, out var module) || module.BarItem is not { XamlRoot: { } root })
            return false;

        // TransformToVisual(null) maps to the window's root, so the transformed origin is the
        // item's left edge in device-independent pixels.
        var point = module.BarItem.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        // Multiplying by RasterizationScale gives physical pixels. For example, X = 100.4 at scale
        // 1.5 becomes 150.6, which rounds to 151.
        anchorLeftPx = (int)Math.Round(point.X * root.RasterizationScale);
        return true;
    }

    public event Action<MediaCommand>? MediaCommandRequested;
    public event Action<string>? WidgetConfigurationRequested;

    /// <summary>Creates a module's view on demand before its bar slot is built.</summary>
    internal Action<string>? EnsureModuleView { get; set; }

    /// <summary>Registers a module view and wires its bar button.</summary>
    internal void AddModule(IWidgetModuleView view)
    {
        // The indexer replaces any view already stored under this id instead of throwing.
        _modules[view.Id] = view;
        // The system tray view reads edit mode through a delegate, so it always sees the current
        // flag rather than a copy taken here.
        if (view is SystemTrayWidgetView systemView)
            systemView.IsEditing = () => _editing;

        var button = view.BarItem;
        if (button is not null)
        {
            // The anchor is measured when the popover is requested, so it reflects where the
            // button sits at click time rather than when the module was added.
            void RequestPopover()
            {
                var point = button.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
                // A button outside a XAML tree falls back to scale 1.
                var scale = button.XamlRoot?.RasterizationScale ?? 1d;
                ModulePopoverRequested?.Invoke(view.Id, (int)Math.Round(point.X * scale));
            }

            // The module handles the click first. Only when TryInvokeBarAction returns false does
            // the popover request go out.
            button.Click += (_, _) =>
            {
                if (!view.TryInvokeBarAction())
                    RequestPopover();
            };
            // A module with its own bar action still offers its popover
            // through the context menu.
            if (view.HasBarAction)
            {
                // This menu replaces any ContextFlyout already on the button. GetOrCreateSlot
                // later reuses it for the configure entry.
                var item = new MenuFlyoutItem { Text = L.T("bar.openDetails") };
                item.Click += (_, _) => RequestPopover();
                var flyout = new MenuFlyout();
                flyout.Items.Add(item);
                button.ContextFlyout = flyout;
            }
        }
        // Applies the last appearance geometry, so a module added after UpdateAppearance matches
        // the others. Before any appearance refresh, nothing is applied.
        if (_itemMetrics is { } metrics)
            view.ApplyMetrics(metrics.Height, metrics.Padding, _innerGap);

        // Clearing all three caches makes the next ApplyLayout and the next option pass run even
        // for the same settings instance, so the new module gets its slot and options.
        _lastAppliedOrderKey = null;
        _lastOrderSettings = null;
        _lastOptionsSettings = null;
    }

    /// <summary>
    /// Discards a module and takes its bar element (or its edit slot) out of
    /// the bar.
    /// </summary>
    internal void RemoveModule(string id)
    {
        // An unknown id returns without touching the layout or the caches.
        if (!_modules.Remove(id, out var view))
            return;

        // A slotted element lives inside the slot's Grid. Teardown unregisters the visibility
        // callback, removes the slot root from its host, and detaches the element so it can be
        // parented again later.
        if (_slots.Remove(id, out var slot))
        {
            // A token of 0 means no callback is registered; it is reset to 0 after unregistering.
            if (slot.VisibilityCallbackToken != 0)
            {
                slot.Element.UnregisterPropertyChangedCallback(
                    UIElement.VisibilityProperty, slot.VisibilityCallbackToken);
                slot.VisibilityCallbackToken = 0;
            }
            if (slot.Root.Parent is Panel parent)
                parent.Children.Remove(slot.Root);
            slot.Root.Children.Remove(slot.Element);
        }
        else if (view.BarElement.Parent is Panel parent)
        {
            parent.Children.Remove(view.BarElement);
        }

        // As in AddModule, invalidating the caches lets the next update rebuild the layout without
        // the removed id.
        _lastAppliedOrderKey = null;
        _lastOrderSettings = null;
        _lastOptionsSettings = null;
    }

    /// <summary>
    /// Refreshes every enabled and available module with the given settings
    /// and open state.
    /// </summary>
    internal void UpdateModules(JaltatecSettings settings, string? openModuleId)
    {
        // Layout is reapplied before refreshing; ApplyLayout returns at once when the same
        // snapshot instance was already laid out.
        ApplyWidgetOrder(settings);

        // Configurable modules re-read their options only when the settings
        // snapshot instance changed.
        var optionsChanged = !ReferenceEquals(_lastOptionsSettings, settings);

        // Disabled or unavailable modules are skipped entirely: they get no options, no settings
        // and no refresh.
        foreach (var module in _modules.Values)
        {
            if (settings.Widgets.IsEnabled(module.Id) && module.IsAvailable)
            {
                if (optionsChanged)
                    (module as IConfigurableWidgetView)?.ApplyOptions(settings.Widgets);
                if (module is SystemTrayWidgetView systemView)
                    systemView.ApplySettings(settings);
                // Only the module whose id equals openModuleId, ignoring case, is refreshed as
                // open; a null id marks none as open.
                module.Refresh(string.Equals(module.Id, openModuleId, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Recorded after the loop, so a later call with the same instance skips ApplyOptions.
        _lastOptionsSettings = settings;
    }

    public void UpdateActiveApplication(
        ActiveWindowInfo activeWindow,
        bool highlighted,
        JaltatecSettings settings,
        string? iconPath)
    {
        // Updates only when the activeApp widget is enabled in settings and its view implements
        // the active-app interface.
        if (settings.Widgets.ActiveApp && _modules.TryGetValue("activeApp", out var view)
            && view is IActiveAppWidgetView active)
            active.UpdateActiveApplication(activeWindow, highlighted, iconPath);
    }

    public void UpdateClock(DateTime now, JaltatecSettings settings)
    {
        // Unlike the active app, the clock is updated whenever its view exists, without checking
        // the enabled flag.
        if (_modules.TryGetValue("clock", out var view) && view is IClockWidgetView clock)
            clock.UpdateClock(now, settings.Appearance);
    }

    public void UpdateWidgets(SystemWidgetState state, JaltatecSettings settings)
    {
        // Runs the layout pass; with the same settings instance as the last pass, it stops at the
        // reference check.
        ApplyWidgetOrder(settings);
        // Stored even when no panel exists, so GetOrCreateControlCenter can replay it later.
        _lastControlCenterWidgets = (state, settings);
        _controlCenter?.UpdateWidgets(state, settings);
    }

    private void ApplyWidgetOrder(JaltatecSettings settings)
        => ApplyLayout(settings);

    // The dirty key includes availability: a region whose resolved
    // availability flips triggers a rebuild even when the settings lists
    // are unchanged.
    private string? _lastAppliedOrderKey;
    /// <summary>
    /// Settings instance of the last ApplyLayout call. A reference match returns before the order
    /// key is even built.
    /// </summary>
    private JaltatecSettings? _lastOrderSettings;

    // Options are re-read only on a different snapshot instance.
    private JaltatecSettings? _lastOptionsSettings;

    /// <summary>
    /// Newest snapshot fed to the layout. Commit edits from it and the move-to menu reads areas
    /// from it. It stays null until the first ApplyLayout, which makes Commit a no-op until then.
    /// </summary>
    private JaltatecSettings? _currentSettings;

    /// <summary>
    /// Rebuilds all three regions from the resolved areas of the settings.
    /// </summary>
    private void ApplyLayout(JaltatecSettings settings, bool force = false)
    {
        // Unless force is set, the same instance as last time is treated as unchanged without any
        // comparison.
        if (!force && ReferenceEquals(_lastOrderSettings, settings)) return;
        // Both fields are updated before the key check, so even when the key matches, Commit and
        // the menus use this newest instance.
        _lastOrderSettings = settings;
        _currentSettings = settings;

        var areas = BarAreas.Resolve(settings.Widgets);
        // Each resolved area contributes its id, name, anchor and comma-joined available item ids;
        // areas are joined with ';' and the result is lower-cased. For example, an area whose
        // available items are clock and battery ends with "clock,battery", so hiding the battery
        // changes the key.
        var key = string.Join(";", areas.Select(area =>
            $"{area.Id}:{area.Name}:{area.Anchor}:" +
            $"{string.Join(",", area.Items.Where(IsAvailable))}")).ToLowerInvariant();
        // An unchanged key means the same areas hold the same available items in the same order,
        // so the tree is left as it is.
        if (!force && string.Equals(_lastAppliedOrderKey, key, StringComparison.Ordinal)) return;

        // A live drag holds geometry measured from the old tree, so it is ended without committing
        // before the children are cleared.
        CancelDrag();

        // A UIElement can have only one parent, so every panel that may hold a cached host root or
        // slot root is emptied before those roots are added again.
        LeftWidgets.Children.Clear();
        CenterWidgets.Children.Clear();
        RightWidgets.Children.Clear();
        ItemPool.Children.Clear();
        // Existing area hosts are kept and only emptied.
        foreach (var host in _areaHosts.Values)
            host.Items.Children.Clear();

        // Area ids resolved in this pass; hosts for any other id are dropped afterwards.
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var area in areas)
        {
            live.Add(area.Id);
            // Host objects persist across rebuilds, so their handlers and flyouts are created only
            // once per area id.
            var host = GetOrCreateHost(area.Id);
            host.Name = area.Name;
            host.Placeholder.Text = area.Name;
            ToolTipService.SetToolTip(host.Handle,
                $"Área \"{area.Name}\" · arraste para mover, clique direito para renomear ou remover");
            // Hosts are appended to their anchor's panel in resolved order, so areas sharing an
            // anchor appear in settings order.
            GetPanel(area.Anchor).Children.Add(host.Root);
            foreach (var id in area.Items.Where(IsAvailable))
            {
                var slot = GetOrCreateSlot(id);
                // A null slot means no element exists for the id even after EnsureModuleView, so
                // the id is left out of the bar.
                if (slot is not null) host.Items.Children.Add(slot.Root);
            }
        }

        // ToList takes a snapshot of the keys first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var retired in _areaHosts.Keys.Where(id => !live.Contains(id)).ToList())
            _areaHosts.Remove(retired);

        // Reapplies spacing, styles and placeholders, since host emptiness may have changed.
        UpdateEditChrome();
        // Stored only once the rebuild has completed.
        _lastAppliedOrderKey = key;
    }

    // Unknown ids count as available; known modules report their own state.
    private bool IsAvailable(string id) =>
        !_modules.TryGetValue(id, out var module) || module.IsAvailable;

    private FrameworkElement? GetItemElement(string id)
    {
        // The built-in Control Center button stands in for the "controlcenter" id; every other id
        // needs a module view.
        if (string.Equals(id, "controlcenter", StringComparison.OrdinalIgnoreCase))
            return ControlCenterButton;
        return _modules.TryGetValue(id, out var module) ? module.BarElement : null;
    }

    /// <summary>
    /// Every value other than Left and Center falls to the right panel.
    /// </summary>
    private StackPanel GetPanel(WidgetRegion region) => region switch
    {
        WidgetRegion.Left => LeftWidgets,
        WidgetRegion.Center => CenterWidgets,
        _ => RightWidgets
    };

    public event Action? LayoutEditRequested;
    public event Action? LayoutEditFinished;

    /// <summary>Raised after an edit commits a new layout; the caller
    /// persists it.</summary>
    public event Action<JaltatecSettings>? LayoutChanged;

    public bool IsEditingLayout => _editing;

    private BarItemSlot? GetOrCreateSlot(string id)
    {
        // Slots are cached, so overlays, badges, menus and callbacks are built once per id.
        if (_slots.TryGetValue(id, out var existing)) return existing;
        // Asks the host to create a missing module view; the Control Center button needs none.
        if (!_modules.ContainsKey(id) && !string.Equals(id, "controlcenter", StringComparison.OrdinalIgnoreCase))
            EnsureModuleView?.Invoke(id);
        var element = GetItemElement(id);
        if (element is null) return null;

        // The element must leave its current panel before it becomes a child of the slot's Grid.
        if (element.Parent is Panel previousParent)
            previousParent.Children.Remove(element);

        // Catalog name, or the raw id when the catalog has no entry for it.
        var name = WidgetCatalog.Find(id)?.Name ?? id;
        var placeholder = new TextBlock
        {
            Text = name,
            Style = GetPageResource<Style>("EditPlaceholderTextStyle"),
            Visibility = Visibility.Collapsed
        };
        var removeGlyph = new HugeIcon
        {
            Icon = "Cancel01Icon",
            Style = GetPageResource<Style>("EditRemoveGlyphStyle")
        };
        var remove = new Border
        {
            Style = GetPageResource<Style>("EditRemoveBadgeStyle"),
            Child = removeGlyph,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetName(remove, $"Remover {name}");
        ToolTipService.SetToolTip(remove, $"Remover {name}");
        remove.PointerEntered += (_, _) =>
        {
            remove.Style = GetPageResource<Style>("EditRemoveBadgeHoverStyle");
            removeGlyph.Style = GetPageResource<Style>("EditRemoveGlyphHoverStyle");
        };
        remove.PointerExited += (_, _) =>
        {
            remove.Style = GetPageResource<Style>("EditRemoveBadgeStyle");
            removeGlyph.Style = GetPageResource<Style>("EditRemoveGlyphStyle");
        };
        // Both pointer events are marked handled, so a press on the badge does not bubble further
        // up the tree.
        remove.PointerPressed += (_, args) => args.Handled = true;
        remove.PointerReleased += (_, args) =>
        {
            args.Handled = true;
            // Removal goes through Commit, which edits the current settings, rebuilds the layout
            // and raises LayoutChanged.
            Commit(settings => BarLayoutEditor.RemoveItem(settings, id));
        };

        // Transparent fill keeps the whole badge box hit-testable while
        // reading as empty.
        var badgeContent = new HandCursorGrid { Background = new SolidColorBrush(Colors.Transparent) };
        badgeContent.Children.Add(placeholder);

        var overlay = new Border
        {
            Style = GetPageResource<Style>("EditOverlayStyle"),
            Child = badgeContent,
            Visibility = Visibility.Collapsed
        };
        ToolTipService.SetToolTip(overlay, $"{name} · arraste para mover");

        // The id in Tag matters twice: MeasureLane counts only children whose Tag is a string, and
        // EndDrag reads it as the id to insert before.
        var root = new Grid { VerticalAlignment = VerticalAlignment.Center, Tag = id };
        root.Children.Add(element);
        var owningModule = _modules.GetValueOrDefault(id);
        Button? configureButton = null;
        var hasConfiguration = false;
        // Configuration is offered when SettingsWindow reports one for the id; the second argument
        // tells it whether the view is declarative.
        if (owningModule is not null && SettingsWindow.HasConfiguration(id, owningModule is Jaltatec_App.Widgets.Declarative.DeclarativeWidgetView))
        {
            // The entry goes on the module's button when it has one, or else on the bar element,
            // so right-clicking outside edit mode (when the overlay is collapsed) reaches it.
            var configurableElement = owningModule.BarItem ?? element;
            // Reuses an existing MenuFlyout, such as the one AddModule builds for modules with
            // their own bar action. A ContextFlyout of any other type is replaced.
            var flyout = configurableElement.ContextFlyout as MenuFlyout;
            if (flyout is null)
            {
                flyout = new MenuFlyout { ShouldConstrainToRootBounds = false };
                configurableElement.ContextFlyout = flyout;
            }
            hasConfiguration = true;
            // Inserted at the top, and only when no item already carries the configure tag, so
            // rebuilding a slot never duplicates it.
            if (!flyout.Items.OfType<MenuFlyoutItem>()
                    .Any(item => Equals(item.Tag, ConfigureMenuTag)))
                flyout.Items.Insert(0, CreateConfigureMenuItem(id, name));
        }
        // Children added later paint above earlier ones: the element is at the bottom, then the
        // overlay, with the remove badge on top.
        root.Children.Add(overlay);
        root.Children.Add(remove);
        // Hover effects apply only in edit mode with no live drag. Z-index 5 lets the remove badge
        // overlap neighbours, except on a root still settling, whose raised z-index from
        // RaiseDragLayer must stay.
        root.PointerEntered += (_, _) =>
        {
            if (_editing && _drag is null)
            {
                overlay.Style = GetPageResource<Style>("EditOverlayHoverStyle");
                remove.Visibility = Visibility.Visible;
                if (ReferenceEquals(_settlingDrag?.Element, root) is false)
                    Canvas.SetZIndex(root, 5);
            }
        };
        // The badge hides on exit even during a drag; the overlay style and z-index are reset only
        // when no drag is live.
        root.PointerExited += (_, _) =>
        {
            remove.Visibility = Visibility.Collapsed;
            if (_drag is null)
            {
                overlay.Style = GetPageResource<Style>("EditOverlayStyle");
                if (ReferenceEquals(_settlingDrag?.Element, root) is false)
                    Canvas.SetZIndex(root, 0);
            }
        };
        // An item drag moves the slot root, while the overlay that received the press owns the
        // pointer capture.
        overlay.PointerPressed += (_, args) =>
            BeginDrag(DragKind.Item, id, root, overlay, args);
        // Release, capture-loss and cancel handling are attached to the same element that captures
        // the pointer.
        AttachDragHandlers(overlay);
        overlay.ContextFlyout = CreateItemFlyout(id, name, hasConfiguration);

        var slot = new BarItemSlot
        {
            Id = id,
            Root = root,
            Element = element,
            Overlay = overlay,
            Placeholder = placeholder,
            ConfigureButton = configureButton
        };
        // Track the element's Visibility and keep the token for teardown.
        slot.VisibilityCallbackToken = element.RegisterPropertyChangedCallback(
            UIElement.VisibilityProperty,
            (_, _) => UpdateSlotChrome(slot));

        // Cached before the first chrome update.
        _slots[id] = slot;
        // Brings the new slot in line with the current edit state.
        UpdateSlotChrome(slot);
        return slot;
    }

    private AreaHost GetOrCreateHost(string areaId)
    {
        // Hosts are cached per area id and reused after their panel children are cleared.
        if (_areaHosts.TryGetValue(areaId, out var host)) return host;

        var items = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Starts with the left region's spacing; UpdateEditChrome then sets host spacing for the
        // current mode.
        items.Spacing = LeftWidgets.Spacing;

        var placeholder = new TextBlock
        {
            Style = GetPageResource<Style>("EditPlaceholderTextStyle"),
            Visibility = Visibility.Collapsed
        };
        // Like the item badge, the transparent fill makes the whole handle box hit-testable.
        var glyph = new HandCursorGrid
        {
            Background = new SolidColorBrush(Colors.Transparent),
            Children = { new TextBlock { Text = "⋮⋮", Style = GetPageResource<Style>("EditAreaHandleGlyphStyle") } }
        };
        var handle = new Border
        {
            Style = GetPageResource<Style>("EditAreaHandleStyle"),
            Child = glyph,
            Visibility = Visibility.Collapsed
        };

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        content.Children.Add(handle);
        content.Children.Add(placeholder);
        content.Children.Add(items);

        // The area id in Tag lets area drags measure this root as a lane child, and lets EndDrag
        // read the id as the area to insert before.
        var root = new Border
        {
            Style = GetPageResource<Style>("AreaNormalStyle"),
            Child = content,
            Tag = areaId
        };

        // One object bundles the parts UpdateEditChrome and the drag code restyle.
        var created = new AreaHost { Id = areaId, Root = root, Handle = handle, Items = items, Placeholder = placeholder };

        handle.PointerEntered += (_, _) =>
            handle.Style = GetPageResource<Style>("EditAreaHandleHoverStyle");
        handle.PointerExited += (_, _) =>
            handle.Style = GetPageResource<Style>("EditAreaHandleStyle");
        // Hover restyling happens only in edit mode with no live drag, so drop-target styling
        // during a drag is left alone.
        root.PointerEntered += (_, _) =>
        {
            if (_editing && _drag is null)
                root.Style = GetPageResource<Style>("AreaEditHoverStyle");
        };
        root.PointerExited += (_, _) =>
        {
            if (_editing && _drag is null)
                root.Style = GetPageResource<Style>("AreaEditStyle");
        };
        // An area drag moves the host's root border, while the handle owns the pointer capture.
        handle.PointerPressed += (_, args) => BeginDrag(DragKind.Area, areaId, root, handle, args);
        AttachDragHandlers(handle);

        // Rename, move and remove are offered only from the handle, which is visible only in edit
        // mode.
        handle.ContextFlyout = CreateAreaFlyout(created);

        _areaHosts[areaId] = created;
        return created;
    }

    /// <summary>
    /// The menu entry that opens a widget's configuration; tagged so it is
    /// inserted only once per flyout.
    /// </summary>
    private MenuFlyoutItem CreateConfigureMenuItem(string id, string name)
    {
        var item = new MenuFlyoutItem
        {
            Text = SettingsWindow.ConfigureLabel(name),
            Tag = ConfigureMenuTag
        };
        // Passes only the id on; opening the configuration is left to the subscriber.
        item.Click += (_, _) => WidgetConfigurationRequested?.Invoke(id);
        return item;
    }

    private MenuFlyout CreateItemFlyout(string id, string name, bool hasConfiguration)
    {
        // With ShouldConstrainToRootBounds set to false, the menu may extend beyond the window,
        // which the thin bar needs.
        var flyout = new MenuFlyout { ShouldConstrainToRootBounds = false };
        var moveTo = new MenuFlyoutSubItem { Text = L.T("bar.moveToArea") };
        if (hasConfiguration)
            flyout.Items.Add(CreateConfigureMenuItem(id, name));
        flyout.Items.Add(moveTo);
        flyout.Items.Add(new MenuFlyoutSeparator());
        var remove = new MenuFlyoutItem { Text = L.T("bar.removeFromBar") };
        remove.Click += (_, _) => Commit(settings => BarLayoutEditor.RemoveItem(settings, id));
        flyout.Items.Add(remove);

        // The submenu is rebuilt on every opening from _currentSettings, so it lists the areas as
        // they are now rather than when the slot was built.
        flyout.Opening += (_, _) =>
        {
            moveTo.Items.Clear();
            if (_currentSettings is null) return;
            foreach (var area in BarAreas.Materialize(_currentSettings.Widgets))
            {
                // Copied into a local so each handler captures its own area id.
                var areaId = area.Id;
                var entry = new MenuFlyoutItem
                {
                    Text = $"{area.Name} ({AnchorLabel(area.Anchor)})",
                    IsEnabled = !area.Items.Contains(id, StringComparer.OrdinalIgnoreCase)
                };
                entry.Click += (_, _) =>
                    Commit(settings => BarLayoutEditor.MoveItem(settings, id, areaId, null));
                moveTo.Items.Add(entry);
            }
        };
        return flyout;
    }

    private MenuFlyout CreateAreaFlyout(AreaHost host)
    {
        var flyout = new MenuFlyout { ShouldConstrainToRootBounds = false };
        var rename = new MenuFlyoutItem { Text = L.T("bar.renameArea") };
        rename.Click += (_, _) => ShowRenameFlyout(host);
        flyout.Items.Add(rename);

        foreach (var anchor in new[] { WidgetRegion.Left, WidgetRegion.Center, WidgetRegion.Right })
        {
            var target = anchor;
            var item = new MenuFlyoutItem
            {
                Text = $"Mover para {AnchorLabel(WidgetSettings.FormatRegion(anchor))}"
            };
            // Moves the area to the chosen region with no before-id, through Commit like every
            // other edit.
            item.Click += (_, _) =>
                Commit(settings => BarLayoutEditor.MoveArea(settings, host.Id, target, null));
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());
        var remove = new MenuFlyoutItem { Text = L.T("bar.removeArea") };
        // Removal is delegated to BarLayoutEditor.RemoveArea; what happens to the area's items is
        // decided there.
        remove.Click += (_, _) => Commit(settings => BarLayoutEditor.RemoveArea(settings, host.Id));
        flyout.Items.Add(remove);
        return flyout;
    }

    private void ShowRenameFlyout(AreaHost host)
    {
        // The whole name is selected, so typing replaces it.
        var box = new TextBox { Text = host.Name, Width = 180, SelectionStart = 0, SelectionLength = host.Name.Length };
        var save = new Button { Content = L.T("common.save"), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = L.T("bar.areaName"), FontSize = 12 });
        panel.Children.Add(box);
        panel.Children.Add(save);

        var flyout = new Flyout { Content = panel };
        flyout.ShouldConstrainToRootBounds = false;
        // The text is read after hiding into a local, and the rename goes through Commit like any
        // other layout edit.
        void CommitRename()
        {
            flyout.Hide();
            var name = box.Text;
            Commit(settings => BarLayoutEditor.RenameArea(settings, host.Id, name));
        }

        save.Click += (_, _) => CommitRename();
        // Enter commits the same way Save does, and is marked handled so the key goes no further.
        box.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Enter)
            {
                CommitRename();
                args.Handled = true;
            }
        };
        // Focus waits for Opened, because the box is not in a live tree before then.
        flyout.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        flyout.ShowAt(host.Handle);
    }

    /// <summary>
    /// Any string other than "left" or "center" gets the right-region label, matching GetPanel's
    /// fallback.
    /// </summary>
    private static string AnchorLabel(string anchor) => anchor switch
    {
        "left" => L.T("bar.regionLeft"),
        "center" => L.T("bar.regionCenter"),
        _ => L.T("bar.regionRight")
    };

    /// <summary>
    /// In edit mode, an item whose element is not Visible shows its catalog name, so it still has
    /// something to drag or remove. For example, editing with a collapsed element shows both the
    /// placeholder and the overlay.
    /// </summary>
    private void UpdateSlotChrome(BarItemSlot slot)
    {
        var available = slot.Element.Visibility == Visibility.Visible;
        slot.Placeholder.Visibility =
            _editing && !available ? Visibility.Visible : Visibility.Collapsed;
        slot.Overlay.Visibility = _editing ? Visibility.Visible : Visibility.Collapsed;
        // A configure button is shown only outside edit mode and only while the element is
        // visible.
        if (slot.ConfigureButton is not null)
            slot.ConfigureButton.Visibility = !_editing && available
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void UpdateEditChrome()
    {
        // In edit mode, items inside areas are spaced 12 and regions 10; outside edit mode, both
        // return to _normalSpacing.
        var spacing = _editing ? 12d : _normalSpacing;
        foreach (var panel in new[] { LeftWidgets, CenterWidgets, RightWidgets })
        {
            panel.Spacing = _editing ? 10 : _normalSpacing;
            // MinWidth 40 keeps even an empty region wide enough to drop onto while editing.
            panel.MinWidth = _editing ? 40 : 0;
        }

        foreach (var host in _areaHosts.Values)
        {
            var empty = host.Items.Children.Count == 0;
            host.Items.Spacing = spacing;
            host.Root.Style = GetPageResource<Style>(_editing ? "AreaEditStyle" : "AreaNormalStyle");
            host.Handle.Visibility = _editing ? Visibility.Visible : Visibility.Collapsed;
            host.Placeholder.Visibility = _editing && empty ? Visibility.Visible : Visibility.Collapsed;
            // Outside edit mode, an empty area collapses. In edit mode, it stays visible with its
            // name as a placeholder, so items can be dropped into it.
            host.Root.Visibility = _editing || !empty ? Visibility.Visible : Visibility.Collapsed;
        }

        // Slot chrome depends on _editing too, so every slot is refreshed.
        foreach (var slot in _slots.Values) UpdateSlotChrome(slot);
    }

    private bool _editing;

    public void SetEditMode(bool editing)
    {
        // A call with the current state returns early, so a live drag is not cancelled needlessly.
        if (_editing == editing) return;
        // A drag cannot outlive the mode it started in, so it is ended without committing before
        // the flag flips.
        CancelDrag();
        _editing = editing;

        EditToolbar.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        foreach (var zone in new[] { LeftZone, CenterZone, RightZone })
            zone.Style = GetPageResource<Style>(editing ? "EditZoneStyle" : "NormalZoneStyle");
        CenterZone.MinWidth = editing ? 140 : 0;
        UpdateEditChrome();
        // Focus on RootSurface lets Escape reach RootSurface_KeyDown while editing.
        if (editing) RootSurface.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The edit builds a new settings instance from _currentSettings, so the reference check in
    /// ApplyLayout passes and the bar rebuilds. LayoutChanged then hands the same instance to the
    /// subscriber. Before the first layout pass, nothing happens.
    /// </summary>
    private void Commit(Func<JaltatecSettings, JaltatecSettings> edit)
    {
        if (_currentSettings is not { } settings) return;
        var edited = edit(settings);
        ApplyLayout(edited);
        LayoutChanged?.Invoke(edited);
    }

    /// <summary>
    /// The label is chosen each time the menu opens, to reflect the mode at that moment.
    /// </summary>
    private void BarContextFlyout_Opening(object sender, object e)
        => EditBarMenuItem.Text = _editing
            ? L.T("bar.finishEditing")
            : L.T("bar.edit");

    /// <summary>
    /// Only raises a request; the mode changes when SetEditMode is called.
    /// </summary>
    private void EditBarMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_editing)
            LayoutEditFinished?.Invoke();
        else
            LayoutEditRequested?.Invoke();
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        => ControlCenterSettingsRequested?.Invoke();

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        => ExitRequested?.Invoke();

    private void EditAddFlyout_Opening(object sender, object e)
    {
        // Rebuilt on every opening, so the list reflects the widgets currently enabled.
        EditAddFlyout.Items.Clear();

        var newArea = new MenuFlyoutSubItem { Text = L.T("bar.newArea") };
        foreach (var anchor in new[] { WidgetRegion.Left, WidgetRegion.Center, WidgetRegion.Right })
        {
            var target = anchor;
            var item = new MenuFlyoutItem
            {
                Text = anchor switch
                {
                    WidgetRegion.Left => L.T("bar.anchorLeft"),
                    WidgetRegion.Center => L.T("bar.anchorCenter"),
                    _ => L.T("bar.anchorRight")
                }
            };
            // Adds a new area at the chosen anchor; the new area's id is discarded because
            // ApplyLayout picks it up from the edited settings.
            item.Click += (_, _) =>
                Commit(settings => BarLayoutEditor.AddArea(settings, target, out _));
            newArea.Items.Add(item);
        }

        EditAddFlyout.Items.Add(newArea);
        EditAddFlyout.Items.Add(new MenuFlyoutSeparator());

        // Before any settings arrive, a default WidgetSettings stands in, so the candidates are
        // still listed.
        var widgets = _currentSettings?.Widgets ?? new WidgetSettings();
        // Candidates are catalog entries that are available and not yet enabled, sorted by name,
        // ignoring case, under the localization culture.
        var candidates = WidgetCatalog.All
            .Where(descriptor => descriptor.IsAvailable && !widgets.IsEnabled(descriptor.Id))
            .OrderBy(descriptor => descriptor.Name,
                StringComparer.Create(Strings.Culture, CompareOptions.IgnoreCase))
            .ToList();
        foreach (var descriptor in candidates)
        {
            var id = descriptor.Id;
            var item = new MenuFlyoutItem
            {
                // Package items get an explicit mark.
                Text = WidgetCatalog.IsPackageId(id)
                    ? L.F("bar.packageItem", descriptor.Name)
                    : descriptor.Name
            };
            item.Click += (_, _) =>
                Commit(settings => BarLayoutEditor.AddItem(settings, id));
            EditAddFlyout.Items.Add(item);
        }

        // When nothing is left to add, a disabled entry says so instead of leaving the menu with
        // only the area submenu.
        if (candidates.Count == 0)
        {
            EditAddFlyout.Items.Add(new MenuFlyoutItem
            {
                Text = L.T("bar.allItems"),
                IsEnabled = false
            });
        }
    }

    private void ControlCenterButton_Click(object sender, RoutedEventArgs e)
        => ControlCenterRequested?.Invoke();

    /// <summary>
    /// ResetLayout already has the edit signature Commit expects, so it is passed as a method
    /// group.
    /// </summary>
    private void EditResetButton_Click(object sender, RoutedEventArgs e)
        => Commit(BarLayoutEditor.ResetLayout);

    private void EditDoneButton_Click(object sender, RoutedEventArgs e)
        => LayoutEditFinished?.Invoke();

    /// <summary>
    /// In edit mode, the first Escape cancels a live drag and the next one asks to finish editing.
    /// </summary>
    private void RootSurface_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_editing && e.Key == VirtualKey.Escape)
        {
            if (_drag is not null) CancelDrag();
            else LayoutEditFinished?.Invoke();
            e.Handled = true;
        }
    }

    public void UpdateAppearance(JaltatecSettings settings, bool hasBackdrop = false)
    {
        // The theme is resolved from the settings value before any other appearance change.
        RequestedTheme = GlassBackdropFactory.ResolveElementTheme(settings.Appearance.Theme);

        // The tint layer shows over a live backdrop; the solid surface
        // stands in when there is none.
        BarGlassTintLayer.Visibility =
            hasBackdrop ? Visibility.Visible : Visibility.Collapsed;
        BarSolidSurfaceLayer.Visibility =
            hasBackdrop ? Visibility.Collapsed : Visibility.Visible;

        // Density and bar height are independent visual dimensions;
        // "compact" keeps the tighter presentation.
        var compact = string.Equals(settings.Appearance.Density, "compact",
            StringComparison.OrdinalIgnoreCase);
        // Compact drops 4 from the spacing with a floor of 0, normal drops 3 with a floor of 1.
        // For example, spacing 8 gives 4 compact or 5 normal, and spacing 2 gives 0 or 1.
        var spacing = compact
            ? Math.Max(0, settings.Appearance.Spacing - 4)
            : Math.Max(1, settings.Appearance.Spacing - 3);
        _normalSpacing = spacing;
        // Pushes the new spacing to the regions right away; in edit mode, the fixed edit spacing
        // still wins.
        UpdateEditChrome();
        LayoutRoot.Padding = compact
            ? new Thickness(6, 0, 6, 0)
            : new Thickness(8, 0, 8, 0);

        // For example, a bar height of 32 gives a compact height of 24 (limit 24) or a normal
        // height of 26. A height of 20 gives 12 or 14, both raised to the minimum of 18.
        var itemHeight = compact
            ? Math.Clamp(settings.Bar.Height - 8, 18, 24)
            : Math.Clamp(settings.Bar.Height - 6, 18, 28);
        var itemHorizontalPadding = compact ? 4.0 : 6.0;
        var itemVerticalPadding = compact ? 3.0 : 4.0;
        // Stored so AddModule can apply the same geometry to modules added later.
        _itemMetrics = (itemHeight, new Thickness(itemHorizontalPadding, 0, itemHorizontalPadding, 0));
        _innerGap = itemVerticalPadding;
        // The padding is horizontal only; the vertical value reaches modules as their inner gap.
        foreach (var module in _modules.Values)
            module.ApplyMetrics(itemHeight, new Thickness(itemHorizontalPadding, 0, itemHorizontalPadding, 0), itemVerticalPadding);

        // The Control Center button matches the item height and padding.
        ControlCenterButton.Height = itemHeight;
        ControlCenterButton.Padding = new Thickness(
            itemHorizontalPadding,
            0,
            itemHorizontalPadding,
            0);

        // Stored before forwarding, so a panel created later replays it.
        _lastControlCenterAppearance = (settings, hasBackdrop);
        _controlCenter?.UpdateAppearance(settings, hasBackdrop);
    }

    // Last-applied geometry, replayed to modules added after this
    // appearance refresh.
    private (double Height, Thickness Padding)? _itemMetrics;

    public void UpdateMedia(MediaState state, JaltatecSettings settings)
    {
        // Media state is only stored and forwarded; the bar itself shows nothing from it here.
        _lastControlCenterMedia = (state, settings);
        _controlCenter?.UpdateMedia(state, settings);
    }

    private static void ApplyButtonMetrics(Control item, double height, Thickness padding)
    {
        item.Height = height;
        item.Padding = padding;
    }

    private static void ApplyItemMetrics(Border item, double height, Thickness padding)
    {
        item.Height = height;
        item.Padding = padding;
    }

    /// <summary>
    /// Looks up resources defined on this page; the cast assumes the stored value has the requested
    /// type.
    /// </summary>
    private T GetPageResource<T>(string key) => (T)Resources[key];

    /// <summary>
    /// Looks up application-wide resources rather than page ones.
    /// </summary>
    private static T GetAppResource<T>(string key)
        => (T)Application.Current.Resources[key];

    /// <summary>
    /// Hover swaps the whole Border style, and PointerExited swaps it back to the base style.
    /// </summary>
    private void MenuItem_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Use the central style rather than assigning the same brush everywhere.
        if (sender is Border item)
            item.Style = GetAppResource<Style>("JaltatecMenuItemHoverBorderStyle");
    }

    private void MenuItem_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border item)
            item.Style = GetAppResource<Style>("JaltatecMenuItemBorderStyle");
    }

    // ------------------------------------------------------------------
    // Layout edit mode: drag-and-drop of items and areas. The drop
    // indicator lives on an overlay canvas above the zones, positioned from
    // geometry measured when the drag activates.

    private enum DragKind { Item, Area }

    /// <summary>The state of one live drag. The element that received
    /// PointerPressed owns the pointer capture.</summary>
    private sealed class BarDrag(
        DragKind kind,
        string id,
        FrameworkElement element,
        UIElement owner,
        uint pointerId,
        Point start)
    {
        public DragKind Kind { get; } = kind;
        public string Id { get; } = id;
        public FrameworkElement Element { get; } = element;
        public UIElement Owner { get; } = owner;
        public uint PointerId { get; } = pointerId;
        public Point Start { get; } = start;
        /// <summary>
        /// Measured in ActivateDrag; empty while the drag is only pressed.
        /// </summary>
        public DropLane[] Lanes { get; set; } = [];
        /// <summary>
        /// Null until the pointer passes the movement threshold and the element is found in a lane.
        /// EndDrag then only releases capture.
        /// </summary>
        public DropLane? Source { get; set; }
        /// <summary>
        /// Lane under consideration and the insertion index among its children, not counting the
        /// dragged element.
        /// </summary>
        public DropLane? Target { get; set; }
        public int TargetIndex { get; set; }
        /// <summary>
        /// Taken from the system animation setting when the drag activates; when it is false,
        /// translations jump instead of animating.
        /// </summary>
        public bool Animate { get; set; }
        /// <summary>
        /// RootSurface's origin in LayoutRoot coordinates, used to turn lane positions into
        /// drop-canvas positions.
        /// </summary>
        public Point DropLayerOrigin { get; set; }
        /// <summary>
        /// Latest offset from the press point, with a fixed Z of 16; EndDrag starts the dragged
        /// element's settle animation from it.
        /// </summary>
        public Vector3 PointerOffset { get; set; }
        /// <summary>
        /// The border currently restyled as the drop target, so it can be reset when the target
        /// changes or the drag ends.
        /// </summary>
        public Border? StyledTarget { get; set; }
        /// <summary>
        /// Every element raised by RaiseDragLayer, with its prior z-index for ResetDragElevation.
        /// </summary>
        public List<(UIElement Element, int ZIndex)> RaisedElements { get; } = [];
        /// <summary>
        /// Last translation applied to each sibling, so unchanged offsets are not re-animated, and
        /// EndDrag knows which siblings were shifted.
        /// </summary>
        public Dictionary<FrameworkElement, double> PreviewOffsets { get; } = [];
    }

    /// <summary>Per-lane geometry captured from the live layout when a drag
    /// activates; later frames move translation only.</summary>
    private sealed record DropLane(
        Border Surface,
        double Spacing,
        Rect Bounds,
        Point Origin,
        double Alignment,
        string? AreaId,
        WidgetRegion Anchor,
        DragChild[] Children);

    /// <summary>One movable sibling with its origin and width, measured
    /// before any translation is applied.</summary>
    private sealed record DragChild(FrameworkElement Element, Point Origin, double Width);

    /// <summary>
    /// One bar item's edit wrapper. Root holds the element, the overlay and the remove badge, and
    /// it is the child placed into area hosts.
    /// </summary>
    private sealed class BarItemSlot
    {
        public required string Id { get; init; }
        public required Grid Root { get; init; }
        public required FrameworkElement Element { get; init; }
        public required Border Overlay { get; init; }
        public Button? ConfigureButton { get; init; }
        public required TextBlock Placeholder { get; init; }
        /// <summary>
        /// Token from RegisterPropertyChangedCallback, needed by RemoveModule to unregister; 0 once
        /// cleared.
        /// </summary>
        public long VisibilityCallbackToken { get; set; }
    }

    /// <summary>
    /// One area's visuals. Root sits in a region panel, while Items holds the slot roots.
    /// </summary>
    private sealed class AreaHost
    {
        public required string Id { get; init; }
        public required Border Root { get; init; }
        public required Border Handle { get; init; }
        public required StackPanel Items { get; init; }
        public required TextBlock Placeholder { get; init; }
        /// <summary>
        /// Current display name, seeded into the rename box.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }

    private void AttachDragHandlers(UIElement owner)
    {
        // Moves are filtered by pointer id only in OnDragMoved; release and cancel below also
        // check that this element owns the drag.
        owner.PointerMoved += (_, args) => OnDragMoved(args);
        owner.PointerReleased += (_, args) =>
        {
            var drag = _drag;
            // Events from other elements or other pointers are ignored.
            if (drag is null || drag.Owner != owner || drag.PointerId != args.Pointer.PointerId) return;

            // Move to the exact release point before committing, so the
            // drop uses the final position rather than the last delivered move.
            if (drag.Source is not null)
                MoveDrag(drag, args.GetCurrentPoint(LayoutRoot).Position);
            // Commits if the drag was activated; an unactivated press just releases capture.
            EndDrag(commit: true);
            args.Handled = true;
        };
        // Losing capture or a pointer cancel ends the drag without committing.
        owner.PointerCaptureLost += (_, args) => CancelCapturedDrag(owner, args);
        owner.PointerCanceled += (_, args) => CancelCapturedDrag(owner, args);
    }

    // Cancel the drag whenever our own capture ends without a release.
    private void CancelCapturedDrag(UIElement owner, PointerRoutedEventArgs args)
    {
        var drag = _drag;
        if (drag is not null && drag.Owner == owner && drag.PointerId == args.Pointer.PointerId)
            CancelDrag();
    }

    private void BeginDrag(DragKind kind, string id, FrameworkElement element, UIElement owner, PointerRoutedEventArgs e)
    {
        // Drags start only in edit mode, one at a time, with the left button, and only when
        // capture succeeds.
        if (!_editing || _drag is not null) return;
        if (!e.GetCurrentPoint(owner).Properties.IsLeftButtonPressed) return;
        if (!owner.CapturePointer(e.Pointer)) return;

        // The movement threshold is checked in PointerMoved; the press only
        // records the start point.
        _drag = new BarDrag(kind, id, element, owner, e.Pointer.PointerId, e.GetCurrentPoint(LayoutRoot).Position);
        // Handled, so ancestors do not also react to the press.
        e.Handled = true;
    }

    private void OnDragMoved(PointerRoutedEventArgs e)
    {
        var drag = _drag;
        if (drag is null || drag.PointerId != e.Pointer.PointerId) return;

        var point = e.GetCurrentPoint(LayoutRoot).Position;

        if (drag.Source is null)
        {
            var dx = point.X - drag.Start.X;
            var dy = point.Y - drag.Start.Y;
            // The squared distance must reach 16, that is, 4 pixels. A move of (3, 2) gives 13 and
            // stays pending; (3, 3) gives 18 and activates. When activation fails, the drag stays
            // pending and is retried on the next move.
            if (dx * dx + dy * dy < 16 || !ActivateDrag(drag)) return;
        }

        MoveDrag(drag, point);
        e.Handled = true;
    }

    private bool ActivateDrag(BarDrag drag)
    {
        // Finishes a settle still running from an earlier drag, so its shadow and raised z-indices
        // are cleared before new ones are set.
        RestoreDragLayer();
        // Item drags use one lane per area host currently placed in a region panel, with slot
        // roots as children. Area drags use the three region lanes, with area roots as children.
        drag.Lanes = drag.Kind == DragKind.Item
            ? _areaHosts.Values
                .Where(host => host.Root.Parent is StackPanel)
                .Select(host => MeasureLane(
                    host.Items, host.Root, host.Id,
                    AnchorOf((StackPanel)host.Root.Parent)))
                .ToArray()
            :
        [
            MeasureLane(LeftWidgets, LeftZone, null, WidgetRegion.Left),
            MeasureLane(CenterWidgets, CenterZone, null, WidgetRegion.Center),
            MeasureLane(RightWidgets, RightZone, null, WidgetRegion.Right)
        ];
        // The source lane is the one containing the dragged element; without one, the drag is not
        // activated.
        drag.Source = drag.Lanes.FirstOrDefault(lane =>
            lane.Children.Any(child => child.Element == drag.Element));
        if (drag.Source is null) return false;

        drag.Animate = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        drag.DropLayerOrigin = DragOrigin(RootSurface);
        // Stops any settle translation still running on this element, so dragging starts from its
        // current value.
        DragVisual(drag.Element).Properties.StopAnimation(DragTranslation);
        RaiseDragLayer(drag);

        drag.Element.Opacity = 0.85;
        var shadow = GetPageResource<ThemeShadow>("EditDragElevationShadow");
        // The shadow is a shared page resource, so its receivers are added only once.
        if (shadow.Receivers.Count == 0)
        {
            shadow.Receivers.Add(BarGlassTintLayer);
            shadow.Receivers.Add(BarSolidSurfaceLayer);
        }
        drag.Element.Shadow = shadow;
        SetDraggedStyle(drag, true);

        // Created on the first activation. It ignores hit testing, so it never takes pointer
        // events, and its z-index 20 keeps it above the elements raised to 10.
        if (_dropLayer is null)
        {
            _dropIndicator = new Border { Style = GetPageResource<Style>("EditDropIndicatorStyle") };
            _dropLayer = new Canvas
            {
                IsHitTestVisible = false,
                Children = { _dropIndicator }
            };
            Canvas.SetZIndex(_dropLayer, 20);
            RootSurface.Children.Add(_dropLayer);
        }
        _dropLayer.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Any panel other than the right and center ones counts as left.
    /// </summary>
    private WidgetRegion AnchorOf(StackPanel panel) =>
        ReferenceEquals(panel, RightWidgets) ? WidgetRegion.Right
        : ReferenceEquals(panel, CenterWidgets) ? WidgetRegion.Center : WidgetRegion.Left;

    private Point DragOrigin(FrameworkElement element) =>
        element.TransformToVisual(LayoutRoot).TransformPoint(default);

    /// <summary>
    /// Bounds come from the hit area (a host root or a zone), while the origin comes from the panel
    /// itself, so insertion positions line up with the children.
    /// </summary>
    private DropLane MeasureLane(StackPanel panel, Border hitArea, string? areaId, WidgetRegion anchor)
    {
        var origin = DragOrigin(hitArea);
        var bounds = new Rect(origin.X, origin.Y, hitArea.ActualWidth, hitArea.ActualHeight);
        // The share of a width change that shifts the lane's content: 0 for left (it grows
        // rightward), 0.5 for centered, and 1 for right-aligned lanes.
        double alignment = anchor switch
        {
            WidgetRegion.Center => 0.5,
            WidgetRegion.Right => 1.0,
            _ => 0.0
        };
        var children = panel.Children.OfType<FrameworkElement>()
            .Where(child => child.Tag is string)
            .Select(child =>
            {
                // Enabling translation before measuring lets later frames move children without
                // layout passes, as the origins stay as measured here.
                ElementCompositionPreview.SetIsTranslationEnabled(child, true);
                return new DragChild(child, DragOrigin(child), child.ActualWidth);
            })
            .ToArray();
        return new DropLane(hitArea, panel.Spacing, bounds, DragOrigin(panel),
            alignment, areaId, anchor, children);
    }

    private void MoveDrag(BarDrag drag, Point point)
    {
        // Z = 16 gives the dragged element elevation, which the ThemeShadow reads from its
        // translation.
        var pointerOffset = new Vector3(
            (float)(point.X - drag.Start.X),
            (float)(point.Y - drag.Start.Y),
            16);
        drag.PointerOffset = pointerOffset;
        DragVisual(drag.Element).Properties.InsertVector3(DragTranslation, pointerOffset);

        // The lane nearest in X wins, with distance 0 inside its bounds. For lanes spanning
        // 100–200 and 300–400 with the pointer at X 260, the distances are 60 and 40, so the
        // second lane wins. Ties keep the earlier lane.
        var target = drag.Source;
        var targetDistance = double.PositiveInfinity;
        foreach (var lane in drag.Lanes)
        {
            var distance = Math.Max(0,
                Math.Max(lane.Bounds.Left - point.X, point.X - lane.Bounds.Right));
            if (distance < targetDistance)
            {
                target = lane;
                targetDistance = distance;
            }
        }

        // The index counts the other siblings whose midpoint lies left of the pointer. Siblings at
        // X 0 and X 50, each 40 wide, have midpoints 20 and 70, so a pointer at 60 gives index 1.
        var index = 0;
        foreach (var child in target.Children)
            if (child.Element != drag.Element && point.X > child.Origin.X + child.Width / 2) index++;
        // With the same lane and index, only the dragged element's translation above needed
        // updating.
        if (drag.Target == target && drag.TargetIndex == index) return;

        drag.Target = target;
        drag.TargetIndex = index;

        // An item's own area is not highlighted as a drop target.
        var droppable = drag.Kind == DragKind.Area || target != drag.Source
            ? target.Surface
            : null;
        if (!ReferenceEquals(drag.StyledTarget, droppable))
        {
            ResetDropTargetStyle(drag);
            drag.StyledTarget = droppable;
            if (droppable is not null)
            {
                droppable.Style = GetPageResource<Style>(drag.Kind == DragKind.Item
                    ? "AreaEditDropTargetStyle"
                    : "EditZoneDropTargetStyle");
            }
        }

        UpdateDragPreview(drag, target, index);
    }

    /// <summary>
    /// Applies the reorder translations and places the drop indicator at the
    /// insertion point.
    /// </summary>
    private void UpdateDragPreview(BarDrag drag, DropLane target, int index)
    {
        var source = drag.Source;
        // The dragged element is present in the source lane, as ActivateDrag ensured, so the index
        // is valid.
        var sourceIndex = Array.FindIndex(source.Children,
            child => child.Element == drag.Element);
        var sourceWidth = source.Children[sourceIndex].Width;
        // A stride is the dragged element's width plus the lane's spacing, which is the room it
        // frees in the source lane and takes in the target lane.
        var sourceStride = sourceWidth + source.Spacing;
        var targetStride = sourceWidth + target.Spacing;
        var insertionX = target.Origin.X;

        foreach (var lane in drag.Lanes)
        {
            var isSource = ReferenceEquals(lane, source);
            var isTarget = ReferenceEquals(lane, target);
            // Aligned lanes shift all their content when their width changes: the source lane
            // loses a stride and the target lane gains one. For example, in a right-aligned source
            // lane with a stride of 50, every sibling starts at +50, and a left-aligned lane
            // starts at 0.
            var leadingWidth = lane.Alignment * (
                (isSource ? sourceStride : 0) - (isTarget ? targetStride : 0));
            var childIndex = 0;
            for (var i = 0; i < lane.Children.Length; i++)
            {
                var child = lane.Children[i];
                if (child.Element == drag.Element) continue;
                var offset = leadingWidth;
                // Siblings after the dragged element in the source lane close its gap.
                if (isSource && i > sourceIndex) offset -= sourceStride;
                // Siblings at or after the insertion index in the target lane open a gap.
                if (isTarget && childIndex >= index) offset += targetStride;
                // Only offsets that changed are animated again.
                if (drag.PreviewOffsets.GetValueOrDefault(child.Element) != offset)
                {
                    drag.PreviewOffsets[child.Element] = offset;
                    AnimateDragTranslation(child.Element, new Vector3((float)offset, 0, 0),
                        Vector3.Zero, drag.Animate);
                }
                // The indicator goes half a spacing past the last sibling before the index. At
                // index 0, it goes half a spacing before the first sibling's shifted position.
                if (isTarget && childIndex < index)
                    insertionX = child.Origin.X + offset + child.Width + lane.Spacing / 2;
                else if (isTarget && childIndex == index && index == 0)
                    insertionX = child.Origin.X + offset - targetStride + lane.Spacing / 2;
                childIndex++;
            }
            // When the dragged element is the only child of its lane, the indicator sits at its
            // original left edge.
            if (isTarget && childIndex == 0 && isSource)
                insertionX = source.Children[sourceIndex].Origin.X;
        }

        // The indicator sits in the gap at the drop position, spanning the
        // target lane's height.
        _dropIndicator!.Height = Math.Max(2,
            target.Bounds.Height - _dropIndicator.Margin.Top - _dropIndicator.Margin.Bottom);
        // Converts to canvas coordinates and centres the indicator on insertionX.
        Canvas.SetLeft(_dropIndicator,
            insertionX - drag.DropLayerOrigin.X - _dropIndicator.Width / 2 - _dropIndicator.Margin.Left);
        Canvas.SetTop(_dropIndicator, target.Bounds.Top - drag.DropLayerOrigin.Y);
    }

    private void EndDrag(bool commit)
    {
        var drag = _drag;
        if (drag is null) return;
        // Cleared before releasing capture, so the PointerCaptureLost that follows finds no drag
        // and does nothing.
        _drag = null;
        drag.Owner.ReleasePointerCaptures();
        // An unactivated drag changed no visuals, so there is nothing to undo.
        if (drag.Source is null) return;

        _dropLayer!.Visibility = Visibility.Collapsed;
        drag.Element.Opacity = 1;
        SetDraggedStyle(drag, false);
        ResetDropTargetStyle(drag);

        // Cancelling, whether by Escape, capture loss or a layout rebuild, leaves the settings
        // untouched.
        var committed = commit && drag.Target is not null;
        if (committed)
        {
            var target = drag.Target!;
            // Drop before the sibling at the target index, skipping the
            // dragged element itself.
            var before = target.Children
                .Where(child => child.Element != drag.Element)
                .ElementAtOrDefault(drag.TargetIndex)?.Element.Tag as string;
            // Elevation is reset before Commit rebuilds the panels, and raised again afterwards
            // along the element's new ancestor chain.
            ResetDragElevation(drag);
            Commit(settings => drag.Kind == DragKind.Item
                ? BarLayoutEditor.MoveItem(settings, drag.Id, target.AreaId, before)
                : BarLayoutEditor.MoveArea(settings, drag.Id, target.Anchor, before));
            // The layout already reflects the destination, so the settle
            // animation starts from the new positions.
            RaiseDragLayer(drag);
            // Forces a layout pass so DragOrigin below reads the post-commit positions.
            LayoutRoot.UpdateLayout();
        }

        // A scoped batch signals when every animation started before End has finished.
        var batch = drag.Animate
            ? DragVisual(drag.Element).Compositor.CreateScopedBatch(CompositionBatchTypes.Animation)
            : null;
        // After a commit, each child animates from its old spot (current translation plus the
        // move) back to zero translation, so it appears to glide. After a cancel the delta is
        // zero, and shifted siblings return to place.
        foreach (var child in drag.Lanes.SelectMany(lane => lane.Children))
        {
            var element = child.Element;
            // Children removed by the rebuild are skipped.
            if (element.Parent is null) continue;
            var currentOrigin = committed
                ? DragOrigin(element)
                : child.Origin;
            var positionDelta = new Vector3(
                (float)(child.Origin.X - currentOrigin.X),
                (float)(child.Origin.Y - currentOrigin.Y),
                0);
            // Siblings that neither moved nor carry a preview offset need no animation.
            if (element != drag.Element && positionDelta == Vector3.Zero &&
                drag.PreviewOffsets.GetValueOrDefault(element) == 0) continue;
            // The dragged element starts from where it was shown under the pointer, adjusted by
            // its layout move.
            AnimateDragTranslation(element, Vector3.Zero, positionDelta, drag.Animate,
                element == drag.Element ? drag.PointerOffset + positionDelta : null);
        }

        // Remembered so RestoreDragLayer can clear its shadow and elevation once settling ends.
        _settlingDrag = drag;
        if (batch is null)
        {
            RestoreDragLayer();
            return;
        }
        // A newer drag may have taken _settlingDrag, and ActivateDrag has already restored this
        // one; the check prevents undoing the newer drag's state.
        batch.Completed += (_, _) =>
        {
            // Only restore if no newer drag has started settling since.
            if (ReferenceEquals(_settlingDrag, drag)) RestoreDragLayer();
            batch.Dispose();
        };
        // Closes the batch; Completed fires once the animations started above finish.
        batch.End();
    }

    private void CancelDrag() => EndDrag(false);

    /// <summary>Removes the drag shadow and elevation once the settle
    /// animation is over.</summary>
    private void RestoreDragLayer()
    {
        // Cleared before restoring, so a second call does nothing.
        var settling = _settlingDrag;
        if (settling is null) return;
        _settlingDrag = null;
        settling.Element.Shadow = null;
        ResetDragElevation(settling);
    }


    private void SetDraggedStyle(BarDrag drag, bool dragging)
    {
        // Item drags restyle the slot's overlay; area drags restyle the host's root border.
        if (drag.Kind == DragKind.Item && _slots.TryGetValue(drag.Id, out var slot))
            slot.Overlay.Style = GetPageResource<Style>(dragging ? "EditOverlayDraggingStyle" : "EditOverlayStyle");
        else if (drag.Element is Border host)
            host.Style = GetPageResource<Style>(dragging ? "AreaEditDraggingStyle" : "AreaEditStyle");
    }

    private void ResetDropTargetStyle(BarDrag drag)
    {
        if (drag.StyledTarget is { } border)
        {
            // Item targets are area hosts and area targets are region zones, so each gets its own
            // base style back.
            border.Style = GetPageResource<Style>(drag.Kind == DragKind.Item ? "AreaEditStyle" : "EditZoneStyle");
            drag.StyledTarget = null;
        }
    }

    private void RaiseDragLayer(BarDrag drag)
    {
        // SetZIndex sorts siblings only, so raise every ancestor up to
        // ZonesPanel; otherwise the dragged element stays under its
        // neighbours' containers.
        DependencyObject? node = drag.Element;
        // Every ancestor below ZonesPanel goes to z-index 10, so the whole chain sorts above
        // sibling containers.
        while (node is UIElement element && element != ZonesPanel)
        {
            drag.RaisedElements.Add((element, Canvas.GetZIndex(element)));
            Canvas.SetZIndex(element, 10);
            node = VisualTreeHelper.GetParent(element);
        }
    }

    private static void ResetDragElevation(BarDrag drag)
    {
        foreach (var (element, zIndex) in drag.RaisedElements)
            Canvas.SetZIndex(element, ReferenceEquals(element, drag.Element) ? 0 : zIndex);
        drag.RaisedElements.Clear();
    }

    /// <summary>
    /// Each element's composition visual, whose property set holds the Translation value.
    /// </summary>
    private static Visual DragVisual(FrameworkElement element) =>
        ElementCompositionPreview.GetElementVisual(element);

    /// <summary>
    /// Animates the translation to <paramref name="target"/>, starting either
    /// from an explicit <paramref name="from"/> value or from the current value
    /// plus <paramref name="layoutDelta"/>.
    /// </summary>
    private static void AnimateDragTranslation(
        FrameworkElement element,
        Vector3 target,
        Vector3 layoutDelta,
        bool animate,
        Vector3? from = null)
    {
        // With animations off, any running animation is stopped and the target is set at once.
        var visual = DragVisual(element);
        if (!animate)
        {
            visual.Properties.StopAnimation(DragTranslation);
            visual.Properties.InsertVector3(DragTranslation, target);
            return;
        }

        var compositor = visual.Compositor;
        var animation = compositor.CreateVector3KeyFrameAnimation();
        // Standard decelerate curve.
        var easing = compositor.CreateCubicBezierEasingFunction(
            new Vector2(0.2f, 0f), new Vector2(0f, 1f));
        animation.Duration = DragAnimationDuration;
        // An interrupted animation jumps to its final value, so a stop never leaves an element
        // part-way.
        animation.StopBehavior = AnimationStopBehavior.SetToFinalValue;
        if (from is { } start)
            animation.InsertKeyFrame(0f, start);
        else
        {
            // After a committed move the element's layout origin also
            // changes, so add that delta to its current translation.
            animation.SetVector3Parameter("layoutDelta", layoutDelta);
            animation.InsertExpressionKeyFrame(
                0f, "this.StartingValue + layoutDelta");
        }
        // Both start variants end at the target value with the same easing.
        animation.InsertKeyFrame(1f, target, easing);
        visual.Properties.StartAnimation(DragTranslation, animation);
    }
}
