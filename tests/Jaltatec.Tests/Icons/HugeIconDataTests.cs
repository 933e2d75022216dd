using System.Text.RegularExpressions;
using Jaltatec_App.Icons;
using Xunit;

namespace Jaltatec.Tests.Icons;

/// <summary>
/// Walks the icon names the sources draw (the same rules the HugeIconData converter used) and checks
/// that HugeIcon, WidgetIcons and NotificationRow find each one in <see cref="HugeIconData.Icons"/>.
/// </summary>
public sealed class HugeIconDataTests
{
    // Names the Hugeicons package does not hold: blank placeholders in HugeIconData.
    static readonly string[] Placeholders = ["ChevronBack01Icon", "FrameSearchIcon", "OpenOutIcon"];

    static readonly Regex CsName = new("\"([A-Z][A-Za-z0-9]*Icon)\"");
    static readonly Regex XamlName = new("\\bIcon=\"([A-Z][A-Za-z0-9]*Icon)\"|Property=\"Icon\"\\s+Value=\"([A-Z][A-Za-z0-9]*Icon)\"");
    static readonly Regex XamlKey = new("x:Key=\"([^\"]+)\"");

    static IEnumerable<string> Sources(string root, string pattern) =>
        Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).Where(file =>
        {
            var parts = Path.GetRelativePath(root, file).Split(Path.DirectorySeparatorChar);
            return parts[0] != "tests" && !parts.Any(p => p is "obj" or "bin" || p.StartsWith('.'));
        });

    /// <summary>String literals in C#, HugeIcon Icon attributes and setters in XAML; style keys and a registry key are not icons.</summary>
    static SortedDictionary<string, string> SourceIconNames(string root)
    {
        var names = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var keys = new HashSet<string>();
        foreach (var file in Sources(root, "*.xaml"))
        {
            var text = File.ReadAllText(file);
            foreach (Match m in XamlKey.Matches(text)) keys.Add(m.Groups[1].Value);
            foreach (Match m in XamlName.Matches(text))
                names.TryAdd(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, file);
        }
        foreach (var file in Sources(root, "*.cs"))
            foreach (var line in File.ReadLines(file))
            {
                if (line.TrimStart().StartsWith("//")) continue;
                foreach (Match m in CsName.Matches(line)) names.TryAdd(m.Groups[1].Value, file);
            }
        foreach (var key in keys) names.Remove(key);
        names.Remove("DefaultIcon"); // registry key in 006 DeepLinkProtocolRegistration
        names.Remove("SystemTrayIcon"); // UI Automation id in 006 WindowsNotificationArea
        return names;
    }

    [Fact]
    public void EveryIconNameTheSourcesUseResolves()
    {
        var names = SourceIconNames(Repo.Root());

        // The walk itself must find the names the App is known to draw.
        Assert.Contains("Clock01Icon", names.Keys);
        Assert.Contains("AppWindowIcon", names.Keys); // WidgetIcons.Placeholder
        Assert.Contains("GridViewIcon", names.Keys);  // XAML Setter
        Assert.Contains("CloudRainIcon", names.Keys); // 005 WeatherCodes
        Assert.DoesNotContain("WarmBatteryIcon", names.Keys);

        var missing = names.Where(n => !HugeIconData.Icons.ContainsKey(n.Key)).Select(n => $"{n.Key} ({n.Value})").ToList();
        Assert.True(missing.Count == 0, "Icon names without HugeIconData entry: " + string.Join(", ", missing));
    }

    [Fact]
    public void RealIconsHaveDrawableGeometry()
    {
        foreach (var (name, shapes) in HugeIconData.Icons)
        {
            if (Placeholders.Contains(name))
            {
                Assert.Empty(shapes);
                continue;
            }
            Assert.True(shapes.Length > 0, name + " has no shapes");
            foreach (var s in shapes)
            {
                Assert.True(s.Stroke || s.Fill, name + " has a shape with neither stroke nor fill");
                Assert.InRange(s.Opacity, 0.01, 1);
                switch (s.Shape)
                {
                    case HugeIconShape.Path:
                        Assert.Matches("^[Mm][-0-9. ,A-Za-z]+$", s.Data);
                        break;
                    case HugeIconShape.Rect:
                        Assert.True(s.Width > 0 && s.Height > 0, name + " has an empty rect");
                        Assert.InRange(s.X, 0, 24);
                        Assert.InRange(s.Y, 0, 24);
                        break;
                    default:
                        Assert.True(s.RadiusX > 0 && s.RadiusY > 0, name + " has an empty circle/ellipse");
                        Assert.InRange(s.X, 0, 24); // centre inside the 24 × 24 viewBox
                        Assert.InRange(s.Y, 0, 24);
                        break;
                }
            }
        }
    }
}
