using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

/// <summary>A bundle ready for the host.</summary>
public sealed record ScriptLoad(
  string WidgetId, string Entry, IReadOnlyDictionary<string, string> Files, object Manifest,
  bool Ui = false, bool FullTrust = false);

/// <summary>One invocation request for a script widget.</summary>
public sealed record ScriptInvocation(
  string Kind, object Input, string? Name = null, JsonElement? Payload = null);
