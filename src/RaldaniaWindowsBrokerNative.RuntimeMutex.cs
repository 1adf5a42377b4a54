internal static partial class RaldaniaWindowsBrokerNative {
    internal sealed partial class RuntimeSerialization : System.IDisposable {
        /// <summary>
        /// With SetLastError on these imports, a failed call's Win32 error can be read through
        /// Marshal.GetLastWin32Error. CreateMutexW takes the security attributes by ref, so the
        /// descriptor built by Security can be attached to a new mutex.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateMutexW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern System.IntPtr Create(ref SecurityAttributes attributes, bool owned, string name);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "OpenMutexW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern System.IntPtr Open(uint access, bool inherit, string name);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReleaseMutex(System.IntPtr value);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        /// <summary>
        /// This is the only import here exposed beyond the class. Its 64-bit millisecond count does
        /// not wrap the way the 32-bit tick count does.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetHandleInformation(System.IntPtr value, uint mask, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetHandleInformation(System.IntPtr value, out uint flags);
        /// <summary>
        /// This returns a Win32 error code, with 0 meaning success, rather than a bool. The
        /// descriptor it allocates is released with LocalFree in CheckSecurity's finally block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)] private static extern uint GetSecurityInfo(System.IntPtr value, int type, uint requested, out System.IntPtr owner, out System.IntPtr group, out System.IntPtr dacl, out System.IntPtr sacl, out System.IntPtr descriptor);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")] private static extern uint GetSecurityDescriptorLength(System.IntPtr descriptor);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern bool MoveFileEx(string from, string to, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool FlushFileBuffers(System.IntPtr value);
        /// <summary>
        /// CreateFileW is imported under this name with a by-ref SecurityAttributes, so a new file
        /// can be created with an explicit descriptor.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern System.IntPtr CreateMarker(string file, uint access, uint share, ref SecurityAttributes security, uint creation, uint flags, System.IntPtr template);
        /// <summary>
        /// GetFileInformationByHandle fills RuntimeMarkerInfo; SealPhaseAudit reads only its
        /// Attributes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)] private static extern bool GetMarkerInfo(System.IntPtr value, out RuntimeMarkerInfo info);
        internal Result Outcome { get; private set; }
        internal bool Created { get; private set; }
        internal System.IntPtr NativeHandle { get { return handle; } }
        /// <summary>
        /// Because the flag is static, one value is shared by every instance in the process.
        /// </summary>
        private static bool processPoisoned;
        private System.IntPtr handle;
        private readonly string home;
        private uint thread;
        private bool acquired;
        private bool retained;
        private bool recoveryRecorded;
        /// <summary>
        /// The home path is lowercased before hashing, so "C:\Raldania" and "c:\raldania" give the
        /// same name. The name lives in the Global kernel namespace and has a fixed-length hex
        /// suffix.
        /// </summary>
        internal static string Name(string home) { return "Global\\Raldania.RuntimeSerialization.V1." + RaldaniaWindowsBrokerNative.Sha256Hex(home.ToLowerInvariant()); }
        /// <summary>
        /// Each read opens and disposes a fresh WindowsIdentity and returns the user SID as a
        /// string.
        /// </summary>
        private static string Sid { get { using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) return identity.User.Value; } }
        /// <summary>
        /// The SDDL makes the current user the owner and sets a protected DACL ("P") with one ACE
        /// granting that user GA (generic all). Revision 1 is passed, and a failed conversion
        /// throws runtime_owner_security.
        /// </summary>
        private static System.IntPtr Security() { System.IntPtr value; uint size; if (!ConvertStringSecurityDescriptorToSecurityDescriptor("O:" + Sid + "D:P(A;;GA;;;" + Sid + ")", 1, out value, out size)) throw new System.IO.IOException("runtime_owner_security"); return value; }
        /// <summary>
        /// Requests owner and DACL (5), copies the descriptor into managed bytes and parses it. It
        /// demands all of these: the owner is the current SID, the DACL is protected, and there is
        /// exactly one non-callback allow ACE for that SID. The ACE flags must be 3 (object and
        /// container inherit) for directories, else 0. The mask must be the type's full specific
        /// rights (0x001F0001 for type 6 kernel objects, 0x001F01FF otherwise) or 0x10000000,
        /// generic all. Every mismatch throws the same runtime_owner_security error.
        /// </summary>
        internal static void CheckSecurity(System.IntPtr value, int type, bool directory = false) { System.IntPtr owner, group, dacl, sacl, descriptor; if (GetSecurityInfo(value, type, 5, out owner, out group, out dacl, out sacl, out descriptor) != 0) throw new System.IO.IOException("runtime_owner_security"); try { byte[] bytes = new byte[GetSecurityDescriptorLength(descriptor)]; System.Runtime.InteropServices.Marshal.Copy(descriptor, bytes, 0, bytes.Length); var raw = new System.Security.AccessControl.RawSecurityDescriptor(bytes, 0); if (raw.Owner == null || raw.Owner.Value != Sid || raw.DiscretionaryAcl == null || (raw.ControlFlags & System.Security.AccessControl.ControlFlags.DiscretionaryAclProtected) == 0 || raw.DiscretionaryAcl.Count != 1) throw new System.IO.IOException("runtime_owner_security"); var ace = raw.DiscretionaryAcl[0] as System.Security.AccessControl.CommonAce; if (ace == null || ace.IsCallback || ace.AceQualifier != System.Security.AccessControl.AceQualifier.AccessAllowed || ace.SecurityIdentifier.Value != Sid || (int)ace.AceFlags != (directory ? 3 : 0)) throw new System.IO.IOException("runtime_owner_security"); int expected = type == 6 ? 0x001F0001 : 0x001F01FF; if (ace.AccessMask != expected && ace.AccessMask != 0x10000000) throw new System.IO.IOException("runtime_owner_security"); } finally { RaldaniaWindowsBrokerNative.LocalFree(descriptor); } }
        /// <summary>
        /// The header must fit in 4096 ASCII bytes. Every ancestor is opened in turn, from the root
        /// down to home\state\broker, and the handles stay open until the finally block. Flags
        /// 0x02200000 open directories without following reparse points. Each handle must be a
        /// directory without the reparse attribute (0x410 masked equals 0x10), and its final path
        /// must match the expected path. The comparison ignores case and drops the \\?\ prefix and
        /// trailing backslashes, so "\\?\C:\" and root "C:\" both reduce to "C:". A truncated or
        /// empty final path also fails.
        /// </summary>
        internal static void SealPhaseAudit(string home, string tuple, string header) { if (string.IsNullOrEmpty(home) || System.Text.Encoding.ASCII.GetByteCount(header) > 4096) throw new System.IO.IOException("phase_audit_unavailable"); string directory = System.IO.Path.Combine(home, "state", "broker"); string full = System.IO.Path.GetFullPath(directory); string current = System.IO.Path.GetPathRoot(full); var opened = new System.Collections.Generic.List<System.IntPtr>(); try { var paths = new System.Collections.Generic.List<string>(); paths.Add(current); foreach (string part in full.Substring(current.Length).Split(new[] { System.IO.Path.DirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries)) { current = System.IO.Path.Combine(current, part); paths.Add(current); } foreach (string path in paths) { System.IntPtr handle = RaldaniaWindowsBrokerNative.CreateFile(path, 0x00120080, 3, System.IntPtr.Zero, RaldaniaWindowsBrokerNative.OpenExisting, 0x02200000, System.IntPtr.Zero); if (handle == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException("phase_audit_unavailable"); opened.Add(handle); NonInherited(handle); var name = new System.Text.StringBuilder(32768); uint produced = RaldaniaWindowsBrokerNative.GetFinalPathNameByHandle(handle, name, (uint)name.Capacity, 0); RuntimeMarkerInfo info; if (!GetMarkerInfo(handle, out info) || (info.Attributes & 0x410) != 0x10 || produced == 0 || produced >= (ulong)name.Capacity || !string.Equals(name.ToString().Replace("\\\\?\\", "").TrimEnd(new[] { '\\' }), path.TrimEnd(new[] { '\\' }), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("phase_audit_unavailable"); }
            // Only the innermost directory, broker, is security-checked here. The header is copied
            // into a zeroed 4096-byte buffer, so the file is always exactly 4096 bytes. The name
            // comes from the tuple's hash, and CreateNew throws if that file already exists, so
            // each tuple can be sealed only once. The new file gets an owner-only protected DACL
            // and is checked with ACE flags 0 before its single write-through write. Handles are
            // closed in reverse order of opening, and a failed close throws
            // phase_audit_unavailable.
            CheckSecurity(opened[opened.Count - 1], 1, true); var security = new System.Security.AccessControl.FileSecurity(); using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) { security.SetOwner(identity.User); security.SetAccessRuleProtection(true, false); security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity.User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow)); } byte[] buffer = new byte[4096]; byte[] ascii = System.Text.Encoding.ASCII.GetBytes(header); System.Buffer.BlockCopy(ascii, 0, buffer, 0, ascii.Length); using (var stream = new System.IO.FileStream(System.IO.Path.Combine(full, "phase-" + RaldaniaWindowsBrokerNative.Sha256Hex(tuple) + ".bin"), System.IO.FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.FullControl, System.IO.FileShare.Read, 4096, System.IO.FileOptions.WriteThrough, security)) { CheckSecurity(stream.SafeFileHandle.DangerousGetHandle(), 1); stream.Write(buffer, 0, buffer.Length); } RaldaniaWindowsBrokerNative.Clear(buffer); RaldaniaWindowsBrokerNative.Clear(ascii); } finally { for (int i = opened.Count - 1; i >= 0; i--) if (!RaldaniaWindowsBrokerNative.CloseHandle(opened[i])) throw new System.IO.IOException("phase_audit_unavailable"); } }
        /// <summary>
        /// Type 6 checks the handle as a kernel object, so the single ACE must carry 0x001F0001 or
        /// generic all.
        /// </summary>
        internal static void ValidateControllerMutex(System.IntPtr value) { CheckSecurity(value, 6); }
        /// <summary>
        /// The directories are handled parent first: state, state\runtime, then state\broker. Each
        /// gets a protected owner-only DACL whose ACE inherits to both child containers and files,
        /// which matches the flags 3 that CheckSecurity expects for directories. CreateDirectory
        /// leaves an existing directory's security untouched, so reopening each directory and
        /// checking it is what rejects one with another owner or extra ACEs. A failed close throws
        /// runtime_owner_close_failed, even after a successful check.
        /// </summary>
        internal static void PrepareState(string home) { var directorySecurity = new System.Security.AccessControl.DirectorySecurity(); using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) { directorySecurity.SetOwner(identity.User); directorySecurity.SetAccessRuleProtection(true, false); directorySecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity.User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow)); } foreach (string directory in new[] { System.IO.Path.Combine(home, "state"), System.IO.Path.Combine(home, "state", "runtime"), System.IO.Path.Combine(home, "state", "broker") }) { RaldaniaWindowsBrokerNative.RuntimeOrdinary(directory, true, true); System.IO.Directory.CreateDirectory(directory, directorySecurity); System.IntPtr directoryHandle = RaldaniaWindowsBrokerNative.CreateFile(directory, 0x00120080, 3, System.IntPtr.Zero, RaldaniaWindowsBrokerNative.OpenExisting, 0x02200000, System.IntPtr.Zero); if (directoryHandle == RaldaniaWindowsBrokerNative.InvalidHandleValue) throw new System.IO.IOException("runtime_owner_directory"); try { CheckSecurity(directoryHandle, 1, true); } finally { if (!RaldaniaWindowsBrokerNative.CloseHandle(directoryHandle)) throw new System.IO.IOException("runtime_owner_close_failed"); } } }
    }
}
