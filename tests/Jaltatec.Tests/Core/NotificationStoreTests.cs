using System.Text.Json;
using Jaltatec.Core.Notifications;
using Jaltatec.Tests.Services;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class NotificationStoreTests
{
    [Fact]
    public void HistoryRoundTripsWithKindsByNameAndDropsBrokenEntries()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "nested", JsonNotificationStore.FileName);
        var store = new JsonNotificationStore(path);
        var open = new NotificationAction(NotificationActionKind.OpenUri, "Open", "https://example.com/");
        var kept = new JaltatecNotification
        {
            SourceId = "reminders", SourceName = "Reminders", Title = "Call", Priority = NotificationPriority.High,
            Action = open, Actions = [new NotificationAction(NotificationActionKind.WidgetEvent, "Snooze", "snooze")],
        };

        store.Save([kept, new JaltatecNotification { SourceId = "x", Title = " " }]);
        var json = File.ReadAllText(path);
        Assert.Contains("\"High\"", json);
        Assert.Contains("\"WidgetEvent\"", json);

        var loaded = Assert.Single(store.Load());
        Assert.Equal((kept.Id, NotificationPriority.High, open), (loaded.Id, loaded.Priority, loaded.Action));
        Assert.Equal(NotificationActionKind.WidgetEvent, loaded.Actions.Single().Kind);

        File.WriteAllText(path, "{ not json");
        Assert.Empty(store.Load());
        Assert.Empty(new JsonNotificationStore(Path.Combine(folder.Path, "none.json")).Load());
    }

    [Fact]
    public void ScriptButtonsUseTheKindsTheCoordinatorRuns()
    {
        var request = NotificationRequestParser.FromScript("com.example.w", "Example", JsonDocument.Parse("""
            { "title": "Build done", "action": { "type": "openWidget" },
              "actions": [ { "type": "openUrl", "label": "Open", "url": "https://ci.example/1" },
                           { "type": "event", "label": "Retry", "name": "retry.build" } ] }
            """).RootElement);

        Assert.Equal(NotificationActionKind.OpenWidgetSettings, request.Action!.Kind);
        Assert.Equal([NotificationActionKind.OpenUri, NotificationActionKind.WidgetEvent], request.Actions.Select(action => action.Kind));
        Assert.Equal(["https://ci.example/1", "retry.build"], request.Actions.Select(action => action.Value));
        Assert.Throws<ArgumentException>(() => NotificationRequestParser.FromScript("w", "W", JsonDocument.Parse(
            """{ "title": "t", "actions": [ { "type": "openUrl", "label": "x", "url": "file:///etc/passwd" } ] }""").RootElement));
    }
}
