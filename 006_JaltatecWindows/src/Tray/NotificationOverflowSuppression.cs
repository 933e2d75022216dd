/*
 * Makes a given process's notification overflow windows nearly invisible, and puts their layered
 * style back on dispose. All hook, window and dictionary work runs on one background thread that
 * runs a WPF dispatcher loop. The constructor starts that thread and installs a WinEvent hook on
 * it. It then handles windows that already exist, while later create and show events go through
 * the callback. Suppress records each changed window's original extended style so that Dispose can
 * put the layered bit back before it stops the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Windows.Tray;

internal sealed class NotificationOverflowSuppression : IDisposable
{
    /// <summary>
    /// Win32 values: EVENT_OBJECT_CREATE, DESTROY and SHOW, GWL_EXSTYLE, WS_EX_LAYERED and
    /// LWA_ALPHA. The alpha is 1 out of 255.
    /// </summary>
    private const uint ObjectCreate = 0x8000U;
    private const uint ObjectDestroy = 0x8001U;
    private const uint ObjectShow = 0x8002U;
    private const int ExtendedStyle = -20;
    private const int Layered = 0x80000;
    private const uint UseAlpha = 2U;
    private const byte InputPreservingAlpha = 1;

    private delegate void WinEventProc(nint hook, uint type, nint window, int objectId, int childId, uint thread, uint time);

    private static readonly string[] Classes =
    [
        "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland"
    ];

    private readonly uint _process;
    private readonly ILogger _logger;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Maps each suppressed window to its extended style before layering. Only the dispatcher
    /// thread uses it.
    /// </summary>
    private readonly Dictionary<nint, int> _styles = [];
    /// <summary>
    /// Holding the delegate in a field stops it from being garbage collected while native code
    /// still holds its pointer.
    /// </summary>
    private readonly WinEventProc _callback;

    private nint _hook;

    internal NotificationOverflowSuppression(uint process, ILogger logger)
    {
        _process = process;
        _logger = logger;
        _callback = OnWindowEvent;
        // The constructor blocks until the new thread reports its dispatcher.
        // RunContinuationsAsynchronously keeps that wait from running on the new thread.
        var ready = new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            ready.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "Jaltatec notification overflow events"
        }.Start();
        _dispatcher = ready.Task.GetAwaiter().GetResult();
        _dispatcher.Invoke(() =>
        {
            // With flags 0, the hook is out of context, so callbacks come through this thread's
            // message loop, which Dispatcher.Run pumps. The range 0x8000 to 0x8002 also includes
            // DESTROY, which the callback filters out.
            _hook = SetWinEventHook(ObjectCreate, ObjectShow, 0, _callback, _process, 0, 0);
            if (_hook is 0)
            {
                _logger.Debug($"Could not install notification overflow event hook: {Marshal.GetLastWin32Error()}.");
            }

            foreach (var window in FindWindows(_process))
            {
                Suppress(window);
            }
        });
    }

    [DllImport("user32.dll", EntryPoint = "SetWinEventHook", SetLastError = true)]
    private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc callback, uint process, uint thread, uint flags);

    [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string className, string? name);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong(nint window, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes", SetLastError = true)]
    private static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);

    /// <summary>
    /// Searches only top-level windows of the two classes. Passing the previous match as the after
    /// handle walks through every match, and a process id of 0 yields nothing.
    /// </summary>
    internal static IEnumerable<nint> FindWindows(uint process)
    {
        foreach (var className in Classes)
        {
            nint window = 0;
            while ((window = FindWindowEx(0, window, className, null)) != 0)
            {
                GetWindowThreadProcessId(window, out var windowProcess);
                if (process is not 0 && windowProcess == process)
                {
                    yield return window;
                }
            }
        }
    }

    /// <summary>
    /// Marshals to the dispatcher thread, so callers on any thread never touch the dictionary at
    /// the same time as the callback.
    /// </summary>
    internal bool TrySuppress(nint window)
        => _dispatcher.Invoke(() => Suppress(window));

    private void OnWindowEvent(nint hook, uint type, nint window, int objectId, int childId, uint thread, uint time)
    {
        try
        {
            // Keeps only events about the window itself (object and child id 0). Destroyed windows
            // need no change.
            if (window is 0 || objectId is not 0 || childId is not 0 || type == ObjectDestroy)
            {
                return;
            }

            // Class names longer than 63 characters are cut short and so never match.
            var name = new StringBuilder(64);
            GetClassName(window, name, name.Capacity);
            if (Classes.Contains(name.ToString(), StringComparer.Ordinal))
            {
                Suppress(window);
            }
        }
        catch (Exception exception)
        {
            _logger.Debug($"Notification overflow event handler failed: {exception}");
        }
    }

    private bool Suppress(nint window)
    {
        // A window seen again, for example on SHOW after CREATE, counts as done without being
        // changed twice.
        if (_styles.ContainsKey(window))
        {
            return true;
        }

        var style = GetWindowLong(window, ExtendedStyle);
        // A window that is already layered is left alone and reported as not suppressed.
        if ((style & Layered) is not 0)
        {
            return false;
        }

        // SetWindowLong returns the previous style, which can itself be 0. So the error is cleared
        // first, and only a zero return with a nonzero error counts as failure.
        Marshal.SetLastPInvokeError(0);
        if (SetWindowLong(window, ExtendedStyle, style | Layered) is 0 && Marshal.GetLastPInvokeError() is not 0)
        {
            _logger.Debug($"Could not layer the notification overflow: {Marshal.GetLastPInvokeError()}.");
            return false;
        }

        if (!SetLayeredWindowAttributes(window, 0, InputPreservingAlpha, UseAlpha))
        {
            var attributeError = Marshal.GetLastPInvokeError();
            // Puts the old style back so the window is not left layered without an alpha set.
            SetWindowLong(window, ExtendedStyle, style);
            _logger.Debug($"Could not make the notification overflow transparent: {attributeError}.");
            return false;
        }

        _styles.Add(window, style);
        _logger.Debug($"Notification overflow suppressed with WS_EX_LAYERED and alpha {InputPreservingAlpha}.");
        return true;
    }

    public void Dispose()
    {
        _dispatcher.Invoke(() =>
        {
            try
            {
                if (_hook is not 0)
                {
                    UnhookWinEvent(_hook);
                }

                foreach (var (window, style) in _styles)
                {
                    // Restores only windows that still belong to the process. A destroyed handle
                    // reports process 0.
                    GetWindowThreadProcessId(window, out var windowProcess);
                    if (windowProcess == _process)
                    {
                        // Replaces only the layered bit and keeps the other bits as they are now.
                        // For example, recorded 0x100 and current 0x80108 give 0x108.
                        var restored = (GetWindowLong(window, ExtendedStyle) & ~Layered) | (style & Layered);
                        if (SetWindowLong(window, ExtendedStyle, restored) is 0 && Marshal.GetLastPInvokeError() is not 0)
                        {
                            _logger.Debug("Could not restore the notification overflow style: " + new System.ComponentModel.Win32Exception().Message);
                        }
                    }
                }
            }
            finally
            {
                // Sits in finally so the dispatcher thread still stops if restoring throws.
                _dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }
        });
    }
}
