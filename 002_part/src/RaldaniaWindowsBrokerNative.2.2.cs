internal static partial class RaldaniaWindowsBrokerNative {
    internal sealed partial class RuntimeSerialization : System.IDisposable {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateMutexW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern System.IntPtr Create(ref SecurityAttributes attributes, bool owned, string name);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "OpenMutexW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern System.IntPtr Open(uint access, bool inherit, string name);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReleaseMutex(System.IntPtr value);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetHandleInformation(System.IntPtr value, uint mask, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetHandleInformation(System.IntPtr value, out uint flags);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)] private static extern uint GetSecurityInfo(System.IntPtr value, int type, uint requested, out System.IntPtr owner, out System.IntPtr group, out System.IntPtr dacl, out System.IntPtr sacl, out System.IntPtr descriptor);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")] private static extern uint GetSecurityDescriptorLength(System.IntPtr descriptor);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern bool MoveFileEx(string from, string to, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool FlushFileBuffers(System.IntPtr value);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern System.IntPtr CreateMarker(string file, uint access, uint share, ref SecurityAttributes security, uint creation, uint flags, System.IntPtr template);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)] private static extern bool GetMarkerInfo(System.IntPtr value, out RuntimeMarkerInfo info);
        internal Result Outcome { get; private set; }
        internal bool Created { get; private set; }
        internal System.IntPtr NativeHandle { get { return handle; } }
        /// <summary>
        /// Shared by every instance in the process; nothing here clears it once set.
        /// </summary>
        private static bool processPoisoned;
        private System.IntPtr handle;
        private readonly string home;
        private uint thread;
        private bool acquired;
        private bool retained;
        private bool recoveryRecorded;
        /// <summary>
        /// Ancestor folder handles stay open while the lock is held and close leaf first.
        /// </summary>
        private readonly System.Collections.Generic.List<System.IntPtr> directoryPins = new System.Collections.Generic.List<System.IntPtr>();
        /// <summary>
        /// Lower-casing before hashing gives C:\Rt and c:\rt the same lock. The Global\ prefix
        /// makes it one lock across sessions.
        /// </summary>
        internal static string Name(string home) { return "Global\\Raldania.RuntimeSerialization.V1." + RaldaniaWindowsBrokerNative.Sha256Hex(home.ToLowerInvariant()); }
        private static string Sid { get { using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) return identity.User.Value; } }
        /// <summary>
        /// Owner-only descriptor: the current user is owner, and a protected DACL holds one
        /// GENERIC_ALL entry for that user. The caller frees it with LocalFree.
        /// </summary>
        private static System.IntPtr Security() { System.IntPtr value; uint size; if (!ConvertStringSecurityDescriptorToSecurityDescriptor("O:" + Sid + "D:P(A;;GA;;;" + Sid + ")", 1, out value, out size)) throw new System.IO.IOException("runtime_owner_security"); return value; }
        /// <summary>
        /// Requests owner and DACL (1|4). The owner must be the current user, and the DACL must be
        /// protected with exactly one non-callback allow entry for that user, so any extra entry
        /// fails, even a deny. Inherit flags must be 3 (object and container) on folders and 0
        /// otherwise. The mask must be full access for the type (0x001F0001 for a kernel object,
        /// type 6; 0x001F01FF for a file) or the GENERIC_ALL that Security writes.
        /// </summary>
        internal static void CheckSecurity(System.IntPtr value, int type, bool directory = false) { System.IntPtr owner, group, dacl, sacl, descriptor; if (GetSecurityInfo(value, type, 5, out owner, out group, out dacl, out sacl, out descriptor) != 0) throw new System.IO.IOException("runtime_owner_security"); try { byte[] bytes = new byte[GetSecurityDescriptorLength(descriptor)]; System.Runtime.InteropServices.Marshal.Copy(descriptor, bytes, 0, bytes.Length); var raw = new System.Security.AccessControl.RawSecurityDescriptor(bytes, 0); if (raw.Owner == null || raw.Owner.Value != Sid || raw.DiscretionaryAcl == null || (raw.ControlFlags & System.Security.AccessControl.ControlFlags.DiscretionaryAclProtected) == 0 || raw.DiscretionaryAcl.Count != 1) throw new System.IO.IOException("runtime_owner_security"); var ace = raw.DiscretionaryAcl[0] as System.Security.AccessControl.CommonAce; if (ace == null || ace.IsCallback || ace.AceQualifier != System.Security.AccessControl.AceQualifier.AccessAllowed || ace.SecurityIdentifier.Value != Sid || (int)ace.AceFlags != (directory ? 3 : 0)) throw new System.IO.IOException("runtime_owner_security"); int expected = type == 6 ? 0x001F0001 : 0x001F01FF; if (ace.AccessMask != expected && ace.AccessMask != 0x10000000) throw new System.IO.IOException("runtime_owner_security"); } finally { RaldaniaWindowsBrokerNative.LocalFree(descriptor); } }
        /// <summary>
        /// The header must fit one 4096-byte block. Every folder from the root to state\broker is
        /// opened without following reparse points and without delete sharing, so none can be
        /// renamed or removed while the handles are open. Each must be a plain directory (0x410
        /// masks the directory and reparse-point bits). Its final path must equal the expected one
        /// apart from case, the \\?\ prefix and trailing separators.
        /// </summary>
        internal static void SealPhaseAudit(string home, string tuple, string header) { if (string.IsNullOrEmpty(home) || System.Text.Encoding.ASCII.GetByteCount(header) > 4096) throw new System.IO.IOException("phase_audit_unavailable"); string directory = System.IO.Path.Combine(home, "state", "broker"); string full = System.IO.Path.GetFullPath(directory); string current = System.IO.Path.GetPathRoot(full); var opened = new System.Collections.Generic.List<System.IntPtr>(); try { var paths = new System.Collections.Generic.List<string>(); paths.Add(current); foreach (string part in full.Substring(current.Length).Split(new[] { System.IO.Path.DirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries)) { current = System.IO.Path.Combine(current, part); paths.Add(current); } foreach (string path in paths) { System.IntPtr handle = RaldaniaWindowsBrokerNative.CreateFile(path, 0x00120080, 3, System.IntPtr.Zero, 3, 0x02200000, System.IntPtr.Zero); if (handle == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException("phase_audit_unavailable"); opened.Add(handle); NonInherited(handle); var name = new System.Text.StringBuilder(32768); uint produced = RaldaniaWindowsBrokerNative.GetFinalPathNameByHandle(handle, name, (uint)name.Capacity, 0); RuntimeMarkerInfo info; if (!GetMarkerInfo(handle, out info) || (info.Attributes & 0x410) != 0x10 || produced == 0 || produced >= (ulong)name.Capacity || !string.Equals(name.ToString().Replace("\\\\?\\", "").TrimEnd(new[] { '\\' }), path.TrimEnd(new[] { '\\' }), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("phase_audit_unavailable"); }
            // The name is the SHA-256 of the tuple, so CreateNew makes a second seal for the same
            // tuple fail. The header is zero-padded to exactly 4096 bytes. Folder handles close in
            // reverse order; a close failure throws from finally and replaces any earlier
            // exception.
            CheckSecurity(opened[opened.Count - 1], 1, true); var security = new System.Security.AccessControl.FileSecurity(); using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) { security.SetOwner(identity.User); security.SetAccessRuleProtection(true, false); security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity.User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow)); } byte[] buffer = new byte[4096]; byte[] ascii = System.Text.Encoding.ASCII.GetBytes(header); System.Buffer.BlockCopy(ascii, 0, buffer, 0, ascii.Length); using (var stream = new System.IO.FileStream(System.IO.Path.Combine(full, "phase-" + RaldaniaWindowsBrokerNative.Sha256Hex(tuple) + ".bin"), System.IO.FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.FullControl, System.IO.FileShare.Read, 4096, System.IO.FileOptions.WriteThrough, security)) { CheckSecurity(stream.SafeFileHandle.DangerousGetHandle(), 1); stream.Write(buffer, 0, buffer.Length); } RaldaniaWindowsBrokerNative.Clear(buffer); RaldaniaWindowsBrokerNative.Clear(ascii); } finally { for (int i = opened.Count - 1; i >= 0; i--) if (!RaldaniaWindowsBrokerNative.CloseHandle(opened[i])) throw new System.IO.IOException("phase_audit_unavailable"); } }
        internal static void ValidateControllerMutex(System.IntPtr value) { CheckSecurity(value, 6); }
        /// <summary>
        /// Parents are created before children. CreateDirectory applies the owner-only, inheritable
        /// ACL only to a folder it creates. An existing folder keeps its own ACL, so the handle
        /// check that follows is what refuses one that is not owner-only.
        /// </summary>
        internal static void PrepareState(string home) { var directorySecurity = new System.Security.AccessControl.DirectorySecurity(); using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) { directorySecurity.SetOwner(identity.User); directorySecurity.SetAccessRuleProtection(true, false); directorySecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity.User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow)); } foreach (string directory in new[] { System.IO.Path.Combine(home, "state"), System.IO.Path.Combine(home, "state", "runtime"), System.IO.Path.Combine(home, "state", "broker") }) { RaldaniaWindowsBrokerNative.RuntimeOrdinary(directory, true, true); System.IO.Directory.CreateDirectory(directory, directorySecurity); System.IntPtr marker = RaldaniaWindowsBrokerNative.CreateFile(directory, 0x00120080, 3, System.IntPtr.Zero, 3, 0x02200000, System.IntPtr.Zero); if (marker == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException("runtime_owner_directory"); try { CheckSecurity(marker, 1, true); } finally { if (!RaldaniaWindowsBrokerNative.CloseHandle(marker)) throw new System.IO.IOException("runtime_owner_close_failed"); } } }
        /// <summary>
        /// Opens every component as SealPhaseAudit does and keeps the handles in directoryPins, so
        /// the chain cannot be renamed or deleted while the lock is held. Only state\runtime has
        /// its ACL checked; home\runtime is pinned with whatever ACL it has.
        /// </summary>
        private void PinPath(string path) { string full = System.IO.Path.GetFullPath(path); string current = System.IO.Path.GetPathRoot(full); var paths = new System.Collections.Generic.List<string>(); paths.Add(current); foreach (string part in full.Substring(current.Length).Split(new[] { System.IO.Path.DirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries)) { current = System.IO.Path.Combine(current, part); paths.Add(current); } foreach (string candidate in paths) { System.IntPtr pin = RaldaniaWindowsBrokerNative.CreateFile(candidate, 0x00120080, 3, System.IntPtr.Zero, 3, 0x02200000, System.IntPtr.Zero); if (pin == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException("runtime_owner_directory"); directoryPins.Add(pin); NonInherited(pin); var name = new System.Text.StringBuilder(32768); uint produced = RaldaniaWindowsBrokerNative.GetFinalPathNameByHandle(pin, name, (uint)name.Capacity, 0); RuntimeMarkerInfo info; if (!GetMarkerInfo(pin, out info) || (info.Attributes & 0x410) != 0x10 || produced == 0 || produced >= (ulong)name.Capacity || !string.Equals(name.ToString().Replace("\\\\?\\", "").TrimEnd(new[] { '\\' }), candidate.TrimEnd(new[] { '\\' }), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("runtime_owner_directory"); } if (string.Equals(full, System.IO.Path.Combine(home, "state", "runtime"), System.StringComparison.OrdinalIgnoreCase)) CheckSecurity(directoryPins[directoryPins.Count - 1], 1, true); }
        /// <summary>
        /// Clears HANDLE_FLAG_INHERIT and reads it back, so child processes do not inherit the
        /// handle.
        /// </summary>
        private static void NonInherited(System.IntPtr value) { uint flags; if (!SetHandleInformation(value, 1, 0) || !GetHandleInformation(value, out flags) || (flags & 1) != 0) throw new System.IO.IOException("runtime_owner_inheritance"); }
        internal static RuntimeSerialization CreateController(string home, ulong deadline) { return new RuntimeSerialization(home, deadline, true); }
        internal static RuntimeSerialization OpenExisting(string home, ulong deadline) { return new RuntimeSerialization(home, deadline, false); }
        /// <summary>
        /// Poisoning and recursion are checked before any handle exists; a thread already holding a
        /// lock from this class gets Recursive. The controller asks for initial ownership, but
        /// error 183 (already exists) means it only opened an existing mutex and must wait like any
        /// other opener. Openers request just synchronize, read-control and modify-state rights.
        /// Returns after the handle exists leave it open for the caller's Dispose. A wait lasts at
        /// most 30 s: with 50 s left it gives Timeout after 30 s. Result 128 (abandoned) still
        /// grants ownership and yields Recovered. Only an Owned outcome is handed back when the
        /// deadline passes during pinning. Any exception disposes and rethrows.
        /// </summary>
        private RuntimeSerialization(string home, ulong deadline, bool controller) { this.home = home; thread = GetCurrentThreadId(); lock (LocalGate) { if (processPoisoned) { Outcome = Result.Poisoned; return; } if (OwnedThreads.Contains(thread)) { Outcome = Result.Recursive; return; } } if (GetTickCount64() > deadline) { Outcome = Result.Timeout; return; } if (controller) { int last = 0; System.IntPtr descriptor = Security(); try { var attributes = new SecurityAttributes { Length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SecurityAttributes)), SecurityDescriptor = descriptor, InheritHandle = 0 }; handle = Create(ref attributes, true, Name(home)); last = System.Runtime.InteropServices.Marshal.GetLastWin32Error(); Created = handle != System.IntPtr.Zero && last != 183; } finally { RaldaniaWindowsBrokerNative.LocalFree(descriptor); } if (handle == System.IntPtr.Zero) { Outcome = last == 5 ? Result.Security : last == 2 ? Result.Missing : Result.Unsupported; return; } } else handle = Open(0x00120001, false, Name(home)); if (handle == System.IntPtr.Zero) { int last = System.Runtime.InteropServices.Marshal.GetLastWin32Error(); Outcome = last == 5 ? Result.Security : last == 2 ? Result.Missing : Result.Unsupported; return; } acquired = Created; try { NonInherited(handle); CheckSecurity(handle, 6); uint wait = 0; if (!Created) { ulong now = GetTickCount64(); if (now > deadline) { Outcome = Result.Timeout; return; } wait = RaldaniaWindowsBrokerNative.WaitForSingleObject(handle, (uint)System.Math.Min(deadline - now, 30000)); if (wait != 0 && wait != 128) { Outcome = wait == WaitTimeout ? Result.Timeout : Result.Unsupported; return; } acquired = true; } lock (LocalGate) OwnedThreads.Add(thread); Outcome = wait == 128 ? Result.Recovered : Result.Owned; PinPath(System.IO.Path.Combine(home, "state", "runtime")); PinPath(System.IO.Path.Combine(home, "runtime")); if (GetTickCount64() > deadline && Outcome == Result.Owned) { Release(); Outcome = Result.Timeout; } } catch { Dispose(); throw; } }
        /// <summary>
        /// Valid only on the acquiring thread, before Poison, and while the process is not
        /// poisoned.
        /// </summary>
        internal void RequireOwned() { if (!acquired || retained || thread != GetCurrentThreadId()) throw new System.IO.IOException("runtime_owner_not_held"); lock (LocalGate) if (processPoisoned) throw new System.IO.IOException("runtime_owner_poisoned"); }
        /// <summary>
        /// Later constructors in the process return Poisoned. With retained set, Release refuses
        /// and Dispose does nothing, so the mutex stays owned and its handles stay open.
        /// </summary>
        internal void Poison() { if (!acquired || thread != GetCurrentThreadId()) throw new System.IO.IOException("runtime_owner_not_held"); lock (LocalGate) processPoisoned = true; retained = true; }
        /// <summary>
        /// Folder pins close while the mutex is still held. Any failure poisons instead of
        /// releasing. The thread leaves OwnedThreads only after ReleaseMutex succeeds.
        /// </summary>
        internal void Release() { if (!acquired) return; if (retained || thread != GetCurrentThreadId()) throw new System.IO.IOException("runtime_owner_release_refused"); if (Outcome == Result.Abandoned && !recoveryRecorded) { Poison(); throw new System.IO.IOException("runtime_owner_refusal_not_recorded"); } try { CloseDirectoryPins(); } catch { Poison(); throw; } if (!ReleaseMutex(handle)) { Poison(); throw new System.IO.IOException("runtime_owner_release_failed"); } acquired = false; lock (LocalGate) OwnedThreads.Remove(thread); }
        /// <summary>
        /// A retained lock stays held and open. A failed close throws with the handle value kept.
        /// </summary>
        public void Dispose() { if (retained) return; if (acquired) Release(); CloseDirectoryPins(); if (handle != System.IntPtr.Zero) { if (!RaldaniaWindowsBrokerNative.CloseHandle(handle)) throw new System.IO.IOException("runtime_owner_close_failed"); handle = System.IntPtr.Zero; } }
        /// <summary>
        /// Each entry is removed only after it closes, so a repeat call does not close a handle
        /// twice.
        /// </summary>
        private void CloseDirectoryPins() { for (int i = directoryPins.Count - 1; i >= 0; i--) { if (!RaldaniaWindowsBrokerNative.CloseHandle(directoryPins[i])) throw new System.IO.IOException("runtime_owner_close_failed"); directoryPins.RemoveAt(i); } }
        /// <summary>
        /// Exact, case-insensitive match against the path built from home. There is no
        /// normalisation, so a relative or differently spelled path is refused.
        /// </summary>
        internal void WriteRecord(string file, System.Collections.Generic.Dictionary<string, object> value) { if (!string.Equals(file, System.IO.Path.Combine(home, "state", "runtime", "servicing.json"), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("runtime_owner_record_path"); WriteOwnedRecord(file, value); }
        internal void WriteSelectionRecord(string file, System.Collections.Generic.Dictionary<string, object> value) { if (!string.Equals(file, System.IO.Path.Combine(home, "runtime", "current"), System.StringComparison.OrdinalIgnoreCase) && !string.Equals(file, System.IO.Path.Combine(home, "state", "runtime", "admission.json"), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("runtime_owner_record_path"); WriteOwnedRecord(file, value); }
        internal void WriteStartupRecord(System.Collections.Generic.Dictionary<string, object> value) { WriteOwnedRecord(System.IO.Path.Combine(home, "state", "runtime", "startup-refusal.v1.json"), value); }
        /// <summary>
        /// The temporary file sits beside the target, so MoveFileEx (REPLACE_EXISTING |
        /// WRITE_THROUGH, 1|8) swaps the record in one rename rather than rewriting it in place.
        /// Data is flushed to disk first. ReadPermissions is requested so the new file's ACL can be
        /// checked through this handle. Readback runs ReadRecord's checks, then compares the exact
        /// text, trailing newline included. The encoder writes no BOM and throws on invalid text.
        /// Any failure, even after the rename, poisons the process.
        /// </summary>
        private void WriteOwnedRecord(string file, System.Collections.Generic.Dictionary<string, object> value) { RequireOwned(); string temporary = file + "." + System.Guid.NewGuid().ToString("N") + ".tmp"; try { RaldaniaWindowsBrokerNative.RuntimeOrdinary(System.IO.Path.GetDirectoryName(file), true, false); RaldaniaWindowsBrokerNative.RuntimeOrdinary(file, false, true); string text = RaldaniaWindowsBrokerNative.RuntimeJson(value) + "\n"; byte[] bytes = new System.Text.UTF8Encoding(false, true).GetBytes(text); var security = new System.Security.AccessControl.FileSecurity(); using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) { security.SetOwner(identity.User); security.SetAccessRuleProtection(true, false); security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity.User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow)); } using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.ReadPermissions, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough, security)) { NonInherited(stream.SafeFileHandle.DangerousGetHandle()); CheckSecurity(stream.SafeFileHandle.DangerousGetHandle(), 1); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (!MoveFileEx(temporary, file, 1 | 8)) throw new System.IO.IOException("runtime_owner_record_replace"); ReadRecord(file); if (System.IO.File.ReadAllText(file, new System.Text.UTF8Encoding(false, true)) != text) throw new System.IO.IOException("runtime_owner_record_readback"); } catch { Poison(); throw; } }
        /// <summary>
        /// Read failures of the listed kinds count as no previous record; anything else poisons. A
        /// record already RECOVERY_REQUIRED for this schema and home is rewritten unchanged, so
        /// record R becomes {state: RECOVERY_REQUIRED, previous: R} once and stays one level deep.
        /// The owner is stored only as a SHA-256 of the SID. The home comparison is case-sensitive.
        /// </summary>
        internal void RecordAbandonment(string home) { RequireOwned(); if (this.home != home) { Poison(); throw new System.IO.IOException("runtime_owner_home"); } string file = System.IO.Path.Combine(home, "state", "runtime", "servicing.json"); System.Collections.Generic.Dictionary<string, object> previous = null; try { previous = ReadRecord(file); } catch (System.Exception caught) { if (!(caught is System.IO.IOException || caught is System.UnauthorizedAccessException || caught is System.ArgumentException || caught is System.Reflection.TargetInvocationException)) { Poison(); throw; } } object state, schema, ownerHome; if (previous != null && previous.TryGetValue("state", out state) && state as string == "RECOVERY_REQUIRED" && previous.TryGetValue("schema_version", out schema) && schema as string == "raldania.runtime-servicing.v1" && previous.TryGetValue("installation_root", out ownerHome) && ownerHome as string == home) { WriteRecord(file, previous); recoveryRecorded = true; return; } WriteRecord(file, new System.Collections.Generic.Dictionary<string, object> { { "schema_version", "raldania.runtime-servicing.v1" }, { "installation_root", home }, { "owner_sid_hash", RaldaniaWindowsBrokerNative.Sha256Hex(Sid) }, { "state", "RECOVERY_REQUIRED" }, { "previous", previous } }); recoveryRecorded = true; }
        /// <summary>
        /// Opened sharing reads only and without following reparse points. The record is refused if
        /// it is a directory or reparse point, has more than one hard link, or exceeds 262144 bytes
        /// (256 KiB). The stream wraps the handle without owning it, so the finally block is the
        /// only close.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, object> ReadRecord(string file) { RaldaniaWindowsBrokerNative.RuntimeOrdinary(file, false, false); System.IntPtr handle = RaldaniaWindowsBrokerNative.CreateFile(file, 0x80020000, 1, System.IntPtr.Zero, 3, 0x00200000, System.IntPtr.Zero); if (handle == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException("runtime_owner_record_open"); try { NonInherited(handle); CheckSecurity(handle, 1); RuntimeMarkerInfo marker; if (!GetMarkerInfo(handle, out marker) || (marker.Attributes & 0x410) != 0 || marker.Links != 1 || marker.SizeHigh != 0 || marker.SizeLow > 262144) throw new System.IO.IOException("runtime_owner_record_invalid"); using (var safe = new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false)) using (var stream = new System.IO.FileStream(safe, System.IO.FileAccess.Read)) using (var reader = new System.IO.StreamReader(stream, new System.Text.UTF8Encoding(false, true), false)) return RaldaniaWindowsBrokerNative.RuntimeParse(reader.ReadToEnd()); } finally { if (!RaldaniaWindowsBrokerNative.CloseHandle(handle)) throw new System.IO.IOException("runtime_owner_close_failed"); } }
        /// <summary>
        /// Opening read-write while sharing only reads fails with error 32 (sharing violation,
        /// reported as busy) while another holder has write access. On success the caller owns the
        /// handle; on a mismatch it is closed before rethrowing.
        /// </summary>
        internal static System.IntPtr OpenWriteMarker(string file, string expected) { System.IntPtr handle = RaldaniaWindowsBrokerNative.CreateFile(file, 0xC0020000, 1, System.IntPtr.Zero, 3, 0x00200000, System.IntPtr.Zero); if (handle == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException(System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 32 ? "runtime_upgrade_busy" : "runtime_marker_unavailable"); try { if (HeldMarker(handle, file) != expected) throw new System.IO.IOException("runtime_marker_invalid"); return handle; } catch { RaldaniaWindowsBrokerNative.CloseHandle(handle); throw; } }
        /// <summary>
        /// A marker must be an empty regular file with one link, whose final path equals file apart
        /// from case and the \\?\ prefix. Its identity is Volume plus the 64-bit index in hex:
        /// Volume 0x1A2B with index 0:5 gives 00001a2b:0000000000000005.
        /// </summary>
        internal static string HeldMarker(System.IntPtr value, string file) { NonInherited(value); CheckSecurity(value, 1); RuntimeMarkerInfo marker; var name = new System.Text.StringBuilder(32768); uint produced = RaldaniaWindowsBrokerNative.GetFinalPathNameByHandle(value, name, (uint)name.Capacity, 0); if (!GetMarkerInfo(value, out marker) || (marker.Attributes & 0x410) != 0 || marker.Links != 1 || marker.SizeHigh != 0 || marker.SizeLow != 0 || produced == 0 || produced >= (ulong)name.Capacity || !string.Equals(name.ToString().Replace("\\\\?\\", ""), file, System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("runtime_marker_invalid"); return marker.Volume.ToString("x8") + ":" + marker.IndexHigh.ToString("x8") + marker.IndexLow.ToString("x8"); }
    }
}
