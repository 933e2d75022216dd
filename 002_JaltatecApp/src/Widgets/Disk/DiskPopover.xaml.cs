/*
 * Shows disk state in a popover: current read and write rates, an activity graph, a summary for
 * one chosen drive, a usage row for each drive, and a total row when there is more than one drive.
 * Update is the only public entry point. It refreshes activity first and then drives. Each part
 * remembers the last series it received and skips its work when the new one is equal by Equals.
 * Drive rows are pooled in _driveRows and reused, and each DriveRow also skips redrawing when its
 * volume and system flag have not changed.
 */
using System.Globalization;
using Jaltatec.Core.Models;
using Jaltatec.Core.Localization;
using Jaltatec_App.Localization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace Jaltatec_App.Widgets.Disk;

public sealed partial class DiskPopover : UserControl
{
    /// <summary>
    /// A drive's clamped used percent picks its meter fill: 95 or more uses the critical style, 90
    /// to 94 uses the warning style, and anything lower uses the normal style. For example, 92
    /// gives warning and 95 gives critical.
    /// </summary>
    private const int WarningThresholdPercent = 90;
    private const int CriticalThresholdPercent = 95;
    /// <summary>
    /// Passed to MetricGraph.Update with both the read series and the write series.
    /// </summary>
    private const int HistoryCapacity = 20;

    /// <summary>
    /// Read on every access, so formatting follows whatever culture Strings holds at the time of
    /// the call.
    /// </summary>
    private static CultureInfo Culture => Strings.Culture;

    /// <summary>
    /// Entry i here is always the row whose Root is DrivesPanel.Children[i]. The grow and shrink
    /// loops in UpdateDrives keep the two lists in step.
    /// </summary>
    private readonly List<DriveRow> _driveRows = [];
    private DriveRow? _totalRow;
    private MetricSeries<DiskActivity>? _lastHistory;
    /// <summary>
    /// Cached so ScaleText can be set on every call without scanning an unchanged history again.
    /// </summary>
    private ulong _lastPeak;
    private MetricSeries<DiskVolume>? _lastDrives;
    private string? _lastSystemDriveLetter;

    public DiskPopover()
    {
        InitializeComponent();
    }

    public void Update(DiskState state)
    {
        // Activity and drives are refreshed independently, and each one has its own change check.
        UpdateActivity(state);
        UpdateDrives(state.Drives, state.SystemDriveLetter);
    }

    private void UpdateActivity(DiskState state)
    {
        // A missing Activity shows dashes for both rates and reveals the status text instead of
        // keeping stale numbers.
        if (state.Activity is { } activity)
        {
            ReadText.Text = RateFormatter.Format(activity.ReadBytesPerSecond, Culture);
            WriteText.Text = RateFormatter.Format(activity.WriteBytesPerSecond, Culture);
            ActivityStatusText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ReadText.Text = "—";
            WriteText.Text = "—";
            ActivityStatusText.Visibility = Visibility.Visible;
        }

        // The peak and both graph lines are recomputed only when the history series differs from
        // the last one seen.
        if (!Equals(_lastHistory, state.History))
        {
            _lastHistory = state.History;
            // The peak covers reads and writes together, so both lines share one scale. For
            // samples (read 3, write 7) and (read 5, write 2), the peak is 7.
            var peak = 0UL;
            foreach (var sample in state.History)
            {
                peak = Math.Max(peak, Math.Max(sample.ReadBytesPerSecond, sample.WriteBytesPerSecond));
            }

            _lastPeak = peak;
            // Raising the maximum to at least 1 means the graph is never given a maximum of zero
            // when the history is empty or entirely idle.
            var maximum = Math.Max(1UL, peak);
            MetricGraph.Update(ActivityCanvas, ReadLine, state.History, HistoryCapacity,
                maximum, sample => sample.ReadBytesPerSecond);
            MetricGraph.Update(ActivityCanvas, WriteLine, state.History, HistoryCapacity,
                maximum, sample => sample.WriteBytesPerSecond);
        }

        // Runs on every call, using the cached peak. It shows a dash when there are no samples.
        ScaleText.Text = state.History.Count > 0 ? RateFormatter.Format(_lastPeak, Culture) : "—";
    }

