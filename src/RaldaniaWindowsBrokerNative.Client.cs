using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static partial class RaldaniaWindowsBrokerNative
{
    // SECURITY_SQOS_PRESENT: without it CreateFile ignores the SECURITY_IDENTIFICATION level.
    private const uint SecuritySqosPresent = 0x00100000u;

    [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WaitNamedPipe(string name, uint timeoutMilliseconds);

    private static int RunConnect(bool v2)
    {
        Stream stdin = Console.OpenStandardInput();
        Stream stdout = Console.OpenStandardOutput();
        long inputDeadline = DeadlineAfter(StartupHandshakeTimeoutMilliseconds);
        ClientEndpoint endpoint = ParseClientEndpoint(
            ReadAsciiLine(stdin, MaximumControlLineBytes, inputDeadline));
        TokenIdentity currentIdentity = ReadCurrentIdentity();
        RequireEndpointIdentity(endpoint, currentIdentity);
        byte[] request = null, response = null;
        try
        {
            // The request is taken whole before connecting, so a slow writer on standard input
            // cannot spend the host's per-connection deadline.
            request = ReadFrame(stdin, inputDeadline);
            long deadline = DeadlineAfter(endpoint.TimeoutMilliseconds);
            using (NamedPipeClientStream pipe = OpenPublicPipe(endpoint.PublicPipeLeaf, deadline))
            {
                VerifyConnectedPublicServer(
                    pipe.SafePipeHandle.DangerousGetHandle(), endpoint, currentIdentity);
                string binding = "\t" + endpoint.BrokerBinding + "\t" + endpoint.BrokerInstance;
                WriteAsciiLine(pipe,
                    (v2 ? "RALDANIA_NATIVE_PUBLIC_V2" : "RALDANIA_NATIVE_PUBLIC_V1") + binding, deadline);
                if (!FixedEquals(ReadAsciiLine(pipe, MaximumControlLineBytes, deadline),
                    (v2 ? "RALDANIA_NATIVE_ACK_V2" : PublicAckTag) + binding))
                    throw new NativeFailure(67);
                WriteFrame(pipe, request, deadline);
                bool more;
                do
                {
                    Clear(response);
                    response = ReadFrame(pipe, deadline);
                    // V2 progress frames precede the terminal one; a malformed phase record is
                    // refused before it reaches standard output.
                    more = v2 && !PhaseEnvelope.Terminal(response);
                    WriteFrame(stdout, response, deadline);
                }
                while (more);
            }
        }
        finally
        {
            Clear(request);
            Clear(response);
        }
        return 0;
    }

    private static NamedPipeClientStream OpenPublicPipe(string pipeLeaf, long deadline)
    {
        string path = @"\\.\pipe\" + pipeLeaf;
        while (true)
        {
            // GENERIC_READ | GENERIC_WRITE, no sharing, identification-level quality of service:
            // the server can learn who connected but cannot act as this client.
            IntPtr handle = CreateFile(path, 0xC0000000u, 0u, IntPtr.Zero, OpenExisting,
                SecuritySqosPresent | SecurityIdentification | FileFlagOverlapped, IntPtr.Zero);
            if (handle != InvalidHandleValue)
            {
                SafePipeHandle ownedHandle = new SafePipeHandle(handle, true);
                try
                {
                    return new NamedPipeClientStream(PipeDirection.InOut, true, true, ownedHandle);
                }
                catch
                {
                    ownedHandle.Dispose();
                    throw;
                }
            }
            // Only every instance being busy is retried, and only while the endpoint timeout
            // lasts; a missing pipe or any other error refuses the endpoint. The wait's own result
            // is not needed: the next CreateFile tells what became of the pipe.
            if (Marshal.GetLastWin32Error() != ErrorPipeBusy) throw new NativeFailure(66);
            WaitNamedPipe(path, unchecked((uint)RemainingMilliseconds(deadline, 66)));
        }
    }

    private static int RunTerminate()
    {
        TerminationEndpoint endpoint = ParseTerminationEndpoint(ReadAsciiLine(
            Console.OpenStandardInput(), MaximumControlLineBytes,
            DeadlineAfter(StartupHandshakeTimeoutMilliseconds)));
        RequireVerifierInstallation(endpoint);
        TerminateExactBrokerPair(endpoint, ReadCurrentIdentity());
        WaitForExactProcessAbsent(ToProcessProof(endpoint.Server), endpoint.TimeoutMilliseconds);
        return 0;
    }
}
