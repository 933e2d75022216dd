/*
 * Shows a memory usage snapshot in a popover. Update stores the latest MemoryState and fills the
 * hero percentage, the usage bar, four stat tiles and up to five process rows, and it sets a
 * screen-reader name for each of them. Colours that depend on the usage level are set separately
 * by ApplyDynamicBrushes, which reads the stored state. It runs after every Update and again on
 * Loaded and on theme changes. Each brush is looked up first in the theme dictionaries for the
 * active theme, searching merged dictionaries recursively, then in plain application resources,
 * and finally falls back to gray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;

namespace Jaltatec_App.Widgets.Memory;

public sealed partial class MemoryPopover : UserControl
{
    /// <summary>
    /// Both thresholds are inclusive, so 90–94 counts as high and 95 or more as critical. The brush
    /// key and the status text both use them, so colour and wording always agree.
    /// </summary>
    private const int WarningThresholdPercent = 90;
    private const int CriticalThresholdPercent = 95;
    private static CultureInfo Culture => Strings.Culture;

    /// <summary>
    /// There is one entry per visible process slot, so five slots cap how many processes are shown.
    /// The first row has no divider because nothing sits above it.
    /// </summary>
    private readonly (Grid Row, Border? Divider, TextBlock Name, TextBlock Value)[] _processRows;
    /// <summary>
    /// This stays null until the first Update, and until then the neutral and cool brushes are
    /// used. It lets colours be re-resolved after a theme change without new data arriving.
    /// </summary>
    private MemoryState? _lastState;

    public MemoryPopover()
    {
        InitializeComponent();

        _processRows =
        [
            (ProcessRow0, null, ProcessName0, ProcessValue0),
            (ProcessRow1, ProcessDivider1, ProcessName1, ProcessValue1),
            (ProcessRow2, ProcessDivider2, ProcessName2, ProcessValue2),
            (ProcessRow3, ProcessDivider3, ProcessName3, ProcessValue3),
            (ProcessRow4, ProcessDivider4, ProcessName4, ProcessValue4)
        ];

        // Brushes are resolved in code, so they must be resolved again whenever the theme changes.
        // Loaded covers the theme the control starts with.
        ActualThemeChanged += (_, _) => ApplyDynamicBrushes();
        Loaded += (_, _) => ApplyDynamicBrushes();
    }

    public void Update(MemoryState state)
    {
        _lastState = state;
        // Clamping keeps both star widths non-negative. For example, 103 becomes 100, which gives
        // BarFree a width of 0*.
        var pct = Math.Clamp(state.UsedPercent, 0, 100);

        if (state.IsAvailable)
        {
            var usedStr = ByteFormatter.Format(state.UsedBytes, Culture);
            var availableStr = ByteFormatter.Format(state.AvailableBytes, Culture);
            var totalStr = ByteFormatter.Format(state.TotalBytes, Culture);
            var committedStr = ByteFormatter.Format(state.CommittedBytes, Culture);
            // A commit limit of zero or less shows a dash instead of an "of limit" caption.
            var limitStr = state.CommitLimitBytes > 0
                ? L.F("memory.ofLimit", ByteFormatter.Format(state.CommitLimitBytes, Culture))
                : "—";
            var status = UsageStatus(pct);
            var summary = L.F("memory.usedOfTotal", usedStr, totalStr);
            var usedCaption = L.F("memory.percentUsed", pct);
            var availableCaption = L.F("memory.percentFree", 100 - pct);

            UsedPercentText.Text = $"{pct}%";
            HeroSubtitleText.Text = status;
            HeroSummaryText.Text = summary;
            AutomationProperties.SetName(HeroPanel, $"{L.T("common.memory")}, {pct}%, {status}, {summary}");
            // Star widths split the track in proportion. At 72%, BarUsed gets 72* and BarFree gets
            // 28*.
            BarUsed.Width = new GridLength(pct, GridUnitType.Star);
            BarFree.Width = new GridLength(100 - pct, GridUnitType.Star);
            AutomationProperties.SetName(UsageMeterTrack, $"{L.T("common.memoryUsage")}: {pct}%");

            UsedText.Text = usedStr;
            UsedCaptionText.Text = usedCaption;
            AvailableText.Text = availableStr;
            AvailableCaptionText.Text = availableCaption;
            CommitText.Text = committedStr;
            CommitCaptionText.Text = limitStr;
            TotalText.Text = totalStr;

            AutomationProperties.SetName(InUseTile, $"{L.T("memory.inUse")}: {usedStr}, {usedCaption}");
            AutomationProperties.SetName(AvailableTile, $"{L.T("common.available")}: {availableStr}, {availableCaption}");
            AutomationProperties.SetName(CommittedTile, $"{L.T("memory.committed")}: {committedStr} {limitStr}");
            AutomationProperties.SetName(TotalTile, $"{L.T("common.total")}: {totalStr}, {L.T("memory.physicalRam")}");
        }
        else
        {
            const string unavailable = "memory.unavailable";
            var unknown = L.T(unavailable);
            UsedPercentText.Text = "—";
            HeroSubtitleText.Text = unknown;
            HeroSummaryText.Text = "—";
            AutomationProperties.SetName(HeroPanel, $"{L.T("common.memory")}, {unknown}");
            // A width of 0* against 1* draws an empty bar, with the whole track shown as free.
            BarUsed.Width = new GridLength(0, GridUnitType.Star);
            BarFree.Width = new GridLength(1, GridUnitType.Star);
            AutomationProperties.SetName(UsageMeterTrack, L.T("common.memoryUsage"));

            UsedText.Text = "—";
            UsedCaptionText.Text = "—";
            AvailableText.Text = "—";
            AvailableCaptionText.Text = "—";
            CommitText.Text = "—";
            CommitCaptionText.Text = "—";
            TotalText.Text = "—";

            AutomationProperties.SetName(InUseTile, $"{L.T("memory.inUse")}: —");
            AutomationProperties.SetName(AvailableTile, $"{L.T("common.available")}: —");
            AutomationProperties.SetName(CommittedTile, $"{L.T("memory.committed")}: —");
            AutomationProperties.SetName(TotalTile, $"{L.T("common.total")}: —");
        }

        // This runs in both branches, so process rows are refreshed even when totals are
        // unavailable. It needs TopProcesses to be non-null because its Count is read.
        UpdateProcesses(state.TopProcesses);
        // The brushes are applied after _lastState is assigned, so they match the values just
        // shown.
        ApplyDynamicBrushes();
    }

    private void UpdateProcesses(IReadOnlyList<ProcessMemoryUsage> processes)
    {
        var hasProcesses = processes.Count > 0;
        ProcessEmptyText.Visibility = hasProcesses ? Visibility.Collapsed : Visibility.Visible;

        // Processes beyond the fifth are ignored. With fewer than five, the unused rows and their
        // dividers are collapsed.
        for (var i = 0; i < _processRows.Length; i++)
        {
            var (row, divider, nameText, valueText) = _processRows[i];
            var visible = i < processes.Count;
            row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (divider != null) divider.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible) continue;

            var process = processes[i];
            var memoryStr = ByteFormatter.Format(process.WorkingSetBytes, Culture);
            nameText.Text = process.Name;
            valueText.Text = memoryStr;
            AutomationProperties.SetName(row, process.Name + ", " + memoryStr);
        }
    }

    private void ApplyDynamicBrushes()
    {
        var state = _lastState;
        // The pattern treats a null state the same as an unavailable one.
        if (state?.IsAvailable is true)
        {
            // This repeats the clamp from Update, so the brush matches the percentage that is
            // displayed.
            var pct = Math.Clamp(state.UsedPercent, 0, 100);
            var usageBrush = ResolveBrush(UsageBrushKey(pct));
            HeroIcon.Foreground = usageBrush;
            BarFill.Background = usageBrush;
            InUseIcon.Foreground = usageBrush;
        }
        else
        {
            HeroIcon.Foreground = ResolveBrush("JaltatecToneNeutralBrush");
            BarFill.Background = ResolveBrush("JaltatecToneCoolBrush");
            InUseIcon.Foreground = ResolveBrush("JaltatecToneCoolBrush");
        }
    }

    /// <summary>
    /// Arm order matters. At 97, both patterns match, and the first arm, critical, is the one
    /// chosen.
    /// </summary>
    private static string UsageBrushKey(int percent) => percent switch
    {
        >= CriticalThresholdPercent => "JaltatecMeterCriticalBrush",
        >= WarningThresholdPercent => "JaltatecToneWarmBrush",
        _ => "JaltatecToneCoolBrush"
    };

    private static string UsageStatus(int percent) => percent switch
    {
        >= CriticalThresholdPercent => L.T("memory.statusCritical"),
        >= WarningThresholdPercent => L.T("memory.statusHigh"),
        _ => L.T("memory.statusNormal")
    };

    private Brush ResolveBrush(string key)
    {
        // High contrast takes priority over the element's light or dark theme. It is queried on
        // every call, so each resolve reflects the current setting.
        var theme = new AccessibilitySettings().HighContrast ? "HighContrast" : ActualTheme == ElementTheme.Light ? "Light" : "Default";
        // A theme-specific brush wins over a flat resource with the same key. A missing or
        // non-brush resource yields gray instead of throwing.
        if (FindThemed(Application.Current.Resources, theme, key) is Brush themed) return themed;
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush) return brush;
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
    }

    private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
    {
        // The search is depth-first: this dictionary's own theme dictionary comes first, then each
        // merged dictionary in order, and the first match is returned.
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var themeValue)
            && themeValue is ResourceDictionary themeResources
            && themeResources.TryGetValue(key, out var resource))
            return resource;
        foreach (var merged in dictionary.MergedDictionaries)
            if (FindThemed(merged, themeKey, key) is { } value) return value;
        return null;
    }
}
