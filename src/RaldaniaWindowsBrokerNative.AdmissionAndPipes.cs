/*
 * Admits a runtime installation, terminates an exact broker and parent pair, and serves the
 * broker's named pipes. RunRuntimeAdmission reads one base64 JSON envelope from standard input
 * once its real parent PID matches, then serializes on a per-installation global mutex. Under that
 * mutex it either reports the current runtime, stages and commits an upgrade, or publishes a first
 * runtime, and it answers with one tagged base64 JSON line on standard output. The termination and
 * pipe-verification helpers open processes by PID and accept a handle only after its creation
 * time, image hash and token identity match a stored proof. The pipe helpers create an
 * owner-restricted pipe instance, wait for a client while watching parent liveness and a deadline,
 * and relay one framed request per public connection through the private multiplexer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// Returns 0 once the response line is written. NativeFailure is never converted into a
    /// response: a parent mismatch, an oversized response or a timed-out write escapes to the
    /// caller. Only the exception types listed in the outer catch become a "refused" or
    /// "incomplete_acquisition" answer, and any other exception is rethrown.
    /// </summary>
    private static int RunRuntimeAdmission(int parent)
    {
        int current = System.Diagnostics.Process.GetCurrentProcess().Id;
        // The caller-supplied parent PID must equal the real parent of this process, or admission
        // fails with NativeFailure 65 before anything is read.
        if (GetParentProcessId(current) != parent) throw new NativeFailure(65);
        var output = new Dictionary<string, object>();
        // The catch block reads this flag to choose between "incomplete_acquisition" and
        // "refused". It is raised just before steps that may leave durable state behind, and
        // cleared once that state has been confirmed consistent or the whole mutex section has
        // finished.
        bool acquisition = false;
        try
        {
            // The line is capped at 350000 bytes under the startup handshake deadline. Bad base64
            // raises FormatException, and the throwing UTF-8 decoder raises an
            // ArgumentException-derived error on invalid bytes, so the outer catch reports both as
            // refusals.
            string token = ReadAsciiLine(Console.OpenStandardInput(), 350000, DeadlineAfter(StartupHandshakeTimeoutMilliseconds));
            var envelope = RuntimeParse(new UTF8Encoding(false, true).GetString(Convert.FromBase64String(token)));
            // A missing "payload" key throws KeyNotFoundException, while a value that is not an
            // object becomes null and is refused as runtime_payload.
            var payload = envelope["payload"] as Dictionary<string, object>;
            if (payload == null || !RuntimeVersion(RuntimeString(payload, "version"))) throw new IOException("runtime_payload");
            // "operation" is optional, but when present the only accepted value is "upgrade".
            if (envelope.ContainsKey("operation") && RuntimeString(envelope, "operation") != "upgrade")
                throw new IOException("runtime_operation_refused");
            // Exactly one source must be named. When both "stage" and "source_root" are present,
            // or both are absent, the two ContainsKey results are equal and the request is
            // refused.
            if (envelope.ContainsKey("stage") == envelope.ContainsKey("source_root")) throw new IOException("runtime_source_ambiguous");
            // These paths are provisional. They are derived again from the canonicalized home once
            // the mutex is held.
            string catalogHome = RuntimeCanonicalHome(RuntimeString(envelope, "home"));
            string catalog = Path.Combine(catalogHome, "runtime");
            string stateCatalog = Path.Combine(catalogHome, "state", "runtime");
            string catalogSlot = Path.Combine(catalog, "current");
            string admission = Path.Combine(stateCatalog, "admission.json");
            // An invariant-culture conversion is used, so a non-numeric value gives
            // FormatException and an out-of-range one gives OverflowException, and both end up as
            // refusals. Only 0 to 30000 ms is accepted.
            int wait = Convert.ToInt32(envelope["wait_ms"], CultureInfo.InvariantCulture);
            if (wait < 0 || wait > 30000) throw new IOException("runtime_wait");
            bool locked = false, abandoned = false;
            // The clock starts before the mutex wait, so whatever the wait consumes is subtracted
            // from the budget handed to the controller serialization later.
            var clock = Stopwatch.StartNew();
            // The mutex gets a protected DACL with no inherited entries, a single full-control
            // allow entry for the current user's SID, and the same SID as owner.
            var security = new MutexSecurity();
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                security.SetOwner(identity.User);
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new MutexAccessRule(
                    identity.User,
                    MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            }
            // The name is Global\ followed by the SHA-256 hex of the lower-cased canonical home.
            // Callers that differ only in letter case therefore contend on the same mutex across
            // sessions.
            using (var mutex = new Mutex(
                false, @"Global\Raldania.RuntimeAdmission." + Sha256Hex(catalogHome.ToLowerInvariant()),
                out bool created, security))
            {
                try
                {
                    // This runs before WaitOne, so if it throws, the lock was never taken and the
                    // finally block releases nothing.
                    RuntimeSerialization.ValidateControllerMutex(
                        mutex.SafeWaitHandle.DangerousGetHandle());
                    // AbandonedMutexException still grants ownership. The mutex is treated as
                    // held, but the abandoned flag steers the code into the recovery refusal
                    // below.
                    try { locked = mutex.WaitOne(wait); }
                    catch (AbandonedMutexException) { locked = true; abandoned = true; }
                    // Example: with wait 5000 and 1200 ms elapsed, remainingWait is 3800. With
                    // 6000 ms elapsed it clamps to 0. The elapsed time is capped at int.MaxValue
                    // before the cast so the subtraction cannot overflow.
                    int remainingWait = Math.Max(
                        0, wait - (int)Math.Min(clock.ElapsedMilliseconds, int.MaxValue));
                    if (!locked)
                    {
                        // A timeout is not an exception. Acquisition stays false, nothing is
                        // touched on disk, and the response carries only the state plus the pid
                        // fields.
                        output["state"] = "admission_timeout";
                    }
                    else
                    {
                        // Reparse preconditions are key contracts, not advice:
                        // admit only local NTFS trees before any create,
                        // stage, metadata write, or final rename can follow them.
                        if (catalogHome.StartsWith(@"\\", StringComparison.Ordinal))
                            throw new IOException("runtime_local_ntfs_required");
                        // Only fixed or removable drives formatted as NTFS pass. The format name
                        // is compared ordinally, and network, optical and other drive types are
                        // refused with runtime_local_ntfs_required.
                        var drive = new DriveInfo(Path.GetPathRoot(catalogHome));
                        if ((drive.DriveType != System.IO.DriveType.Fixed &&
                             drive.DriveType != System.IO.DriveType.Removable) ||
                            drive.DriveFormat != "NTFS")
                            throw new IOException("runtime_local_ntfs_required");
                        // The check runs before CreateDirectory, so whatever already sits at the
                        // home path is examined before anything is created there.
                        RuntimeOrdinary(catalogHome, true, true);
                        Directory.CreateDirectory(catalogHome);
                        // Pin the installation root itself: its parent is
                        // authenticated only after this canonical identity
                        // is observed, so neither an existing fixed root nor
                        // a newly-created one may be a reparse point.
                        catalogHome = RuntimeCanonicalHome(catalogHome);
                        // All four derived paths are rebuilt from the canonicalized home so that
                        // every later check, write and comparison uses the same resolved form.
                        catalog = Path.Combine(catalogHome, "runtime");
                        stateCatalog = Path.Combine(catalogHome, "state", "runtime");
                        catalogSlot = Path.Combine(catalog, "current");
                        admission = Path.Combine(stateCatalog, "admission.json");
                        // Both catalog paths are checked before the runtime catalog is created,
                        // and PrepareState runs only after these checks.
                        RuntimeOrdinary(catalog, true, true);
                        RuntimeOrdinary(stateCatalog, true, true);
                        Directory.CreateDirectory(catalog);
                        RuntimeSerialization.PrepareState(catalogHome);
                        // An abandoned mutex always ends in refusal. The controller is opened in
                        // recovery mode and disposed immediately, then
                        // runtime_servicing_recovery_required is thrown. Acquisition is still
                        // false at this point, so that name is reported as the reason.
                        if (abandoned)
                        {
                            // A mutex released by an abruptly-stopped runtime
                            // may leave promote-before-current bytes or pointer-
                            // before-admission bytes.
                            using (var controller = RuntimeControllerSerialization(
                                catalogHome, remainingWait, true)) { }
                            throw new IOException("runtime_servicing_recovery_required");
                        }
                        // Any one of these five artifacts means an earlier acquisition started. It
                        // counts as complete only when both the pointer and the admission record
                        // exist.
                        if (File.Exists(catalogSlot) || File.Exists(admission) ||
                            File.Exists(Path.Combine(stateCatalog, "servicing.json")) ||
                            File.Exists(Path.Combine(stateCatalog, "lifetime.v1")) ||
                            File.Exists(Path.Combine(stateCatalog, "work.v1")))
                        {
                            // Raised before any check here, so every failure on this branch is
                            // reported as incomplete_acquisition rather than as a plain refusal.
                            acquisition = true;
                            if (!File.Exists(catalogSlot) || !File.Exists(admission))
                                throw new IOException("incomplete_acquisition");
                            var existing = RuntimeExisting(catalogHome, catalog, admission, catalogSlot);
                            var isUpgrade = envelope.ContainsKey("operation") &&
                                RuntimeString(envelope, "operation") == "upgrade";
                            if (envelope.ContainsKey("operation") && !isUpgrade)
                                throw new IOException("runtime_operation_refused");
                            // The upgrade stage is prepared before the controller serialization is
                            // entered. When no upgrade is requested, stage stays null.
                            var stage = isUpgrade
                                ? RuntimeStageUpgrade(envelope, payload, catalog, existing) : null;
                            using (var controller = RuntimeControllerSerialization(
                                catalogHome, remainingWait, locked && abandoned))
                            {
                                RuntimeServicingRead(catalogHome, existing);
                                var selected = RuntimeReadRecord(catalogSlot);
                                // The pointer must hold exactly two fields, version and digest,
                                // and both must equal the existing admission. Anything else means
                                // servicing state that needs recovery.
                                if (selected.Count != 2 ||
                                    RuntimeString(selected, "version") != RuntimeString(existing, "version") ||
                                    RuntimeString(selected, "digest") != RuntimeString(existing, "digest"))
                                    throw new IOException("runtime_servicing_recovery_required");
                                // From here on, failures count as refusals again.
                                // RuntimeCommitUpgrade receives the flag by reference so it can
                                // raise it around its own irreversible steps.
                                acquisition = false;
                                if (isUpgrade && stage != null)
                                {
                                    var observed = RuntimeExisting(catalogHome, catalog, admission, catalogSlot);
                                    // The record is re-read under the controller and compared with
                                    // the first read through its JSON serialization. A change made
                                    // between the two reads is refused as
                                    // runtime_upgrade_conflict.
                                    if (RuntimeJson(observed) != RuntimeJson(existing))
                                        throw new IOException("runtime_upgrade_conflict");
                                    RuntimeCommitUpgrade(catalogHome, catalog, stateCatalog, existing,
                                        payload, stage, controller, ref acquisition);
                                    output["current"] = RuntimePointer(payload);
                                    output["state"] = "upgraded";
                                }
                                else
                                {
                                    // Without an upgrade operation, the already-installed pointer
                                    // record is reported as current and nothing is written.
                                    output["current"] = existing;
                                    output["state"] = "current_present";
                                }
                            }
                        }
                        else
                        {
                            string version = RuntimeString(payload, "version");
                            string runtimeRoot = Path.Combine(catalog, version);
                            // A version directory or file without a pointer or admission record
                            // means an earlier publication reached or passed the rename. It is
                            // reported as incomplete instead of being overwritten.
                            if (Directory.Exists(runtimeRoot) || File.Exists(runtimeRoot))
                            {
                                acquisition = true;
                                throw new IOException("incomplete_acquisition");
                            }
                            // Staging and the identity check happen before the controller is held.
                            // A failure in RequireOrdinaryIdentity is a NativeFailure and escapes
                            // without a response.
                            string stage = RuntimeBuildStage(envelope, payload, catalog, version);
                            var identity = ReadCurrentIdentity();
                            RequireOrdinaryIdentity(identity, 65);
                            // Every durable publication mutation and its
                            // readback happens before release.
                            using (var controller = RuntimeControllerSerialization(
                                catalogHome, remainingWait, locked && abandoned))
                            {
                                // The absence checks are repeated under the controller, because
                                // another publisher could have written between the first check and
                                // this point.
                                string servicing =
                                    Path.Combine(stateCatalog, "servicing.json");
                                if (File.Exists(servicing) || File.Exists(catalogSlot) ||
                                    File.Exists(admission))
                                    throw new IOException("runtime_servicing_recovery_required");
                                // Raised before the first servicing write, since from this point a
                                // failure can leave durable publication state behind.
                                acquisition = true;
                                // After this record lands, a crash can leave the
                                // opaque source→candidate directory hand-off
                                // without pointer or admission bytes.
                                var servicingRecord =
                                    new Dictionary<string, object> {
                                        { "schema_version", "raldania.runtime-servicing.v1" },
                                        { "installation_root", catalogHome },
                                        { "owner_sid_hash", identity.UserSidHash },
                                        { "generation", "1" },
                                        { "state", "PUBLISHING" },
                                        { "version", version },
                                        { "digest", RuntimeString(payload, "digest") }
                                    };
                                // The servicing record is written twice. The first write has state
                                // PUBLISHING without marker identities, and the second adds the
                                // lifetime and work marker identities before the rename.
                                controller.WriteRecord(servicing, servicingRecord);
                                servicingRecord["lifetime_identity"] =
                                    RuntimeSerialization.Marker(
                                        Path.Combine(stateCatalog, "lifetime.v1"), true);
                                servicingRecord["work_identity"] =
                                    RuntimeSerialization.Marker(
                                        Path.Combine(stateCatalog, "work.v1"), true);
                                controller.WriteRecord(servicing, servicingRecord);
                                // Both paths lie directly under the catalog, as RuntimeBuildStage
                                // enforces for the stage, so the move is a rename within one
                                // directory tree.
                                Directory.Move(stage, runtimeRoot);
                                // The admission record stores the full payload, the owner SID hash
                                // and a UTC round-trip ("o") timestamp. It is written after the
                                // rename and before the pointer.
                                RuntimeWriteNew(admission, new Dictionary<string, object> {
                                    { "schema_version", "raldania.plugin-runtime-admission.v2" },
                                    { "installation_root", catalogHome },
                                    { "payload", payload },
                                    { "owner_sid_hash", identity.UserSidHash },
                                    { "admitted_at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
                                });
                                RuntimeWriteNew(catalogSlot, RuntimePointer(payload));
                                // Both files are read back and compared with their intended
                                // content through the same JSON serialization. A mismatch throws
                                // while acquisition is still true.
                                var observedAdmission = RuntimeReadRecord(admission);
                                var observedPointer = RuntimeReadRecord(catalogSlot);
                                if (RuntimeJson(observedAdmission["payload"]) != RuntimeJson(payload) ||
                                    RuntimeJson(observedPointer) != RuntimeJson(RuntimePointer(payload)))
                                    throw new IOException("runtime_publication_readback");
                                // COMMITTED is written only after the readback succeeds. The final
                                // servicing read is then checked against the new pointer.
                                servicingRecord["state"] = "COMMITTED";
                                controller.WriteRecord(servicing, servicingRecord);
                                RuntimeServicingRead(catalogHome, RuntimePointer(payload));
                            }
                            // Acquisition stays true until the whole mutex section finishes, so an
                            // exception before then is still reported as incomplete_acquisition.
                            output["state"] = "published";
                            output["current"] = RuntimePointer(payload);
                        }
                        // Failures in the leftover scan are caught here. A runtime that was
                        // already selected or published is still reported, only flagged as
                        // metadata_partial.
                        try
                        {
                            // The scan result is treated as an object array. A count of 128 or
                            // more sets the truncation flag; for example, 127 entries gives false
                            // and 128 gives true.
                            output["leftover_stages"] = RuntimeLeftovers(catalog);
                            // A truncated detection area is an explicit fact,
                            // never a stage set presented as exhaustive.
                            output["leftover_stages_may_be_truncated"] =
                                ((object[])output["leftover_stages"]).Length >= 128;
                        }
                        catch (IOException)
                        {
                            // Post-selection freshness is metadata only.
                            output["metadata_partial"] = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            output["metadata_partial"] = true;
                        }
                    }
                }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
            acquisition = false;
        }
        catch (NativeFailure) { throw; }
        catch (Exception exception)
        {
            // Only the listed exception types are turned into a response. Anything else is
            // rethrown and no response line is written.
            if (!(exception is System.IO.IOException || exception is UnauthorizedAccessException ||
                  exception is ArgumentException || exception is FormatException ||
                  exception is OverflowException || exception is KeyNotFoundException ||
                  exception is TargetInvocationException)) throw;
            // Preserve only pre-publication refusals. A resulting destination means
            // an acquisition may already have crossed the rename boundary.
            output.Clear();
            // When acquisition may have crossed the rename boundary, no reason is attached,
            // whatever the exception was.
            output["state"] = acquisition ? "incomplete_acquisition" : "refused";
            if (!acquisition)
            {
                string reason = exception is UnauthorizedAccessException ? "access_denied" : "runtime_admission_refused";
                // Only IOException messages shaped like a short lowercase identifier, such as
                // runtime_wait, are passed through as the reason. An operating system message
                // containing spaces or capitals falls back to runtime_admission_refused.
                if (exception is IOException && Regex.IsMatch(exception.Message, "^[a-z][a-z0-9_]{0,63}$")) reason = exception.Message;
                output["reason"] = reason;
            }
        }
        output["pid"] = current;
        output["parent_pid"] = parent;
        // The response is a fixed tag, a tab, and the base64 of the UTF-8 JSON. It is limited to
        // the same 350000-character cap as the input, and exceeding it is NativeFailure 67.
        string response = "RALDANIA_NATIVE_ADMISSION_V1\t" + Convert.ToBase64String(
            new UTF8Encoding(false, true).GetBytes(RuntimeJson(output)));
        if (response.Length > 350000) throw new NativeFailure(67);
        byte[] responseBytes = Encoding.ASCII.GetBytes(response + "\n");
        try
        {
            // The write and flush run under the handshake timeout with failure code 67. The byte
            // buffer is cleared in every outcome.
            RunTimed<object>(delegate {
                Stream stdout = Console.OpenStandardOutput();
                stdout.Write(responseBytes, 0, responseBytes.Length);
                stdout.Flush();
                return null;
            }, StartupHandshakeTimeoutMilliseconds, 67);
        }
        finally { Clear(responseBytes); }
        return 0;
    }

    /// <summary>
    /// Returns the canonical staging directory that admission later renames into place. It is
    /// either the caller's "stage" or a new directory filled by copying each payload file from
    /// source_root. Both origins must then pass the same location, naming and verification checks.
    /// </summary>
    private static string RuntimeBuildStage(
        Dictionary<string, object> envelope, Dictionary<string, object> payload, string catalog, string version)
    {
        string stage;
        if (envelope.ContainsKey("stage"))
        {
            stage = RuntimeString(envelope, "stage");
        }
        else
        {
            string sourceRoot = RuntimeCanonicalHome(RuntimeString(envelope, "source_root"));
            RuntimeVerify(sourceRoot, payload);
            // The "N" format gives 32 lowercase hex digits, which is exactly what the name check
            // below demands.
            stage = Path.Combine(catalog, version + ".staging-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            foreach (var row in RuntimeFiles(payload))
            {
                // Payload paths use forward slashes and are converted to the platform separator
                // before being joined to the source and destination roots.
                string relative = RuntimeString(row, "path").Replace('/', Path.DirectorySeparatorChar);
                string destination = Path.Combine(stage, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // The directory is newly-created in the
                // stage preflight; its file is likewise
                // absent and may not be a fast reparse link.
                RuntimeOrdinary(Path.GetDirectoryName(destination), true, false);
                // Overwrite is disabled, so a path listed twice in the payload throws IOException
                // on its second copy.
                File.Copy(Path.Combine(sourceRoot, relative), destination, false);
            }
        }
        stage = RuntimeCanonicalHome(stage);
        string stagePrefix = version + ".staging-";
        // Example: for version 1.2.0 the leaf must be "1.2.0.staging-" followed by 32 lowercase
        // hex digits, and its parent must string-equal the catalog. A caller-supplied stage
        // elsewhere is refused as runtime_stage.
        if (Path.GetDirectoryName(stage) != catalog ||
            !Path.GetFileName(stage).StartsWith(stagePrefix, StringComparison.Ordinal) ||
            !Regex.IsMatch(Path.GetFileName(stage).Substring(stagePrefix.Length), "^[a-f0-9]{32}$"))
            throw new IOException("runtime_stage");
        // Verification runs on the canonical stage in both cases, so a built stage is verified
        // once at its source and again after copying.
        RuntimeVerify(stage, payload);
        return stage;
    }

    /// <summary>
    /// Fails with NativeFailure 66 unless the running image sits at the fixed connector path, and
    /// unless both its image hash and its lower-cased installation-root hash equal the values the
    /// endpoint recorded.
    /// </summary>
    private static void RequireVerifierInstallation(TerminationEndpoint endpoint)
    {
        ProcessProof currentProof;
        string image;
        using (Process currentProcess = System.Diagnostics.Process.GetCurrentProcess())
        {
            currentProof = ReadProcessProof(currentProcess.Handle, currentProcess.Id);
            image = ReadNormalizedProcessImagePath(currentProcess.Handle);
        }
        string binDirectory = Path.GetDirectoryName(image);
        const string suffix =
            "\\CONNECTOR\\CLAUDE-CODE\\CLIENT\\RALDANIA_WINDOWS_BROKER_NATIVE.EXE";
        // The comparison is ordinal and the suffix is upper case, so it matches only an image path
        // in exactly that form.
        if (string.IsNullOrEmpty(binDirectory) || !image.EndsWith(suffix,
            StringComparison.Ordinal)) throw new NativeFailure(66);
        string installationRoot = NormalizeImagePath(RuntimeBrokerHome(image));
        // The root is lower-cased before hashing, the same way the admission mutex name is
        // derived.
        if (!FixedEquals(currentProof.ImagePathHash, endpoint.Server.ServerImagePathHash) ||
            !FixedEquals(Sha256Hex(installationRoot.ToLowerInvariant()),
                endpoint.InstallationRootHash))
            throw new NativeFailure(66);
    }

    /// <summary>
    /// Each process ends up either absent or refused. When both are already gone the method
    /// returns. A surviving parent whose broker is gone is refused. Otherwise the parent is killed
    /// and awaited first, then the broker gets a 250 ms grace before an exact-handle kill, and both
    /// waits share one deadline.
    /// </summary>
    private static void TerminateExactBrokerPair(TerminationEndpoint endpoint,
        TokenIdentity currentIdentity)
    {
        ProcessProof actualBroker, actualParent;
        // Either handle is zero when that process has already exited. A non-zero handle has
        // already been matched against its proof and the current identity.
        IntPtr brokerHandle = OpenExactProcessForTermination(ToProcessProof(endpoint.Server), currentIdentity, out actualBroker),
               parentHandle = OpenExactProcessForTermination(endpoint.ParentProcess, currentIdentity, out actualParent);

        try
        {
            // PID reuse may move a proof's slot; exact termination rejection must
            // not consume a second truthfully parented namesake.
            if (brokerHandle != IntPtr.Zero)
            {
                // Liveness is checked on both sides of the parent lookup, so the PID relation is
                // observed while this exact broker handle is still running.
                RequireProcessAlive(brokerHandle, 66);
                if (GetParentProcessId(actualBroker.ProcessId) != endpoint.ParentProcess.ProcessId)
                    throw new NativeFailure(66);
                RequireProcessAlive(brokerHandle, 66);
            }
            if (brokerHandle == IntPtr.Zero && parentHandle != IntPtr.Zero)
            {
                // A parent whose exact broker has already disappeared is a
                // truthful abandonment and must not spend its owner's process.
                throw new NativeFailure(66);
            }
            // Both processes are already gone, so there is nothing to terminate and no deadline is
            // started.
            if (brokerHandle == IntPtr.Zero && parentHandle == IntPtr.Zero) return;

            // The deadline starts only once something has to be terminated, and both later waits
            // draw on it.
            long deadline = DeadlineAfter(endpoint.TimeoutMilliseconds);
            if (parentHandle != IntPtr.Zero)
            {
                // The broker and parent relation is checked again right before the parent is
                // killed. When the broker handle is zero, the earlier throw has already ended the
                // method.
                RequireProcessAlive(brokerHandle, 66);
                if (GetParentProcessId(actualBroker.ProcessId) != endpoint.ParentProcess.ProcessId)
                    throw new NativeFailure(66);
                RequireProcessAlive(brokerHandle, 66);
                RequireProcessAlive(parentHandle, 66);
                // Kill and prove the direct owner first.
                if (!TerminateProcess(parentHandle, 0x4B4F5659u) &&
                    WaitForSingleObject(parentHandle, 0) != WaitObject0)
                    // Access/invalid loss is an exact-identity refusal.
                    throw new NativeFailure(66);
                // A failed TerminateProcess is tolerated above only when the parent had already
                // signaled. This wait then takes whatever remains of the shared deadline.
                if (WaitForSingleObject(parentHandle,
                    (uint)RemainingMilliseconds(deadline, 66)) != WaitObject0)
                    throw new NativeFailure(66);
            }
            // A reaped-but-open parent is already inert. The broker itself may
            // still be running; preserve the anti PID-recycling exact-handle kill.
            if (brokerHandle != IntPtr.Zero &&
                WaitForSingleObject(brokerHandle, 250) != WaitObject0)
            {
                // If the child is still exiting, the same exact child wins this
                // short grace without PID reacquisition. A still-open child is
                // then terminated through the same exact handle.
                if (!TerminateProcess(brokerHandle, 0x4B4F5659u) &&
                    WaitForSingleObject(brokerHandle, 0) != WaitObject0)
                    throw new NativeFailure(66);
                // The broker is awaited through the same exact handle, so a recycled PID cannot be
                // mistaken for it.
                if (WaitForSingleObject(brokerHandle,
                    (uint)RemainingMilliseconds(deadline, 66)) != WaitObject0)
                    throw new NativeFailure(66);
            }
        }
        finally
        {
            // Both handles are closed on every path, including refusals thrown after the kill.
            if (parentHandle != IntPtr.Zero) CloseHandle(parentHandle);
            if (brokerHandle != IntPtr.Zero) CloseHandle(brokerHandle);
        }
    }

    // Opening by PID and immediately authenticating the handle. A nonexistent
    // process is a clean asynchronous exit; a reused PID still fails closed
    // under the caller's exact-identity contract.
    private static IntPtr OpenExactProcessForTermination(
        ProcessProof expected, TokenIdentity currentIdentity,
        out ProcessProof actual)
    {
        // Actual stays null whenever a zero handle is returned.
        actual = null;
        IntPtr handle = OpenProcess(
            SynchronizeRight | ProcessTerminateRight | ProcessQueryLimitedInformationRight,
            false, (uint)expected.ProcessId);
        if (handle == IntPtr.Zero)
        {
            // ERROR_INVALID_PARAMETER from OpenProcess means no process has that PID, so it counts
            // as absent. Any other open failure, such as access denied, is refused.
            if (Marshal.GetLastWin32Error() == ErrorInvalidParameter) return IntPtr.Zero;
            throw new NativeFailure(66);
        }

        // From here on this method owns the handle: it returns it only on full success and closes
        // it on every other path.
        try
        {
            // A dead handle's metadata cannot be interpreted as an exact
            // identity conflict; an exited process is simply absent.
            if (!IsProcessAlive(handle)) { CloseHandle(handle); return IntPtr.Zero; }
            // The exact dead-but-open clean exit is a truthful self-unpublish,
            // not transport corruption.
            try { actual = ReadProcessProof(handle, expected.ProcessId); }
            catch (NativeFailure)
            {
                // A proof read that fails on a process which has since exited counts as absence.
                // On a live process the same failure is rethrown.
                if (!IsProcessAlive(handle)) { CloseHandle(handle); return IntPtr.Zero; }
                throw;
            }
            // Creation time and image hash must both match the stored proof, so a different
            // process that reused the PID is refused rather than returned.
            if (actual.CreationFileTime != expected.CreationFileTime)
                throw new NativeFailure(66);
            if (!FixedEquals(actual.ImagePathHash, expected.ImagePathHash))
                throw new NativeFailure(66);
            // The process token must also match the caller's identity, and a last liveness check
            // runs after all the reads.
            RequireSameIdentity(currentIdentity, actual.Identity, 66);
            RequireProcessAlive(handle, 66);
            return handle;
        }
        catch
        {
            CloseHandle(handle);
            throw;
        }
    }

    /// <summary>
    /// Serves one public connection: greeting, client verification, acknowledgement, one request
    /// frame, then the private exchange and the response frame. Every failure ends the connection
    /// silently. The pipe itself is not disposed here, and both buffers are cleared.
    /// </summary>
    private static void HandlePublicConnection(
        NamedPipeServerStream publicPipe, PrivateMultiplexer privateTransport,
        TokenIdentity ownerIdentity, HostConfiguration configuration)
    {
        byte[] request = null, response = null;
        try
        {
            string greeting;
            string expectedV1Greeting;
            bool phaseVersion;
            ulong now;
            // The header, acknowledgement, and payload exchange share one
            // deadline domain.
            try {
                // One deadline covers the greeting, acknowledgement, request and response. The
                // phase path may only shorten it.
                long exchangeDeadline = DeadlineAfter(configuration.TimeoutMilliseconds);
                // Old clients greet with exact V1; phase-aware clients with exact V2.
                greeting = ReadAsciiLine(publicPipe, MaximumControlLineBytes, exchangeDeadline);
                expectedV1Greeting = "RALDANIA_NATIVE_PUBLIC_V1\t" +
                    configuration.BrokerBinding + "\t" + configuration.BrokerInstance;
                // The V1 and V2 greetings differ only in their tag. Both must carry this broker's
                // exact binding and instance, and any other line fails with 66.
                phaseVersion = FixedEquals(greeting, "RALDANIA_NATIVE_PUBLIC_V2\t" +
                    configuration.BrokerBinding + "\t" + configuration.BrokerInstance);
                if (!phaseVersion && !FixedEquals(greeting, expectedV1Greeting))
                    throw new NativeFailure(66);
                // The client token is verified after the greeting and before the acknowledgement,
                // so an unverified client never receives an ACK.
                VerifyConnectedPublicClient(
                    publicPipe.SafePipeHandle.DangerousGetHandle(), ownerIdentity);
                // The acknowledgement tag follows the greeting's version.
                string acknowledgement = (phaseVersion ? "RALDANIA_NATIVE_ACK_V2" : PublicAckTag) +
                    "\t" + configuration.BrokerBinding + "\t" + configuration.BrokerInstance;
                WriteAsciiLine(publicPipe, acknowledgement, exchangeDeadline);
                request = ReadFrame(publicPipe, exchangeDeadline);
                if (phaseVersion)
                {
                    PhaseEnvelope phase = PhaseEnvelope.Read(request, configuration);
                    // Phase ticks are compared with the envelope's deadline. An envelope that has
                    // already expired gets its refusal frame without reaching the private
                    // transport.
                    now = PhaseTicks();
                    if (now >= phase.Deadline)
                    {
                        // Expiry before arrival refuses instead of admitting
                        // private request work.
                        response = phase.RefuseArrival();
                        WriteFrame(publicPipe, response, exchangeDeadline);
                        return;
                    }
                    // The remaining phase time is passed to DeadlineAfter, which also takes the
                    // millisecond timeout. Example: a 30000 ms exchange with 5000 left in the
                    // phase gets 5000.
                    exchangeDeadline = Math.Min(exchangeDeadline,
                        DeadlineAfter((int)(phase.Deadline - now)));
                    // Each progress frame is checked by the phase envelope before it is forwarded
                    // to the client, and the final response is checked the same way before it is
                    // written.
                    response = privateTransport.Exchange(request, exchangeDeadline,
                        delegate(byte[] progress) {
                            phase.Accept(progress);
                            WriteFrame(publicPipe, progress, exchangeDeadline);
                        });
                    phase.Accept(response);
                }
                else
                {
                    // V1 clients get no progress callback, only the final response frame.
                    response = privateTransport.Exchange(request, exchangeDeadline, null);
                }
                WriteFrame(publicPipe, response, exchangeDeadline);
            }
            catch { return; }
        }
        finally
        {
            // The request and response buffers are cleared on every exit, including the early
            // refusal return.
            Clear(request);
            Clear(response);
        }
    }

    /// <summary>
    /// Creates one overlapped byte-mode instance of the owner-restricted pipe. The SDDL sets the
    /// owner SID as owner and the logon SID as group. Its protected DACL grants GENERIC_ALL only to
    /// the logon SID and SYSTEM, so client verification is still needed to narrow access to the
    /// exact owner.
    /// </summary>
    private static NamedPipeServerStream CreateOwnedPipe(
        string pipeLeaf, TokenIdentity ownerIdentity, int timeoutMilliseconds,
        int maximumInstances, bool firstInstance)
    {
        IntPtr descriptor = IntPtr.Zero;
        uint descriptorLength;
        // Exact owner SID, the caller's logon SID, and SYSTEM. Logon membership
        // does not become authority until exact token verification also succeeds.
        string sddl = "O:" + ownerIdentity.UserSid + "G:" + ownerIdentity.LogonSid +
            "D:P(A;;GA;;;" + ownerIdentity.LogonSid + ")(A;;GA;;;SY)";
        // Revision 1 is the only SDDL revision. The descriptor buffer is freed in the finally
        // block once CreateNamedPipe has returned, whatever the outcome.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
            sddl, 1, out descriptor, out descriptorLength))
            throw new NativeFailure(66);
        try
        {
            SecurityAttributes attributes = new SecurityAttributes();
            attributes.Length = Marshal.SizeOf(typeof(SecurityAttributes));
            attributes.SecurityDescriptor = descriptor;
            // The pipe handle is not inheritable by child processes.
            attributes.InheritHandle = 0;
            string path = @"\\.\pipe\" + pipeLeaf;
            uint openMode = PipeAccessDuplex | FileFlagOverlapped;
            // With the first-instance flag, creation fails if a pipe with this name already
            // exists.
            if (firstInstance) openMode |= FileFlagFirstPipeInstance;
            // Both buffers are 64 KiB. The maximum instance count and default timeout are passed
            // through unchecked casts.
            IntPtr created = CreateNamedPipe(path, openMode,
                // Byte type, byte read mode, blocking, remote clients rejected.
                8u,
                unchecked((uint)maximumInstances), 65536u,
                65536u, unchecked((uint)timeoutMilliseconds),
                ref attributes);
            if (created == InvalidHandleValue) throw new NativeFailure(66);
            // The SafePipeHandle takes ownership of the raw handle. If wrapping it throws, it is
            // disposed before the exception escapes.
            SafePipeHandle ownedHandle = new SafePipeHandle(created, true);
            try
            {
                // .NET adopts the OS-created instance with its descriptor,
                // byte mode, and overlapped flag unchanged.
                return new NamedPipeServerStream(PipeDirection.InOut, true, false, ownedHandle);
            }
            catch
            {
                ownedHandle.Dispose();
                throw;
            }
        }
        finally { if (descriptor != IntPtr.Zero) LocalFree(descriptor); }
    }

    /// <summary>
    /// Returns true once a client has connected. Returns false after disposing the pipe when the
    /// parent exits or the required transport becomes unhealthy, and throws NativeFailure 67 when
    /// the deadline expires. A null deadline never expires, and the conditions are re-checked every
    /// 25 ms.
    /// </summary>
    private static bool CompleteWaitForConnection(
        NamedPipeServerStream pipe, IAsyncResult pending, IntPtr parentHandle,
        long? deadline, PrivateMultiplexer requiredTransport)
    {
        try
        {
            // Parent disappearance, an unhealthy private transport, or an
            // exceeded deadline retires the still-pending connect.
            while (!pending.AsyncWaitHandle.WaitOne(25))
            {
                if (!IsProcessAlive(parentHandle)) { pipe.Dispose(); return false; }
                if (requiredTransport != null && !requiredTransport.IsHealthy) { pipe.Dispose(); return false; }
                if (deadline.HasValue && RemainingMillisecondsOrZero(deadline.Value) == 0)
                {
                    pipe.Dispose();
                    throw new NativeFailure(67);
                }
            }
            // EndWaitForConnection completes the pending connect and raises any error from it. The
            // wait handle is closed in every case.
            pipe.EndWaitForConnection(pending); return true;
        }
        finally { pending.AsyncWaitHandle.Close(); }
    }

    // The connected client's impersonation token must match the owner identity
    // and the pipe's client session.
    private static void VerifyConnectedPublicClient(IntPtr pipeHandle, TokenIdentity ownerIdentity)
    {
        uint clientProcessId, clientSessionId;
        // The pipe must report a client PID of at least 1 and a client session, or verification
        // fails with 66.
        if (!GetNamedPipeClientProcessId(pipeHandle, out clientProcessId) ||
            clientProcessId < 1 ||
            !GetNamedPipeClientSessionId(pipeHandle, out clientSessionId))
            throw new NativeFailure(66);
        // Impersonation switches this thread's token, so the finally block below must always run
        // RevertToSelf.
        if (!ImpersonateNamedPipeClient(pipeHandle)) throw new NativeFailure(66);
        IntPtr impersonation = IntPtr.Zero;
        try
        {
            // The thread token is opened as self (openAsSelf true), and it is closed before the
            // thread reverts.
            if (!OpenThreadToken(GetCurrentThread(), TokenQuery, true, out impersonation))
                throw new NativeFailure(66);
            TokenIdentity clientIdentity = ReadTokenIdentity(impersonation);
            // Exact owner SID proof. Authentication/session must agree too.
            RequireSameIdentity(ownerIdentity, clientIdentity, 66);
            // The server-side pipe must agree that this impersonated token is the
            // same session, independent of the native SID comparison.
            if (clientSessionId != clientIdentity.SessionId) throw new NativeFailure(66);
        }
        finally
        {
            if (impersonation != IntPtr.Zero) CloseHandle(impersonation);
            // A host must never retain a switched thread context while blocked
            // in later transport waits. Failure to restore is a terminal
            // invariant failure, not an optional application error.
            if (!RevertToSelf()) TerminateWithoutMessage(68u);
        }
    }

    /// <summary>
    /// Used on the client side of a pipe. The server PID and session reported by the pipe must
    /// equal the endpoint's values, and the process at that PID must then match the endpoint's
    /// creation time, image hash, owner and authentication hashes, and session.
    /// </summary>
    private static void VerifyConnectedPublicServer(
        IntPtr pipeHandle, ClientEndpoint endpoint, TokenIdentity currentIdentity)
    {
        uint actualProcessId, actualSessionId;
        if (!GetNamedPipeServerProcessId(pipeHandle, out actualProcessId) ||
            (int)actualProcessId != endpoint.ServerProcessId ||
            !GetNamedPipeServerSessionId(pipeHandle, out actualSessionId) ||
            actualSessionId != endpoint.SessionId)
            throw new NativeFailure(66);
        // A PID check alone is insufficient on a reusable PID; prove a live
        // process with matching creation time, image, owner, logon, and session.
        IntPtr actual = OpenProcess(
            SynchronizeRight | ProcessQueryLimitedInformationRight,
            false, actualProcessId);
        // Failure to open the reported server process is refused rather than treated as absence.
        if (actual == IntPtr.Zero) throw new NativeFailure(66);
        try
        {
            RequireProcessAlive(actual, 66);
            ProcessProof proof = ReadProcessProof(actual, endpoint.ServerProcessId);
            if (proof.CreationFileTime != endpoint.ServerCreationFileTime ||
                !FixedEquals(proof.ImagePathHash, endpoint.ServerImagePathHash) ||
                !FixedEquals(proof.Identity.UserSidHash, endpoint.OwnerSidHash) ||
                !FixedEquals(proof.Identity.AuthenticationIdHash, endpoint.AuthenticationIdHash) ||
                proof.Identity.SessionId != endpoint.SessionId)
                throw new NativeFailure(66);
            // The server must also share the current process's identity.
            RequireSameIdentity(currentIdentity, proof.Identity, 66);
            // Liveness is checked again after the proof read, so an exited process whose handle
            // still exists cannot pass on stale creation-time data.
            RequireProcessAlive(actual, 66);
        }
        finally { CloseHandle(actual); }
    }

    /// <summary>
    /// Compares only the current token with the endpoint's owner hash, authentication hash and
    /// session. No process is opened.
    /// </summary>
    private static void RequireEndpointIdentity(
        ClientEndpoint endpoint, TokenIdentity currentIdentity)
    {
        if (!FixedEquals(currentIdentity.UserSidHash, endpoint.OwnerSidHash) ||
            !FixedEquals(currentIdentity.AuthenticationIdHash, endpoint.AuthenticationIdHash) ||
            currentIdentity.SessionId != endpoint.SessionId)
            throw new NativeFailure(66);
    }

    private static void VerifyEndpointParent(
        TerminationEndpoint endpoint, TokenIdentity currentIdentity)
    {
        // The server's parent must be the endpoint's exact parent process.
        if (GetParentProcessId(endpoint.Server.ServerProcessId) != endpoint.ParentProcess.ProcessId)
            throw new NativeFailure(66);
        // The parent is opened by PID only after the PID relation holds, and it must then match
        // its full stored proof and the caller's identity.
        IntPtr parent = OpenProcess(
            SynchronizeRight | ProcessQueryLimitedInformationRight,
            false, (uint)endpoint.ParentProcess.ProcessId);
        if (parent == IntPtr.Zero) throw new NativeFailure(66);
        try
        {
            RequireProcessAlive(parent, 66);
            ProcessProof observed = ReadProcessProof(parent, endpoint.ParentProcess.ProcessId);
            RequireSameProcessProof(endpoint.ParentProcess, observed, 66);
            RequireSameIdentity(currentIdentity, observed.Identity, 66);
            // Post-read liveness defeats the creation-time false positive for
            // an exited, not-yet-handle-deleted process.
            RequireProcessAlive(parent, 66);
        }
        finally { CloseHandle(parent); }
    }

    /// <summary>
    /// A null proof on either side fails. Equality covers PID, creation time and image hash only.
    /// </summary>
    private static void RequireSameProcessProof(
        ProcessProof expected, ProcessProof actual, int exitCode)
    {
        if (expected == null || actual == null ||
            expected.ProcessId != actual.ProcessId ||
            expected.CreationFileTime != actual.CreationFileTime ||
            !FixedEquals(expected.ImagePathHash, actual.ImagePathHash))
            throw new NativeFailure(exitCode);
    }

    /// <summary>
    /// The proof has no identity part, so identity is checked separately when the process is
    /// opened.
    /// </summary>
    private static ProcessProof ToProcessProof(ClientEndpoint endpoint)
    {
        // Only the server process's own proof; the parent proof is separate.
        return new ProcessProof {
            ProcessId = endpoint.ServerProcessId,
            CreationFileTime = endpoint.ServerCreationFileTime,
            ImagePathHash = endpoint.ServerImagePathHash
        };
    }

    /// <summary>
    /// Polls every 10 ms until the exact process is gone, or throws 66 at the deadline. The first
    /// check always runs, so a zero timeout still succeeds when the process is already absent.
    /// </summary>
    private static void WaitForExactProcessAbsent(ProcessProof expected, int timeoutMilliseconds)
    {
        long deadline = DeadlineAfter(timeoutMilliseconds);
        do {
            if (!IsExactProcessPresent(expected)) return;
            Thread.Sleep(10);
        } while (RemainingMillisecondsOrZero(deadline) > 0);
        throw new NativeFailure(66);
    }

    /// <summary>
    /// A single check with no waiting: an exact match that is still present fails with 66.
    /// </summary>
    private static void RequireExactProcessAbsent(ProcessProof expected)
    {
        if (IsExactProcessPresent(expected)) throw new NativeFailure(66);
    }
}
