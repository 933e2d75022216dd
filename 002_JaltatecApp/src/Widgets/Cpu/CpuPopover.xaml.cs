/*
 * Fills the CPU popover's controls from a CpuState snapshot. Update keeps the state, then writes
 * the usage hero, the user/system/idle tiles, the uptime tile, the history graph, the
 * per-processor items and the top-process rows, and recolors last. Each color comes from a brush
 * key picked by load thresholds and looked up in the application's theme dictionaries for the
 * active theme. The cached state and history let theme changes, Loaded and canvas resizes repaint
 * without a new sample.
 */
using System.Globalization;

using Jaltatec_App.Localization;

using WinRT;

using Jaltatec.Core.Localization;

using Jaltatec.Core.Models;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.Foundation;
using Windows.UI.ViewManagement;

using ShapesPolyline = Microsoft.UI.Xaml.Shapes.Polyline;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.UI.Xaml.Data;
using System;
using Windows.Foundation.Collections;
using Jaltatec_App.Icons;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.XamlTypeInfo;


namespace Jaltatec_App.Widgets.Cpu;
public sealed partial class CpuPopover
{
    private static CultureInfo Culture => Strings.Culture;

    /// <summary>
    /// Brush bands for LoadBrushKey: 90 and above is critical, 70 to 89 is warm, and anything lower
    /// is cool.
    /// </summary>
    private const int WarmThresholdPercent = 70;
    private const int CriticalThresholdPercent = 90;

    /// <summary>
    /// One shared instance; ResolveBrush reads its HighContrast flag on every call, so a contrast
    /// switch takes effect at the next repaint.
    /// </summary>
    private static readonly AccessibilitySettings AccessibilitySettings = new();
    /// <summary>
    /// Starts empty, so ApplyDynamicBrushes running on Loaded before any Update loops over nothing.
    /// </summary>
    private CpuProcessorItem[] _processorItems = [];
    /// <summary>
    /// Five fixed slots for the top processes; the first row has no divider above it, so its
    /// divider is null.
    /// </summary>
    private readonly (Grid Row, Border? Divider, TextBlock Name, TextBlock Value)[] _processRows;
    private CpuState? _lastState;
    private MetricSeries<int>? _lastHistory;

    public CpuPopover()
    {
        InitializeComponent();

        // Built after InitializeComponent because the named row, divider and text elements exist
        // only after that call.
        _processRows =
        [
            (ProcessRow0, null, ProcessName0, ProcessValue0),
            (ProcessRow1, ProcessDivider1, ProcessName1, ProcessValue1),
            (ProcessRow2, ProcessDivider2, ProcessName2, ProcessValue2),
            (ProcessRow3, ProcessDivider3, ProcessName3, ProcessValue3),
            (ProcessRow4, ProcessDivider4, ProcessName4, ProcessValue4)
        ];

        ActualThemeChanged += (sender, e) =>
        {
            ApplyDynamicBrushes();
        };
        Loaded += (sender, e) =>
        {
            ApplyDynamicBrushes();
        };
        // The polyline is laid out against the canvas size, so a resize redraws from the cached
        // history; before the first Update there is nothing to draw.
        HistoryCanvas.SizeChanged += (sender, e) =>
        {
            if (_lastHistory is not null)
            {
                MetricGraph.Update(HistoryCanvas, HistoryLine, _lastHistory, CpuState.HistoryCapacity, 100d, static value => value);
            }
        };
    }

