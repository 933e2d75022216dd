/*
 * Shows clipboard history entries from a ClipboardWidgetSource as a WinUI popover, with one kind
 * filter, a search box, pinned and recent sections, and pin, delete and copy actions on each row,
 * plus a separate privacy page chosen by a flag. Rebuild clears the root panel and draws either
 * the main view or the privacy page. Update compares a signature string of the source state and
 * rebuilds only when it differs. Search and filter changes redraw just the list, using the same
 * Visible ordering that Enter uses. Copying goes through CopyAndClose, which clears the search and
 * raises CloseRequested only after a successful copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Jaltatec.Core.ClipboardHistory;
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;

namespace Jaltatec_App.Widgets.ClipboardHistory;

/// <summary>The desktop-wide clipboard history opened from the bar. A type filter (one pill group),
/// search, a pinned section above the recency list, keyboard Enter to copy-and-close, and a
/// privacy page (capture pause, ignored apps).</summary>
internal sealed class ClipboardPopover : UserControl
{
    /// <summary>
    /// Texts longer than this many characters get a character count added to their meta line.
    /// </summary>
    private const int MetaChars = 60;
    /// <summary>
    /// Maximum length of a row tooltip, the ellipsis included.
    /// </summary>
    private const int TooltipChars = 600;
    /// <summary>
    /// Maximum length of the single-line preview, the ellipsis included.
    /// </summary>
    private const int PreviewChars = 140;

    private readonly ClipboardWidgetSource _source;
    private readonly StackPanel _root = new()
    {
        Spacing = 10,
        Padding = new Thickness(2, 4, 2, 0)
    };
    private readonly StackPanel _list = new() { Spacing = 2 };
    private readonly TextBox _search = new();
    private readonly StackPanel _filters = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private ScrollViewer? _filtersScroll;
    private ScrollViewer? _listScroll;
    /// <summary>
    /// Null means the "All" pill, so no kind filter is applied.
    /// </summary>
    private ClipKind? _filter;
    /// <summary>
    /// Chooses which page Rebuild draws. The lock button sets it and the privacy page's back action
    /// clears it.
    /// </summary>
    private bool _privacy;
    /// <summary>
    /// Signature recorded at the last Rebuild, compared by Update.
    /// </summary>
    private string _signature = string.Empty;

    public ClipboardPopover(ClipboardWidgetSource source)
    {
        _source = source;
        Content = _root;
        _search.PlaceholderText = Jaltatec_App.Localization.L.T("clipboard.search");
        // Only the list is redrawn, so the search box stays in the tree and keeps its focus and
        // caret while typing.
        _search.TextChanged += (_, _) => RenderList();
        _search.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Enter)
            {
                return;
            }
            // Enter copies the first (best) match and closes.
            var first = Visible().FirstOrDefault();
            if (first is null)
            {
                return;
            }
            // Handled is set only when there is something to copy, so Enter on an empty result is
            // left unhandled.
            args.Handled = true;
            _ = CopyAndClose(first);
        };
        // Brushes are resolved against ActualTheme when elements are built, so a theme change
        // needs a full rebuild.
        ActualThemeChanged += (_, _) => Rebuild();
        Loaded += (_, _) => _search.Focus(FocusState.Programmatic);
        Rebuild();
    }

    /// <summary>Raised when a copy-and-close action should dismiss the popover.</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Search text and filter are not part of the signature. They live in fields and survive a
    /// rebuild, so only source-state changes trigger one.
    /// </summary>
    public void Update()
    {
        if (Signature() != _signature)
        {
            Rebuild();
        }
    }

    /// <summary>
    /// Example: not paused, ignored apps a and b, entries 7 (pinned) and 8, hotkey available gives
    /// "False|a,b|7True,8False|True". Changes to an entry's text under the same id do not alter it.
    /// </summary>
    private string Signature()
    {
        var state = _source.State;
        return $"{state.Paused}|{string.Join(',', state.IgnoredApps)}|"
               + $"{string.Join(',', state.Entries.Select(entry => $"{entry.Id}{entry.Pinned}"))}|{_source.HotkeyAvailable}";
    }

    private Brush Brush(string key) => NativeBarItem.ResolveBrush(ActualTheme, key);

    private void Rebuild()
    {
        // Recorded before building so a following Update with unchanged state does nothing.
        _signature = Signature();
        _root.Children.Clear();

        // The privacy page replaces all main content, including the search box and list.
        if (_privacy)
        {
            BuildPrivacy();
            return;
        }

        var state = _source.State;
        var subtitle = state.Paused
            ? Jaltatec_App.Localization.L.T("clipboard.paused")
            : Jaltatec_App.Localization.L.F("clipboard.count", state.Entries.Count);
        // The hotkey suffix is skipped while paused and when the hotkey setting is the string
        // "none".
        if (!state.Paused && _source.Hotkey != "none")
        {
            subtitle += " · " + (_source.HotkeyAvailable
                ? HotkeyGesture.Display(_source.Hotkey)
                : Jaltatec_App.Localization.L.T("clipboard.hotkeyTaken"));
        }

        _root.Children.Add(PopoverKit.Header(
            ActualTheme,
            "ClipboardListIcon",
            Jaltatec_App.Localization.L.T("clipboard.title"),
            subtitle,
            null,
            null,
            PopoverKit.IconButton(
                state.Paused ? "PlayIcon" : "PauseIcon",
                state.Paused
                    ? Jaltatec_App.Localization.L.T("clipboard.resume")
                    : Jaltatec_App.Localization.L.T("clipboard.pause"),
                () => _source.SetPaused(!state.Paused), false, 14),
            PopoverKit.IconButton("LockIcon", Jaltatec_App.Localization.L.T("clipboard.privacy"),
                () => { _privacy = true; Rebuild(); }, false, 14)));
        if (state.Paused)
        {
            // The paused state is the exact condition worth flagging, not just showing in the header.
            var banner = NativeBarItem.Text(Jaltatec_App.Localization.L.T("clipboard.pausedBanner"), "JaltatecPopoverLabel", 11.5);
            banner.Foreground = Brush("JaltatecToneWarmBrush");
            banner.TextWrapping = TextWrapping.Wrap;
            _root.Children.Add(banner);
        }
        _root.Children.Add(_search);
        // Pills are regenerated before the strip is attached so their checked state matches the
        // current _filter.
        RenderFilters();
        // A single scrolling row.
        _filtersScroll ??= PopoverKit.HorizontalStrip(_filters);
        // Clamp the scroller, not its children: its parent measures it with infinite height.
        _listScroll ??= new ScrollViewer
        {
            MaxHeight = 400,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _list
        };
        _root.Children.Add(_filtersScroll);
        _root.Children.Add(_listScroll);
        RenderList();

        // The clear action appears only when at least one unpinned entry exists, because pinned
        // entries are not removed by it.
        if (state.Entries.Any(entry => !entry.Pinned))
        {
            _root.Children.Add(PopoverKit.ActionButton(
                Jaltatec_App.Localization.L.T("clipboard.clear"), _source.ClearUnpinned, false));
        }
    }

    /// <summary>
    /// Clicking a pill stores its kind, then redraws every pill so only the one matching _filter is
    /// checked, including a click on the pill that is already checked. Then it redraws the list.
    /// </summary>
    private void RenderFilters()
    {
        _filters.Children.Clear();
        // The first pill, with a null kind, is "All".
        var pills = new (ClipKind? Kind, string Label)[]
        {
            (null, Jaltatec_App.Localization.L.T("clipboard.filterAll")),
            (ClipKind.Text, Jaltatec_App.Localization.L.T("clipboard.filterText")),
            (ClipKind.Link, Jaltatec_App.Localization.L.T("clipboard.filterLinks")),
            (ClipKind.Image, Jaltatec_App.Localization.L.T("clipboard.filterImages")),
            (ClipKind.Code, Jaltatec_App.Localization.L.T("clipboard.filterCode")),
            (ClipKind.Color, Jaltatec_App.Localization.L.T("clipboard.filterColors"))
        };
        foreach (var (kind, label) in pills)
        {
            var pill = new ToggleButton
            {
                Content = label,
                IsChecked = _filter == kind,
                Padding = new Thickness(10, 3, 10, 4),
                Height = 26,
                FontSize = 12,
                CornerRadius = new CornerRadius(13)
            };
            pill.Click += (_, _) =>
            {
                _filter = kind;
                RenderFilters();
                RenderList();
            };
            _filters.Children.Add(pill);
        }
    }

    /// <summary>The entries matching the search and filter, pinned ones first.</summary>
    private IEnumerable<ClipEntry> Visible()
    {
        // Sorting on a bool descending puts pinned entries first. LINQ ordering is stable, so each
        // group keeps the order Filter returned.
        return ClipboardHistoryRules.Filter(_source.State.Entries, _search.Text, _filter).OrderByDescending(entry => entry.Pinned);
    }

    private void RenderList()
    {
        _list.Children.Clear();
        var visible = Visible().ToList();
        // An empty history and a search or filter with no matches get different empty states.
        if (visible.Count == 0)
        {
            _list.Children.Add(_source.State.Entries.Count == 0
                ? PopoverKit.Empty(ActualTheme, "ClipboardListIcon",
                    Jaltatec_App.Localization.L.T("clipboard.empty"), Jaltatec_App.Localization.L.T("clipboard.emptyHint"))
                : PopoverKit.Empty(ActualTheme, "Search01Icon",
                    Jaltatec_App.Localization.L.T("clipboard.noMatches"), Jaltatec_App.Localization.L.T("clipboard.noMatchesHint")));
            return;
        }

        // The "recent" header is added only when a pinned section precedes it.
        var pinned = visible.Where(entry => entry.Pinned).ToList();
        if (pinned.Count > 0)
        {
            _list.Children.Add(PopoverKit.Section(Jaltatec_App.Localization.L.T("clipboard.pinned")));
            foreach (var entry in pinned)
            {
                _list.Children.Add(BuildRow(entry));
            }
            _list.Children.Add(PopoverKit.Section(Jaltatec_App.Localization.L.T("clipboard.recent")));
        }
        // Keep the unpinned tail bounded.
        foreach (var entry in visible.Where(entry => !entry.Pinned).Take(100))
        {
            _list.Children.Add(BuildRow(entry));
        }
    }

    /// <summary>
    /// Three columns: the thumbnail and the actions size to content, and the text column takes the
    /// rest.
    /// </summary>
    private FrameworkElement BuildRow(ClipEntry entry)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(BuildThumb(entry));

        var content = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // Image entries show their pixel dimensions. Other kinds show their text flattened to one
        // line, with null treated as empty.
        var line = NativeBarItem.Text(
            entry.Kind == ClipKind.Image
                ? Jaltatec_App.Localization.L.F("clipboard.imageSize", entry.ImageWidth, entry.ImageHeight)
                : Flatten(entry.Text ?? string.Empty),
            null,
            12.5);
        if (entry.Kind == ClipKind.Code)
        {
            line.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        }
        content.Children.Add(line);
        var meta = RelativeTime(entry.CopiedAt);
        if (!string.IsNullOrEmpty(entry.SourceApp))
        {
            meta += " · " + entry.SourceApp;
        }
        // Example: a 250-character text copied five minutes ago from a named app gets time, app
        // and a count of 250. Texts of 60 characters or fewer show no count.
        if (entry.Text is { Length: > MetaChars })
        {
            meta += " · " + Jaltatec_App.Localization.L.F("clipboard.chars", entry.Text.Length);
        }
        content.Children.Add(NativeBarItem.Text(meta, "JaltatecPopoverLabel", 11));
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var pinButton = PopoverKit.IconButton(
            entry.Pinned ? "PinOffIcon" : "PinIcon",
            entry.Pinned
                ? Jaltatec_App.Localization.L.T("clipboard.unpin")
                : Jaltatec_App.Localization.L.T("clipboard.pin"),
            () => _source.TogglePin(entry.Id), true, 12);
        actions.Children.Add(pinButton);
        actions.Children.Add(PopoverKit.IconButton(
            "Delete02Icon", Jaltatec_App.Localization.L.T("clipboard.delete"), () => _source.Delete(entry.Id), true, 12));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // The returned Task is discarded. CopyAndClose catches copy failures itself.
        var row = PopoverKit.Row(grid, () => _ = CopyAndClose(entry));
        // Images get a copy hint. Text gets up to 600 characters of its raw content, line breaks
        // kept.
        ToolTipService.SetToolTip(row, entry.Kind == ClipKind.Image
            ? Jaltatec_App.Localization.L.T("clipboard.copyHint")
            : Truncate(entry.Text ?? string.Empty, TooltipChars));
        return row;
    }

    private FrameworkElement BuildThumb(ClipEntry entry)
    {
        var frame = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            Background = Brush("JaltatecPopoverTileBackgroundBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Decoding at 64 pixels wide, twice the 32-pixel frame, keeps the bitmap small.
        if (entry.Kind == ClipKind.Image && entry.Image is { } png)
        {
            var image = new BitmapImage { DecodePixelWidth = 64 };
            // Not awaited: the Image is shown at once and fills in when decoding finishes, or
            // stays on the tile background if it fails.
            _ = LoadImage(image, png);
            frame.Child = new Image { Source = image, Stretch = Stretch.UniformToFill };
        }
        else if (entry.Kind == ClipKind.Color && TryParseColor(entry.Text, out var swatch))
        {
            frame.Background = new SolidColorBrush(swatch);
            frame.BorderBrush = Brush("JaltatecPopoverSubtleBorderBrush");
            frame.BorderThickness = new Thickness(1);
        }
        else
        {
            // Links, code and unparsed colours get their own icons. Every other kind, text
            // included, gets the text icon.
            frame.Child = new HugeIcon
            {
                Icon = entry.Kind switch { ClipKind.Link => "Link01Icon", ClipKind.Code => "SourceCodeIcon", ClipKind.Color => "ColorsIcon", _ => "TextIcon" },
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush(entry.Kind == ClipKind.Link ? "JaltatecToneCoolBrush" : entry.Kind == ClipKind.Code ? "JaltatecToneVioletBrush" : "JaltatecTextSecondaryBrush")
            };
        }
        return frame;
    }

    /// <summary>Decodes a small in-memory PNG into the preview. Failure leaves the placeholder.</summary>
    private static async Task LoadImage(BitmapImage image, byte[] png)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(png.AsBuffer());
            // Writing leaves the stream position at the end. It is rewound so SetSourceAsync reads
            // the PNG from the start.
            stream.Seek(0);
            await image.SetSourceAsync(stream);
        }
        catch (Exception) { /* keep the placeholder */ }
    }

    /// <summary>
    /// On a failed copy it returns before clearing or closing, so the popover stays open with the
    /// search intact.
    /// </summary>
    private async Task CopyAndClose(ClipEntry entry)
    {
        try
        {
            await _source.CopyAsync(entry);
        }
        catch (Exception)
        {
            return;
        }
        // The search is cleared so the next opening starts with the full list.
        _search.Text = string.Empty;
        CloseRequested?.Invoke();
    }

    private void BuildPrivacy()
    {
        var state = _source.State;
        _root.Children.Add(PopoverKit.Header(ActualTheme, "LockIcon",
            Jaltatec_App.Localization.L.T("clipboard.privacy"),
            Jaltatec_App.Localization.L.T("clipboard.privacySubtitle"),
            () => { _privacy = false; Rebuild(); }, Jaltatec_App.Localization.L.T("clipboard.back")));

        var pause = new ToggleSwitch
        {
            Header = Jaltatec_App.Localization.L.T("clipboard.pauseCapture"),
            IsOn = state.Paused
        };
        // Writes straight to the source. The header button on the main page reads the new state at
        // its next rebuild.
        pause.Toggled += (_, _) => _source.SetPaused(pause.IsOn);
        _root.Children.Add(pause);
        var note = NativeBarItem.Text(Jaltatec_App.Localization.L.T("clipboard.privacyNote"), "JaltatecPopoverLabel", 11.5);
        note.TextWrapping = TextWrapping.Wrap;
        _root.Children.Add(note);

        _root.Children.Add(PopoverKit.Section(Jaltatec_App.Localization.L.T("clipboard.ignoredApps")));
        var ignoredHint = NativeBarItem.Text(Jaltatec_App.Localization.L.T("clipboard.ignoredAppsHint"), "JaltatecPopoverLabel", 11.5);
        ignoredHint.TextWrapping = TextWrapping.Wrap;
        _root.Children.Add(ignoredHint);
        // Running apps not yet ignored, as one-click shortcuts to the ignore list.
        var running = RunningApps().Where(app => !ClipboardHistoryRules.IsIgnored(state, app.Process)).ToList();
        if (running.Count > 0)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            foreach (var app in running)
            {
                var chip = new Button
                {
                    Content = "+ " + app.Display,
                    Padding = new Thickness(10, 3, 10, 4),
                    Height = 26,
                    FontSize = 12,
                    CornerRadius = new CornerRadius(13)
                };
                ToolTipService.SetToolTip(chip, app.Process + ".exe");
                // Adds the bare process name, the same form the tooltip shows before ".exe".
                chip.Click += (_, _) => _source.AddIgnoredApp(app.Process);
                chips.Children.Add(chip);
            }
            _root.Children.Add(PopoverKit.Section(Jaltatec_App.Localization.L.T("clipboard.openApps")));
            _root.Children.Add(PopoverKit.HorizontalStrip(chips));
        }

        var addBox = new TextBox { PlaceholderText = Jaltatec_App.Localization.L.T("clipboard.ignoredAppsPlaceholder") };
        addBox.KeyDown += (_, args) =>
        {
            // Whitespace-only input is ignored. The text is passed as typed, and the box is not
            // cleared here.
            if (args.Key == VirtualKey.Enter && !string.IsNullOrWhiteSpace(addBox.Text))
            {
                args.Handled = true;
                _source.AddIgnoredApp(addBox.Text);
            }
        };
        _root.Children.Add(addBox);
        foreach (var app in state.IgnoredApps)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // ".exe" is appended only for display. Removal passes the stored name unchanged.
            row.Children.Add(NativeBarItem.Text(app + ".exe", null, 12.5));
            var remove = PopoverKit.IconButton("Cancel01Icon",
                Jaltatec_App.Localization.L.T("clipboard.remove"), () => _source.RemoveIgnoredApp(app), true, 12);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            _root.Children.Add(PopoverKit.Row(row, null));
        }
    }

    /// <summary>The running apps with a titled main window, by process name and file description.
    /// Processes that cannot be read are skipped.</summary>
    private static IReadOnlyList<(string Process, string Display)> RunningApps()
    {
        // At most this many chips are offered.
        const int chipCap = 20; // Shows a generous slice of the apps the user has open right now.
        var apps = new List<(string Process, string Display)>();
        // The popover's own process is skipped.
        var self = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            // Each Process object is disposed after inspection, including skipped ones.
            using (process)
            {
                try
                {
                    // Only processes with a main window that has a non-blank title count as apps.
                    if (process.Id == self || process.MainWindowHandle == 0 || string.IsNullOrWhiteSpace(process.MainWindowTitle))
                    {
                        continue;
                    }
                    string? description = null;
                    try
                    {
                        // Reading the module can throw for some processes. The display name then
                        // falls back to the process name.
                        description = process.MainModule?.FileVersionInfo.FileDescription;
                    }
                    catch (Exception)
                    {
                        /* some processes refuse the module read */
                    }
                    apps.Add((process.ProcessName, string.IsNullOrWhiteSpace(description) ? process.ProcessName : description.Trim()));
                }
                catch (Exception)
                {
                    /* exited or access denied mid-enumeration */
                }
            }
        }
        // Duplicate process names, compared case-insensitively, keep their first entry. The result
        // is sorted by display name in the current culture and cut to 20.
        return apps.DistinctBy(app => app.Process, StringComparer.OrdinalIgnoreCase)
            .OrderBy(app => app.Display, StringComparer.CurrentCultureIgnoreCase).Take(chipCap).ToList();
    }

    /// <summary>All lines joined into a single-row preview, bounded for cheap rendering.</summary>
    private static string Flatten(string text)
    {
        // Splits on CR, LF and tab, drops empty pieces, trims each piece and joins with single
        // spaces. For example, "a\r\n  b\tc" becomes "a b c".
        var line = string.Join(' ', text.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim()));
        return Truncate(line, PreviewChars);
    }

    private static string Truncate(string text, int max)
    {
        // Keeps max minus one characters plus an ellipsis, so the result is exactly max long. For
        // example, 200 characters with max 140 become 139 plus "…".
        return text.Length <= max ? text : text[..(max - 1)] + "…";
    }

    /// <summary>Copy time rendered the way people read it: minutes, then hours, then a calendar date.</summary>
    private static string RelativeTime(DateTimeOffset when)
    {
        // A copy time in the future gives negative elapsed time and so reads as "just now".
        var elapsed = DateTimeOffset.Now - when;
        if (elapsed.TotalMinutes < 1)
        {
            return Jaltatec_App.Localization.L.T("clipboard.justNow");
        }
        if (elapsed.TotalHours < 1)
        {
            // Minutes and hours are truncated, not rounded. For example, 95 minutes is past the
            // hour check and shows as 1 hour.
            return Jaltatec_App.Localization.L.F("clipboard.minutesAgo", (int)elapsed.TotalMinutes);
        }
        return elapsed.TotalDays < 1
            ? Jaltatec_App.Localization.L.F("clipboard.hoursAgo", (int)elapsed.TotalHours)
            : when.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
    }

    /// <summary>Hex or rgb(a) copied text rendered as the swatch it names. Unparseable tokens fall
    /// back to the colour icon.</summary>
    private static bool TryParseColor(string? text, out Color color)
    {
        // Transparent is the value left in the out parameter whenever parsing fails.
        color = Microsoft.UI.Colors.Transparent;
        var token = text?.Trim();
        if (token is null)
        {
            return false;
        }
        if (token.StartsWith('#'))
        {
            // #RGB(A) short form and CSS #RRGGBBAA (alpha last) normalize to the ARGB the byte math reads.
            var hex = token[1..];
            // Short forms double each digit: "#f0a" becomes "ff00aa" and "#f0a8" becomes
            // "ff00aa88".
            if (hex.Length is 3 or 4)
            {
                hex = string.Concat(hex.Select(ch => $"{ch}{ch}"));
            }
            if (hex.Length == 6)
            {
                // Six digits get an opaque alpha in front.
                hex = "FF" + hex;
            }
            else if (hex.Length == 8)
            {
                // Eight digits move the trailing alpha to the front: "11223380" becomes
                // "80112233". Other lengths fail the length check below.
                hex = hex[6..] + hex[..6];
            }
            // The assignment compared with itself assigns the colour and yields true. The bytes
            // are then taken from the top down as alpha, red, green and blue.
            return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)
                ? (color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)) == color
                : false;
        }
        // CSS rgb()/rgba() in comma form (alpha as a 0-1 fraction, clamped).
        var parts = token[(token.IndexOf('(') + 1)..].TrimEnd(')').Split(',', StringSplitOptions.TrimEntries);
        // Each of the first three channels must be a whole number from 0 to 255, or parsing fails.
        if (parts.Length >= 3 && byte.TryParse(parts[0], out var red) && byte.TryParse(parts[1], out var green) && byte.TryParse(parts[2], out var blue))
        {
            // Alpha is scaled and clamped, then truncated by the cast: "0.5" gives 127, and values
            // above 1 give 255. A missing or unparseable fourth part leaves the colour opaque.
            var alpha = parts.Length > 3 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                ? (byte)Math.Clamp(a * 255, 0, 255) : (byte)255;
            color = Color.FromArgb(alpha, red, green, blue);
            return true;
        }
        return false;
    }
}
