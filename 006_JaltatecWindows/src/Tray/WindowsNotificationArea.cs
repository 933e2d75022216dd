using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Automation;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Services;
using Jaltatec.Windows.Native;
using Microsoft.Win32;

namespace Jaltatec.Windows.Tray;

/// <summary>
/// Reads the other applications' notification-area icons and drives them for the "system tray"
/// widget. Windows keeps one entry per icon under HKCU\Control Panel\NotifyIconSettings (path,
/// promotion, tooltip and a PNG snapshot); entries whose program is running are listed. Actions
/// are performed on the icon in Explorer's own tray through UI Automation; an icon hidden in the
/// overflow is reached by opening the overflow flyout while
/// <see cref="NotificationOverflowSuppression"/> keeps that flyout almost fully transparent.
/// </summary>
public sealed class WindowsNotificationArea : INotificationArea
{
    private const string SettingsKey = @"Control Panel\NotifyIconSettings";
    private const uint InputMouse = 0;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint MouseEventRightDown = 0x0008;
    private const uint MouseEventRightUp = 0x0010;
    private static readonly TimeSpan OverflowWait = TimeSpan.FromSeconds(1.5);
    /// <summary>How long an opened overflow may stay open (e.g. while its icon's menu is in use) before it is closed.</summary>
    private static readonly TimeSpan OverflowLinger = TimeSpan.FromSeconds(30);

    /// <summary>INPUT with its MOUSEINPUT member; the nested struct takes the union's pointer alignment.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string? windowName);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid folderId, uint flags, nint token, out nint path);

    private readonly ILogger _logger;
    private readonly string _iconDirectory;
    private readonly SemaphoreSlim _actGate = new(1, 1);
    private bool _missingLogged;