    private void UpdateDrives(
        MetricSeries<DiskVolume> drives,
        string? systemDriveLetter)
    {
        // Nothing is redrawn when the drive series is equal and the system letter matches,
        // ignoring case.
        if (Equals(_lastDrives, drives) && string.Equals(_lastSystemDriveLetter, systemDriveLetter, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastDrives = drives;
        _lastSystemDriveLetter = systemDriveLetter;

        NoDrivesText.Visibility = drives.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateDriveHero(drives, systemDriveLetter);

        // Rows are added or removed only at the end. Existing rows keep their position and are
        // simply updated with new volumes.
        while (_driveRows.Count < drives.Count)
        {
            var row = CreateDriveRow();
            _driveRows.Add(row);
            DrivesPanel.Children.Add(row.Root);
        }

        while (_driveRows.Count > drives.Count)
        {
            var index = _driveRows.Count - 1;
            _driveRows.RemoveAt(index);
            DrivesPanel.Children.RemoveAt(index);
        }

        var titleStyle = (Style)Resources["DriveTitleStyle"];
        var systemTitleStyle = (Style)Resources["SystemDriveTitleStyle"];
        var fillStyle = (Style)Resources["DriveMeterFillStyle"];
        var warningFillStyle = (Style)Resources["DriveMeterWarningFillStyle"];
        var criticalFillStyle = (Style)Resources["DriveMeterCriticalFillStyle"];

        for (var index = 0; index < drives.Count; index++)
        {
            var volume = drives[index];
            var isSystem = string.Equals(
                volume.Letter, systemDriveLetter, StringComparison.OrdinalIgnoreCase);
            // The first row hides its divider, so dividers appear only between rows.
            _driveRows[index].Divider.Visibility = index == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            _driveRows[index].Update(
                volume, isSystem, isTotal: false,
                titleStyle, systemTitleStyle, fillStyle,
                warningFillStyle, criticalFillStyle);
        }

        // A total is built only for two or more drives. With one drive it would just repeat that
        // drive.
        var total = drives.Count > 1 ? DiskAggregation.Sum(drives) : null;

        if (total is not null)
        {
            // The total row is created once on first need and then kept. When no total is needed
            // it is hidden through TotalPanel rather than removed.
            if (_totalRow is null)
            {
                _totalRow = CreateDriveRow();
                TotalPanel.Children.Add(_totalRow.Root);
            }

            _totalRow.Update(
                total, isSystem: false, isTotal: true,
                titleStyle, systemTitleStyle, fillStyle,
                warningFillStyle, criticalFillStyle);

            TotalDivider.Visibility = Visibility.Visible;
            TotalPanel.Visibility = Visibility.Visible;
        }
        else
        {
            TotalDivider.Visibility = Visibility.Collapsed;
            TotalPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateDriveHero(
        MetricSeries<DiskVolume> drives,
        string? systemDriveLetter)
    {
        // The hero drive is the one ResolveBarVolume picks for the "system" choice. If it returns
        // null, the first drive is used. With no drives at all, the hero and its divider are
        // collapsed.
        var volume = DiskAggregation.ResolveBarVolume(
                         drives, systemDriveLetter, "system", null)
                     ?? (drives.Count > 0 ? drives[0] : null);

        var visibility = volume is null ? Visibility.Collapsed : Visibility.Visible;

        DriveHero.Visibility = visibility;
        HeroDivider.Visibility = visibility;

        if (volume is null)
        {
            return;
        }

        DriveUsageText.Text = FormatPercent(volume);
        DriveNameText.Text = DriveName(volume);
        DriveCapacityText.Text = FormatCapacity(volume);
        // Gives screen readers the drive name and the usage together, instead of a bare
        // percentage.
        AutomationProperties.SetName(
            DriveUsageText,
            L.F("disk.usage", DriveNameText.Text, DriveUsageText.Text));
    }

    /// <summary>
    /// A blank label gives just the letter, and a blank letter gives just the label. Otherwise both
    /// are joined with a space, so letter "D:" and label "Data" give "D: Data".
    /// </summary>
    private static string DriveName(DiskVolume volume)
    {
        return string.IsNullOrWhiteSpace(volume.Label)
            ? volume.Letter
            : string.IsNullOrWhiteSpace(volume.Letter)
                ? volume.Label
                : $"{volume.Letter} {volume.Label}";
    }

    private static string FormatPercent(DiskVolume volume)
    {
        // Out-of-range values are clamped before formatting: 120 becomes 100, and 87 becomes 0.87,
        // which P0 formats as a whole percent in the current culture.
        int clamped = Math.Clamp(volume.UsedPercent, 0, 100);
        return (clamped / 100.0).ToString("P0", Culture);
    }

    private static string FormatCapacity(DiskVolume volume)
    {
        return L.F(
            "disk.freeOfTotal",
            ByteFormatter.Format(volume.FreeBytes, Culture),
            ByteFormatter.Format(volume.TotalBytes, Culture));
    }

    /// <summary>
    /// Builds one reusable row. A root stack holds a divider and a bordered box. The box contains a
    /// title line with the title and a hidden system badge, the percent text, a two-column meter,
    /// and a capacity caption. The returned DriveRow keeps references to these parts so Update can
    /// change them in place.
    /// </summary>
    private DriveRow CreateDriveRow()
    {
        var title = new TextBlock
        {
            Style = (Style)Resources["DriveTitleStyle"]
        };

        var systemBadgeText = new TextBlock
        {
            Text = L.T("common.system"),
            Style = AppStyle("JaltatecSystemBadgeTextStyle")
        };

        var systemBadge = new Border
        {
            Style = AppStyle("JaltatecSystemBadgeStyle"),
            Visibility = Visibility.Collapsed,
            Child = systemBadgeText
        };

        var titleRow = new Grid
        {
            ColumnSpacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(systemBadge, 1);
        titleRow.Children.Add(title);
        titleRow.Children.Add(systemBadge);

        var percent = new TextBlock
        {
            Style = AppStyle("JaltatecPopoverValue"),
            FontWeight = FontWeights.SemiBold
        };

        var topRow = new Grid { ColumnSpacing = 8 };
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(percent, 1);
        topRow.Children.Add(titleRow);
        topRow.Children.Add(percent);

        // The meter starts empty, at 0 used and 100 free. The fill sits in column 0, so it always
        // covers exactly the share given to the used column.
        var usedColumn = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
        var freeColumn = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
        var fill = new Border { Style = (Style)Resources["DriveMeterFillStyle"] };
        var barTrack = new Grid { Style = (Style)Resources["DriveMeterTrackStyle"] };
        barTrack.ColumnDefinitions.Add(usedColumn);
        barTrack.ColumnDefinitions.Add(freeColumn);

        barTrack.Children.Add(fill);

        var detail = new TextBlock
        {
            Style = AppStyle("JaltatecPopoverCaption")
        };

        var box = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        box.Children.Add(topRow);
        box.Children.Add(barTrack);
        box.Children.Add(detail);

        var row = new Border
        {
            Style = AppStyle("JaltatecPopoverListRow"),
            MinHeight = 36,
            Padding = new Thickness(0, 2, 0, 2),
            Child = box
        };
        // Turns on the shared hover behaviour for this row through PopoverRowHover.
        PopoverRowHover.SetIsEnabled(row, true);

        var divider = new Border
        {
            Style = (Style)Resources["SectionDividerStyle"],
            Visibility = Visibility.Collapsed
        };
        var root = new StackPanel();
        root.Children.Add(divider);
        root.Children.Add(row);

        return new DriveRow(root, divider, title, systemBadge, percent, barTrack, fill, usedColumn, freeColumn, detail);
    }

    private static Style AppStyle(string key)
    {
        return (Style)Application.Current.Resources[key];
    }

    private sealed class DriveRow
    {
        private readonly TextBlock _title;
        private readonly Border _systemBadge;
        private readonly TextBlock _percent;
        private readonly Grid _barTrack;
        private readonly Border _barFill;
        private readonly ColumnDefinition _barUsed;
        private readonly ColumnDefinition _barFree;
        private readonly TextBlock _detail;

        private DiskVolume? _lastVolume;
        private bool? _lastIsSystem;
        /// <summary>
        /// -1 matches no real tier, so the first Update always applies a fill style.
        /// </summary>
        private int _lastFillTier = -1;

        public DriveRow(
            StackPanel root,
            Border divider,
            TextBlock title,
            Border systemBadge,
            TextBlock percent,
            Grid barTrack,
            Border barFill,
            ColumnDefinition barUsed,
            ColumnDefinition barFree,
            TextBlock detail)
        {
            _title = title;
            _systemBadge = systemBadge;
            _percent = percent;
            _barTrack = barTrack;
            _barFill = barFill;
            _barUsed = barUsed;
            _barFree = barFree;
            _detail = detail;

            Root = root;
            Divider = divider;
        }

        public StackPanel Root { get; }
        public Border Divider { get; }

        public void Update(
            DiskVolume volume,
            bool isSystem,
            bool isTotal,
            Style normalTitleStyle,
            Style systemTitleStyle,
            Style normalFillStyle,
            Style warningFillStyle,
            Style criticalFillStyle)
        {
            // The row is left alone when the volume is equal and the system flag is unchanged.
            // isTotal does not take part in this check.
            if (Equals(_lastVolume, volume) && _lastIsSystem == isSystem)
            {
                return;
            }

            _lastVolume = volume;
            _lastIsSystem = isSystem;

            var displayName = DriveName(volume);
            _title.Text = displayName;
            // The total row uses the system title style for emphasis, but only a real system drive
            // shows the badge.
            _title.Style = isSystem || isTotal ? systemTitleStyle : normalTitleStyle;
            ToolTipService.SetToolTip(_title, displayName);
            _systemBadge.Visibility = isSystem ? Visibility.Visible : Visibility.Collapsed;

            int clamped = Math.Clamp(volume.UsedPercent, 0, 100);
            _percent.Text = FormatPercent(volume);
            // The two star widths always add up to 100. At 73 percent, the columns are 73* and
            // 27*, so the fill spans 73 percent of the track.
            _barUsed.Width = new GridLength(clamped, GridUnitType.Star);
            _barFree.Width = new GridLength(100 - clamped, GridUnitType.Star);

            var fillTier = clamped switch
            {
                >= CriticalThresholdPercent => 2,
                >= WarningThresholdPercent => 1,
                _ => 0
            };

            // The fill style is reassigned only when the tier changes, not on every update.
            if (_lastFillTier != fillTier)
            {
                _lastFillTier = fillTier;
                _barFill.Style = fillTier switch
                {
                    2 => criticalFillStyle,
                    1 => warningFillStyle,
                    _ => normalFillStyle
                };
            }

            // The meter's accessible name prefers the plain letter and falls back to the display
            // name when the drive has no letter.
            var driveName = string.IsNullOrWhiteSpace(volume.Letter)
                ? displayName
                : volume.Letter;
            AutomationProperties.SetName(
                _barTrack,
                L.F("disk.usage", driveName, _percent.Text));

            _detail.Text = FormatCapacity(volume);
        }
    }

}
