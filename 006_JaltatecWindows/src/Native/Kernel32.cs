using System.Runtime.InteropServices;
using System.Text;

namespace Jaltatec.Windows.Native;

/// <summary>
/// Process helpers over kernel32. They never throw: a failure reads as "no path" or as nothing
/// done.
/// </summary>
public static class Kernel32
{
    /// <summary>PROCESS_QUERY_LIMITED_INFORMATION: enough to read the image name of most processes, even elevated ones.</summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>Long-path limit for QueryFullProcessImageName.</summary>
    private const int MaxPath = 32_767;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);

    /// <summary>
    /// The full Win32 path of a process's executable, or null when the process is gone or
    /// cannot be opened.
    /// </summary>
    public static string? TryGetProcessImagePath(uint processId)
    {
        if (processId == 0)
        {
            return null;
        }

        nint process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
        {
            return null;
        }

        try
        {
            var buffer = new StringBuilder(MaxPath);
            uint size = MaxPath;
            if (!QueryFullProcessImageName(process, 0, buffer, ref size))
            {
                return null;
            }

            return size == 0 ? null : buffer.ToString(0, (int)size);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Hands pages the process no longer touches back to the OS, after the aggressive
    /// collections that release widget views. Passing -1 for both sizes empties the working set;
    /// pages still in use fault back in on demand.
    /// </summary>
    public static void TrimWorkingSet()
    {
        try
        {
            SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
        }
        catch
        {
            // Trimming is only a hint; a missing export or a refusal changes nothing.
        }
    }
}
