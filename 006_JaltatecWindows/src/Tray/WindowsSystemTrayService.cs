using System.Runtime.InteropServices;
using Jaltatec.Core.Localization;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.Tray;

/// <summary>
/// Jaltatec's own notification-area icon. It lives on the owner bar window, whose messages are
/// handed in through <see cref="HandleWindowMessage"/>: a left click opens Settings and a right
/// click shows Settings / Restart / Exit. The icon is added again when Explorer restarts.
/// </summary>
public sealed class WindowsSystemTrayService : IDisposable
{
    /// <summary>
    /// WM_APP + 1. The shell sends icon events with it; 0x8002 is taken by the AppBar callback on
    /// the same window.
    /// </summary>
    private const uint CallbackMessage = 0x8001;
    private const uint IconId = 1;
    private const uint NimAdd = 0x0;
    private const uint NimDelete = 0x2;
    private const uint NimSetVersion = 0x4;
    private const uint NifMessage = 0x1;
    private const uint NifIcon = 0x2;
    private const uint NifTip = 0x4;
    private const uint NifShowTip = 0x80;
    private const uint NotifyIconVersion4 = 4;
    private const uint WmContextMenu = 0x007B;
    private const uint WmNull = 0x0000;
    /// <summary>NIN_SELECT and NIN_KEYSELECT: the icon was clicked or chosen with the keyboard.</summary>
    private const uint NinSelect = 0x0400;
    private const uint NinKeySelect = 0x0401;
    private const uint MfString = 0x0;
    private const uint MfSeparator = 0x800;
    private const uint TpmRightButton = 0x2;
    private const uint TpmReturnCmd = 0x100;
    private const uint TpmNoNotify = 0x80;
    private const int SmCxSmIcon = 49;
    private const int SmCySmIcon = 50;
    private const uint CommandSettings = 1;
    private const uint CommandRestart = 2;
    private const uint CommandExit = 3;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint CbSize;
        public nint HWnd;
        public uint UId;
        public uint UFlags;
        public uint UCallbackMessage;
        public nint HIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SzTip;
        public uint DwState;
        public uint DwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzInfo;
        public uint UVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string SzInfoTitle;
        public uint DwInfoFlags;
        public Guid GuidItem;
        public nint HBalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Explorer broadcasts this after it starts, so every tray icon must be added again.</summary>
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private nint _owner;
    private nint _icon;
    private bool _initialized;
    private bool _added;
    private bool _disposed;

    public event Action? SettingsRequested;

    public event Action? RestartRequested;

    public event Action? ExitRequested;

    /// <summary>Adds the icon on <paramref name="ownerHwnd"/>.</summary>
    public void Initialize(nint ownerHwnd)
    {
        if (_disposed)
        {
            return;
        }

        _initialized = true;
        if (_added && ownerHwnd == _owner)
        {
            return;
        }

        Remove();
        _owner = ownerHwnd;
        Add();
    }

    /// <summary>
    /// Moves the icon to another owner bar. Before <see cref="Initialize"/> only the owner is
    /// remembered, since the bars are reconciled before the tray is set up.
    /// </summary>
    public void Rebind(nint ownerHwnd)
    {
        if (_disposed || ownerHwnd == _owner)
        {
            return;
        }

        if (!_initialized)
        {
            _owner = ownerHwnd;
            return;
        }

        Remove();
        _owner = ownerHwnd;
        Add();
    }

    /// <summary>Receives every message of the owner window, on its thread.</summary>
    public void HandleWindowMessage(uint message, nint wParam, nint lParam)
    {
        if (_disposed || !_initialized)
        {
            return;
        }

        if (message == _taskbarCreated && _taskbarCreated != 0)
        {
            _added = false;
            Add();
            return;
        }

        if (message != CallbackMessage)
        {
            return;
        }

        // With NOTIFYICON_VERSION_4 the low word of lParam is the event and wParam the anchor point.
        var notification = (uint)(lParam.ToInt64() & 0xFFFF);
        switch (notification)
        {
            case NinSelect:
            case NinKeySelect:
                SettingsRequested?.Invoke();
                break;
            case WmContextMenu:
                var x = unchecked((short)(wParam.ToInt64() & 0xFFFF));
                var y = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
                ShowMenu(x, y);
                break;
        }
    }

    private void ShowMenu(int x, int y)
    {
        var menu = CreatePopupMenu();
        if (menu == 0)
        {
            return;
        }

        uint command;
        try
        {
            AppendMenu(menu, MfString, CommandSettings, Strings.Get("bar.settings"));
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString, CommandRestart, Strings.Get("settings.general.language.restart"));
            AppendMenu(menu, MfString, CommandExit, Strings.Get("bar.exit"));
            if (x == 0 && y == 0 && User32.GetCursorPos(out var cursor))
            {
                (x, y) = (cursor.X, cursor.Y);
            }

            // The owner must be foreground, or the menu would not close when the user clicks away.
            User32.SetForegroundWindow(_owner);
            command = TrackPopupMenuEx(menu, TpmRightButton | TpmReturnCmd | TpmNoNotify, x, y, _owner, 0);
            // Documented workaround: a posted message lets the menu's modal loop settle.
            User32.PostMessage(_owner, WmNull, 0, 0);
        }
        finally
        {
            DestroyMenu(menu);
        }

        switch (command)
        {
            case CommandSettings:
                SettingsRequested?.Invoke();
                break;
            case CommandRestart:
                RestartRequested?.Invoke();
                break;
            case CommandExit:
                ExitRequested?.Invoke();
                break;
        }
    }

    private void Add()
    {
        if (_owner == 0 || _added)
        {
            return;
        }

        var data = NewData();
        data.UFlags = NifMessage | NifIcon | NifTip | NifShowTip;
        data.UCallbackMessage = CallbackMessage;
        data.HIcon = GetIcon();
        data.SzTip = "Jaltatec";
        _added = ShellNotifyIcon(NimAdd, ref data);

        if (_added)
        {
            data.UVersion = NotifyIconVersion4;
            ShellNotifyIcon(NimSetVersion, ref data);
        }
    }

    private void Remove()
    {
        if (!_added || _owner == 0)
        {
            _added = false;
            return;
        }

        var data = NewData();
        ShellNotifyIcon(NimDelete, ref data);
        _added = false;
    }

    private NotifyIconData NewData() => new()
    {
        CbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
        HWnd = _owner,
        UId = IconId,
        SzTip = string.Empty,
        SzInfo = string.Empty,
        SzInfoTitle = string.Empty,
    };

    /// <summary>The app icon at the small-icon size, from Assets\AppIcon.ico.</summary>
    private nint GetIcon()
    {
        if (_icon == 0)
        {
            var assetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            _icon = User32.LoadImage(0, assetPath, User32.ImageIcon, GetSystemMetrics(SmCxSmIcon), GetSystemMetrics(SmCySmIcon), User32.LoadImageLoadFromFile);
        }

        return _icon;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Remove();
        _disposed = true;
        if (_icon != 0)
        {
            User32.DestroyIcon(_icon);
        }

        _icon = 0;
    }
}
