namespace Jaltatec.Core.Notifications;

/// <summary>Stored by name.</summary>
public enum NotificationPriority
{
    Normal,
    High,
}

/// <summary>
/// What a notification button does. Stored by name. OpenUri opens an http(s) link, OpenWidgetSettings
/// opens the posting widget, and WidgetEvent hands the value to the posting widget as an event.
/// </summary>
public enum NotificationActionKind
{
    OpenUri,
    OpenWidgetSettings,
    WidgetEvent,
}

/// <summary>Persistence of the notification history.</summary>
public interface INotificationStore
{
    IReadOnlyList<JaltatecNotification> Load();

    void Save(IReadOnlyList<JaltatecNotification> notifications);
}
