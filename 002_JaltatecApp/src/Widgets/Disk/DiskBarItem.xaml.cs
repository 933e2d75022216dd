/*
 * A WinUI panel control that shows disk usage as text: used percent, free bytes, activity percent
 * or nothing (icon mode), optionally prefixed with drive letters. The host configures it with
 * SetOptions and feeds each new DiskState to Update. SetOptions also re-renders from the last
 * stored state. The text element is only touched when the computed text changes. The tooltip is
 * built on demand from the same stored state and options.
 */
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;
using System.Linq;

namespace Jaltatec_App.Widgets.Disk;

/// <summary>Panel-Placeholder fuer die Festplattenauslastung (ein Laufwerk oder alle zusammen).</summary>
public sealed partial class DiskBarItem : UserControl
{
    /// <summary>
    /// Built lazily through FormatTooltip; Update refreshes it only while it is open.
    /// </summary>
    private readonly LazyToolTip _lazyToolTip;

    private static CultureInfo Culture => Strings.Culture;

    // Anzeige-Optionen, vom Host via SetOptions gesetzt.
    private string _display = "percent";
    /// <summary>
    /// Source and drive letter are passed to ResolveBarVolume to choose which volume the bar shows.
    /// </summary>
    private string _source = "system";
    private string _driveLetter = string.Empty;
    private bool _showLetter;

    /// <summary>
    /// Kept so SetOptions and the tooltip can render without waiting for a new tick.
    /// </summary>
    private DiskState _state = DiskState.Empty;
    // Gecachte Bar-Darstellung: nur neu anzeigen,
    // wenn sich der Text tatsaechlich aendert — nicht bei jedem Tick.
    private string? _lastText;

    public DiskBarItem()
    {
        InitializeComponent();
        // Attached after InitializeComponent, because ItemButton is only assigned there.
        _lazyToolTip = LazyToolTip.Attach(ItemButton, FormatTooltip);
    }

    /// <summary>Der Button des Panel-Eintrags.</summary>
    public Microsoft.UI.Xaml.Controls.Primitives.ButtonBase Button => ItemButton;

    /// <summary>Setzt die Spalten-Optionen; triggert ggf. sofort ein Neu-Zeichnen mit letztem State.</summary>
    public void SetOptions(string display, string source, string driveLetter, bool showLetter = false)
    {
        // The drive letter is compared case-insensitively, so "c" versus "C" does not cause a
        // redraw.
        if (_display == display
            && _showLetter == showLetter
            && _source == source
            && string.Equals(_driveLetter, driveLetter, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _display = display;
        _source = source;
        _driveLetter = driveLetter;
        _showLetter = showLetter;
        // Before any Update call, this renders DiskState.Empty.
        Update(_state);
    }

    public void Update(DiskState state)
    {
        _state = state;

        DiskVolume? volume = state.ResolveBarVolume(_source, _driveLetter);

        string? text;
        // Activity mode ignores the resolved volume; if no activity data is present it shows "–%".
        if (_display == "activity")
        {
            text = state.Activity is { } activity
                ? $"{System.Math.Clamp(activity.ActivePercent, 0, 100)}%"
                : "–%";
        }
        else
        {
            // No volume, or icon mode, yields null, which collapses the text. UsedPercent is
            // clamped, so 105 shows "100%".
            text = volume is null || _display == "icon"
                ? null
                : _display == "free"
                    ? ByteFormatter.Format(volume.FreeBytes, Culture)
                    : $"{System.Math.Clamp(volume.UsedPercent, 0, 100)}%";
        }

        var letterLabel = _showLetter ? ResolveLetterLabel(state, volume) : null;
        if (!string.IsNullOrEmpty(letterLabel))
        {
            // For example, "C:" plus "42%" gives "C: 42%"; in icon mode only "C:" is shown.
            text = text is null ? letterLabel : letterLabel + " " + text;
        }

        if (_lastText != text)
        {
            _lastText = text;
            if (text is not null)
            {
                PercentText.Text = text;
                PercentText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            else
            {
                PercentText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        _lazyToolTip.RefreshIfOpen();
    }

    /// <summary>Laufwerksbuchstabe des angezeigten Volumes —
    /// im Aggregat-Modus die mit "+" verbundenen Buchstaben, ohne Buchstaben: null.</summary>
    private static string? ResolveLetterLabel(DiskState state, DiskVolume? volume)
    {
        if (volume is { Letter.Length: > 0 } single)
        {
            return single.Letter;
        }

        // In aggregate mode, trailing ':' and '\' are trimmed, so "C:\" and "D:" become "C+D:".
        var letters = state.Drives
            .Select(drive => drive.Letter?.TrimEnd(':', '\\'))
            .Where(letter => !string.IsNullOrEmpty(letter))
            .ToArray();
        return letters.Length > 0 ? string.Join("+", letters) + ":" : null;
    }

    private string FormatTooltip()
    {
        var volume = _state.ResolveBarVolume(_source, _driveLetter);
        if (volume is null)
        {
            return Localization.L.T("disk.name");
        }

        // A volume without a letter is treated as the aggregate and labelled with the drive count.
        var letter = string.IsNullOrEmpty(volume.Letter)
            ? Localization.L.F("disk.tooltipAll", _state.Drives.Count)
            : volume.Letter;
        return Localization.L.F(
            "disk.tooltip",
            letter,
            ByteFormatter.Format(volume.FreeBytes, Culture),
            ByteFormatter.Format(volume.TotalBytes, Culture));
    }
}
