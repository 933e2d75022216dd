/*
 * Describes one widget directory: its parsed manifest, or null, and load errors. It counts as
 * valid only with a manifest and no errors.
 */
namespace Jaltatec.Widgets.Runtime;

public sealed record WidgetPackage(
	string Id,
	string DirectoryPath,
	DeclarativeWidgetManifest? Manifest,
	IReadOnlyList<string> Errors,
	DateTimeOffset LastWriteUtc)
{
	public bool IsValid => Manifest is not null && Errors.Count == 0;
	public string ManifestPath => Path.Combine(DirectoryPath, "widget.json");
	public IReadOnlyDictionary<string, string>? ScriptFiles { get; init; }
}