    public void Update(CpuState state)
    {
        _lastState = state;
        // When the state reports no logical processors, the machine's own processor count is shown
        // instead.
        int logicalCount = state.LogicalProcessors.Count > 0
            ? state.LogicalProcessors.Count
            : Environment.ProcessorCount;

        if (state.HasUsage)
        {
            int total = Math.Clamp(state.Usage.Total, 0, 100);
            int user = Math.Clamp(state.Usage.User, 0, 100);
            int system = Math.Clamp(state.Usage.System, 0, 100);
            // Idle is derived from the clamped total, not from user and system: a total of 37
            // gives idle 63.
            int idle = Math.Clamp(100 - total, 0, 100);
            string loadLabel = LoadLabel(total);
            string summary = L.F("cpu.heroSummary", logicalCount, user, system);

            TotalText.Text = $"{total}%";
            HeroSubtitleText.Text = loadLabel;
            HeroSummaryText.Text = summary;
            AutomationProperties.SetName(HeroPanel, $"CPU, {total}%, {loadLabel}, {summary}");

            UserText.Text = $"{user}%";
            SystemText.Text = $"{system}%";
            IdleText.Text = $"{idle}%";
            AutomationProperties.SetName(UserTile, $"{L.T("cpu.user")}: {user}%, {L.T("cpu.userCaption")}");
            AutomationProperties.SetName(SystemTile, $"{L.T("common.system")}: {system}%, {L.T("cpu.systemCaption")}");
            AutomationProperties.SetName(IdleTile, $"{L.T("cpu.idle")}: {idle}%, {L.T("cpu.idleCaption")}");
        }
        else
        {
            // No samples yet, so every figure shows a dash and the hero shows the logical count
            // instead of a summary.
            string waiting = L.T("cpu.waitingSamples");
            string logicalCountLabel = L.F("cpu.logicalCount", logicalCount);
            TotalText.Text = "—";
            HeroSubtitleText.Text = waiting;
            HeroSummaryText.Text = logicalCountLabel;
            AutomationProperties.SetName(HeroPanel, $"CPU, {waiting}, {logicalCountLabel}");
            UserText.Text = "—";
            SystemText.Text = "—";
            IdleText.Text = "—";
            AutomationProperties.SetName(UserTile, $"{L.T("cpu.user")}: —");
            AutomationProperties.SetName(SystemTile, $"{L.T("common.system")}: —");
            AutomationProperties.SetName(IdleTile, $"{L.T("cpu.idle")}: —");
        }

        UpdateUptime(state);

        // The graph is redrawn only when Equals reports a different history from the one last
        // drawn.
        if (!Equals(_lastHistory, state.History))
        {
            _lastHistory = state.History;
            MetricGraph.Update(HistoryCanvas, HistoryLine, state.History, CpuState.HistoryCapacity, 100d, static value => value);
        }

        UpdateProcessors(state.LogicalProcessors);
        UpdateProcesses(state.TopProcesses);
        ApplyDynamicBrushes();
    }

    private void UpdateUptime(CpuState state)
    {
        // A dash is shown only while there are no usage samples and uptime is still zero.
        if (!state.HasUsage && state.UptimeMinutes == 0)
        {
            UptimeText.Text = "—";
            UptimeCaptionText.Text = L.T("cpu.sinceBoot");
            AutomationProperties.SetName(UptimeTile, L.T("uptime.title") + ": —");
            return;
        }

        // Negative minutes are floored at zero. For example, 1565 minutes is 1 day 2 h 5 min,
        // shown as "1d 2h" with "5 min" as the caption.
        TimeSpan uptime = TimeSpan.FromMinutes(Math.Max(0, state.UptimeMinutes));
        if (uptime.Days > 0)
        {
            UptimeText.Text = $"{uptime.Days}d {uptime.Hours}h";
            UptimeCaptionText.Text = $"{uptime.Minutes} min";
            AutomationProperties.SetName(UptimeTile, $"{L.T("uptime.title")}: {uptime.Days} d {uptime.Hours} h {uptime.Minutes} min");
        }
        else if (uptime.Hours > 0)
        {
            UptimeText.Text = $"{uptime.Hours}h {uptime.Minutes}m";
            UptimeCaptionText.Text = L.T("cpu.sinceBoot");
            AutomationProperties.SetName(UptimeTile, $"{L.T("uptime.title")}: {uptime.Hours} h {uptime.Minutes} min");
        }
        else
        {
            UptimeText.Text = $"{uptime.Minutes} min";
            UptimeCaptionText.Text = L.T("cpu.sinceBoot");
            AutomationProperties.SetName(UptimeTile, $"{L.T("uptime.title")}: {uptime.Minutes} min");
        }
    }

    private void UpdateProcessors(MetricSeries<int> usage)
    {
        // The status text is visible only when the list of processors is empty.
        ProcessorStatus.Visibility = usage.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Recreate items only when the processor count changes (rare).
        if (_processorItems.Length != usage.Count)
        {
            // A fresh array with 1-based numbering, reassigned as ItemsSource so the list
            // rebuilds; with an unchanged count the existing items are updated in place.
            _processorItems = new CpuProcessorItem[usage.Count];
            for (int i = 0; i < usage.Count; i++)
            {
                _processorItems[i] = new CpuProcessorItem(i + 1);
            }

            Processors.ItemsSource = _processorItems;
        }

        for (int i = 0; i < usage.Count; i++)
        {
            int value = Math.Clamp(usage[i], 0, 100);
            // Each processor's bar gets a cool, warm or critical brush from its clamped value.
            _processorItems[i].Update(value, ResolveBrush(LoadBrushKey(value)));
        }
    }

