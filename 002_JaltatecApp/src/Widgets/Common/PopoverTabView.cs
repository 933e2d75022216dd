/*
 * Builds a tab strip in code: toggle-button headers sit in a Grid inside a horizontal
 * ScrollViewer, which sits in a bordered track above a ContentPresenter that shows the selected
 * tab's content. The list of tabs and the header Grid's children are kept in the same order, so a
 * list index is also the child index and the column index. Every add, remove and clear rebuilds
 * the columns and then calls Select. Select keeps the check states, the single keyboard tab stop,
 * the shown body and the change event in step. Header layout is recomputed from the viewport width
 * whenever it changes.
 */
using System;
using System.Collections.Generic;
using Jaltatec_App.Icons;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Windows.System;

namespace Jaltatec_App.Widgets.Common;

/// <summary>
/// A flat, exclusive-selection row of tabs for Jaltatec compound popovers.
/// </summary>
public sealed class PopoverTabView : UserControl
{
    /// <summary>
    /// Parallel to _headers.Children; RemoveTab removes the same index from both.
    /// </summary>
    private readonly List<Tab> _tabs = new();
    private readonly Grid _headers;
    private ScrollViewer? _scroll;
    private Border? _track;
    private readonly ContentPresenter _body;
    private Tab? _selected;
    /// <summary>
    /// When true, headers that have an icon always hide their labels.
    /// </summary>
    private bool _iconsOnly;

    public PopoverTabView()
    {
        _headers = new Grid { ColumnSpacing = 3, HorizontalAlignment = HorizontalAlignment.Left };
        _body = new ContentPresenter();
        var scroll = new ScrollViewer
        {
            Content = _headers,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = false,
            ZoomMode = ZoomMode.Disabled
        };
        // Loaded from markup so the border can use ThemeResource brushes.
        var track = (Border)XamlReader.Load("""
            <Border xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    Background="{ThemeResource JaltatecPopoverSectionBackgroundBrush}"
                    BorderBrush="{ThemeResource JaltatecPopoverSectionBorderBrush}"
                    BorderThickness="1" CornerRadius="8" Padding="3" />
            """);
        _scroll = scroll;
        // Viewport width drives header sizing, so each resize re-runs the layout.
        scroll.SizeChanged += OnScrollSizeChanged;
        _track = track;
        track.Child = scroll;
        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(track);
        root.Children.Add(_body);
        Content = root;
        // Passing true delivers KeyDown even after a child has already marked it handled, so arrow
        // keys still reach OnHeaderKeyDown.
        _headers.AddHandler(KeyDownEvent, new KeyEventHandler(OnHeaderKeyDown), true);
    }

    /// <summary>
    /// Occurs when the user selects a different tab.
    /// </summary>
    public event EventHandler<string?>? SelectedTabChanged;

    /// <summary>
    /// Gets or sets the currently selected tab ID.
    /// </summary>
    public string? SelectedTabId
    {
        get => _selected?.Id;
        // Null clears the selection, and an unknown ID keeps the current one because Find returns
        // null and falls back to _selected.
        set => Select(value is null ? null : _tabs.Find(tab => tab.Id == value) ?? _selected);
    }

    /// <summary>
    /// Gets or sets whether headers may render their icons alone when labels do not fit.
    /// </summary>
    public bool IconsOnly
    {
        get => _iconsOnly;
        set
        {
            _iconsOnly = value;
            UpdateHeaderLayout();
        }
    }

