/*
 * Writes startup timings to per-process JSON-lines files when a valid attempt id is set in the
 * environment, defines millisecond budgets, and runs the parent side of a runtime profile launch.
 * RuntimeProfileStartup's constructor pins and checks the installation's files and marker files
 * while holding a process-wide creation gate. Handoff then packs inheritable handle duplicates and
 * a descriptor record into a shared mapping for the child. BeforeCreate, Created and AwaitStartup
 * must run in that order around the caller's process creation, and AwaitStartup waits for a
 * one-byte acknowledgement on a pipe. Dispose releases whatever is still held at any stage.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Every entry point does nothing unless RALDANIA_STARTUP_ATTEMPT holds exactly 32 lowercase hex
/// characters; attempt, command and count are static, so all threads in a process share one trace
/// file and one 256-line cap.
/// </summary>
internal static class RaldaniaStartupTrace {
  [DllImport("kernel32.dll")]
  internal static extern ulong GetTickCount64();

  [DllImport("kernel32.dll")]
  private static extern IntPtr GetCurrentProcess();

  [DllImport("kernel32.dll")]
  private static extern bool GetProcessTimes(
      IntPtr process,
      out long creation,
      out long exit,
      out long kernel,
      out long user
  );

  [DllImport("kernel32.dll")]
  private static extern void GetSystemTimePreciseAsFileTime(out long now);

  internal static ulong Tick() {
    return GetTickCount64();
  }

  /// <summary>
  /// An unset or malformed id gives null, which turns off tracing and keeps the id out of child
  /// environments and file names.
  /// </summary>
  private static string Attempt() {
    string id = Environment.GetEnvironmentVariable("RALDANIA_STARTUP_ATTEMPT");
    if (id == null || !Regex.IsMatch(id, "^[a-f0-9]{32}$")) {
      return null;
    }
    return id;
  }

  /// <summary>
  /// Only a validated id is copied; otherwise env is left unchanged, so an existing entry is
  /// neither overwritten nor removed.
  /// </summary>
  internal static void Forward(StringDictionary env) {
    string id = Attempt();
    if (id != null) {
      env["RALDANIA_STARTUP_ATTEMPT"] = id;
    }
  }

  /// <summary>
  /// at is the caller's tick reading at entry; command stays "other" unless args[0] is one of the
  /// six known words.
  /// </summary>
  internal static void Entry(ulong at, string[] args) {
    attempt = Attempt();
    if (attempt == null) {
      return;
    }
    if (args != null && args.Length > 0) {
      string[] known = new string[] {
        "launch", "start-broker", "account-worker", "host",
        "identity", "admit-runtime"
      };
      if (Array.IndexOf(known, args[0]) >= 0) {
        command = args[0];
      }
    }
    long creation;
    long exit;
    long kernel;
    long user;
    long now;
    GetSystemTimePreciseAsFileTime(out now);
    if (GetProcessTimes(GetCurrentProcess(), out creation, out exit,
                        out kernel, out user) && now >= creation) {
      // Both times are FILETIME 100-ns counts, so dividing by 10000 gives milliseconds: with now -
      // creation = 12,340,000 and at = 50,000, age is 1234 and os_process_created is stamped
      // 48,766 on the tick clock; the age <= at test keeps the ulong subtraction from wrapping.
      ulong age = (ulong)((now - creation) / 10000);
      if (age <= at) {
        Emit("os_process_created", at - age, true);
      }
    }
    Emit("managed_entry", at, false);
    if (command == "start-broker") {
      Mark("start_broker_request_received");
    }
  }

  /// <summary>
  /// Loads the attempt lazily, so marks still work when Entry was never called, and stamps the
  /// stage with the current tick.
  /// </summary>
  internal static void Mark(string stage) {
    if (attempt == null) {
      attempt = Attempt();
    }
    Emit(stage, Tick(), false);
  }

  private static void Emit(string stage, ulong at, bool derived) {
    if (attempt == null) {
      return;
    }
    // The counter keeps rising past the cap, and the 257th and later calls return without writing.
    int n = Interlocked.Increment(ref count);
    if (n > 256) {
      return;
    }
    try {
      // Values are inserted without JSON escaping, so a line is valid JSON only while stage has no
      // quote or backslash; attempt is hex and command is one of the fixed words.
      string line =
          "{\"schema_version\":\"raldania.startup-timing.v1\"," +
        "\"attempt_id\":\"" + attempt + "\"," +
        "\"source\":\"managed\"," +
          "\"command\":\"" + command + "\"," +
          "\"stage\":\"" + stage + "\"," +
          "\"pid\":" + Process.GetCurrentProcess().Id + "," +
          "\"monotonic_ms\":" + at + "," +
          "\"derived_from_os_creation\":" +
          (derived ? "true" : "false") + "}\n";
      // One file per attempt and process id keeps processes of the same attempt from writing into
      // each other's file.
      string path = Path.Combine(
          "C:\\Codex\\devuser\\temp\\st24data\\trace",
          attempt + "-" + Process.GetCurrentProcess().Id + "-managed.jsonl"
      );
      File.AppendAllText(path, line, new UTF8Encoding(false));
    } catch {
      // Diagnostics must not change startup outcomes.
    }
  }

  private static string attempt;
  private static string command = "other";
  private static int count;
}

/// <summary>
/// Constants only: the cold-path and ordinary-startup limits are both 3000 ms, and the warm limit
/// is 1000 ms.
/// </summary>
internal static class RaldaniaRequestBudget {
  internal const ulong ColdPathWorkMs = 3000UL;
  internal const ulong WarmWorkMs = 1000UL;
  internal const ulong OrdinaryStartupMs = 3000UL;
}

internal static partial class RaldaniaWindowsBrokerNative {
  internal sealed partial class RuntimeProfileStartup : IDisposable {
    /// <summary>
    /// The role and purpose checks run before the try block, so a rejected combination throws with
    /// nothing acquired; for example, accountPurpose "connect" with setupJob false throws
    /// runtime_startup_purpose.
    /// </summary>
    internal RuntimeProfileStartup(
        string home,
        string root,
        Dictionary<string, object> payload,
        ulong deadline,
        bool cold,
        bool setupJob = false,
        string accountPurpose = "none",
        bool residentRole = false) {
      this.home = home;
      this.root = root;
      this.payload = payload;
      this.deadline = deadline;
      this.setupJob = setupJob;
      this.accountPurpose = accountPurpose;
      this.residentRole = residentRole;
      if (residentRole) {
        if (setupJob) {
          throw new IOException("runtime_resident_role");
        }
      }
      if (accountPurpose != "none") {
        if (!setupJob || (accountPurpose != "connect" &&
            accountPurpose != "finish")) {
          throw new IOException("runtime_startup_purpose");
        }
      }
      // Any failure from here on disposes the partly built instance before rethrowing, which
      // releases the gate, pins and owner gained so far.
      try {
        if (home.StartsWith(@"\\", StringComparison.Ordinal)) {
          throw new IOException("runtime_local_ntfs_required");
        }
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(home));
        // This reads as (not fixed and not removable) or not NTFS, so a network drive and a
        // FAT-formatted removable drive both throw; UNC paths are refused with the same code
        // before DriveInfo is built.
        if (drive.DriveType != DriveType.Fixed &&
            drive.DriveType != DriveType.Removable ||
            drive.DriveFormat != "NTFS") {
          throw new IOException("runtime_local_ntfs_required");
        }
        // Loops until this thread has both an owner and the static gate, and the caller's cold
        // flag applies only to the first Open. After a lost race the owner and any controller are
        // dropped before the 1 ms sleep, so a waiting instance holds neither, and CheckDeadline
        // limits how long it waits.
        while (true) {
          owner = Open(home, deadline, cold);
          cold = false;
          // Monitor ownership belongs to a thread, so Created or Dispose must run on this thread
          // to exit the gate; a thread that already holds it gets it again.
          if (Monitor.TryEnter(CreationGate)) {
            creationHeld = true;
            break;
          }
          owner.Dispose();
          owner = null;
          ReleaseController();
          CheckDeadline(deadline);
          Thread.Sleep(1);
        }
        Dictionary<string, object> current = RuntimeReadRecord(Path.Combine(
            home, "runtime", "current"));
        Dictionary<string, object> envelope = RuntimeReadRecord(Path.Combine(
            home, "state", "runtime", "admission.json"));
        Dictionary<string, object> selected = envelope["payload"] as
            Dictionary<string, object>;
        // Selection is accepted only when current has exactly 2 entries, the envelope exactly 5,
        // and schema, home, owner hash, payload and the pointer derived from the payload all
        // match; payload and pointer are compared as serialized JSON text, and a missing "payload"
        // key throws KeyNotFoundException instead.
        if (current.Count != 2 ||
            envelope.Count != 5 ||
            selected == null ||
            RuntimeString(envelope, "schema_version") != "raldania.plugin-runtime-admission.v2" ||
            RuntimeString(envelope, "installation_root") != home ||
            RuntimeString(envelope, "owner_sid_hash") !=
                ReadCurrentIdentity().UserSidHash ||
            RuntimeJson(selected) != RuntimeJson(payload) ||
            RuntimeJson(current) != RuntimeJson(RuntimePointer(payload))) {
          throw new IOException("runtime_custody_selection");
        }
        servicing = RuntimeServicingRead(home, current);
        // Both sets compare case-insensitively, so paths that differ only in case collapse into
        // one hold.
        HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object> item in RuntimeFiles(payload)) {
          files.Add(Path.Combine(root, RuntimeString(item, "path")
              .Replace('/', Path.DirectorySeparatorChar)));
        }
        files.Add(Process.GetCurrentProcess().MainModule.FileName);
        files.Add(Path.Combine(home, "state", "runtime", "lifetime.v1"));
        files.Add(Path.Combine(home, "state", "runtime", "work.v1"));
        foreach (string file in files) {
          // Climbs to the drive root, where GetDirectoryName returns null: a file under C:\a\b
          // adds C:\a\b, C:\a and C:\.
          for (string d = Path.GetDirectoryName(file); d != null;
               d = Path.GetDirectoryName(d)) {
            directories.Add(d);
          }
        }
        directories.Add(Path.Combine(home, "state", "broker"));
        List<string> orderedDirectories = new List<string>(directories);
        // An ancestor path is always shorter than its descendants, so sorting by length holds each
        // parent before any child; paths of equal length come in no set order.
        orderedDirectories.Sort(delegate(string a, string b) {
          return a.Length.CompareTo(b.Length);
        });
        foreach (string directory in orderedDirectories) {
          CheckDeadline(deadline);
          IntPtr h = Hold(directory, true);
          // Only the state and state\broker directories get the security check, and the other held
          // directories are just pinned.
          if (directory == Path.Combine(home, "state") ||
              directory == Path.Combine(home, "state", "broker")) {
            RuntimeSerialization.CheckSecurity(h, 1, true);
          }
        }
        foreach (string file in files) {
          CheckDeadline(deadline);
          IntPtr h = Hold(file, false);
          // The marker handles are found by exact path match, which works because they were added
          // with the same Path.Combine expressions.
          if (file == Path.Combine(home, "state", "runtime", "lifetime.v1")) {
            lifetime = h;
          }
          if (file == Path.Combine(home, "state", "runtime", "work.v1")) {
            work = h;
          }
        }
        Info lifetimeInfo;
        Info workInfo;
        // Both markers must be empty files, with high and low size both zero, whose identity
        // equals the one the servicing record names.
        if (!FileInfo(lifetime, out lifetimeInfo) ||
            !FileInfo(work, out workInfo) ||
            Identity(lifetimeInfo) !=
                RuntimeString(servicing, "lifetime_identity") ||
            Identity(workInfo) != RuntimeString(servicing, "work_identity") ||
            lifetimeInfo.sizeLow != 0 || lifetimeInfo.sizeHigh != 0 ||
            workInfo.sizeLow != 0 || workInfo.sizeHigh != 0) {
          throw new IOException("runtime_custody_markers");
        }
        RuntimeVerify(root, payload, true);
        CheckDeadline(deadline);
      } catch {
        Dispose();
        throw;
      }
    }
    /// <summary>
    /// Each handle added to inherited is an inheritable duplicate, while the originals stay with
    /// this object; the returned handle is the mapping duplicate that carries the record.
    /// </summary>
    internal IntPtr Handoff(List<IntPtr> inherited) {
      owner.RequireOwned();
      CheckDeadline(deadline);
      Dictionary<long, IntPtr> mapped = new Dictionary<long, IntPtr>();
      List<object> mappedGuards = new List<object>();
      foreach (Dictionary<string, object> guard in guards) {
        IntPtr source = new IntPtr(long.Parse(RuntimeString(guard, "handle"),
            CultureInfo.InvariantCulture));
        IntPtr duplicate;
        // Option 2 copies the source's access rights; the source handle is parsed from the decimal
        // string stored in the guard record.
        if (!DuplicateHandle(GetCurrentProcess(), source, GetCurrentProcess(),
                out duplicate, 0, true, 2)) {
          throw new IOException("runtime_custody_duplicate");
        }
        inherited.Add(duplicate);
        // Keyed by the source value, so the record below can swap the lifetime and work handles
        // for their duplicates; those lookups throw KeyNotFoundException unless guards contained
        // both handles.
        mapped.Add(source.ToInt64(), duplicate);
        Dictionary<string, object> mappedGuard = new Dictionary<string, object>(
            guard);
        mappedGuard["handle"] = duplicate.ToInt64().ToString(
            CultureInfo.InvariantCulture);
        mappedGuards.Add(mappedGuard);
      }
      IntPtr ownerDuplicate;
      if (!DuplicateHandle(GetCurrentProcess(), owner.NativeHandle,
              GetCurrentProcess(), out ownerDuplicate, 0, true, 2)) {
        throw new IOException("runtime_custody_duplicate");
      }
      inherited.Add(ownerDuplicate);
      IntPtr parentProcess;
      // Duplicating the pseudo-handle gives a real handle that the child can wait on or query,
      // limited to synchronize and limited-query rights.
      if (!DuplicateHandle(GetCurrentProcess(), GetCurrentProcess(),
              GetCurrentProcess(), out parentProcess,
              ProcessSynchronize | ProcessQueryLimitedInformation, true, 0)) {
        throw new IOException("runtime_custody_parent");
      }
      inherited.Add(parentProcess);
      IntPtr ackWrite;
      // The pipe is created non-inheritable; only the write end goes onto the inherited list, and
      // the read end kept here is set non-inheritable explicitly.
      SecurityAttributes ackSecurity = new SecurityAttributes {
        Length = Marshal.SizeOf(typeof(SecurityAttributes)),
        InheritHandle = 0
      };
      if (!CreatePipe(out startupAck, out ackWrite, ref ackSecurity,
              4096)) {
        throw new IOException("runtime_startup_ack");
      }
      inherited.Add(ackWrite);
      NonInherited(startupAck);
      if (!Flags(ackWrite, 1, 1)) {
        throw new IOException("runtime_startup_ack");
      }
      Dictionary<string, object> handoffRecord = new Dictionary<string, object> {
        { "startup_ack", ackWrite.ToInt64().ToString(CultureInfo.InvariantCulture) },
        { "schema_version", setupJob ?
            "raldania.profile-startup-job.v1" : "raldania.profile-startup.v1" },
        { "home", home }, { "root", root },
        { "owner_sid_hash", ReadCurrentIdentity().UserSidHash },
        { "payload_digest", RuntimeString(payload, "digest") },
        { "generation", RuntimeString(servicing, "generation") },
        { "deadline_tick64", deadline.ToString(CultureInfo.InvariantCulture) },
        { "s", ownerDuplicate.ToInt64().ToString(CultureInfo.InvariantCulture) },
        { "l",
            mapped[lifetime.ToInt64()].ToInt64().ToString(
              CultureInfo.InvariantCulture) },
        { "r",
            mapped[work.ToInt64()].ToInt64().ToString(
              CultureInfo.InvariantCulture) },
        { "parent",
            parentProcess.ToInt64().ToString(CultureInfo.InvariantCulture) },
        { "parent_pid",
            Process.GetCurrentProcess().Id },
        { "parent_image",
            Process.GetCurrentProcess().MainModule.FileName },
        { "guards", mappedGuards }
      };
      handoffRecord.Add("runtime_role", residentRole ? "resident" : "entry");
      if (setupJob) {
        handoffRecord.Add("job_kind", "setup");
        handoffRecord.Add("account_purpose", accountPurpose);
      }
      byte[] bytes = Encoding.UTF8.GetBytes(RuntimeJson(handoffRecord));
      // 262140 bytes plus the 4-byte length prefix fills exactly the 262144 bytes requested for
      // the mapping.
      if (bytes.Length > 262140) {
        throw new IOException("runtime_custody_size");
      }
      IntPtr mapping = CreateMapping(InvalidHandleValue, IntPtr.Zero,
          4, 0, 262144, null);
      IntPtr view = IntPtr.Zero;
      if (mapping == IntPtr.Zero) {
        throw new IOException("runtime_custody_mapping");
      }
      try {
        view = Map(mapping, 2, 0, 0, UIntPtr.Zero);
        if (view == IntPtr.Zero) {
          throw new IOException("runtime_custody_mapping");
        }
        // The reader sees an Int32 length at offset 0 followed by that many UTF-8 bytes at offset
        // 4.
        Marshal.WriteInt32(view, bytes.Length);
        Marshal.Copy(bytes, 0, IntPtr.Add(view, 4), bytes.Length);
        Unmap(view);
        view = IntPtr.Zero;
        // The child receives this duplicate; the original mapping handle is closed in finally on
        // every path, so the duplicate alone keeps the mapping open.
        IntPtr handoff;
        if (!DuplicateHandle(GetCurrentProcess(), mapping,
                GetCurrentProcess(), out handoff,
                5, true, 0)) {
          throw new IOException("runtime_custody_mapping");
        }
        inherited.Add(handoff);
        return handoff;
      } finally {
        if (view != IntPtr.Zero) {
          Unmap(view);
        }
        CloseHandle(mapping);
        Clear(bytes);
      }
    }
    /// <summary>
    /// A last ownership and deadline check just before the caller creates the child; it throws if
    /// either no longer holds.
    /// </summary>
    internal void BeforeCreate() {
      owner.RequireOwned();
      CheckDeadline(deadline);
    }
    internal void Created() {
      // After this the child holds its own duplicates of the pins; only the work marker is closed
      // here, the rest at Dispose.
      transferred = true;
      // The owner is released rather than disposed, and the controller and gate are dropped, so
      // another instance can start construction while this child starts; Dispose still disposes
      // the owner later.
      owner.Release();
      ReleaseController();
      if (creationHeld) {
        Monitor.Exit(CreationGate);
        creationHeld = false;
      }
      if (work != IntPtr.Zero) {
        // If the close fails, work stays set and in pins, and Dispose tries it again because
        // transferred is already true.
        if (!CloseHandle(work)) {
          throw new IOException("runtime_work_close_failed");
        }
        pins.Remove(work);
        work = IntPtr.Zero;
      }
    }
    /// <summary>
    /// Polls about every 2 ms and succeeds only on a single byte of value 1.
    /// </summary>
    internal void AwaitStartup(IntPtr child) {
      if (!transferred) {
        throw new IOException("runtime_startup_ack");
      }
      while (true) {
        CheckDeadline(deadline);
        uint available;
        if (!PeekNamedPipe(startupAck, IntPtr.Zero, 0, IntPtr.Zero,
                out available, IntPtr.Zero)) {
          throw new IOException("runtime_startup_refused");
        }
        // The pipe is checked before the child's exit, so a child that writes its byte and exits
        // at once still counts as started.
        if (available > 0) {
          byte[] buffer = new byte[1];
          uint read;
          // A failed read, a short read or any byte other than 1 counts as a refusal.
          if (!ReadAck(startupAck, buffer, 1, out read, IntPtr.Zero) ||
              read != 1 || buffer[0] != 1) {
            throw new IOException("runtime_startup_refused");
          }
          CheckDeadline(deadline);
          if (!CloseHandle(startupAck)) {
            throw new IOException("runtime_startup_ack_close");
          }
          startupAck = IntPtr.Zero;
          RaldaniaStartupTrace.Mark("startup_ack_received");
          if (setupJob) {
            StartupProgress.WriteLine(
                "Raldania startup: runtime ready; starting request (limit 1000 ms).");
          }
          return;
        }
        // With a zero timeout, any result other than WaitTimeout, whether the child has ended or
        // the wait failed, is a refusal.
        if (WaitForSingleObject(child, 0) != WaitTimeout) {
          throw new IOException("runtime_startup_refused");
        }
        ulong current = RuntimeSerialization.GetTickCount64();
        if (current >= deadline) {
          throw new IOException("runtime_startup_timeout");
        }
        // Sleeps at most 2 ms and never past the deadline; with 1 ms left it sleeps 1, and the
        // cast cannot overflow because the value is at most 2.
        Thread.Sleep((int)Math.Min(2UL, deadline - current));
      }
    }
    /// <summary>
    /// Field order matches the Win32 BY_HANDLE_FILE_INFORMATION layout; size and file id are split
    /// into high and low halves.
    /// </summary>
    private struct Info {
      internal uint attributes;
      internal uint createdLow;
      internal uint createdHigh;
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
    /// <summary>
    /// Static, so one gate serializes construction across every instance in the process.
    /// </summary>
    private static readonly object CreationGate = new object();
    private readonly List<IntPtr> pins = new List<IntPtr>();
    private readonly List<Dictionary<string, object>> guards =
        new List<Dictionary<string, object>>();
    /// <summary>
    /// Each step checks its flag or handle first, so calling Dispose again after a full run does
    /// nothing; the gate exit has to run on the thread that entered it.
    /// </summary>
    public void Dispose() {
      if (creationHeld) {
        Monitor.Exit(CreationGate);
        creationHeld = false;
      }
      if (startupAck != IntPtr.Zero) {
        if (!CloseHandle(startupAck)) {
          throw new IOException("runtime_startup_ack_close");
        }
        startupAck = IntPtr.Zero;
      }
      // Once handed off, the child holds its own duplicates; this object's pins still close here.
      if (transferred) {
        if (work != IntPtr.Zero) {
          if (!CloseHandle(work)) {
            throw new IOException("runtime_work_close_failed");
          }
          pins.Remove(work);
          work = IntPtr.Zero;
        }
      }
      // Walks from last to first and removes each handle after closing it, so a throw leaves only
      // the unclosed handles for a later Dispose.
      for (int index = pins.Count - 1; index >= 0; index--) {
        if (!CloseHandle(pins[index])) {
          throw new IOException("runtime_custody_close_failed");
        }
        pins.RemoveAt(index);
      }
      if (owner != null) {
        owner.Dispose();
        owner = null;
      }
      ReleaseController();
    }
    /// <summary>
    /// Releases the mutex only when this instance holds it, then disposes it; repeated calls find
    /// both fields cleared and do nothing.
    /// </summary>
    private void ReleaseController() {
      if (controllerHeld) {
        controller.ReleaseMutex();
        controllerHeld = false;
      }
      if (controller != null) {
        controller.Dispose();
        controller = null;
      }
    }
  }
}
