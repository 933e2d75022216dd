using Jaltatec.Core.Models;

namespace Jaltatec.Core.Interfaces;

/// <summary>
/// Persists the user settings. Save may throw; callers report the failure.
/// </summary>
public interface ISettingsService
{
    void Save(JaltatecSettings settings);
}