    private void UpdateProcesses(MetricSeries<ProcessCpuUsage> processes)
    {
        bool hasProcesses = processes.Count > 0;
        ProcessEmptyText.Visibility = hasProcesses ? Visibility.Collapsed : Visibility.Visible;

        // Rows past the number of processes are collapsed along with their dividers, and processes
        // beyond the fifth are not shown.
        for (int index = 0; index < _processRows.Length; index++)
        {
            (Grid row, Border? divider, TextBlock name, TextBlock value) = _processRows[index];
            bool visible = index < processes.Count;
            row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (divider is not null)
            {
                divider.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!visible)
            {
                continue;
            }

            ProcessCpuUsage process = processes[index];
            // The "0.#" format keeps one optional decimal in the app culture: 12.34 becomes
            // "12.3%" and 5.0 becomes "5%".
            string percent = process.Percent.ToString("0.#", Culture) + "%";
            name.Text = process.Name;
            value.Text = percent;
            AutomationProperties.SetName(row, $"{process.Name}, {percent}");
        }
    }

    /// <summary>
    /// Runs at the end of every Update as well as on theme change and Loaded, using the cached
    /// state.
    /// </summary>
    private void ApplyDynamicBrushes()
    {
        // Recompute brush colors for the current theme; called on ActualThemeChanged / Loaded so the
        // chrome repaints when the user toggles dark/light.
        CpuState? state = _lastState;
        // Without usage the hero icon falls back to the neutral tone and the history line to the
        // cool tone.
        string heroIconKey = state is not null && state.HasUsage ? LoadBrushKey(Math.Clamp(state.Usage.Total, 0, 100)) : "JaltatecToneNeutralBrush";
        HeroIcon.Foreground = ResolveBrush(heroIconKey);

        string historyKey = state is not null && state.HasUsage ? LoadBrushKey(Math.Clamp(state.Usage.Total, 0, 100)) : "JaltatecToneCoolBrush";
        HistoryLine.Stroke = ResolveBrush(historyKey);

        foreach (CpuProcessorItem item in _processorItems)
        {
            // The percent is cast to int, so 89.9 truncates to 89 and stays warm rather than
            // critical.
            item.UpdateBrush(ResolveBrush(LoadBrushKey((int)item.Percent)));
        }
    }

    private static string LoadBrushKey(int percent) => percent switch
    {
        >= CriticalThresholdPercent => "JaltatecMeterCriticalBrush",
        >= WarmThresholdPercent => "JaltatecToneWarmBrush",
        _ => "JaltatecToneCoolBrush"
    };

    /// <summary>
    /// These label bands differ from the brush thresholds: 75% reads as high with a warm brush, and
    /// 86% reads as very high while still warm.
    /// </summary>
    private static string LoadLabel(int percent) => percent switch
    {
        < 25 => L.T("cpu.loadLow"),
        < 60 => L.T("cpu.loadModerate"),
        < 85 => L.T("cpu.loadHigh"),
        _ => L.T("cpu.loadVeryHigh")
    };

    private Brush ResolveBrush(string key)
    {
    // High contrast overrides the app theme; anything other than Light uses the Default theme
    // dictionary.
    string themeKey = AccessibilitySettings.HighContrast ? "HighContrast" : ActualTheme == ElementTheme.Light ? "Light" : "Default";
    if (FindThemed(Application.Current.Resources, themeKey, key) is Brush themed)
    {
        return themed;
    }

    // Lookup order is the themed entry, then a flat application resource with the same key, then
    // plain gray, so a missing key never leaves a null brush.
    return Application.Current.Resources.TryGetValue(key, out object? brush) && brush is Brush value ? value : new SolidColorBrush(Colors.Gray);
    }

    private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
    {
    // Searches depth first: this dictionary's theme entry first, then each merged dictionary in
    // order, returning the first match or null; a resource stored as null counts as not found.
    if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out object? themeDict) && themeDict is ResourceDictionary themed && themed.TryGetValue(key, out object? value))
    {
        return value;
    }

    foreach (ResourceDictionary merged in dictionary.MergedDictionaries)
    {
        object? found = FindThemed(merged, themeKey, key);
        if (found is not null)
        {
            return found;
        }
    }

    return null;
    }
}
