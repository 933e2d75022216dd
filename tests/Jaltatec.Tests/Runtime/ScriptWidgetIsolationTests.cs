using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Xunit;

namespace Jaltatec.Tests.Runtime;

public sealed class ScriptWidgetIsolationTests
{
    /// <summary>
    /// Off Windows there is no AppContainer, so the process host must refuse to start the worker
    /// and the widget must stop trying until Retry.
    /// </summary>
    [Fact]
    public async Task ScriptWidgetIsSuspendedWhenIsolationIsUnavailable()
    {
        // On Windows this test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        using var temp = new TempFolder();
        var root = temp.File("widgets");
        var zip = temp.Zip("script.zip", ("widget.json", Manifests.Script()), ("main.js", Manifests.ScriptMain));
        Assert.True(WidgetPackageImporter.Import(zip, root, false).Succeeded);
        using var catalog = new WidgetPackageCatalog(root);
        var package = Assert.Single(catalog.Rescan()).Package;

        var logs = new FileWidgetLogStore(temp.File("logs"));
        var grants = new JsonWidgetGrantStore(temp.File("grants.json"));
        // The grant is given up front so that missing consent is not what stops the widget.
        grants.Grant(package.Manifest!.Manifest);
        var broker = new WidgetDataBroker(Array.Empty<IDataProvider>(), grants, logs);
        using var client = broker.CreateClient(package.Manifest.Manifest, package.Id);
        var widget = new ScriptWidget(package, new ProcessScriptHost(), new ScriptHttpBridge(broker, null, logs),
            new WidgetSecretStore(temp.File("secrets.json")), new WidgetStorageStore(temp.File("storage")),
            () => true, () => "dark", logs);
        var context = new TestContext(client);
        await using (widget)
        {
            await widget.InitializeAsync(context, CancellationToken.None);
            // Suspension is only awaited after demand is set.
            await widget.SetDemandAsync(WidgetDemand.Bar, CancellationToken.None);

            // Suspension is reached asynchronously, so it is polled rather than asserted at once.
            await Wait.Until(() => widget.Diagnostics.Suspended);

            Assert.Equal("script.isolation-unavailable", widget.Diagnostics.LastError!.Code);
            var snapshot = Assert.IsType<ScriptWidgetSnapshot>(context.Last);
            var script = snapshot.Payload!.Value.GetProperty("script");
            Assert.Equal("error", script.GetProperty("status").GetString());
            // A suspended widget accepts no actions: EnqueueAction returns null.
            Assert.Null(widget.EnqueueAction("button", "refresh"));
        }
    }
}
