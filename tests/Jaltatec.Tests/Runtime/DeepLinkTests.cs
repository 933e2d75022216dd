using Jaltatec.Widgets.Runtime;
using Xunit;

namespace Jaltatec.Tests.Runtime;

public sealed class DeepLinkTests
{
    [Fact]
    public void InstallLinkIsFoundAndParsedAndOtherLinksAreRefused()
    {
        // The link keeps its quotes as passed on the command line; other arguments are ignored.
        var link = JaltatecDeepLink.FindInArguments(["--minimized", "\"jaltatec://install/com.example.clock\""]);

        Assert.Equal("jaltatec://install/com.example.clock", link);
        Assert.Equal("com.example.clock", JaltatecDeepLink.TryParseInstall(link!));
        // The scheme is matched without case, and the query form is accepted.
        Assert.Equal("com.example.clock", JaltatecDeepLink.TryParseInstall("JALTATEC://install?id=com.example.clock"));
        // The form Uri.AbsoluteUri gives for a protocol activation of install?id=.
        Assert.Equal("com.example.clock", JaltatecDeepLink.TryParseInstall(new Uri("jaltatec://install?id=com.example.clock").AbsoluteUri));
        Assert.Null(JaltatecDeepLink.FindInArguments(["--minimized", "https://example.com"]));

        Assert.Null(JaltatecDeepLink.TryParseInstall("jaltatec://settings/general"));
        // Ids holding encoded spaces or path separators are refused.
        Assert.Null(JaltatecDeepLink.TryParseInstall("jaltatec://install/Not%20An%20Id"));
        Assert.Null(JaltatecDeepLink.TryParseInstall("jaltatec://install/..%2F..%2Fwidgets"));
        // The install host alone is not enough; the scheme must be jaltatec.
        Assert.Null(JaltatecDeepLink.TryParseInstall("https://install/com.example.clock"));
    }
}
