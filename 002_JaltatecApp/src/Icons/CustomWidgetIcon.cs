/*
 * Bundles a widget icon source, its manifest and package directory with an optional string
 * callback, Failed.
 */
using Jaltatec.Widgets.Abstractions;
using Jaltatec.Widgets.Runtime;
using Microsoft.UI.Xaml;

namespace Jaltatec_App.Icons;

public sealed record CustomWidgetIcon(
    WidgetIconSource Source,
    WidgetManifest Manifest,
    string PackageDirectory,
    Action<string>? Failed = null);
