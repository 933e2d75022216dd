using Jaltatec.Core.Models;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Interfaces;
using Xunit;

namespace Jaltatec.Tests.Core;

/// <summary>
/// Core keeps process-wide state (the widget catalog's packages), so these tests never run beside
/// another test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CoreCollection
{
    public const string Name = "Core";
}

/// <summary>The settings file as the view model sees it; Fail makes the next saves throw.</summary>
internal sealed class RecordingSettingsService : ISettingsService
{
    public List<JaltatecSettings> Saved { get; } = [];
    public bool Fail { get; set; }

    public void Save(JaltatecSettings settings)
    {
        if (Fail) throw new IOException("disk full");
        Saved.Add(settings);
    }
}

/// <summary>A save timer the test fires by hand.</summary>
internal sealed class ManualSaveTimer : ISettingsSaveTimer
{
    public Action? Pending { get; private set; }
    public void Restart(TimeSpan delay, Action callback) => Pending = callback;
    public void Stop() => Pending = null;
    public void Fire() => Pending?.Invoke();
}
