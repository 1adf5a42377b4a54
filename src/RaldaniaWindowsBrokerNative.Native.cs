/*
 * Shared Win32 constants, timeout and size limits, protocol tags, and the kernel32 and advapi32
 * imports that the other parts of RaldaniaWindowsBrokerNative call. The imports with SetLastError
 * set let their callers read the Win32 error after a failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// WaitForSingleObject returns these values: WaitObject0 means the handle was signalled, and
    /// WaitTimeout means the interval ran out first.
    /// </summary>
    private const uint WaitTimeout = 0x102;
    private const uint WaitObject0 = 0;
    /// <summary>
    /// The value -1, which GetStdHandle and CreateFile return on failure.
    /// </summary>
    internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
    /// <summary>
    /// Win32 error numbers, matched against the last error after calls that fail.
    /// </summary>
    private const int ErrorInvalidParameter = 87;
    private const int ErrorNoMoreFiles = 18;
    private const int ErrorPipeBusy = 231;
    private const uint TokenQuery = 8;
    /// <summary>
    /// Access rights that can be requested through OpenProcess.
    /// </summary>
    private const uint SynchronizeRight = 0x00100000;
    private const uint ProcessSynchronize = 0x00100000;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessQueryLimitedInformationRight = 0x1000;
    private const uint ProcessTerminateRight = 1;
    private const uint PipeAccessDuplex = 3;
    /// <summary>
    /// Pipe creation flags: FileFlagFirstPipeInstance makes CreateNamedPipe fail if a pipe with
    /// that name already exists.
    /// </summary>
    private const uint FileFlagOverlapped = 0x40000000;
    private const uint FileFlagFirstPipeInstance = 0x00080000;
    private const uint SecurityIdentification = 0x00010000;
    private const uint SeGroupLogonId = 0xC0000000;
    private const uint ToolhelpSnapshotProcess = 2;
    private const uint OpenExisting = 3;

    /// <summary>
    /// Timeouts are in milliseconds; the minimum and maximum bound any timeout between 50 ms and
    /// one minute.
    /// </summary>
    private const int StartupHandshakeTimeoutMilliseconds = 10000;
    private const int MinimumTimeoutMilliseconds = 50;
    private const int MaximumTimeoutMilliseconds = 60000;
    /// <summary>
    /// Size caps in bytes: 4096 for a control line and 1048576, which is 1024 × 1024, for a frame.
    /// </summary>
    private const int MaximumControlLineBytes = 4096;
    private const int MaximumFrameBytes = 1048576;

    private const string ConfigTag = "RALDANIA_NATIVE_CONFIG_V1";
    private const string EndpointTag = "RALDANIA_NATIVE_ENDPOINT_V1";
    private const string TerminationEndpointTag = "RALDANIA_NATIVE_TERMINATION_V1";
    private const string PublicAckTag = "RALDANIA_NATIVE_ACK_V1";
    private const string FixedRootAbsenceTag = "RALDANIA_NATIVE_FIXED_ROOT_PROBE_V1";
    private const string CredentialWitnessSchema = "raldania.credential-witness.v1";

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    /// <summary>
    /// Returns a pseudo-handle for this process, which needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process, out NativeFileTime creation,
        out NativeFileTime exit, out NativeFileTime kernel, out NativeFileTime user);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder image, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess,
        out IntPtr target, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr CreateFile(string path, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint GetFinalPathNameByHandle(IntPtr handle, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maximumInstances,
        uint outBufferSize, uint inBufferSize, uint defaultTimeout, ref SecurityAttributes security);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(IntPtr pipe, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerSessionId(IntPtr pipe, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

    /// <summary>
    /// Enumeration ends when this returns false with last error ErrorNoMoreFiles.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

    /// <summary>
    /// This frees memory the system allocates for callers, such as the descriptor from
    /// ConvertStringSecurityDescriptorToSecurityDescriptor.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenThreadToken(IntPtr thread, uint access, bool openAsSelf, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, TokenInformationClass informationClass,
        IntPtr information, int length, out int returned);

    /// <summary>
    /// Each successful impersonation must be paired with RevertToSelf on the same thread.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ImpersonateNamedPipeClient(IntPtr pipe);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool RevertToSelf();

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
        SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string descriptor, uint revision,
        out IntPtr securityDescriptor, out uint length);
}
