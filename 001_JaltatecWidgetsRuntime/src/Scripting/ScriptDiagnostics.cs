using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// What the settings page shows about one script widget: its recent console lines (already
/// redacted and trimmed), the last error and whether it is suspended until Retry.
/// </summary>
public sealed record ScriptDiagnostics(IReadOnlyList<string> Logs, ScriptError? LastError, bool Suspended);
