/*
 * A change kind paired with the affected package, and event arguments carrying a batch of such
 * changes.
 */
namespace Jaltatec.Widgets.Runtime;

public sealed record WidgetPackageChange(WidgetPackageChangeKind Kind, WidgetPackage Package);

public sealed class WidgetPackagesChangedEventArgs(IReadOnlyList<WidgetPackageChange> changes) : EventArgs
{
	public IReadOnlyList<WidgetPackageChange> Changes { get; } = changes;
}
