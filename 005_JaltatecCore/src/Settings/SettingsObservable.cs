using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jaltatec.Core.Settings;

/// <summary>Change notification for the settings view models.</summary>
public abstract class SettingsObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value equals the current one.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        NotifyPropertyChanged(propertyName);
        return true;
    }

    protected void NotifyPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>Debounces settings saves on the UI thread; Restart replaces any pending callback.</summary>
public interface ISettingsSaveTimer
{
    void Restart(TimeSpan delay, Action callback);

    void Stop();
}
