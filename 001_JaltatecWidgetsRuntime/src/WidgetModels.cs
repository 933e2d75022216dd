namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// Member order sets the numeric values, so reordering changes any stored values.
/// </summary>
public enum WidgetImportStatus { Installed, Replaced, AlreadyInstalled, Invalid }
public enum WidgetIconSourceKind { PackageFile, DataUri, Remote }
public enum WidgetSettingType { Text, Number, Boolean, Choice }
public enum WidgetPackageChangeKind { Added, Updated, Removed, Invalid }
