namespace Jaltatec.Widgets.Abstractions;

/// <summary>
/// Name filtering and relative-specifier resolution for a script widget's own files.
/// </summary>
public static class ScriptModulePath
{
  static bool IsSegmentValid(string part)
    => part.Length > 0
      && !part.EndsWith('.')
      && !part.EndsWith(' ')
      && !part.Any(c => char.IsControl(c) || "<>:\"|?*".Contains(c))
      && !IsDeviceName(part);

  static bool IsDeviceName(string part)
  {
    // Only the part before the first dot counts, trailing spaces dropped, so "nul.txt.js" and
    // "COM1 .mjs" are device names too.
    var stem = part.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
    // COM and LPT match only with one trailing digit 1–9 or superscript ¹, ² or ³; "COM0" and
    // "COM10" pass.
    return stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
      || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
        || stem.StartsWith("LPT", StringComparison.Ordinal))
          && stem[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9');
  }

  public static bool IsScript(string path) =>
    Path.GetExtension(path).Equals(".js", StringComparison.OrdinalIgnoreCase)
    || Path.GetExtension(path).Equals(".mjs", StringComparison.OrdinalIgnoreCase);

  /// <summary>True when the whole relative path satisfies the bundle-file grammar.</summary>
  public static bool IsValid(string path)
    => IsScript(path) && path.Split('/', '\\').All(IsSegmentValid);

  /// <summary>
  /// Resolve a relative specifier from a bundle-relative parent ('/'-separated).
  /// Fails on escaping, missing extension, separator ambiguity or invalid names.
  /// </summary>
  public static bool TryResolve(string parent, string specifier, out string resolved)
  {
    resolved = "";
    if (!specifier.StartsWith("./", StringComparison.Ordinal)
      && !specifier.StartsWith("../", StringComparison.Ordinal)
      || specifier.Contains('\\')) return false;
    // Drops the parent's own file name: parent "lib/a.js" with "../b.js" gives ["lib"], then [],
    // then "b.js".
    var path = parent.Split('/').SkipLast(1).ToList();
    foreach (var segment in specifier.Split('/'))
      switch (segment)
      {
        case ".":
          break;
        // Must precede the bare ".." case; popping past the bundle root fails rather than escaping
        // it.
        case ".." when path.Count > 0:
          path.RemoveAt(path.Count - 1);
          break;
        case "..":
          return false;
        default:
          if (!IsSegmentValid(segment)) return false;
          path.Add(segment);
          break;
      }
    resolved = string.Join('/', path);
    return IsScript(resolved);
  }
}
