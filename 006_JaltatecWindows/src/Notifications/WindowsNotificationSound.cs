using System.Runtime.InteropServices;

namespace Jaltatec.Windows.Notifications;

/// <summary>Plays the sound the user's Windows sound scheme assigns to notifications.</summary>
public static class WindowsNotificationSound
{
    /// <summary>SND_ASYNC: returns at once while the sound plays.</summary>
    private const uint SndAsync = 0x0001;
    /// <summary>SND_NODEFAULT: a scheme with no notification sound stays silent instead of beeping.</summary>
    private const uint SndNoDefault = 0x0002;
    /// <summary>SND_ALIAS: the name is a system event alias from the sound scheme.</summary>
    private const uint SndAlias = 0x00010000;
    /// <summary>The registry alias of "Notification" in the Sound control panel.</summary>
    private const string NotificationAlias = "Notification.Default";

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PlaySound(string sound, nint module, uint flags);

    public static void Play()
    {
        try
        {
            PlaySound(NotificationAlias, 0, SndAlias | SndAsync | SndNoDefault);
        }
        catch (Exception)
        {
            // No audio stack (e.g. a server without the sound service) just means no sound.
        }
    }
}
