/*
 * Groups a script's delegates: checking or setting a named secret, reading diagnostics, and
 * retrying.
 */
using System;
using Jaltatec.Widgets.Runtime.Scripting;
namespace Jaltatec_App.Widgets.Declarative;
internal sealed record WidgetScriptConfiguration(
    Func<string, bool> IsSecretDefined,
    Action<string, string> SetSecret,
    Func<ScriptDiagnostics> Diagnostics,
    Action Retry);
