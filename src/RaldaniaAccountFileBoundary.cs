/*
 * Opens an account home directory one component at a time from the volume root. It holds every
 * directory handle open and refuses reparse points and non-directories, then opens or creates
 * state\device-auth under the home directory. Unless the caller says a lock is already held, it
 * also takes an exclusive, delete-on-close install.lock in that journal directory, so a second
 * instance fails with account_busy_or_unreadable. ReadSnapshot re-checks every held handle and
 * reads five small documents relative to the held directories, returning them base64-encoded.
 * Dispose closes handles quietly, while DisposeChecked throws CloseFailure on the first failed
 * close.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class RaldaniaAccountFileBoundary : IDisposable
{
    /// <summary>
    /// Failure value from CreateFile; also marks a local lock or document handle as having nothing
    /// left to close.
    /// </summary>
    private static readonly IntPtr Invalid = new IntPtr(-1);
    /// <summary>
    /// Handle of the last home path component. It and journalDirectory are reset to zero on
    /// disposal, and ReadSnapshot treats zero as disposed.
    /// </summary>
    private IntPtr homeDirectory;
    private IntPtr journalDirectory;
    internal string Home { get; private set; }
    /// <summary>
    /// Owned handles in open order: volume root, each home component, state, device-auth, then the
    /// lock file when one was taken. Disposal closes them in reverse.
    /// </summary>
    private readonly List<IntPtr> guards = new List<IntPtr>();
    /// <summary>
    /// Returns a copy, so callers cannot change the owned list.
    /// </summary>
    internal IEnumerable<IntPtr> GuardHandles { get { return guards.ToArray(); } }
    /// <summary>
    /// True only when this instance took install.lock itself and has not yet been disposed.
    /// </summary>
    internal bool OwnsAccountLock { get { return !externalLockHeld && homeDirectory != IntPtr.Zero && journalDirectory != IntPtr.Zero; } }
    private readonly bool externalLockHeld;
    private readonly bool checkedCleanup;

    internal RaldaniaAccountFileBoundary(string root)
        : this(root, false, false) { }

    internal RaldaniaAccountFileBoundary(string root, bool externalLockHeld, bool checkedCleanup = false)
    {
        this.externalLockHeld = externalLockHeld;
        this.checkedCleanup = checkedCleanup;
        string full = Path.GetFullPath(root);
        Home = full;
        // The rooted check looks at the caller's string, so a relative root is rejected even
        // though GetFullPath would resolve it. Win32 device-namespace prefixes are refused
        // outright.
        if (!Path.IsPathRooted(root) || full.StartsWith("\\\\?\\", StringComparison.Ordinal) || full.StartsWith("\\\\.\\", StringComparison.Ordinal))
        {
            throw new IOException("account_home_invalid");
        }
        try
        {
            string volume = Path.GetPathRoot(full);
            // 0x1000A0 is SYNCHRONIZE|FILE_READ_ATTRIBUTES|FILE_TRAVERSE, share 3 is read|write
            // and creation 3 is OPEN_EXISTING. 0x02200000 combines backup semantics, which a
            // directory open needs, with opening a reparse point itself instead of following it.
            IntPtr current = CreateFile(volume, 0x1000A0, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
            if (current == Invalid)
            {
                throw new IOException("account_directory_unreadable");
            }
            HoldDirectory(current);
            // For C:\Users\a\ the volume is C:\ and the components are Users, a and an empty
            // trailing entry, which is skipped.
            string relative = full.Substring(volume.Length);
            foreach (string component in relative.Split(new[] { Path.DirectorySeparatorChar }))
            {
                if (component.Length == 0)
                {
                    continue;
                }
                // Each component opens relative to the previous handle and must already exist; its
                // handle becomes the parent of the next.
                current = OpenDirectory(current, component, false);
            }
            homeDirectory = current;
            // Unlike the home path, state and device-auth are created when absent.
            IntPtr state = OpenDirectory(homeDirectory, "state", true);
            journalDirectory = OpenDirectory(state, "device-auth", true);
            const uint DELETE = 0x00010000;
            const uint SYNCHRONIZE = 0x00100000;
            const uint FILE_NON_DIRECTORY_FILE = 0x00000040;
            const uint FILE_OPEN = 1;
            const uint FILE_CREATE = 2;
            if (!externalLockHeld)
            {
                IntPtr lockHandle;
                // Share mode 0 makes the open exclusive, so while this handle lives another open
                // of install.lock gets a negative status. FILE_CREATE is tried first, falling back
                // to opening a file that already exists.
                int status = OpenRelative(journalDirectory, "install.lock",
                    0xC0000000u /*GENERIC_READ|GENERIC_WRITE*/ | DELETE | SYNCHRONIZE, 0,
                    FILE_CREATE, FILE_NON_DIRECTORY_FILE, out lockHandle);
                if (status == unchecked((int)0xC0000035)) // STATUS_OBJECT_NAME_COLLISION
                {
                    status = OpenRelative(journalDirectory, "install.lock",
                        0xC0000000u | DELETE | SYNCHRONIZE, 0,
                        FILE_OPEN, FILE_NON_DIRECTORY_FILE, out lockHandle);
                }
                if (status < 0)
                {
                    throw new IOException("account_busy_or_unreadable");
                }
                try
                {
                    Check(lockHandle, false);
                    // Information class 4 sets the disposition, so the lock file is deleted once
                    // its last handle closes.
                    var disposition = new Disposition { Delete = true };
                    if (!SetFileInformationByHandle(lockHandle, 4, ref disposition,
                        (uint)Marshal.SizeOf(typeof(Disposition))))
                    {
                        throw new IOException("account_lease_disposition_failed");
                    }
                    guards.Add(lockHandle);
                    // Ownership passes to guards here, and resetting the local keeps the finally
                    // block from closing it.
                    lockHandle = Invalid;
                }
                finally
                {
                    if (lockHandle != Invalid)
                    {
                        CloseOwned(lockHandle);
                    }
                }
            }
        }
        catch
        {
            // Closes whatever was opened so far, in reverse. With checkedCleanup, a failed close
            // throws CloseFailure from here instead of the original error being rethrown.
            if (checkedCleanup) DisposeChecked();
            else Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns an NTSTATUS, and callers treat any negative value as failure.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out IntPtr handle, uint access, ref ObjectAttributes attributes,
        out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition,
        uint options, IntPtr ea, uint eaLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFile(string path, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(IntPtr handle, out Information info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(IntPtr handle, int kind, ref Disposition value, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Without checkedCleanup a failed close is ignored.
    /// </summary>
    private void CloseOwned(IntPtr handle)
    {
        if (!CloseHandle(handle) && checkedCleanup) throw new CloseFailure();
    }

    internal sealed class CloseFailure : IOException { }

    /// <summary>
    /// Opens name directly under the parent handle. It accepts only a single plain component: no
    /// separators, colon or NUL, no dot entries, and at most 32766 characters so the byte counts
    /// fit ushort (32766 gives Length 65532 and MaximumLength 65534).
    /// </summary>
    private static int OpenRelative(IntPtr parent, string name, uint access, uint share, uint disposition, uint options, out IntPtr handle)
    {
        if (parent == IntPtr.Zero || parent == Invalid || string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) >= 0 || name.Length > short.MaxValue - 1)
        {
            throw new IOException("account_component_invalid");
        }
        const uint FILE_OPEN_REPARSE_POINT = 0x00200000;
        const uint FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        const uint OBJ_CASE_INSENSITIVE = 0x00000040;
        const uint OBJ_DONT_REPARSE = 0x00001000;
        // Length excludes the terminating NUL that StringToHGlobalUni writes, and MaximumLength
        // includes it.
        UnicodeName unicode = new UnicodeName { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2 + 2), Buffer = Marshal.StringToHGlobalUni(name) };
        IntPtr namePointer = IntPtr.Zero;
        try
        {
            // ObjectName must be a pointer, so the struct is copied into unmanaged memory. Both
            // allocations are freed in finally whether or not the call succeeds.
            namePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
            Marshal.StructureToPtr(unicode, namePointer, false);
            // OBJ_DONT_REPARSE, together with FILE_OPEN_REPARSE_POINT below, keeps a reparse point
            // from being followed.
            ObjectAttributes attributes = new ObjectAttributes
            {
                Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)),
                RootDirectory = parent,
                ObjectName = namePointer,
                Attributes = OBJ_CASE_INSENSITIVE | OBJ_DONT_REPARSE
            };
            IoStatus ignored;
            // FILE_SYNCHRONOUS_IO_NONALERT pairs with the SYNCHRONIZE access every caller
            // requests, giving handles suited to plain synchronous reads.
            return NtCreateFile(out handle, access, ref attributes, out ignored,
                IntPtr.Zero, 0, share, disposition, options | FILE_OPEN_REPARSE_POINT | FILE_SYNCHRONOUS_IO_NONALERT, IntPtr.Zero, 0);
        }
        finally
        {
            if (namePointer != IntPtr.Zero) Marshal.FreeHGlobal(namePointer);
            Marshal.FreeHGlobal(unicode.Buffer);
        }
    }

    /// <summary>
    /// Keeps the handle only if it is a directory and not a reparse point. On failure it is closed
    /// here, and the exception continues to the constructor's cleanup.
    /// </summary>
    private void HoldDirectory(IntPtr handle)
    {
        try
        {
            Check(handle, true);
            guards.Add(handle);
        }
        catch
        {
            CloseOwned(handle);
            throw;
        }
    }

    private IntPtr OpenDirectory(IntPtr parent, string component, bool create)
    {
        IntPtr handle;
        const uint FILE_DIRECTORY_FILE = 1;
        const uint FILE_OPEN = 1;
        const uint FILE_OPEN_IF = 3;
        const uint FILE_SHARE_READ = 1;
        const uint FILE_SHARE_WRITE = 2;
        // Existing components use FILE_OPEN, so a missing one fails; create selects FILE_OPEN_IF,
        // which opens or creates.
        int status = OpenRelative(parent, component,
            0x1000A0 /*SYNCHRONIZE|FILE_READ_ATTRIBUTES|FILE_TRAVERSE*/,
            FILE_SHARE_READ | FILE_SHARE_WRITE,
            create ? FILE_OPEN_IF : FILE_OPEN, FILE_DIRECTORY_FILE, out handle);
        if (status < 0)
        {
            throw new IOException("account_directory_unreadable");
        }
        HoldDirectory(handle);
        return handle;
    }

    /// <summary>
    /// Zeroed directory handles mean the instance was disposed.
    /// </summary>
    internal Dictionary<string, string> ReadSnapshot()
    {
        if (homeDirectory == IntPtr.Zero || journalDirectory == IntPtr.Zero)
        {
            throw new ObjectDisposedException("account_boundary");
        }
        for (int i = 0; i < guards.Count; i++)
        {
            // Re-checks every guard, so a held object that has since become a reparse point or
            // changed type fails. Every entry must be a directory except the last, which is the
            // lock file unless an external lock is held.
            Check(guards[i], externalLockHeld || i < guards.Count - 1);
        }
        // A missing document maps to null, and a present one maps to the base64 of its bytes.
        return new Dictionary<string, string>
        {
            { "manifest", ReadDocument(homeDirectory, "windows-device-auth.json", checkedCleanup) },
            { "manifest_previous", ReadDocument(homeDirectory, "windows-device-auth.json.previous", checkedCleanup) },
            { "device_journal", ReadDocument(journalDirectory, "pending.json", checkedCleanup) },
            { "device_journal_previous", ReadDocument(journalDirectory, "pending.json.previous", checkedCleanup) },
            { "browser_journal", ReadDocument(journalDirectory, "browser-pending.json", checkedCleanup) }
        };
    }

    private static string ReadDocument(IntPtr parent, string name, bool checkedCleanup = false)
    {
        IntPtr handle;
        const uint GENERIC_READ = 0x80000000;
        const uint SYNCHRONIZE = 0x00100000;
        const uint FILE_SHARE_READ = 1;
        const uint FILE_OPEN = 1;
        const uint FILE_NON_DIRECTORY_FILE = 0x00000040;
        int status = OpenRelative(parent, name, GENERIC_READ | SYNCHRONIZE,
            FILE_SHARE_READ, FILE_OPEN, FILE_NON_DIRECTORY_FILE, out handle);
        if (status < 0)
        {
            // Object-name-not-found means the document does not exist, which is not an error. Any
            // other failure, including a sharing conflict, throws.
            if (status == unchecked((int)0xC0000034))
            {
                return null;
            }
            throw new IOException("account_document_unreadable");
        }
        try
        {
            Information info = Check(handle, false);
            // Sizes of 4 GiB or more (SizeHigh nonzero) and anything above 131072 bytes are
            // rejected before the buffer is allocated.
            if (info.SizeHigh != 0 || info.SizeLow > 128 * 1024)
            {
                throw new IOException("account_document_size");
            }
            // With checkedCleanup the SafeFileHandle does not own the handle, so the outer finally
            // closes it and can report a failed close. Otherwise the SafeFileHandle closes it, and
            // the local is set to Invalid so it is not closed twice.
            using (SafeFileHandle safe = new SafeFileHandle(handle, checkedCleanup ? false : true))
            {
                if (!checkedCleanup) handle = Invalid;
                using (FileStream stream = new FileStream(safe, FileAccess.Read))
                {
                    byte[] buffer = new byte[(int)info.SizeLow];
                    try
                    {
                        int offset = 0;
                        // The content must be exactly the size recorded at open: an early end or
                        // any extra byte means the file changed during the read.
                        while (offset < buffer.Length)
                        {
                            int read = stream.Read(buffer, offset, buffer.Length - offset);
                            if (read <= 0)
                            {
                                throw new IOException("account_document_changed");
                            }
                            offset += read;
                        }
                        if (stream.ReadByte() != -1)
                        {
                            throw new IOException("account_document_changed");
                        }
                        return Convert.ToBase64String(buffer);
                    }
                    finally
                    {
                        // Clears the raw bytes after encoding.
                        Array.Clear(buffer, 0, buffer.Length);
                    }
                }
            }
        }
        finally
        {
            if (handle != Invalid)
            {
                if (!CloseHandle(handle) && checkedCleanup) throw new CloseFailure();
            }
        }
    }

    internal void DisposeChecked()
    {
        // Stops at the first failed close and leaves that handle and every earlier one in guards.
        // Handles already closed are removed, so a retry does not close them again.
        for (int i = guards.Count - 1; i >= 0; i--)
        {
            if (!CloseHandle(guards[i])) throw new CloseFailure();
            guards.RemoveAt(i);
        }
        homeDirectory = IntPtr.Zero;
        journalDirectory = IntPtr.Zero;
    }

    public void Dispose()
    {
        for (int i = guards.Count - 1; i >= 0; i--)
        {
            // Close results are ignored, and the list and handle fields are cleared even if some
            // closes failed.
            CloseHandle(guards[i]);
        }
        guards.Clear();
        homeDirectory = IntPtr.Zero;
        journalDirectory = IntPtr.Zero;
    }

    /// <summary>
    /// Object-attributes layout for NtCreateFile; SecurityDescriptor and SecurityQualityOfService
    /// stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        internal uint Length;
        internal IntPtr RootDirectory;
        internal IntPtr ObjectName;
        internal uint Attributes;
        internal IntPtr SecurityDescriptor;
        internal IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UnicodeName
    {
        internal ushort Length;
        internal ushort MaximumLength;
        internal IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatus
    {
        internal IntPtr Status;
        internal IntPtr Information;
    }

    /// <summary>
    /// Passed to SetFileInformationByHandle, where Delete set to true requests deletion on close.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Disposition
    {
        [MarshalAs(UnmanagedType.Bool)]
        internal bool Delete;
    }

    /// <summary>
    /// Laid out as BY_HANDLE_FILE_INFORMATION, with each time split into low and high words. Only
    /// Attributes and the two size fields are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Information
    {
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

    /// <summary>
    /// Throws if the information query fails, if the object is a reparse point, or if its directory
    /// bit differs from directory. It returns the info so ReadDocument can use the size.
    /// </summary>
    private static Information Check(IntPtr handle, bool directory)
    {
        Information info;
        const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        if (!GetFileInformationByHandle(handle, out info)
            || (info.Attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0
            || ((info.Attributes & FILE_ATTRIBUTE_DIRECTORY) != 0) != directory)
        {
            throw new IOException("account_nonordinary");
        }
        return info;
    }
}
