/*
 * Entry point that maps the first argument to one command, checks that command's exact argument
 * shape, and turns the outcome into a process exit code. The exit code is 64 when no command
 * matches, a NativeFailure's own code when one is thrown, or 70 for any other exception. Commands
 * that need a parent take it as a positive decimal process id in the second argument. RunIdentity
 * replies with one ASCII line holding proofs for both itself and that parent.
 */
using System;
using System.Diagnostics;
using System.Globalization;

internal static partial class RaldaniaWindowsBrokerNative
{
    private static int Main(string[] args)
    {
        try
        {
            // Entry records nothing without an attempt id, so the tick is read only when one is set.
            if (Environment.GetEnvironmentVariable("RALDANIA_STARTUP_ATTEMPT") != null)
                RaldaniaStartupTrace.Entry(RaldaniaStartupTrace.Tick(), args);
            // ParseCommand only selects and validates; nothing runs until the returned delegate is
            // invoked, inside this try.
            Func<int> command = ParseCommand(args);
            return command == null ? 64 : command();
        }
        catch (NativeFailure failure)
        {
            return failure.ExitCode;
        }
        catch (Exception)
        {
            return 70;
        }
    }

    private static Func<int> ParseCommand(string[] args)
    {
        string name = args.Length > 0 ? args[0] : "";
        // NumberStyles.None rejects signs and spaces, so "+12" or " 12" fails, as do "0" and
        // values too large for an int.
        int parent = 0;
        bool hasParent = args.Length > 1
            && int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out parent)
            && parent > 0;
        // The third argument must be native or external; only external passes true to
        // RunAccountState.
        bool lockMode = args.Length > 2 && (args[2] == "native" || args[2] == "external");
        switch (name)
        {
            case "admit-runtime":
                if (hasParent && args.Length == 2) return () => RunRuntimeAdmission(parent);
                break;
            case "account-state":
                // An optional fourth argument, managed, is the only way to pass true as the last
                // argument to RunAccountState.
                if (hasParent && lockMode && (args.Length == 3 || (args.Length == 4 && args[3] == "managed")))
                    return () => RunAccountState(parent, args[2] == "external", args.Length == 4);
                break;
            case "account-worker":
                if (hasParent && lockMode && args.Length == 3)
                    return () =>
                    {
                        // The worker initializes its profile child state and starts account
                        // control before running in managed mode.
                        RuntimeProfileChild.Initialize(name);
                        RuntimeProfileChild.StartAccountControl();
                        return RunAccountState(parent, args[2] == "external", true);
                    };
                break;
            case "assert-fixed-root-absent":
                if (args.Length == 1) return RunAssertFixedRootAbsent;
                break;
            case "identity":
                if (hasParent && args.Length == 2) return () => RunIdentity(parent);
                break;
            case "host":
            case "start-broker":
                if (hasParent && args.Length == 2)
                    return () =>
                    {
                        // "host" and "start-broker" share this path; only "host" passes true to
                        // RunHost.
                        RuntimeProfileChild.Initialize(name);
                        return RunHost(parent, name == "host");
                    };
                break;
            case "connect":
                if (args.Length == 2 && (args[1] == "v1" || args[1] == "v2")) return () => RunConnect(args[1] == "v2");
                break;
            case "terminate":
                if (args.Length == 1) return RunTerminate;
                break;
            case "launch":
                // Arguments after "launch" are copied without any checks here; RunLaunch applies
                // its own.
                string[] arguments = new string[args.Length - 1];
                Array.Copy(args, 1, arguments, 0, arguments.Length);
                return () => RunLaunch(arguments);
        }
        return null;
    }

    private static int RunIdentity(int parent)
    {
        // The given parent must be this process's actual parent; otherwise the exit code is 65.
        if (GetParentProcessId(Process.GetCurrentProcess().Id) != parent) throw new NativeFailure(65);
        // Only synchronize and limited query rights are requested, which is what reading the
        // parent's proof needs.
        IntPtr parentHandle = OpenProcess(
            SynchronizeRight | ProcessQueryLimitedInformationRight, false, unchecked((uint)parent));
        if (parentHandle == IntPtr.Zero) throw new NativeFailure(65);
        try
        {
            ProcessProof parentProof = ReadProcessProof(parentHandle, parent);
            ProcessProof hostProof;
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                hostProof = ReadProcessProof(currentProcess.Handle, currentProcess.Id);
            }
            // The line must be written within the ten-second handshake timeout.
            WriteAsciiLine(Console.OpenStandardOutput(), BuildIdentityLine(hostProof, parentProof),
                DeadlineAfter(StartupHandshakeTimeoutMilliseconds));
            return 0;
        }
        finally
        {
            // The parent handle is closed even if reading a proof or writing the line throws.
            CloseHandle(parentHandle);
        }
    }
}
