/*
 * Runs inside a broker child process to check, before any work, that the per-user runtime it was
 * started for is the one currently selected and owned by the same user. Marker opens or creates an
 * empty, single-link marker file and returns its volume and file-index identity. Initialize reads
 * a JSON request from a read-only shared mapping whose handle arrives in an environment variable.
 * It then checks the command role, deadline, token and parent identity, the serialization owner,
 * the servicing and admission records, and every guard handle. On success it stores shared static
 * state that the rest of the class reads. StartAccountControl, AwaitResidentActivation and
 * CompleteHostStartup depend on that state, so Initialize must run first. In idle-account mode a
 * background thread reads 72-byte control frames that grant or release a short-lived work
 * adoption, and RequireAccountWork checks that adoption against the calling thread's captured
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative {
    internal sealed partial class RuntimeSerialization : IDisposable {
        /// <summary>
        /// Returns the identity string volume:indexHigh+indexLow as eight-digit lowercase hex each,
        /// for example volume 0xABCD with index 1/2 gives "0000abcd:0000000100000002". When create
        /// is true the file is made with a security descriptor from Security() and flushed;
        /// otherwise an existing file is opened with the reparse-point open flag.
        /// </summary>
        internal static string Marker(string file, bool create) {
            // The descriptor is only built when creating, and the finally block frees it with
            // LocalFree whenever it is non-zero.
            IntPtr descriptor = create ? Security() : IntPtr.Zero;
            IntPtr handle = IntPtr.Zero;
            try {
                if (create) {
                    // InheritHandle 0 keeps the new handle out of processes this one starts.
                    RaldaniaWindowsBrokerNative.SecurityAttributes attributes = new RaldaniaWindowsBrokerNative.SecurityAttributes {
                        Length = Marshal.SizeOf(typeof(RaldaniaWindowsBrokerNative.SecurityAttributes)),
                        SecurityDescriptor = descriptor,
                        InheritHandle = 0
                    };
                    handle = CreateMarker(file, 0xC0020000u, 0u, ref attributes, 1u, 0x00200000u, IntPtr.Zero);
                } else {
                    handle = RaldaniaWindowsBrokerNative.CreateFile(file, 0x80020000u, 1u, IntPtr.Zero, RaldaniaWindowsBrokerNative.OpenExisting, 0x00200000u, IntPtr.Zero);
                }
                // Only InvalidHandleValue is treated as failure, so the finally block must skip
                // that value as well as zero when closing.
                if (handle == RaldaniaWindowsBrokerNative.InvalidHandleValue) {
                    throw new IOException("runtime_marker_unavailable");
                }
                // The handle is made non-inheritable and its security is checked before its
                // metadata is trusted.
                NonInherited(handle);
                CheckSecurity(handle, 1, false);
                RuntimeMarkerInfo info;
                // Mask 0x410 is the same pair of bits as AttributeReparsePoint and
                // AttributeDirectory below, so a directory or reparse point is refused. The marker
                // must also have exactly one hard link and a size of zero in both halves.
                if (!GetMarkerInfo(handle, out info) || (info.Attributes & 0x410u) != 0 || info.Links != 1 || info.SizeHigh != 0 || info.SizeLow != 0) {
                    throw new IOException("runtime_marker_invalid");
                }
                // The flush runs only for a newly created marker, so its directory entry is
                // written out before its identity is reported.
                if (create && !FlushFileBuffers(handle)) {
                    throw new IOException("runtime_marker_flush");
                }
                return info.Volume.ToString("x8") + ":" + info.IndexHigh.ToString("x8") + info.IndexLow.ToString("x8");
            } finally {
                // Cleanup runs on both success and exception; a failed CloseHandle throws from
                // here.
                if (descriptor != IntPtr.Zero) {
                    RaldaniaWindowsBrokerNative.LocalFree(descriptor);
                }
                if (handle != IntPtr.Zero && handle != RaldaniaWindowsBrokerNative.InvalidHandleValue && !RaldaniaWindowsBrokerNative.CloseHandle(handle)) {
                    throw new IOException("runtime_marker_close_failed");
                }
            }
        }

        private static readonly object LocalGate = new object();
        private static readonly HashSet<uint> OwnedThreads = new HashSet<uint>();

        /// <summary>
        /// Outcome values of RuntimeSerialization; this code treats only Acquired as success, and
        /// Abandoned leads to RecordAbandonment followed by a recovery-required error.
        /// </summary>
        internal enum Result : int {
            Acquired = 0,
            Abandoned = 1,
            Timeout = 2,
            Absent = 3,
            Denied = 4,
            Failed = 5,
            Poisoned = 6,
            Recursive = 7,
        }

        /// <summary>
        /// The field order matches the Win32 BY_HANDLE_FILE_INFORMATION structure that
        /// GetMarkerInfo fills. Only the attributes, volume, size, link count and index are read
        /// here.
        /// </summary>
        private struct RuntimeMarkerInfo {
            internal uint Attributes;
            internal uint CreatedLow;
            internal uint CreatedHigh;
            internal uint AccessLow;
            internal uint AccessHigh;
            internal uint WriteLow;
            internal uint WriteHigh;
            internal uint Volume;
            internal uint SizeHigh;
            internal uint SizeLow;
            internal uint Links;
            internal uint IndexHigh;
            internal uint IndexLow;
        }
    }

    // A second copy of RuntimeProfileChild, kept as shipped; the program calls RuntimeProfileChild.
    internal static class RuntimeProfileChildRepeat {
        /// <summary>
        /// First word of every control frame in both directions; any frame that does not carry it
        /// ends the control thread.
        /// </summary>
        private const ulong ControlMagic = 3553414053946085195UL;
        /// <summary>
        /// Nine 64-bit words: 0 magic, 1 opcode, 2 sequence, 3 to 6 grant fields, 7 instance nonce,
        /// 8 signal handle.
        /// </summary>
        private const int ControlFrameLength = 72;
        private const uint FileMapWrite = 2u;
        private const uint FileMapRead = 4u;
        private const uint OpenReadAccess = 0x80020000u;
        private const uint OpenReparsePoint = 0x00200000u;
        private const uint AttributeDirectory = 0x10u;
        private const uint AttributeReparsePoint = 0x400u;

        /// <summary>
        /// Tick64 deadline for plain and resident-host startup work; zero means no active deadline.
        /// Idle-account mode keeps it at zero and uses accountDeadline instead.
        /// </summary>
        internal static ulong Deadline;
        internal static bool IdleAccount;
        internal static bool ResidentHost;
        private static bool residentAccount;
        private static IntPtr activation;
        internal static bool AccountLease;
        private static bool initialized;
        /// <summary>
        /// Startup deadline for idle-account mode; IdentityBudget measures against it.
        /// </summary>
        private static ulong identityDeadline;
        /// <summary>
        /// Taken from the request in idle-account mode, never zero; every incoming frame must echo
        /// it in word 7, and every reply carries it.
        /// </summary>
        private static ulong instanceNonce;
        /// <summary>
        /// Highest adoption sequence ever granted, so a new grant must use a strictly larger
        /// sequence and an old one cannot be replayed.
        /// </summary>
        private static ulong lastAdoption;
        /// <summary>
        /// Sequence of the current grant, or zero when none is held; it is paired with revocation
        /// and accountDeadline.
        /// </summary>
        private static ulong adoption;
        private static ulong accountDeadline;
        private static IntPtr controlRead;
        private static IntPtr controlWrite;
        /// <summary>
        /// Event handle passed in a grant frame; once it is signalled the grant is void, and a
        /// release requires it to be signalled.
        /// </summary>
        private static IntPtr revocation;
        private static IntPtr profileOwner;
        private static IntPtr parentOwner;
        /// <summary>
        /// Each thread holds its own copy, so RequireAccountWork passes only on threads that called
        /// CaptureAccountWork while the current adoption was active.
        /// </summary>
        [ThreadStatic]
        private static ulong capturedAdoption;
        /// <summary>
        /// These values are saved at Initialize in idle-account mode so that Grant can recheck that
        /// the selection has not changed.
        /// </summary>
        private static string selectedRoot;
        private static string selectedDigest;
        private static uint selectedWorkVolume;
        private static ulong selectedWorkId;
        private static IntPtr startupWork;
        internal static string Home;
        internal static string Generation;

        /// <summary>
        /// Used to read the request from the handoff mapping, and to probe whether that mapping
        /// also permits a write view.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        private static extern IntPtr Map(IntPtr mapping, uint access, uint high, uint low, UIntPtr length);
        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile")]
        private static extern bool Unmap(IntPtr address);
        /// <summary>
        /// Confirms that a handle from the request refers to the same kernel object that
        /// RuntimeSerialization opened.
        /// </summary>
        [DllImport("kernelbase.dll", EntryPoint = "CompareObjectHandles", SetLastError = true)]
        private static extern bool SameObject(IntPtr first, IntPtr second);
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool FileInfo(IntPtr handle, out Info info);
        [DllImport("kernel32.dll", EntryPoint = "GetProcessId")]
        private static extern uint ProcessId(IntPtr handle);

        /// <summary>
        /// Resident hosts report 0, which RequireAccountWork treats as no work allowed. Idle
        /// accounts report the current grant's expiry (0 when none), and every other mode reports
        /// Deadline.
        /// </summary>
        internal static ulong AccountDeadline {
            get {
                if (ResidentHost) {
                    return 0;
                }
                return IdleAccount ? accountDeadline : Deadline;
            }
        }

        internal static void CaptureAccountWork() {
            capturedAdoption = adoption;
        }

        internal static void ClearCapturedWork() {
            capturedAdoption = 0;
        }

        /// <summary>
        /// Needs a deadline that is still ahead of now but at most 1000 ms away. With now 10000, a
        /// deadline of 10800 passes, while 11500 (1500 ms away) or 0 fails.
        /// </summary>
        internal static void RequireAccountWork() {
            ulong deadline = AccountDeadline;
            ulong now = RuntimeSerialization.GetTickCount64();
            if (deadline == 0 || now >= deadline || deadline - now > 1000) {
                throw new IOException("profile_work_required");
            }
            if (IdleAccount) {
                // In idle-account mode the calling thread must hold the current adoption, the
                // revocation event must be unsignalled, and the parent process must still be
                // running (a process handle becomes signalled when it exits).
                if (adoption == 0 || capturedAdoption != adoption || revocation == IntPtr.Zero || WaitForSingleObject(revocation, 0) != WaitTimeout || WaitForSingleObject(parentOwner, 0) != WaitTimeout) {
                    throw new IOException("profile_work_revoked");
                }
            }
        }

        /// <summary>
        /// Returns the smaller of maximum and the time left before identityDeadline. For example,
        /// 2000 ms left and maximum 5000 gives 2000. It throws outside idle-account mode, after
        /// expiry, or if the deadline lies beyond the mode's 3000 or 30000 ms window.
        /// </summary>
        internal static int IdentityBudget(int maximum) {
            ulong now = RuntimeSerialization.GetTickCount64();
            if (!IdleAccount || now >= identityDeadline || identityDeadline - now > (residentAccount ? 3000UL : 30000UL)) {
                throw new IOException("profile_idle_startup_expired");
            }
            return (int)Math.Min((ulong)maximum, identityDeadline - now);
        }

        /// <summary>
        /// Words 3 to 6 and 8 stay zero. The byte buffer is cleared after the write, and Flush runs
        /// before that so the reply is not left in the stream buffer.
        /// </summary>
        private static void ControlReply(Stream output, ulong opcode, ulong sequence) {
            byte[] frame = new byte[ControlFrameLength];
            ulong[] words = new ulong[9];
            words[0] = ControlMagic;
            words[1] = opcode;
            words[2] = sequence;
            words[7] = instanceNonce;
            for (int index = 0; index < words.Length; index++) {
                Buffer.BlockCopy(BitConverter.GetBytes(words[index]), 0, frame, index * 8, 8);
            }
            output.Write(frame, 0, frame.Length);
            output.Flush();
            Clear(frame);
        }

        /// <summary>
        /// A grant is accepted only with no current adoption and no lease. Its sequence must be
        /// above lastAdoption, expiry at most 1000 ms away, words 5 and 6 equal to the saved work
        /// volume and id, and word 8 a non-zero signal handle.
        /// </summary>
        private static void Grant(ulong[] frame) {
            ulong now = RuntimeSerialization.GetTickCount64();
            ulong expiry = frame[4];
            if (adoption != 0 || AccountLease || frame[2] <= lastAdoption || frame[2] == 0 || frame[3] == 0 || expiry <= now || expiry - now > 1000 || frame[5] != selectedWorkVolume || frame[6] != selectedWorkId || frame[8] == 0) {
                throw new IOException("profile_account_grant");
            }
            // checked makes a handle value above long.MaxValue throw instead of wrapping.
            IntPtr signal = new IntPtr(checked((long)frame[8]));
            RuntimeProfileStartup.NonInherited(signal);
            try {
                // The grant is refused if the parent has exited or the revocation signal is
                // already set.
                if (WaitForSingleObject(parentOwner, 0) != WaitTimeout || WaitForSingleObject(signal, 0) != WaitTimeout) {
                    throw new IOException("profile_account_grant");
                }
                // Serialization is reacquired with the grant expiry as its deadline, so the
                // selection recheck below happens under the same owner object that Initialize
                // confirmed.
                using (RuntimeSerialization owner = RuntimeSerialization.OpenExisting(Home, expiry)) {
                    if (owner.Outcome == RuntimeSerialization.Result.Abandoned) {
                        owner.RecordAbandonment(Home);
                        throw new IOException("runtime_servicing_recovery_required");
                    }
                    if (owner.Outcome != RuntimeSerialization.Result.Acquired || !SameObject(profileOwner, owner.NativeHandle)) {
                        throw new IOException("profile_child_owner_object");
                    }
                    Dictionary<string, object> current = RuntimeReadRecord(Path.Combine(Home, "runtime", "current"));
                    Dictionary<string, object> servicing = RuntimeServicingRead(Home, current);
                    Dictionary<string, object> admissionRecord = RuntimeReadRecord(Path.Combine(Home, "state", "runtime", "admission.json"));
                    Dictionary<string, object> admission = admissionRecord["payload"] as Dictionary<string, object>;
                    // Generation, digest and root must all still match what Initialize stored, so
                    // a runtime reselected since startup cannot be adopted.
                    if (RuntimeString(servicing, "generation") != Generation || RuntimeString(servicing, "digest") != selectedDigest || admission == null || RuntimeString(admission, "digest") != selectedDigest || !string.Equals(selectedRoot, Path.Combine(Home, "runtime", RuntimeString(current, "version")), StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException("profile_child_selection");
                    }
                    string workPath = Path.Combine(Home, "state", "runtime", "work.v1");
                    IntPtr workHandle = CreateFile(workPath, OpenReadAccess, 1u, IntPtr.Zero, OpenExisting, OpenReparsePoint, IntPtr.Zero);
                    if (workHandle == InvalidHandleValue) {
                        throw new IOException("profile_child_work_identity");
                    }
                    try {
                        Info workInfo;
                        StringBuilder finalPath = new StringBuilder(32768);
                        // Flag 0 returns the normalized path with a \\?\ prefix, which is removed
                        // before the comparison. A result of zero or not less than capacity means
                        // failure or a truncated path.
                        uint pathLength = GetFinalPathNameByHandle(workHandle, finalPath, (uint)finalPath.Capacity, 0);
                        // The work marker must keep the file id saved at Initialize (idHigh
                        // shifted above idLow). It must be an empty, single-link regular file at
                        // the expected path, and its hex identity must equal the servicing
                        // record's work_identity.
                        if (!FileInfo(workHandle, out workInfo)
                            || workInfo.volume != selectedWorkVolume
                            || (((ulong)workInfo.idHigh << 32) | workInfo.idLow) != selectedWorkId
                            || (workInfo.attributes & (AttributeReparsePoint | AttributeDirectory)) != 0
                            || workInfo.links != 1
                            || workInfo.sizeHigh != 0
                            || workInfo.sizeLow != 0
                            || pathLength == 0
                            || pathLength >= finalPath.Capacity
                            || !string.Equals(finalPath.ToString().Replace(@"\\?\", ""), workPath, StringComparison.OrdinalIgnoreCase)
                            || RuntimeString(servicing, "work_identity") != workInfo.volume.ToString("x8") + ":" + workInfo.idHigh.ToString("x8") + workInfo.idLow.ToString("x8")) {
                            throw new IOException("profile_child_work_identity");
                        }
                    } finally {
                        if (!CloseHandle(workHandle)) {
                            throw new IOException("profile_child_work_close");
                        }
                    }
                }
                // The file checks take time, so the expiry window and the revocation signal are
                // checked again just before the grant is committed.
                now = RuntimeSerialization.GetTickCount64();
                if (now >= expiry || expiry - now > 1000 || WaitForSingleObject(signal, 0) != WaitTimeout) {
                    throw new IOException("profile_account_grant");
                }
                // Ownership of the signal handle moves to revocation. Zeroing the local keeps the
                // finally block from closing it, while any earlier throw leaves it non-zero so it
                // gets closed.
                revocation = signal;
                signal = IntPtr.Zero;
                accountDeadline = expiry;
                adoption = frame[2];
                lastAdoption = adoption;
            } finally {
                if (signal != IntPtr.Zero && !CloseHandle(signal)) {
                    throw new IOException("profile_account_signal_close");
                }
            }
        }

        /// <summary>
        /// Does nothing outside idle-account mode. IdentityBudget(1) throws if the startup window
        /// has already passed, so the thread never starts late.
        /// </summary>
        internal static void StartAccountControl() {
            if (!IdleAccount) {
                return;
            }
            IdentityBudget(1);
            Thread control = new Thread(() => {
                try {
                    // The pipe handles are wrapped with ownsHandle false, so disposing these
                    // streams leaves controlRead and controlWrite open.
                    using (FileStream input = new FileStream(new SafeFileHandle(controlRead, false), FileAccess.Read, ControlFrameLength, false))
                    using (FileStream output = new FileStream(new SafeFileHandle(controlWrite, false), FileAccess.Write, ControlFrameLength, false)) {
                        // Opcode 1 with sequence 0 is the ready announcement sent before any frame
                        // is read.
                        ControlReply(output, 1, 0);
                        while (true) {
                            byte[] buffer = new byte[ControlFrameLength];
                            int offset = 0;
                            // A frame may arrive in pieces, so reads repeat until all 72 bytes are
                            // present. End of stream partway through is an error.
                            while (offset < buffer.Length) {
                                int read = input.Read(buffer, offset, buffer.Length - offset);
                                if (read == 0) {
                                    throw new IOException("profile_account_control_eof");
                                }
                                offset += read;
                            }
                            ulong[] frame = new ulong[9];
                            for (int index = 0; index < frame.Length; index++) {
                                frame[index] = BitConverter.ToUInt64(buffer, index * 8);
                            }
                            Clear(buffer);
                            if (frame[0] != ControlMagic || frame[7] != instanceNonce) {
                                throw new IOException("profile_account_control_binding");
                            }
                            // AccountGate keeps grants and releases from interleaving with other
                            // code that takes the same lock.
                            lock (AccountGate) {
                                // Opcode 2 is a grant, answered with opcode 3 and the new
                                // adoption. Opcode 4 is a release, answered with opcode 5 and the
                                // released sequence.
                                if (frame[1] == 2) {
                                    Grant(frame);
                                    ControlReply(output, 3, adoption);
                                } else if (frame[1] == 4) {
                                    // A release must name the current adoption, no lease may be
                                    // active, and the revocation event must already be signalled.
                                    if (adoption == 0 || frame[2] != adoption || AccountLease || WaitForSingleObject(revocation, 0) != WaitObject0) {
                                        throw new IOException("profile_account_release_uncertain");
                                    }
                                    if (!CloseHandle(revocation)) {
                                        throw new IOException("profile_account_signal_close");
                                    }
                                    revocation = IntPtr.Zero;
                                    accountDeadline = 0;
                                    adoption = 0;
                                    ControlReply(output, 5, frame[2]);
                                } else {
                                    throw new IOException("profile_account_control_opcode");
                                }
                            }
                        }
                    }
                } catch {
                    // Any failure on this thread, including a control-stream EOF or a refused
                    // frame, ends the whole process with exit code 70.
                    Environment.Exit(70);
                }
            });
            control.IsBackground = true;
            control.Start();
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators, and values of zero or below are
        /// refused. The accepted handle is made non-inheritable before it is returned.
        /// </summary>
        private static IntPtr Handle(Dictionary<string, object> value, string key) {
            long number;
            if (!long.TryParse(RuntimeString(value, key), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0) {
                throw new IOException("profile_child_handle");
            }
            IntPtr handle = new IntPtr(number);
            RuntimeProfileStartup.NonInherited(handle);
            return handle;
        }

        /// <summary>
        /// A second call throws. command must be "account-worker" for the idle-account schema and
        /// "host" for the resident-host schema. The plain work schema allows any command, but the
        /// cold budget requires "start-broker".
        /// </summary>
        internal static void Initialize(string command = "") {
            if (initialized) {
                throw new IOException("profile_child_duplicate");
            }
            long handoff;
            if (!long.TryParse(Environment.GetEnvironmentVariable("RALDANIA_PROFILE_WORK_HANDOFF"), out handoff) || handoff <= 0) {
                throw new IOException("profile_child_custody_required");
            }
            IntPtr mapping = new IntPtr(handoff);
            RuntimeProfileStartup.NonInherited(mapping);
            // The first 4 bytes of the 262144-byte view hold the payload length, so the largest
            // payload is 262140 bytes. The UTF-8 decoder is created to throw on invalid bytes.
            IntPtr view = Map(mapping, FileMapRead, 0, 0, new UIntPtr(262144u));
            if (view == IntPtr.Zero) {
                throw new IOException("profile_child_mapping");
            }
            Dictionary<string, object> request;
            try {
                int length = Marshal.ReadInt32(view);
                if (length < 1 || length > 262140) {
                    throw new IOException("profile_child_mapping");
                }
                byte[] bytes = new byte[length];
                Marshal.Copy(IntPtr.Add(view, 4), bytes, 0, length);
                request = RuntimeParse(new UTF8Encoding(false, true).GetString(bytes));
            } finally {
                Unmap(view);
            }
            // A write view that maps successfully means the handoff handle grants write access,
            // which is rejected. The probe view is unmapped first.
            view = Map(mapping, FileMapWrite, 0, 0, UIntPtr.Zero);
            if (view != IntPtr.Zero) {
                Unmap(view);
                throw new IOException("profile_child_mapping_writable");
            }
            string schema = RuntimeString(request, "schema_version");
            IdleAccount = schema == "raldania.profile-idle-account.v1";
            ResidentHost = schema == "raldania.profile-resident-host.v1";
            if ((!IdleAccount && !ResidentHost && schema != "raldania.profile-work.v1") || (IdleAccount && command != "account-worker") || (ResidentHost && command != "host")) {
                throw new IOException("profile_child_schema");
            }
            if (IdleAccount) {
                // If startup_kind is missing it counts as "setup". Only "resident" sets
                // residentAccount, which shortens the deadline window to 3000 ms.
                string startupKind = request.ContainsKey("startup_kind") ? RuntimeString(request, "startup_kind") : "setup";
                if (startupKind != "setup" && startupKind != "resident") {
                    throw new IOException("profile_child_purpose");
                }
                residentAccount = startupKind == "resident";
            }
            string image = Process.GetCurrentProcess().MainModule.FileName;
            // The root is three levels up from the image directory, and the image must sit exactly
            // at root\connector\claude-code\client under that name.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(image), "..", "..", ".."));
            Home = RuntimeCanonicalHome(RuntimeString(request, "home"));
            string requestedRoot = RuntimeString(request, "root");
            if (!string.Equals(root, requestedRoot, StringComparison.OrdinalIgnoreCase) || !string.Equals(image, Path.Combine(root, "connector", "claude-code", "client", "raldania_windows_broker_native.exe"), StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("profile_child_role");
            }
            // Only the plain work schema reads budget_class. An absent class keeps the warm limit.
            ulong workLimit = RaldaniaRequestBudget.WarmWorkMs;
            if (!IdleAccount && !ResidentHost && request.ContainsKey("budget_class")) {
                string budgetClass = RuntimeString(request, "budget_class");
                if (budgetClass != "warm" && budgetClass != "cold") {
                    throw new IOException("profile_child_deadline");
                }
                if (budgetClass == "cold") {
                    if (command != "start-broker") {
                        throw new IOException("profile_child_purpose");
                    }
                    workLimit = RaldaniaRequestBudget.ColdPathWorkMs;
                }
            }
            ulong deadline;
            // The deadline must lie ahead, within 3000 ms for resident modes, 30000 ms for idle
            // setup, or the warm or cold work limit otherwise.
            if (!ulong.TryParse(RuntimeString(request, "deadline_tick64"), NumberStyles.None, CultureInfo.InvariantCulture, out deadline)
                || deadline <= RuntimeSerialization.GetTickCount64()
                || deadline - RuntimeSerialization.GetTickCount64() > (ResidentHost || residentAccount ? 3000UL : (IdleAccount ? 30000UL : workLimit))) {
                throw new IOException("profile_child_deadline");
            }
            TokenIdentity identity = ReadCurrentIdentity();
            RequireOrdinaryIdentity(identity, 65);
            if (identity.UserSidHash != RuntimeString(request, "owner_sid_hash")) {
                throw new IOException("profile_child_owner");
            }
            IntPtr parent = Handle(request, "parent");
            int parentPid = Convert.ToInt32(request["parent_pid"]);
            // The parent handle must belong to this process's real parent, and that parent must
            // still be running.
            if (GetParentProcessId(Process.GetCurrentProcess().Id) != parentPid || (int)ProcessId(parent) != parentPid || WaitForSingleObject(parent, 0) != WaitTimeout) {
                throw new IOException("profile_child_parent");
            }
            ProcessProof proof = ReadProcessProof(parent, parentPid);
            RequireOrdinaryIdentity(proof.Identity, 65);
            // The parent must run as the same user and be the bundled node.exe under
            // root\runtime\node, compared by hash of the normalized path.
            if (proof.Identity.UserSidHash != identity.UserSidHash || proof.ImagePathHash != Sha256Hex(NormalizeImagePath(Path.Combine(root, "runtime", "node", "node.exe")))) {
                throw new IOException("profile_child_parent");
            }
            IntPtr owner = Handle(request, "s");
            IntPtr lifetime = Handle(request, "l");
            // Only the plain work schema carries an "r" work handle; the other modes keep
            // IntPtr.Zero.
            IntPtr work = IdleAccount || ResidentHost ? IntPtr.Zero : Handle(request, "r");
            using (RuntimeSerialization serialization = RuntimeSerialization.OpenExisting(Home, deadline)) {
                if (serialization.Outcome == RuntimeSerialization.Result.Abandoned) {
                    serialization.RecordAbandonment(Home);
                    throw new IOException("runtime_servicing_recovery_required");
                }
                if (serialization.Outcome != RuntimeSerialization.Result.Acquired || !SameObject(owner, serialization.NativeHandle)) {
                    throw new IOException("profile_child_owner_object");
                }
                Dictionary<string, object> current = RuntimeReadRecord(Path.Combine(Home, "runtime", "current"));
                Dictionary<string, object> servicing = RuntimeServicingRead(Home, current);
                // The request's generation and payload digest must match the servicing record, and
                // root must be Home\runtime\<current version>.
                if (RuntimeString(servicing, "generation") != RuntimeString(request, "generation") || RuntimeString(servicing, "digest") != RuntimeString(request, "payload_digest") || !string.Equals(root, Path.Combine(Home, "runtime", RuntimeString(current, "version")), StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("profile_child_selection");
                }
                Dictionary<string, object> admissionRecord = RuntimeReadRecord(Path.Combine(Home, "state", "runtime", "admission.json"));
                Dictionary<string, object> admission = admissionRecord["payload"] as Dictionary<string, object>;
                if (admission == null || RuntimeString(admission, "digest") != RuntimeString(request, "payload_digest") || RuntimeString(admissionRecord, "owner_sid_hash") != identity.UserSidHash || RuntimeString(admissionRecord, "installation_root") != Home) {
                    throw new IOException("profile_child_selection");
                }
                HashSet<string> guarded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool lifetimeFound = false;
                bool workFound = false;
                int guardCount = 0;
                // There may be at most 4096 guards. Each must be a dictionary naming a handle, a
                // path, a volume and a decimal file_id.
                foreach (object entry in (IEnumerable)request["guards"]) {
                    Dictionary<string, object> guard = entry as Dictionary<string, object>;
                    if (guard == null || ++guardCount > 4096) {
                        throw new IOException("profile_child_guards");
                    }
                    IntPtr guardHandle = Handle(guard, "handle");
                    string guardPath = RuntimeString(guard, "path");
                    Info guardInfo;
                    StringBuilder finalPath = new StringBuilder(32768);
                    uint pathLength = GetFinalPathNameByHandle(guardHandle, finalPath, (uint)finalPath.Capacity, 0);
                    // Directories may have any link count. Other guards need exactly one link, a
                    // final path equal to the stated path, a path not already listed, and a
                    // matching volume and combined 64-bit file id.
                    if (!FileInfo(guardHandle, out guardInfo)
                        || (guardInfo.attributes & AttributeReparsePoint) != 0
                        || ((guardInfo.attributes & AttributeDirectory) == 0 && guardInfo.links != 1)
                        || pathLength == 0
                        || pathLength >= finalPath.Capacity
                        || !string.Equals(finalPath.ToString().Replace(@"\\?\", ""), guardPath, StringComparison.OrdinalIgnoreCase)
                        || !guarded.Add(guardPath)
                        || Convert.ToUInt32(guard["volume"]) != guardInfo.volume
                        || RuntimeString(guard, "file_id") != (((ulong)guardInfo.idHigh << 32) | guardInfo.idLow).ToString(CultureInfo.InvariantCulture)) {
                        throw new IOException("profile_child_guard");
                    }
                    // The lifetime and work handles must also appear as guards. They must
                    // additionally be empty regular files named lifetime.v1 or work.v1 under
                    // Home\state\runtime, with hex identities equal to the servicing record's
                    // values.
                    if (guardHandle == lifetime || guardHandle == work) {
                        string role = guardHandle == lifetime ? "lifetime" : "work";
                        string markerIdentity = guardInfo.volume.ToString("x8") + ":" + guardInfo.idHigh.ToString("x8") + guardInfo.idLow.ToString("x8");
                        if ((guardInfo.attributes & (AttributeReparsePoint | AttributeDirectory)) != 0 || guardInfo.sizeHigh != 0 || guardInfo.sizeLow != 0 || markerIdentity != RuntimeString(servicing, role + "_identity") || !string.Equals(guardPath, Path.Combine(Home, "state", "runtime", role + ".v1"), StringComparison.OrdinalIgnoreCase)) {
                            throw new IOException("profile_child_marker");
                        }
                        if (guardHandle == lifetime) {
                            lifetimeFound = true;
                        } else {
                            workFound = true;
                        }
                    }
                    // Every guard handle is added to References, where CompleteHostStartup later
                    // looks for the work handle.
                    References.Add(guardHandle);
                }
                if (!lifetimeFound || (!IdleAccount && !ResidentHost && !workFound) || lifetime == work) {
                    throw new IOException("profile_child_markers");
                }
                // Each admitted file and every ancestor, up to the drive root where
                // GetDirectoryName returns null, must be a guarded path. For example, a/b.js needs
                // root\a\b.js, root\a, root and each parent above root.
                foreach (Dictionary<string, object> file in RuntimeFiles(admission)) {
                    string covered = Path.Combine(root, RuntimeString(file, "path").Replace('/', Path.DirectorySeparatorChar));
                    while (true) {
                        if (!guarded.Contains(covered)) {
                            throw new IOException("profile_child_coverage");
                        }
                        string parentDirectory = Path.GetDirectoryName(covered);
                        if (parentDirectory == null) {
                            break;
                        }
                        covered = parentDirectory;
                    }
                }
                RuntimeVerify(root, admission, false);
                RuntimeProfileStartup.CheckDeadline(deadline);
                // Handles are added to References only after every check has passed.
                References.Add(owner);
                References.Add(parent);
                References.Add(mapping);
                Generation = RuntimeString(request, "generation");
                startupWork = work;
                if (IdleAccount) {
                    // An idle account must not receive a work handle, because its work comes from
                    // grants alone.
                    if (request.ContainsKey("r")) {
                        throw new IOException("profile_idle_work_authority");
                    }
                    identityDeadline = deadline;
                    instanceNonce = ulong.Parse(RuntimeString(request, "instance_nonce"), CultureInfo.InvariantCulture);
                    if (instanceNonce == 0) {
                        throw new IOException("profile_account_instance");
                    }
                    controlRead = Handle(request, "control_read");
                    controlWrite = Handle(request, "control_write");
                    References.Add(controlRead);
                    References.Add(controlWrite);
                    profileOwner = owner;
                    parentOwner = parent;
                    selectedRoot = root;
                    selectedDigest = RuntimeString(request, "payload_digest");
                    selectedWorkVolume = Convert.ToUInt32(request["work_volume"]);
                    selectedWorkId = ulong.Parse(RuntimeString(request, "work_id"), CultureInfo.InvariantCulture);
                    // Deadline is zeroed here, so AccountDeadline reads accountDeadline, which
                    // stays zero until a grant arrives.
                    Deadline = 0;
                } else {
                    Deadline = deadline;
                    if (ResidentHost) {
                        if (request.ContainsKey("r")) {
                            throw new IOException("profile_host_work_authority");
                        }
                        activation = Handle(request, "activation");
                        References.Add(activation);
                        parentOwner = parent;
                    }
                }
                initialized = true;
            }
            // The handoff variable is removed only after success, so a failed start leaves it in
            // place.
            Environment.SetEnvironmentVariable("RALDANIA_PROFILE_WORK_HANDOFF", null);
        }

        /// <summary>
        /// Returns the smaller of maximum and the time left before Deadline; it throws outside
        /// resident-host mode or when the deadline has passed or lies more than 3000 ms ahead.
        /// </summary>
        internal static int HostStartupBudget(int maximum) {
            ulong now = RuntimeSerialization.GetTickCount64();
            if (!ResidentHost || now >= Deadline || Deadline - now > 3000) {
                throw new IOException("profile_resident_startup_expired");
            }
            return (int)Math.Min((ulong)maximum, Deadline - now);
        }

        internal static void AwaitResidentActivation() {
            if (!ResidentHost) {
                return;
            }
            // The activation event must be signalled within the remaining startup budget while the
            // parent is still running.
            if (WaitForSingleObject(activation, (uint)HostStartupBudget(3000)) != WaitObject0 || WaitForSingleObject(parentOwner, 0) != WaitTimeout) {
                throw new IOException("profile_resident_activation");
            }
            RuntimeProfileStartup.CheckDeadline(Deadline);
        }

        /// <summary>
        /// For resident hosts the activation must already be signalled. For work children the
        /// startup work handle must still be in References. It is then closed and removed. Either
        /// path sets Deadline to zero, after which RequireAccountWork fails.
        /// </summary>
        internal static void CompleteHostStartup() {
            RuntimeProfileStartup.CheckDeadline(Deadline);
            if (ResidentHost) {
                if (activation == IntPtr.Zero || WaitForSingleObject(activation, 0) != WaitObject0) {
                    throw new IOException("profile_resident_activation");
                }
                Deadline = 0;
                return;
            }
            if (startupWork == IntPtr.Zero || !References.Contains(startupWork)) {
                throw new IOException("profile_host_work_required");
            }
            if (!CloseHandle(startupWork)) {
                throw new IOException("profile_host_work_close");
            }
            References.Remove(startupWork);
            startupWork = IntPtr.Zero;
            Deadline = 0;
        }

        internal static readonly object AccountGate = new object();
        internal static readonly List<IntPtr> References = new List<IntPtr>();

        /// <summary>
        /// Laid out in BY_HANDLE_FILE_INFORMATION order for GetFileInformationByHandle. The file id
        /// is (idHigh &lt;&lt; 32) | idLow, so idHigh 1 and idLow 2 give 4294967298.
        /// </summary>
        private struct Info {
            internal uint attributes;
            internal uint creationLow;
            internal uint creationHigh;
            internal uint accessLow;
            internal uint accessHigh;
            internal uint writeLow;
            internal uint writeHigh;
            internal uint volume;
            internal uint sizeHigh;
            internal uint sizeLow;
            internal uint links;
            internal uint idHigh;
            internal uint idLow;
        }
    }
}
