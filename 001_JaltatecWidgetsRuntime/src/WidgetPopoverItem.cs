using System.Collections.Generic;
using System.Text.Json;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// One entry declared by a <c>widget.popover()</c> list. <see cref="Type"/> selects the row
/// template; <see cref="Text"/>, <see cref="Label"/>/<see cref="Value"/> and
/// <see cref="Action"/> carry its fields; <see cref="Raw"/> keeps the source object for
/// template access to anything else.
/// </summary>
public sealed record WidgetPopoverItem(
    string Type,
    string Text,
    string Label,
    string Value,
    JsonElement Raw,
    string? Action = null)
{
    /// <summary><c>&lt;row&gt;</c> background tone: a semantic name or CSS colour, or null.</summary>
    public string? Tone { get; init; }

    /// <summary>Child buttons for a <c>&lt;buttons&gt;</c> group.</summary>
    public IReadOnlyList<WidgetPopoverItem> Buttons { get; init; } = [];

    /// <summary>Actions shown in the hover toolbar of the row they follow.</summary>
    public IReadOnlyList<WidgetPopoverItem> Actions { get; init; } = [];

    /// <summary>Tab definitions, each carrying its own list of row objects.</summary>
    public IReadOnlyList<WidgetPopoverTab> Tabs { get; init; } = [];

    /// <summary>Tab id that shows initially.</summary>
    public string? Selected { get; init; }

    /// <summary>Clear-event id rendered as a back button.</summary>
    public string? BackAction { get; init; }

    /// <summary>Icon chips shown with the row.</summary>
    public IReadOnlyList<WidgetPopoverChip> Chips { get; init; } = [];

    /// <summary>The tab headers as one string.</summary>
    public string? TabLabels { get; init; }
}

/// <summary>A tab bar's tab — a labelled, iconed row list.</summary>
public sealed record WidgetPopoverTab(
    string Id,
    string Title,
    string? Icon,
    IReadOnlyList<WidgetPopoverItem> Children);

/// <summary>One icon chip on a <c>&lt;sensors&gt;</c> row.</summary>
public sealed record WidgetPopoverChip(string Id, string Label, string? Icon);
