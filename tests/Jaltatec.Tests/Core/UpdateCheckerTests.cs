using Jaltatec.Core.Updates;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class UpdateCheckerTests
{
    [Fact]
    public async Task ChecksTheManifestForANewerHttpsBuild()
    {
        // The leading "v" and the "-beta+abc" suffix must be dropped, so this reads as 1.4.0.
        var manifest = """{ "version": "v1.4.0-beta+abc", "url": "https://download.example/Jaltatec-1.4.0.msi", "notes": "Faster" }""";
        using var server = new LocalServer((_, _) => (200, manifest));
        var checker = new UpdateChecker(new HttpClient(), new Uri(server.BaseAddress, "latest.json").ToString());

        var update = await checker.CheckAsync(new Version(1, 3, 9));

        Assert.Equal((new Version(1, 4, 0), "https://download.example/Jaltatec-1.4.0.msi", "Faster"),
            (update!.Version, update.DownloadUrl.AbsoluteUri, update.Notes));
        Assert.Null(await checker.CheckAsync(new Version(1, 4, 0, 0)));
        Assert.Equal("/latest.json", server.Requests[0].Target);
        Assert.Equal(UpdateChecker.ChangelogBaseUrl + "#v1.4.0", UpdateChecker.GetChangelogUrl(" v1.4.0-beta"));
    }

    [Fact]
    public async Task UnusableManifestsOfferNothingAndTransportFailuresThrow()
    {
        // A newer version over plain http is still refused; only https downloads are offered.
        Assert.Null(UpdateChecker.Evaluate(new UpdateManifest("2.0", "http://download.example/a.msi"), new Version(1, 0)));
        Assert.Null(UpdateChecker.Evaluate(new UpdateManifest("latest", "https://download.example/a.msi"), new Version(1, 0)));
        Assert.True(UpdateChecker.IsUpgrade("1.2", "1.2.1"));
        // A null current version gives false instead of throwing.
        Assert.False(UpdateChecker.IsUpgrade(null!, "1.2.1"));

        using var server = new LocalServer((_, _) => (500, "{}"));
        var checker = new UpdateChecker(new HttpClient(), server.BaseAddress.ToString());
        // An unusable manifest yields null, but an HTTP error status surfaces as an exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => checker.CheckAsync(new Version(1, 0)));
    }
}
