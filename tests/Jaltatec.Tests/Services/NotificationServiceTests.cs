using System.Text.Json;
using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Xunit;

namespace Jaltatec.Tests.Services;

public sealed class NotificationServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly NotificationSettings _settings = new();
    private NotificationEnvironment _environment = new(false, false);
    private DateTimeOffset _now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    // As the coordinator builds it: JSON store beside the settings, fresh settings and environment.
    private NotificationService Create() => new(
        new JsonNotificationStore(Path.Combine(_folder.Path, "notifications.json")),
        () => _now,
        () => _settings,
        () => _environment);

    private static NotificationRequest Request(string key, NotificationPriority priority = NotificationPriority.Normal, string source = "jaltatec") => new(
        source, "Jaltatec", key, "Title " + key, "Body", null, null, priority, true,
        new NotificationAction(NotificationActionKind.OpenUri, null!, "https://example.org/"),
        [new NotificationAction(NotificationActionKind.WidgetEvent, "Snooze", "snooze")]);

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void PostShowsToastKeepsHistoryAndRunsAcceptedActions()
    {
        _settings.Sound = true;
        using var service = Create();
        JaltatecNotification? sounded = null;
        (JaltatecNotification, NotificationAction)? invoked = null;
        service.SoundRequested += n => sounded = n;
        service.ActionInvoked += (n, a) => invoked = (n, a);

        Assert.Equal(NotificationPostStatus.Shown, service.Post(Request("a")));
        var toast = Assert.Single(service.VisibleToasts);
        Assert.Equal(toast.Id, sounded?.Id);
        Assert.Equal(_settings.DurationSeconds * 1000, toast.DurationMs);

        // No action runs until the app's check accepts it.
        Assert.False(service.Invoke(toast.Id, 0));
        service.CanInvoke = (_, action) => action.Kind == NotificationActionKind.WidgetEvent;
        Assert.False(service.Invoke(toast.Id, -1));
        Assert.True(service.Invoke(toast.Id, 0));
        Assert.Equal("snooze", invoked?.Item2.Value);
        Assert.Empty(service.VisibleToasts);

        // The history survives a restart through the store, read state included.
        using var restarted = Create();
        var stored = Assert.Single(restarted.History);
        Assert.Equal(toast.Id, stored.Id);
        Assert.True(stored.Read);
        Assert.True(restarted.Retract("jaltatec", "a"));
        Assert.Empty(restarted.History);
    }

    [Fact]
    public void QuietModesStoreWithoutToastUnlessPriorityMayBreakThrough()
    {
        using var service = Create();
        _settings.DoNotDisturb = true;
        Assert.Equal(NotificationPostStatus.Stored, service.Post(Request("normal")));
        Assert.Equal(NotificationPostStatus.Stored, service.Post(Request("high", NotificationPriority.High)));
        _settings.AllowHighPriority = true;
        Assert.Equal(NotificationPostStatus.Shown, service.Post(Request("high2", NotificationPriority.High)));
        Assert.Equal(NotificationPostStatus.Shown, service.Post(Request("bypass") with { BypassDoNotDisturb = true }));

        _settings.DoNotDisturb = false;
        _environment = new NotificationEnvironment(false, FullscreenActive: true);
        Assert.Equal(NotificationPostStatus.Stored, service.Post(Request("fullscreen")));
        Assert.Equal(5, service.History.Count);
        Assert.Equal(["Title bypass", "Title high2"], service.VisibleToasts.Select(n => n.Title).Order());

        // Turning Do Not Disturb on afterwards closes the toast that could not break through.
        _settings.AllowHighPriority = false;
        _settings.DoNotDisturb = true;
        service.SettingsChanged();
        Assert.Equal("Title bypass", Assert.Single(service.VisibleToasts).Title);

        _settings.SetSourceEnabled("jaltatec", false);
        Assert.Equal(NotificationPostStatus.Disabled, service.Post(Request("off")));
        Assert.Equal(5, service.History.Count);
    }

    [Fact]
    public void RateLimitReplacementAndToastLimits()
    {
        _settings.MaxVisible = 1;
        using var service = Create();
        for (var i = 0; i < 5; i++)
        {
            Assert.Equal(NotificationPostStatus.Shown, service.Post(Request("same", source: "com.acme.kit")));
        }

        Assert.Equal(NotificationPostStatus.RateLimited, service.Post(Request("other", source: "com.acme.kit")));
        // Same source and key replaced one entry each time.
        var replaced = Assert.Single(service.History);
        Assert.Equal(4, replaced.Revision);

        // A minute later the budget is back; the toast of "same" ran out meanwhile.
        _now += TimeSpan.FromMinutes(1);
        Assert.Equal(NotificationPostStatus.Shown, service.Post(Request("first", source: "com.acme.kit")));
        Assert.Equal(NotificationPostStatus.Shown, service.Post(Request("second", source: "com.acme.kit")));
        Assert.Equal("Title second", Assert.Single(service.VisibleToasts).Title);

        // When the visible toast runs out, the waiting one takes its place with a fresh clock.
        _now += TimeSpan.FromSeconds(_settings.DurationSeconds);
        Assert.Equal("Title first", Assert.Single(service.VisibleToasts).Title);
        _now += TimeSpan.FromSeconds(_settings.DurationSeconds);
        Assert.Empty(service.VisibleToasts);
        Assert.Equal(3, service.History.Count);
    }

    [Fact]
    public void HistoryRoundTripsWithKindsByNameAndDropsBrokenEntries()
    {
        var path = Path.Combine(_folder.Path, "nested", JsonNotificationStore.FileName);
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
        Assert.Empty(new JsonNotificationStore(Path.Combine(_folder.Path, "none.json")).Load());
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
