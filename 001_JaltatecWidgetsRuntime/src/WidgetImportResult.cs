/*
 * Reports a widget import's status, identity, versions and errors; Succeeded is true only for
 * Installed or Replaced.
 */
using System.IO.Compression;

namespace Jaltatec.Widgets.Runtime;

public sealed record WidgetImportResult(
    WidgetImportStatus Status, string? Id, string? Name, string? Version,
    string? InstalledVersion, IReadOnlyList<string> Errors)
{
    public bool Succeeded => Status is WidgetImportStatus.Installed or WidgetImportStatus.Replaced;
}
