/*
 * Builds the GitHub widget's popover as a code-constructed element tree from the source's current
 * entry and options. Update compares both against the last values it saw and calls Rebuild only
 * when something changed. Rebuild clears the root panel and appends, top to bottom, the header, an
 * optional error banner, then either tabbed lists, a single list or a loading line, and finally
 * the footer. The tab view and its two content hosts are reused across rebuilds, so the selected
 * tab survives a refresh. Brushes are resolved from the theme dictionaries at build time, and row
 * and footer clicks either open a URL in the shell or call back into the source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Jaltatec.Core.GitHub;
using Jaltatec.Core.Localization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;

namespace Jaltatec_App.Widgets.GitHub;

/// <summary>
/// Popover content for the GitHub widget: a header with the scope and counts, an optional error banner
/// (with a way to settings for configuration errors), the pull request and issue lists (tabbed when both
/// are shown) and a footer with the refresh and settings buttons.
/// </summary>
internal sealed class GitHubPopover : UserControl
{
    /// <summary>
    /// Tab ids, also used to carry the selected tab from one rebuild to the next.
    /// </summary>
    private const string TabPrs = "prs";
    private const string TabIssues = "issues";
    /// <summary>
    /// Separator placed between the parts of the scope subtitle and of each row's meta line.
    /// </summary>
    private const string Dot = "·";

    private readonly GitHubWidgetSource _source;

    private readonly StackPanel _root = new()
    {
        Spacing = 12,
        Padding = new Thickness(2, 4, 2, 0),
    };

    /// <summary>
    /// Created once and only cleared of tabs on rebuild, so its SelectedTabId can still be read
    /// before the next set of tabs is added.
    /// </summary>
    private readonly PopoverTabView _tabs = new();
    /// <summary>
    /// The hosts also persist, and only their Content is swapped each rebuild. Stretch alignment
    /// lets the rows fill the full width.
    /// </summary>
    private readonly ContentControl _prsHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _issuesHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// Cache keys for Update. Setting _lastEntry to null forces the next Update to rebuild.
    /// </summary>
    private GitHubEntry? _lastEntry;
    private GitHubOptions? _lastOptions;
    /// <summary>
    /// Stays false until the first tabbed build, so the first selection defaults to pull requests
    /// instead of whatever an empty tab view reports.
    /// </summary>
    private bool _tabsInitialized;

    public GitHubPopover(GitHubWidgetSource source)
    {
        _source = source;
        Content = _root;

        // Brushes are read from the theme dictionaries, so the cached content must be rebuilt on a theme change.
        ActualThemeChanged += (FrameworkElement _, object _) =>
        {
            // Clearing the cached entry makes the equality check in Update fail, so the tree is
            // rebuilt with the new theme's brushes.
            _lastEntry = null;
            Update();
        };
    }

    public void Update()
    {
        var entry = _source.Entry;
        var options = _source.Options;
        // The entry is compared by reference and the options by value. A new entry instance always
        // rebuilds, while the same instance with equal options returns without touching the tree.
        if (entry == _lastEntry && options.ValueEquals(_lastOptions))
        {
            return;
        }

        _lastEntry = entry;
        _lastOptions = options;
        Rebuild(entry, options);
    }

    private void Rebuild(GitHubEntry entry, GitHubOptions options)
    {
        // Every element is recreated. The order of the Add calls below is the on-screen order.
        _root.Children.Clear();
        _root.Children.Add(BuildHeader(options, entry));

        // An empty message counts as no error. When an error and a snapshot are both present, the
        // banner sits above the lists.
        if (entry.ErrorMessage is { Length: > 0 } error)
        {
            _root.Children.Add(BuildErrorBanner(error, IsConfigurationError(entry.ErrorCode)));
        }

        if (entry.Snapshot is { } snapshot)
        {
            if (options.ContentFilter == GitHubContentFilter.All)
            {
                // The previous selection is captured before the tabs are cleared and re-added,
                // then restored. Any id other than the issues tab falls back to pull requests.
                var previous = _tabsInitialized ? _tabs.SelectedTabId : TabPrs;
                _tabs.ClearTabs();
                _prsHost.Content = BuildItemList(snapshot.PullRequests, L.T("github.emptyPrs"));
                _issuesHost.Content = BuildItemList(snapshot.Issues, L.T("github.emptyIssues"));
                _tabs.AddTab(TabPrs, L.F("github.tabPrsCount", snapshot.TotalPullRequests), _prsHost, "GitPullRequestIcon");
                _tabs.AddTab(TabIssues, L.F("github.tabIssuesCount", snapshot.TotalIssues), _issuesHost, "AlertCircleIcon");
                _tabs.SelectedTabId = previous == TabIssues ? TabIssues : TabPrs;
                _tabsInitialized = true;
                _root.Children.Add(_tabs);
            }
            else if (options.ContentFilter == GitHubContentFilter.Pr)
            {
                _root.Children.Add(Divider());
                _root.Children.Add(BuildItemList(snapshot.PullRequests, L.T("github.emptyPrs")));
            }
            else
            {
                _root.Children.Add(Divider());
                _root.Children.Add(BuildItemList(snapshot.Issues, L.T("github.emptyIssues")));
            }
        }
        else if (entry.ErrorMessage is null)
        {
            var loading = Text(L.T("github.loading"), style: "JaltatecPopoverLabel");
            loading.Margin = new Thickness(0, 8, 0, 8);
            _root.Children.Add(loading);
        }

        // The footer is always present, so refresh and settings stay reachable in every state.
        _root.Children.Add(BuildFooter(entry));
    }

    /// <summary>
    /// Lays out three columns: a fixed icon, a stretching title and scope stack, and a count badge
    /// on the right that appears only once a snapshot exists.
    /// </summary>
    private FrameworkElement BuildHeader(GitHubOptions options, GitHubEntry entry)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new HugeIcon
        {
            Icon = "GithubIcon",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("JaltatecTextPrimaryBrush"),
        };
        grid.Children.Add(glyph);

        var titleStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(Text(L.T("github.title"), weight: Microsoft.UI.Text.FontWeights.SemiBold, size: 14));
        titleStack.Children.Add(Text(ScopeSummary(options), style: "JaltatecPopoverLabel", size: 11.5));
        Grid.SetColumn(titleStack, 1);
        grid.Children.Add(titleStack);

        if (entry.Snapshot is { } snapshot)
        {
            // The badge follows the content filter: one total for Pr or Issue, and both totals for
            // All or any other value.
            var summary = options.ContentFilter switch
            {
                GitHubContentFilter.Pr => L.F("github.countPrsShort", snapshot.TotalPullRequests),
                GitHubContentFilter.Issue => L.F("github.countIssuesShort", snapshot.TotalIssues),
                _ => L.F("github.barSplit", snapshot.TotalPullRequests, snapshot.TotalIssues),
            };
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brush("JaltatecPopoverTileBackgroundBrush"),
                Child = Text(summary, weight: Microsoft.UI.Text.FontWeights.SemiBold, size: 11.5),
            };
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }

        return grid;
    }

    /// <summary>
    /// Warm-toned wrapped message. The polite live setting lets screen readers announce it when it
    /// appears.
    /// </summary>
    private FrameworkElement BuildErrorBanner(string message, bool showConfigureButton)
    {
        var stack = new StackPanel { Spacing = 8 };

        var text = Text(message, style: "JaltatecPopoverLabel");
        text.TextWrapping = TextWrapping.Wrap;
        text.Foreground = Brush("JaltatecToneWarmBrush");
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        stack.Children.Add(text);

        // Only configuration errors get the button, because only those are fixed on the options
        // page.
        if (showConfigureButton)
        {
            var button = new Button
            {
                Content = L.T("github.openSettingsAction"),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            button.Click += (_, _) => _source.RequestSettings();
            stack.Children.Add(button);
        }

        return stack;
    }

    /// <summary>
    /// An empty list becomes a centred message instead of a scroll viewer. Otherwise the rows are
    /// stacked in a viewer capped at 320 pixels that scrolls vertically only, so long titles wrap
    /// instead of scrolling sideways.
    /// </summary>
    private FrameworkElement BuildItemList(IReadOnlyList<GitHubItem> items, string emptyText)
    {
        if (items.Count == 0)
        {
            var empty = Text(emptyText, style: "JaltatecPopoverLabel");
            empty.Margin = new Thickness(0, 12, 0, 12);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            return empty;
        }

        var list = new StackPanel { Spacing = 2 };
        foreach (var item in items)
        {
            list.Children.Add(BuildItemRow(item));
        }

        return new ScrollViewer
        {
            MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
        };
    }

    /// <summary>
    /// Each item becomes a borderless, transparent button holding a three-column grid: the kind
    /// icon, title and meta text, and an external-link hint. Clicking it opens the item's page.
    /// </summary>
    private FrameworkElement BuildItemRow(GitHubItem item)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The draft icon applies only to pull requests. The colour check puts draft first, so any
        // draft item gets the secondary brush before the PR or issue tone is considered.
        var icon = item.IsPullRequest
            ? (item.IsDraft ? "GitPullRequestDraftIcon" : "GitPullRequestIcon")
            : "AlertCircleIcon";
        var iconBrush = item.IsDraft
            ? Brush("JaltatecTextSecondaryBrush")
            : item.IsPullRequest ? Brush("JaltatecToneCoolBrush") : Brush("JaltatecToneWarmBrush");

        var glyph = new HugeIcon
        {
            Icon = icon,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = iconBrush,
        };
        grid.Children.Add(glyph);

        var textStack = new StackPanel { Spacing = 2 };
        // The title wraps to at most two lines and then ends in an ellipsis.
        var title = new TextBlock
        {
            Text = item.Title,
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        textStack.Children.Add(title);

        // The meta line holds at most four parts: repository with number (or just the number),
        // author when present, relative update time, and the draft label. They are joined with the
        // dot separator.
        var meta = new System.Collections.Generic.List<string>(4);
        if (!string.IsNullOrWhiteSpace(item.RepositoryFullName))
        {
            meta.Add($"{item.RepositoryFullName} #{item.Number}");
        }
        else
        {
            meta.Add($"#{item.Number}");
        }
        if (!string.IsNullOrWhiteSpace(item.Author))
        {
            meta.Add(item.Author);
        }
        meta.Add(FormatRelativeTime(item.UpdatedAt));
        if (item.IsDraft)
        {
            meta.Add(L.T("github.draft"));
        }

        var subtext = Text(string.Join($" {Dot} ", meta), style: "JaltatecPopoverLabel", size: 11);
        textStack.Children.Add(subtext);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var trailing = new HugeIcon
        {
            Icon = "ExternalLinkIcon",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.55,
            Foreground = Brush("JaltatecTextSecondaryBrush"),
        };
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        var bar = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 7, 8, 7),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = grid,
        };
        // Screen readers get the title, repository and number, because the visible row content is
        // a grid with no single text.
        AutomationProperties.SetName(bar, $"{item.Title}, {item.RepositoryFullName} #{item.Number}");
        // The URL is checked in OpenExternalUrl before anything is launched.
        bar.Click += (_, _) => OpenExternalUrl(item.HtmlUrl);
        return bar;
    }

    private FrameworkElement BuildFooter(GitHubEntry entry)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Divider());

        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Loading takes precedence over a snapshot, so during a refresh the "refreshing" text
        // replaces the last fetch time. That time is shown in local time as 24-hour HH:mm.
        var statusText = entry switch
        {
            { IsLoading: true } => L.T("github.refreshing"),
            { Snapshot: { } snapshot } => L.F("github.updatedAt",
                snapshot.FetchedAt.ToLocalTime().ToString("HH:mm", Strings.Culture)),
            _ => L.T("github.notLoaded"),
        };
        grid.Children.Add(Text(statusText, style: "JaltatecPopoverLabel", size: 11));

        // The returned task is discarded. Disabling the button while loading stops a second
        // refresh from starting here mid-load.
        var refresh = IconButton("Refresh01Icon", L.T("common.refresh"), () => _ = _source.RefreshAsync());
        refresh.IsEnabled = !entry.IsLoading;
        Grid.SetColumn(refresh, 1);
        grid.Children.Add(refresh);

        // Settings stays enabled in every state, unlike refresh.
        var settings = IconButton("Settings01Icon", L.T("github.openSettings"), _source.RequestSettings);
        Grid.SetColumn(settings, 2);
        grid.Children.Add(settings);

        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// The buttons have no visible text, so the label serves as both the automation name and the
    /// tooltip.
    /// </summary>
    private static Button IconButton(string icon, string label, Action onClick)
    {
        var button = new Button
        {
            Content = new HugeIcon { Icon = icon, FontSize = 13 },
            Padding = new Thickness(6),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Personal scope shows the "all" label plus the personal filter, and any filter value that is
    /// not listed reads as involved. Repository scope shows the single repository name when there
    /// is exactly one, a count for two or more, or a no-repositories label for zero. The involved
    /// suffix is added only when at least one repository exists.
    /// </summary>
    private static string ScopeSummary(GitHubOptions options)
    {
        if (options.Scope == GitHubScope.Personal)
        {
            var filter = options.PersonalFilter switch
            {
                GitHubPersonalFilter.Authored => L.T("github.filterAuthored"),
                GitHubPersonalFilter.Assigned => L.T("github.filterAssigned"),
                GitHubPersonalFilter.ReviewRequested => L.T("github.filterReviewRequested"),
                _ => L.T("github.filterInvolved"),
            };
            return $"{L.T("github.scopeAllShort")} {Dot} {filter}";
        }

        var repos = options.Repositories.Count switch
        {
            0 => L.T("github.scopeNoRepos"),
            1 => options.Repositories[0],
            _ => L.F("github.scopeRepoCount", options.Repositories.Count),
        };
        return options.OnlyInvolvedInRepositories && options.Repositories.Count > 0
            ? $"{repos} {Dot} {L.T("github.filterInvolved")}"
            : repos;
    }

    /// <summary>
    /// Works in buckets by elapsed time: 45 seconds shows as now, 90 minutes has TotalHours 1.5 and
    /// shows 1 hour, and 3.5 days shows 3 days. A timestamp in the future gives a negative elapsed
    /// time and also shows as now. From 30 days on, a day-and-month date without a year is shown
    /// instead.
    /// </summary>
    private static string FormatRelativeTime(DateTimeOffset updatedAt)
    {
        var elapsed = DateTimeOffset.UtcNow - updatedAt;
        if (elapsed.TotalMinutes < 1)
        {
            return L.T("github.timeNow");
        }

        if (elapsed.TotalHours < 1)
        {
            return L.F("github.timeMinutes", Math.Max(1, (int)elapsed.TotalMinutes));
        }

        if (elapsed.TotalDays < 1)
        {
            return L.F("github.timeHours", (int)elapsed.TotalHours);
        }

        if (elapsed.TotalDays < 30)
        {
            return L.F("github.timeDays", (int)elapsed.TotalDays);
        }

        // A local date for anything that has been sitting for a while.
        return updatedAt.ToLocalTime().ToString("d MMM", Strings.Culture);
    }

    /// <summary>True for the error classes the options page fixes: missing/wrong token, no repositories or a malformed one.</summary>
    private static bool IsConfigurationError(string? code) =>
        code is "auth.required" or "auth.invalid" or "repos.empty" or "repo.invalid";

    /// <summary>
    /// Relative strings, other schemes and unparsable values return silently. Shell execute hands
    /// the URL to the system's default handler, and the returned process handle is disposed
    /// immediately because the popover doesn't track it.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        // Only ever hand the browser an absolute https URL.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // No handler or a policy block — the row just doesn't navigate.
        }
    }

    /// <summary>
    /// A one-pixel, full-width themed rule used above single lists and at the top of the footer.
    /// </summary>
    private Border Divider() => new()
    {
        Height = 1,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Background = Brush("JaltatecPopoverSubtleBorderBrush"),
    };

    /// <summary>
    /// Read fresh on every access, so each Brush call reflects the current system high-contrast
    /// state.
    /// </summary>
    private bool HighContrast => new AccessibilitySettings().HighContrast;

    /// <summary>
    /// Picks the theme dictionary key in priority order: HighContrast when the system is in high
    /// contrast, otherwise Light, and Default for the dark theme. It then falls back to a top-level
    /// resource with the same key, and finally to gray, so a missing key never leaves an element
    /// without a brush.
    /// </summary>
    private Brush Brush(string key)
    {
        string theme = HighContrast ? "HighContrast" : ActualTheme == ElementTheme.Light ? "Light" : "Default";
        if (FindThemed(Application.Current.Resources, theme, key) is Brush themed)
        {
            return themed;
        }

        return Application.Current.Resources.TryGetValue(key, out var resource) && resource is Brush brush
            ? brush
            : new SolidColorBrush(Colors.Gray);
    }

    /// <summary>
    /// Depth-first search: a dictionary's own theme group is checked before its merged
    /// dictionaries, and the first match found wins.
    /// </summary>
    private static object? FindThemed(ResourceDictionary dictionary, string themeKey, string key)
    {
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var group) &&
            group is ResourceDictionary themed && themed.TryGetValue(key, out var value))
        {
            return value;
        }

        foreach (var merged in dictionary.MergedDictionaries)
        {
            if (FindThemed(merged, themeKey, key) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Shared TextBlock factory: centred vertically, with an ellipsis on overflow, and with an
    /// optional application style.
    /// </summary>
    private static TextBlock Text(
        string text,
        string? style = null,
        double? size = null,
        Windows.UI.Text.FontWeight? weight = null)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (style is not null)
        {
            textBlock.Style = (Style)global::Microsoft.UI.Xaml.Application.Current.Resources[style]!;
        }
        // Size and weight are set after Style, so as local values they override whatever the style
        // sets.
        if (size is { } s)
        {
            textBlock.FontSize = s;
        }
        if (weight is { } w)
        {
            textBlock.FontWeight = w;
        }
        return textBlock;
    }
}
