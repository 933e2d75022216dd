using System.Net;
using System.Text.Json;
using Jaltatec.Core.Models;
using Jaltatec.Core.Telemetry;
using Xunit;

namespace Jaltatec.Tests.Services;

public sealed class TelemetryServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private bool _consent = true;
    private readonly StubHandler _handler = new(_ => new HttpResponseMessage(HttpStatusCode.OK));

    // The coordinator's eight arguments, with the four optional ones filled in for a local endpoint.
    private TelemetryService Create(bool forcedOff = false) => new(
        new NullLogger(),
        () => _consent,
        () => new TelemetrySnapshot("1.2.3", "direct", "trial", null, null, 2, [WidgetCatalog.Clock, "com.acme.kit"]),
        new HttpClient(_handler),
        "http://127.0.0.1:9/v1/telemetry",
        _folder.Path,
        null,
        forcedOff);

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task WithConsentEventsHeartbeatAndErrorsAreSentInOneBatch()
    {
        var service = Create();
        Assert.True(service.IsNewInstall);
        service.Track("app_started", new Dictionary<string, object?> { ["firstRun"] = true });
        service.RecordWidgetOpen("com.acme.kit");
        service.TrackHeartbeatIfDue();
        service.TrackHeartbeatIfDue();
        var report = ErrorSanitizer.FromMessage("logged", "boom");
        service.ReportError(report);
        await service.FlushAsync();

        var (request, body) = Assert.Single(_handler.Requests);
        Assert.Equal("/v1/telemetry", request.RequestUri!.AbsolutePath);
        using var sent = JsonDocument.Parse(body);
        var events = sent.RootElement.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();
        Assert.Equal(["app_started", "heartbeat", "error"], events);
        // Package ids never leave the machine.
        Assert.Equal(["clock", "package"], sent.RootElement.GetProperty("widgets").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(1, sent.RootElement.GetProperty("events")[1].GetProperty("properties").GetProperty("widgetOpens").GetProperty("package").GetInt32());

        Assert.False(Create().IsNewInstall);
    }

    [Fact]
    public async Task WithoutConsentNothingIsSent()
    {
        var service = Create();

        // Opting out drops what is queued instead of sending it.
        service.Track("widget_disabled");
        _consent = false;
        service.Track("ignored");
        await service.FlushAsync();
        _consent = true;
        await service.FlushAsync();
        Assert.Empty(_handler.Requests);

        var forcedOff = Create(forcedOff: true);
        forcedOff.Track("app_started");
        await forcedOff.FlushAsync();
        Assert.Empty(_handler.Requests);

        Environment.SetEnvironmentVariable(TelemetryService.DisabledVariable, "1");
        try
        {
            Assert.True(TelemetryService.IsDisabledByEnvironment());
        }
        finally
        {
            Environment.SetEnvironmentVariable(TelemetryService.DisabledVariable, null);
        }
    }
}
