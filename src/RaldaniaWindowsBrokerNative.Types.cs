/*
 * Private data shapes shared by the broker's parsing, identity and upgrade code. NativeFailure
 * carries the process exit code a check fails with; the endpoint tests expect 64 and the account
 * frame tests 67. Endpoint lines parse into ClientEndpoint or TerminationEndpoint, and a
 * termination endpoint nests a client endpoint for the server and a ProcessProof for the parent.
 */
using System;

internal static partial class RaldaniaWindowsBrokerNative
{
    private sealed class NativeFailure : Exception
    {
        internal readonly int ExitCode;

        /// <summary>
        /// The message is "native_failure_" followed by the code, so exit code 64 gives
        /// "native_failure_64".
        /// </summary>
        internal NativeFailure(int exitCode)
            : base("native_failure_" + exitCode)
        {
            ExitCode = exitCode;
        }
    }

    private sealed class TokenIdentity
    {
        internal string UserSid;
        internal string UserSidHash;
        internal string LogonSid;
        internal string AuthenticationId;
        internal string AuthenticationIdHash;
        internal uint SessionId;
        internal bool IsElevated;
        internal string IntegritySid;
    }

    private sealed class ProcessProof
    {
        internal int ProcessId;
        internal ulong CreationFileTime;
        internal string ImagePathHash;
        /// <summary>
        /// Token details read for the process named by ProcessId and CreationFileTime.
        /// </summary>
        internal TokenIdentity Identity;
    }

    private sealed class HostConfiguration
    {
        /// <summary>
        /// For a client endpoint this leaf must be "raldania-memory-v1-" followed by the first 48
        /// characters of BrokerBinding. The termination tests refuse a line whose binding no longer
        /// matches it.
        /// </summary>
        internal string PublicPipeLeaf;
        internal string PrivatePipeLeaf;
        internal string BrokerBinding;
        internal string BrokerInstance;
        internal string InstallationRootHash;
        internal int TimeoutMilliseconds;
    }

    private sealed class ClientEndpoint
    {
        internal string PublicPipeLeaf;
        internal int ServerProcessId;
        internal ulong ServerCreationFileTime;
        internal string ServerImagePathHash;
        internal string OwnerSidHash;
        internal string AuthenticationIdHash;
        internal uint SessionId;
        internal string BrokerBinding;
        internal string BrokerInstance;
        internal int TimeoutMilliseconds;
    }

    private sealed class TerminationEndpoint
    {
        internal ClientEndpoint Server;
        internal string InstallationRootHash;
        /// <summary>
        /// Must name a process other than the server: a termination line whose parent pid equals
        /// the server pid is refused.
        /// </summary>
        internal ProcessProof ParentProcess;
        internal int TimeoutMilliseconds;
    }
}
