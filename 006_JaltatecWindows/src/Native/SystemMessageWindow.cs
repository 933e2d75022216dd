using System.Diagnostics;
using System.Runtime.InteropServices;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Native;

/// <summary>
/// A hidden message-only window that listens for clipboard updates and owns the app's global
/// hotkeys. It must be created, configured and disposed on a thread that pumps messages (the UI
/// thread): hotkeys and the clipboard listener belong to the window's thread, and both events are
/// raised there.
/// </summary>
public sealed class SystemMessageWindow : IDisposable
{
    private const uint WmHotkey = 0x0312;
    private const uint WmClipboardUpdate = 0x031D;
    /// <summary>HWND_MESSAGE: the parent of message-only windows, which are never shown or enumerated.</summary>
    private const nint HwndMessage = -3;
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint ModShift = 0x4;
    private const uint ModWin = 0x8;
    /// <summary>MOD_NOREPEAT: holding the chord down raises one press, not a stream of them.</summary>
    private const uint ModNoRepeat = 0x4000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClassEx
    {
        public uint CbSize;
        public uint Style;
        public nint LpfnWndProc;
        public int CbClsExtra;
        public int CbWndExtra;
        public nint HInstance;
        public nint HIcon;
        public nint HCursor;
        public nint HbrBackground;
        public string? LpszMenuName;
        public string LpszClassName;
        public nint HIconSm;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WindowClassEx windowClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterClass(string className, nint instance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardOwner();

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// The native class holds only a pointer to this delegate, so the field keeps it alive for the
    /// window's lifetime.
    /// </summary>
    private readonly User32.WindowProc _windowProc;
    private readonly string _className;
    private readonly nint _instance;
    /// <summary>Owner id to the hotkey it asked for, whether or not it is registered right now.</summary>
    private readonly Dictionary<string, (int Id, HotkeyGesture Gesture)> _hotkeys = new(StringComparer.Ordinal);
    private nint _hwnd;
    private int _nextHotkeyId = 1;
    private bool _listening;
    private bool _suspended;
    private bool _disposed;

    public SystemMessageWindow()
    {
        _windowProc = WindowProc;
        _instance = GetModuleHandle(null);
        // A per-instance class name lets each window own its procedure without sharing state.
        _className = "Jaltatec.SystemMessageWindow." + Guid.NewGuid().ToString("N");
        var windowClass = new WindowClassEx
        {
            CbSize = (uint)Marshal.SizeOf<WindowClassEx>(),
            LpfnWndProc = Marshal.GetFunctionPointerForDelegate(_windowProc),
            HInstance = _instance,
            LpszClassName = _className,
        };
        if (RegisterClassEx(ref windowClass) == 0)
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Could not register the message window class.");
        }

        _hwnd = CreateWindowEx(0, _className, "Jaltatec messages", 0, 0, 0, 0, 0, HwndMessage, 0, _instance, 0);
        if (_hwnd == 0)
        {
            var error = Marshal.GetLastWin32Error();
            UnregisterClass(_className, _instance);
            throw new System.ComponentModel.Win32Exception(error, "Could not create the message window.");
        }
    }

    /// <summary>Raised on the window's thread for every clipboard update while listening.</summary>
    public event Action? ClipboardChanged;

    /// <summary>Raised on the window's thread with the owner id whose hotkey was pressed.</summary>
    public event Action<string>? HotkeyPressed;

    /// <summary>
    /// Registers, replaces or (with null or "none") removes the owner's global hotkey. Returns
    /// false when the text is not a usable gesture or another application already holds it.
    /// </summary>
    public bool SetHotkey(string owner, string? gesture)
    {
        if (_disposed)
        {
            return false;
        }

        if (_hotkeys.Remove(owner, out var previous))
        {
            UnregisterHotKey(_hwnd, previous.Id);
        }

        if (gesture is null || string.Equals(gesture.Trim(), HotkeyGesture.None, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!HotkeyGesture.TryParse(gesture, out var parsed) || parsed.VirtualKey == 0)
        {
            return false;
        }

        var id = _nextHotkeyId++;
        if (!RegisterHotKey(_hwnd, id, Modifiers(parsed), parsed.VirtualKey))
        {
            return false;
        }

        // While a recorder is capturing keys the chord must not fire, so it is released again at
        // once; the successful registration still proves it is available.
        if (_suspended)
        {
            UnregisterHotKey(_hwnd, id);
        }

        _hotkeys[owner] = (id, parsed);
        return true;
    }

    public void SetClipboardListening(bool enabled)
    {
        if (_disposed || enabled == _listening)
        {
            return;
        }

        // The flag follows the call's result, so a failed add is retried on the next enable.
        _listening = enabled ? AddClipboardFormatListener(_hwnd) : !RemoveClipboardFormatListener(_hwnd);
    }

    /// <summary>
    /// Releases every hotkey while a hotkey recorder is capturing, so pressing an already bound
    /// chord records it instead of firing it, and registers them again afterwards.
    /// </summary>
    public void SuspendHotkeys(bool suspended)
    {
        if (_disposed || suspended == _suspended)
        {
            return;
        }

        _suspended = suspended;
        foreach (var (id, gesture) in _hotkeys.Values)
        {
            if (suspended)
            {
                UnregisterHotKey(_hwnd, id);
            }
            else
            {
                RegisterHotKey(_hwnd, id, Modifiers(gesture), gesture.VirtualKey);
            }
        }
    }

    /// <summary>
    /// The executable name of the process that owns the clipboard now, or an empty string when
    /// no window owns it or its process cannot be read.
    /// </summary>
    public static string ClipboardOwnerApp()
    {
        nint owner = GetClipboardOwner();
        if (owner == 0)
        {
            return string.Empty;
        }

        _ = User32.GetWindowThreadProcessId(owner, out var processId);
        var path = Kernel32.TryGetProcessImagePath(processId);
        return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path);
    }

    private static uint Modifiers(HotkeyGesture gesture) =>
        ModNoRepeat
        | (gesture.Control ? ModControl : 0)
        | (gesture.Alt ? ModAlt : 0)
        | (gesture.Shift ? ModShift : 0)
        | (gesture.Windows ? ModWin : 0);

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (message == WmClipboardUpdate)
            {
                ClipboardChanged?.Invoke();
                return 0;
            }

            if (message == WmHotkey)
            {
                // wParam carries the id given to RegisterHotKey.
                var id = (int)wParam;
                foreach (var (owner, hotkey) in _hotkeys)
                {
                    if (hotkey.Id == id)
                    {
                        HotkeyPressed?.Invoke(owner);
                        break;
                    }
                }

                return 0;
            }
        }
        catch (Exception)
        {
            // A subscriber exception must not unwind through the native window procedure.
        }

        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var (id, _) in _hotkeys.Values)
        {
            UnregisterHotKey(_hwnd, id);
        }

        _hotkeys.Clear();
        if (_listening)
        {
            RemoveClipboardFormatListener(_hwnd);
            _listening = false;
        }

        DestroyWindow(_hwnd);
        _hwnd = 0;
        UnregisterClass(_className, _instance);
    }
}
