/*
 * Starts a script worker executable on Windows as a suspended process inside an AppContainer and a
 * job object, then resumes it and returns its redirected standard streams. Start obtains the
 * container SID, passes it to ScriptExecutableStage.Prepare to get the path to launch, and calls
 * StartSuspended, freeing the SID afterwards. StartSuspended creates three anonymous pipes and a
 * process-thread attribute list, sets job limits, and launches the process with a small
 * environment block. It assigns the process to the job before resuming its thread, so the job's
 * limits are in place before the process runs any code. The returned instance owns the job handle,
 * the process handle and the three parent-side streams until Dispose.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Jaltatec.Widgets.Abstractions;
using Microsoft.Win32.SafeHandles;

namespace Jaltatec.Widgets.Runtime.Scripting;

internal sealed class WindowsScriptProcess : IScriptProcess
{
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly Stream _errors;
    /// <summary>
    /// Owned job handle; closing it is the only action Kill takes.
    /// </summary>
    private readonly SafeFileHandle _job;
    /// <summary>
    /// Used only by WaitForExit and closed in Dispose.
    /// </summary>
    private readonly SafeFileHandle _process;
    /// <summary>
    /// Fixed profile name, so every start reuses the same container identity.
    /// </summary>
    private const string AppContainerName = "Jaltatec.WidgetHost";
    private static readonly nint HandleList = 2 * 0x00010000 + 2;
    private static readonly nint SecurityCapabilitiesAttribute = 9 + 0x00020000;
    /// <summary>
    /// Passed as the mask to SetHandleInformation with flags 0, which clears the inherit bit on the
    /// parent ends of the pipes.
    /// </summary>
    private const uint InheritHandle = 1;
    /// <summary>
    /// Goes into the startup info flags so the Input, Output and Error handles are used; the other
    /// four constants are OR-ed into the CreateProcess flags.
    /// </summary>
    private const uint StartUseStdHandles = 0x100;
    private const uint CreateSuspended = 0x00000004;
    private const uint ExtendedStartupInfo = 0x00080000;
    private const uint UnicodeEnvironment = 0x00000400;
    private const uint NoWindow = 0x08000000;
    [DllImport("userenv", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int CreateAppContainerProfile(string name, string displayName, string description, nint capabilities, uint count, out nint sid);
    [DllImport("userenv", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int DeriveAppContainerSidFromAppContainerName(string name, out nint sid);
    [DllImport("advapi32")] private static extern nint FreeSid(nint sid);
    [DllImport("kernel32", SetLastError = true)] private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes security, uint size);
    [DllImport("kernel32", SetLastError = true)] private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);
    [DllImport("kernel32", SetLastError = true)] private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nuint size);
    [DllImport("kernel32", SetLastError = true)] private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nuint size, nint previous, nint returnSize);
    [DllImport("kernel32")] private static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateProcess(string applicationName, StringBuilder commandLine, nint processSecurity, nint threadSecurity, bool inherit, uint flags, nint environment, string? directory, ref StartupInfoEx startup, out ProcessInfo process);
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateJobObject(nint security, string? name);
    /// <summary>
    /// SetInformationJobObject is bound twice, each with its own ref struct type, so each limit
    /// struct marshals with its own layout.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "SetInformationJobObject", SetLastError = true)] private static extern bool SetJobLimits(SafeFileHandle job, int infoClass, ref ExtendedLimits limits, int size);
    [DllImport("kernel32", EntryPoint = "SetInformationJobObject", SetLastError = true)] private static extern bool SetJobCpu(SafeFileHandle job, int infoClass, ref CpuLimits limits, int size);
    [DllImport("kernel32", SetLastError = true)] private static extern bool AssignProcessToJobObject(SafeFileHandle job, SafeFileHandle process);
    [DllImport("kernel32", SetLastError = true)] private static extern uint ResumeThread(SafeFileHandle thread);
    [DllImport("kernel32")] private static extern bool TerminateProcess(SafeFileHandle process, uint code);
    [DllImport("kernel32")] private static extern uint WaitForSingleObject(SafeFileHandle process, uint milliseconds);
    /// <summary>
    /// Takes ownership of all five arguments; Dispose releases them.
    /// </summary>
    public WindowsScriptProcess(Stream input, Stream output, Stream errors, SafeFileHandle job, SafeFileHandle process) { _input = input; _output = output; _errors = errors; _job = job; _process = process; }
    public Stream Input => _input;
    public Stream Output => _output;
    public Stream Errors => _errors;
    internal static bool DebugBypassEnabled => false;

    /// <summary>
    /// Every failure of the listed exception types surfaces as ScriptFailure
    /// "script.isolation-unavailable"; other exception types propagate unchanged.
    /// </summary>
    public static IScriptProcess Start(string executable)
    {
        if (!OperatingSystem.IsWindows()) throw new ScriptFailure("script.isolation-unavailable");
        nint sid = 0;
        try
        {
            if (!DebugBypassEnabled)
            {
                // Creating the profile fails with the HRESULT checked below when it already exists
                // from an earlier start.
                var result = CreateAppContainerProfile(AppContainerName, "Jaltatec Widget Host", "Jaltatec JavaScript worker", 0, 0, out sid);
                // In that case the SID is derived from the name, so repeated starts still succeed.
                if (result == unchecked((int) 0x800700B7)) result = DeriveAppContainerSidFromAppContainerName(AppContainerName, out sid);
                // Throws only for a failing HRESULT, and the resulting COMException is wrapped by
                // the filter below.
                Marshal.ThrowExceptionForHR(result);
                executable = ScriptExecutableStage.Prepare(executable, sid);
            }
            // Receives a zero SID only when the branch above is skipped; then no
            // security-capabilities attribute is added.
            return StartSuspended(executable, sid);
        }
        catch (Exception ex) when (ex is Win32Exception or COMException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { throw new ScriptFailure("script.isolation-unavailable", "Não foi possível iniciar o worker isolado.", ex); }
        finally { if (sid != 0) FreeSid(sid); }
    }

    /// <summary>
    /// On any failure after the job is created, the process (if created) is terminated and both
    /// handles are closed before rethrowing.
    /// </summary>
    private static IScriptProcess StartSuspended(string executable, nint sid)
    {
        // The using declarations close the child ends once the method returns, so the parent keeps
        // only its own ends; TakeParent stops the parent ends from being closed with them.
        using var input = new Pipe(true); using var output = new Pipe(false); using var errors = new Pipe(false);
        // The attribute count must equal the number of Add calls below: one for the handle list,
        // plus one when a SID is present.
        using var attributes = new ProcessAttributes(sid == 0 ? 1 : 2);
        // Limits inheritance to exactly these three child pipe ends, even though CreateProcess is
        // called with inherit set to true.
        attributes.Add(HandleList, [input.Child, output.Child, errors.Child]);
        if (sid != 0) attributes.Add(SecurityCapabilitiesAttribute, new SecurityCapabilities { AppContainerSid = sid });
        var startup = new StartupInfoEx
        {
            Info = new StartupInfo
            {
                Size = Marshal.SizeOf<StartupInfoEx>(), Flags = StartUseStdHandles,
                Input = input.Child, Output = output.Child, Error = errors.Child
            },
            Attributes = attributes.Pointer
        };
        var job = CreateJobObject(0, null); SafeFileHandle? processHandle = null;
        try
        {
            // CreateJobObject returns an invalid handle on failure; Check then throws with the
            // last Win32 error.
            Check(!job.IsInvalid);
            // ActiveProcesses = 1 caps the job at one process, and the memory limit is 128 * 1024
            // * 1024 = 134,217,728 bytes per process.
            var limits = new ExtendedLimits
            {
                Basic = new BasicLimits
                {
                    Flags = 0x2000 | 0x8 | 0x100 | 0x400,
                    ActiveProcesses = 1
                }, ProcessMemoryLimit = (nuint) 128L * 1024 * 1024
            };
            Check(SetJobLimits(job, 9, ref limits, Marshal.SizeOf<ExtendedLimits>()));
            var cpu = new CpuLimits { Flags = 0x1 | 0x4, Rate = 500 };
            Check(SetJobCpu(job, 15, ref cpu, Marshal.SizeOf<CpuLimits>()));
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Builds a UTF-16 block of NAME=value entries, each ended by \0, with an extra \0
            // closing the block, which is why UnicodeEnvironment is passed. Only these five
            // variables reach the child.
            var environment = Marshal.StringToHGlobalUni($"APPDATA={roaming}\0LOCALAPPDATA={local}\0SystemRoot={windows}\0USERPROFILE={profile}\0windir={windows}\0\0");
            ProcessInfo process;
            // The command line is a StringBuilder because CreateProcess may write into that
            // buffer. The path is quoted so that spaces in it do not split it into arguments. The
            // environment block is freed whether or not the call succeeds.
            try { Check(CreateProcess(executable, new StringBuilder($"\"{executable}\""), 0, 0, true, CreateSuspended | NoWindow | ExtendedStartupInfo | UnicodeEnvironment, environment, Path.GetDirectoryName(executable), ref startup, out process)); }
            finally { Marshal.FreeHGlobal(environment); }
            // Wrapped at once so the catch below can terminate and close the process on a later
            // failure.
            processHandle = new SafeFileHandle(process.Process, true);
            var thread = new SafeFileHandle(process.Thread, true);
            // ResumeThread returns uint.MaxValue on failure. The thread handle is closed in every
            // case, and the process keeps running once resumed.
            try { Check(AssignProcessToJobObject(job, processHandle)); Check(ResumeThread(thread) != uint.MaxValue); return new WindowsScriptProcess(input.TakeParent(FileAccess.Write), output.TakeParent(FileAccess.Read), errors.TakeParent(FileAccess.Read), job, processHandle); }
            finally { thread.Dispose(); }
        }
        catch { if (processHandle != null) { TerminateProcess(processHandle, 1); processHandle.Dispose(); } job.Dispose(); throw; }
    }
    /// <summary>
    /// Does not call TerminateProcess itself; once the job handle is closed, later calls do
    /// nothing.
    /// </summary>
    public void Kill() { if (!_job.IsClosed) _job.Dispose(); }
    /// <summary>
    /// Returns true only when the wait returns 0, meaning the process has exited. A negative
    /// timeout such as -1 is cast unchecked to uint.MaxValue, which the wait treats as no timeout.
    /// </summary>
    public bool WaitForExit(int milliseconds) => WaitForSingleObject(_process, unchecked((uint) milliseconds)) == 0;
    /// <summary>
    /// Kill runs first, so the job is closed before the streams and the process handle.
    /// </summary>
    public void Dispose() { Kill(); _input.Dispose(); _output.Dispose(); _errors.Dispose(); _process.Dispose(); }
    /// <summary>
    /// Must run directly after the failing call so that GetLastWin32Error still holds that call's
    /// error code.
    /// </summary>
    private static void Check(bool ok) { if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    private sealed class Pipe : IDisposable
    {
        private readonly SafeFileHandle _child;
        private SafeFileHandle? _parent;
        /// <summary>
        /// childReads picks which end goes to the child: the read end for stdin, the write end for
        /// stdout and stderr.
        /// </summary>
        public Pipe(bool childReads)
        {
            // Inherit = 1 makes both new ends inheritable; the next steps remove inheritance from
            // the parent end only.
            var security = new SecurityAttributes { Size = Marshal.SizeOf<SecurityAttributes>(), Inherit = 1 };
            Check(CreatePipe(out var read, out var write, ref security, 0));
            _child = childReads ? read : write; _parent = childReads ? write : read;
            // On failure, Dispose closes both ends before throwing.
            if (!SetHandleInformation(_parent, InheritHandle, 0)) { var code = Marshal.GetLastWin32Error(); Dispose(); throw new Win32Exception(code); }
        }
        /// <summary>
        /// Raw handle value, valid only until this Pipe is disposed, which happens after
        /// CreateProcess has used it.
        /// </summary>
        public nint Child => _child.DangerousGetHandle();
        /// <summary>
        /// Clears _parent so that Dispose no longer closes the handle; the returned FileStream owns
        /// it and the pipe is opened for synchronous I/O.
        /// </summary>
        public Stream TakeParent(FileAccess access) { var stream = new FileStream(_parent!, access, 4096, false); _parent = null; return stream; }
        public void Dispose() { _child.Dispose(); _parent?.Dispose(); }
    }
    private sealed class ProcessAttributes : IDisposable
    {
        private readonly List<nint> _values = [];
        /// <summary>
        /// The first call, with a null list, only reports the required size, so its false result is
        /// ignored; the second call initializes the allocated buffer.
        /// </summary>
        public ProcessAttributes(int count)
        {
            nuint size = 0;
            InitializeProcThreadAttributeList(0, count, 0, ref size);
            Pointer = Marshal.AllocHGlobal((nint) size);
            if (!InitializeProcThreadAttributeList(Pointer, count, 0, ref size))
            {
                var code = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(Pointer);
                throw new Win32Exception(code);
            }
        }
        public nint Pointer { get; }
        /// <summary>
        /// For example, three handles on a 64-bit process need 3 * 8 = 24 bytes.
        /// </summary>
        public void Add(nint key, nint[] handles)
        {
            var size = handles.Length * nint.Size;
            var buffer = Allocate(size);
            Marshal.Copy(handles, 0, buffer, handles.Length);
            Check(UpdateProcThreadAttribute(Pointer, 0, key, buffer, (nuint) size, 0, 0));
        }
        public void Add<T>(nint key, T value) where T : struct
        {
            var size = Marshal.SizeOf<T>(); var buffer = Allocate(size);
            Marshal.StructureToPtr(value, buffer, false);
            Check(UpdateProcThreadAttribute(Pointer, 0, key, buffer, (nuint) size, 0, 0));
        }
        /// <summary>
        /// Each value buffer is kept in _values, because the list stores only a pointer to it and
        /// it must stay allocated until Dispose.
        /// </summary>
        private nint Allocate(int size) { var buffer = Marshal.AllocHGlobal(size); _values.Add(buffer); return buffer; }
        /// <summary>
        /// Deletes the list before freeing its buffer and then frees the value buffers it pointed
        /// to.
        /// </summary>
        public void Dispose() { DeleteProcThreadAttributeList(Pointer); Marshal.FreeHGlobal(Pointer); foreach (var value in _values) Marshal.FreeHGlobal(value); }
    }
    /// <summary>
    /// These structs mirror native layouts field for field, so their field order and types must not
    /// change.
    /// </summary>
    private struct SecurityCapabilities { public nint AppContainerSid; public nint Capabilities; public uint Count; public uint Reserved; }
    private struct SecurityAttributes { public int Size; public nint Descriptor; public int Inherit; }
    private struct StartupInfo { public int Size; public nint Reserved; public nint Desktop; public nint Title; public uint X, Y, XSize, YSize, XCount, YCount, Fill, Flags; public ushort ShowWindow, ReservedBytes; public nint ReservedPointer; public nint Input, Output, Error; }
    private struct StartupInfoEx { public StartupInfo Info; public nint Attributes; }
    private struct ProcessInfo { public nint Process, Thread; public uint ProcessId, ThreadId; }
    private struct CpuLimits { public uint Flags, Rate; }
    private struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public nuint MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcesses; public nuint Affinity; public uint PriorityClass, SchedulingClass; }
    private struct IoCounters { public ulong Reads, Writes, Other, ReadBytes, WrittenBytes, OtherBytes; }
    private struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcess, PeakJob; }
}
