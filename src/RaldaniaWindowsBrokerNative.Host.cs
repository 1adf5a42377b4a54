using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// The host relay of `host` (resident) and `start-broker` (work child): the parent connects to
    /// the private pipe, and every verified public client is relayed to it over one multiplexer.
    /// Returns 0 once the parent is gone or the private transport has failed.
    /// </summary>
    private static int RunHost(int parent, bool resident)
    {
        // A resident host may start only once its parent signals activation, and its startup reads
        // then share the resident deadline. HostStartupBudget also refuses a `host` command that
        // was not handed a resident profile.
        if (resident) RuntimeProfileChild.AwaitResidentActivation();
        long deadline = DeadlineAfter(resident
            ? RuntimeProfileChild.HostStartupBudget(StartupHandshakeTimeoutMilliseconds)
            : StartupHandshakeTimeoutMilliseconds);
        if (GetParentProcessId(Process.GetCurrentProcess().Id) != parent) throw new NativeFailure(65);
        IntPtr parentHandle = OpenProcess(
            SynchronizeRight | ProcessQueryLimitedInformationRight, false, unchecked((uint)parent));
        if (parentHandle == IntPtr.Zero) throw new NativeFailure(65);
        try
        {
            TokenIdentity identity = ReadCurrentIdentity();
            ProcessProof parentProof = ReadProcessProof(parentHandle, parent);
            ProcessProof hostProof;
            string image;
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                hostProof = ReadProcessProof(currentProcess.Handle, currentProcess.Id);
                image = ReadNormalizedProcessImagePath(currentProcess.Handle);
            }
            HostConfiguration configuration = ParseHostConfiguration(
                ReadAsciiLine(Console.OpenStandardInput(), MaximumControlLineBytes, deadline));
            // The same installation proof as RequireVerifierInstallation: the root derived from
            // this image must hash to the one the parent named.
            if (!FixedEquals(Sha256Hex(NormalizeImagePath(RuntimeBrokerHome(image)).ToLowerInvariant()),
                configuration.InstallationRootHash))
                throw new NativeFailure(66);
            RequirePipeAbsent(configuration.PublicPipeLeaf, configuration.TimeoutMilliseconds);
            RequirePipeAbsent(configuration.PrivatePipeLeaf, configuration.TimeoutMilliseconds);
            Stream output = Console.OpenStandardOutput();
            NamedPipeServerStream privatePipe = CreateOwnedPipe(
                configuration.PrivatePipeLeaf, identity, configuration.TimeoutMilliseconds, 1, true);
            IAsyncResult privateConnected = privatePipe.BeginWaitForConnection(null, null);
            WriteAsciiLine(output, BuildPrivateReadyLine(hostProof, identity, configuration), deadline);
            if (!CompleteWaitForConnection(privatePipe, privateConnected, parentHandle, deadline, null))
                throw new NativeFailure(65);
            VerifyConnectedPrivateParentClient(
                privatePipe.SafePipeHandle.DangerousGetHandle(), parentHandle, parentProof, identity);
            using (PrivateMultiplexer transport = new PrivateMultiplexer(privatePipe))
            {
                // 255 is PIPE_UNLIMITED_INSTANCES; only the first instance may claim the name.
                NamedPipeServerStream publicPipe = CreateOwnedPipe(
                    configuration.PublicPipeLeaf, identity, configuration.TimeoutMilliseconds, 255, true);
                IAsyncResult publicConnected = publicPipe.BeginWaitForConnection(null, null);
                WriteAsciiLine(output, BuildReadyLine(hostProof, identity, configuration), deadline);
                RuntimeProfileChild.CompleteHostStartup();
                while (CompleteWaitForConnection(publicPipe, publicConnected, parentHandle, null, transport))
                {
                    NamedPipeServerStream connection = publicPipe;
                    new Thread(delegate()
                    {
                        try { HandlePublicConnection(connection, transport, identity, configuration); }
                        finally { connection.Dispose(); }
                    }) { IsBackground = true }.Start();
                    publicPipe = CreateOwnedPipe(
                        configuration.PublicPipeLeaf, identity, configuration.TimeoutMilliseconds, 255, false);
                    publicConnected = publicPipe.BeginWaitForConnection(null, null);
                }
            }
            return 0;
        }
        finally { CloseHandle(parentHandle); }
    }
}