    public WindowsNotificationArea(ILogger logger)
    {
        _logger = logger;
        _iconDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jaltatec",
            "TrayIcons");
    }

    public Task<NotificationAreaSnapshot> ReadAsync(bool refreshImages = false) =>
        Task.Run(() => new NotificationAreaSnapshot(Read(refreshImages)));

    public Task<bool> ActAsync(NotificationAreaItem item, NotificationAreaAction action, NotificationMenuAnchor? anchor = null) =>
        Task.Run(async () =>
        {
            // One gesture at a time: two would fight over the overflow flyout and the cursor. A
            // gesture in the overflow holds the gate until the flyout has closed again.
            await _actGate.WaitAsync().ConfigureAwait(false);
            Task? cleanup = null;
            try
            {
                return Act(item, action, anchor, out cleanup);
            }
            catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException)
            {
                _logger.Debug($"Tray icon action {action} on \"{item.Name}\" failed: {exception.Message}");
                return false;
            }
            finally
            {
                if (cleanup is null)
                {
                    _actGate.Release();
                }
                else
                {
                    _ = cleanup.ContinueWith(_ => _actGate.Release(), TaskScheduler.Default);
                }
            }
        });

    private IReadOnlyList<NotificationAreaItem> Read(bool refreshImages)
    {
        using var root = Registry.CurrentUser.OpenSubKey(SettingsKey);
        if (root is null)
        {
            // Builds before Windows 11 keep no per-icon settings to read.
            if (!_missingLogged)
            {
                _missingLogged = true;
                _logger.Debug("The notification area has no icon settings to read on this Windows build.");
            }

            return [];
        }

        var running = RunningExecutables();
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var items = new List<NotificationAreaItem>();
        foreach (var registryId in root.GetSubKeyNames())
        {
            try
            {
                using var entry = root.OpenSubKey(registryId);
                if (entry?.GetValue("ExecutablePath") is not string rawPath || string.IsNullOrWhiteSpace(rawPath))
                {
                    continue;
                }

                var executablePath = ResolveKnownFolder(rawPath);
                // The settings outlive the programs; only icons of running programs are in the tray.
                if (!running.Contains(executablePath))
                {
                    continue;
                }

                bool? promoted = entry.GetValue("IsPromoted") is int flag ? flag != 0 : null;
                var name = entry.GetValue("InitialTooltip") as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = Path.GetFileNameWithoutExtension(executablePath);
                }

                items.Add(new NotificationAreaItem(
                    registryId,
                    name.Trim(),
                    SaveSnapshot(registryId, entry.GetValue("IconSnapshot") as byte[], refreshImages),
                    IsHidden: promoted != true,
                    IsSystem: executablePath.StartsWith(windowsDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
                    IsPromoted: promoted,
                    PreferenceKey: NotificationAreaItems.CreatePreferenceKey(executablePath, registryId)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // One unreadable entry leaves the others listed.
            }
        }

        // Taskbar icons first, then the overflow, each by name, so the order is stable between reads.
        return [.. items
            .OrderBy(static item => item.IsHidden)
            .ThenBy(static item => item.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Writes the icon snapshot as a PNG named after its content, so a changed icon gets a new
    /// path (and the item compares unequal) while an unchanged one is written once.
    /// </summary>
    private string? SaveSnapshot(string registryId, byte[]? png, bool refreshImages)
    {
        if (png is not { Length: > 0 })
        {
            return null;
        }

        var name = Convert.ToHexStringLower(SHA256.HashData([.. System.Text.Encoding.UTF8.GetBytes(registryId), .. png]));
        var path = Path.Combine(_iconDirectory, name + ".png");
        if (File.Exists(path) && !refreshImages)
        {
            return path;
        }

        if (!File.Exists(path))
        {
            Directory.CreateDirectory(_iconDirectory);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, png);
            File.Move(temporary, path, overwrite: true);
        }

        return path;
    }

    private static HashSet<string> RunningExecutables()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (Kernel32.TryGetProcessImagePath((uint)process.Id) is { } path)
                {
                    paths.Add(path);
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// Paths are stored with a known-folder GUID in place of the folder
    /// ("{6D809377-...}\App\app.exe"); the GUID is replaced by the folder's real location.
    /// </summary>
    private static string ResolveKnownFolder(string path)
    {
        if (!path.StartsWith('{'))
        {
            return path;
        }

        var end = path.IndexOf('}');
        if (end < 0 || !Guid.TryParse(path.AsSpan(0, end + 1), out var folderId))
        {
            return path;
        }

        if (SHGetKnownFolderPath(in folderId, 0, 0, out var buffer) != 0)
        {
            return path;
        }

        try
        {
            var folder = Marshal.PtrToStringUni(buffer) ?? string.Empty;
            return folder + path[(end + 1)..];
        }
        finally
        {
            Marshal.FreeCoTaskMem(buffer);
        }
    }

    private bool Act(NotificationAreaItem item, NotificationAreaAction action, NotificationMenuAnchor? anchor, out Task? cleanup)
    {
        cleanup = null;
        var taskbar = FindWindow("Shell_TrayWnd", null);
        if (taskbar == 0)
        {
            return false;
        }

        _ = User32.GetWindowThreadProcessId(taskbar, out var explorer);
        var taskbarElement = AutomationElement.FromHandle(taskbar);
        var icon = FindIcon(taskbarElement, item.Name);
        if (icon is not null)
        {
            return Perform(icon, action, anchor);
        }

        // Hidden icons only exist in the overflow flyout, which is opened for the gesture and kept
        // near-invisible while it is driven.
        var chevron = FindChevron(taskbarElement);
        if (chevron is null)
        {
            return false;
        }

        var suppression = new NotificationOverflowSuppression(explorer, _logger);
        try
        {
            if (!Click(chevron, NotificationAreaAction.Invoke))
            {
                suppression.Dispose();
                return false;
            }

            var deadline = Stopwatch.GetTimestamp() + (long)(OverflowWait.TotalSeconds * Stopwatch.Frequency);
            while (Stopwatch.GetTimestamp() < deadline)
            {
                foreach (var window in NotificationOverflowSuppression.FindWindows(explorer))
                {
                    suppression.TrySuppress(window);
                    icon = FindIcon(AutomationElement.FromHandle(window), item.Name);
                    if (icon is not null)
                    {
                        var performed = Perform(icon, action, anchor);
                        cleanup = Task.Run(() => CloseOverflow(suppression, explorer, chevron));
                        return performed;
                    }
                }

                Thread.Sleep(50);
            }
        }
        catch
        {
            cleanup = Task.Run(() => CloseOverflow(suppression, explorer, chevron));
            throw;
        }

        // The flyout opened without the icon; it is closed again rather than left open invisibly.
        cleanup = Task.Run(() => CloseOverflow(suppression, explorer, chevron));
        return false;
    }

    /// <summary>
    /// Keeps the flyout transparent until it has closed (the user may still be in the icon's menu),
    /// closing it after a while if it stays open, and only then restores its style.
    /// </summary>
    private void CloseOverflow(NotificationOverflowSuppression suppression, uint explorer, AutomationElement chevron)
    {
        try
        {
            var deadline = Stopwatch.GetTimestamp() + (long)(OverflowLinger.TotalSeconds * Stopwatch.Frequency);
            while (Stopwatch.GetTimestamp() < deadline
                && NotificationOverflowSuppression.FindWindows(explorer).Any(User32.IsWindowVisible))
            {
                Thread.Sleep(200);
            }

            if (NotificationOverflowSuppression.FindWindows(explorer).Any(User32.IsWindowVisible))
            {
                Click(chevron, NotificationAreaAction.Invoke);
                Thread.Sleep(300);
            }
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            _logger.Debug("Could not close the notification overflow: " + exception.Message);
        }
        finally
        {
            suppression.Dispose();
        }
    }

    /// <summary>The tray button whose name (the icon's tooltip) starts with the item's name.</summary>
    private static AutomationElement? FindIcon(AutomationElement root, string name)
    {
        var buttons = root.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
        foreach (AutomationElement button in buttons)
        {
            var buttonName = button.Current.Name;
            if (!string.IsNullOrEmpty(buttonName) && buttonName.StartsWith(name, StringComparison.CurrentCultureIgnoreCase))
            {
                return button;
            }
        }

        return null;
    }

    /// <summary>
    /// The "show hidden icons" button: the XAML taskbar's SystemTrayIcon element, or the classic
    /// taskbar's push button inside TrayNotifyWnd.
    /// </summary>
    private static AutomationElement? FindChevron(AutomationElement taskbar)
    {
        var xaml = taskbar.FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.AutomationIdProperty, "SystemTrayIcon"));
        if (xaml is not null)
        {
            return xaml;
        }

        var notify = taskbar.FindFirst(TreeScope.Children,
            new PropertyCondition(AutomationElement.ClassNameProperty, "TrayNotifyWnd"));
        return notify?.FindFirst(TreeScope.Children, new AndCondition(
            new PropertyCondition(AutomationElement.ClassNameProperty, "Button"),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)));
    }

    private bool Perform(AutomationElement icon, NotificationAreaAction action, NotificationMenuAnchor? anchor)
    {
        User32.GetCursorPos(out var before);
        try
        {
            return Click(icon, action);
        }
        finally
        {
            // The pointer goes back where the user had it, or to the anchor the menu belongs to.
            if (action == NotificationAreaAction.ContextMenu && anchor is not null)
            {
                SetCursorPos(anchor.X, anchor.Y);
            }
            else
            {
                SetCursorPos(before.X, before.Y);
            }
        }
    }

    /// <summary>
    /// A primary click uses the element's Invoke pattern when it has one; a double click and the
    /// context menu are real mouse input at the element's centre, which is what tray icons read.
    /// </summary>
    private static bool Click(AutomationElement element, NotificationAreaAction action)
    {
        if (action == NotificationAreaAction.Invoke
            && element.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
        {
            ((InvokePattern)pattern).Invoke();
            return true;
        }

        var bounds = element.Current.BoundingRectangle;
        if (bounds.IsEmpty)
        {
            return false;
        }

        var x = (int)(bounds.Left + bounds.Width / 2);
        var y = (int)(bounds.Top + bounds.Height / 2);
        if (!SetCursorPos(x, y))
        {
            return false;
        }

        var (down, up) = action == NotificationAreaAction.ContextMenu
            ? (MouseEventRightDown, MouseEventRightUp)
            : (MouseEventLeftDown, MouseEventLeftUp);
        var clicks = action == NotificationAreaAction.DoubleClick ? 2 : 1;
        var inputs = new Input[clicks * 2];
        for (var index = 0; index < clicks; index++)
        {
            inputs[index * 2] = new Input { Type = InputMouse, Mouse = new MouseInput { Flags = down } };
            inputs[index * 2 + 1] = new Input { Type = InputMouse, Mouse = new MouseInput { Flags = up } };
        }

        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
    }
}
