using System.Collections.ObjectModel;
using Jaltatec.Core.Models;

namespace Jaltatec.Core.Settings;

public sealed record SettingsCategory(string Id, string Title, string Icon, string Description);

/// <summary>
/// Value is fixed at construction, while Label can be changed from inside the assembly and raises a
/// change notification through SetProperty.
/// </summary>
public sealed class SettingsOption(string value, string label) : SettingsObservable
{
    private string _label = label;

    public string Value { get; } = value;

    public string Label
    {
        get => _label;
        internal set => SetProperty(ref _label, value);
    }
}

/// <summary>
/// The enabled argument seeds the backing field directly, so an item created with canToggle false
/// keeps its starting state.
/// </summary>
public sealed class SettingsToggleItem(string id, string label, bool enabled,
    bool canToggle = true) : SettingsObservable
{
    private bool _enabled = enabled;
    private SettingsOption? _region;

    public string Id { get; } = id;

    public string Label { get; } = label;

    public string Description { get; init; } = string.Empty;

    public bool IsPackage { get; init; }

    public bool CanToggle { get; } = canToggle;

    public IReadOnlyList<SettingsOption>? RegionOptions { get; init;}

    public bool HasRegion => RegionOptions != null;

    public SettingsOption? Region
    {
        get => _region;
        // Writes of null, or of an option not found in RegionOptions, are silently dropped. So
        // once a region is set it cannot be cleared, and when RegionOptions is null every write is
        // ignored.
        set {
            if (value != null && (RegionOptions?.Contains(value) ?? false))
                SetProperty(ref _region, value);
        }
    }

    public bool Enabled
    {
        get => _enabled;
        // When CanToggle is false, assignments are ignored rather than rejected, so callers get no
        // signal that the value stayed the same.
        set {
            if (CanToggle)
                SetProperty(ref _enabled, value);
        }
    }
}

public sealed class WidgetHubItem(string id, string name, string summary, string category) : SettingsObservable
{
    private bool _isAdded;

    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Summary { get; } = summary;
    public bool IsAvailable { get; init; } = true;
    public bool IsPackage { get; init; }
    public string Category { get; } = category;
    /// <summary>
    /// Computed on every read from Category, which never changes, so no notification is needed.
    /// </summary>
    public string CategoryName => WidgetCategories.DisplayName(Category);

    public bool IsAdded
    {
        get => _isAdded;
        internal set => SetProperty(ref _isAdded, value);
    }
}

public sealed class WidgetHubCategory(string id) : SettingsObservable
{
    private int _count;
    private bool _isSelected;

    public string Id { get; } = id;
    public string DisplayName { get; } = WidgetCategories.DisplayName(id);
    /// <summary>
    /// Label has no setter of its own. For example, Count moving from 2 to 3 changes the number
    /// after the separator, which is why Count's setter notifies Label as well.
    /// </summary>
    public string Label => $"{DisplayName} · {Count}";

    public int Count
    {
        get => _count;
        internal set {
            // Label is only re-announced when SetProperty reports that the count actually changed.
            if (SetProperty(ref _count, value))
                NotifyPropertyChanged(nameof(Label));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }
}

public sealed class WidgetAreaGroup : SettingsObservable
{
    public ObservableCollection<SettingsToggleItem> Items { get; } = [];

    public WidgetAreaGroup(string id, string title, string anchor)
    {
        Id = id;
        Title = title;
        Anchor = anchor;
        // Count and HeaderLabel are computed from Items, so this handler is the only thing that
        // tells bindings to re-read them. Any add, remove, replace, move or reset raises both.
        Items.CollectionChanged += (_, _) => {
            NotifyPropertyChanged(nameof(Count));
            NotifyPropertyChanged(nameof(HeaderLabel));
        };
    }

    public string Id { get; }
    public string Title { get; }
    public string Anchor { get; }
    public int Count => Items.Count;
    public string HeaderLabel => $"{Title} · {Count}";
}
