/*
 * Renders a declarative widget as a bar button and a popover built from a template, either the
 * manifest's or one a script snapshot supplies, with XAML fragments loaded through XamlReader.
 * Each item builder creates its controls once and registers an updater; Refresh runs every updater
 * against the payload when the snapshot object changes, and rebuilds items only when the template
 * object changes. The popover is built lazily and torn down by ReleasePopover. Chips and toggles
 * show a pending choice until their action's task completes, then force a refresh; images load off
 * the UI thread and are cached per popover.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Jaltatec.Core.Models;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using WidgetImageLoader = Jaltatec.Widgets.Runtime.WidgetImageLoader;
using WidgetImageResult = Jaltatec.Widgets.Runtime.WidgetImageResult;

namespace Jaltatec_App.Widgets.Declarative;

internal sealed partial class DeclarativeWidgetView : IWidgetModuleView, IPopoverView
{
    /// <summary>
    /// Default and x namespaces prepended to each XAML fragment so XamlReader.Load can parse it on
    /// its own.
    /// </summary>
    private const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";
    /// <summary>
    /// Canvas size of every chart sparkline, in device-independent pixels.
    /// </summary>
    private const int ChartWidth = 244;
    private const int ChartHeight = 48;
    /// <summary>
    /// Chart points kept per series; ReadSeries drops older values beyond this.
    /// </summary>
    private const int MaxChartPoints = 120;
    /// <summary>
    /// Supplies the current snapshot, the definition, the log and the host action queue.
    /// </summary>
    private readonly DeclarativeWidgetSource _source;
    private readonly WidgetConsent _consent;
    /// <summary>
    /// Created once from ReportMissingBinding so every Resolve call hands BindingResolver the same
    /// delegate.
    /// </summary>
    private readonly Action<string> _reportMissingBinding;
    /// <summary>
    /// Optional host callback for media.control actions; when null those actions are refused.
    /// </summary>
    private readonly Func<MediaCommand, bool>? _executeMediaCommand;
    /// <summary>
    /// Set only when BuildPopover succeeds; Refresh swaps their visibility by consent.
    /// </summary>
    private FrameworkElement? _consentSection;
    private FrameworkElement? _itemsSection;
    private StackPanel? _itemsPanel;
    /// <summary>
    /// Null makes the first open refresh apply the consent visibility; afterwards it holds the last
    /// applied state.
    /// </summary>
    private bool? _lastGranted;

    private readonly DeclarativeWidgetManifest _definition;
    private readonly WidgetIconContext _iconContext;
    private readonly Button _button;
    private TextBlock? _barText;
    private FontIcon? _barGlyph;
    private HugeIcon? _barIcon;
    /// <summary>
    /// The bar template last drawn; UpdateBar compares its tones to decide whether the bar XAML
    /// must be rebuilt.
    /// </summary>
    private WidgetBarTemplate? _lastBarTemplate;
    /// <summary>
    /// Popover template last rendered, compared by reference to decide whether items must be
    /// rebuilt.
    /// </summary>
    private WidgetPopoverTemplate? _lastPopoverTemplate;
    private bool _popoverRendered;
    private readonly LazyToolTip _lazyToolTip;
    /// <summary>
    /// One source per popover render; cancelling it abandons every image load started for the
    /// previous set of controls.
    /// </summary>
    private CancellationTokenSource? _imageLoads;
    /// <summary>
    /// Built on first access of PopoverContent and cleared by ReleasePopover; async callbacks treat
    /// null as a released popover.
    /// </summary>
    private FrameworkElement? _popover;
    /// <summary>
    /// Snapshots compared by reference in Refresh; clearing _lastPopoverSnapshot forces the
    /// updaters to run again.
    /// </summary>
    private WidgetSnapshot? _lastBarSnapshot;
    private WidgetSnapshot? _lastPopoverSnapshot;
    /// <summary>
    /// Refresh callbacks registered by item builders, each rebinding its controls to a payload, run
    /// in the order the items were built.
    /// </summary>
    private readonly List<Action<JsonElement>> _popoverUpdaters = new();
    // Interactive pieces survive refreshes using stable ids. The confirmed value is exactly the
    // snapshot's own data; the pending value lets the UI respond before the worker finishes.
    private readonly Dictionary<string, (string Action, WidgetToggleState State)> _toggles = new(StringComparer.Ordinal);
    /// <summary>
    /// Decoded images keyed by trimmed source; a null value marks a source that failed, so it isn't
    /// fetched again until the popover is released.
    /// </summary>
    private readonly Dictionary<string, BitmapImage?> _imageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Icon values already logged, so each bad icon is reported once for the life of the view.
    /// </summary>
    private readonly HashSet<string> _unknownIcons = new(StringComparer.Ordinal);

    public DeclarativeWidgetView(
        DeclarativeWidgetSource source,
        WidgetConsent consent,
        Func<MediaCommand, bool>? executeMediaCommand = null)
    {
        _source = source;
        _reportMissingBinding = ReportMissingBinding;
        _consent = consent;
        _executeMediaCommand = executeMediaCommand;
        _definition = source.Definition;
        // Custom icon failures route to ReportIconFailure, which logs each value once.
        _iconContext = new(_definition.Manifest, source.Package.DirectoryPath, ReportIconFailure);
        _button = (Button)XamlReader.Load($$"""
            <Button {{Ns}} Style="{StaticResource JaltatecMenuItemButtonStyle}" />
            """);
        // The bar is first drawn from the manifest template against a default (Undefined) root,
        // before any snapshot is read.
        UpdateBar(_definition.Bar, default);
        AutomationProperties.SetName(_button, _definition.Manifest.Name);
        // The tooltip text is produced on demand by FormatTooltip rather than kept up to date.
        _lazyToolTip = LazyToolTip.Attach(_button, FormatTooltip);
    }

    public string Id => _definition.Id;
    public ButtonBase BarItem => _button;
    public bool IsAvailable => _consent.IsAvailable();

    /// <summary>
    /// A bar action exists when the manifest bar declares one or when the manifest's script has Ui
    /// set.
    /// </summary>
    public bool HasBarAction
        => _definition.Bar.Action != null || _definition.Script?.Ui == true;

    /// <summary>
    /// Uses the bar template of the current snapshot, which may come from a script, and returns
    /// true only when it has an action and InvokeAction accepted it; a missing payload resolves
    /// against a default root.
    /// </summary>
    public bool TryInvokeBarAction()
    {
        var snapshot = _source.Current;
        var action = Bar(snapshot).Action;

        return action is not null
            && InvokeAction(
                "bar",
                action,
                snapshot.Payload ?? default) is not null;
    }
    public FrameworkElement BarElement => _button;
    /// <summary>
    /// The popover is built the first time its content is requested.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= BuildPopover();
    /// <summary>
    /// Width comes from the active popover template, or 280 when there is none.
    /// </summary>
    public double PopoverWidthDip => Popover(_source.Current)?.Width ?? 280;

    /// <summary>
    /// Drops the popover and everything tied to its controls, so the next PopoverContent access
    /// rebuilds from scratch. Image loads are cancelled first so their pending callbacks see a
    /// cancelled token, and toggle states are cleared so in-flight toggle completions no longer
    /// find their state and skip the refresh.
    /// </summary>
    public void ReleasePopover()
    {
        CancelImageLoads();
        _imageCache.Clear();
        _popover = null;
        _consentSection = _itemsSection = null;
        _itemsPanel = null;
        _lastGranted = null;
        _popoverUpdaters.Clear();
        _toggles.Clear();
        _popoverRendered = false;
        _lastPopoverTemplate = null;
        _lastPopoverSnapshot = null;
    }

    /// <summary>
    /// Cancelling before disposing lets loads still holding the token observe the cancellation.
    /// </summary>
    private void CancelImageLoads()
    {
        if (_imageLoads is null)
        {
            return;
        }

        _imageLoads.Cancel();
        _imageLoads.Dispose();
        _imageLoads = null;
    }

    /// <summary>
    /// The bar updates whenever the snapshot object changes; the popover is touched only while it
    /// is open.
    /// </summary>
    public void Refresh(bool popoverOpen)
    {
        var snapshot = _source.Current;
        var payload = snapshot.Payload ?? default;

        // Snapshots are compared by reference, so a new snapshot with equal data still redraws the
        // bar and an unchanged one costs nothing.
        if (!ReferenceEquals(snapshot, _lastBarSnapshot))
        {
            _lastBarSnapshot = snapshot;
            UpdateBar(Bar(snapshot), payload);
            // An open tooltip re-reads its text so it matches the new snapshot.
            _lazyToolTip.RefreshIfOpen();
        }

        if (popoverOpen)
        {
            // Reading PopoverContent builds the popover if needed, so the consent section and
            // items panel exist below.
            _ = PopoverContent;
            // Only the controls that change with permission state are touched here.
            var granted = _consent.IsGranted();
            // Skip work when the permission state hasn't changed.
            if (granted != _lastGranted && _consentSection is not null && _itemsSection is not null)
            {
                _lastGranted = granted;
                _consentSection.Visibility = granted ? Visibility.Collapsed : Visibility.Visible;
                _itemsSection.Visibility = granted ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Items are rebuilt only on the first render or when the active template object changes;
        // otherwise the existing controls are just rebound. BuildPopover renders items but runs no
        // updaters, so after a build the updaters first run here because _lastPopoverSnapshot is
        // null.
        if (popoverOpen && !ReferenceEquals(snapshot, _lastPopoverSnapshot))
        {
            var popover = Popover(snapshot);
            if (!_popoverRendered || !ReferenceEquals(_lastPopoverTemplate, popover))
            {
                RenderPopoverItems(popover);
            }

            _lastPopoverSnapshot = snapshot;
            // Updaters run in build order against the payload, or against a default root when the
            // snapshot has none.
            foreach (var updater in _popoverUpdaters)
            {
                updater(payload);
            }
        }
    }

    /// <summary>
    /// A script snapshot with its own UI supplies the bar; any other snapshot uses the manifest's.
    /// </summary>
    private WidgetBarTemplate Bar(WidgetSnapshot snapshot)
        => (snapshot as Jaltatec.Widgets.Runtime.Scripting.ScriptWidgetSnapshot)?.Ui?.Bar ?? _definition.Bar;

    private WidgetPopoverTemplate? Popover(WidgetSnapshot snapshot)
    {
        var ui = (snapshot as Jaltatec.Widgets.Runtime.Scripting.ScriptWidgetSnapshot)?.Ui;
        // The script's popover applies only when its UI reports HasPopover; otherwise the
        // manifest's template is used.
        return ui?.HasPopover == true ? ui.Popover : _definition.Popover;
    }

    /// <summary>
    /// Rebuilds the bar XAML only when its tones change, because the colours are baked into the
    /// markup; icon and text are rebound on every call. The first call always builds, since no
    /// template is kept yet.
    /// </summary>
    private void UpdateBar(WidgetBarTemplate bar, JsonElement root)
    {
        if (_lastBarTemplate is null
            || _lastBarTemplate.Tone != bar.Tone
            || _lastBarTemplate.IconTone != bar.IconTone)
        {
            // The icon tone falls back to the bar tone, and with neither no Foreground attribute
            // is emitted; the text falls back to the secondary text brush.
            var iconColor = ToneAttribute(bar.IconTone ?? bar.Tone, "Foreground");
            var textColor = ToneAttribute(bar.Tone, "Foreground", "JaltatecTextSecondaryBrush");
            var content = (StackPanel)XamlReader.Load($$"""
                <StackPanel {{Ns}} Orientation="Horizontal" Spacing="4" VerticalAlignment="Center">
                    <FontIcon FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="{StaticResource JaltatecIconFontSize}"
                              VerticalAlignment="Center" {{iconColor}} />
                    <icons:HugeIcon xmlns:icons="using:Jaltatec_App.Icons" FontSize="{StaticResource JaltatecIconFontSize}"
                                    VerticalAlignment="Center" {{iconColor}} />
                    <TextBlock {{textColor}} FontSize="{StaticResource JaltatecSecondaryFontSize}"
                               FontWeight="Medium" Typography.NumeralAlignment="Tabular" VerticalAlignment="Center" />
                </StackPanel>
                """);
            // Children are read by position: glyph, HugeIcon, then text.
            _barGlyph = (FontIcon)content.Children[0];
            _barIcon = (HugeIcon)content.Children[1];
            _barText = (TextBlock)content.Children[2];
            _button.Content = content;
        }

        var iconValue = Resolve(bar.Icon, root);
        // The icon is hidden when the template is empty or resolves to the placeholder dash.
        var hasIcon = !string.IsNullOrEmpty(bar.Icon) && iconValue != "—";
        ApplyIcon(_barIcon!, _barGlyph!, hasIcon ? iconValue : null);

        // Text visibility follows whether the template has any text, not what it resolved to.
        _barText!.Visibility = string.IsNullOrEmpty(bar.Text) ? Visibility.Collapsed : Visibility.Visible;
        SetText(_barText, Resolve(bar.Text, root));

        _lastBarTemplate = bar;
    }

    private string FormatTooltip()
    {
        // A lazily attached ToolTip asks for its current text when the pointer dwells.
        var s = _source.Current;
        return BuildTooltip(s, s.Payload ?? default);
    }

    /// <summary>
    /// Tooltip precedence: the isolation failure first, then a permission.denied error in any
    /// top-level field, then the configured tooltip or the manifest name with the suffixes
    /// appended.
    /// </summary>
    private string BuildTooltip(WidgetSnapshot snapshot, JsonElement root)
    {
        // Name known failures directly instead of falling back to the generic tooltip.
        if (snapshot.ErrorCode == "script.isolation-unavailable")
        {
            return L.F("declarative.isolationUnavailable", _definition.Manifest.Name);
        }
        if (HasError(root, "permission.denied"))
        {
            return L.F("declarative.permissionNotGranted", _definition.Manifest.Name);
        }

        var configured = Bar(snapshot).Tooltip;
        var tooltip = string.IsNullOrEmpty(configured)
            ? _definition.Manifest.Name
            : Resolve(configured, root);
        // When the manifest carries a developer scope hash, the dev-mode suffix is appended before
        // any stale suffix.
        if (_definition.Manifest.DeveloperScopeHash is not null)
        {
            tooltip += L.T("declarative.devModeSuffix");
        }

        return snapshot.Status == WidgetStatus.Stale ? tooltip + L.T("declarative.staleSuffix") : tooltip;
    }

    /// <summary>
    /// Looks one level deep: each top-level property that is an object is checked for a string
    /// errorCode equal to code; nested objects are not searched.
    /// </summary>
    private static bool HasError(JsonElement root, string code)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in root.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object
                && property.Value.TryGetProperty("errorCode", out var error)
                && error.ValueKind == JsonValueKind.String
                && error.GetString() == code)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the consent section and an empty items panel from one XAML fragment, then fills the
    /// items. If the XAML or its wiring throws, a plain name TextBlock is returned instead;
    /// _itemsPanel then stays null, so later RenderPopoverItems calls do nothing and Refresh skips
    /// the consent swap.
    /// </summary>
    private FrameworkElement BuildPopover()
    {
        StackPanel panel;
        try
        {
            panel = (StackPanel)XamlReader.Load($$"""
                <StackPanel {{Ns}} Spacing="8">
                    <StackPanel Spacing="8" Visibility="Collapsed">
                        <TextBlock Style="{StaticResource JaltatecPopoverHeader}" />
                        <TextBlock Style="{StaticResource JaltatecPopoverCaption}" TextWrapping="Wrap" />
                        <Border Style="{StaticResource JaltatecPopoverSection}" />
                        <StackPanel Spacing="6" Margin="0,4,0,0">
                            <Button Style="{StaticResource JaltatecPopoverPrimaryButtonStyle}" HorizontalAlignment="Stretch" HorizontalContentAlignment="Center"><TextBlock VerticalAlignment="Center" /></Button>
                            <Button Style="{StaticResource JaltatecPopoverActionButtonStyle}" HorizontalAlignment="Stretch" HorizontalContentAlignment="Center"><TextBlock VerticalAlignment="Center" /></Button>
                        </StackPanel>
                    </StackPanel>
                    <StackPanel />
                </StackPanel>
                """);
            // The consent panel starts collapsed; Refresh decides its visibility once the popover
            // is open.
            var consentPanel = (StackPanel)panel.Children[0];
            ((TextBlock)consentPanel.Children[0]).Text = _definition.Manifest.Name;
            ((TextBlock)consentPanel.Children[1]).Text = L.T("consent.needsPermission");
            ((Border)consentPanel.Children[2]).Child = WidgetConsentPrompt.BuildPermissionList(_definition);
            var buttons = (StackPanel)consentPanel.Children[3];
            var allow = (Button)buttons.Children[0];
            ((TextBlock)allow.Content).Text = L.T("consent.allow");
            // Allow and decline go straight to the consent object; the view reacts on the next
            // Refresh.
            allow.Click += (_, _) => _consent.Allow();
            var decline = (Button)buttons.Children[1];
            ((TextBlock)decline.Content).Text = L.T("consent.declineAndRemove");
            decline.Click += (_, _) => _consent.Decline();
            _consentSection = consentPanel;
            // The second child is the items panel, the only section RenderPopoverItems fills.
            _itemsPanel = (StackPanel)panel.Children[1];
            _itemsSection = _itemsPanel;
        }
        catch (Exception)
        {
            return new TextBlock { Text = _definition.Manifest.Name, Margin = new Thickness(4) };
        }

        // Items are rendered from the current snapshot's template, but no updater runs until
        // Refresh.
        RenderPopoverItems(Popover(_source.Current));

        return panel;
    }

    private void RenderPopoverItems(WidgetPopoverTemplate? template)
    {
        var content = _itemsPanel;
        if (content is null)
        {
            return;
        }

        // Every rebuild starts a fresh cancellation source, so loads for discarded controls stop
        // reaching the UI.
        CancelImageLoads();
        _imageLoads = new CancellationTokenSource();

        _lastPopoverTemplate = template;
        _popoverRendered = true;
        content.Children.Clear();
        // Old updaters go with the old controls, so only the new controls are rebound.
        _popoverUpdaters.Clear();
        // Without a template the popover shows a single header title with the manifest name.
        var items = template?.Items ?? [new WidgetPopoverItem("title", Text: _definition.Manifest.Name, Label: string.Empty, Value: string.Empty, Raw: default)];
        // The root path names each control, e.g. "popover.items[2]", and that name is the control
        // id sent with its actions.
        AddItems(content, items, "popover.items", true);
    }

    /// <summary>
    /// Adds items in order, spacing each from the previous kept type. Examples: a row after a row
    /// gets a thin divider, a title after a row an 8-DIP divider, a row right after a title a 2-DIP
    /// top margin, and text after a row an 8-DIP margin. A separator on either side adds nothing.
    /// Skipped items leave previous and atStart unchanged, and an item that throws is left out.
    /// </summary>
    private void AddItems(StackPanel panel, IReadOnlyList<WidgetPopoverItem> items, string path, bool isRoot = false)
    {
        string? previous = null;
        var atStart = true;
        for (var index = 0; index < items.Count; index++)
        {
            try
            {
                var item = items[index];
                var type = item.Type.ToLowerInvariant();
                // Only a title that is the first kept item of the root list becomes the level-one
                // header.
                var isHeader = isRoot && previous is null && type == "title";
                // isLast uses the list index, so a final item that CreateItem skips still takes
                // the last position.
                var element = CreateItem(item, $"{path}[{index}]", isHeader, atStart, index == items.Count - 1);
                if (element is null)
                {
                    continue;
                }

                if (previous is not null && previous != "separator" && type != "separator")
                {
                    if (type == "row" && previous == "row")
                    {
                        panel.Children.Add(Divider());
                    }
                    else if (type == "title" || type == "chart" || previous == "chart" || previous == "tabs")
                    {
                        // Titles and charts are set apart by a spaced divider.
                        panel.Children.Add(Divider(8));
                    }
                    else
                    {
                        element.Margin = new Thickness(0, type == "row" && previous == "title" ? 2 : 8, 0, 0);
                    }
                }

                panel.Children.Add(element);
                previous = type;
                // atStart carries over only past the header, which lets a progress item directly
                // beneath it become the hero readout.
                atStart = isHeader;
            }
            catch (Exception)
            {
                // Skip an invalid popover section without rebuilding the whole interface.
            }
        }
    }

    /// <summary>
    /// Maps an item type, compared case-insensitively, to its control; unknown types give null so
    /// AddItems skips them. Builders that bind data register updaters, so their content appears
    /// only when the next refresh runs them.
    /// </summary>
    private FrameworkElement? CreateItem(WidgetPopoverItem item, string control, bool isHeader, bool atStart, bool isLast)
    {
        switch (item.Type.ToLowerInvariant())
        {
            case "title":
                {
                    // The header style and level-one heading apply only to the root's leading
                    // title; other titles are level-two subheaders.
                    var text = Text(item.Text, isHeader ? "JaltatecPopoverHeader" : "JaltatecPopoverSubheader", false);
                    AutomationProperties.SetHeadingLevel(text, isHeader ? AutomationHeadingLevel.Level1 : AutomationHeadingLevel.Level2);
                    return text;
                }
            case "text":
                {
                    var text = Text(item.Text, "JaltatecPopoverCaption", true, item.Tone, item.Raw);
                    // The last text item in its list is centred.
                    if (isLast)
                    {
                        text.TextAlignment = TextAlignment.Center;
                    }

                    return text;
                }
            case "row":
                {
                    var row = Row(item, item.Tone);
                    // Row contents are rebound on each refresh; a row action gets no item scope,
                    // so its argument binds against the whole payload.
                    _popoverUpdaters.Add(root => FillRow(row, item, root));
                    return item.Action is null ? row.Grid : ActionButton(row.Grid, control, item.Action, () => null);
                }
            case "chart":
                return Chart(item);
            case "progress":
                // A progress item becomes the hero readout only at the start of the list or right
                // under the header, and only when it has a value.
                return Progress(item, atStart && !string.IsNullOrWhiteSpace(item.Value));
            case "list":
                return List(item, control);
            case "image":
                return ImageItem(item, control);
            case "input":
                return InputItem(item, control);
            case "button":
                return ButtonItem(item, control);
            case "toggle":
                return Toggle(item, control);
            case "buttons":
                return ButtonGroup(item, control);
            case "tabs":
                return TabGroup(item, control);
            case "header":
                return HeaderItem(item, control);
            case "markdown":
                return MarkdownItem(item, control);
            case "chips":
                return ChipsItem(item, control);
            case "empty":
                return EmptyItem(item);
            case "separator":
                return Divider(8);
            default:
                return null;
        }
    }

    /// <summary>
    /// Each tab's children go through AddItems with a path such as
    /// "popover.items[1].tabs[0].children", and each is wrapped in a scroll when maxHeight is set.
    /// </summary>
    private PopoverTabView TabGroup(WidgetPopoverItem item, string control)
    {
        // TabLabels "icons" shows icon-only tab headers.
        var view = new PopoverTabView { IconsOnly = item.TabLabels == "icons" };
        var maxHeight = ReadNumber(item.Raw, "maxHeight");
        for (var index = 0; index < item.Tabs.Count; index++)
        {
            Microsoft.UI.Xaml.UIElement content = new StackPanel();
            AddItems((StackPanel)content, item.Tabs[index].Children, $"{control}.tabs[{index}].children");
            if (maxHeight is { } height)
            {
                content = Scroll(content, height);
            }

            view.AddTab(item.Tabs[index].Id, item.Tabs[index].Title, content, item.Tabs[index].Icon, _iconContext);
        }

        // A literal tab id selects directly; anything else is a binding resolved on each refresh.
        var configured = item.Selected;
        if (configured is not null && item.Tabs.Any(tab => tab.Id == configured))
        {
            view.SelectedTabId = configured;
        }
        else if (item.Selected is { } binding)
        {
            // The bound selection is applied only when its resolved value changes, so a tab the
            // user picked stays selected while the binding keeps returning the same value.
            string? previous = null;
            _popoverUpdaters.Add(root =>
            {
                var selected = Resolve(binding, root);
                if (selected != previous)
                {
                    previous = selected;
                    view.SelectedTabId = selected;
                }
            });
        }

        return view;
    }

    /// <summary>
    /// The vertical margin is applied equally above and below the divider.
    /// </summary>
    private static Border Divider(double verticalMargin = 0)
    {
        var border = (Border)XamlReader.Load($$"""
            <Border {{Ns}} Style="{StaticResource JaltatecPopoverDivider}" />
            """);
        border.Margin = new Thickness(0, verticalMargin, 0, verticalMargin);
        return border;
    }

    // The fallback glyph sits behind the picture, so stale bytes never make a row flash.
    private static ImageSlot CreateImageSlot(double width, double height, double radius, Stretch stretch,
        double placeholderFontSize = 14)
    {
        var container = (Border)XamlReader.Load($$"""
            <Border {{Ns}} Background="{ThemeResource JaltatecPopoverTrackBrush}" HorizontalAlignment="Left"
                    VerticalAlignment="Center">
                <Grid>
                    <FontIcon FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" Glyph="&#xEB9F;" FontSize="{{placeholderFontSize}}"
                              HorizontalAlignment="Center" VerticalAlignment="Center"
                              Foreground="{ThemeResource JaltatecTextTertiaryBrush}" />
                    <Image Visibility="Collapsed" />
                </Grid>
            </Border>
            """);
        container.CornerRadius = new CornerRadius(radius);
        // A NaN size leaves that dimension to layout.
        if (!double.IsNaN(width))
        {
            container.Width = width;
        }

        if (!double.IsNaN(height))
        {
            container.Height = height;
        }

        var grid = (Grid)container.Child;
        var placeholder = (FontIcon)grid.Children[0];
        var image = (Image)grid.Children[1];
        image.Stretch = stretch;
        // The slot keeps the container, picture and placeholder so updates can swap between them.
        return new ImageSlot(container, image, placeholder);
    }

    /// <summary>
    /// Points a slot at a source and shows the picture once it is available. With hideWhenEmpty a
    /// blank source collapses the whole slot; otherwise a blank source shows the placeholder.
    /// </summary>
    private void UpdateImageSlot(ImageSlot slot, string? source, bool hideWhenEmpty)
    {
        var value = string.IsNullOrWhiteSpace(source) ? null : source.Trim();
        if (hideWhenEmpty && value is null)
        {
            slot.LastSource = null;
            slot.Container.Visibility = Visibility.Collapsed;
            return;
        }

        slot.Container.Visibility = Visibility.Visible;
        // The same source as last time leaves the slot alone, so refreshes don't restart loads or
        // flicker.
        if (string.Equals(slot.LastSource, value, StringComparison.Ordinal))
        {
            return;
        }

        slot.LastSource = value;
        // A new source first falls back to the placeholder, so the previous picture never stays
        // under a different source.
        slot.Image.Source = null;
        slot.Image.Visibility = Visibility.Collapsed;
        slot.Placeholder.Visibility = Visibility.Visible;

        if (value is null)
        {
            return;
        }

        // A cached null means the source failed before; the placeholder stays and nothing is
        // fetched again.
        if (_imageCache.TryGetValue(value, out var cached))
        {
            if (cached != null)
            {
                slot.Image.Source = cached;
                slot.Image.Visibility = Visibility.Visible;
                slot.Placeholder.Visibility = Visibility.Collapsed;
                slot.OnLoaded?.Invoke(cached);
            }
            return;
        }

        // The cache count includes both decoded and failed sources; once it reaches the limit, new
        // sources keep their placeholder and are only logged.
        if (_imageCache.Count >= WidgetManifestParser.MaxPopoverImages)
        {
            _source.Log(WidgetLogLevel.Warning, "image", "Image budget exceeded (20 per popover).");
            return;
        }

        // The load carries the current render's token, so a rebuild or release abandons it.
        var token = _imageLoads?.Token ?? CancellationToken.None;
        _ = LoadImageIntoAsync(slot, value, token);
    }

    /// <summary>
    /// Fetches off the UI thread, then decodes and applies on the dispatcher, where the BitmapImage
    /// and the slot's controls live.
    /// </summary>
    private async Task LoadImageIntoAsync(ImageSlot slot, string source, CancellationToken token)
    {
        WidgetImageResult result;
        try
        {
            // ConfigureAwait(false) lets the fetch finish off the UI thread; everything touching
            // controls is queued back below.
            result = await WidgetImageLoader.LoadAsync(_definition.Manifest, source, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled fetch isn't cached, so a later update may fetch the same source again.
            return;
        }

        _button.DispatcherQueue.TryEnqueue(async () =>
        {
            // A rebuild or release since the fetch started discards the result.
            if (token.IsCancellationRequested || _popover is null)
            {
                return;
            }

            if (!result.IsSuccess || result.Bytes is null)
            {
                // Failed fetches are cached as null; TryAdd keeps any entry already stored for
                // that source.
                _imageCache.TryAdd(source, null);
                _source.Log(WidgetLogLevel.Warning, "image", "Could not load image (" + (result.ErrorCode ?? "unknown") + ").");
                return;
            }

            try
            {
                // The bytes are written to an in-memory stream and rewound, so SetSourceAsync
                // reads from the start.
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(result.Bytes.AsBuffer());
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);

                // Decoding is asynchronous, so cancellation and release are checked again before
                // anything is stored.
                if (token.IsCancellationRequested || _popover is null)
                {
                    return;
                }

                // The bitmap is cached even if this slot has moved on, since other slots may show
                // the same source.
                _imageCache[source] = bitmap;

                // The slot shows the picture only if it still points at this source.
                if (string.Equals(slot.LastSource, source, StringComparison.Ordinal))
                {
                    slot.Image.Source = bitmap;
                    slot.Image.Visibility = Visibility.Visible;
                    slot.Placeholder.Visibility = Visibility.Collapsed;
                    slot.OnLoaded?.Invoke(bitmap);
                }
            }
            catch (Exception)
            {
                _imageCache.TryAdd(source, null);
                _source.Log(WidgetLogLevel.Warning, "image", "Could not decode image.");
            }
        });
    }

    private FrameworkElement MarkdownImageElement(MarkdownImage markdownImage, Action<string> openLink)
    {
        // Start with a visible loading surface so the card has its final neighbourhood. Once the
        // decoded bitmap's dimensions are known, cap to that natural width rather than stretching a
        // tiny source across the popover. Larger-than-popover images retain the 360-DIP ceiling.
        var slot = CreateImageSlot(double.NaN, double.NaN, 6, Stretch.Uniform, 20);
        slot.Container.HorizontalAlignment = HorizontalAlignment.Left;
        slot.Container.MinHeight = 72;
        slot.Container.MinWidth = 120;
        slot.Image.MaxHeight = 360;
        slot.OnLoaded = bitmap =>
        {
            slot.Container.MinHeight = 0;
            slot.Container.MinWidth = 0;
            // Example: a 64-pixel-wide picture keeps a 64-DIP maximum width instead of stretching
            // across the popover.
            if (bitmap.PixelWidth > 0) slot.Image.MaxWidth = bitmap.PixelWidth;
        };
        if (markdownImage.Alt.Length > 0) AutomationProperties.SetName(slot.Container, markdownImage.Alt);
        if (markdownImage.Href is { } href)
        {
            // A linked image opens its target on tap.
            slot.Container.Tapped += (_, _) => openLink(href);
        }
        // A markdown image's URL is fixed, so the slot is loaded once here rather than from an
        // updater; a blank URL keeps the placeholder visible.
        UpdateImageSlot(slot, markdownImage.Url, false);
        return slot.Container;
    }

    private FrameworkElement ImageItem(WidgetPopoverItem item, string control)
    {
        var width = ReadNumber(item.Raw, "width") ?? double.NaN;
        // Without width or height the slot is 120 DIP tall and stretches; a width alone, e.g. 48,
        // gives a 48-DIP-wide slot whose height is left to layout.
        var height = ReadNumber(item.Raw, "height") ?? (double.IsNaN(width) ? 120 : double.NaN);
        var radius = ReadNumber(item.Raw, "radius") ?? 6;
        var stretch = ReadString(item.Raw, "fit") == "cover" ? Stretch.UniformToFill : Stretch.Uniform;
        var sourceTemplate = ReadString(item.Raw, "source");
        var altTemplate = ReadString(item.Raw, "alt");

        var slot = CreateImageSlot(width, height, radius, stretch, 20);
        if (double.IsNaN(width))
        {
            // Stretch so the card can fill the popover edge to edge.
            slot.Container.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        else
        {
            // A fixed-width thumbnail must not stretch like a bar.
            slot.Container.HorizontalAlignment = HorizontalAlignment.Center;
        }

        _popoverUpdaters.Add(root =>
        {
            // A blank or dash source keeps the placeholder visible rather than collapsing the
            // slot.
            UpdateImageSlot(slot, ResolveOptional(sourceTemplate, root), false);
            var alt = ResolveOptional(altTemplate, root);
            if (!string.IsNullOrEmpty(alt))
            {
                // A blank alt leaves the previous accessible name in place.
                AutomationProperties.SetName(slot.Container, alt);
            }
        });

        if (item.Action is { } action)
        {
            // ActionButton takes a Grid, so the slot is wrapped in one; the action gets no item
            // scope.
            var wrapper = new Grid();
            wrapper.Children.Add(slot.Container);
            return ActionButton(wrapper, control, action, () => null);
        }

        return slot.Container;
    }

    private FrameworkElement InputItem(WidgetPopoverItem item, string control)
    {
        // Submit passes this action on with the field's text as the value.
        var action = item.Action;
        var disabled = ReadBoolean(item.Raw, "disabled");
        // A missing maxLength means 200, then clamped to between 1 and the parser's limit; 0
        // becomes 1 and 12.7 becomes 12 after the cast.
        var maxLength = (int)Math.Clamp(ReadNumber(item.Raw, "maxLength") ?? 200, 1, WidgetManifestParser.MaxInputLength);
        var placeholderTemplate = ReadString(item.Raw, "placeholder");
        var submitLabelTemplate = ReadString(item.Raw, "submitLabel");

        var panel = new StackPanel { Spacing = 4 };

        // An optional label sits above the field.
        TextBlock? header = null;
        if (!string.IsNullOrEmpty(item.Label))
        {
            header = (TextBlock)XamlReader.Load($$"""
                <TextBlock {{Ns}} Style="{StaticResource JaltatecPopoverLabel}" />
                """);
            panel.Children.Add(header);
        }

        var layout = new Grid { ColumnSpacing = 6 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textBox = new TextBox
        {
            MaxLength = maxLength,
            IsEnabled = !disabled,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 30,
        };

        var submitButton = (Button)XamlReader.Load($$"""
            <Button {{Ns}} Style="{StaticResource JaltatecPopoverActionButtonStyle}" />
            """);
        // A compact submit button beside the field.
        submitButton.IsEnabled = !disabled;
        submitButton.HorizontalAlignment = HorizontalAlignment.Right;
        submitButton.MinWidth = 32;
        submitButton.Padding = new Thickness(8, 4, 8, 4);

        // Optional text and a fixed send glyph, shown icon-only when no label is configured.
        var submitText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var submitGlyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            Glyph = "\uE724",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var submitContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        submitContent.Children.Add(submitGlyph);
        submitContent.Children.Add(submitText);
        submitButton.Content = submitContent;

        void Submit()
        {
            // A disabled input never submits, not even through Enter.
            if (disabled)
            {
                return;
            }

            // Submission uses the current payload with no item scope; the field keeps its text
            // whether or not the action was accepted.
            InvokeAction(control, action!, _source.Current.Payload ?? default, null,
                value: textBox.Text);
        }
        submitButton.Click += (_, _) => Submit();
        // Enter submits.
        textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Enter is marked handled so it isn't routed on to other handlers.
                e.Handled = true;
                Submit();
            }
        };

        Grid.SetColumn(textBox, 0);
        Grid.SetColumn(submitButton, 1);
        layout.Children.Add(textBox);
        layout.Children.Add(submitButton);
        panel.Children.Add(layout);

        // The last bound value applied, kept apart from the field's text so user edits survive
        // refreshes that bring the same bound value.
        string? previousValue = null;
        _popoverUpdaters.Add(root =>
        {
            if (header is not null)
            {
                var label = Resolve(item.Label, root);
                SetText(header, label);
                // The label doubles as the field's accessible name.
                AutomationProperties.SetName(textBox, label);
            }

            if (placeholderTemplate is not null)
            {
                var placeholder = Resolve(placeholderTemplate, root);
                if (!string.Equals(textBox.PlaceholderText, placeholder, StringComparison.Ordinal))
                {
                    textBox.PlaceholderText = placeholder;
                }
            }

            // Apply the bound value only when it changes, so a background refresh of an unrelated
            // part of the widget never snatches the text out from under someone mid-typing.
            if (item.Value is not null)
            {
                // A blank or dash value clears the field, but only when it differs from the last
                // bound value.
                var value = ResolveOptional(item.Value, root) ?? string.Empty;
                if (!string.Equals(value, previousValue, StringComparison.Ordinal))
                {
                    previousValue = value;
                    if (!string.Equals(textBox.Text, value, StringComparison.Ordinal))
                    {
                        textBox.Text = value;
                    }
                }
            }

            var submitLabel = ResolveOptional(submitLabelTemplate, root);
            var hasLabel = !string.IsNullOrEmpty(submitLabel);
            submitText.Visibility = hasLabel ? Visibility.Visible : Visibility.Collapsed;
            submitGlyph.Visibility = hasLabel ? Visibility.Collapsed : Visibility.Visible;
            if (hasLabel)
            {
                SetText(submitText, submitLabel!);
                AutomationProperties.SetName(submitButton, submitLabel);
            }
            else
            {
                // An icon-only submit button still gets a spoken name.
                AutomationProperties.SetName(submitButton, "Submit");
            }
        });

        return panel;
    }

    /// <summary>
    /// Builds the fixed row layout: an optional thumbnail, the label and subtitle, then badge and
    /// value on the right. Colours and trimming are baked into the XAML, and FillRow later sets
    /// text and visibility.
    /// </summary>
    private static RowParts Row(WidgetPopoverItem item, string? tone = null)
    {
        // Thumbnail and subtitle presence are decided once from the raw templates; a thumbnail
        // slot exists only if a thumbnail template was given.
        var hasThumbnail = !string.IsNullOrEmpty(ReadString(item.Raw, "thumbnail"));
        var hasSubtitle = !string.IsNullOrEmpty(ReadString(item.Raw, "subtitle"));
        var ellipsis = ReadBooleanDefault(item.Raw, "ellipsis", true);

        // Tone state keeps its explicit base; the DSL can still override tone with a binding, e.g.
        // a temperature value turning red in a warning state.
        var baseTone = ToneAttribute(tone);
        var valueTone = ReadString(item.Raw, "valueTone");
        var valueColor = ToneAttribute(valueTone);
        // A literal valueTone overrides the row tone for the value; a bound one such as "{x}"
        // matches no tone, so ToneAttribute gives an empty string and the value starts in the row
        // tone until ApplyToneBinding runs.
        var valueBrush = valueColor.Length > 0 ? valueColor : baseTone;
        var badgeTone = ReadString(item.Raw, "badgeTone");
        // The badge uses the primary text brush unless a literal badgeTone picks another.
        var badgeColor = ToneAttribute(badgeTone, fallback: "JaltatecTextPrimaryBrush");

        // The label falls back to the primary text brush when the row has no tone.
        var labelColor = string.IsNullOrEmpty(baseTone) ? "Foreground=\"{ThemeResource JaltatecTextPrimaryBrush}\"" : baseTone;
        // With a subtitle the label becomes semibold to set the two lines apart.
        var labelWeight = hasSubtitle ? "FontWeight=\"SemiBold\"" : string.Empty;
        var textTrimming = ellipsis
            ? "TextTrimming=\"CharacterEllipsis\" TextWrapping=\"NoWrap\" MaxLines=\"1\""
            : "TextTrimming=\"None\" TextWrapping=\"Wrap\"";
        // With ellipsis on, the value is capped at 140 DIP on one line; with it off, label,
        // subtitle and value all wrap.
        var valueTrimming = ellipsis
            ? "MaxWidth=\"140\" TextTrimming=\"CharacterEllipsis\" TextWrapping=\"NoWrap\" MaxLines=\"1\""
            : "TextTrimming=\"None\" TextWrapping=\"Wrap\"";

        var grid = (Grid)XamlReader.Load($$"""
            <Grid {{Ns}} ColumnSpacing="8" MinHeight="28">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="Auto" />
                    <ColumnDefinition Width="*" />
                    <ColumnDefinition Width="Auto" />
                </Grid.ColumnDefinitions>
                <StackPanel Grid.Column="1" Spacing="1" VerticalAlignment="Center">
                    <TextBlock Style="{StaticResource JaltatecPopoverLabel}" {{labelColor}} {{labelWeight}} {{textTrimming}} />
                    <TextBlock Style="{StaticResource JaltatecPopoverLabel}" FontSize="11.5" Visibility="Collapsed"
                               Foreground="{ThemeResource JaltatecTextTertiaryBrush}" {{textTrimming}} />
                </StackPanel>
                <StackPanel Grid.Column="2" Orientation="Horizontal" Spacing="6" VerticalAlignment="Center" HorizontalAlignment="Right">
                    <Border Visibility="Collapsed" VerticalAlignment="Center" CornerRadius="9" Padding="6,1,6,2"
                            Background="{ThemeResource JaltatecPopoverTrackBrush}">
                        <TextBlock FontSize="10.5" FontWeight="SemiBold" MaxWidth="96" MaxLines="1" TextWrapping="NoWrap"
                                   TextTrimming="CharacterEllipsis" {{badgeColor}} />
                    </Border>
                    <TextBlock Style="{StaticResource JaltatecPopoverValue}" TextAlignment="Right" VerticalAlignment="Center" {{valueTrimming}} {{valueBrush}} />
                </StackPanel>
            </Grid>
            """);
        // Children are read before any thumbnail is inserted, so these positions match the XAML.
        var textStack = (StackPanel)grid.Children[0];
        var rightStack = (StackPanel)grid.Children[1];
        var badge = (Border)rightStack.Children[0];
        var parts = new RowParts(grid, (TextBlock)textStack.Children[0], (TextBlock)textStack.Children[1], badge,
            (TextBlock)badge.Child, (TextBlock)rightStack.Children[1], null);

        // A hidden probe holds one TextBlock per tone, in ToneNames order, so bound tones can borrow
        // a themed brush.
        if (badgeTone?.Contains('{') == true || valueTone?.Contains('{') == true)
        {
            var probe = (StackPanel)XamlReader.Load($$"""
                <StackPanel {{Ns}} Visibility="Collapsed">
                    <TextBlock Foreground="{ThemeResource JaltatecTextPrimaryBrush}" />
                    <TextBlock Foreground="{ThemeResource JaltatecTextTertiaryBrush}" />
                    <TextBlock Foreground="{ThemeResource JaltatecAccentBrush}" />
                    <TextBlock Foreground="{ThemeResource JaltatecBatteryChargingBrush}" />
                    <TextBlock Foreground="{ThemeResource JaltatecMeterWarningBrush}" />
                    <TextBlock Foreground="{ThemeResource JaltatecSettingsDangerBrush}" />
                </StackPanel>
                """);
            // The probe sits collapsed inside the row's grid; ApplyToneBinding copies the
            // Foreground of its blocks.
            grid.Children.Add(probe);
            parts = parts with { ToneProbe = probe };
        }

        if (!hasThumbnail)
        {
            return parts;
        }

        var thumbnail = CreateImageSlot(28, 28, 4, Stretch.UniformToFill, 12);
        thumbnail.Container.Visibility = Visibility.Collapsed;
        Grid.SetColumn(thumbnail.Container, 0);
        // The thumbnail goes in column 0 and stays collapsed until FillRow gives it a source.
        grid.Children.Insert(0, thumbnail.Container);

        return parts with { Thumbnail = thumbnail };
    }

    /// <summary>
    /// Rebinds one row against a scope, which for list rows already has the entry bound through
    /// BindingResolver.WithItem. Label and value always resolve; subtitle and badge hide when blank
    /// or dash, and the value hides when it resolves to empty.
    /// </summary>
    private void FillRow(RowParts row, WidgetPopoverItem item, JsonElement scope)
    {
        SetText(row.Label, Resolve(item.Label, scope));
        var subtitle = ResolveOptional(ReadString(item.Raw, "subtitle"), scope);
        row.Subtitle.Visibility = subtitle is null ? Visibility.Collapsed : Visibility.Visible;
        if (subtitle is not null)
        {
            SetText(row.Subtitle, subtitle);
        }

        var value = Resolve(item.Value, scope);
        row.Value.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        SetText(row.Value, value);

        var badge = ResolveOptional(ReadString(item.Raw, "badge"), scope);
        row.Badge.Visibility = badge is null ? Visibility.Collapsed : Visibility.Visible;
        if (badge is not null)
        {
            SetText(row.BadgeText, badge);
        }

        // Bound tones are reapplied on every fill because each list entry can carry a different
        // state.
        ApplyToneBinding(row, row.BadgeText, ReadString(item.Raw, "badgeTone"), scope);
        ApplyToneBinding(row, row.Value, ReadString(item.Raw, "valueTone"), scope);

        if (row.Thumbnail is { } thumbnail)
        {
            // hideWhenEmpty collapses the thumbnail column for entries without a picture.
            UpdateImageSlot(thumbnail, ResolveOptional(ReadString(item.Raw, "thumbnail"), scope), true);
        }
    }

    // Resolves a tone binding like "{payload.severity}" against a row's own payload by borrowing
    // the block that renders that tone from the probe. An unknown state lands on default.
    private void ApplyToneBinding(RowParts row, TextBlock block, string? template, JsonElement scope)
    {
        if (template?.Contains('{') != true || row.ToneProbe is not { } probe)
        {
            return;
        }

        var tone = ResolveOptional(template, scope)?.Trim().ToLowerInvariant();
        // Example: "{payload.severity}" resolving to "Warning" becomes "warning", index 4, so the
        // block borrows the probe's warning brush; an unknown or blank value gives -1, raised to
        // 0.
        var index = Math.Max(0, Array.IndexOf(ToneNames, tone));
        block.Foreground = ((TextBlock)probe.Children[index]).Foreground;
    }

    private FrameworkElement Progress(WidgetPopoverItem item, bool isHero)
    {
        // amount is either a literal number or a binding string; each reader ignores the other
        // kind, and a literal wins.
        var amount = ReadString(item.Raw, "amount");
        var literal = ReadNumber(item.Raw, "amount");
        // A missing max means a scale of 100.
        var max = ReadNumber(item.Raw, "max") ?? 100;
        var textColor = ToneAttribute(item.Tone);
        // Muted, accent and warning use dedicated fill brushes; success and danger reuse their
        // tone brush as Background; no tone or an unknown one gets the cool brush.
        var fillColor = item.Tone switch
        {
            "muted" => "Background=\"{ThemeResource JaltatecToneNeutralBrush}\"",
            "accent" => "Background=\"{ThemeResource JaltatecToneVioletBrush}\"",
            "warning" => "Background=\"{ThemeResource JaltatecToneSoftBrush}\"",
            _ => ToneAttribute(item.Tone, "Background", "JaltatecToneCoolBrush"),
        };

        // A leading progress item with a value renders as a large centred readout.
        var header = isHero
            ? $$"""
                <StackPanel Spacing="2" Margin="0,2,0,4">
                    <TextBlock Style="{StaticResource JaltatecPopoverLabel}" TextAlignment="Center" TextWrapping="Wrap" {{textColor}} />
                    <TextBlock Style="{StaticResource JaltatecPopoverValue}" FontSize="36" FontWeight="Light"
                               HorizontalAlignment="Stretch" TextAlignment="Center" TextWrapping="Wrap" {{textColor}} />
                </StackPanel>
                """
            : $$"""
                <Grid ColumnSpacing="8">
                    <Grid.ColumnDefinitions><ColumnDefinition Width="*" /><ColumnDefinition Width="Auto" /></Grid.ColumnDefinitions>
                    <TextBlock Style="{StaticResource JaltatecPopoverLabel}" {{textColor}} />
                    <TextBlock Grid.Column="1" Style="{StaticResource JaltatecPopoverValue}" FontWeight="SemiBold" {{textColor}} />
                </Grid>
                """;

        var root = (StackPanel)XamlReader.Load($$"""
            <StackPanel {{Ns}} Spacing="4">
                {{header}}
                <Grid Style="{StaticResource JaltatecMeterTrackStyle}" Background="{ThemeResource JaltatecPopoverTrackBrush}">
                    <Grid.ColumnDefinitions><ColumnDefinition Width="0*" /><ColumnDefinition Width="100*" /></Grid.ColumnDefinitions>
                    <Border Style="{StaticResource JaltatecMeterFillStyle}" {{fillColor}} />
                    <Border Style="{StaticResource JaltatecMeterFillStyle}" Background="{ThemeResource JaltatecToneWarmBrush}" Visibility="Collapsed" />
                </Grid>
            </StackPanel>
            """);
        // Both header layouts hold the label and value as their first two children, so one Panel
        // cast serves either.
        var headerPanel = (Panel)root.Children[0];
        var label = (TextBlock)headerPanel.Children[0];
        var value = (TextBlock)headerPanel.Children[1];
        var track = (Grid)root.Children[1];
        var normalFill = (Border)track.Children[0];
        var warmFill = (Border)track.Children[1];

        _popoverUpdaters.Add(root =>
        {
            SetText(label, Resolve(item.Label ?? item.Text, root));
            SetText(value, Resolve(item.Value, root));
            // Example: amount 45 with max 60 gives 0.75, so the columns become 75* and 25*; 90
            // with max 60 clamps to 1, and a missing amount gives 0.
            var fraction = Math.Clamp((literal ?? ReadNumberAt(root, amount) ?? 0) / max, 0, 1);
            track.ColumnDefinitions[0].Width = new GridLength(fraction * 100, GridUnitType.Star);
            track.ColumnDefinitions[1].Width = new GridLength((1 - fraction) * 100, GridUnitType.Star);
            // An explicit tone owns the fill colour, so a uniform offline or paused state is not
            // mistaken for the automatic near-limit warning.
            var warm = item.Tone is null && fraction >= 0.9;
            // Only one of the two fill borders shows at a time; both sit in column 0.
            normalFill.Visibility = warm ? Visibility.Collapsed : Visibility.Visible;
            warmFill.Visibility = warm ? Visibility.Visible : Visibility.Collapsed;
        });
        return root;
    }

    private FrameworkElement List(WidgetPopoverItem item, string control)
    {
        // At most "max" entries are shown, 8 by default, clamped to between 1 and 100.
        var maxCount = (int)Math.Clamp(ReadNumber(item.Raw, "max") ?? 8, 1, 100);
        var panel = new StackPanel { Spacing = 2 };
        // The empty caption stays the panel's first child, ahead of every row.
        var empty = (TextBlock)XamlReader.Load($$"""
            <TextBlock {{Ns}} Style="{StaticResource JaltatecPopoverCaption}" TextAlignment="Center" TextWrapping="Wrap" Visibility="Collapsed" Margin="0,6" />
            """);
        panel.Children.Add(empty);

        // Rows persist across refreshes and are only ever added; surplus rows are collapsed.
        var rows = new List<PopoverListRow>();
        _popoverUpdaters.Add(root =>
        {
            var items = new List<JsonElement>();
            var collection = ReadArray(item.Raw, "source", root);
            if (collection.ValueKind == JsonValueKind.Array)
            {
                // A missing or non-array source leaves the list empty.
                items.AddRange(collection.EnumerateArray().Take(maxCount));
            }

            // Row parts are reused by position; a refresh only rebinds them and toggles visibility.
            for (var index = 0; index < items.Count; index++)
            {
                if (index == rows.Count)
                {
                    var parts = Row(item);
                    // rowIndex is captured per row, so the click lambdas read that row's current
                    // entry rather than the entry present when the row was built.
                    var rowIndex = index;
                    var actionUpdaters = new List<Action<JsonElement>>();
                    FrameworkElement row = item.Action is not null ? ActionButton(parts.Grid, $"{control}.rows[{rowIndex}]", item.Action, () => rows[rowIndex].Item) : parts.Grid;

                    FrameworkElement container = row;
                    // With extra actions the row and a strip of compact buttons share a two-column
                    // grid, and each button's updater is kept with the row.
                    if (item.Actions.Count > 0)
                    {
                        var rowGrid = new Grid { ColumnSpacing = 4 };
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        Grid.SetColumn(row, 0);
                        rowGrid.Children.Add(row);

                        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                        for (var actionIndex = 0; actionIndex < item.Actions.Count; actionIndex++)
                        {
                            var (button, updater) = ListActionButton(item.Actions[actionIndex], $"{control}.rows[{rowIndex}].actions[{actionIndex}]", () => rows[rowIndex].Item);
                            strip.Children.Add(button);
                            actionUpdaters.Add(updater);
                        }

                        Grid.SetColumn(strip, 1);
                        rowGrid.Children.Add(strip);
                        container = rowGrid;
                    }

                    rows.Add(new PopoverListRow(container, parts, null, actionUpdaters));
                    panel.Children.Add(container);
                }

                // Each entry scopes the bindings of its row and of its action buttons.
                var scoped = BindingResolver.WithItem(root, items[index]);
                FillRow(rows[index].Parts, item, scoped);
                foreach (var updater in rows[index].ActionUpdaters)
                {
                    updater(scoped);
                }
                // The entry is stored after filling so clicks on this row pass it as the action's
                // item.
                rows[index].Item = items[index];
                rows[index].Element.Visibility = Visibility.Visible;
                if (rows[index].Divider is { } divider)
                {
                    divider.Visibility = Visibility.Visible;
                }
            }

            for (var index = items.Count; index < rows.Count; index++)
            {
                // Hidden rows forget their entry.
                rows[index].Item = null;
                rows[index].Element.Visibility = Visibility.Collapsed;
                if (rows[index].Divider is { } divider)
                {
                    divider.Visibility = Visibility.Collapsed;
                }
            }

            // The item's text doubles as the empty-state caption, shown only when there are no
            // entries.
            var emptyText = items.Count == 0 && !string.IsNullOrEmpty(item.Text);
            empty.Visibility = emptyText ? Visibility.Visible : Visibility.Collapsed;
            if (emptyText)
            {
                SetText(empty, Resolve(item.Text, root));
            }
        });

        var maxHeight = ReadNumber(item.Raw, "maxHeight");
        // With maxHeight the list scrolls inside that height; otherwise it grows with its entries.
        return maxHeight is { } height ? Scroll(panel, height) : panel;
    }

    // A compact row action; its icon and label are resolved per row on each update.
    private (Button Button, Action<JsonElement> Update) ListActionButton(
        WidgetPopoverItem item, string control, Func<JsonElement?> getItem)
    {
        // The style key picks the primary, danger or default action button look.
        var style = ReadString(item.Raw, "style") switch
        {
            "primary" => "Style=\"{StaticResource JaltatecPopoverPrimaryButtonStyle}\"",
            "danger" => "Style=\"{StaticResource JaltatecPopoverDangerButtonStyle}\"",
            _ => "Style=\"{StaticResource JaltatecPopoverActionButtonStyle}\"",
        };
        var button = (Button)XamlReader.Load($$"""
            <Button {{Ns}} {{style}} />
            """);
        button.MinWidth = 24;
        button.MinHeight = 24;
        button.Padding = new Thickness(5, 2, 5, 2);
        // disabled is read once when the button is built; refreshes don't change it.
        button.IsEnabled = !ReadBoolean(item.Raw, "disabled");

        var iconTemplate = ReadString(item.Raw, "icon");
        var hasIcon = !string.IsNullOrEmpty(iconTemplate);
        var icon = new HugeIcon { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var glyph = new FontIcon { FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Before the first update the label shows only when no icon template is set.
        var label = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center, Visibility = hasIcon ? Visibility.Collapsed : Visibility.Visible };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(icon);
        content.Children.Add(glyph);
        content.Children.Add(label);
        button.Content = content;
        // Clicks pass the row's current entry as the item, so the action's argument binds that
        // entry.
        button.Click += (_, _) => InvokeAction(control, item.Action!, _source.Current.Payload ?? default, getItem());

        return (button, scoped =>
        {
            // The label is the accessible name and tooltip even when only the icon shows.
            var resolved = Resolve(item.Label, scoped);
            AutomationProperties.SetName(button, resolved);
            ToolTipService.SetToolTip(button, resolved);
            var iconValue = ResolveOptional(iconTemplate, scoped);
            var hasIcon = !string.IsNullOrEmpty(iconValue);
            ApplyIcon(icon, glyph, iconValue);
            label.Visibility = hasIcon ? Visibility.Collapsed : Visibility.Visible;
            if (!hasIcon)
            {
                SetText(label, resolved);
            }
        });
    }

    /// <summary>
    /// Wraps a content grid in a full-width menu-row button. The -6 horizontal margin cancels the
    /// 6-DIP padding, so content lines up with unwrapped items while the hover area reaches the
    /// edges. The item function is called at click time, so list rows pass their current entry.
    /// </summary>
    private Button ActionButton(Grid row, string control, string action, Func<JsonElement?> item)
    {
        var button = (Button)XamlReader.Load($$"""
            <Button {{Ns}} Style="{StaticResource JaltatecMenuRow}" Padding="6,2" Margin="-6,0" HorizontalAlignment="Stretch" HorizontalContentAlignment="Stretch" />
            """);
        button.Content = row;
        button.Click += (_, _) => InvokeAction(control, action, _source.Current.Payload ?? default, item());
        return button;
    }

    private FrameworkElement ButtonItem(WidgetPopoverItem item, string control)
    {
        var style = ReadString(item.Raw, "style") switch
        {
            "primary" => "Style=\"{StaticResource JaltatecPopoverPrimaryButtonStyle}\"",
            "danger" => "Style=\"{StaticResource JaltatecPopoverDangerButtonStyle}\"",
            _ => "Style=\"{StaticResource JaltatecPopoverActionButtonStyle}\"",
        };
        var button = (Button)XamlReader.Load($$"""
            <Button {{Ns}} {{style}} />
            """);
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var icon = new HugeIcon { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new FontIcon { FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        var ring = NewLoadingRing(12.5);
        content.Children.Add(ring);
        content.Children.Add(icon);
        content.Children.Add(glyph);
        content.Children.Add(label);
        button.Content = content;
        var disabled = ReadBoolean(item.Raw, "disabled");
        button.IsEnabled = !disabled;
        // Set from the item's loading flag on every refresh; while true, clicks are ignored.
        var loading = false;
        button.Click += (_, _) =>
        {
            if (!loading)
            {
                // Button actions send no item scope and no value.
                InvokeAction(control, item.Action!, _source.Current.Payload ?? default);
            }
        };
        var iconTemplate = ReadString(item.Raw, "icon");
        _popoverUpdaters.Add(root =>
        {
            var text = Resolve(item.Label, root);
            SetText(label, text);
            AutomationProperties.SetName(button, text);
            var iconValue = Resolve(iconTemplate, root);
            // An empty or dash icon hides the icon.
            var hasIcon = !string.IsNullOrEmpty(iconValue) && iconValue != "—";
            ApplyIcon(icon, glyph, hasIcon ? iconValue : null);
            loading = ReadFlag(item.Raw, "loading", root);
            ring.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (loading)
            {
                // Only the spinner shows while loading.
                icon.Visibility = glyph.Visibility = Visibility.Collapsed;
            }
            // Loading disables the button even when it isn't marked disabled; once loading ends it
            // is re-enabled unless disabled.
            button.IsEnabled = !disabled && !loading;
            // While loading, assistive tech reads the localised loading help text.
            AutomationProperties.SetHelpText(button, loading ? L.T("declarative.loading") : string.Empty);
        });
        return button;
    }

    /// <summary>
    /// Logs a custom icon failure once per value; data URIs longer than 60 characters are cut to
    /// their first 60 plus an ellipsis, so the log holds a preview instead of the whole payload.
    /// </summary>
    private void ReportIconFailure(string value, string code)
    {
        if (_unknownIcons.Add(value))
        {
            var preview = value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && value.Length > 60
                ? value[..60] + "…" : value;
            _source.Log(WidgetLogLevel.Warning, "icon", $"Custom icon '{preview}' could not be loaded ({code}).");
        }
    }

    /// <summary>
    /// A true result from WidgetIcons.Apply is logged as an unknown icon shown as a placeholder,
    /// once per value.
    /// </summary>
    private void ApplyIcon(HugeIcon icon, FontIcon glyph, string? value)
    {
        if (WidgetIcons.Apply(icon, glyph, value, _iconContext) && value is not null
            && _unknownIcons.Add(value))
        {
            _source.Log(
                WidgetLogLevel.Warning,
                "icon",
                "Unknown icon '" + value
                + "'; showing a placeholder. Use a Hugeicons name from Jaltatec's catalog, a Segoe Fluent Icons glyph, or a custom icon (./file.svg, data URI or https URL).");
        }
    }

    /// <summary>
    /// Limits content to maxHeight with vertical-only scrolling; the inner 6-DIP padding brings the
    /// content back to its normal width after the negative margin.
    /// </summary>
    private static ScrollViewer Scroll(UIElement content, double maxHeight) => new()
    {
        // Negative horizontal inset lets the scrollbar park in the card's own side gutter, so an
        // overflowing list never fights the row to its right for those pixels.
        Margin = new Thickness(-6, 0, -6, 0),
        MaxHeight = maxHeight,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollMode = ScrollMode.Auto,
        HorizontalScrollMode = ScrollMode.Disabled,
        Content = new Border { Padding = new Thickness(6, 0, 6, 0), Child = content },
    };

    /// <summary>
    /// Lays out a three-column header: a back button or an icon, then title and subtitle, then a
    /// loading ring and the action buttons. A back action takes the first column in place of the
    /// icon.
    /// </summary>
    private FrameworkElement HeaderItem(WidgetPopoverItem item, string control)
    {
        var root = (Grid)XamlReader.Load($$"""
            <Grid {{Ns}} ColumnSpacing="8" MinHeight="32">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="Auto" />
                    <ColumnDefinition Width="*" />
                    <ColumnDefinition Width="Auto" />
                </Grid.ColumnDefinitions>
            </Grid>
            """);
        var iconTemplate = ReadString(item.Raw, "icon");
        var backAction = item.BackAction;
        if (backAction is not null)
        {
            // The back button sends the back action with a ".back" control suffix and no item
            // scope.
            var back = PopoverKit.IconButton("ArrowLeft01Icon", L.T("declarative.back"),
                () => InvokeAction(
                    control + ".back",
                    backAction,
                    _source.Current.Payload ?? default),
                size: 14);
            root.Children.Add(back);
        }
        else if (!string.IsNullOrEmpty(iconTemplate))
        {
            var iconWrap = (Grid)XamlReader.Load($$"""
                <Grid {{Ns}} xmlns:icons="using:Jaltatec_App.Icons">
                    <icons:HugeIcon FontSize="18" VerticalAlignment="Center" Foreground="{ThemeResource JaltatecTextPrimaryBrush}" />
                    <FontIcon FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="18" VerticalAlignment="Center"
                              Foreground="{ThemeResource JaltatecTextPrimaryBrush}" Visibility="Collapsed" />
                </Grid>
                """);
            var icon = (HugeIcon)iconWrap.Children[0];
            var glyph = (FontIcon)iconWrap.Children[1];
            root.Children.Add(iconWrap);
            // The icon is rebound on each refresh, so a binding can change it.
            _popoverUpdaters.Add(root =>
                ApplyIcon(icon, glyph, ResolveOptional(iconTemplate, root)));
        }
        var text = (StackPanel)XamlReader.Load($$"""
            <StackPanel {{Ns}} Grid.Column="1" Spacing="1" VerticalAlignment="Center">
                <TextBlock Style="{StaticResource JaltatecPopoverHeader}" MaxLines="1" TextWrapping="NoWrap" />
                <TextBlock Style="{StaticResource JaltatecPopoverLabel}" FontSize="11.5" MaxLines="1" TextWrapping="NoWrap"
                           Foreground="{ThemeResource JaltatecTextTertiaryBrush}" Visibility="Collapsed" />
            </StackPanel>
            """);
        var title = (TextBlock)text.Children[0];
        var subtitle = (TextBlock)text.Children[1];
        root.Children.Add(text);
        // The header title is a level-one heading, like the root's leading title.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var subtitleTemplate = ReadString(item.Raw, "subtitle");
        var titleTemplate = ReadString(item.Raw, "title");
        _popoverUpdaters.Add(root =>
        {
            SetText(title, Resolve(titleTemplate, root));
            // A blank or dash subtitle collapses its line.
            var subtitleText = ResolveOptional(subtitleTemplate, root);
            subtitle.Visibility = subtitleText is null ? Visibility.Collapsed : Visibility.Visible;
            if (subtitleText is not null)
            {
                SetText(subtitle, subtitleText);
            }
        });

        // Header actions ride on the right, after a loading ring.
        var actionStrip = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actionStrip, 2);
        var headerRing = NewLoadingRing(14);
        actionStrip.Children.Add(headerRing);
        if (item.Actions.Count > 0)
        {
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            for (var actionIndex = 0; actionIndex < item.Actions.Count; actionIndex++)
            {
                // Each action button's updater joins the popover updaters directly, since the
                // header isn't reused per entry.
                var (button, updater) = HeaderActionButton(item.Actions[actionIndex], $"{control}.actions[{actionIndex}]");
                strip.Children.Add(button);
                _popoverUpdaters.Add(updater);
            }
            actionStrip.Children.Add(strip);
        }
        root.Children.Add(actionStrip);

        // The ring follows the item's loading flag.
        _popoverUpdaters.Add(root =>
        {
            headerRing.Visibility = ReadFlag(item.Raw, "loading", root)
                ? Visibility.Visible
                : Visibility.Collapsed;
        });
        return root;
    }

    // A small icon button in the header's action strip.
    private (Button Button, Action<JsonElement> Update) HeaderActionButton(WidgetPopoverItem item, string control)
    {
        var button = new Button
        {
            Style = PopoverKit.Style("JaltatecPopoverSmallIconButtonStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !ReadBoolean(item.Raw, "disabled"),
        };
        var content = new Grid();
        var icon = new HugeIcon { FontSize = 12 };
        var glyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12,
            Visibility = Visibility.Collapsed,
        };
        var ring = NewLoadingRing(12);
        content.Children.Add(icon);
        content.Children.Add(glyph);
        content.Children.Add(ring);
        button.Content = content;
        // disabled is kept so the updater can combine it with loading.
        var disabled = ReadBoolean(item.Raw, "disabled");
        PointerCursor.SetIsEnabled(button, true);
        // Header actions send no item or value.
        button.Click += (_, _) => InvokeAction(control, item.Action!, _source.Current.Payload ?? default);

        var iconTemplate = ReadString(item.Raw, "icon");
        return (button, root =>
        {
            var label = Resolve(item.Label, root);
            AutomationProperties.SetName(button, label);
            ToolTipService.SetToolTip(button, label);
            ApplyIcon(icon, glyph, ResolveOptional(iconTemplate, root));
            // While loading, only the ring shows and the button is disabled.
            var loading = ReadFlag(item.Raw, "loading", root);
            ring.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (loading)
            {
                icon.Visibility = glyph.Visibility = Visibility.Collapsed;
            }
            button.IsEnabled = !disabled && !loading;
        });
    }

    private FrameworkElement MarkdownItem(WidgetPopoverItem item, string control)
    {
        var host = new StackPanel { Spacing = 6 };
        string? rendered = null;

        _popoverUpdaters.Add(root =>
        {
            var text = Resolve(item.Text, root);
            var typography = ReadTextStyle(item.Raw, root);
            // The render key joins typography and text, so markdown is parsed and rebuilt only
            // when one of them changes; a refresh with the same text keeps the built controls.
            var key = $"{typography.FontFamily}|{typography.FontSize}|{typography.LineHeight}|{text}";
            if (string.Equals(key, rendered, StringComparison.Ordinal))
            {
                return;
            }
            rendered = key;
            // Rebuilding replaces all children, including image slots, which go through
            // UpdateImageSlot again and reuse cached bitmaps.
            host.Children.Clear();
            // Links and images go back through the widget's own action and image paths.
            foreach (var element in WidgetMarkdownRenderer.Build(
                WidgetMarkdown.Parse(text),
                url => OpenMarkdownLink(control, url),
                image => MarkdownImageElement(image, url => OpenMarkdownLink(control, url)),
                typography,
                L.T("declarative.copyCode")))
            {
                host.Children.Add(element);
            }
        });
        // The rendered markdown scrolls once it passes maxHeight, 280 by default.
        return Scroll(host, ReadNumber(item.Raw, "maxHeight") ?? 280);
    }

    private void OpenMarkdownLink(string control, string url)
    {
        // The open action repeats its own URL checks, so only absolute web links get through.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Relative and malformed links are dropped here.
            return;
        }

        // The link becomes an open action with a ".link" control suffix, so consent and the open
        // action's checks apply.
        InvokeAction(
            control + ".link",
            "open:" + uri.AbsoluteUri,
            _source.Current.Payload ?? default);
    }

    /// <summary>
    /// Builds a single-choice chip strip where each chip sends the action with its id as the value;
    /// the checked chip is the pending click if any, else the confirmed id.
    /// </summary>
    private FrameworkElement ChipsItem(WidgetPopoverItem item, string control)
    {
        var action = item.Action;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var buttons = new List<(string Id, ToggleButton Button)>();
        // The pressed state follows the reported id; `pending` only echoes a click until its
        // action settles.
        string? pending = null;
        // Without a selected binding the first chip starts checked; with one, nothing is checked
        // until the first refresh resolves it.
        string? confirmed = item.Selected == null ? item.Chips.FirstOrDefault()?.Id : null;

        void ShowState()
        {
            var active = pending ?? confirmed;
            foreach (var (id, button) in buttons)
            {
                // Each button whose id equals the active id is checked and every other one
                // cleared, so an active id matching no chip leaves all unchecked.
                button.IsChecked = id == active;
            }
        }

        foreach (var chip in item.Chips)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            var icon = WidgetIcons.Create(chip.Icon, 12, context: _iconContext);
            if (icon is not null)
            {
                content.Children.Add(icon);
            }
            content.Children.Add(new TextBlock { Text = chip.Label, VerticalAlignment = VerticalAlignment.Center });

            // Separate toggle buttons, so the checked state is driven only by ShowState.
            var button = new ToggleButton
            {
                Content = content,
                Padding = new Thickness(10, 3, 10, 4),
                Height = 26,
                FontSize = 12,
                CornerRadius = new CornerRadius(13),
            };
            AutomationProperties.SetName(button, chip.Label);
            PointerCursor.SetIsEnabled(button, true);
            var id = chip.Id;
            // ToggleButton flips its own check on click; ShowState overwrites that flip in both
            // branches below.
            button.Click += (_, _) =>
            {
                // A rejected click snaps back to the confirmed state.
                var accepted = InvokeAction(control, action!, _source.Current.Payload ?? default, value: id);
                if (accepted is null)
                {
                    ShowState();
                    return;
                }

                pending = id;
                ShowState();
                // When the action's task completes, the pending id is cleared and the popover
                // refreshes to the reported selection.
                _ = SettleChipAsync(accepted, () => pending = null);
            };
            buttons.Add((chip.Id, button));
            panel.Children.Add(button);
        }

        _popoverUpdaters.Add(root =>
        {
            var reported = item.Selected;
            if (reported is not null)
            {
                // A selected template is resolved on each refresh, and the result becomes the
                // confirmed chip id.
                confirmed = Resolve(reported, root);
            }
            ShowState();
        });
        // Overflowing chips scroll horizontally.
        return PopoverKit.HorizontalStrip(panel);
    }

    // Clears the request when its completion settles and then refreshes the card.
    private async Task SettleChipAsync(Task completion, Action clearPending)
    {
        // The dispatcher is captured before awaiting, since the continuation runs off the UI
        // thread.
        var dispatcher = _button.DispatcherQueue;
        await completion.ConfigureAwait(false);
        dispatcher.TryEnqueue(() =>
        {
            // The pending id is cleared even when the popover has since been released.
            clearPending();
            if (_popover is null)
            {
                return;
            }
            // Clearing the snapshot marker makes Refresh run every updater again with the current
            // snapshot.
            _lastPopoverSnapshot = null;
            Refresh(true);
        });
    }

    private FrameworkElement EmptyItem(WidgetPopoverItem item)
    {
        var root = (StackPanel)XamlReader.Load($$"""
            <StackPanel {{Ns}} xmlns:icons="using:Jaltatec_App.Icons" Spacing="6" Padding="0,14,0,16" HorizontalAlignment="Center">
                <icons:HugeIcon FontSize="28" HorizontalAlignment="Center" Foreground="{ThemeResource JaltatecTextTertiaryBrush}" />
                <FontIcon FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="28" HorizontalAlignment="Center"
                          Foreground="{ThemeResource JaltatecTextTertiaryBrush}" Visibility="Collapsed" />
                <TextBlock Style="{StaticResource JaltatecPopoverHeader}" HorizontalAlignment="Center" TextAlignment="Center" TextWrapping="Wrap" />
                <TextBlock Style="{StaticResource JaltatecPopoverLabel}" HorizontalAlignment="Center" TextAlignment="Center" TextWrapping="Wrap"
                           Visibility="Collapsed" />
            </StackPanel>
            """);
        var icon = (HugeIcon)root.Children[0];
        var glyph = (FontIcon)root.Children[1];
        var title = (TextBlock)root.Children[2];
        var hint = (TextBlock)root.Children[3];
        var iconTemplate = ReadString(item.Raw, "icon");
        var titleTemplate = ReadString(item.Raw, "title");
        _popoverUpdaters.Add(root =>
        {
            // An absent or dash icon falls back to InboxIcon.
            ApplyIcon(icon, glyph, ResolveOptional(iconTemplate, root) ?? "InboxIcon");
            SetText(title, Resolve(titleTemplate, root));
            // The item's text is the hint under the title, hidden when blank.
            var hintText = ResolveOptional(item.Text, root);
            hint.Visibility = hintText is null ? Visibility.Collapsed : Visibility.Visible;
            if (hintText is not null)
            {
                SetText(hint, hintText);
            }
        });
        return root;
    }

    /// <summary>
    /// Lays out nested buttons in equal star columns, each a ButtonItem with a path like
    /// "popover.items[0].items[1]".
    /// </summary>
    private Grid ButtonGroup(WidgetPopoverItem item, string control)
    {
        var panel = new Grid { ColumnSpacing = 6 };
        for (var index = 0; index < item.Buttons.Count; index++)
        {
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var element = ButtonItem(item.Buttons[index], $"{control}.items[{index}]");
            Grid.SetColumn(element, index);
            panel.Children.Add(element);
        }
        return panel;
    }

    /// <summary>
    /// Builds a switch whose shown value comes from WidgetToggleState, which combines any pending
    /// request with the confirmed value.
    /// </summary>
    private ToggleSwitch Toggle(WidgetPopoverItem item, string control)
    {
        var action = item.Action;
        // Toggle state survives re-renders while the control id and its action stay the same.
        if (!_toggles.TryGetValue(control, out var held) || held.Action != action)
        {
            // A new action for the same control id starts a fresh state, discarding any pending
            // request.
            held = (action, new WidgetToggleState());
            _toggles[control] = held;
        }

        var state = held.State;
        var disabled = ReadBoolean(item.Raw, "disabled");
        var toggle = new ToggleSwitch
        {
            IsEnabled = !disabled,
            MinWidth = 0,
        };
        // The confirmed value is the item's literal value flag, read when the switch is built; a
        // re-render reads it again.
        var confirmed = ReadBoolean(item.Raw, "value");

        // Ignore Toggled while the state is applied programmatically.
        var refreshing = false;
        void ShowState()
        {
            refreshing = true;
            // refreshing brackets the programmatic IsOn change so the Toggled handler below
            // ignores it.
            toggle.IsOn = state.DisplayValue(confirmed);
            refreshing = false;
        }

        toggle.Toggled += (_, _) =>
        {
            if (refreshing)
            {
                return;
            }

            var requested = toggle.IsOn;
            // No invocation means a rejection, not a background operation. Reconcile the control
            // back to the last confirmed state immediately.
            var invocation = InvokeAction(control, action, _source.Current.Payload ?? default, value: requested);
            if (invocation is null)
            {
                ShowState();
                return;
            }

            // The request is recorded so the switch keeps showing it until the action completes.
            state.Request(requested, invocation);
            _ = RefreshAfterToggleAsync(control, state, invocation);
        };
        _popoverUpdaters.Add(root =>
        {
            // The label is the switch header and is rebound each refresh.
            toggle.Header = Resolve(item.Label, root);
            ShowState();
        });
        return toggle;
    }

    /// <summary>
    /// After the action's task completes, refreshes the popover on the UI thread, but only when the
    /// popover still exists and the control's state entry is the same object, so a release or an
    /// action change in between skips the refresh.
    /// </summary>
    private async Task RefreshAfterToggleAsync(string control, WidgetToggleState state, Task completion)
    {
        var dispatcher = _button.DispatcherQueue;
        await completion.ConfigureAwait(false);
        dispatcher.TryEnqueue(() =>
        {
            if (_popover is null || !_toggles.TryGetValue(control, out var current)
                || !ReferenceEquals(current.State, state))
            {
                return;
            }
            _lastPopoverSnapshot = null;
            Refresh(true);
        });
    }

    /// <summary>
    /// Handle for one image position: LastSource is the source it should show, and OnLoaded runs
    /// each time a bitmap is applied, from the cache or after decoding.
    /// </summary>
    private sealed class ImageSlot
    {
        public ImageSlot(Border container, Image image, FontIcon placeholder)
        {
            Container = container;
            Image = image;
            Placeholder = placeholder;
        }

        public Border Container { get; }
        public Image Image { get; }
        public FontIcon Placeholder { get; }
        public string? LastSource { get; set; }
        public Action<BitmapImage>? OnLoaded { get; set; }
    }

    /// <summary>
    /// Controls of one row as FillRow needs them; Thumbnail and ToneProbe are null when the row has
    /// no thumbnail or no bound tone.
    /// </summary>
    private sealed record RowParts(
        Grid Grid,
        TextBlock Label,
        TextBlock Subtitle,
        Border Badge,
        TextBlock BadgeText,
        TextBlock Value,
        ImageSlot? Thumbnail,
        StackPanel? ToneProbe = null);

    /// <summary>
    /// One reusable list row: its outer element, the row parts, an optional divider and the
    /// updaters of its action buttons.
    /// </summary>
    private sealed record PopoverListRow(
        FrameworkElement Element,
        RowParts Parts,
        Border? Divider,
        IReadOnlyList<Action<JsonElement>> ActionUpdaters)
    {
        /// <summary>
        /// The entry currently shown, read by click handlers; null while the row is hidden.
        /// </summary>
        public JsonElement? Item { get; set; }
    }
}
