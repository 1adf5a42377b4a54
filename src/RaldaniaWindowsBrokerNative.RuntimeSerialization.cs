/*
 * Serializes work on one installation home through a named mutex and guards the files written
 * under it. The constructor opens or creates the mutex, records the owning thread in a
 * process-wide set, then opens and keeps a handle on every directory up to the two runtime
 * folders. The write methods call RequireOwned first and write records through a temporary file, a
 * replace and a read-back; any failure poisons the process, after which Dispose leaves the handles
 * open. RuntimeProfileChild accepts account grants from control frames, checking under a shared
 * (non-controller) instance that the on-disk selection and work marker still match its startup
 * values, and gates account work on short deadlines.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal static partial class RaldaniaWindowsBrokerNative {
    internal sealed partial class RuntimeSerialization : IDisposable {
        /// <summary>
        /// Handles kept open until release; they are opened without delete sharing, so each pinned
        /// directory cannot be deleted or renamed while held.
        /// </summary>
        private readonly List<IntPtr> directoryPins = new List<IntPtr>();
        /// <summary>
        /// Walks from the volume root down to the path. It opens each level without following
        /// reparse points and requires that it is a plain directory whose final name equals the
        /// requested path, which rejects links and redirections along the chain.
        /// </summary>
        private void PinPath(string path) {
            string full = Path.GetFullPath(path);
            string current = Path.GetPathRoot(full);
            List<string> chain = new List<string>(); chain.Add(current);
            string[] parts = full.Substring(current.Length).Split(Path.DirectorySeparatorChar);
            foreach (string part in parts) if (part.Length != 0) {
                current = Path.Combine(current, part); chain.Add(current);
            }
            foreach (string directory in chain) {
                // The access is read-attributes, read-control and synchronize only. The flags add
                // backup semantics, so directories can be opened, and open-reparse-point, so a
                // link is opened as itself and caught by the attribute check below.
                IntPtr pin = CreateFile(directory, 0x00120080u, 3u, IntPtr.Zero, RaldaniaWindowsBrokerNative.OpenExisting, 0x02200000u, IntPtr.Zero);
                if (pin == InvalidHandleValue) throw new IOException("runtime_owner_directory");
                directoryPins.Add(pin); NonInherited(pin);
                StringBuilder final = new StringBuilder(32768);
                uint nameLength = GetFinalPathNameByHandle(pin, final, (uint)final.Capacity, 0);
                RuntimeMarkerInfo directoryInfo;
                // Masking 0x410 keeps the directory and reparse-point bits, and only "directory
                // set, reparse clear" passes; a 32768-character result or longer counts as
                // truncated.
                if (!GetMarkerInfo(pin, out directoryInfo) || (directoryInfo.Attributes & 0x410u) != 0x10u ||
                    nameLength == 0 || nameLength >= final.Capacity) {
                    throw new IOException("runtime_owner_directory");
                }
                string finalName = final.ToString().Replace(@"\\?\", "").TrimEnd('\\');
                if (!String.Equals(finalName, directory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("runtime_owner_directory");
                }
            }
            // Only the state\runtime pin gets an extra security check on its last, deepest handle.
            if (String.Equals(full, Path.Combine(home, "state", "runtime"), StringComparison.OrdinalIgnoreCase))
                CheckSecurity(directoryPins[directoryPins.Count - 1], 1, true);
        }
        /// <summary>
        /// Clears the inherit flag and reads it back, so a child process started later cannot
        /// receive this handle.
        /// </summary>
        private static void NonInherited(IntPtr value) {
            uint flags;
            if (!SetHandleInformation(value, 1, 0) || !GetHandleInformation(value, out flags) ||
                (flags & 1) != 0) throw new IOException("runtime_owner_inheritance");
        }
        internal static RuntimeSerialization CreateController(string home, ulong deadline) {
            return new RuntimeSerialization(home, deadline, true);
        }
        internal static RuntimeSerialization OpenExisting(string home, ulong deadline) {
            return new RuntimeSerialization(home, deadline, false);
        }
        /// <summary>
        /// Failures before the mutex is held set Outcome and return without throwing; callers must
        /// test Outcome rather than rely on an exception.
        /// </summary>
        private RuntimeSerialization(string home, ulong deadline, bool controller) {
            this.home = home; thread = GetCurrentThreadId();
            lock (LocalGate) {
                if (processPoisoned) { Outcome = Result.Poisoned; return; }
                // A thread that already holds an instance would wait on, or recursively acquire,
                // the same mutex, so this is reported as Recursive instead.
                if (OwnedThreads.Contains(thread)) { Outcome = Result.Recursive; return; }
            }
            if (GetTickCount64() > deadline) { Outcome = Result.Timeout; return; }
            if (controller) {
                int error;
                IntPtr security = Security();
                try {
                    SecurityAttributes attributes = new SecurityAttributes();
                    attributes.Length = Marshal.SizeOf(typeof(SecurityAttributes));
                    attributes.SecurityDescriptor = security;
                    attributes.InheritHandle = 0;
                    handle = Create(ref attributes, true, Name(home));
                    error = Marshal.GetLastWin32Error();
                    // Error 183 (already exists) means another party created the mutex; this
                    // handle then refers to it but does not own it and must wait below.
                    Created = handle != IntPtr.Zero && error != 183;
                } finally { LocalFree(security); }
                if (handle == IntPtr.Zero) {
                    Outcome = error == 5 ? Result.Denied : error == 2 ? Result.Absent : Result.Failed;
                    return;
                }
            } else {
                handle = Open(0x00120001, false, Name(home));
                if (handle == IntPtr.Zero) {
                    int openError = Marshal.GetLastWin32Error();
                    Outcome = openError == 5 ? Result.Denied : openError == 2 ? Result.Absent : Result.Failed;
                    return;
                }
            }
            // A creator asks for initial ownership, so it holds the mutex as soon as Create
            // succeeds.
            acquired = Created;
            try {
                NonInherited(handle);
                CheckSecurity(handle, 6, false);
                uint wait = 0;
                if (!Created) {
                    ulong now = GetTickCount64();
                    if (now > deadline) { Outcome = Result.Timeout; return; }
                    // Each wait is capped at 30 seconds; with 45000 ms left, it waits 30000 ms and
                    // reports Timeout if still not signalled.
                    wait = WaitForSingleObject(handle, (uint)Math.Min(deadline - now, 30000UL));
                    // 128 is an abandoned wait: the mutex is now owned, but the previous holder
                    // exited without releasing it, so the outcome becomes Abandoned and recovery
                    // must be recorded.
                    if (wait != WaitObject0 && wait != 128) {
                        Outcome = wait == WaitTimeout ? Result.Timeout : Result.Failed;
                        return;
                    }
                    acquired = true;
                }
                // The thread is registered before pinning, so a failure while pinning goes through
                // Dispose and Release, which removes it again.
                lock (LocalGate) { OwnedThreads.Add(thread); }
                Outcome = wait == 128 ? Result.Abandoned : Result.Acquired;
                PinPath(Path.Combine(home, "state", "runtime"));
                PinPath(Path.Combine(home, "runtime"));
                // An abandoned outcome is kept even past the deadline, because Release would
                // refuse it until the abandonment is recorded.
                if (GetTickCount64() > deadline && Outcome == Result.Acquired) {
                    Release();
                    Outcome = Result.Timeout;
                }
            } catch {
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Ownership is bound to the acquiring thread, and a poisoned process refuses every owned
        /// operation, including on other instances.
        /// </summary>
        internal void RequireOwned() {
            if (!acquired || retained || thread != GetCurrentThreadId()) throw new IOException("runtime_owner_not_held");
            lock (LocalGate) if (processPoisoned) throw new IOException("runtime_owner_poisoned");
        }
        internal void Poison() {
            if (!acquired || thread != GetCurrentThreadId()) throw new IOException("runtime_owner_not_held");
            lock (LocalGate) processPoisoned = true;
            // Retained makes Release refuse and Dispose return early, so a poisoned owner keeps
            // the mutex and pins until the process ends.
            retained = true;
        }
        internal void Release() {
            if (!acquired) return;
            if (retained || thread != GetCurrentThreadId()) throw new IOException("runtime_owner_release_refused");
            // An abandoned mutex may be released only after RecordAbandonment succeeded; otherwise
            // it is held and the process poisoned.
            if (Outcome == Result.Abandoned && !recoveryRecorded) {
                Poison(); throw new IOException("runtime_owner_refusal_not_recorded");
            }
            // Pins are closed before the mutex is released, so no pins stay open once another
            // holder can enter.
            try { CloseDirectoryPins(); }
            catch { Poison(); throw; }
            if (!ReleaseMutex(handle)) {
                Poison();
                throw new IOException("runtime_owner_release_failed");
            }
            acquired = false;
            lock (LocalGate) OwnedThreads.Remove(thread);
        }
        /// <summary>
        /// Release runs first, because it throws for a retained owner or another thread and must
        /// see the pins still listed.
        /// </summary>
        public void Dispose() {
            if (retained) return;
            if (acquired) Release();
            CloseDirectoryPins();
            if (handle != IntPtr.Zero) {
                if (!CloseHandle(handle)) throw new IOException("runtime_owner_close_failed");
                handle = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Closes in reverse order, deepest directory first; a failed close stops the loop and
        /// leaves the rest listed.
        /// </summary>
        private void CloseDirectoryPins() {
            for (int i = directoryPins.Count - 1; i >= 0; i--) {
                if (!CloseHandle(directoryPins[i])) throw new IOException("runtime_owner_close_failed");
                directoryPins.RemoveAt(i);
            }
        }
        /// <summary>
        /// Only servicing.json under state\runtime is accepted here; selection and startup records
        /// have their own entry points.
        /// </summary>
        internal void WriteRecord(string file, Dictionary<string, object> value) {
            if (!String.Equals(file, Path.Combine(home, "state", "runtime", "servicing.json"),
                StringComparison.OrdinalIgnoreCase)) throw new IOException("runtime_owner_record_path");
            WriteOwnedRecord(file, value);
        }
        internal void WriteSelectionRecord(string file, Dictionary<string, object> value) {
            if (!String.Equals(file, Path.Combine(home, "runtime", "current"),
                StringComparison.OrdinalIgnoreCase) && !String.Equals(file,
                Path.Combine(home, "state", "runtime", "admission.json"),
                StringComparison.OrdinalIgnoreCase)) throw new IOException("runtime_owner_record_path");
            WriteOwnedRecord(file, value);
        }
        internal void WriteStartupRecord(Dictionary<string, object> value) {
            WriteOwnedRecord(Path.Combine(home, "state", "runtime", "startup-refusal.v1.json"), value);
        }
        /// <summary>
        /// The record is written to a uniquely named sibling temp file and then moved over the
        /// target, so readers never see a partly written file.
        /// </summary>
        private void WriteOwnedRecord(string file, Dictionary<string, object> value) {
            RequireOwned();
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // The directory and target are checked first; the flag arguments differ between
                // the two calls.
                RuntimeOrdinary(Path.GetDirectoryName(file), true, false); RuntimeOrdinary(file, false, true);
                string text = RuntimeJson(value) + "\n";
                // The encoder is strict and writes no byte order mark; unencodable text throws and
                // poisons.
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(text);
                FileSecurity security = new FileSecurity();
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    security.SetOwner(identity.User);
                    // Inherited entries are dropped, leaving one rule that gives only the current
                    // user full control.
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new FileSystemAccessRule(identity.User,
                        FileSystemRights.FullControl, AccessControlType.Allow));
                }
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew,
                    FileSystemRights.WriteData | FileSystemRights.AppendData |
                    FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
                    FileSystemRights.ReadPermissions, FileShare.None, 4096,
                    FileOptions.WriteThrough, security)) {
                    NonInherited(stream.SafeFileHandle.DangerousGetHandle());
                    CheckSecurity(stream.SafeFileHandle.DangerousGetHandle(), 1, false);
                    // Flush(true) pushes the data to disk before the rename, in addition to
                    // write-through.
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                // 0x9 is replace-existing plus write-through, so the rename itself is flushed
                // before returning.
                if (!MoveFileEx(temp, file, 0x9)) throw new IOException("runtime_owner_record_replace");
                // The read-back goes through ReadRecord's checks and then compares the exact text,
                // so a replaced or altered file fails here.
                ReadRecord(file);
                if (File.ReadAllText(file, new UTF8Encoding(false, true)) != text)
                    throw new IOException("runtime_owner_record_readback");
            } catch { Poison(); throw; }
        }
        /// <summary>
        /// Called after an Abandoned outcome; success sets recoveryRecorded, which Release
        /// requires.
        /// </summary>
        internal void RecordAbandonment(string home) {
            RequireOwned();
            if (this.home != home) { Poison(); throw new IOException("runtime_owner_home"); }
            string path = Path.Combine(home, "state", "runtime", "servicing.json");
            Dictionary<string, object> previous = null;
            try { previous = ReadRecord(path); }
            catch (Exception reason) {
                // Read and parse failures leave previous null and are preserved as a missing
                // record; any other exception type poisons.
                if (!(reason is IOException || reason is UnauthorizedAccessException ||
                    reason is ArgumentException || reason is TargetInvocationException)) {
                    Poison(); throw;
                }
            }
            object valueState, valueSchema, valueRoot;
            if (previous != null && previous.TryGetValue("state", out valueState) &&
                valueState as string == "RECOVERY_REQUIRED" && previous.TryGetValue("schema_version", out valueSchema) &&
                valueSchema as string == "raldania.runtime-servicing.v1" &&
                previous.TryGetValue("installation_root", out valueRoot) && valueRoot as string == home) {
                WriteRecord(path, previous); recoveryRecorded = true; return;
            }
            // Otherwise the old record, or null, is wrapped under "previous" inside a new
            // recovery-required record.
            WriteRecord(path, new Dictionary<string, object> {
                { "schema_version", "raldania.runtime-servicing.v1" }, { "installation_root", home },
                { "owner_sid_hash", RaldaniaWindowsBrokerNative.Sha256Hex(Sid) },
                { "state", "RECOVERY_REQUIRED" }, { "previous", previous } });
            recoveryRecorded = true;
        }
        /// <summary>
        /// Opens read-only with read sharing only, so no writer can change the file while it is
        /// read.
        /// </summary>
        internal static Dictionary<string, object> ReadRecord(string file) {
            RuntimeOrdinary(file, false, false);
            IntPtr handle = CreateFile(file, 0x80000000u | 0x00020000u, 1u, IntPtr.Zero, RaldaniaWindowsBrokerNative.OpenExisting, 0x00200000u, IntPtr.Zero);
            if (handle == InvalidHandleValue) throw new IOException("runtime_owner_record_open");
            try {
                NonInherited(handle);
                CheckSecurity(handle, 1, false);
                RuntimeMarkerInfo info;
                if (!GetMarkerInfo(handle, out info) || (info.Attributes & 0x410u) != 0 ||
                    info.Links != 1 || info.SizeHigh != 0 || info.SizeLow > 262144) {
                    throw new IOException("runtime_owner_record_invalid");
                }
                // The SafeFileHandle does not own the handle, so the finally block is its only
                // close.
                using (SafeFileHandle borrowedHandle = new SafeFileHandle(handle, false))
                using (FileStream stream = new FileStream(borrowedHandle, FileAccess.Read))
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
                    return RuntimeParse(reader.ReadToEnd());
            }
            finally { if (!CloseHandle(handle)) throw new IOException("runtime_owner_close_failed"); }
        }
        /// <summary>
        /// A sharing violation (32) means another holder has the marker open, reported as busy; any
        /// other open failure is unavailable.
        /// </summary>
        internal static IntPtr OpenWriteMarker(string file, string expected) {
            IntPtr handle = CreateFile(file, 0x80000000u | 0x40000000u | 0x00020000u, 1u, IntPtr.Zero,
                RaldaniaWindowsBrokerNative.OpenExisting, 0x00200000u, IntPtr.Zero);
            if (handle == InvalidHandleValue) {
                throw new IOException(Marshal.GetLastWin32Error() == 32 ? "runtime_upgrade_busy" : "runtime_marker_unavailable");
            }
            try {
                // The marker's volume and file index must equal the expected identity string; on
                // mismatch the handle is closed before rethrowing.
                if (HeldMarker(handle, file) != expected) throw new IOException("runtime_marker_invalid");
                return handle;
            } catch { CloseHandle(handle); throw; }
        }
        /// <summary>
        /// Accepts only an empty, single-link, non-directory, non-reparse file whose final path is
        /// exactly the given name.
        /// </summary>
        internal static string HeldMarker(IntPtr value, string file) {
            NonInherited(value);
            CheckSecurity(value, 1, false);
            RuntimeMarkerInfo info;
            StringBuilder final = new StringBuilder(32768);
            uint nameLength = GetFinalPathNameByHandle(value, final, (uint)final.Capacity, 0);
            if (!GetMarkerInfo(value, out info) || (info.Attributes & 0x410u) != 0 || info.Links != 1 ||
                info.SizeHigh != 0 || info.SizeLow != 0 || nameLength == 0 || nameLength >= final.Capacity ||
                !String.Equals(final.ToString().Replace(@"\\?\", ""), file, StringComparison.OrdinalIgnoreCase))
                throw new IOException("runtime_marker_invalid");
            // Identity is the volume serial and 64-bit file index in hex; volume 0x1a2b3c4d with
            // index 1:0xabc gives "1a2b3c4d:0000000100000abc".
            return info.Volume.ToString("x8") + ":" + info.IndexHigh.ToString("x8") + info.IndexLow.ToString("x8");
        }
    }

    internal static partial class RuntimeProfileChild {
        internal static ulong Deadline;
        internal static bool IdleAccount;
        internal static bool ResidentHost;
        private static bool residentAccount;
        private static IntPtr activation;
        internal static bool AccountLease;
        /// <summary>
        /// A resident host yields 0, which RequireAccountWork always rejects; an idle account uses
        /// the granted deadline.
        /// </summary>
        internal static ulong AccountDeadline {
            get { return ResidentHost ? 0 : IdleAccount ? accountDeadline : Deadline; }
        }
        private static bool initialized;
        private static ulong identityDeadline;
        private static ulong instanceNonce;
        /// <summary>
        /// Highest adoption number accepted so far; Grant needs a strictly larger number, so a
        /// replayed frame is refused.
        /// </summary>
        private static ulong lastAdoption;
        private static ulong adoption;
        private static ulong accountDeadline;
        private static IntPtr controlRead;
        private static IntPtr controlWrite;
        private static IntPtr revocation;
        private static IntPtr profileOwner;
        private static IntPtr parentOwner;
        /// <summary>
        /// Per-thread snapshot of the adoption number when work began, so work started under an
        /// earlier grant is refused once another grant applies.
        /// </summary>
        [ThreadStatic] private static ulong capturedAdoption;
        internal static void CaptureAccountWork() { capturedAdoption = adoption; }
        internal static void ClearCapturedWork() { capturedAdoption = 0; }
        /// <summary>
        /// The deadline must be at most 1000 ms ahead: with now 5000, 5800 passes, while 6200 (1200
        /// ahead) or 5000 fail.
        /// </summary>
        internal static void RequireAccountWork() {
            ulong deadline = AccountDeadline;
            ulong now = RaldaniaWindowsBrokerNative.RuntimeSerialization.GetTickCount64();
            if (deadline == 0 || now >= deadline || deadline - now > 1000)
                throw new IOException("profile_work_required");
            // Idle accounts also need a live grant this thread captured, plus unsignalled
            // revocation and parent-owner handles.
            if (IdleAccount && (adoption == 0 || capturedAdoption != adoption || revocation == IntPtr.Zero ||
                WaitForSingleObject(revocation, 0) != WaitTimeout ||
                WaitForSingleObject(parentOwner, 0) != WaitTimeout))
                throw new IOException("profile_work_revoked");
        }
        /// <summary>
        /// The window is 3000 ms for a resident account, else 30000; with maximum 5000 and 1200 ms
        /// left, it returns 1200.
        /// </summary>
        internal static int IdentityBudget(int maximum) {
            ulong now = RaldaniaWindowsBrokerNative.RuntimeSerialization.GetTickCount64();
            if (!IdleAccount || now >= identityDeadline || identityDeadline - now >
                (ulong)(residentAccount ? 3000 : 30000)) throw new IOException("profile_idle_startup_expired");
            return (int)Math.Min((ulong)maximum, identityDeadline - now);
        }
        /// <summary>
        /// Writes nine 64-bit words, 72 bytes, in machine byte order: magic, opcode, sequence, four
        /// zeros, the instance nonce and a zero. The buffer is then cleared.
        /// </summary>
        private static void ControlReply(Stream output, ulong opcode, ulong sequence) {
            byte[] frame = new byte[9 * 8];
            ulong[] words = new ulong[] { ControlMagic, opcode, sequence, 0, 0, 0, 0, instanceNonce, 0 };
            for (int i = 0; i < words.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(words[i]), 0, frame, i * 8, 8);
            output.Write(frame, 0, frame.Length); output.Flush(); Clear(frame);
        }
        /// <summary>
        /// Frame word 2 is the adoption number, 4 the deadline, 5 and 6 the work identity and 8 a
        /// signal handle value. A grant is refused while one is active or a lease is held.
        /// </summary>
        private static void Grant(ulong[] frame) {
            ulong now = RuntimeSerialization.GetTickCount64(), deadline = frame[4];
            if (adoption != 0 || AccountLease || frame[2] <= lastAdoption ||
                frame[2] == 0 || frame[3] == 0 || deadline <= now || deadline - now > 1000 ||
                frame[5] != selectedWorkVolume || frame[6] != selectedWorkId || frame[8] == 0)
                throw new IOException("profile_account_grant");
            // The checked cast throws if the handle value exceeds the signed range.
            IntPtr signal = new IntPtr(checked((long)frame[8]));
            RuntimeProfileStartup.NonInherited(signal);
            try {
            if (WaitForSingleObject(parentOwner, 0) != WaitTimeout ||
                WaitForSingleObject(signal, 0) != WaitTimeout) throw new IOException("profile_account_grant");
            // Opened as a non-controller with the grant's deadline; an abandoned mutex is recorded
            // and the grant refused.
            using (RuntimeSerialization owner = RuntimeSerialization.OpenExisting(Home, deadline)) {
                if (owner.Outcome == RuntimeSerialization.Result.Abandoned) {
                    owner.RecordAbandonment(Home); throw new IOException("runtime_servicing_recovery_required");
                }
                // The mutex held must be the same kernel object the child was started with, not
                // just one with the same name.
                if (owner.Outcome != RuntimeSerialization.Result.Acquired || !SameObject(profileOwner, owner.NativeHandle))
                    throw new IOException("profile_child_owner_object");
                Dictionary<string, object> selected = RuntimeReadRecord(Path.Combine(Home, "runtime", "current"));
                Dictionary<string, object> state = RuntimeServicingRead(Home, selected);
                Dictionary<string, object> admission = RuntimeReadRecord(Path.Combine(Home, "state", "runtime", "admission.json"));
                Dictionary<string, object> admittedPayload = admission["payload"] as Dictionary<string, object>;
                // The servicing state, admission payload and selected root must all still match
                // the generation, digest and root the child started with.
                if (RuntimeString(state, "generation") != Generation || RuntimeString(state, "digest") != selectedDigest ||
                    admittedPayload == null || RuntimeString(admittedPayload, "digest") != selectedDigest ||
                    !String.Equals(selectedRoot, Path.Combine(Home, "runtime", RuntimeString(selected, "version")),
                    StringComparison.OrdinalIgnoreCase)) throw new IOException("profile_child_selection");
                IntPtr workHandle = CreateFile(Path.Combine(Home, "state", "runtime", "work.v1"), 0x80000000u | 0x00020000u,
                    1, IntPtr.Zero, OpenExisting, 0x00200000u, IntPtr.Zero);
                if (workHandle == InvalidHandleValue) throw new IOException("profile_child_work_identity");
                try {
                    RuntimeProfileChild.Info workInfo;
                    StringBuilder final = new StringBuilder(32768);
                    uint nameLength = GetFinalPathNameByHandle(workHandle, final, (uint)final.Capacity, 0);
                    // The work marker must still be the same empty single-link file, at its exact
                    // path, whose identity the servicing state records.
                    if (!FileInfo(workHandle, out workInfo) || workInfo.volume != selectedWorkVolume ||
                        (((ulong)workInfo.idHigh << 32) | workInfo.idLow) != selectedWorkId ||
                        (workInfo.attributes & 0x410) != 0 || workInfo.links != 1 ||
                        workInfo.sizeHigh != 0 || workInfo.sizeLow != 0 || nameLength == 0 || nameLength >= final.Capacity ||
                        !String.Equals(final.ToString().Replace(@"\\?\", ""), Path.Combine(Home, "state", "runtime", "work.v1"),
                        StringComparison.OrdinalIgnoreCase) ||
                        RuntimeString(state, "work_identity") != workInfo.volume.ToString("x8") + ":" +
                        workInfo.idHigh.ToString("x8") + workInfo.idLow.ToString("x8"))
                        throw new IOException("profile_child_work_identity");
                } finally { if (!CloseHandle(workHandle)) throw new IOException("profile_child_work_close"); }
            }
            // The deadline and signal are checked again after the file work, which may have used
            // up the 1000 ms window.
            now = RuntimeSerialization.GetTickCount64();
            if (now >= deadline || deadline - now > 1000 || WaitForSingleObject(signal, 0) != WaitTimeout)
                throw new IOException("profile_account_grant");
            // Zeroing the local hands the signal over to revocation, so the finally block closes
            // it only when the grant failed.
            revocation = signal; signal = IntPtr.Zero;
            accountDeadline = deadline; adoption = frame[2]; lastAdoption = adoption;
            } finally { if (signal != IntPtr.Zero && !CloseHandle(signal)) throw new IOException("profile_account_signal_close"); }
        }
        private const ulong ControlMagic = 0x3150434159564F4BUL;
        private static ulong selectedWorkId;
        private static IntPtr startupWork;
        internal static string Home;
        internal static string Generation;
        private static string selectedRoot;
        private static string selectedDigest;
        private static uint selectedWorkVolume;
        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        private static extern IntPtr Map(IntPtr mapping, uint access, uint high, uint low, UIntPtr length);
        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile")] private static extern bool Unmap(IntPtr address);
        /// <summary>
        /// Reports whether two handles refer to the same kernel object.
        /// </summary>
        [DllImport("kernelbase.dll", EntryPoint = "CompareObjectHandles", SetLastError = true)] private static extern bool SameObject(IntPtr first, IntPtr second);
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool FileInfo(IntPtr handle, out Info info);
        [DllImport("kernel32.dll", EntryPoint = "GetProcessId")] private static extern uint ProcessId(IntPtr handle);
    }
}
