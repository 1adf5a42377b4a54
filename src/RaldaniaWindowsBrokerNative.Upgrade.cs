/*
 * Stages a new runtime version in the catalog, then publishes it under a work marker.
 * RuntimeStageUpgrade returns null when the payload's version and digest both equal the existing
 * selection. It refuses if the version path is already taken, and otherwise builds a stage through
 * RuntimeBuildStage. RuntimeCommitUpgrade takes that stage and steps the servicing record from
 * PUBLISHING to COMMITTED around the folder move, the admission and pointer writes, and a
 * readback. The caller's acquisition flag turns true once the marker open succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

internal static partial class RaldaniaWindowsBrokerNative
{
    private static string RuntimeStageUpgrade(
        Dictionary<string, object> envelope, Dictionary<string, object> payload,
        string catalog, Dictionary<string, object> existing)
    {
        string version = RuntimeString(payload, "version");
        // Only an exact version-and-digest match is a no-op. For example, version 1.2.3 with
        // digest "b…" against an existing 1.2.3 with digest "a…" falls through to the folder check
        // below and is refused, because the 1.2.3 folder exists.
        if (version == RuntimeString(existing, "version") &&
            RuntimeString(payload, "digest") == RuntimeString(existing, "digest"))
            return null;
        // A version folder is never replaced: the selected one is in use, and any other is a
        // leftover publication.
        string runtimeRoot = Path.Combine(catalog, version);
        // A plain file at the version path blocks staging just as a folder does.
        if (Directory.Exists(runtimeRoot) || File.Exists(runtimeRoot))
            throw new IOException("incomplete_acquisition");
        return RuntimeBuildStage(envelope, payload, catalog, version);
    }

    private static void RuntimeCommitUpgrade(
        string home, string catalog, string stateCatalog, Dictionary<string, object> existing,
        Dictionary<string, object> payload, string stage, RuntimeSerialization controller,
        ref bool acquisition)
    {
        string servicing = Path.Combine(stateCatalog, "servicing.json");
        string admission = Path.Combine(stateCatalog, "admission.json");
        string catalogSlot = Path.Combine(catalog, "current");
        // The previous servicing record supplies the marker's work_identity and the generation to
        // increment.
        Dictionary<string, object> previous = RuntimeServicingRead(home, existing);
        // A startup holds the work marker without write sharing, so the open fails as busy while
        // a runtime is starting and, once held, keeps any new startup out until the commit ends.
        IntPtr work = RuntimeSerialization.OpenWriteMarker(
            Path.Combine(stateCatalog, "work.v1"), RuntimeString(previous, "work_identity"));
        try
        {
            // Set before any later step can throw, so the caller still learns the marker was taken
            // if identity checks or writes fail.
            acquisition = true;
            var identity = ReadCurrentIdentity();
            RequireOrdinaryIdentity(identity, 65);
            // The record keeps both marker identities; a crash from here leaves PUBLISHING with
            // the new generation, version and digest.
            var servicingRecord = new Dictionary<string, object>(previous);
            // NumberStyles.None rejects signs, spaces and separators. The checked addition throws
            // at ulong.MaxValue instead of wrapping to 0. For example, a stored "7" becomes "8".
            servicingRecord["generation"] = checked(ulong.Parse(RuntimeString(previous, "generation"),
                NumberStyles.None, CultureInfo.InvariantCulture) + 1UL).ToString(CultureInfo.InvariantCulture);
            servicingRecord["state"] = "PUBLISHING";
            servicingRecord["version"] = RuntimeString(payload, "version");
            servicingRecord["digest"] = RuntimeString(payload, "digest");
            controller.WriteRecord(servicing, servicingRecord);
            // The move happens only after PUBLISHING names the version, so a crash after the
            // rename is still recorded as an unfinished publication.
            Directory.Move(stage, Path.Combine(catalog, RuntimeString(payload, "version")));
            controller.WriteSelectionRecord(admission, new Dictionary<string, object> {
                { "schema_version", "raldania.plugin-runtime-admission.v2" },
                { "installation_root", home },
                { "payload", payload },
                { "owner_sid_hash", identity.UserSidHash },
                { "admitted_at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            });
            // The pointer holds only version and digest, and is written after the admission record
            // it selects.
            controller.WriteSelectionRecord(catalogSlot, RuntimePointer(payload));
            var observedAdmission = RuntimeReadRecord(admission);
            var observedPointer = RuntimeReadRecord(catalogSlot);
            // Compares the serialized JSON of what was read back with what was meant to be
            // written. A mismatch throws before COMMITTED is written, so servicing stays at
            // PUBLISHING.
            if (RuntimeJson(observedAdmission["payload"]) != RuntimeJson(payload) ||
                RuntimeJson(observedPointer) != RuntimeJson(RuntimePointer(payload)))
                throw new IOException("runtime_publication_readback");
            servicingRecord["state"] = "COMMITTED";
            controller.WriteRecord(servicing, servicingRecord);
            // Re-reads servicing against the new pointer while the work handle is still open.
            RuntimeServicingRead(home, RuntimePointer(payload), IntPtr.Zero, work);
        }
        finally
        {
            // Runs on every path. A close failure throws from the finally block, which replaces
            // any exception already leaving the try block.
            if (!CloseHandle(work)) throw new IOException("runtime_marker_close_failed");
        }
    }
}