    /// <summary>
    /// Adds one tab with a lazily created content element.
    /// </summary>
    /// <param name="id">Stable tab identity.</param>
    /// <param name="header">Localized visible header.</param>
    /// <param name="content">Tab content.</param>
    /// <param name="icon">Optional widget icon identity.</param>
    /// <param name="iconContext">Owned accent icon context.</param>
    public void AddTab(string id, string header, UIElement content, string? icon = null,
                       WidgetIconContext? iconContext = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(header);
        ArgumentNullException.ThrowIfNull(content);
        // IDs must be unique, and a duplicate throws.
        if (_tabs.Exists(w => w.Id == id))
        { throw new ArgumentException($"A tab with ID '{id}' already exists.", nameof(id)); }

        var button = (ToggleButton)XamlReader.Load("""
            <ToggleButton xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                          Style="{StaticResource JaltatecPopoverTabButtonStyle}" />
            """);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        (string? kind, string? _, var custom, _) = WidgetIcons.Classify(icon, iconContext);
        // An icon is added only when Classify reports a kind other than "AppWindowIcon" or a
        // custom value. HasIcon records this, because only tabs with an icon may hide their label.
        if (kind is not null and not "AppWindowIcon" || custom is not null)
        {
            panel.Children.Add(WidgetIcons.Create(icon, 12, null, iconContext));
        }

        bool hasIcon = panel.Children.Count > 0;
        var label = new TextBlock
        {
            Text = header,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        panel.Children.Add(label);
        ToolTipService.SetToolTip(button, header);
        button.Content = panel;
        AutomationProperties.SetName(button, header);
        AutomationProperties.SetAutomationId(button, id);

        var tab = new Tab(id, button, content, label, hasIcon);
        button.Checked += (_, _) => { if (!ReferenceEquals(_selected, tab)) { Select(tab); } };
        // Clicking the already selected tab would uncheck it, so it is checked again to keep
        // exactly one tab selected.
        button.Unchecked += (_, _) => { if (ReferenceEquals(_selected, tab)) { button.IsChecked = true; } };
        _tabs.Add(tab);
        _headers.Children.Add(button);
        RebuildColumns();
        // The first tab added becomes selected, and later additions keep the existing selection
        // without raising SelectedTabChanged.
        Select(_selected ?? tab);
    }

    /// <summary>
    /// Updates a tab header label without rebuilding its content.
    /// </summary>
    /// <param name="id">The tab identity.</param>
    /// <param name="header">The localized header.</param>
    public void SetTabHeader(string id, string header)
    {
        Tab? tab = _tabs.Find(item => item.Id == id);
        // Unknown IDs, blank headers and unchanged headers are ignored.
        if (tab is null || string.IsNullOrWhiteSpace(header) || tab.Label.Text == header)
        { return; }

        tab.Label.Text = header;
        ToolTipService.SetToolTip(tab.Button, header);
        AutomationProperties.SetName(tab.Button, header);
    }

    /// <summary>
    /// Removes a tab and selects a nearby tab when required.
    /// </summary>
    /// <param name="id">Tab identity.</param>
    public void RemoveTab(string id)
    {
        int index = _tabs.FindIndex(tab => tab.Id == id);
        if (index < 0)
        { return; }

        Tab removed = _tabs[index];
        _tabs.RemoveAt(index);
        _headers.Children.RemoveAt(index);
        RebuildColumns();
        if (removed == _selected)
        { Select(_tabs.Count == 0 ? null : _tabs[Math.Min(index, _tabs.Count - 1)]); }
    }

    /// <summary>
    /// Removes every tab.
    /// </summary>
    public void ClearTabs()
    {
        _tabs.Clear();
        _headers.Children.Clear();
        RebuildColumns();
        Select(null);
    }

    private void RebuildColumns()
    {
        if (_track is not null)
        { _track.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed; }
        _headers.ColumnDefinitions.Clear();
        for (int index = 0; index < _tabs.Count; index++)
        {
            _headers.ColumnDefinitions.Add(new ColumnDefinition { });
            Grid.SetColumn(_tabs[index].Button, index);
        }
        UpdateHeaderLayout();
    }

    private void UpdateHeaderLayout()
    {
        double available = _scroll?.ViewportWidth ?? 0;
        // Before the first layout pass the viewport width is 0, so nothing is sized; the
        // SizeChanged handler calls this again later.
        if (available <= 0 || _tabs.Count == 0)
        { return; }
        bool compact = _iconsOnly;
        bool fits = Fits(available, compact);
        // Full labels are tried first, then icon-only headers. If neither fits, columns use Auto
        // widths and the header row scrolls.
        if (!fits && !compact)
        {
            compact = true;
            fits = Fits(available, compact);
        }
        SetCompact(compact);
        foreach (ColumnDefinition column in _headers.ColumnDefinitions)
        { column.Width = fits ? new GridLength(1, GridUnitType.Star) : GridLength.Auto; }
        // With a fixed width equal to the viewport, star columns split it evenly; NaN lets the
        // Grid grow past the viewport and scroll.
        _headers.Width = fits ? available : double.NaN;
    }

    private void SetCompact(bool compact)
    {
        foreach (Tab tab in _tabs)
        {
            // Tabs without an icon keep their label even in compact mode, so every header stays
            // visible.
            tab.Label.Visibility = compact && tab.HasIcon ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private bool Fits(double available, bool compact)
    {
        // This leaves the trial state applied, and UpdateHeaderLayout sets the final state
        // afterwards.
        SetCompact(compact);
        double widest = 0;
        foreach (Tab tab in _tabs)
        {
            tab.Button.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            widest = Math.Max(widest, tab.Button.DesiredSize.Width);
        }
        // Equal star columns need the widest header for each tab: widest 80, 3 tabs and spacing 3
        // give 80 × 3 + 3 × 2 = 246.
        double required = widest * _tabs.Count + _headers.ColumnSpacing * (_tabs.Count - 1);
        return required <= available;
    }

    private void Select(Tab? tab)
    {
        bool changed = !ReferenceEquals(_selected, tab);
        _selected = tab;
        foreach (Tab item in _tabs)
        {
            item.Button.IsChecked = item == tab;
            // Only the selected button, or the first one when nothing is selected, is a tab stop;
            // arrow keys move between the others. With no tabs the loop does not run, so _tabs[0]
            // is never read.
            item.Button.IsTabStop = item == (tab ?? _tabs[0]);
        }
        if (!changed)
        { return; }

        _body.Content = tab?.Content;
        // Clearing the selection empties the body but raises no event.
        if (tab is not null)
        {
            tab.Button.StartBringIntoView();
            SelectedTabChanged?.Invoke(this, tab.Id);
        }
    }

    private void OnHeaderKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (_tabs.Count == 0 || args.Key is not (VirtualKey.Left or VirtualKey.Right
            or VirtualKey.Home or VirtualKey.End))
        { return; }
        // IndexOf returns -1 when nothing is selected, and the clamp starts from tab 0.
        int current = Math.Max(0, _tabs.IndexOf(_selected!));
        // In right-to-left layout, Left and Right swap meaning. With 4 tabs and current index 0 in
        // left-to-right layout, Right gives (0 + 1 + 4) % 4 = 1 and Left wraps to (0 - 1 + 4) % 4
        // = 3.
        int direction = FlowDirection == FlowDirection.RightToLeft ? -1 : 1;
        int next = args.Key switch
        {
            VirtualKey.Home => 0,
            VirtualKey.End => _tabs.Count - 1,
            VirtualKey.Left => (current - direction + _tabs.Count) % _tabs.Count,
            _ => (current + direction + _tabs.Count) % _tabs.Count
        };
        args.Handled = true;
        Tab target = _tabs[next];
        Select(target);
        target.Button.Focus(FocusState.Keyboard);
    }

    private void OnScrollSizeChanged(object sender, SizeChangedEventArgs args)
    {
        UpdateHeaderLayout();
    }

    /// <summary>
    /// Label is kept to retext and collapse the header, and HasIcon decides whether compact mode
    /// may hide it.
    /// </summary>
    private sealed record Tab(string Id, ToggleButton Button, UIElement Content, TextBlock Label, bool HasIcon);
}
