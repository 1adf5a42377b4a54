/*
 * Starts the runtime's node entrypoint as a child process and returns that child's exit code.
 * RunLaunch finds the home from this executable's own path, reads the admission record for the
 * runtime version and entrypoint files, and builds a quoted command line from those files and the
 * caller's arguments. The child is created suspended, with an explicit handle list and a rebuilt
 * environment that carries the startup handoff handle. It is then placed in a kill-on-close job
 * and resumed. The RuntimeProfileStartup object is called with Handoff, BeforeCreate, Created and
 * AwaitStartup in that order around creation. The job handle is closed on every exit path, which
 * ends whatever is still running in it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// Both separators are accepted, so a path written with forward slashes splits the same way as
    /// one written with backslashes.
    /// </summary>
    private static readonly char[] WindowsSeparators = { '\\', '/' };

    /// <summary>
    /// The launcher's progress for setup jobs goes to standard error, so standard output stays the
    /// child's alone.
    /// </summary>
    private static class StartupProgress
    {
        /// <summary>
        /// Flushes after each line so that progress shows at once, even if the launcher then blocks
        /// waiting on its child.
        /// </summary>
        internal static void WriteLine(string line)
        {
            Console.Error.WriteLine(line);
            Console.Error.Flush();
        }
    }

    /// <summary>
    /// Win32 flag values and imports for process creation and job objects; each constant carries
    /// the value of the Windows definition it is named after.
    /// </summary>
    private static class LaunchNative
    {
        internal const uint CreateSuspended = 0x00000004;
        internal const uint CreateUnicodeEnvironment = 0x00000400;
        internal const uint ExtendedStartupInfoPresent = 0x00080000;
        internal const uint StartfUseStdHandles = 0x00000100;
        /// <summary>
        /// This is the key for PROC_THREAD_ATTRIBUTE_HANDLE_LIST, which limits inheritance to the
        /// listed handles even though CreateProcess is asked to inherit.
        /// </summary>
        internal const int ProcThreadAttributeHandleList = 0x00020002;
        /// <summary>
        /// With this job limit, closing the last handle to the job terminates every process in it.
        /// </summary>
        internal const uint JobObjectLimitKillOnJobClose = 0x00002000;
        internal const int JobObjectExtendedLimitInformation = 9;
        /// <summary>
        /// INFINITE, so the wait for the child's exit has no timeout.
        /// </summary>
        internal const uint Infinite = 0xFFFFFFFF;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetStdHandle(int which);

        /// <summary>
        /// The command line is a StringBuilder because CreateProcessW may write into that buffer,
        /// so it cannot be a read-only string.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CreateProcess(string application, StringBuilder commandLine, IntPtr processSecurity,
            IntPtr threadSecurity, bool inheritHandles, uint flags, IntPtr environment, string directory,
            ref RuntimeStartupInfoEx startup, out RuntimeProcessInfo information);

        /// <summary>
        /// Called once with a null list only to learn the required size, then again on a buffer of
        /// that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value,
            IntPtr size, IntPtr previous, IntPtr returnSize);

        [DllImport("kernel32.dll")]
        internal static extern void DeleteProcThreadAttributeList(IntPtr list);

        [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateJobObject(IntPtr security, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetInformationJobObject(IntPtr job, int informationClass, ref RuntimeJobExtended information,
            uint length);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint ResumeThread(IntPtr thread);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);
    }

    /// <summary>
    /// Walks up from the executable image: client, then product, then connector, then root. For
    /// example, with a path like C:\R\runtime\V\connector\p\client\b.exe, where RuntimeVersion
    /// accepts V, the home is C:\R. When root is not a versioned folder under a folder named
    /// runtime, root itself is the home.
    /// </summary>
    private static string RuntimeBrokerHome(string image)
    {
        string client = ParentFolder(image);
        string product = ParentFolder(client);
        string connector = ParentFolder(product);
        string root = ParentFolder(connector);
        // The image must sit in a folder named client, two levels below a folder named connector,
        // with at least one folder above connector; otherwise the exit code is 65.
        if (root == null || !FolderNamed(client, "client") || !FolderNamed(connector, "connector"))
        {
            throw new NativeFailure(65);
        }
        // Every folder checked below root is non-null at this point, because ParentFolder of a
        // null path gives null and root has already been checked.
        string runtime = ParentFolder(root);
        string home = runtime != null && FolderNamed(runtime, "runtime") &&
            RuntimeVersion(root.Substring(root.LastIndexOfAny(WindowsSeparators) + 1))
            ? ParentFolder(runtime)
            : root;
        if (home == null)
        {
            throw new NativeFailure(65);
        }
        // A home at a drive root keeps its separator, so "C:" is never read as the drive's current
        // folder.
        return home.EndsWith(":", StringComparison.Ordinal) ? home + "\\" : home;
    }

    /// <summary>
    /// Splits at the last separator by hand, so Windows paths read the same on any host; null when
    /// the path has no named last part or nothing before it.
    /// </summary>
    private static string ParentFolder(string path)
    {
        // Examples: "C:\a\b" gives "C:\a", and "C:\a" gives "C:". "C:" has no separator and "\a"
        // has nothing before it, so both give null. "C:\a\" ends in a separator and also gives
        // null.
        int split = path == null ? -1 : path.LastIndexOfAny(WindowsSeparators);
        return split <= 0 || split == path.Length - 1 ? null : path.Substring(0, split);
    }

    private static bool FolderNamed(string path, string name)
    {
        // Compares only the last path part, case-insensitively; path must not be null.
        return string.Equals(path.Substring(path.LastIndexOfAny(WindowsSeparators) + 1), name,
            StringComparison.OrdinalIgnoreCase);
    }

    private static int RunLaunch(string[] arguments)
    {
        // There are three argument forms: "--resident" followed by arguments, "--setup" followed
        // by connect or finish and then arguments, or plain arguments. The variable first marks
        // where the arguments forwarded to the child begin.
        bool resident = arguments.Length > 0 && arguments[0] == "--resident";
        bool setup = arguments.Length > 0 && arguments[0] == "--setup";
        if (setup && (arguments.Length < 2 || (arguments[1] != "connect" && arguments[1] != "finish")))
        {
            throw new NativeFailure(64);
        }
        string purpose = setup ? arguments[1] : "none";
        int first = setup ? 2 : (resident ? 1 : 0);
        for (int index = first; index < arguments.Length; index++)
        {
            // A NUL cannot travel in a command line.
            if (arguments[index] == null || arguments[index].IndexOf('\0') >= 0) throw new NativeFailure(64);
        }
        // One startup deadline covers the whole launch, measured from now on the trace clock.
        ulong deadline = RaldaniaStartupTrace.Tick() + RaldaniaRequestBudget.OrdinaryStartupMs;
        // Admission records the canonical home, and the custody checks compare it exactly.
        string home = RuntimeCanonicalHome(RuntimeBrokerHome(Process.GetCurrentProcess().MainModule.FileName));
        Dictionary<string, object> admission = RuntimeReadRecord(Path.Combine(home, "state", "runtime", "admission.json"));
        Dictionary<string, object> payload = admission["payload"] as Dictionary<string, object>;
        if (payload == null || !RuntimeLaunchVersion(RuntimeString(payload, "version")))
        {
            throw new IOException("runtime_payload");
        }
        // Entrypoint files are resolved under home\runtime\<admitted version>.
        string root = Path.Combine(home, "runtime", RuntimeString(payload, "version"));
        Dictionary<string, object> entries = payload["entrypoints"] as Dictionary<string, object>;
        if (entries == null) throw new IOException("runtime_entries");

        RuntimeProcessInfo child = new RuntimeProcessInfo();
        IntPtr job = IntPtr.Zero;
        try
        {
            // Disposing the startup object releases its own resources, whether the launch succeeds
            // or throws.
            using (RuntimeProfileStartup startup = new RuntimeProfileStartup(home, root, payload, deadline, true, setup,
                purpose, resident))
            {
                List<IntPtr> inherited = new List<IntPtr>();
                IntPtr environment = IntPtr.Zero;
                try
                {
                    // Handoff adds the handles the child must inherit to inherited and returns the
                    // value published to the child in its environment.
                    IntPtr handoff = startup.Handoff(inherited);
                    string node = RuntimeLaunchFile(root, payload, RuntimeString(entries, "node"));
                    string script = RuntimeLaunchFile(root, payload, RuntimeString(entries, resident ? "broker" : "client"));
                    // The node path is quoted and placed first, so it becomes the child's argv[0],
                    // followed by the script and then each forwarded argument.
                    StringBuilder commandLine = new StringBuilder(QuoteArgument(node)).Append(' ').Append(QuoteArgument(script));
                    for (int index = first; index < arguments.Length; index++)
                    {
                        commandLine.Append(' ').Append(QuoteArgument(arguments[index]));
                    }
                    // The environment is built after Handoff because it carries the handoff
                    // handle's value.
                    environment = LaunchEnvironment(handoff);
                    // The job exists before the child does, so the child can be assigned to it
                    // before any of the child's code runs.
                    job = KillOnCloseJob();
                    startup.BeforeCreate();
                    child = CreateSuspendedChild(node, commandLine, environment, inherited);
                }
                finally
                {
                    // The child holds its own copies now; the launcher's would keep the startup
                    // acknowledgement pipe open after the child is gone.
                    foreach (IntPtr handle in inherited) CloseHandle(handle);
                    if (environment != IntPtr.Zero) Marshal.FreeHGlobal(environment);
                }
                // Assigned while still suspended, so the child never executes outside the
                // kill-on-close job.
                if (!LaunchNative.AssignProcessToJobObject(job, child.process))
                {
                    // The child was never resumed and is not in the job, so it is ended here; its
                    // handles are closed in the outer finally.
                    TerminateProcess(child.process, 70);
                    throw new IOException("runtime_launch_job");
                }
                // ResumeThread reports failure as (DWORD)-1, which is uint.MaxValue.
                if (LaunchNative.ResumeThread(child.thread) == uint.MaxValue) throw new IOException("runtime_launch_resume");
                startup.Created();
                try
                {
                    startup.AwaitStartup(child.process);
                }
                catch (IOException)
                {
                    // A refused or late startup ends the launch; closing the job ends the child.
                    throw new NativeFailure(70);
                }
            }
            // Reached only after the startup object has been disposed; the wait then lasts as long
            // as the child runs.
            uint exitCode;
            if (WaitForSingleObject(child.process, LaunchNative.Infinite) != WaitObject0 ||
                !LaunchNative.GetExitCodeProcess(child.process, out exitCode))
            {
                throw new IOException("runtime_launch_wait");
            }
            // The unsigned exit code is reinterpreted, not range-checked: for example, 0xFFFFFFFF
            // is returned as -1.
            return unchecked((int)exitCode);
        }
        finally
        {
            if (child.thread != IntPtr.Zero) CloseHandle(child.thread);
            if (child.process != IntPtr.Zero) CloseHandle(child.process);
            // Closing the job last, on both success and failure, terminates any process still in
            // the job.
            if (job != IntPtr.Zero) CloseHandle(job);
        }
    }

    /// <summary>
    /// Creates an unnamed job whose only limit is kill-on-close; if setting the limit fails, the
    /// handle is closed before throwing, so nothing leaks.
    /// </summary>
    private static IntPtr KillOnCloseJob()
    {
        IntPtr job = LaunchNative.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) throw new IOException("runtime_launch_job");
        RuntimeJobExtended limits = new RuntimeJobExtended();
        limits.basic.flags = LaunchNative.JobObjectLimitKillOnJobClose;
        if (!LaunchNative.SetInformationJobObject(job, LaunchNative.JobObjectExtendedLimitInformation, ref limits,
            (uint)Marshal.SizeOf(typeof(RuntimeJobExtended))))
        {
            CloseHandle(job);
            throw new IOException("runtime_launch_job");
        }
        return job;
    }

    /// <summary>
    /// The child inherits only the handles in inherited plus inheritable duplicates of the standard
    /// handles, which are added to inherited so the caller closes them too.
    /// </summary>
    private static RuntimeProcessInfo CreateSuspendedChild(string node, StringBuilder commandLine, IntPtr environment,
        List<IntPtr> inherited)
    {
        RuntimeStartupInfoEx startup = new RuntimeStartupInfoEx();
        startup.startup.cb = Marshal.SizeOf(typeof(RuntimeStartupInfoEx));
        startup.startup.flags = LaunchNative.StartfUseStdHandles;
        // -10, -11 and -12 are the Win32 standard input, output and error selectors; a missing
        // stream leaves a zero handle in the startup info.
        startup.startup.stdin = InheritableStandardHandle(-10, inherited);
        startup.startup.stdout = InheritableStandardHandle(-11, inherited);
        startup.startup.stderr = InheritableStandardHandle(-12, inherited);
        IntPtr size = IntPtr.Zero, handles = IntPtr.Zero;
        // This first call is expected to fail; it only fills size for a list of one attribute.
        LaunchNative.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        IntPtr list = Marshal.AllocHGlobal(size);
        bool initialized = false;
        try
        {
            initialized = LaunchNative.InitializeProcThreadAttributeList(list, 1, 0, ref size);
            if (!initialized) throw new IOException("runtime_launch_attributes");
            // The handle list is a packed array of pointer-sized values, one for each entry in
            // inherited, in list order.
            handles = Marshal.AllocHGlobal(IntPtr.Size * inherited.Count);
            for (int index = 0; index < inherited.Count; index++)
            {
                Marshal.WriteIntPtr(handles, index * IntPtr.Size, inherited[index]);
            }
            if (!LaunchNative.UpdateProcThreadAttribute(list, 0, new IntPtr(LaunchNative.ProcThreadAttributeHandleList),
                handles, new IntPtr(IntPtr.Size * inherited.Count), IntPtr.Zero, IntPtr.Zero))
            {
                throw new IOException("runtime_launch_attributes");
            }
            // ExtendedStartupInfoPresent tells CreateProcessW to read this attribute list from the
            // extended startup info.
            startup.attributes = list;
            RuntimeProcessInfo child;
            // inheritHandles must be true for the handle list to take effect; the list then limits
            // inheritance to exactly those handles.
            if (!LaunchNative.CreateProcess(node, commandLine, IntPtr.Zero, IntPtr.Zero, true,
                LaunchNative.CreateSuspended | LaunchNative.CreateUnicodeEnvironment |
                LaunchNative.ExtendedStartupInfoPresent, environment, null, ref startup, out child))
            {
                throw new IOException("runtime_launch_create");
            }
            return child;
        }
        finally
        {
            // The list is deleted only if it was initialized, and its memory is freed after that;
            // the handle array is freed separately.
            if (initialized) LaunchNative.DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);
            if (handles != IntPtr.Zero) Marshal.FreeHGlobal(handles);
        }
    }

    /// <summary>
    /// A handle list admits only inheritable handles, so the standard handle is duplicated as one;
    /// a process without that stream passes none.
    /// </summary>
    private static IntPtr InheritableStandardHandle(int which, List<IntPtr> inherited)
    {
        IntPtr handle = LaunchNative.GetStdHandle(which), duplicate;
        // The null and invalid handle values both mean the process has no such stream.
        if (handle == IntPtr.Zero || handle == InvalidHandleValue) return IntPtr.Zero;
        // Option 2 keeps the same access.
        if (!DuplicateHandle(GetCurrentProcess(), handle, GetCurrentProcess(), out duplicate, 0, true, 2))
        {
            throw new IOException("runtime_launch_standard_handle");
        }
        // The duplicate is recorded in inherited so it joins the handle list, and so that
        // RunLaunch closes it after creation.
        inherited.Add(duplicate);
        return duplicate;
    }

    /// <summary>
    /// This process's environment, sorted as CreateProcessW expects, with the handoff handle and
    /// only a well-formed trace attempt.
    /// </summary>
    private static IntPtr LaunchEnvironment(IntPtr handoff)
    {
        // Keys are case-insensitive, so names differing only in case collapse into one entry, with
        // the last value read winning.
        SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry item in Environment.GetEnvironmentVariables())
        {
            values[(string)item.Key] = (string)item.Value;
        }
        // Any inherited attempt value is dropped, so the child sees only what
        // RaldaniaStartupTrace.Forward puts back.
        values.Remove("RALDANIA_STARTUP_ATTEMPT");
        StringDictionary forwarded = new StringDictionary();
        RaldaniaStartupTrace.Forward(forwarded);
        // StringDictionary lower-cases its keys; the names it carries are upper-case.
        foreach (DictionaryEntry item in forwarded)
        {
            values[((string)item.Key).ToUpperInvariant()] = (string)item.Value;
        }
        // The handoff handle is sent as decimal text; for example, a handle value of 0x1A4 becomes
        // "420".
        values["RALDANIA_PROFILE_STARTUP_HANDOFF"] = handoff.ToInt64().ToString(CultureInfo.InvariantCulture);
        StringBuilder block = new StringBuilder();
        foreach (KeyValuePair<string, string> item in values)
        {
            block.Append(item.Key).Append('=').Append(item.Value).Append('\0');
        }
        // Each entry ends in NUL, and one extra NUL ends the block, as in "A=1\0B=2\0\0"; the
        // caller frees it with FreeHGlobal.
        return Marshal.StringToHGlobalUni(block.Append('\0').ToString());
    }

    /// <summary>
    /// Windows command-line quoting: backslashes are doubled only where they precede a quote or the
    /// closing quote.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // A non-empty value with no blank, tab, newline, vertical tab or quote is returned as is;
        // an empty value becomes "".
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return value;
        StringBuilder quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            // Pending backslashes stay single before an ordinary character. Before a quote they
            // are doubled and one more escapes the quote: a\"b becomes "a\\\"b".
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so that the closing quote is not escaped; a b\ becomes
        // "a b\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
