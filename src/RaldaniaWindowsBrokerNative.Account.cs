/*
 * Carries the account side of the broker: an HMAC-authenticated framed exchange over a stream,
 * plus reading, writing and deleting one generic Windows credential whose target is derived from
 * the account home. AccountRpcWrite and AccountRpcRead bind every frame's MAC to the session
 * nonce, and the reader also checks the expected sequence number. CredentialWitnessOperation
 * dispatches on the frame type. A witness read reports whether the credential exists and the
 * SHA-256 of its blob. A witness write passes its body to ExecuteCredential, which parses a JSON
 * store or erase request, changes the store, and reads the result back to confirm it. Buffers that
 * hold secrets are passed to Clear in finally blocks. AdmitAccountRequest and EndAccountRequest
 * bracket a request by setting and clearing AccountLease under AccountGate, but only in an idle
 * account worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE values for the Cred* calls below. 1168 is
    /// ERROR_NOT_FOUND, which a read or delete of an absent target reports.
    /// </summary>
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;
    // CRED_MAX_CREDENTIAL_BLOB_SIZE: CredWriteW refuses a larger generic blob.
    private const int MaximumCredentialBlobBytes = 5 * 512;
    /// <summary>
    /// The header is three 32-bit words (12 bytes). The MAC is the 32-byte HMAC-SHA256 output.
    /// </summary>
    private const int AccountRpcHeaderBytes = 12;
    private const int AccountRpcMacBytes = 32;
    /// <summary>
    /// Caps the raw JSON that AccountReadRequest collects at 256 KiB before it is parsed.
    /// </summary>
    private const int MaximumCredentialRequestBytes = 262144;

    /// <summary>
    /// Travels as the first header word. CredentialWitnessOperation accepts only WitnessReadRequest
    /// and WitnessWriteRequest and fails on any other type.
    /// </summary>
    private enum AccountRpcMessageTypes : uint
    {
        RoleDigest = 1,
        StateRequest = 2,
        StateResponse = 3,
        WitnessReadRequest = 4,
        WitnessReadOutcome = 5,
        WitnessWriteRequest = 6,
        WitnessWriteOutcome = 7,
        PreflightRequest = 8,
        PreflightOutcome = 9,
        ReleaseRequest = 10,
        ReleaseDone = 11,
        OperationError = 12,
        Refused = 13
    }

    /// <summary>
    /// Sequential layout mirrors CREDENTIALW. The two LastWritten words stand in for its FILETIME,
    /// and the strings marshal as Unicode pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        internal uint Flags;
        internal uint Type;
        internal string TargetName;
        internal string Comment;
        internal uint LastWrittenLow;
        internal uint LastWrittenHigh;
        internal uint CredentialBlobSize;
        internal IntPtr CredentialBlob;
        internal uint Persist;
        internal uint AttributeCount;
        internal IntPtr Attributes;
        internal string TargetAlias;
        internal string UserName;
    }

    /// <summary>
    /// The returned pointer belongs to the credential manager and is released with CredFree, which
    /// ReadWitnessCredential does in its finally block.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// Fields: RALDANIA_ACCOUNT_&lt;kind&gt;_V1, nonce, sequence, Base64 of the UTF-8 payload, then the
    /// lower-case hex HMAC-SHA256 of the first four fields joined by tabs.
    /// </summary>
    private static string AccountResponseLine(
        byte[] key,
        string nonce,
        uint sequence,
        string kind,
        string payload)
    {
        // The UTF-8 bytes exist only to be Base64-encoded, so they are cleared as soon as the text
        // is built.
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        string text;
        try
        {
            text = "RALDANIA_ACCOUNT_" + kind + "_V1\t" + nonce + "\t"
                + sequence.ToString(CultureInfo.InvariantCulture) + "\t"
                + Convert.ToBase64String(payloadBytes);
        }
        finally
        {
            Clear(payloadBytes);
        }
        using (HMACSHA256 hmac = new HMACSHA256(key))
        {
            // For example, kind "STATE", nonce "n" and sequence 3 give
            // "RALDANIA_ACCOUNT_STATE_V1\tn\t3\t<Base64>", followed by a tab and 64 hex characters
            // of MAC.
            return text + "\t" + LowerHex(hmac.ComputeHash(Encoding.ASCII.GetBytes(text)));
        }
    }

    /// <summary>
    /// A frame is type, sequence and body length (little-endian 32-bit words), the body, then the
    /// HMAC-SHA256 of the nonce followed by everything before the MAC.
    /// </summary>
    private static void AccountRpcWrite(
        Stream pipe,
        byte[] key,
        string nonce,
        uint sequence,
        uint type,
        byte[] body,
        bool bounded)
    {
        // Refused before any work, using the same MaximumFrameBytes limit the reader applies to
        // the length word.
        if (body.Length > MaximumFrameBytes)
        {
            throw new NativeFailure(67);
        }
        // BitConverter uses host byte order, and the reader decodes with BitConverter too. On a
        // little-endian host, type 7, sequence 2 and a 5-byte body give 07 00 00 00 02 00 00 00 05
        // 00 00 00.
        byte[] header = new byte[AccountRpcHeaderBytes];
        Buffer.BlockCopy(BitConverter.GetBytes(type), 0, header, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, header, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((uint)body.Length), 0, header, 8, 4);
        // Because the MAC covers nonce, header and body, changing any header word or reusing the
        // frame under another nonce breaks it.
        byte[] mac = AccountRpcMac(key, nonce, header, body);
        // One buffer and one write, so the frame is never interleaved or left half-sent by a
        // failure between its pieces.
        byte[] frame = new byte[header.Length + body.Length + mac.Length];
        try
        {
            Buffer.BlockCopy(header, 0, frame, 0, header.Length);
            Buffer.BlockCopy(body, 0, frame, header.Length, body.Length);
            Buffer.BlockCopy(mac, 0, frame, header.Length + body.Length, mac.Length);
            AccountRpcTransfer<object>(delegate
            {
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
                return null;
            }, bounded);
        }
        finally
        {
            // Only this local copy of the body is cleared. The caller's body array is left
            // untouched.
            Clear(frame);
        }
    }

    private static byte[] AccountRpcRead(
        Stream pipe,
        byte[] key,
        string nonce,
        uint sequence,
        out uint type,
        bool bounded)
    {
        byte[][] parts = AccountRpcTransfer(delegate
        {
            // The header is read first because its third word gives the body length. That length
            // is checked before allocation, so a huge claimed length cannot force a large buffer.
            byte[] header = ReadExactly(pipe, AccountRpcHeaderBytes);
            uint length = BitConverter.ToUInt32(header, 8);
            if (length > MaximumFrameBytes)
            {
                throw new NativeFailure(67);
            }
            byte[] body = ReadExactly(pipe, (int)length);
            // All three reads run inside one transfer, so a bounded timeout covers the whole
            // frame.
            return new byte[][] { header, body, ReadExactly(pipe, AccountRpcMacBytes) };
        }, bounded);
        // The MAC is compared before any header field is trusted, so a forged frame cannot probe
        // which sequence or type the session expects.
        bool authentic = FixedEquals(
            LowerHex(AccountRpcMac(key, nonce, parts[0], parts[1])),
            LowerHex(parts[2]));
        // The sequence must equal the caller's counter, so a valid frame from another position in
        // the session is refused. The body is cleared before failing.
        if (!authentic || BitConverter.ToUInt32(parts[0], 4) != sequence)
        {
            Clear(parts[1]);
            throw new NativeFailure(67);
        }
        // The type is returned without validation, and the caller decides which types it accepts.
        type = BitConverter.ToUInt32(parts[0], 0);
        return parts[1];
    }

    private static T AccountRpcTransfer<T>(Func<T> work, bool bounded)
    {
        // Bounded work goes through RunTimed with the startup handshake timeout and failure code
        // 67. Unbounded work runs directly on the calling thread.
        return bounded ? RunTimed(work, StartupHandshakeTimeoutMilliseconds, 67) : work();
    }

    /// <summary>
    /// Writer and reader both call this, so the feed order (nonce, then header, then body) is
    /// identical on both ends.
    /// </summary>
    private static byte[] AccountRpcMac(byte[] key, string nonce, byte[] header, byte[] body)
    {
        using (HMACSHA256 hmac = new HMACSHA256(key))
        {
            byte[] binding = Encoding.ASCII.GetBytes(nonce);
            hmac.TransformBlock(binding, 0, binding.Length, null, 0);
            hmac.TransformBlock(header, 0, header.Length, null, 0);
            hmac.TransformFinalBlock(body, 0, body.Length);
            return hmac.Hash;
        }
    }

    /// <summary>
    /// Hex SHA-256 of the blob, so stored and expected secrets can be compared without exposing
    /// either one.
    /// </summary>
    private static string CredentialWitness(byte[] blob)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return LowerHex(sha.ComputeHash(blob));
        }
    }

    /// <summary>
    /// The same lower-cased home gives the same target, whether it comes from the held account
    /// boundary or from this executable's location.
    /// </summary>
    private static string CredentialTarget(string home)
    {
        return "Raldania/" + Sha256Hex(Path.GetFullPath(home).ToLowerInvariant());
    }

    /// <summary>
    /// Returns the generic credential's blob, or null when no credential has this target.
    /// </summary>
    private static byte[] ReadWitnessCredential(string target)
    {
        IntPtr credential;
        // A false return with ERROR_NOT_FOUND means no credential exists. Any other error is a
        // failure.
        if (!CredReadW(target, CredTypeGeneric, 0, out credential))
        {
            if (Marshal.GetLastWin32Error() == ErrorNotFound)
            {
                return null;
            }
            throw new NativeFailure(70);
        }
        try
        {
            NativeCredential value = (NativeCredential)Marshal.PtrToStructure(
                credential,
                typeof(NativeCredential));
            // Blobs above the 2560-byte generic limit are refused rather than copied.
            if (value.CredentialBlobSize > MaximumCredentialBlobBytes)
            {
                throw new NativeFailure(70);
            }
            // A zero-length blob yields an empty array, not null, so callers still see the
            // credential as present.
            byte[] blob = new byte[value.CredentialBlobSize];
            if (blob.Length > 0)
            {
                Marshal.Copy(value.CredentialBlob, blob, 0, blob.Length);
                // The system's copy is wiped before CredFree, so the secret survives only in the
                // managed array the caller clears.
                Marshal.Copy(new byte[blob.Length], 0, value.CredentialBlob, blob.Length);
            }
            return blob;
        }
        finally
        {
            CredFree(credential);
        }
    }

    /// <summary>
    /// A read answers the schema, presence and witness of the credential, never its blob. A write
    /// runs its body as one credential request and marks the session released.
    /// </summary>
    private static byte[] CredentialWitnessOperation(
        RaldaniaAccountFileBoundary authority,
        uint type,
        byte[] request,
        Func<string, byte[]> read,
        out bool released)
    {
        released = false;
        // The result is discarded. The call throws if the boundary is disposed or any held handle
        // fails its check, so every request re-verifies the account directories first.
        authority.ReadSnapshot();
        if (type == (uint)AccountRpcMessageTypes.WitnessReadRequest)
        {
            // A read request must have an empty body.
            if (request.Length != 0)
            {
                throw new NativeFailure(67);
            }
            // The target comes from the boundary's Home. The write path derives it from the
            // executable's location instead, and both go through CredentialTarget.
            byte[] blob = read(CredentialTarget(authority.Home));
            try
            {
                return Encoding.UTF8.GetBytes(RuntimeJson(new Dictionary<string, object> {
                    { "schema", CredentialWitnessSchema },
                    { "present", blob != null },
                    { "witness", blob == null ? null : CredentialWitness(blob) }
                }));
            }
            finally
            {
                Clear(blob);
            }
        }
        if (type != (uint)AccountRpcMessageTypes.WitnessWriteRequest)
        {
            throw new NativeFailure(67);
        }
        int parentId;
        // Looks up this process's parent, whose handle ExecuteCredential uses to require that the
        // parent is still alive.
        using (Process current = Process.GetCurrentProcess())
        {
            parentId = GetParentProcessId(current.Id);
        }
        // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION: enough for the liveness wait.
        IntPtr parent = OpenProcess(ProcessSynchronize | ProcessQueryLimitedInformation, false, unchecked((uint)parentId));
        // Without a handle to the parent, the write is refused with code 65.
        if (parent == IntPtr.Zero)
        {
            throw new NativeFailure(65);
        }
        try
        {
            using (MemoryStream input = new MemoryStream(request, false))
            using (MemoryStream output = new MemoryStream())
            {
                try
                {
                    // check is false, so the store is really changed. released becomes true only
                    // if ExecuteCredential returns, and stays false on any exception.
                    ExecuteCredential(input, output, parent, false);
                    released = true;
                    return output.ToArray();
                }
                finally
                {
                    // ToArray has already produced the return value. GetBuffer clears the whole
                    // internal buffer, including capacity beyond Length.
                    Clear(output.GetBuffer());
                }
            }
        }
        finally
        {
            CloseHandle(parent);
        }
    }

    /// <summary>
    /// Input is one JSON object: {"operation":"store","secret":"&lt;Base64&gt;"} or
    /// {"operation":"erase"}. The answer is the schema, the operation and the witness the store
    /// holds afterwards; in check mode, the witness it would hold, with the store untouched.
    /// </summary>
    private static void ExecuteCredential(Stream input, Stream output, IntPtr parent, bool check)
    {
        byte[] raw = AccountReadRequest(input);
        byte[] secret = null;
        try
        {
            Dictionary<string, object> request;
            try
            {
                // The strict decoder throws on invalid UTF-8. Any decoding or parse error becomes
                // code 64.
                request = RuntimeParse(new UTF8Encoding(false, true).GetString(raw));
            }
            catch
            {
                throw new NativeFailure(64);
            }
            object operation;
            request.TryGetValue("operation", out operation);
            // object.Equals matches only the string "store". A missing key leaves operation null,
            // which matches neither operation.
            bool store = "store".Equals(operation);
            // The key count is exact. Store needs operation and secret; erase needs operation
            // alone. For example, {"operation":"erase","secret":"x"} has two keys and is refused.
            if ((!store && !"erase".Equals(operation)) || request.Count != (store ? 2 : 1))
            {
                throw new NativeFailure(64);
            }
            if (store)
            {
                object encoded;
                request.TryGetValue("secret", out encoded);
                try
                {
                    // A missing, non-string or malformed secret throws here and is reported as
                    // code 64.
                    secret = Convert.FromBase64String((string)encoded);
                }
                catch
                {
                    throw new NativeFailure(64);
                }
                // 1 to 2560 bytes, the range CredWriteW accepts for a generic blob.
                if (secret.Length == 0 || secret.Length > MaximumCredentialBlobBytes)
                {
                    throw new NativeFailure(64);
                }
            }
            string target;
            using (Process current = Process.GetCurrentProcess())
            {
                // The target is derived from this executable's location, never from the request.
                target = CredentialTarget(RuntimeBrokerHome(current.MainModule.FileName));
            }
            // The parent must still be alive immediately before the store is touched.
            RequireProcessAlive(parent, 65);
            // For an erase the expected witness is null, which is what the read-back must find.
            string expected = store ? CredentialWitness(secret) : null;
            if (!check)
            {
                if (store)
                {
                    StoreWitnessCredential(target, secret);
                }
                else if (!CredDeleteW(target, CredTypeGeneric, 0)
                    && Marshal.GetLastWin32Error() != ErrorNotFound)
                {
                    throw new NativeFailure(70);
                }
                // The answer reports what the store now holds, read back, not what was asked.
                byte[] stored = ReadWitnessCredential(target);
                try
                {
                    string witness = stored == null ? null : CredentialWitness(stored);
                    // A store must read back the same witness. An erase must read back nothing.
                    if (store ? !FixedEquals(witness, expected) : witness != null)
                    {
                        throw new NativeFailure(70);
                    }
                }
                finally
                {
                    Clear(stored);
                }
            }
            // In check mode the store is untouched, and present and witness describe what the
            // operation would produce.
            byte[] answer = Encoding.UTF8.GetBytes(RuntimeJson(new Dictionary<string, object> {
                { "schema", CredentialWitnessSchema },
                { "operation", store ? "store" : "erase" },
                { "check", check },
                { "present", store },
                { "witness", expected }
            }));
            output.Write(answer, 0, answer.Length);
            output.Flush();
        }
        finally
        {
            Clear(raw);
            Clear(secret);
        }
    }

    private static void StoreWitnessCredential(string target, byte[] secret)
    {
        // CredentialBlob is a pointer, so the secret is copied to unmanaged memory. ZeroAndFree
        // releases it even when CredWriteW fails.
        IntPtr blob = Marshal.AllocHGlobal(secret.Length);
        try
        {
            Marshal.Copy(secret, 0, blob, secret.Length);
            // Flags, comment, alias and user name are left at their defaults.
            NativeCredential credential = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)secret.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine
            };
            if (!CredWriteW(ref credential, 0))
            {
                throw new NativeFailure(70);
            }
        }
        finally
        {
            ZeroAndFree(blob, secret.Length);
        }
    }

    private static byte[] AccountReadRequest(Stream input)
    {
        using (MemoryStream collected = new MemoryStream())
        {
            byte[] chunk = new byte[4096];
            try
            {
                int read;
                while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // The cap is checked before each chunk is appended. Exactly 262144 bytes is
                    // accepted, and one more byte is refused.
                    if (collected.Length + read > MaximumCredentialRequestBytes)
                    {
                        throw new NativeFailure(64);
                    }
                    collected.Write(chunk, 0, read);
                }
                return collected.ToArray();
            }
            finally
            {
                Clear(chunk);
                // GetBuffer exposes the full internal buffer, so unused capacity is cleared along
                // with the data.
                Clear(collected.GetBuffer());
            }
        }
    }

    /// <summary>
    /// In an account worker, admits one managed request under the parent's grant: the adoption is
    /// captured and checked under AccountGate, and the lease refuses a release of the grant until
    /// EndAccountRequest runs just before the reply, which is what the parent releases after.
    /// </summary>
    private static void AdmitAccountRequest()
    {
        // Outside an idle account worker, no lease is taken and nothing is checked.
        if (!RuntimeProfileChild.IdleAccount)
        {
            return;
        }
        // Capture, check and lease happen under one lock, so the lease is set only after the
        // captured work has passed RequireAccountWork.
        lock (RuntimeProfileChild.AccountGate)
        {
            RuntimeProfileChild.CaptureAccountWork();
            RuntimeProfileChild.RequireAccountWork();
            RuntimeProfileChild.AccountLease = true;
        }
    }

    private static void EndAccountRequest()
    {
        if (!RuntimeProfileChild.IdleAccount)
        {
            return;
        }
        lock (RuntimeProfileChild.AccountGate)
        {
            // The lease and the captured work are both cleared under the gate, so no other holder
            // of the lock sees one without the other.
            RuntimeProfileChild.AccountLease = false;
            RuntimeProfileChild.ClearCapturedWork();
        }
    }
}
