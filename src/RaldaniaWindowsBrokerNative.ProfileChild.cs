/*
 * Checks a broker child process at startup against a read-only handoff record left in an inherited
 * file mapping, and, in the idle-account role, serves a fixed-size binary control channel.
 * Initialize must succeed once before the other RuntimeProfileChild methods run. It parses the
 * record, picks a role from its schema, and checks the executable location, user identity, parent
 * process, servicing and admission records and every inherited guard handle. It then keeps the
 * handles in References and the role state in shared statics, and the startup methods later read
 * that state against the stored deadline. RuntimeProfileStartup's Hold builds guard entries with
 * the same keys and file-identity encoding that Initialize checks, and Open acquires or creates
 * the serialization owner behind a per-home mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative
{
    internal static partial class RuntimeProfileChild
    {
        /// <summary>
        /// Each control packet is handled while this lock is held, so the adoption and revocation
        /// changes made for one packet never interleave with another holder of the lock.
        /// </summary>
        internal static readonly object AccountGate = new object();
        /// <summary>
        /// Handles kept open for the process lifetime: each validated guard, the owner, parent and
        /// mapping handles, and any role-specific handles. CompleteHostStartup is the only shown
        /// code that removes an entry, after it closes the work marker.
        /// </summary>
        internal static readonly List<IntPtr> References = new List<IntPtr>();
        /// <summary>
        /// Field order follows BY_HANDLE_FILE_INFORMATION as filled by GetFileInformationByHandle.
        /// Volume, idHigh and idLow together form the file identity that guard records and
        /// servicing markers are compared against.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Info { internal uint attributes; internal uint creationLow; internal uint creationHigh; internal uint accessLow; internal uint accessHigh; internal uint writeLow; internal uint writeHigh; internal uint volume; internal uint sizeHigh; internal uint sizeLow; internal uint links; internal uint idHigh; internal uint idLow; }

        /// <summary>
        /// Does nothing unless Initialize chose the idle-account role. Otherwise it starts a
        /// background thread that answers 72-byte requests on the inherited control pipes until the
        /// process ends; any error on that thread ends the whole process with exit code 70.
        /// </summary>
        internal static void StartAccountControl()
        {
            if (!IdleAccount) return;
            IdentityBudget(1);
            new Thread(delegate()
            {
                try
                {
                    // The handles are wrapped with ownsHandle false, so disposing the streams
                    // leaves the pipe handles open; they stay listed in References. The 72-byte
                    // buffer matches the packet size.
                    using (FileStream reader = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(controlRead, false), FileAccess.Read, 72, false))
                    using (FileStream writer = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(controlWrite, false), FileAccess.Write, 72, false))
                    {
                        // Reply code 1 with value 0 goes out before any request is read.
                        ControlReply(writer, 1, 0);
                        while (true)
                        {
                            byte[] packet = new byte[72]; int offset = 0;
                            // Reads until all 72 bytes have arrived, since a pipe read may return
                            // fewer. End of stream, whether before a packet or partway through
                            // one, throws and so ends the process.
                            while (offset < packet.Length)
                            {
                                int read = reader.Read(packet, offset, packet.Length - offset);
                                if (read == 0) throw new IOException("profile_account_control_eof");
                                offset += read;
                            }
                            ulong[] value = new ulong[9];
                            // Decodes nine 64-bit words in machine byte order. Word 0 is the magic
                            // value, word 1 the opcode, word 2 the adoption argument of a release,
                            // and word 7 the instance nonce. Grant receives the whole array.
                            for (int i = 0; i < 9; i++) value[i] = BitConverter.ToUInt64(packet, i * 8);
                            Clear(packet);
                            // A packet counts only if it carries the control magic and the nonzero
                            // nonce that Initialize stored for this instance, so requests meant
                            // for another instance are rejected.
                            if (value[0] != ControlMagic || value[7] != instanceNonce) throw new IOException("profile_account_control_binding");
                            bool held = false;
                            try
                            {
                                // Passing held by reference lets the finally block call Exit only
                                // when the lock was actually taken.
                                Monitor.Enter(AccountGate, ref held);
                                if (value[1] == 2)
                                {
                                    // Opcode 2 calls Grant and then replies with code 3 and the
                                    // adoption value as it stands after Grant returns.
                                    Grant(value); ControlReply(writer, 3, adoption);
                                }
                                else if (value[1] == 4)
                                {
                                    // A release is refused unless it names the current adoption,
                                    // no lease is active, and the revocation event has already
                                    // been signalled.
                                    if (adoption == 0 || value[2] != adoption || AccountLease || WaitForSingleObject(revocation, 0) != WaitObject0)
                                    {
                                        throw new IOException("profile_account_release_uncertain");
                                    }
                                    // Once the handle is closed and adoption is reset to zero,
                                    // repeating a release fails. For example, with adoption 7,
                                    // release 7 replies code 5 with 7, and a second release 7
                                    // meets adoption 0, throws and exits.
                                    if (!CloseHandle(revocation)) throw new IOException("profile_account_signal_close");
                                    revocation = IntPtr.Zero; accountDeadline = 0; adoption = 0;
                                    ControlReply(writer, 5, value[2]);
                                }
                                else throw new IOException("profile_account_control_opcode");
                            }
                            finally { if (held) Monitor.Exit(AccountGate); }
                        }
                    }
                }
                catch { Environment.Exit(70); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Parses a handle value written in decimal. NumberStyles.None refuses signs, whitespace
        /// and separators, and zero or negative values are rejected. The inherit flag is cleared so
        /// the handle is not passed on to processes this one creates.
        /// </summary>
        private static IntPtr Handle(Dictionary<string, object> value, string key)
        {
            long raw;
            if (!long.TryParse(RuntimeString(value, key), NumberStyles.None, CultureInfo.InvariantCulture, out raw) || raw <= 0) throw new IOException("profile_child_handle");
            IntPtr handle = new IntPtr(raw);
            RuntimeProfileStartup.NonInherited(handle);
            return handle;
        }

        /// <summary>
        /// Can run only once per process. Every check throws an IOException with a distinct
        /// message, and it sets initialized only after all checks pass.
        /// </summary>
        internal static void Initialize(string command = "")
        {
            if (initialized) throw new IOException("profile_child_duplicate");
            long inheritedMapping;
            // The environment variable must hold a positive handle value for the inherited
            // mapping.
            if (!long.TryParse(Environment.GetEnvironmentVariable("RALDANIA_PROFILE_WORK_HANDOFF"), out inheritedMapping) || inheritedMapping <= 0) throw new IOException("profile_child_custody_required");
            IntPtr mapping = new IntPtr(inheritedMapping); RuntimeProfileStartup.NonInherited(mapping);
            // Access 4 is FILE_MAP_READ. The view covers 262144 bytes, which bounds the
            // length-prefixed record read below.
            IntPtr source = Map(mapping, 4, 0, 0, new UIntPtr(262144));
            if (source == IntPtr.Zero) throw new IOException("profile_child_mapping");
            Dictionary<string, object> value;
            try
            {
                int length = Marshal.ReadInt32(source);
                // The 4-byte length prefix plus at most 262140 payload bytes fits exactly within
                // the 262144-byte view.
                if (length < 1 || length > 262140) throw new IOException("profile_child_mapping");
                byte[] bytes = new byte[length]; Marshal.Copy(IntPtr.Add(source, 4), bytes, 0, length);
                // The UTF8Encoding is built with throwOnInvalidBytes set, so a malformed byte
                // sequence fails instead of being replaced.
                value = RuntimeParse(new UTF8Encoding(false, true).GetString(bytes));
            }
            finally { Unmap(source); }
            // Access 2 is FILE_MAP_WRITE. If a writable view can be made, the inherited mapping
            // grants write access, and the child refuses it.
            source = Map(mapping, 2, 0, 0, UIntPtr.Zero);
            if (source != IntPtr.Zero) { Unmap(source); throw new IOException("profile_child_mapping_writable"); }
            string schema = RuntimeString(value, "schema_version");
            IdleAccount = schema == "raldania.profile-idle-account.v1";
            ResidentHost = schema == "raldania.profile-resident-host.v1";
            // Each schema fixes which command may run. The idle-account schema requires
            // "account-worker", the resident-host schema requires "host", and the plain work
            // schema accepts any command. Any other schema fails.
            if ((!IdleAccount && !ResidentHost && schema != "raldania.profile-work.v1") || (IdleAccount && command != "account-worker") || (ResidentHost && command != "host")) throw new IOException("profile_child_schema");
            if (IdleAccount)
            {
                // When startup_kind is missing, the purpose defaults to "setup"; only "resident"
                // selects the short resident deadline window.
                string purpose = value.ContainsKey("startup_kind") ? RuntimeString(value, "startup_kind") : "setup";
                if (purpose != "setup" && purpose != "resident") throw new IOException("profile_child_purpose");
                residentAccount = purpose == "resident";
            }
            string executable = Process.GetCurrentProcess().MainModule.FileName;
            // The root is three directories above the executable's folder. For example, an
            // executable in R\connector\claude-code\client gives root R, which must equal the
            // recorded root and also reproduce the executable's exact expected path.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(executable), "..", "..", ".."));
            Home = RuntimeCanonicalHome(RuntimeString(value, "home")); string recordedRoot = RuntimeString(value, "root");
            if (!string.Equals(root, recordedRoot, StringComparison.OrdinalIgnoreCase) || !string.Equals(executable, Path.Combine(root, "connector", "claude-code", "client", "raldania_windows_broker_native.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("profile_child_role");
            // Only the plain work role may choose a budget class, and "cold" is allowed only for
            // the start-broker command.
            ulong budget = RaldaniaRequestBudget.WarmWorkMs;
            if (!IdleAccount && !ResidentHost && value.ContainsKey("budget_class"))
            {
                string budgetClass = RuntimeString(value, "budget_class");
                if (budgetClass != "warm" && budgetClass != "cold") throw new IOException("profile_child_deadline");
                if (budgetClass == "cold")
                {
                    if (command != "start-broker") throw new IOException("profile_child_purpose");
                    budget = RaldaniaRequestBudget.ColdPathWorkMs;
                }
            }
            ulong parsedDeadline;
            // The deadline must lie in the future and within a role-dependent window: 3000 ms for
            // the resident host or a resident account, 30000 ms for a setup account, otherwise the
            // warm or cold budget. For example, with a tick of 1000, a deadline of 3500 leaves
            // 2500 ms and passes the resident limit, while 4500 fails it.
            if (!ulong.TryParse(RuntimeString(value, "deadline_tick64"), NumberStyles.None, CultureInfo.InvariantCulture, out parsedDeadline) || parsedDeadline <= RuntimeSerialization.GetTickCount64() || parsedDeadline - RuntimeSerialization.GetTickCount64() > (ResidentHost || residentAccount ? 3000 : (IdleAccount ? (ulong)30000 : budget))) throw new IOException("profile_child_deadline");
            TokenIdentity identity = ReadCurrentIdentity(); RequireOrdinaryIdentity(identity, 65);
            if (identity.UserSidHash != RuntimeString(value, "owner_sid_hash")) throw new IOException("profile_child_owner");
            IntPtr parent = Handle(value, "parent"); int parentPid = Convert.ToInt32(value["parent_pid"]);
            // The parent must match in three ways: it is this process's recorded parent pid, the
            // inherited parent handle refers to that pid, and that handle's process has not yet
            // exited.
            if (GetParentProcessId(Process.GetCurrentProcess().Id) != parentPid || (int)ProcessId(parent) != parentPid || WaitForSingleObject(parent, 0) != WaitTimeout) throw new IOException("profile_child_parent");
            ProcessProof parentProof = ReadProcessProof(parent, parentPid); RequireOrdinaryIdentity(parentProof.Identity, 65);
            string parentImage = NormalizeImagePath(Path.Combine(root, "runtime", "node", "node.exe"));
            // The parent must run as the same user, and its image path hash must match the
            // node.exe under the selected root.
            if (parentProof.Identity.UserSidHash != identity.UserSidHash || parentProof.ImagePathHash != Sha256Hex(parentImage)) throw new IOException("profile_child_parent");
            // The work marker "r" is read only for the plain work role. The other roles keep it at
            // zero and later reject a record that carries "r".
            IntPtr owner = Handle(value, "s"), lifetimeMarker = Handle(value, "l");
            IntPtr workMarker = IdleAccount || ResidentHost ? IntPtr.Zero : Handle(value, "r");
            using (RuntimeSerialization lifetime = RuntimeSerialization.OpenExisting(Home, parsedDeadline))
            {
                // An abandoned serialization owner is recorded and stops startup. Otherwise the
                // acquired owner must be the same kernel object as the inherited "s" handle.
                if (lifetime.Outcome == RuntimeSerialization.Result.Abandoned) { lifetime.RecordAbandonment(Home); throw new IOException("runtime_servicing_recovery_required"); }
                if (lifetime.Outcome != RuntimeSerialization.Result.Acquired || !SameObject(owner, lifetime.NativeHandle)) throw new IOException("profile_child_owner_object");
                Dictionary<string,object> selection = RuntimeReadRecord(Path.Combine(Home, "runtime", "current"));
                Dictionary<string,object> servicing = RuntimeServicingRead(Home, selection);
                // The servicing record must agree with the handoff on generation and payload
                // digest, and the executable's root must be Home\runtime\<selected version>.
                if (RuntimeString(servicing, "generation") != RuntimeString(value, "generation") || RuntimeString(servicing, "digest") != RuntimeString(value, "payload_digest") || !string.Equals(root, Path.Combine(Home, "runtime", RuntimeString(selection, "version")), StringComparison.OrdinalIgnoreCase)) throw new IOException("profile_child_selection");
                Dictionary<string,object> admission = RuntimeReadRecord(Path.Combine(Home, "state", "runtime", "admission.json"));
                Dictionary<string,object> admitted = admission["payload"] as Dictionary<string, object>;
                // The admission record must name the same payload digest, owner and installation
                // home.
                if (admitted == null || RuntimeString(admitted, "digest") != RuntimeString(value, "payload_digest") || RuntimeString(admission, "owner_sid_hash") != identity.UserSidHash || RuntimeString(admission, "installation_root") != Home) throw new IOException("profile_child_selection");
                HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool lifetimeFound = false, workFound = false; int guardCount = 0;
                foreach (object rawGuard in (System.Collections.IEnumerable)value["guards"])
                {
                    // Each guard must be a dictionary, and at most 4096 are accepted.
                    Dictionary<string,object> guard = rawGuard as Dictionary<string,object>; if (guard == null || ++guardCount > 4096) throw new IOException("profile_child_guards");
                    IntPtr handle = Handle(guard, "handle"); string guardPath = RuntimeString(guard, "path");
                    StringBuilder final = new StringBuilder(32768); uint finalLength = GetFinalPathNameByHandle(handle, final, (uint)final.Capacity, 0); Info info;
                    // A guard handle fails if it is a reparse point (0x400), a non-directory with
                    // more than one hard link (0x10 is the directory bit), or has a final path
                    // that is missing, truncated or different from its recorded path. It also
                    // fails on a duplicate path or when volume or file id differ. The file id is
                    // the decimal of idHigh shifted 32 bits plus idLow, so idHigh 1 and idLow 2
                    // give "4294967298".
                    if (!FileInfo(handle, out info) || (info.attributes & 0x400) != 0 || ((info.attributes & 0x10) == 0 && info.links != 1) || finalLength == 0 || finalLength >= final.Capacity || !string.Equals(final.ToString().Replace("\\\\?\\", ""), guardPath, StringComparison.OrdinalIgnoreCase) || !paths.Add(guardPath) || Convert.ToUInt32(guard["volume"]) != info.volume || RuntimeString(guard, "file_id") != (((ulong)info.idHigh << 32) | info.idLow).ToString(CultureInfo.InvariantCulture)) throw new IOException("profile_child_guard");
                    if (handle == lifetimeMarker || handle == workMarker)
                    {
                        string kind = handle == lifetimeMarker ? "lifetime" : "work";
                        // The identity text is eight hex digits of volume, a colon, then sixteen
                        // hex digits of the id. For example, volume 0x1A2B with id 5 gives
                        // "00001a2b:0000000000000005", the same format
                        // RuntimeProfileStartup.Identity produces.
                        string identityText = info.volume.ToString("x8") + ":" + info.idHigh.ToString("x8") + info.idLow.ToString("x8");
                        // A marker must be an empty regular file that is neither a directory nor a
                        // reparse point. It must sit at Home\state\runtime\lifetime.v1 or work.v1
                        // and match the identity stored in servicing.
                        if ((info.attributes & 0x410) != 0 || info.sizeHigh != 0 || info.sizeLow != 0 || identityText != RuntimeString(servicing, kind + "_identity") || !string.Equals(guardPath, Path.Combine(Home, "state", "runtime", kind + ".v1"), StringComparison.OrdinalIgnoreCase)) throw new IOException("profile_child_marker");
                        if (handle == lifetimeMarker) lifetimeFound = true; else workFound = true;
                    }
                    References.Add(handle);
                }
                // The lifetime marker is always required and the work marker only for the plain
                // work role. The two must not be the same handle value.
                if (!lifetimeFound || ((!IdleAccount && !ResidentHost) && !workFound) || lifetimeMarker == workMarker) throw new IOException("profile_child_markers");
                foreach (Dictionary<string,object> file in RuntimeFiles(admitted))
                {
                    string current = Path.Combine(root, RuntimeString(file, "path").Replace('/', Path.DirectorySeparatorChar));
                    // Every admitted file and each ancestor up to the volume root must be a
                    // guarded path. For "a/b.js", the chain R\a\b.js, R\a, R and every folder
                    // above R must all appear, or startup fails.
                    while (true) { if (!paths.Contains(current)) throw new IOException("profile_child_coverage"); string parentDirectory = Path.GetDirectoryName(current); if (parentDirectory == null) break; current = parentDirectory; }
                }
                RuntimeVerify(root, admitted, false);
                RuntimeProfileStartup.CheckDeadline(parsedDeadline);
                // These handles are added only after verification and the deadline check, so an
                // earlier failure leaves them out of References.
                References.Add(owner); References.Add(parent); References.Add(mapping);
                Generation = RuntimeString(value, "generation"); startupWork = workMarker;
                // The idle-account role keeps its startup deadline in identityDeadline and sets
                // Deadline to zero. The other roles keep the deadline in Deadline for the later
                // startup steps.
                if (IdleAccount)
                {
                    if (value.ContainsKey("r")) throw new IOException("profile_idle_work_authority");
                    identityDeadline = parsedDeadline;
                    // ulong.Parse throws on malformed text. A zero nonce is rejected because the
                    // control thread binds every packet to this value.
                    instanceNonce = ulong.Parse(RuntimeString(value, "instance_nonce"), CultureInfo.InvariantCulture);
                    if (instanceNonce == 0) throw new IOException("profile_account_instance");
                    controlRead = Handle(value, "control_read"); controlWrite = Handle(value, "control_write");
                    References.Add(controlRead); References.Add(controlWrite);
                    profileOwner = owner; parentOwner = parent; selectedRoot = root;
                    selectedDigest = RuntimeString(value, "payload_digest");
                    selectedWorkVolume = Convert.ToUInt32(value["work_volume"]);
                    selectedWorkId = ulong.Parse(RuntimeString(value, "work_id"), CultureInfo.InvariantCulture);
                    Deadline = 0;
                }
                else
                {
                    Deadline = parsedDeadline;
                    if (ResidentHost)
                    {
                        if (value.ContainsKey("r")) throw new IOException("profile_host_work_authority");
                        activation = Handle(value, "activation"); References.Add(activation); parentOwner = parent;
                    }
                }
                initialized = true;
            }
            // The handoff variable is cleared only after full success; any earlier exception
            // leaves it set.
            Environment.SetEnvironmentVariable("RALDANIA_PROFILE_WORK_HANDOFF", null);
        }

        /// <summary>
        /// Valid only for the resident host with between 1 and 3000 ms left. It returns the smaller
        /// of maximum and the time remaining; for example, a deadline of 5000 at tick 4200 gives
        /// min(maximum, 800).
        /// </summary>
        internal static int HostStartupBudget(int maximum)
        {
            ulong now = RuntimeSerialization.GetTickCount64();
            if (!ResidentHost || now >= Deadline || Deadline - now > 3000UL) throw new IOException("profile_resident_startup_expired");
            return (int)Math.Min((ulong)maximum, Deadline - now);
        }

        internal static void AwaitResidentActivation()
        {
            if (!ResidentHost) return;
            // Waits for the activation event no longer than the remaining budget. The parent
            // process must still be running when the wait ends.
            if (WaitForSingleObject(activation, (uint)HostStartupBudget(3000)) != WaitObject0 || WaitForSingleObject(parentOwner, 0) != WaitTimeout) throw new IOException("profile_resident_activation");
            RuntimeProfileStartup.CheckDeadline(Deadline);
        }

        /// <summary>
        /// Ends the startup window. For the resident host, activation must already be signalled.
        /// For the other roles, the work marker handle is closed and dropped from References. Both
        /// paths set Deadline to zero.
        /// </summary>
        internal static void CompleteHostStartup()
        {
            RuntimeProfileStartup.CheckDeadline(Deadline);
            if (ResidentHost)
            {
                if (activation == IntPtr.Zero || WaitForSingleObject(activation, 0) != WaitObject0) throw new IOException("profile_resident_activation");
                Deadline = 0; return;
            }
            // Calling this a second time fails here, because startupWork is already zero.
            if (startupWork == IntPtr.Zero || !References.Contains(startupWork)) throw new IOException("profile_host_work_required");
            if (!CloseHandle(startupWork)) throw new IOException("profile_host_work_close");
            References.Remove(startupWork); startupWork = IntPtr.Zero; Deadline = 0;
        }
    }

    internal sealed partial class RuntimeProfileStartup : IDisposable
    {
        /// <summary>
        /// owner is the serialization object from Open. controller and controllerHeld track the
        /// per-home admission mutex and whether this instance holds it.
        /// </summary>
        private RuntimeSerialization owner; private bool creationHeld; private bool transferred;
        private System.Threading.Mutex controller; private bool controllerHeld;
        private readonly string home, root; private readonly ulong deadline;
        private readonly bool setupJob; private readonly bool residentRole;
        private readonly string accountPurpose;
        private Dictionary<string,object> servicing, payload; private IntPtr lifetime, work, startupAck;

        /// <summary>
        /// Throws once the tick count reaches value. A value of zero therefore always fails.
        /// </summary>
        internal static void CheckDeadline(ulong value) { if (RuntimeSerialization.GetTickCount64() >= value) throw new IOException("runtime_startup_timeout"); }

        internal static void NonInherited(IntPtr value)
        {
            uint flags;
            // Mask 1 is HANDLE_FLAG_INHERIT. The flag is cleared, then read back to confirm it is
            // off.
            if (!Flags(value, 1, 0) || !GetFlags(value, out flags) || (flags & 1) != 0) throw new IOException("runtime_custody_inheritance");
        }
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SecurityAttributes security, uint size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PeekNamedPipe(IntPtr pipe, IntPtr buffer, uint size, IntPtr read, out uint available, IntPtr left);
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)] private static extern bool ReadAck(IntPtr pipe, byte[] buffer, uint count, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)] private static extern bool FileInfo(IntPtr value, out Info info);
        [DllImport("kernel32.dll", EntryPoint = "SetHandleInformation", SetLastError = true)] private static extern bool Flags(IntPtr value, uint mask, uint flags);
        [DllImport("kernel32.dll", EntryPoint = "GetHandleInformation", SetLastError = true)] private static extern bool GetFlags(IntPtr value, out uint flags);
        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateMapping(IntPtr file, IntPtr security, uint protection, uint high, uint low, string name);
        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)] private static extern IntPtr Map(IntPtr mapping, uint access, uint high, uint low, UIntPtr length);
        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile")] private static extern bool Unmap(IntPtr view);

        /// <summary>
        /// Produces the same volume:id text format that Initialize compares against the servicing
        /// marker identities.
        /// </summary>
        private static string Identity(Info info)
        {
            return info.volume.ToString("x8") + ":" + info.idHigh.ToString("x8") + info.idLow.ToString("x8");
        }
        /// <summary>
        /// Opens path for custody and returns a validated handle. The handle goes into pins before
        /// validation, so it is tracked even when a later check throws. A guard entry with handle,
        /// path, volume and file_id is appended in the form Initialize's guard loop checks.
        /// </summary>
        private IntPtr Hold(string path, bool directory)
        {
            // 0x80020000 is GENERIC_READ with READ_CONTROL. Directories share read and write and
            // open with FILE_FLAG_BACKUP_SEMANTICS; every open adds FILE_FLAG_OPEN_REPARSE_POINT,
            // so a reparse point is opened itself rather than followed.
            IntPtr value = CreateFile(path, 0x80020000u, directory ? 3U : 1U, IntPtr.Zero, OpenExisting, directory ? 0x02200000U : 0x00200000U, IntPtr.Zero);
            if (value == InvalidHandleValue) throw new IOException("runtime_custody_open");
            pins.Add(value); NonInherited(value);
            Info info; StringBuilder final = new StringBuilder(32768);
            uint finalLength = GetFinalPathNameByHandle(value, final, (uint)final.Capacity, 0);
            // A directory must carry the directory bit and no reparse bit; a file must carry
            // neither and have exactly one link. Trailing backslashes are trimmed on both sides so
            // that root-style paths compare equal.
            if (!FileInfo(value, out info) || (int)(info.attributes & 0x410) != (directory ? 0x10 : 0) || (!directory && info.links != 1) || finalLength == 0 || finalLength >= final.Capacity || !string.Equals(final.ToString().Replace("\\\\?\\", "").TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("runtime_custody_path");
            guards.Add(new Dictionary<string,object>(){{"handle",value.ToInt64().ToString(CultureInfo.InvariantCulture)},{"path",path},{"volume",info.volume},{"file_id",(((ulong)info.idHigh << 32) | info.idLow).ToString(CultureInfo.InvariantCulture)}});
            return value;
        }
        /// <summary>
        /// Opens the existing serialization owner. Only when none exists and cold is set does it
        /// take the per-home admission mutex and create the owner as controller. Any failure
        /// disposes the partly acquired owner and rethrows.
        /// </summary>
        private RuntimeSerialization Open(string home, ulong deadline, bool cold)
        {
            RuntimeSerialization current = RuntimeSerialization.OpenExisting(home, deadline);
            if (current.Outcome == RuntimeSerialization.Result.Absent && cold)
            {
                current.Dispose(); current = null;
                var security = new System.Security.AccessControl.MutexSecurity();
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    security.SetOwner(identity.User);
                    // The mutex DACL is protected from inheritance and grants full control only to
                    // the current user.
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(identity.User, System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                }
                bool createdController, held = false;
                // The mutex name is derived from a SHA-256 of the lowercased home, so different
                // spellings of one home that differ only in case share one mutex.
                controller = new System.Threading.Mutex(false, "Global\\Raldania.RuntimeAdmission." + Sha256Hex(home.ToLowerInvariant()), out createdController, security);
                bool controllerAbandoned = false;
                // The finally block records whether the mutex was acquired even when a later step
                // throws, so disposal can tell whether there is a mutex to release.
                try
                {
                    RuntimeSerialization.ValidateControllerMutex(controller.SafeWaitHandle.DangerousGetHandle());
                    CheckDeadline(deadline); ulong now = RuntimeSerialization.GetTickCount64();
                    // Waits no longer than the time left before the deadline, capped at 30000 ms
                    // for a setup job and 3000 ms otherwise.
                    try { held = controller.WaitOne(now < deadline ? (int)Math.Min(deadline - now, setupJob ? 30000UL : 3000UL) : 0); }
                    catch (System.Threading.AbandonedMutexException) { held = true; controllerAbandoned = true; }
                    if (!held) throw new IOException("runtime_startup_timeout");
                    current = RuntimeSerialization.CreateController(home, deadline);
                    // If the mutex was abandoned and a serialization owner still exists or was
                    // itself abandoned, the abandonment is recorded and startup stops with a
                    // recovery-required error.
                    if (controllerAbandoned && (current.Outcome == RuntimeSerialization.Result.Acquired || current.Outcome == RuntimeSerialization.Result.Abandoned)) { current.RecordAbandonment(home); current.Dispose(); current = null; throw new IOException("runtime_servicing_recovery_required"); }
                }
                finally { controllerHeld = held; }
            }
            try
            {
                if (current.Outcome == RuntimeSerialization.Result.Abandoned) { current.RecordAbandonment(home); throw new IOException("runtime_servicing_recovery_required"); }
                // Any other outcome becomes a message built from its lowercased name, such as
                // "runtime_owner_absent" when cold is not set.
                if (current.Outcome != RuntimeSerialization.Result.Acquired) throw new IOException("runtime_owner_" + current.Outcome.ToString().ToLowerInvariant());
                current.RequireOwned(); CheckDeadline(deadline);
                return current;
            }
            catch { if (current != null) current.Dispose(); throw; }
        }
    }
}
