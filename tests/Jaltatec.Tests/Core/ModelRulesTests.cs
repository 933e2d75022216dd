using Jaltatec.Core.ControlCenter;
using Jaltatec.Core.Models;
using Jaltatec.Core.Widgets;
using Jaltatec.Widgets.Abstractions;
using Xunit;
using CoreDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class ModelRulesTests
{
    private sealed class UptimeStub : IWidget
    {
        public WidgetManifest Manifest { get; } = new("uptime", "Uptime", "1.0", new Version(1, 0), WidgetRuntimeKind.Native, []);
        public IWidgetStateSink? Sink { get; private set; }
        public List<Jaltatec.Widgets.Abstractions.WidgetDemand> Demands { get; } = [];

        public ValueTask InitializeAsync(IWidgetContext context, CancellationToken cancellationToken)
        {
            Sink = context.State;
            return ValueTask.CompletedTask;
        }

        public ValueTask SetDemandAsync(Jaltatec.Widgets.Abstractions.WidgetDemand demand, CancellationToken cancellationToken)
        {
            Demands.Add(demand);
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public void NativeSourcesStampSequencesProjectReadySnapshotsAndRunAtTheHighestDemand()
    {
        var widget = new UptimeStub();
        using var source = new NativeWidgetSource<UptimeState>(widget, UptimeState.Empty, UptimeProjection.Project, new NullLogger());
        var changed = 0;
        source.Changed += () => changed++;

        var sample = WidgetSnapshot.Ready(new UptimePayload(90_000_000, DateTimeOffset.UnixEpoch, "Windows 11"), DateTimeOffset.UtcNow);
        widget.Sink!.Publish(sample);
        widget.Sink.Publish(WidgetSnapshot.Unavailable("uptime.failed"));

        // The sample passed in keeps Sequence 0; the source stamps its own snapshot, reaching 2
        // after two publishes.
        Assert.Equal(0, sample.Sequence);
        Assert.Equal((2L, WidgetStatus.Stale, "uptime.failed"), (source.Snapshot.Sequence, source.Snapshot.Status, source.Snapshot.ErrorCode));
        // After an Unavailable publish the snapshot turns Stale with the error code, while Current
        // keeps the last ready payload.
        Assert.True(source.Current.IsAvailable);
        Assert.Equal(TimeSpan.FromHours(25), source.Current.Uptime);
        Assert.Equal(1, changed);

        // While the Detail lease is held, SetDemand(None) causes no call. Disposing the lease then
        // sends Off, and Summarized maps to Bar.
        using (var lease = source.AcquireDemand(CoreDemand.Detail))
        {
            source.SetDemand(CoreDemand.None);
        }
        source.SetDemand(CoreDemand.Summarized);
        Assert.Equal([Jaltatec.Widgets.Abstractions.WidgetDemand.Detail, Jaltatec.Widgets.Abstractions.WidgetDemand.Off,
            Jaltatec.Widgets.Abstractions.WidgetDemand.Bar], widget.Demands);
    }

    [Fact]
    public void StateBridgesPublishEqualValuesOnlyWhenForced()
    {
        var bridge = new StateBridgeSource<string>("battery", "80%");
        var changed = 0;
        bridge.Changed += () => changed++;

        // An equal value is not published unless forced. Only the two accepted publishes raise
        // Changed.
        Assert.False(bridge.Publish("80%"));
        Assert.True(bridge.Publish("80%", force: true));
        Assert.True(bridge.Publish("79%"));
        Assert.Equal((2, "79%"), (changed, bridge.Snapshot.ReadPayload<string>()));
    }

    [Fact]
    public void TheBarHidesOnTheDetectorsFullscreenStateAndRestoresAfterTheDelay()
    {
        var policy = new FullscreenVisibilityPolicy();
        Assert.Equal(7, policy.Update(FullscreenWindowState.Application, 100, 7, 0));
        // A transient surface (Unknown) keeps the bar hidden; a normal window restores it after the delay.
        Assert.Equal(7, policy.Update(FullscreenWindowState.Unknown, 200, 7, 10));
        // The restore delay counts from the first NotFullscreen update at 20. The bar stays hidden
        // one millisecond short of it and returns exactly at it.
        Assert.Equal(7, policy.Update(FullscreenWindowState.NotFullscreen, 300, 7, 20));
        Assert.Equal(7, policy.Update(FullscreenWindowState.NotFullscreen, 300, 7, 20 + FullscreenVisibilityPolicy.RestoreDelayMilliseconds - 1));
        Assert.Equal(0, policy.Update(FullscreenWindowState.NotFullscreen, 300, 7, 20 + FullscreenVisibilityPolicy.RestoreDelayMilliseconds));
    }

    [Fact]
    public void ControlCenterTileTagsAreActionsAndHideByTag()
    {
        // Every tile tag must parse as a ControlCenterAction.
        Assert.All(ControlCenterTiles.All, tag => Assert.True(Enum.TryParse<ControlCenterAction>(tag, out _), tag));

        var widgets = new WidgetSettings();
        // Hiding is stored as a per-tile option under "controlCenter"; other tiles stay visible.
        widgets.SetOption("controlCenter", ControlCenterTiles.Key("Power"), ControlCenterTiles.Hide);
        Assert.False(ControlCenterTiles.IsVisible(widgets, "Power"));
        Assert.True(ControlCenterTiles.IsVisible(widgets, "Network"));
    }

    [Fact]
    public void NightLightBlobTogglesBothWaysAndRefusesUnknownValues()
    {
        byte[] off = [0x43, 0x42, 0x01, 0x00, 0x0A, 0x02, 0x01, 0x00, 0x2A, 0x06, 0xE0, 0xA7, 0xE2, 0x9B, 0x06,
            0x2A, 0x2B, 0x0E, 0x13, 0x43, 0x42, 0x01, 0x00, 0xD0, 0x0A, 0x02, 0xC6, 0x14, 0x00, 0x00, 0x00, 0x00];

        var on = NightLightBlob.TryToggle(off, out var enabled)!;
        Assert.True(enabled);
        Assert.True(NightLightBlob.TryReadEnabled(on));
        // Turning on makes the blob two bytes longer and changes the five bytes from offset 10.
        Assert.Equal(off.Length + 2, on.Length);
        Assert.True(on.AsSpan(10, 5).SequenceCompareTo(off.AsSpan(10, 5)) != 0);

        var back = NightLightBlob.TryToggle(on, out enabled)!;
        Assert.False(enabled);
        // Turning off again restores every byte from offset 15 onward.
        Assert.Equal(off.AsSpan(15).ToArray(), back.AsSpan(15).ToArray());
        // A blob too short to read gives null rather than a guess.
        Assert.Null(NightLightBlob.TryReadEnabled([0x01, 0x02]));
        // A blob with one byte altered at offset 18 is refused.
        Assert.Null(NightLightBlob.TryToggle([.. off[..18], 0x14, .. off[19..]], out _));
    }
}
