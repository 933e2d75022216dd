using Jaltatec.Core.ClipboardHistory;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class ClipboardTests
{
    /// <summary>
    /// Only an http(s) URL counts as a Link. Surrounding whitespace is ignored, but a URL followed
    /// by words is Text.
    /// </summary>
    [Theory]
    [InlineData("#1a2B3c", ClipKind.Color)]
    [InlineData("rgb(10, 20, 30)", ClipKind.Color)]
    [InlineData(" https://example.com/a?b=1 ", ClipKind.Link)]
    [InlineData("https://example.com two words", ClipKind.Text)]
    [InlineData("ftp://example.com/file", ClipKind.Text)]
    [InlineData("public class A\n{\n    return x => x;\n}", ClipKind.Code)]
    [InlineData("let me know", ClipKind.Text)]
    public void ClassifiesCopiedText(string text, ClipKind kind) => Assert.Equal(kind, ClipboardClassifier.Classify(text));

    [Fact]
    public void HistoryMovesRecopiesToTheFrontKeepsPinsAndTrims()
    {
        var state = new ClipboardHistoryState();
        state = ClipboardHistoryRules.Add(state, new ClipEntry { Kind = ClipKind.Text, Text = "a", Pinned = true }, 2);
        state = ClipboardHistoryRules.Add(state, new ClipEntry { Kind = ClipKind.Text, Text = "b" }, 2);
        state = ClipboardHistoryRules.Add(state, new ClipEntry { Kind = ClipKind.Text, Text = "c" }, 2);
        state = ClipboardHistoryRules.Add(state, new ClipEntry { Kind = ClipKind.Text, Text = "a" }, 2);
        state = ClipboardHistoryRules.Add(state, new ClipEntry { Kind = ClipKind.Link, Text = "https://x.y" }, 2);

        // "a" came back to the front still pinned and does not count toward the limit of two.
        Assert.Equal(["https://x.y", "a", "c"], state.Entries.Select(entry => entry.Text));
        Assert.True(state.Entries[1].Pinned);
        Assert.Equal(["https://x.y"], ClipboardHistoryRules.Filter(state.Entries, null, ClipKind.Link).Select(entry => entry.Text));
        // The query is trimmed and matched without regard to case. A null kind lets every kind
        // through.
        Assert.Equal(["c"], ClipboardHistoryRules.Filter(state.Entries, " C ", null).Select(entry => entry.Text));
    }

    [Fact]
    public void ImagesAreCappedAndComparedByBytesAndIgnoredAppsMatchByName()
    {
        // There are MaxImages + 3 images against an entry limit of 100, so images are capped by
        // their own limit.
        var images = Enumerable.Range(0, ClipboardHistoryRules.MaxImages + 3)
            .Select(index => new ClipEntry { Kind = ClipKind.Image, Image = [(byte)index] })
            .ToList();
        Assert.Equal(ClipboardHistoryRules.MaxImages, ClipboardHistoryRules.Trim(images, 100).Count);
        Assert.True(ClipboardHistoryRules.IsSameContent(images[1], new ClipEntry { Kind = ClipKind.Image, Image = [1] }));
        // Two images with no bytes never count as the same content.
        Assert.False(ClipboardHistoryRules.IsSameContent(new ClipEntry { Kind = ClipKind.Image }, new ClipEntry { Kind = ClipKind.Image }));

        var state = new ClipboardHistoryState { IgnoredApps = ["KeePass.exe"] };
        // Ignored apps match the file name at the end of the path, without regard to case. A null
        // app is never ignored.
        Assert.True(ClipboardHistoryRules.IsIgnored(state, "/opt/KeePass/keepass.EXE"));
        Assert.False(ClipboardHistoryRules.IsIgnored(state, null));
    }
}
