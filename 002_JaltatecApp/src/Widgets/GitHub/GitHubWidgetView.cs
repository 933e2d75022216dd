/*
 * Renders the GitHub source's entry and options in a bar item and a lazily created popover. The
 * bar repaints only when the entry or the options differ from the last painted pair. An open
 * popover is told to update on every Refresh and reads the source itself.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec.Core;
using Jaltatec.Core.GitHub;

namespace Jaltatec_App.Widgets.GitHub;

internal sealed class GitHubWidgetView(GitHubWidgetSource source) : IWidgetModuleView, IPopoverView
{
    private readonly GitHubWidgetSource _source = source;
    private readonly GitHubBarItem _barItem = new();
    private GitHubPopover? _popover;
    private GitHubEntry? _lastEntry;
    private GitHubOptions? _lastOptions;

    public string Id => "github";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new(_source);
    public double PopoverWidthDip => 400;

    public void ReleasePopover() => _popover = null;

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    public void Refresh(bool popoverOpen)
    {
        var entry = _source.Entry;
        var options = _source.Options;
        // The record's value equality and ValueEquals both skip repaints when a new but equal
        // entry or options object is published.
        if (entry != _lastEntry || !options.ValueEquals(_lastOptions))
        {
            _barItem.Update(entry, options);
            _lastEntry = entry;
            _lastOptions = options;
        }
        // No cache guards this call, so an open popover updates on every Refresh.
        if (popoverOpen) ((GitHubPopover)PopoverContent).Update();
    }
}
