/*
 * Shows one GitHub entry as a bar button whose text is a pull-request or issue count and whose
 * tooltip describes that count or an error. Update reads the entry's snapshot and the options, and
 * FormatCount picks the number. BuildTooltip's text serves as both the tooltip and the accessible
 * name.
 */
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec.Core.GitHub;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Interop;

namespace Jaltatec_App.Widgets.GitHub;

public sealed partial class GitHubBarItem : UserControl
{
    public GitHubBarItem()
    {
        InitializeComponent();
    }

    internal Button Button => ItemButton;

    public void ApplyMetrics(double height, Thickness padding, double gap)
    {
        ItemButton.Height = height;
        ItemButton.Padding = padding;
        ItemContent.Spacing = gap;
    }

    internal void Update(GitHubEntry entry, GitHubOptions options)
    {
        var snap = entry.Snapshot;
        // IconOnly is checked before the snapshot, so the count stays hidden even when data
        // exists.
        if (options.BarDisplay == GitHubBarDisplay.IconOnly)
        {
            CountText.Visibility = Visibility.Collapsed;
            CountText.Text = string.Empty;
        }
        else if (snap is null)
        {
            // With no snapshot yet, a dash stands in for the count.
            CountText.Visibility = Visibility.Visible;
            CountText.Text = "—";
        }
        else
        {
            CountText.Visibility = Visibility.Visible;
            CountText.Text = FormatCount(snap, options);
        }

        var tooltip = BuildTooltip(entry, options);
        ToolTipService.SetToolTip(ItemButton, tooltip);
        // The automation name gets the tooltip text, so screen readers hear the same count or
        // error.
        AutomationProperties.SetName(ItemButton, tooltip);
    }

    private static string FormatCount(GitHubSnapshot snapshot, GitHubOptions options)
    {
        var pr = snapshot.TotalPullRequests;
        var issues = snapshot.TotalIssues;

        // Split applies only when both kinds are counted. With a single-kind filter, it falls
        // through to one plain number.
        if (options.BarDisplay == GitHubBarDisplay.Split && options.ContentFilter == GitHubContentFilter.All)
            return L.F("github.barSplit", pr, issues);

        // Any other filter value sums both: 3 pull requests and 4 issues show "7".
        var count = options.ContentFilter switch
        {
            GitHubContentFilter.OnlyPullRequests => pr,
            GitHubContentFilter.OnlyIssues => issues,
            _ => pr + issues,
        };
        return count.ToString();
    }

    private static string BuildTooltip(GitHubEntry entry, GitHubOptions options)
    {
        if (entry.Snapshot is { } snap)
        {
            return options.ContentFilter switch
            {
                GitHubContentFilter.OnlyPullRequests => L.F("github.tooltipPrs", snap.TotalPullRequests),
                GitHubContentFilter.OnlyIssues => L.F("github.tooltipIssues", snap.TotalIssues),
                _ => L.F("github.tooltipBoth", snap.TotalPullRequests, snap.TotalIssues),
            };
        }

        // With no snapshot, the tooltip is the title alone, or the title followed by the error
        // message when one is set.
        return string.IsNullOrEmpty(entry.ErrorMessage)
            ? L.T("github.title")
            : $"{L.T("github.title")} — {entry.ErrorMessage}";
    }

}
