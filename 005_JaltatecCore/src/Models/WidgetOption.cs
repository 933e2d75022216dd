using System.Collections.Generic;

namespace Jaltatec.Core.Models;

/// <summary>Uma escolha de uma opção enum de um widget.</summary>
public sealed record WidgetOptionChoice(string Value, string Label);

/// <summary>Declara uma opção persistida de um widget (ver [#widget-options-resolution]).</summary>
public sealed record WidgetOptionDefinition(
    string Key,
    string Label,
    string Description,
    IReadOnlyList<WidgetOptionChoice> Choices,
    string? Default)
{
    /// <summary>Tipo da opção.</summary>
    public WidgetOptionKind Kind { get; init; }
}
