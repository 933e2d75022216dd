/*
 * Settings row for one notification source, holding its enable and sound switches; a change to
 * either switch hands this item to the callback given at construction.
 */
namespace Jaltatec.Core.Settings;

public sealed class NotificationSourceItem : SettingsObservable
{
    private readonly Action<NotificationSourceItem> _changed;
    private bool _enabled;
    private bool _soundEnabled;

    internal NotificationSourceItem(
        string id,
        string name,
        bool enabled,
        bool soundEnabled,
        Action<NotificationSourceItem> changed)
    {
        Id = id;
        Name = name;
        _enabled = enabled;
        _soundEnabled = soundEnabled;
        _changed = changed;
    }

    public string Id { get; }

    public string Name { get; }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // The callback fires only when SetProperty reports a change. The constructor assigns
            // the fields directly, so the initial values never trigger it.
            if (SetProperty(ref _enabled, value))
            {
                _changed(this);
            }
        }
    }

    public bool SoundEnabled
    {
        get => _soundEnabled;
        set
        {
            if (SetProperty(ref _soundEnabled, value))
            {
                _changed(this);
            }
        }
    }
}
