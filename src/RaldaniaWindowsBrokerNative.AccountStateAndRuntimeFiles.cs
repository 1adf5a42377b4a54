/*
 * Runs one account session for a verified parent process and also provides the helpers that check
 * and record runtime payload files. RunAccountState proves that this process is still the child of
 * the expected parent and that both processes share an ordinary identity. It then announces a
 * nonce and a per-session key on stdout and accepts the parent on a private named pipe. Next it
 * duplicates the account guard handles into the parent and serves snapshots until a valid release
 * token arrives, using either framed RPC or a single line protocol. The Runtime* methods parse and
 * emit JSON through a reflection-loaded JavaScriptSerializer and reject reparse points along
 * paths. They also recompute file hashes and a canonical manifest digest, and cross-check the
 * admission, current-pointer and servicing records against the current user and the installed
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// Returns 0 after a completed release and 65 after a refusal. Once installationCommitted is
    /// set, any exception propagates instead of becoming a refusal. The order of steps is fixed:
    /// parent proof, announcement, connection, BEGIN check, client check, snapshot, handle
    /// transfer, state hello, then requests until release.
    /// </summary>
    private static int RunAccountState(
        int expectedParent,
        bool externalLockHeld,
        bool managedSession = false
    )
    {
        // Re-reads the parent id at the moment of the call, so a process whose parent differs from
        // expectedParent refuses before opening anything.
        if (GetParentProcessId(Process.GetCurrentProcess().Id) != expectedParent)
        {
            throw new NativeFailure(65);
        }
        // This handle is the source of the parent's process proof and the target of every handle
        // duplication. It is also polled for liveness and waited on by the watcher thread.
        IntPtr currentParent = OpenProcess(
            0x00101040u,
            false,
            unchecked((uint)expectedParent)
        );
        if (currentParent == IntPtr.Zero)
        {
            throw new NativeFailure(65);
        }
        // Holds the parent-side values of the guard handles that were duplicated into the parent,
        // so later code can close them there again.
        List<IntPtr> accountTransferHandles = new List<IntPtr>();
        // Becomes true only after the pipe client connects, and decides whether a refusal goes
        // over the pipe or to stdout.
        bool printedPeer = false;
        // Set after a successful release close, so the finally block does not try to close the
        // transfers a second time.
        bool transfersClosed = false;
        // Once true, the catch block rethrows, and the finally block leaves the parent's transfers
        // and the parent handle open.
        bool installationCommitted = false;
        RaldaniaAccountFileBoundary authority = null;
        NamedPipeServerStream pipe = null;
        byte[] authenticityKey = null;
        string sessionNonce = null;
        try
        {
            // Under the idle-account profile the deadline comes from IdentityBudget applied to the
            // startup timeout; otherwise the plain startup timeout is used. The console writes and
            // the connection wait share this deadline.
            long deadlineTicks = DeadlineAfter(RuntimeProfileChild.IdleAccount
                ? RuntimeProfileChild.IdentityBudget(StartupHandshakeTimeoutMilliseconds)
                : StartupHandshakeTimeoutMilliseconds);
            TokenIdentity wrapperIdentity = ReadCurrentIdentity();
            // The token of this process must be an ordinary identity and must equal the identity
            // read from the parent's proof. Either mismatch ends with 65.
            RequireOrdinaryIdentity(wrapperIdentity, 65);
            ProcessProof wrapperProof = ReadProcessProof(currentParent, expectedParent);
            RequireSameIdentity(wrapperIdentity, wrapperProof.Identity, 65);
            RequireProcessAlive(currentParent, 65);
            Process currentProcess = Process.GetCurrentProcess();
            ProcessProof brokerProof;
            // Disposes the Process object even when reading its proof throws.
            try
            {
                brokerProof = ReadProcessProof(currentProcess.Handle, currentProcess.Id);
            }
            finally
            {
                if (currentProcess != null)
                {
                    currentProcess.Dispose();
                }
            }
            // The nonce names the pipe and is echoed in every handshake line. The 32 random bytes
            // authenticate the framed or line messages, and the finally block clears them.
            sessionNonce = NewAccountNonce();
            authenticityKey = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(authenticityKey);
            }
            pipe = CreateOwnedPipe(
                "raldania-account-private-v1-" + sessionNonce,
                wrapperIdentity,
                StartupHandshakeTimeoutMilliseconds,
                1,
                true
            );
            // Starts the asynchronous wait before the pipe name is printed, so a client that
            // connects as soon as it reads stdout meets a pending wait.
            IAsyncResult connected = pipe.BeginWaitForConnection(null, null);
            Stream console = Console.OpenStandardOutput();
            WriteAsciiLine(
                console,
                BuildIdentityLine(brokerProof, wrapperProof),
                deadlineTicks
            );
            // Prints the tag, a tab, the nonce, a tab, and the key as lowercase hex without
            // dashes. For example, key bytes 0A FF print as "0aff"; 32 bytes give 64 hex
            // characters. V3 marks a managed session.
            WriteAsciiLine(
                console,
                (managedSession ? "RALDANIA_ACCOUNT_PEER_V3\t" : "RALDANIA_ACCOUNT_PEER_V2\t")
                    + sessionNonce + "\t"
                    + BitConverter.ToString(authenticityKey)
                        .Replace("-", "").ToLowerInvariant(),
                deadlineTicks
            );
            // Passes the parent handle with the deadline. A false result, whether from a timeout
            // or a failed wait, is treated as a refusal with 65.
            if (!CompleteWaitForConnection(
                    pipe, connected, currentParent, deadlineTicks, null
                ))
            {
                throw new NativeFailure(65);
            }
            printedPeer = true;
            // The first pipe line may be at most 128 bytes. It must repeat the version tag and the
            // nonce, followed by "external" or "native" to match externalLockHeld, as in
            // "RALDANIA_ACCOUNT_BEGIN_V2\t<nonce>\tnative". Any other text ends with 67.
            string begin = ReadAsciiLine(pipe, 128, deadlineTicks);
            if (!FixedEquals(begin, (managedSession
                    ? "RALDANIA_ACCOUNT_BEGIN_V3\t"
                    : "RALDANIA_ACCOUNT_BEGIN_V2\t")
                + sessionNonce + "\t"
                + (externalLockHeld ? "external" : "native")))
            {
                throw new NativeFailure(67);
            }
            // Checks that the connected client end belongs to the proven parent and identity
            // before any account data is read.
            VerifyConnectedPrivateParentClient(
                pipe.SafePipeHandle.DangerousGetHandle(),
                currentParent,
                wrapperProof,
                wrapperIdentity
            );
            // Derives the installation root from this executable's path. The managed loop
            // recomputes it for every request and compares the result case-insensitively.
            string installationRoot = RuntimeBrokerHome(
                Process.GetCurrentProcess().MainModule.FileName
            );
            authority = new RaldaniaAccountFileBoundary(
                installationRoot,
                externalLockHeld,
                false
            );
            Dictionary<string, string> documents = authority.ReadSnapshot();
            // The release token is a fresh nonce that is sent only inside the state hello. A
            // release command must return it exactly.
            string releaseAuthenticator = NewAccountNonce();
            // Copies every guard handle into the parent and records each target value. If one
            // duplication fails, the refusal path closes the handles that were already copied.
            foreach (IntPtr handle in authority.GuardHandles)
            {
                IntPtr transfer;
                if (!DuplicateHandle(
                        GetCurrentProcess(),
                        handle,
                        currentParent,
                        out transfer,
                        0,
                        false,
                        2u
                    ))
                {
                    throw new NativeFailure(65);
                }
                accountTransferHandles.Add(transfer);
            }
            // When the parent handle becomes signaled, the whole process exits with code 0.
            // IsBackground keeps this thread from holding the process open on a normal return.
            Thread parentWatcher = new Thread(delegate ()
            {
                if (WaitForSingleObject(currentParent, uint.MaxValue) == WaitObject0)
                {
                    Environment.Exit(0);
                }
            });
            parentWatcher.IsBackground = true;
            parentWatcher.Start();
            if (managedSession)
            {
                bool released = false;
                // In the hello, witness_schema is null when ownership is external; otherwise it
                // carries CredentialWitnessSchema.
                byte[] stateHello = Encoding.UTF8.GetBytes(RuntimeJson(
                    new Dictionary<string, object> {
                        { "release_token", releaseAuthenticator },
                        {
                            "ownership_mode",
                            externalLockHeld ? "external" : "native"
                        },
                        { "documents", documents },
                        {
                            "witness_schema",
                            externalLockHeld
                                ? null
                                : CredentialWitnessSchema
                        }
                    }
                ));
                // Commitment is set before the hello is written. From here on, a failure no longer
                // sends a refusal, and the parent keeps the transferred handles.
                installationCommitted = true;
                try
                {
                    // The hello always uses sequence 0, and the request loop starts at 1. Each
                    // read requires the next sequence number in order.
                    AccountRpcWrite(
                        pipe,
                        authenticityKey,
                        sessionNonce,
                        0,
                        (uint)AccountRpcMessageTypes.RoleDigest,
                        stateHello,
                        false
                    );
                }
                finally
                {
                    Clear(stateHello);
                }
                // Runs until a release returns. If the counter reaches uint.MaxValue the loop ends
                // and the session fails with 67.
                for (uint sequence = 1;
                    sequence < uint.MaxValue;
                    sequence = checked(sequence + 1))
                {
                    uint requestType;
                    byte[] request = AccountRpcRead(
                        pipe,
                        authenticityKey,
                        sessionNonce,
                        sequence,
                        out requestType,
                        false
                    );
                    byte[] response = null;
                    try
                    {
                        AdmitAccountRequest();
                        // Every request, including a release, requires the parent to still be
                        // alive.
                        RequireProcessAlive(currentParent, 65);
                        if (requestType
                            == (uint)AccountRpcMessageTypes.ReleaseRequest)
                        {
                            // A release body must be exactly 64 bytes whose ASCII text matches the
                            // release token. Anything else ends the session with 67.
                            if (request.Length != 64 || !FixedEquals(
                                    Encoding.ASCII.GetString(request),
                                    releaseAuthenticator
                                ))
                            {
                                throw new NativeFailure(67);
                            }
                            // The transfers are closed in the parent and the file boundary is
                            // disposed before ReleaseDone is sent, so the peer sees completion
                            // only after the guards are gone.
                            CloseAccountTransfers(
                                currentParent,
                                accountTransferHandles
                            );
                            transfersClosed = true;
                            authority.Dispose();
                            authority = null;
                            EndAccountRequest();
                            AccountRpcWrite(
                                pipe,
                                authenticityKey,
                                sessionNonce,
                                sequence,
                                (uint)AccountRpcMessageTypes.ReleaseDone,
                                new byte[0],
                                false
                            );
                            return 0;
                        }
                        // After a witness operation reports released, every request other than a
                        // release gets an empty OperationError, and the loop keeps waiting for the
                        // release.
                        if (released)
                        {
                            EndAccountRequest();
                            AccountRpcWrite(
                                pipe,
                                authenticityKey,
                                sessionNonce,
                                sequence,
                                (uint)AccountRpcMessageTypes.OperationError,
                                new byte[0],
                                false
                            );
                            continue;
                        }
                        // A state request must have an empty body.
                        if (requestType
                                == (uint)AccountRpcMessageTypes.StateRequest
                            && request.Length != 0)
                        {
                            throw new NativeFailure(67);
                        }
                        // A changed installation root, or any exception while checking it,
                        // produces an empty OperationError for this sequence. The session itself
                        // keeps running.
                        try
                        {
                            if (!string.Equals(
                                    RuntimeBrokerHome(Process
                                        .GetCurrentProcess()
                                        .MainModule.FileName),
                                    installationRoot,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                throw new NativeFailure(65);
                            }
                        }
                        catch
                        {
                            EndAccountRequest();
                            AccountRpcWrite(
                                pipe,
                                authenticityKey,
                                sessionNonce,
                                sequence,
                                (uint)AccountRpcMessageTypes.OperationError,
                                new byte[0],
                                false
                            );
                            continue;
                        }
                        if (requestType
                            == (uint)AccountRpcMessageTypes.StateRequest)
                        {
                            // Every state response reads a fresh snapshot rather than reusing the
                            // startup documents.
                            response = Encoding.UTF8.GetBytes(RuntimeJson(
                                authority.ReadSnapshot()
                            ));
                        }
                        else if (requestType
                                == (uint)AccountRpcMessageTypes
                                    .WitnessReadRequest
                            || requestType
                                == (uint)AccountRpcMessageTypes
                                    .WitnessWriteRequest)
                        {
                            // Witness reads and writes go through CredentialWitnessOperation,
                            // which can set released so that later requests are answered with
                            // OperationError.
                            response = CredentialWitnessOperation(
                                authority,
                                requestType,
                                request,
                                ReadWitnessCredential,
                                out released
                            );
                        }
                        else if (requestType
                            == (uint)AccountRpcMessageTypes.PreflightRequest)
                        {
                            // Runs ExecuteCredential on the request bytes with the parent handle.
                            // The output stream's whole buffer is cleared, including capacity
                            // beyond the written length.
                            using (MemoryStream preflightInput = new MemoryStream(
                                request,
                                false
                            ))
                            using (MemoryStream preflightOutput = new MemoryStream())
                            {
                                try
                                {
                                    ExecuteCredential(
                                        preflightInput,
                                        preflightOutput,
                                        currentParent,
                                        true
                                    );
                                    response = preflightOutput.ToArray();
                                }
                                finally
                                {
                                    Clear(preflightOutput.GetBuffer());
                                }
                            }
                        }
                        else
                        {
                            // An unknown request type ends the session with 67. Because commitment
                            // is already set, the exception propagates.
                            throw new NativeFailure(67);
                        }
                        EndAccountRequest();
                        // Each response type pairs with its request type: StateRequest gives
                        // StateResponse, WitnessReadRequest gives WitnessReadOutcome, and
                        // PreflightRequest gives PreflightOutcome. Only WitnessWriteRequest
                        // reaches the last branch, which gives WitnessWriteOutcome.
                        AccountRpcWrite(
                            pipe,
                            authenticityKey,
                            sessionNonce,
                            sequence,
                            (uint)((requestType
                                    == (uint)AccountRpcMessageTypes.StateRequest
                                ? AccountRpcMessageTypes.StateResponse
                                : requestType == (uint)
                                    AccountRpcMessageTypes.WitnessReadRequest
                                ? AccountRpcMessageTypes.WitnessReadOutcome
                                : requestType == (uint)
                                    AccountRpcMessageTypes.PreflightRequest
                                ? AccountRpcMessageTypes.PreflightOutcome
                                : AccountRpcMessageTypes
                                    .WitnessWriteOutcome)),
                            response,
                            false
                        );
                    }
                    finally
                    {
                        // Request and response buffers are cleared on every path, including
                        // throws.
                        Clear(request);
                        Clear(response);
                        EndAccountRequest();
                    }
                }
                throw new NativeFailure(67);
            }
            // The line protocol sends a single authenticated STATE line with sequence 0. It has no
            // witness schema field.
            string stateLine = AccountResponseLine(
                authenticityKey,
                sessionNonce,
                0,
                "STATE",
                RuntimeJson(new Dictionary<string, object> {
                    { "release_token", releaseAuthenticator },
                    {
                        "ownership_mode",
                        externalLockHeld ? "external" : "native"
                    },
                    { "documents", documents }
                })
            );
            byte[] stateHelloLine = Encoding.ASCII.GetBytes(stateLine + "\n");
            // The size check runs before commitment, so an oversized snapshot still leads to a
            // refusal and the handles are taken back.
            if (stateHelloLine.Length > MaximumFrameBytes)
            {
                throw new NativeFailure(67);
            }
            installationCommitted = true;
            try
            {
                pipe.Write(stateHelloLine, 0, stateHelloLine.Length);
                pipe.Flush();
            }
            finally
            {
                Clear(stateHelloLine);
            }
            // Reads the release command one byte at a time up to LF. It rejects end of stream,
            // bytes above 0x7F, CR, and any command longer than 96 characters.
            StringBuilder command = new StringBuilder();
            while (true)
            {
                int value = pipe.ReadByte();
                if (value == 10)
                {
                    break;
                }
                if (value < 0 || value > 0x7f || value == 13 || command.Length >= 96)
                {
                    throw new NativeFailure(67);
                }
                command.Append((char)value);
            }
            if (!FixedEquals(
                    command.ToString(),
                    "RALDANIA_ACCOUNT_RELEASE_V1\t" + releaseAuthenticator))
            {
                throw new NativeFailure(67);
            }
            // As in the managed release, the guards are closed and the boundary disposed before
            // RELEASED is sent, with sequence 1.
            CloseAccountTransfers(currentParent, accountTransferHandles);
            transfersClosed = true;
            authority.Dispose();
            authority = null;
            WriteAsciiLine(
                pipe,
                AccountResponseLine(
                    authenticityKey,
                    sessionNonce,
                    1,
                    "RELEASED",
                    ""
                ),
                DeadlineAfter(StartupHandshakeTimeoutMilliseconds)
            );
            return 0;
        }
        catch
        {
            // Before commitment, every failure is turned into exit code 65 after the transfers are
            // taken back and the boundary is disposed.
            if (installationCommitted)
            {
                throw;
            }
            CloseAccountTransfers(currentParent, accountTransferHandles);
            if (authority != null)
            {
                authority.Dispose();
                authority = null;
            }
            // The refusal goes over the strongest channel already set up: a Refused frame, a
            // REFUSED line on the pipe, or a plain stdout line if no client connected. Errors
            // while sending it are ignored.
            try
            {
                if (printedPeer && managedSession)
                {
                    AccountRpcWrite(
                        pipe,
                        authenticityKey,
                        sessionNonce,
                        0,
                        (uint)AccountRpcMessageTypes.Refused,
                        new byte[0],
                        false
                    );
                }
                else if (printedPeer)
                {
                    WriteAsciiLine(
                        pipe,
                        AccountResponseLine(
                            authenticityKey,
                            sessionNonce,
                            0,
                            "REFUSED",
                            ""
                        ),
                        DeadlineAfter(StartupHandshakeTimeoutMilliseconds)
                    );
                }
                else
                {
                    WriteAsciiLine(
                        Console.OpenStandardOutput(),
                        "RALDANIA_ACCOUNT_REFUSED_V1",
                        DeadlineAfter(StartupHandshakeTimeoutMilliseconds)
                    );
                }
            }
            catch
            {
            }
            return 65;
        }
        finally
        {
            // After a committed session fails, the transfers are left open in the parent.
            if (!transfersClosed && !installationCommitted)
            {
                CloseAccountTransfers(currentParent, accountTransferHandles);
            }
            if (authority != null)
            {
                authority.Dispose();
            }
            if (pipe != null)
            {
                pipe.Dispose();
            }
            Clear(authenticityKey);
            // After commitment the parent handle stays open, so the watcher thread's wait still
            // has a valid handle.
            if (!installationCommitted)
            {
                CloseHandle(currentParent);
            }
        }
    }

    /// <summary>
    /// Walks the list from its end so that RemoveAt does not shift entries not yet visited. Each
    /// parent-side value is duplicated back into this process and the local copy is closed. Handled
    /// entries are removed, so the repeat call in the finally block only sees leftovers. A failed
    /// duplication throws 65 and leaves the remaining entries in the list. A failed close throws
    /// only when checkedClose is set.
    /// </summary>
    private static void CloseAccountTransfers(
        IntPtr parent,
        List<IntPtr> handles,
        bool checkedClose = false
    )
    {
        for (int index = handles.Count - 1; index >= 0; index--)
        {
            IntPtr local;
            if (!DuplicateHandle(
                    parent,
                    handles[index],
                    GetCurrentProcess(),
                    out local,
                    0,
                    false,
                    3u))
            {
                throw new NativeFailure(65);
            }
            if (!CloseHandle(local) && checkedClose)
            {
                throw new NativeFailure(65);
            }
            handles.RemoveAt(index);
        }
    }

    /// <summary>
    /// Loads JavaScriptSerializer by its assembly-qualified name and throws if the type cannot be
    /// found. Each call builds a new instance limited to 262144 characters of JSON and 32 levels of
    /// nesting.
    /// </summary>
    private static object RuntimeSerializer()
    {
        Type type = System.Type.GetType(
            "System.Web.Script.Serialization.JavaScriptSerializer, " +
            "System.Web.Extensions, Version=4.0.0.0, Culture=neutral, " +
            "PublicKeyToken=31bf3856ad364e35",
            true
        );
        object serializer = Activator.CreateInstance(type);
        type.GetProperty("MaxJsonLength").SetValue(
            serializer,
            262144,
            null
        );
        type.GetProperty("RecursionLimit").SetValue(serializer, 32, null);
        return serializer;
    }

    /// <summary>
    /// Also used to quote single strings for the canonical digest; for example,
    /// RuntimeJson("1.2.3") yields "\"1.2.3\"" with the quotes.
    /// </summary>
    private static string RuntimeJson(object value)
    {
        object serializer = RuntimeSerializer();
        System.Reflection.MethodInfo serialize = serializer.GetType().GetMethod(
            "Serialize",
            new Type[] { typeof(object) }
        );
        return (string)serialize.Invoke(serializer, new object[] { value });
    }

    /// <summary>
    /// Applies the same 262144-character cap before parsing. Only a top-level JSON object is
    /// accepted; arrays, scalars and null throw runtime_input_invalid.
    /// </summary>
    private static Dictionary<string, object> RuntimeParse(string text)
    {
        if (text == null || text.Length > 262144)
        {
            throw new IOException("runtime_input_invalid");
        }
        object serializer = RuntimeSerializer();
        object value = serializer.GetType().GetMethod("DeserializeObject").Invoke(
            serializer,
            new object[] { text }
        );
        Dictionary<string, object> parsed = value as Dictionary<string, object>;
        if (parsed == null)
        {
            throw new IOException("runtime_input_invalid");
        }
        return parsed;
    }

    /// <summary>
    /// A missing key, a null value or any non-string value throws runtime_field_invalid.
    /// </summary>
    private static string RuntimeString(
        Dictionary<string, object> value,
        string key
    )
    {
        object item;
        if (!value.TryGetValue(key, out item) || !(item is string))
        {
            throw new IOException("runtime_field_invalid");
        }
        return (string)item;
    }

    /// <summary>
    /// Walks from the path root one component at a time. It rejects a reparse point at any level.
    /// Every component before the last must be a directory, and the last must be a directory
    /// exactly when the directory argument is true. With missing set, the first absent component
    /// ends the check successfully. For example, with C:\a\b\c where b does not exist, only a is
    /// examined.
    /// </summary>
    private static void RuntimeOrdinary(
        string value,
        bool directory,
        bool missing
    )
    {
        string absolute = Path.GetFullPath(value);
        string current = Path.GetPathRoot(absolute);
        string[] rest = absolute.Substring(current.Length).Split(
            Path.DirectorySeparatorChar
        );
        foreach (string part in rest)
        {
            if (part.Length == 0)
            {
                continue;
            }
            current = Path.Combine(current, part);
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (FileNotFoundException)
            {
                if (missing)
                {
                    return;
                }
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                if (missing)
                {
                    return;
                }
                throw;
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("runtime_reparse_path");
            }
            bool isDirectory = (attributes & FileAttributes.Directory) != 0;
            // The final component is found by a case-insensitive comparison with the full path,
            // and intermediate components must always be directories.
            if ((string.Equals(current, absolute, StringComparison.OrdinalIgnoreCase)
                ? directory
                : true) != isDirectory)
            {
                throw new IOException("runtime_path_type");
            }
        }
    }

    /// <summary>
    /// Returns an absolute home path whose existing part is resolved to the final path Windows
    /// reports, with any missing trailing parts added back. For example, C:\h\new with new absent
    /// resolves C:\h and then appends new.
    /// </summary>
    private static string RuntimeCanonicalHome(string value)
    {
        if (!Path.IsPathRooted(value))
        {
            throw new IOException("runtime_home_relative");
        }
        RuntimeOrdinary(value, true, true);
        string anchor = Path.GetFullPath(value);
        List<string> suffix = new List<string>();
        // Moves up until an existing directory is found, collecting the missing names in their
        // original order. Reaching the top of the path without finding one throws
        // runtime_home_unavailable.
        while (!Directory.Exists(anchor))
        {
            suffix.Insert(0, Path.GetFileName(anchor));
            anchor = Path.GetDirectoryName(anchor);
            if (anchor == null)
            {
                throw new IOException("runtime_home_unavailable");
            }
        }
        IntPtr handle = CreateFile(
            anchor,
            0,
            7u,
            IntPtr.Zero,
            OpenExisting,
            0x02000000u,
            IntPtr.Zero
        );
        if (handle == InvalidHandleValue)
        {
            throw new IOException("runtime_home_unavailable");
        }
        try
        {
            StringBuilder builder = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(
                handle,
                builder,
                unchecked((uint)builder.Capacity),
                0
            );
            // A result of 0 means the query failed. A length at or above the capacity means the
            // name did not fit, so neither is accepted.
            if (length == 0 || length >= builder.Capacity)
            {
                throw new IOException("runtime_home_unavailable");
            }
            anchor = builder.ToString();
            // Removes the extended-length prefix: \\?\UNC\srv\share becomes \\srv\share, and
            // \\?\C:\x becomes C:\x.
            if (anchor.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            {
                anchor = @"\\" + anchor.Substring(8);
            }
            else if (anchor.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                anchor = anchor.Substring(4);
            }
            foreach (string item in suffix)
            {
                anchor = Path.Combine(anchor, item);
            }
            return anchor;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Accepts exactly three dot-separated decimal numbers without leading zeros. "1.20.0" passes,
    /// while "01.2.3", "1.2" and "1.2.3-x" fail.
    /// </summary>
    private static bool RuntimeVersion(string version)
    {
        return Regex.IsMatch(
            version,
            "^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$"
        );
    }

    /// <summary>
    /// Allows only letters, digits, underscore, dot, hyphen and forward slash. Every segment must
    /// be non-empty, must not be . or .., and must not end in a dot. So "bin/node.exe" passes,
    /// while "/a", "a//b", "a/" and "x." throw.
    /// </summary>
    private static string RuntimeRelative(string value)
    {
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_.\\-/]+$"))
        {
            throw new IOException("runtime_payload_path");
        }
        foreach (string part in value.Split(new char[] { '/' }))
        {
            if (part.Length == 0 || part == "." || part == ".." ||
                part.EndsWith(".", StringComparison.Ordinal))
            {
                throw new IOException("runtime_payload_path");
            }
        }
        return value;
    }

    /// <summary>
    /// The file must be an ordinary, non-reparse regular file. The digest is returned as 64
    /// lowercase hex characters, which is the form the manifest requires.
    /// </summary>
    private static string RuntimeFileHash(string file)
    {
        RuntimeOrdinary(file, false, false);
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 hash = SHA256.Create())
        {
            return BitConverter.ToString(hash.ComputeHash(stream))
                .Replace("-", "")
                .ToLowerInvariant();
        }
    }

    /// <summary>
    /// The files value must be a non-string sequence of at most 4096 objects. Each object needs a
    /// valid relative path, unique regardless of case, and a 64-character lowercase hex sha256. An
    /// empty list throws. The result is sorted by ordinal path, so the canonical digest does not
    /// depend on input order.
    /// </summary>
    private static List<Dictionary<string, object>> RuntimeFiles(
        Dictionary<string, object> payload
    )
    {
        object raw;
        if (!payload.TryGetValue("files", out raw) ||
            !(raw is System.Collections.IEnumerable) || raw is string)
        {
            throw new IOException("runtime_files");
        }
        List<Dictionary<string, object>> files =
            new List<Dictionary<string, object>>();
        HashSet<string> seen = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase
        );
        foreach (object item in (System.Collections.IEnumerable)raw)
        {
            Dictionary<string, object> file =
                item as Dictionary<string, object>;
            // The count check runs before each item is added, so the 4097th item throws.
            if (file == null || files.Count >= 4096)
            {
                throw new IOException("runtime_files");
            }
            string relative = RuntimeRelative(RuntimeString(file, "path"));
            string hash = RuntimeString(file, "sha256");
            if (!seen.Add(relative) ||
                !Regex.IsMatch(hash, "^[a-f0-9]{64}$"))
            {
                throw new IOException("runtime_files");
            }
            files.Add(file);
        }
        if (files.Count == 0)
        {
            throw new IOException("runtime_files");
        }
        files.Sort(new Comparison<Dictionary<string, object>>(delegate (
            Dictionary<string, object> left,
            Dictionary<string, object> right
        )
        {
            return string.CompareOrdinal(
                RuntimeString(left, "path"),
                RuntimeString(right, "path")
            );
        }));
        return files;
    }

    private static void RuntimeVerify(
        string root,
        Dictionary<string, object> payload
    )
    {
        RuntimeVerify(root, payload, true);
    }

    /// <summary>
    /// Checks the root, the version and exactly four entrypoint keys. It then rebuilds the manifest
    /// as canonical JSON in the form
    /// {"version":…,"files":[{"path":…,"sha256":…},…],"entrypoints":{"node":…,"broker":…,"native":…,"client":…}}
    /// and requires its SHA-256 hex to match the payload digest. When verifyAllFiles is false the
    /// files on disk are not hashed; only the manifest digest is checked.
    /// </summary>
    private static void RuntimeVerify(
        string root,
        Dictionary<string, object> payload,
        bool verifyAllFiles
    )
    {
        RuntimeOrdinary(root, true, false);
        string version = RuntimeString(payload, "version");
        if (!RuntimeVersion(version))
        {
            throw new IOException("runtime_version");
        }
        Dictionary<string, object> entries =
            payload["entrypoints"] as Dictionary<string, object>;
        if (entries == null || entries.Count != 4)
        {
            throw new IOException("runtime_entries");
        }
        List<Dictionary<string, object>> files = RuntimeFiles(payload);
        StringBuilder canonical = new StringBuilder(
            "{\"version\":" + RuntimeJson(version) + ",\"files\":["
        );
        for (int index = 0; index < files.Count; index++)
        {
            string relative = RuntimeString(files[index], "path");
            string hash = RuntimeString(files[index], "sha256");
            // Manifest paths use forward slashes, which are converted to the platform separator
            // before each file on disk is hashed.
            if (verifyAllFiles && !FixedEquals(
                    RuntimeFileHash(Path.Combine(
                        root,
                        relative.Replace('/', Path.DirectorySeparatorChar)
                    )),
                    hash))
            {
                throw new IOException("runtime_payload_bytes");
            }
            if (index != 0)
            {
                canonical.Append(',');
            }
            canonical.Append("{\"path\":")
                .Append(RuntimeJson(relative))
                .Append(",\"sha256\":")
                .Append(RuntimeJson(hash))
                .Append('}');
        }
        canonical.Append("],\"entrypoints\":{");
        // The entrypoints are written in this fixed order whatever their order in the payload.
        // Each one must be a valid relative path that is also listed in files.
        string[] names = new string[] { "node", "broker", "native", "client" };
        for (int index = 0; index < names.Length; index++)
        {
            string name = RuntimeRelative(RuntimeString(entries, names[index]));
            if (files.FindIndex(delegate (Dictionary<string, object> file)
            {
                return RuntimeString(file, "path") == name;
            }) < 0)
            {
                throw new IOException("runtime_entry_not_admitted");
            }
            if (index != 0)
            {
                canonical.Append(',');
            }
            canonical.Append(RuntimeJson(names[index]))
                .Append(':')
                .Append(RuntimeJson(name));
        }
        canonical.Append("}}");
        if (!FixedEquals(
                Sha256Hex(canonical.ToString()),
                RuntimeString(payload, "digest")))
        {
            throw new IOException("runtime_payload_digest");
        }
    }

    /// <summary>
    /// Checks the file size before reading. The decoder throws on invalid UTF-8 instead of
    /// replacing bytes.
    /// </summary>
    private static Dictionary<string, object> RuntimeReadRecord(
        string file
    )
    {
        RuntimeOrdinary(file, false, false);
        FileInfo info = new FileInfo(file);
        if (info.Length > 262144)
        {
            throw new IOException("runtime_record_size");
        }
        return RuntimeParse(File.ReadAllText(file, new UTF8Encoding(false, true)));
    }

    /// <summary>
    /// Writes the JSON and a newline to a uniquely named temporary file opened with CreateNew,
    /// flushes it to disk, then moves it into place. File.Move fails when the target already
    /// exists, so an existing record is never overwritten. The temporary file is deleted on
    /// failure.
    /// </summary>
    private static void RuntimeWriteNew(string file, object value)
    {
        RuntimeOrdinary(Path.GetDirectoryName(file), true, false);
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] bytes = new UTF8Encoding(false, true).GetBytes(
            RuntimeJson(value) + "\n"
        );
        using (FileStream stream = new FileStream(
            temporary,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None
        ))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        try
        {
            File.Move(temporary, file);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }

    /// <summary>
    /// The wait is added to the current tick count to form an absolute deadline. An Abandoned
    /// outcome, or an Acquired outcome when the caller reports an abandoned controller, records the
    /// abandonment and requires recovery. Any other outcome except Acquired throws an error named
    /// after the lowercased outcome. On success the caller owns the returned lock and must dispose
    /// it.
    /// </summary>
    private static RuntimeSerialization RuntimeControllerSerialization(
        string home,
        int wait,
        bool abandonedController
    )
    {
        RuntimeSerialization lifetime = RuntimeSerialization.CreateController(
            home,
            RuntimeSerialization.GetTickCount64() + unchecked((ulong)wait)
        );
        try
        {
            if (lifetime.Outcome == RuntimeSerialization.Result.Abandoned ||
                abandonedController &&
                lifetime.Outcome == RuntimeSerialization.Result.Acquired)
            {
                lifetime.RecordAbandonment(home);
                throw new IOException("runtime_servicing_recovery_required");
            }
            if (lifetime.Outcome != RuntimeSerialization.Result.Acquired)
            {
                throw new IOException(
                    "runtime_serialization_" +
                    lifetime.Outcome.ToString().ToLowerInvariant()
                );
            }
            lifetime.RequireOwned();
            return lifetime;
        }
        catch
        {
            lifetime.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Zero handles make the lifetime and work markers be read from their files instead of from
    /// held handles.
    /// </summary>
    private static Dictionary<string, object> RuntimeServicingRead(
        string home,
        Dictionary<string, object> pointer
    )
    {
        return RuntimeServicingRead(
            home,
            pointer,
            IntPtr.Zero,
            IntPtr.Zero
        );
    }

    /// <summary>
    /// The servicing record must have exactly nine fields, the v1 schema, this home, and the
    /// COMMITTED state. Its generation must be non-zero canonical decimal, so "007" fails because
    /// it reformats to "7". Its owner SID hash must match the current user, its version and digest
    /// must match the pointer, and both marker identities must match. Any difference throws
    /// runtime_servicing_recovery_required.
    /// </summary>
    private static Dictionary<string, object> RuntimeServicingRead(
        string home,
        Dictionary<string, object> pointer,
        IntPtr lifetime,
        IntPtr work
    )
    {
        string servicing = Path.Combine(home, "state", "runtime");
        Dictionary<string, object> record =
            RuntimeSerialization.ReadRecord(
                Path.Combine(servicing, "servicing.json")
            );
        ulong generation;
        if (record.Count != 9 ||
            RuntimeString(record, "schema_version") !=
                "raldania.runtime-servicing.v1" ||
            RuntimeString(record, "installation_root") != home ||
            RuntimeString(record, "state") != "COMMITTED" ||
            !ulong.TryParse(
                RuntimeString(record, "generation"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out generation
            ) ||
            generation == 0 ||
            generation.ToString(
                CultureInfo.InvariantCulture
            ) != RuntimeString(record, "generation") ||
            !FixedEquals(
                RuntimeString(record, "owner_sid_hash"),
                ReadCurrentIdentity().UserSidHash
            ) ||
            RuntimeString(record, "version") !=
                RuntimeString(pointer, "version") ||
            RuntimeString(record, "digest") !=
                RuntimeString(pointer, "digest") ||
            RuntimeString(record, "lifetime_identity") !=
                (lifetime == IntPtr.Zero
                    ? RuntimeSerialization.Marker(
                        Path.Combine(servicing, "lifetime.v1"),
                        false
                    )
                    : RuntimeSerialization.HeldMarker(
                        lifetime,
                        Path.Combine(servicing, "lifetime.v1")
                    )) ||
            RuntimeString(record, "work_identity") !=
                (work == IntPtr.Zero
                    ? RuntimeSerialization.Marker(
                        Path.Combine(servicing, "work.v1"),
                        false
                    )
                    : RuntimeSerialization.HeldMarker(
                        work,
                        Path.Combine(servicing, "work.v1")
                    )))
        {
            throw new IOException("runtime_servicing_recovery_required");
        }
        return record;
    }

    /// <summary>
    /// Reduces a payload to the two fields that the current pointer file stores.
    /// </summary>
    private static Dictionary<string, object> RuntimePointer(
        Dictionary<string, object> payload
    )
    {
        return new Dictionary<string, object> {
            { "version", RuntimeString(payload, "version") },
            { "digest", RuntimeString(payload, "digest") }
        };
    }

    /// <summary>
    /// Accepts an earlier acquisition only if several conditions hold. The admission record must
    /// have five fields, the v2 schema and this home. Its payload must have a valid version. Its
    /// owner must be the current ordinary user. The installed files must fully verify under
    /// runtime\version, and the current file must exist with exactly the same version and digest.
    /// Any other case throws incomplete_acquisition.
    /// </summary>
    private static Dictionary<string, object> RuntimeExisting(
        string home,
        string runtime,
        string admission,
        string current
    )
    {
        Dictionary<string, object> record = RuntimeReadRecord(admission);
        if (record.Count != 5 ||
            RuntimeString(record, "schema_version") !=
                "raldania.plugin-runtime-admission.v2" ||
            RuntimeString(record, "installation_root") != home)
        {
            throw new IOException("incomplete_acquisition");
        }
        Dictionary<string, object> payload =
            record["payload"] as Dictionary<string, object>;
        if (payload == null ||
            !RuntimeVersion(RuntimeString(payload, "version")))
        {
            throw new IOException("incomplete_acquisition");
        }
        TokenIdentity identity = ReadCurrentIdentity();
        RequireOrdinaryIdentity(identity, 65);
        if (!FixedEquals(
                RuntimeString(record, "owner_sid_hash"),
                identity.UserSidHash))
        {
            throw new IOException("incomplete_acquisition");
        }
        RuntimeVerify(Path.Combine(runtime, RuntimeString(payload, "version")), payload);
        Dictionary<string, object> pointer = RuntimePointer(payload);
        if (File.Exists(current))
        {
            Dictionary<string, object> currentRecord = RuntimeReadRecord(current);
            if (currentRecord.Count != 2 ||
                RuntimeString(currentRecord, "version") !=
                    RuntimeString(pointer, "version") ||
                RuntimeString(currentRecord, "digest") !=
                    RuntimeString(pointer, "digest"))
            {
                throw new IOException("incomplete_acquisition");
            }
        }
        else
        {
            throw new IOException("incomplete_acquisition");
        }
        return pointer;
    }

    /// <summary>
    /// Reports at most 128 top-level staging directories. The version is the part of the name
    /// before ".staging-"; for example, "1.4.0.staging-ab" gives "1.4.0". A directory whose own
    /// path is a reparse point is reported with null count and time and marked partial, without
    /// being traversed.
    /// </summary>
    private static object[] RuntimeLeftovers(string runtime)
    {
        List<object> output = new List<object>();
        if (!Directory.Exists(runtime))
        {
            return output.ToArray();
        }
        foreach (string path in Directory.GetDirectories(
            runtime,
            "*.staging-*",
            SearchOption.TopDirectoryOnly
        ))
        {
            if (output.Count >= 128)
            {
                break;
            }
            FileAttributes attributes = File.GetAttributes(path);
            string name = Path.GetFileName(path);
            int marker = name.IndexOf(
                ".staging-",
                StringComparison.OrdinalIgnoreCase
            );
            // Skips names where the marker text cannot be found, even though the search pattern
            // matched them.
            if (marker < 0)
            {
                continue;
            }
            string version = name.Substring(0, marker);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                output.Add(new Dictionary<string, object> {
                    { "path", path },
                    { "version", version },
                    { "file_count", null },
                    { "oldest_mtime", null },
                    { "metadata_partial", true }
                });
                continue;
            }
            int count = 0;
            int children = 0;
            bool partialMetadata = false;
            DateTime oldest = Directory.GetLastWriteTimeUtc(path);
            Stack<string> directories = new Stack<string>();
            directories.Push(path);
            // Walks depth-first with an explicit stack, counting files and tracking the oldest
            // write time. Child reparse points are skipped and never entered. The walk stops once
            // more than 4096 entries have been seen.
            while (directories.Count > 0 && children < 4096)
            {
                string directory = directories.Pop();
                foreach (string child in Directory.EnumerateFileSystemEntries(directory))
                {
                    children++;
                    if (children > 4096)
                    {
                        partialMetadata = true;
                        break;
                    }
                    FileAttributes childAttributes = File.GetAttributes(child);
                    if ((childAttributes & FileAttributes.ReparsePoint) != 0)
                    {
                        partialMetadata = true;
                        continue;
                    }
                    DateTime modified = File.GetLastWriteTimeUtc(child);
                    if (modified < oldest)
                    {
                        oldest = modified;
                    }
                    if ((childAttributes & FileAttributes.Directory) != 0)
                    {
                        directories.Push(child);
                    }
                    else
                    {
                        count++;
                    }
                }
            }
            // A walk that stopped with directories still on the stack is marked partial too. The
            // time is written in the round-trip "o" format.
            partialMetadata = partialMetadata || directories.Count > 0;
            output.Add(new Dictionary<string, object> {
                { "path", path },
                { "version", version },
                { "file_count", count },
                { "metadata_partial", partialMetadata },
                { "oldest_mtime", oldest.ToString("o", CultureInfo.InvariantCulture) }
            });
        }
        return output.ToArray();
    }

    /// <summary>
    /// Validates the relative path and requires it to be listed in the payload's files. It then
    /// maps it under root and, unless verifyBytes is false, checks the file's SHA-256 against the
    /// listed hash before returning the full path. The payload digest itself is not checked here.
    /// </summary>
    private static string RuntimeLaunchFile(
        string root,
        Dictionary<string, object> payload,
        string relative,
        bool verifyBytes = true
    )
    {
        RuntimeRelative(relative);
        List<Dictionary<string, object>> files = RuntimeFiles(payload);
        Dictionary<string, object> admitted = files.Find(
            delegate (Dictionary<string, object> file)
            {
                return RuntimeString(file, "path") == relative;
            }
        );
        if (admitted == null)
        {
            throw new IOException("runtime_entry_not_admitted");
        }
        string file = Path.Combine(
            root,
            relative.Replace('/', Path.DirectorySeparatorChar)
        );
        if (verifyBytes && !FixedEquals(
                RuntimeFileHash(file),
                RuntimeString(admitted, "sha256")))
        {
            throw new IOException("runtime_payload_bytes");
        }
        return file;
    }

    /// <summary>
    /// Adds to RuntimeVersion a cap of 2^53 − 1 on each component, so every part stays exactly
    /// representable as a double. Parts too large even for long also fail, as in
    /// "1.0.9007199254740992".
    /// </summary>
    private static bool RuntimeLaunchVersion(string value)
    {
        if (!RuntimeVersion(value))
        {
            return false;
        }
        foreach (string part in value.Split(new char[] { '.' }))
        {
            long number;
            if (!long.TryParse(part, out number) ||
                number > 9007199254740991L)
            {
                return false;
            }
        }
        return true;
    }
}
