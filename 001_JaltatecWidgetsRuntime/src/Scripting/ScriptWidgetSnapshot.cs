using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// A script widget's combined state plus the UI template its last result produced. The status is
/// always Ready because the combined object always exists; the script's own state travels inside
/// it under "script".
/// </summary>
public sealed record ScriptWidgetSnapshot : WidgetSnapshot
{
    public ScriptWidgetSnapshot(JsonElement combined, DateTimeOffset? sampledAt, string? errorCode, WidgetUiTemplate? ui)
        : base(WidgetStatus.Ready, combined, sampledAt, errorCode)
    {
        Ui = ui;
    }

    /// <summary>Null when the script is not a UI script or its last result carried no "ui".</summary>
    public WidgetUiTemplate? Ui { get; init; }
}
