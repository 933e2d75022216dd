/*
 * Builds the settings window's widget hub controls in code: category toggle buttons, one panel per
 * widget area with a header and a ListView of widget rows, and the layout of each row. Categories
 * and groups that raise PropertyChanged keep their controls current through TrackChanges, which
 * ties each subscription to the element's Loaded and Unloaded events. Area lists fill their rows
 * lazily, as the ListView realizes each container for a SettingsToggleItem.
 */
using System.ComponentModel;
using Jaltatec.Core.Settings;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App;

public sealed partial class SettingsWindow : Window
{
    // ── Widget Hub Templates ────────────────────────────────────────────

    private static ToggleButton CreateHubCategoryButton(WidgetHubCategory category)
    {
        var button = new ToggleButton { Tag = category.Id };

        // These local functions capture this button and category, so the change handler always
        // updates the button it was created with.
        void ApplyLabel()
        {
            button.Content = category.Label;
            AutomationProperties.SetName(button, category.Label);
        }

        void ApplyIsSelected()
        {
            button.IsChecked = category.IsSelected;
        }

        void OnCategoryChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, under the
            // INotifyPropertyChanged convention, so both label and selection are reapplied.
            if (string.IsNullOrEmpty(e.PropertyName))
            {
                ApplyLabel();
                ApplyIsSelected();
            }
            else if (e.PropertyName == "Label")
            {
                ApplyLabel();
            }
            else if (e.PropertyName == "IsSelected")
            {
                ApplyIsSelected();
            }
        }

        // The current values are applied before any subscription, so a category that never
        // notifies still shows a correct snapshot.
        ApplyLabel();
        ApplyIsSelected();

        if (category is INotifyPropertyChanged notifier)
            TrackChanges(button, notifier, OnCategoryChanged);

        return button;
    }

    private static StackPanel CreateWidgetAreaGroupPanel(WidgetAreaGroup group)
    {
        var header = new TextBlock { Text = group.HeaderLabel ?? string.Empty };

        var widgetList = new ListView { ItemsSource = group.Items };
        AutomationProperties.SetName(widgetList, group.Title);
        // Rows come from this handler rather than from an item template, so each realized
        // container gets a row built in code.
        widgetList.ContainerContentChanging += OnWidgetRowContainerContentChanging;

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(widgetList);

        void OnGroupChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the header follows changes; Title is read once above for the list's automation
            // name.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "HeaderLabel")
                header.Text = group.HeaderLabel ?? string.Empty;
        }

        if (group is INotifyPropertyChanged notifier)
            TrackChanges(panel, notifier, OnGroupChanged);

        return panel;
    }

    private static void OnWidgetRowContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers going into the recycle queue, and items of any other type, are left as they
        // are.
        if (args.InRecycleQueue || args.Item is not SettingsToggleItem item) return;

        // A new row is built on every realization, so a recycled container reused for a different
        // item shows that item's data rather than stale content.
        args.ItemContainer.Content = CreateWidgetRow(item);
        args.Handled = true;
    }

    private static Grid CreateWidgetRow(SettingsToggleItem item)
    {
        var dragHandle = new Grid();
        ToolTipService.SetToolTip(dragHandle, L.T("settings.widgets.dragToReorder"));

        var configureIcon = new HugeIcon { Visibility = ConfigurableVisibility(item.Id) };

        var moveLabel = L.T("settings.widgets.myWidgets.moveToArea");
        var moveButton = new Button();
        ToolTipService.SetToolTip(moveButton, moveLabel);
        AutomationProperties.SetName(moveButton, moveLabel);

        // The widget id rides on Tag, and the button is disabled when the item cannot be toggled.
        var removeButton = new Button { Tag = item.Id, IsEnabled = item.CanToggle };
        ToolTipService.SetToolTip(removeButton, L.T("settings.widgets.myWidgets.removeTooltip"));
        AutomationProperties.SetName(removeButton, HubRemoveLabel(item.Label));

        var subtitle = new TextBlock { Text = GetWidgetSubtitle(item.Id, item.Description) ?? string.Empty };
        var label = new TextBlock { Text = item.Label ?? string.Empty };

        var packageBadge = new Border
        {
            Visibility = VisibleIf(item.IsPackage),
            Child = new TextBlock { Text = L.T("settings.widgets.hub.packageBadge") ?? string.Empty }
        };

        var widgetIcon = new HugeIcon { Icon = GetWidGetIcon(item.Id) };

        var text = new StackPanel();
        text.Children.Add(label);
        text.Children.Add(subtitle);
        text.Children.Add(packageBadge);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(configureIcon);
        actions.Children.Add(moveButton);
        actions.Children.Add(removeButton);

        var content = new Grid { Tag = item.Id };
        // The four columns are drag handle, widget icon, text and actions; only the text column is
        // star-sized, so it absorbs the remaining width, and the Grid.SetColumn calls below must
        // keep this order.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(dragHandle, 0);
        Grid.SetColumn(widgetIcon, 1);
        Grid.SetColumn(text, 2);
        Grid.SetColumn(actions, 3);

        content.Children.Add(dragHandle);
        content.Children.Add(widgetIcon);
        content.Children.Add(text);
        content.Children.Add(actions);

        var row = new Grid();
        row.Children.Add(content);
        return row;
    }

    private static void TrackChanges(FrameworkElement element, INotifyPropertyChanged source,
        PropertyChangedEventHandler handler)
    {
        // Subscribing right away catches changes made before the element is first loaded.
        source.PropertyChanged += handler;

        element.Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription, because removing an absent
            // handler does nothing. Trace: the eager subscribe gives 1, the first Loaded removes
            // then adds for 1, Unloaded drops to 0, and a later Loaded restores 1.
            source.PropertyChanged -= handler;
            source.PropertyChanged += handler;
        };
        // Detaching on Unloaded stops a source that outlives the element from keeping it alive or
        // updating it off-screen.
        element.Unloaded += (_, _) => source.PropertyChanged -= handler;
    }
}
