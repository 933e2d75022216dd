/*
 * Bundles delegates for a widget's configuration: grant check, grant and revoke actions, an
 * unavailable message, and settings snapshots loaded, reset, or saved from string-keyed JSON
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;
namespace Jaltatec_App.Widgets.Declarative;
internal sealed record WidgetConfigurationActions(
    Func<bool> IsGranted,
    Func<string> UnavailableMessage,
    Action Grant,
    Action Revoke,
    Func<WidgetSettingsSnapshot> Load,
    Func<IReadOnlyDictionary<string, JsonElement>, WidgetSettingsSnapshot> Save,
    Func<WidgetSettingsSnapshot> Reset);
