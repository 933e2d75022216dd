/*
 * Defines the result and error shapes of a script invocation, an exception that carries a stable
 * code, and a validator for a script's returned JSON. Validate reports failure by throwing
 * ScriptFailure with a code rather than returning false. It checks the object shape first, then
 * the optional "ui" and "data" members when UI is enabled, and finally the size and nesting depth
 * of the whole value.
 */
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

/// <summary>Structured failure code from a script runtime.</summary>
public sealed record ScriptError(string Code, string Message, string? Stack = null);

/// <summary>Resolved result of one invocation; Error is Code-bearing, not thrown.</summary>
public sealed record ScriptResult(
  bool Ok, JsonElement? Value, ScriptError? Error, string[] Logs, bool RequestUpdate = false);

/// <summary>A ScriptFailure carries its stable Code.</summary>
public sealed class ScriptFailure(string code, string? message = null, Exception? inner = null)
  : Exception(message ?? code, inner)
{
  public ScriptFailure(string code, Exception cause) : this(code, null, cause) { }
  public string Code { get; } = code;
}

/// <summary>Validation of the result envelope's shape, size and depth.</summary>
public static class ScriptResultJson
{
  public const int MaxBytes = 64 * 1024;
  // Scalars fit at every remaining depth; containers need remaining > 0.
  public const int MaxDepth = 16;

  public static void Validate(JsonElement value, bool uiEnabled)
  {
    if (value.ValueKind != JsonValueKind.Object)
      throw new ScriptFailure("script.invalid-result", "The script result must be a JSON object.");
    if (uiEnabled)
    {
      // "ui" sits one level inside the result object, so it gets MaxDepth - 1. With a limit of 16
      // it may nest 15 containers.
      if (value.TryGetProperty("ui", out var ui)
        && (System.Text.Encoding.UTF8.GetByteCount(ui.GetRawText()) > MaxBytes
          || !FitsDepth(ui, MaxDepth - 1)))
        throw new ScriptFailure("ui.invalid", "\"ui\" exceeds the result limits (64 KiB, depth 16).");
      if (value.TryGetProperty("data", out var data) && data.ValueKind != JsonValueKind.Object)
        throw new ScriptFailure("script.invalid-result", "\"data\" must be a JSON object.");
    }
    // The size is the UTF-8 byte count of the element's raw JSON text, not a count of characters.
    if (System.Text.Encoding.UTF8.GetByteCount(value.GetRawText()) > MaxBytes
      || !FitsDepth(value, MaxDepth))
      throw new ScriptFailure("script.result-too-large");
  }

  /// <summary>
  /// Each container uses one level. With remaining 2, {"a":[1]} passes, but {"a":[[1]]} fails
  /// because the inner array sees 0.
  /// </summary>
  static bool FitsDepth(JsonElement value, int remaining) => value.ValueKind switch
  {
    JsonValueKind.Object => remaining > 0 && value.EnumerateObject()
      .All(property => FitsDepth(property.Value, remaining - 1)),
    JsonValueKind.Array => remaining > 0 && value.EnumerateArray()
      .All(item => FitsDepth(item, remaining - 1)),
    _ => true,
  };
}
