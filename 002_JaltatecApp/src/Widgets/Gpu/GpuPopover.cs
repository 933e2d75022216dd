/*
 * Builds the GPU popover body as a vertical stack that is discarded and rebuilt from a GpuState on
 * each Update. Update stores the state so that a theme change can rebuild with the same data. This
 * is needed because brushes and dividers are resolved against ActualTheme at build time. An
 * unavailable GPU shows only a wrapped message. Otherwise the popover shows a large usage figure
 * with the adapter name, then a usage row with a meter, then a VRAM row with an optional meter
 * when dedicated memory usage is known, separated by dividers.
 */
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Widgets.Gpu;

internal sealed class GpuPopover : UserControl
{
    /// <summary>
    /// Last state passed to Update; it stays null until the first call, so a theme change before
    /// then rebuilds nothing.
    /// </summary>
    private GpuState? _lastState;

    private readonly StackPanel _root = new()
    {
        Spacing = 12,
        Padding = new Thickness(2, 4, 2, 0),
    };

    public GpuPopover()
    {
        Content = _root;

        // Colours come from ActualTheme when the content is built, so a theme switch must rebuild
        // from the stored state to pick up the new brushes.
        ActualThemeChanged += (_, _) =>
        {
            if (_lastState is not null)
                Rebuild(_lastState);
        };
    }

    public void Update(GpuState state)
    {
        _lastState = state;
        Rebuild(state);
    }

    private void Rebuild(GpuState state)
    {
        // All children are removed first, so each call fully replaces the previous content instead
        // of patching it.
        _root.Children.Clear();

        if (!state.IsAvailable)
        {
            var unavailableText = NativeBarItem.Text(
                L.T("gpu.unavailable"),
                resourceKey: "JaltatecPopoverLabel");
            unavailableText.TextWrapping = TextWrapping.Wrap;
            _root.Children.Add(unavailableText);
            return;
        }

        // Usage is clamped to 0–100 but kept nullable: 130 becomes 100, -5 becomes 0, and a
        // missing reading stays null so the texts show a dash.
        var usage = state.UsagePercent is { } p ? Math.Clamp(p, 0, 100) : (int?)null;

        // Hero
        var hero = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        var usageHero = NativeBarItem.Text(
            usage is { } value ? $"{value}%" : "—",
            fontSize: 42,
            weight: FontWeights.Light);
        usageHero.HorizontalAlignment = HorizontalAlignment.Center;
        hero.Children.Add(usageHero);
        var adapterText = NativeBarItem.Text(
            string.IsNullOrWhiteSpace(state.AdapterName) ? L.T("gpu.title") : state.AdapterName,
            resourceKey: "JaltatecPopoverLabel",
            fontSize: 12.5);
        adapterText.HorizontalAlignment = HorizontalAlignment.Center;
        adapterText.TextWrapping = TextWrapping.Wrap;
        adapterText.TextAlignment = TextAlignment.Center;
        hero.Children.Add(adapterText);
        _root.Children.Add(hero);

        _root.Children.Add(NativeBarItem.Divider(ActualTheme));

        var usageRows = new StackPanel { Spacing = 6 };
        usageRows.Children.Add(MetricRow(
            "GpuIcon",
            L.T("gpu.usage"),
            usage is { } u ? $"{u}%" : "—",
            iconTone: "JaltatecToneCoolBrush"));
        // The meter receives a 0–1 fraction, and unknown usage draws an empty bar; from 85 upward
        // the bar uses the warm tone, e.g. 90 gives 0.9 in warm, while 84 gives 0.84 in cool.
        usageRows.Children.Add(NativeBarItem.MeterBar(
            (usage ?? 0) / 100.0,
            ActualTheme,
            usage is { } uu && uu >= 85 ? "JaltatecToneWarmBrush" : "JaltatecToneCoolBrush"));
        _root.Children.Add(usageRows);

        // Dedicated GPU memory
        if (state.DedicatedMemoryUsedBytes is { } used)
        {
            // The memory section appears only when a used-bytes value exists; a total or a percent
            // on its own adds nothing here.
            _root.Children.Add(NativeBarItem.Divider(ActualTheme));

            var memory = new StackPanel { Spacing = 6 };
            // The used-of-total form is chosen only when the total is positive, so a zero or
            // missing total falls back to the used size alone. A known percent is then appended in
            // parentheses, e.g. the used-of-total text followed by " (50%)".
            var totalSuffix = state.DedicatedMemoryTotalBytes is { } total && total > 0
                ? L.F("gpu.vramUsedOfTotal", ByteFormatter.Format(used), ByteFormatter.Format(total))
                : ByteFormatter.Format(used);
            var percentSuffix = state.DedicatedMemoryUsedPercent is int vramPercent
                ? $"{totalSuffix} ({vramPercent}%)"
                : totalSuffix;

            memory.Children.Add(MetricRow("RamMemoryIcon", L.T("gpu.vram"), percentSuffix,
                iconTone: "JaltatecToneVioletBrush"));
            // The VRAM meter needs the percent; when bytes are known but the percent is not, only
            // the text row is shown.
            if (state.DedicatedMemoryUsedPercent is int bar)
                memory.Children.Add(NativeBarItem.MeterBar(
                    bar / 100.0,
                    ActualTheme,
                    bar >= 85 ? "JaltatecToneWarmBrush" : "JaltatecToneVioletBrush"));
            _root.Children.Add(memory);
        }
    }

    /// <summary>
    /// Builds a three-column row in which the icon and value size to their content and the label
    /// takes the remaining width between them; the icon brush is resolved for the current theme.
    /// </summary>
    private Grid MetricRow(string icon, string label, string value, string? iconTone)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconGlyph = new HugeIcon
        {
            Icon = icon,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(ActualTheme, iconTone),
        };
        row.Children.Add(iconGlyph);

        var labelBlock = NativeBarItem.Text(label, resourceKey: "JaltatecPopoverLabel", fontSize: 12);
        Grid.SetColumn(labelBlock, 1);
        row.Children.Add(labelBlock);

        var valueBlock = NativeBarItem.Text(value, fontSize: 12, weight: FontWeights.SemiBold);
        Grid.SetColumn(valueBlock, 2);
        row.Children.Add(valueBlock);

        return row;
    }
}
