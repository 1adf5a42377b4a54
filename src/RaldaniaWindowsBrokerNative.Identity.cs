/*
 * Checks that Windows processes and named-pipe clients are who they claim to be, parses
 * tab-separated control lines, and builds the identity and ready lines sent back. A process is
 * captured as a ProcessProof: its id, its creation FILETIME, a SHA-256 of its upper-cased full
 * image path, and its token identity. Later checks read a fresh proof through an open handle and
 * compare the creation time and image hash, so a process id reused by another program does not
 * pass. Failures throw NativeFailure with an exit code: 64 for malformed control lines, 65 for
 * most identity reads, and 66 for most presence checks. Token reads ask GetTokenInformation for
 * the size first, then fill a buffer that ZeroAndFree releases.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// Returns false when the id names no process, or names a process with a different creation
    /// time than the proof. Returns true when the process is running and matches. A matching
    /// creation time with a different image hash throws 66 rather than returning false. A proof
    /// read that fails while the process is still running counts as present.
    /// </summary>
    private static bool IsExactProcessPresent(ProcessProof expected)
    {
        IntPtr handle = OpenProcess(ProcessSynchronize | ProcessQueryLimitedInformation, false, unchecked((uint)expected.ProcessId));
        if (handle == IntPtr.Zero)
        {
            // OpenProcess reports ErrorInvalidParameter when no process has this id, so that case
            // means absent. Any other open error throws.
            if (Marshal.GetLastWin32Error() == ErrorInvalidParameter) return false;
            throw new NativeFailure(66);
        }

        try
        {
            if (!IsProcessAlive(handle)) return false;

            ProcessProof current;
            try
            {
                current = ReadProcessProof(handle, expected.ProcessId);
            }
            catch (NativeFailure)
            {
                // The read failed, so the process's exit status is checked again before any answer
                // is given. An exited process is absent, and one still running is reported as
                // present.
                if (!IsProcessAlive(handle)) return false;
                return true;
            }

            // The handle keeps this process object, but the process can still exit during the
            // read, so liveness is checked again. A process id reused before OpenProcess gets a
            // new creation time. For example, expected 133000000000000000 against a current
            // 133000000500000000 returns false.
            if (!IsProcessAlive(handle)) return false;
            if (current.CreationFileTime != expected.CreationFileTime) return false;
            if (!FixedEquals(current.ImagePathHash, expected.ImagePathHash))
            {
                throw new NativeFailure(66);
            }

            return true;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Walks a Toolhelp process snapshot and throws 66 if another process named
    /// raldania_windows_broker_native.exe (case-insensitive) has the expected image hash and the
    /// same user SID hash as this process. Candidates that exit during the walk are skipped. This
    /// process is excluded by its process id.
    /// </summary>
    private static void RequireNoMatchingHelperProcess(
        string expectedImagePathHash,
        TokenIdentity currentIdentity)
    {
        int currentProcessId = Process.GetCurrentProcess().Id;
        IntPtr snapshot = CreateToolhelp32Snapshot(ToolhelpSnapshotProcess, 0u);
        if (snapshot == InvalidHandleValue) throw new NativeFailure(66);
        try
        {
            ProcessEntry32 entry = new ProcessEntry32();
            // Process32First and Process32Next need Size set to the structure size, and it is set
            // again at the end of each pass.
            entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            if (!Process32First(snapshot, ref entry))
            {
                throw new NativeFailure(66);
            }

            do
            {
                // An id above int.MaxValue becomes 0. The test below rejects 0, so those entries
                // are skipped along with process id 0 itself.
                int candidateProcessId = entry.ProcessId <= int.MaxValue
                    ? unchecked((int)entry.ProcessId)
                    : 0;
                if (candidateProcessId > 0
                    && candidateProcessId != currentProcessId
                    && string.Equals(
                        entry.ExeFile,
                        "raldania_windows_broker_native.exe",
                        StringComparison.OrdinalIgnoreCase))
                {
                    IntPtr handle = OpenProcess(
                        ProcessSynchronize | ProcessQueryLimitedInformation,
                        false,
                        entry.ProcessId);
                    if (handle != IntPtr.Zero)
                    {
                        try
                        {
                            if (IsProcessAlive(handle))
                            {
                                ProcessProof candidate;
                                try
                                {
                                    candidate = ReadProcessProof(
                                        handle,
                                        candidateProcessId);
                                }
                                catch (NativeFailure)
                                {
                                    // A candidate that exited mid-read is ignored. The finally
                                    // block closes its handle, and the loop moves to the next
                                    // entry. A read failure on a running candidate is rethrown.
                                    if (!IsProcessAlive(handle)) continue;
                                    throw;
                                }
                                if (FixedEquals(
                                        candidate.ImagePathHash,
                                        expectedImagePathHash)
                                    && FixedEquals(
                                        candidate.Identity.UserSidHash,
                                        currentIdentity.UserSidHash))
                                {
                                    throw new NativeFailure(66);
                                }
                            }
                        }
                        catch (NativeFailure)
                        {
                            throw;
                        }
                        catch
                        {
                            // An unexpected exception is ignored only if the candidate has exited.
                            // If it is still running, it cannot be cleared, so the walk fails with
                            // 66.
                            if (IsProcessAlive(handle))
                            {
                                throw new NativeFailure(66);
                            }
                        }
                        finally
                        {
                            CloseHandle(handle);
                        }
                    }
                    else if (Marshal.GetLastWin32Error() != ErrorInvalidParameter)
                    {
                        throw new NativeFailure(66);
                    }
                }

                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            }
            while (Process32Next(snapshot, ref entry));

            // Process32Next returning false with ErrorNoMoreFiles marks a complete walk. Any other
            // error means the enumeration stopped early, so no clean result can be given.
            if (Marshal.GetLastWin32Error() != ErrorNoMoreFiles)
            {
                throw new NativeFailure(66);
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <summary>
    /// Polls until no server has this pipe name, or throws 66. An open that succeeds proves a
    /// listener exists. Errors 2 and 3 end the wait with the pipe absent. A busy pipe means a
    /// server exists but has no free instance, so the loop retries every 10 ms until the deadline.
    /// With a 100 ms timeout, that is roughly ten attempts.
    /// </summary>
    private static void RequirePipeAbsent(string pipeLeaf, int timeoutMilliseconds)
    {
        long deadline = DeadlineAfter(timeoutMilliseconds);
        while (true)
        {
            // SecurityIdentification with SecuritySqosPresent lets a server that accepts this
            // probe identify this process but not impersonate it.
            IntPtr handle = CreateFile(
                "\\\\.\\pipe\\" + pipeLeaf,
                0xC0000000u,
                0u,
                IntPtr.Zero,
                OpenExisting,
                SecuritySqosPresent | SecurityIdentification,
                IntPtr.Zero);
            if (handle != InvalidHandleValue)
            {
                // The handle is closed before throwing, so the probe does not keep a pipe instance
                // occupied.
                CloseHandle(handle);
                throw new NativeFailure(66);
            }

            int error = Marshal.GetLastWin32Error();
            if (error == 2 || error == 3) return;
            if (error != ErrorPipeBusy || RemainingMillisecondsOrZero(deadline) == 0)
            {
                throw new NativeFailure(66);
            }
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Confirms that the client on a connected private pipe is the expected parent running as this
    /// user, and throws 65 on any mismatch. First, the client process id and session reported by
    /// the pipe must match the parent proof and this session. Next, the parent handle is re-read
    /// and must show the same creation time, image hash and token identity. Finally, the client's
    /// token, obtained by impersonating it, must equal this process's identity and report the same
    /// session as the pipe.
    /// </summary>
    private static void VerifyConnectedPrivateParentClient(
        IntPtr pipeHandle,
        IntPtr parentHandle,
        ProcessProof parentProof,
        TokenIdentity currentIdentity)
    {
        uint clientProcessId;
        uint clientSessionId;
        if (!GetNamedPipeClientProcessId(pipeHandle, out clientProcessId)
            || clientProcessId != unchecked((uint)parentProof.ProcessId)
            || !GetNamedPipeClientSessionId(pipeHandle, out clientSessionId)
            || clientSessionId != currentIdentity.SessionId)
        {
            throw new NativeFailure(65);
        }

        RequireProcessAlive(parentHandle, 65);
        // The parent is re-read through the handle held since startup. Combined with the pid check
        // above, this confirms that the pipe client is the same process object and not a later
        // process with a reused id.
        ProcessProof parentAfter = ReadProcessProof(parentHandle, parentProof.ProcessId);
        if (parentAfter.CreationFileTime != parentProof.CreationFileTime
            || !FixedEquals(parentAfter.ImagePathHash, parentProof.ImagePathHash))
        {
            throw new NativeFailure(65);
        }
        RequireSameIdentity(currentIdentity, parentAfter.Identity, 65);

        // Impersonation changes the token of the current thread. The finally block below must
        // always revert it.
        if (!ImpersonateNamedPipeClient(pipeHandle))
        {
            throw new NativeFailure(65);
        }
        IntPtr impersonatedToken = IntPtr.Zero;
        try
        {
            // OpenAsSelf is true, so the token is opened with this process's own
            // access and not the client's.
            if (!OpenThreadToken(
                    GetCurrentThread(),
                    TokenQuery,
                    true,
                    out impersonatedToken))
            {
                throw new NativeFailure(65);
            }
            TokenIdentity impersonated = ReadTokenIdentity(impersonatedToken);
            RequireSameIdentity(currentIdentity, impersonated, 65);
            // This compares the session in the impersonated token with the session the pipe
            // reported, not only with this process's session.
            if (impersonated.SessionId != clientSessionId)
            {
                throw new NativeFailure(65);
            }
        }
        finally
        {
            if (impersonatedToken != IntPtr.Zero)
            {
                CloseHandle(impersonatedToken);
            }
            // If RevertToSelf fails, this thread would keep running under the client's token. The
            // process therefore ends at once with code 68 instead of throwing to callers.
            if (!RevertToSelf())
            {
                TerminateWithoutMessage(68u);
            }
        }
    }

    /// <summary>
    /// Builds an eleven-field, tab-separated line: the tag, the host's id, creation time, image
    /// hash, user SID hash, authentication id hash and session, the parent's id, creation time and
    /// image hash, and a closing literal. Numbers use the invariant culture, so no group separators
    /// appear.
    /// </summary>
    private static string BuildIdentityLine(ProcessProof hostProof, ProcessProof parentProof)
    {
        return "RALDANIA_NATIVE_IDENTITY_V2" + "\t"
            + hostProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
            + hostProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
            + hostProof.ImagePathHash + "\t"
            + hostProof.Identity.UserSidHash + "\t"
            + hostProof.Identity.AuthenticationIdHash + "\t"
            + hostProof.Identity.SessionId.ToString(CultureInfo.InvariantCulture) + "\t"
            + parentProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
            + parentProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
            + parentProof.ImagePathHash + "\t"
            + "bootstrap";
    }

    /// <summary>
    /// Builds a ten-field, tab-separated line. It carries the public pipe name, the host's process
    /// proof, the identity hashes and session from currentIdentity rather than from
    /// hostProof.Identity, and the broker binding and instance.
    /// </summary>
    private static string BuildReadyLine(
        ProcessProof hostProof,
        TokenIdentity currentIdentity,
        HostConfiguration configuration)
    {
        return "RALDANIA_NATIVE_READY_V1" + "\t"
            + configuration.PublicPipeLeaf + "\t"
            + hostProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
            + hostProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
            + hostProof.ImagePathHash + "\t"
            + currentIdentity.UserSidHash + "\t"
            + currentIdentity.AuthenticationIdHash + "\t"
            + currentIdentity.SessionId.ToString(CultureInfo.InvariantCulture) + "\t"
            + configuration.BrokerBinding + "\t"
            + configuration.BrokerInstance;
    }

    /// <summary>
    /// Uses the same layout as BuildReadyLine, with only the tag and the private pipe leaf in place
    /// of the public one.
    /// </summary>
    private static string BuildPrivateReadyLine(
        ProcessProof hostProof,
        TokenIdentity currentIdentity,
        HostConfiguration configuration)
    {
        return "RALDANIA_NATIVE_PRIVATE_READY_V1" + "\t"
            + configuration.PrivatePipeLeaf + "\t"
            + hostProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
            + hostProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
            + hostProof.ImagePathHash + "\t"
            + currentIdentity.UserSidHash + "\t"
            + currentIdentity.AuthenticationIdHash + "\t"
            + currentIdentity.SessionId.ToString(CultureInfo.InvariantCulture) + "\t"
            + configuration.BrokerBinding + "\t"
            + configuration.BrokerInstance;
    }

    /// <summary>
    /// Expects exactly eight fields: the tag, a public leaf, a private leaf, a 64-character hex
    /// binding, a 32-character hex instance, a 64-character hex installation root hash, a timeout,
    /// and the literal END. Any deviation throws 64.
    /// </summary>
    private static HostConfiguration ParseHostConfiguration(string line)
    {
        string[] fields = SplitControlLine(line, 8);
        if (!FixedEquals(fields[0], ConfigTag)
            || !IsPublicPipeLeaf(fields[1])
            || !IsPrivatePipeLeaf(fields[2])
            || !IsLowerHex(fields[3], 64)
            || !IsLowerHex(fields[4], 32)
            || !IsLowerHex(fields[5], 64))
        {
            throw new NativeFailure(64);
        }

        int timeout = ParseTimeout(fields[6]);
        if (!FixedEquals(fields[7], "END"))
        {
            throw new NativeFailure(64);
        }

        return new HostConfiguration
        {
            PublicPipeLeaf = fields[1],
            PrivatePipeLeaf = fields[2],
            BrokerBinding = fields[3],
            BrokerInstance = fields[4],
            InstallationRootHash = fields[5],
            TimeoutMilliseconds = timeout,
        };
    }

    /// <summary>
    /// Expects sixteen fields. They are: 0 tag, 1 pipe leaf, 2 server pid, 3 server creation time,
    /// 4 server image hash, 5 owner SID hash, 6 authentication id hash, 7 session, 8 binding, 9
    /// instance, 10 installation root hash, 11 parent pid, 12 parent creation time, 13 parent image
    /// hash, 14 timeout, and 15 END.
    /// </summary>
    private static TerminationEndpoint ParseTerminationEndpoint(string line)
    {
        string[] fields = SplitControlLine(line, 16);
        // Short-circuit order matters here. Substring(0, 48) on field 8 runs only after IsLowerHex
        // has confirmed that field has 64 characters. The leaf must be the prefix followed by the
        // binding's first 48 hex characters, which ties the pipe name to the binding.
        if (!FixedEquals(fields[0], TerminationEndpointTag)
            || !IsPublicPipeLeaf(fields[1])
            || !IsLowerHex(fields[4], 64)
            || !IsLowerHex(fields[5], 64)
            || !IsLowerHex(fields[6], 64)
            || !IsLowerHex(fields[8], 64)
            || !IsLowerHex(fields[9], 32)
            || !IsLowerHex(fields[10], 64)
            || !IsLowerHex(fields[13], 64)
            || !FixedEquals(fields[1], "raldania-memory-v1-" + fields[8].Substring(0, 48))
            || !FixedEquals(fields[15], "END"))
        {
            throw new NativeFailure(64);
        }

        int serverProcessId;
        ulong serverCreationFileTime;
        uint sessionId;
        int parentProcessId;
        ulong parentCreationFileTime;
        // NumberStyles.None rejects signs, spaces and separators, so "-1", " 7" and "1,000" all
        // fail. Process ids must be at least 1, creation times must be nonzero, and the parent
        // must differ from the server. A session of 0 is accepted.
        if (!int.TryParse(
                fields[2],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out serverProcessId)
            || serverProcessId < 1
            || !ulong.TryParse(
                fields[3],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out serverCreationFileTime)
            || serverCreationFileTime == 0
            || !uint.TryParse(
                fields[7],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out sessionId)
            || !int.TryParse(
                fields[11],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out parentProcessId)
            || parentProcessId < 1
            || parentProcessId == serverProcessId
            || !ulong.TryParse(
                fields[12],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out parentCreationFileTime)
            || parentCreationFileTime == 0)
        {
            throw new NativeFailure(64);
        }

        int timeout = ParseTimeout(fields[14]);
        ClientEndpoint server = new ClientEndpoint
        {
            PublicPipeLeaf = fields[1],
            ServerProcessId = serverProcessId,
            ServerCreationFileTime = serverCreationFileTime,
            ServerImagePathHash = fields[4],
            OwnerSidHash = fields[5],
            AuthenticationIdHash = fields[6],
            SessionId = sessionId,
            BrokerBinding = fields[8],
            BrokerInstance = fields[9],
            TimeoutMilliseconds = timeout,
        };
        // The parent proof carries only id, creation time and image hash. Its Identity is left
        // unset.
        ProcessProof parentProof = new ProcessProof
        {
            ProcessId = parentProcessId,
            CreationFileTime = parentCreationFileTime,
            ImagePathHash = fields[13],
        };
        return new TerminationEndpoint
        {
            Server = server,
            InstallationRootHash = fields[10],
            ParentProcess = parentProof,
            TimeoutMilliseconds = timeout,
        };
    }

    /// <summary>
    /// Expects twelve fields that share the termination layout for indexes 0 to 9, followed by the
    /// timeout and END. Unlike the termination line, this one does not tie the pipe leaf to the
    /// binding.
    /// </summary>
    private static ClientEndpoint ParseClientEndpoint(string line)
    {
        string[] fields = SplitControlLine(line, 12);
        if (!FixedEquals(fields[0], EndpointTag)
            || !IsPublicPipeLeaf(fields[1])
            || !IsLowerHex(fields[4], 64)
            || !IsLowerHex(fields[5], 64)
            || !IsLowerHex(fields[6], 64)
            || !IsLowerHex(fields[8], 64)
            || !IsLowerHex(fields[9], 32)
            || !FixedEquals(fields[11], "END"))
        {
            throw new NativeFailure(64);
        }

        int processId;
        ulong creationFileTime;
        uint sessionId;
        if (!int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out processId)
            || processId < 1
            || !ulong.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out creationFileTime)
            || creationFileTime == 0
            || !uint.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out sessionId))
        {
            throw new NativeFailure(64);
        }

        int timeout = ParseTimeout(fields[10]);
        return new ClientEndpoint
        {
            PublicPipeLeaf = fields[1],
            ServerProcessId = processId,
            ServerCreationFileTime = creationFileTime,
            ServerImagePathHash = fields[4],
            OwnerSidHash = fields[5],
            AuthenticationIdHash = fields[6],
            SessionId = sessionId,
            BrokerBinding = fields[8],
            BrokerInstance = fields[9],
            TimeoutMilliseconds = timeout,
        };
    }

    private static int ParseTimeout(string value)
    {
        int timeout;
        // The timeout must be plain digits inside the inclusive range set by
        // MinimumTimeoutMilliseconds and MaximumTimeoutMilliseconds.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out timeout)
            || timeout < MinimumTimeoutMilliseconds
            || timeout > MaximumTimeoutMilliseconds)
        {
            throw new NativeFailure(64);
        }
        return timeout;
    }

    /// <summary>
    /// Rejects null, empty or over-long lines, where the limit is compared against the character
    /// count. The line must then split on tabs into exactly expectedFields pieces. An empty field
    /// from doubled or trailing tabs throws 64. For example, "A\t\tB" yields three fields whose
    /// middle one is empty.
    /// </summary>
    private static string[] SplitControlLine(string line, int expectedFields)
    {
        if (line == null || line.Length == 0 || line.Length > MaximumControlLineBytes)
        {
            throw new NativeFailure(64);
        }
        string[] fields = line.Split('\t');
        if (fields.Length != expectedFields)
        {
            throw new NativeFailure(64);
        }
        for (int i = 0; i < fields.Length; i++)
        {
            // Every field must be 1 to 256 characters long.
            if (fields[i].Length == 0 || fields[i].Length > 256)
            {
                throw new NativeFailure(64);
            }
        }
        return fields;
    }

    /// <summary>
    /// Requires the prefix followed by exactly 48 lowercase hex characters, for 67 characters in
    /// total.
    /// </summary>
    private static bool IsPublicPipeLeaf(string value)
    {
        return value != null
            && value.StartsWith("raldania-memory-v1-", StringComparison.Ordinal)
            && IsLowerHex(value.Substring("raldania-memory-v1-".Length), 48);
    }

    /// <summary>
    /// Requires the same form as a public leaf but with the private prefix, for 75 characters in
    /// total.
    /// </summary>
    private static bool IsPrivatePipeLeaf(string value)
    {
        return value != null
            && value.StartsWith("raldania-memory-private-v1-", StringComparison.Ordinal)
            && IsLowerHex(value.Substring("raldania-memory-private-v1-".Length), 48);
    }

    /// <summary>
    /// Accepts only 0-9 and a-f at exactly the given length, so uppercase hex is rejected.
    /// </summary>
    private static bool IsLowerHex(string value, int exactLength)
    {
        if (value == null || value.Length != exactLength) return false;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
        }
        return true;
    }

    private static TokenIdentity ReadCurrentIdentity()
    {
        IntPtr token;
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token))
        {
            throw new NativeFailure(65);
        }
        try
        {
            return ReadTokenIdentity(token);
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Gathers the user SID, logon SID, authentication id, session, elevation flag and integrity
    /// SID from one token. The caller keeps ownership of the token handle. The authentication id is
    /// formatted as the high part then the low part, each as eight zero-padded lowercase hex
    /// digits. A high part of 0 and a low part of 0x1a2b3 give "000000000001a2b3", and that string
    /// is what gets hashed.
    /// </summary>
    private static TokenIdentity ReadTokenIdentity(IntPtr token)
    {
        string userSid;
        using (WindowsIdentity identity = new WindowsIdentity(token))
        {
            if (identity.User == null) throw new NativeFailure(65);
            userSid = identity.User.Value;
        }

        string logonSid = ReadLogonSid(token);
        TokenStatistics statistics = ReadTokenStatistics(token);
        uint sessionId = ReadTokenSessionId(token);
        string authenticationId = statistics.AuthenticationId.HighPart.ToString(
                "x8",
                CultureInfo.InvariantCulture)
            + statistics.AuthenticationId.LowPart.ToString(
                "x8",
                CultureInfo.InvariantCulture);

        return new TokenIdentity
        {
            UserSid = userSid,
            UserSidHash = Sha256Hex(userSid),
            LogonSid = logonSid,
            AuthenticationId = authenticationId,
            AuthenticationIdHash = Sha256Hex(authenticationId),
            SessionId = sessionId,
            IsElevated = ReadTokenElevation(token),
            IntegritySid = ReadTokenIntegritySid(token),
        };
    }

    /// <summary>
    /// The first GetTokenInformation call only learns the needed size. Its return value is ignored,
    /// and required is bounded before any allocation.
    /// </summary>
    private static string ReadLogonSid(IntPtr token)
    {
        int required;
        GetTokenInformation(
            token,
            TokenInformationClass.TokenGroups,
            IntPtr.Zero,
            0,
            out required);
        if (required < 8 || required > MaximumFrameBytes) throw new NativeFailure(65);

        int length = required;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            int returned;
            if (!GetTokenInformation(
                    token,
                    TokenInformationClass.TokenGroups,
                    buffer,
                    length,
                    out returned)
                || returned < 8
                || returned > length)
            {
                throw new NativeFailure(65);
            }

            // The buffer starts with a group count, and the entry array begins at pointer
            // alignment: offset 8 in a 64-bit process, 4 in a 32-bit one. The bound uses long
            // arithmetic so a large count cannot overflow. For example, a 64-bit process with
            // 16-byte entries and 10 groups needs 8 + 160 = 168 bytes returned.
            int groupCount = Marshal.ReadInt32(buffer);
            int alignment = IntPtr.Size == 8 ? 8 : 4;
            int entrySize = Marshal.SizeOf(typeof(SidAndAttributes));
            if (groupCount < 1 || groupCount > 4096
                || alignment + (long)groupCount * entrySize > returned)
            {
                throw new NativeFailure(65);
            }

            string foundSid = null;
            for (int i = 0; i < groupCount; i++)
            {
                IntPtr entry = IntPtr.Add(buffer, alignment + (i * entrySize));
                SidAndAttributes group = (SidAndAttributes)Marshal.PtrToStructure(
                    entry,
                    typeof(SidAndAttributes));
                // Only groups carrying the logon-id attribute are considered. Repeats of one SID
                // are accepted, but two different logon SIDs throw. The loop converts each SID to
                // a string before the buffer is freed.
                if ((group.Attributes & SeGroupLogonId) != SeGroupLogonId) continue;
                SecurityIdentifier logon = new SecurityIdentifier(group.Sid);
                if (foundSid != null && !string.Equals(foundSid, logon.Value, StringComparison.Ordinal))
                {
                    throw new NativeFailure(65);
                }
                foundSid = logon.Value;
            }

            // A token with no logon SID group is rejected.
            if (foundSid == null) throw new NativeFailure(65);
            return foundSid;
        }
        finally
        {
            ZeroAndFree(buffer, length);
        }
    }

    private static TokenStatistics ReadTokenStatistics(IntPtr token)
    {
        int required;
        GetTokenInformation(
            token,
            TokenInformationClass.TokenStatistics,
            IntPtr.Zero,
            0,
            out required);
        // The structure is read straight from the buffer, so fewer bytes than its size, or more
        // than 4096, are refused.
        if (required < Marshal.SizeOf(typeof(TokenStatistics)) || required > 4096)
        {
            throw new NativeFailure(65);
        }

        int length = required;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            int returned;
            if (!GetTokenInformation(
                    token,
                    TokenInformationClass.TokenStatistics,
                    buffer,
                    length,
                    out returned)
                || returned < Marshal.SizeOf(typeof(TokenStatistics))
                || returned > length)
            {
                throw new NativeFailure(65);
            }
            return (TokenStatistics)Marshal.PtrToStructure(buffer, typeof(TokenStatistics));
        }
        finally
        {
            ZeroAndFree(buffer, length);
        }
    }

    private static uint ReadTokenSessionId(IntPtr token)
    {
        int required;
        GetTokenInformation(
            token,
            TokenInformationClass.TokenSessionId,
            IntPtr.Zero,
            0,
            out required);
        // The session id must come back as exactly four bytes on both calls.
        if (required != sizeof(uint)) throw new NativeFailure(65);

        int length = required;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            int returned;
            if (!GetTokenInformation(
                    token,
                    TokenInformationClass.TokenSessionId,
                    buffer,
                    length,
                    out returned)
                || returned != sizeof(uint))
            {
                throw new NativeFailure(65);
            }
            return unchecked((uint)Marshal.ReadInt32(buffer));
        }
        finally
        {
            ZeroAndFree(buffer, length);
        }
    }

    private static bool ReadTokenElevation(IntPtr token)
    {
        int required;
        GetTokenInformation(
            token,
            TokenInformationClass.TokenElevation,
            IntPtr.Zero,
            0,
            out required);
        // The elevation value must be exactly four bytes, and any nonzero value counts as
        // elevated.
        if (required != sizeof(int)) throw new NativeFailure(65);

        int length = required;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            int returned;
            if (!GetTokenInformation(
                    token,
                    TokenInformationClass.TokenElevation,
                    buffer,
                    length,
                    out returned)
                || returned != sizeof(int))
            {
                throw new NativeFailure(65);
            }
            return Marshal.ReadInt32(buffer) != 0;
        }
        finally
        {
            ZeroAndFree(buffer, length);
        }
    }

    private static string ReadTokenIntegritySid(IntPtr token)
    {
        int required;
        GetTokenInformation(
            token,
            TokenInformationClass.TokenIntegrityLevel,
            IntPtr.Zero,
            0,
            out required);
        // The buffer begins with a SID_AND_ATTRIBUTES entry. The SID is converted to a string
        // before the finally block clears and frees the buffer.
        if (required < Marshal.SizeOf(typeof(SidAndAttributes))
            || required > 4096)
        {
            throw new NativeFailure(65);
        }

        int length = required;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            int returned;
            if (!GetTokenInformation(
                    token,
                    TokenInformationClass.TokenIntegrityLevel,
                    buffer,
                    length,
                    out returned)
                || returned < Marshal.SizeOf(typeof(SidAndAttributes))
                || returned > length)
            {
                throw new NativeFailure(65);
            }
            SidAndAttributes label = (SidAndAttributes)Marshal.PtrToStructure(
                buffer,
                typeof(SidAndAttributes));
            if (label.Sid == IntPtr.Zero) throw new NativeFailure(65);
            return new SecurityIdentifier(label.Sid).Value;
        }
        finally
        {
            ZeroAndFree(buffer, length);
        }
    }

    /// <summary>
    /// Builds a proof from a process handle: the creation time from GetProcessTimes, a hash of the
    /// normalized image path, and the token identity. The exit, kernel and user times are ignored.
    /// The processId argument is stored as given and is not checked against the handle.
    /// </summary>
    private static ProcessProof ReadProcessProof(IntPtr processHandle, int processId)
    {
        NativeFileTime creation;
        NativeFileTime exit;
        NativeFileTime kernel;
        NativeFileTime user;
        if (!GetProcessTimes(
                processHandle,
                out creation,
                out exit,
                out kernel,
                out user))
        {
            throw new NativeFailure(65);
        }

        string imagePath = ReadNormalizedProcessImagePath(processHandle);

        IntPtr token;
        if (!OpenProcessToken(processHandle, TokenQuery, out token))
        {
            throw new NativeFailure(65);
        }
        TokenIdentity identity;
        try
        {
            identity = ReadTokenIdentity(token);
        }
        finally
        {
            CloseHandle(token);
        }

        return new ProcessProof
        {
            ProcessId = processId,
            CreationFileTime = CombineFileTime(creation),
            ImagePathHash = Sha256Hex(imagePath),
            Identity = identity,
        };
    }

    private static string ReadNormalizedProcessImagePath(IntPtr processHandle)
    {
        // The size is passed in as the capacity and returned as the written length. A length of
        // zero, or one that reaches the capacity, is rejected.
        StringBuilder image = new StringBuilder(32_768);
        uint size = unchecked((uint)image.Capacity);
        if (!QueryFullProcessImageName(
                processHandle,
                0u,
                image,
                ref size)
            || size == 0
            || size >= (ulong)image.Capacity)
        {
            throw new NativeFailure(65);
        }
        return NormalizeImagePath(image.ToString());
    }

    /// <summary>
    /// Produces a canonical form for hashing. The path is made absolute, trailing separators are
    /// removed, it must be rooted, and it is upper-cased with the invariant culture. For example,
    /// "c:\Apps\x.exe" becomes "C:\APPS\X.EXE", so paths that differ only in case give the same
    /// hash.
    /// </summary>
    private static string NormalizeImagePath(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || imagePath.Length > 32_767)
        {
            throw new NativeFailure(65);
        }
        string full = Path.GetFullPath(imagePath).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!Path.IsPathRooted(full) || full.Length == 0)
        {
            throw new NativeFailure(65);
        }
        return full.ToUpperInvariant();
    }

    private static ulong CombineFileTime(NativeFileTime value)
    {
        // For example, HighDateTime 0x01D00000 and LowDateTime 0x10 combine to 0x01D0000000000010.
        return (((ulong)value.HighDateTime) << 32) | value.LowDateTime;
    }

    /// <summary>
    /// Compares the raw values, not hashes. The user SID, logon SID, authentication id, session,
    /// elevation and integrity SID must all match, or the given exit code is thrown.
    /// </summary>
    private static void RequireSameIdentity(
        TokenIdentity expected,
        TokenIdentity actual,
        int exitCode)
    {
        if (!FixedEquals(expected.UserSid, actual.UserSid)
            || !FixedEquals(expected.LogonSid, actual.LogonSid)
            || !FixedEquals(expected.AuthenticationId, actual.AuthenticationId)
            || expected.SessionId != actual.SessionId
            || expected.IsElevated != actual.IsElevated
            || !FixedEquals(expected.IntegritySid, actual.IntegritySid))
        {
            throw new NativeFailure(exitCode);
        }
    }

    /// <summary>
    /// Rejects a null identity, an elevated token, or any integrity SID other than the two listed
    /// here.
    /// </summary>
    private static void RequireOrdinaryIdentity(TokenIdentity identity, int exitCode)
    {
        if (identity == null
            || identity.IsElevated
            || (!string.Equals(
                    identity.IntegritySid,
                    "S-1-16-8192",
                    StringComparison.Ordinal)
                && !string.Equals(
                    identity.IntegritySid,
                    "S-1-16-8448",
                    StringComparison.Ordinal)))
        {
            throw new NativeFailure(exitCode);
        }
    }

    private static void RequireProcessAlive(IntPtr processHandle, int exitCode)
    {
        if (!IsProcessAlive(processHandle)) throw new NativeFailure(exitCode);
    }

    /// <summary>
    /// A zero-timeout wait returns WaitTimeout while the process runs and WaitObject0 once it has
    /// exited. Any other result throws 65, even when the caller otherwise reports 66.
    /// </summary>
    private static bool IsProcessAlive(IntPtr processHandle)
    {
        uint wait = WaitForSingleObject(processHandle, 0u);
        if (wait == WaitTimeout) return true;
        if (wait == WaitObject0) return false;
        throw new NativeFailure(65);
    }

    private static void TerminateWithoutMessage(uint exitCode)
    {
        // Environment.Exit runs only if TerminateProcess on this process returns.
        TerminateProcess(GetCurrentProcess(), exitCode);
        Environment.Exit(unchecked((int)exitCode));
    }

    /// <summary>
    /// Converts milliseconds to Stopwatch ticks, rounding up to at least one tick, and adds them to
    /// the current timestamp. The checked addition throws OverflowException on overflow. With a
    /// frequency of 10,000,000 and a timeout of 250 ms, the deadline is now plus 2,500,000 ticks.
    /// </summary>
    private static long DeadlineAfter(int timeoutMilliseconds)
    {
        long now = Stopwatch.GetTimestamp();
        double ticks = (double)timeoutMilliseconds * Stopwatch.Frequency / 1000.0;
        long rounded = (long)Math.Ceiling(ticks);
        return checked(now + Math.Max(1, rounded));
    }

    private static int RemainingMilliseconds(long deadline, int exitCode)
    {
        int value = RemainingMillisecondsOrZero(deadline);
        if (value < 1) throw new NativeFailure(exitCode);
        return value;
    }

    /// <summary>
    /// Rounds up and never returns less than 1 while time remains, so 0 always means the deadline
    /// has passed. Results are capped at int.MaxValue. For example, 15,000 ticks left at 10 MHz is
    /// 1.5 ms, which rounds up to 2.
    /// </summary>
    private static int RemainingMillisecondsOrZero(long deadline)
    {
        long remaining = deadline - Stopwatch.GetTimestamp();
        if (remaining <= 0) return 0;
        double milliseconds = remaining * 1000.0 / Stopwatch.Frequency;
        if (milliseconds >= int.MaxValue) return int.MaxValue;
        return Math.Max(1, (int)Math.Ceiling(milliseconds));
    }

    /// <summary>
    /// Scans a process snapshot for the given id and returns the parent id recorded for it. The
    /// parent id must be between 1 and int.MaxValue. If the id is not found, the method throws 65
    /// whether the walk ended normally or not.
    /// </summary>
    private static int GetParentProcessId(int processId)
    {
        IntPtr snapshot = CreateToolhelp32Snapshot(ToolhelpSnapshotProcess, 0u);
        if (snapshot == InvalidHandleValue) throw new NativeFailure(65);
        try
        {
            ProcessEntry32 entry = new ProcessEntry32();
            entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            if (!Process32First(snapshot, ref entry))
            {
                throw new NativeFailure(65);
            }

            do
            {
                if (unchecked((int)entry.ProcessId) == processId)
                {
                    if (entry.ParentProcessId < 1 || entry.ParentProcessId > int.MaxValue)
                    {
                        throw new NativeFailure(65);
                    }
                    return unchecked((int)entry.ParentProcessId);
                }
                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            }
            while (Process32Next(snapshot, ref entry));

            if (Marshal.GetLastWin32Error() != ErrorNoMoreFiles)
            {
                throw new NativeFailure(65);
            }
            throw new NativeFailure(65);
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }
}
