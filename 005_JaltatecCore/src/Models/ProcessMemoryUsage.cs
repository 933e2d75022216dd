namespace Jaltatec.Core.Models;

/// <summary>
/// A cross-platform process memory sample.
/// </summary>
public sealed record ProcessMemoryUsage(string Name, ulong WorkingSetBytes);
