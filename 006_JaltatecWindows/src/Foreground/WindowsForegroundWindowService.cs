using System.Diagnostics;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.Foreground;

/// <summary>
/// Observes the foreground window. <see cref="ForegroundChanged"/> is emitted from the event
/// hook and outside locks; consumers must marshal before touching UI.
/// </summary>
public sealed class WindowsForegroundWindowService : IForegroundWindowService, IDisposable
{
    /// <summary>Maximum number of executable paths whose version metadata is cached.</summary>
    private const int MaxDescriptionCacheEntries = 64;
    private const uint EventSystemForeground = 3;
    private const uint WinEventOutOfContext = 0;
    private readonly ILogger _logger;
    /// <summary>
    /// The delegate is held in a field so the GC keeps it alive while native code holds the
    /// callback pointer.
    /// </summary>
    private readonly User32.WinEventProc _eventCallback;
    private nint _hook;
    private bool _started;
    private nint _cachedHandle;
    private uint _cachedProcessId;
    private ActiveWindowInfo? _cachedInfo;
    private readonly object _cacheLock = new();
    private readonly HashSet<uint> _metadataFailuresLogged = [];
    private readonly Dictionary<string, string?> _descriptions = new(StringComparer.OrdinalIgnoreCase);

    public WindowsForegroundWindowService(ILogger logger)
    {
        _logger = logger;
        _eventCallback = OnWinEvent;
    }

    public event Action? ForegroundChanged;

    public void Start()
    {
        if (_started) return;
        // Min and max are both the foreground event. Process and thread 0 cover all processes and
        // threads, and out-of-context delivery runs the callback in this process.
        _hook = User32.SetWinEventHook(EventSystemForeground, EventSystemForeground,
            0, _eventCallback, 0, 0, WinEventOutOfContext);
        // Only a nonzero hook counts as started. After a failure _started stays false, so a later
        // Start retries.
        _started = _hook != 0;
        if (!_started)
        {
            _logger.Warning("SetWinEventHook failed; active app updates will use the fallback refresh timer.");
        }
        else
        {
            _logger.Information("Foreground window hook started.");
        }
        // Raised once at start even when the hook failed, so consumers read the current foreground
        // window right away.
        ForegroundChanged?.Invoke();
    }

    /// <returns>Foreground window handle; <see cref="nint.Zero"/> when none</returns>
    public nint GetCurrentHandle() => User32.GetForegroundWindow();

    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int objectId, int childId,
        uint threadId, uint eventTime)
    {
        // Fires on the installing thread's message pump.
        if (eventType != EventSystemForeground) return;
        try
        {
            // Subscriber exceptions are caught here so they do not propagate back into the native
            // callback.
            ForegroundChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Error("Foreground event processing failed.", ex);
        }
    }

    /// <summary>
    /// Resolves process info for a window. The expensive process lookup and description read are
    /// memoised on the window/process pair.
    /// </summary>
    /// <returns>The resolved window info, or <c>null</c> for a null/invisible/minimised window</returns>
    public ActiveWindowInfo? ReadWindow(nint hwnd)
    {
        // Never surface invisible/minimised windows.
        if (hwnd == nint.Zero || !User32.IsWindowVisible(hwnd) || User32.IsIconic(hwnd)) return null;

        // The PID is re-read on every call so a reused handle is not served stale data.
        _ = User32.GetWindowThreadProcessId(hwnd, out var processId);

        // Provider-owned single-entry cache: tick + foreground event can ask for the same window.
        lock (_cacheLock)
        {
            // A hit needs both handle and PID to match. For example, the same hwnd reused by a new
            // process with a different PID misses.
            if (_cachedInfo is not null && hwnd == _cachedHandle && processId == _cachedProcessId)
                return _cachedInfo;
        }

        // Inspection runs outside the lock, so two threads can inspect at once; the last write
        // into the cache wins.
        var info = InspectWindow(hwnd, processId);

        lock (_cacheLock)
        {
            _cachedHandle = hwnd;
            _cachedProcessId = processId;
            _cachedInfo = info;
        }
        return info;
    }

    /// <summary>Reads the process name, image path and friendly description for a window.</summary>
    private ActiveWindowInfo InspectWindow(nint hwnd, uint processId)
    {
        var processName = "Unknown";
        string? imagePath = null;
        string? description = null;
        try
        {
            if (processId != 0)
            {
                // If the process exits first, GetProcessById throws; the catch below keeps
                // processName as "Unknown".
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
                imagePath = Kernel32.TryGetProcessImagePath(processId);
                if (!string.IsNullOrWhiteSpace(imagePath))
                    description = GetCachedFileDescription(imagePath, processName, processId);
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not inspect foreground process {processId}: {ex.Message}");
        }

        // ProcessName has no extension, so one is added: "chrome" becomes "chrome.exe", and
        // "Unknown" becomes "Unknown.exe".
        var executableName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName
            : processName + ".exe";

        var friendlyName = FriendlyName(processName, description);

        return new ActiveWindowInfo(hwnd, executableName, friendlyName, imagePath);
    }

    /// <summary>
    /// Reads the executable's FileVersionInfo.FileDescription through the bounded per-path cache.
    /// A failure is logged once per PID so a malformed executable gets one debug line instead of
    /// one per poll.
    /// </summary>
    private string? GetCachedFileDescription(string executablePath, string processName, uint processId)
    {
        lock (_cacheLock)
        {
            // A cached null means an earlier read found no description or failed; it is not
            // retried until the cache is cleared.
            if (_descriptions.TryGetValue(executablePath, out var cached)) return cached;
        }

        string? description = null;
        try
        {
            description = FileVersionInfo.GetVersionInfo(executablePath).FileDescription;
        }
        catch (Exception ex)
        {
            bool first;
            lock (_cacheLock)
            {
                // The set is emptied once it exceeds 256 PIDs, after which a PID may be logged
                // again.
                if (_metadataFailuresLogged.Count > 256) _metadataFailuresLogged.Clear();
                first = _metadataFailuresLogged.Add(processId);
            }
            if (first) _logger.Debug($"Could not read metadata for {processName} (pid {processId}): {ex.Message}");
        }

        lock (_cacheLock)
        {
            // Bound: clear when full.
            if (_descriptions.Count >= MaxDescriptionCacheEntries)
                _descriptions.Clear();

            _descriptions[executablePath] = description;
        }

        return description;
    }

    /// <returns>Description when set; otherwise a per-process fallback display name</returns>
    private static string FriendlyName(string processName, string? description)
    {
        if (!string.IsNullOrWhiteSpace(description)) return description.Trim();

        // Matches the lowercased name without extension. Names not listed are returned unchanged.
        return processName.ToLowerInvariant() switch
        {
            "chrome" => "Google Chrome",
            "code" => "Visual Studio Code",
            "devenv" => "Microsoft Visual Studio",
            "explorer" => "File Explorer",
            "msedge" => "Microsoft Edge",
            "powershell" => "PowerShell",
            "taskmgr" => "Task Manager",
            "windowsterminal" => "Windows Terminal",
            _ => processName
        };
    }

    public void Dispose()
    {
        if (_hook != 0)
        {
            User32.UnhookWinEvent(_hook);
            _hook = 0;
        }
        // Resetting _started lets Start install a new hook after Dispose.
        _started = false;
        lock (_cacheLock)
        {
            _cachedHandle = 0;
            _cachedProcessId = 0;
            _cachedInfo = null;
        }
    }
}
