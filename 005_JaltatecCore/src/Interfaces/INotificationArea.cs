namespace Jaltatec.Core.Interfaces;

/// <summary>The icons of the Windows notification area (system tray).</summary>
public interface INotificationArea
{
    Task<NotificationAreaSnapshot> ReadAsync(bool refreshImages = false);

    Task<bool> ActAsync(NotificationAreaItem item, NotificationAreaAction action, NotificationMenuAnchor? anchor = null);
}

/// <summary>One read of the notification area, in shell order.</summary>
public sealed record NotificationAreaSnapshot(IReadOnlyList<NotificationAreaItem> Items);

/// <summary>
/// One tray icon. A record, so two reads of an unchanged icon compare equal. IconPath points at
/// the icon image rendered to a file; PreferenceKey is made by
/// <see cref="Jaltatec.Core.Services.NotificationAreaItems.CreatePreferenceKey"/>. A null
/// IsPromoted means the shell gave no promotion hint.
/// </summary>
public sealed record NotificationAreaItem(
    string Id,
    string Name,
    string? IconPath,
    bool IsHidden,
    bool IsSystem,
    bool? IsPromoted = null,
    string? PreferenceKey = null);

/// <summary>The gestures a tray icon answers to.</summary>
public enum NotificationAreaAction
{
    Invoke,
    ContextMenu,
    DoubleClick,
}

/// <summary>Screen point, in physical pixels, where the icon's context menu opens.</summary>
public sealed record NotificationMenuAnchor(int X, int Y);
