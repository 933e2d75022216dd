using Jaltatec.Core.Models;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class BarLayoutTests
{
    [Fact]
    public void EditingTheLayoutMovesWidgetsBetweenAreasAndKeepsTheOriginal()
    {
        var original = new JaltatecSettings();

        // The id is matched without regard to case and stored as "cpu"; the fourth argument puts
        // the moved item ahead of "activeApp".
        var moved = BarLayoutEditor.MoveItem(original, "CPU", "left", "activeApp");
        var left = BarAreas.Resolve(moved.Widgets).First(area => area.Anchor == WidgetRegion.Left);
        Assert.Equal(["cpu", "activeApp"], left.Items);
        Assert.True(moved.Widgets.IsEnabled("cpu"));
        // MoveItem returns new settings, so the original's Areas stays null.
        Assert.Null(original.Widgets.Areas);

        var withArea = BarLayoutEditor.AddArea(moved, WidgetRegion.Center, out var areaId);
        withArea = BarLayoutEditor.MoveItem(withArea, "clock", areaId, null);
        // The name is stored trimmed.
        withArea = BarLayoutEditor.RenameArea(withArea, areaId, "  Time  ");
        var areas = BarAreas.Resolve(withArea.Widgets);
        Assert.Equal([WidgetRegion.Left, WidgetRegion.Center, WidgetRegion.Center, WidgetRegion.Right], areas.Select(area => area.Anchor));
        Assert.Equal("Time", areas[2].Name);
        Assert.Equal(["clock"], areas[2].Items);

        // Removing the area switches its widgets off; the next layout puts them back at their anchor.
        var removed = BarLayoutEditor.RemoveArea(withArea, areaId);
        Assert.False(removed.Widgets.IsEnabled("clock"));
        Assert.Contains("clock", BarAreas.Materialize(removed.Widgets).Last(area => area.Anchor == "right").Items);
        // An unknown widget id leaves the layout as it was.
        var unchanged = BarLayoutEditor.MoveItem(moved, "unknown", "left", null);
        Assert.Equal(left.Items, BarAreas.Resolve(unchanged.Widgets).First(area => area.Anchor == WidgetRegion.Left).Items);

        // An edited file may name one switch in two spellings; the first one is kept.
        var edited = System.Text.Json.JsonSerializer.Deserialize<JaltatecSettings>("""{"Widgets":{"Modules":{"cpu":false,"CPU":true}}}""")!;
        // The first spelling, "cpu": false, wins, so an unrelated move still leaves cpu switched
        // off.
        Assert.False(BarLayoutEditor.MoveItem(edited, "clock", "left", null).Widgets.IsEnabled("cpu"));
    }

    [Fact]
    public void CatalogKeepsNativeWidgetsAndAddsValidPackages()
    {
        // Packages are process-wide, so the finally block clears them even when an assertion
        // fails.
        try
        {
            WidgetCatalog.SetPackages([
                new WidgetDescriptor("com.acme.kit", "Kit", WidgetRegion.Left, 1, true, true),
                new WidgetDescriptor("CLOCK", "Fake clock", WidgetRegion.Left, 1, true, true),
            ]);

            // A package that reuses a native id, in any case, is dropped. The native clock keeps
            // its Right region.
            Assert.Equal(["com.acme.kit"], WidgetCatalog.Packages.Select(descriptor => descriptor.Id));
            Assert.Equal("clock", WidgetCatalog.Find("CLOCK")!.Id);
            Assert.Equal(WidgetRegion.Right, WidgetCatalog.Find("clock")!.Region);
            // A package that no saved layout mentions still appears in its region's default area.
            Assert.Contains("com.acme.kit", BarAreas.Materialize(new WidgetSettings()).First(area => area.Anchor == "left").Items);
            Assert.True(WidgetCatalog.IsPackageId("a-b.c"));
            Assert.False(WidgetCatalog.IsPackageId("a..b"));
            // The region name is parsed without regard to case.
            Assert.Equal(WidgetRegion.Center, new WidgetSettings { Regions = { ["media"] = "CENTER" } }.GetRegion("media"));
        }
        finally
        {
            WidgetCatalog.SetPackages([]);
        }
    }
}
