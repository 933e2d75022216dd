using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Core.Notifications;

/// <summary>
/// Bar module "notifications": the unread count of the notification history, updated whenever
/// the history changes. Demand does not matter here, the service keeps its history either way.
/// </summary>
public sealed class NotificationWidgetSource : IWidgetSource
{
    private readonly NotificationService _service;

    public NotificationWidgetSource(NotificationService service)
    {
        _service = service;
        _service.HistoryChanged += OnHistoryChanged;
    }

    public string Id => WidgetCatalog.Notifications;

    public event Action? Changed;

    /// <summary>Notifications in the history that have not been read.</summary>
    public int UnreadCount => _service.History.Count(item => !item.Read);

    public void SetDemand(WidgetDemand demand)
    {
    }

    public void Dispose()
    {
        _service.HistoryChanged -= OnHistoryChanged;
    }

    private void OnHistoryChanged() => Changed?.Invoke();
}
