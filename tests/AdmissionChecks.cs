/*
 * Tests runtime admission in throwaway temp folders. The first check writes four files, builds the
 * canonical digest text by hand in ordinal path order, and submits the file list reversed. It then
 * confirms verification, the pointer shape and a no-op stage before walking through
 * RuntimeVerify's refusals one change at a time. Further checks cover an already present version
 * folder, version syntax, and the refusals of RuntimeParse, RuntimeString and RuntimeFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

internal static partial class RaldaniaWindowsBrokerNative
{
    private static void CheckRuntimeAdmissionPayload()
    {
        // A GUID-named root keeps runs apart; the finally block removes it.
        string root = Path.Combine(Path.GetTempPath(), "raldania-admission-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        try
        {
            // Already in ordinal order, so appending in loop order yields the canonical file list.
            string[] names = { "bin/node.exe", "broker.js", "client.js", "native.exe" };
            var canonical = new StringBuilder("{\"version\":\"1.20.3\",\"files\":[");
            var files = new List<object>();
            foreach (string name in names)
            {
                // Payload paths keep '/', while the disk write uses the platform separator.
                File.WriteAllText(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)), "bytes of " + name);
                canonical.Append(files.Count == 0 ? "" : ",").Append("{\"path\":\"" + name + "\",\"sha256\":\"" +
                    Sha256Hex("bytes of " + name) + "\"}");
                // Listed out of order: the digest is over the ordinal path order.
                files.Insert(0, new Dictionary<string, object> { { "path", name }, { "sha256", Sha256Hex("bytes of " + name) } });
            }
            // Entry points appear in the canonical text in node, broker, native, client order.
            canonical.Append("],\"entrypoints\":{\"node\":\"bin/node.exe\",\"broker\":\"broker.js\",\"native\":\"native.exe\",\"client\":\"client.js\"}}");
            string request = RuntimeJson(new Dictionary<string, object> {
                { "operation", "upgrade" }, { "source_root", root },
                { "payload", new Dictionary<string, object> {
                    { "version", "1.20.3" }, { "digest", Sha256Hex(canonical.ToString()) }, { "files", files },
                    { "entrypoints", new Dictionary<string, object> {
                        { "node", "bin/node.exe" }, { "broker", "broker.js" }, { "native", "native.exe" }, { "client", "client.js" } } } } }
            });
            // Decoded as RunRuntimeAdmission decodes its request line.
            var envelope = RuntimeParse(new UTF8Encoding(false, true).GetString(
                Convert.FromBase64String(Convert.ToBase64String(Encoding.UTF8.GetBytes(request)))));
            var payload = (Dictionary<string, object>)envelope["payload"];
            Assert.True(RuntimeVersion(RuntimeString(payload, "version")));
            RuntimeVerify(root, payload);
            // The pointer keeps only version then digest.
            Assert.Equal("{\"version\":\"1.20.3\",\"digest\":\"" + Sha256Hex(canonical.ToString()) + "\"}",
                RuntimeJson(RuntimePointer(payload)));
            // Existing equals the pointer, so staging returns null before the catalog path is ever
            // touched.
            Assert.Null(RuntimeStageUpgrade(envelope, payload, Path.Combine(root, "runtime"), RuntimePointer(payload)));

            // One appended byte changes broker.js's sha256, so per-file comparison fails.
            File.AppendAllText(Path.Combine(root, "broker.js"), "!");
            Assert.Equal("runtime_payload_bytes", Assert.Throws<IOException>(() => RuntimeVerify(root, payload)).Message);
            // Passing false lets verification pass despite the changed bytes, so each refusal
            // below comes from payload checks alone: digest, then an entry point not among the
            // files, then a missing entry point.
            RuntimeVerify(root, payload, false);
            payload["digest"] = Sha256Hex("other");
            Assert.Equal("runtime_payload_digest", Assert.Throws<IOException>(() => RuntimeVerify(root, payload, false)).Message);
            ((Dictionary<string, object>)payload["entrypoints"])["client"] = "missing.js";
            Assert.Equal("runtime_entry_not_admitted", Assert.Throws<IOException>(() => RuntimeVerify(root, payload, false)).Message);
            ((Dictionary<string, object>)payload["entrypoints"]).Remove("client");
            Assert.Equal("runtime_entries", Assert.Throws<IOException>(() => RuntimeVerify(root, payload, false)).Message);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static void CheckRuntimeUpgradeExistingVersionFolder()
    {
        string catalog = Path.Combine(Path.GetTempPath(), "raldania-catalog-" + Guid.NewGuid().ToString("N"));
        // The version folder exists while the digest differs from the existing one, so staging
        // reaches the folder check. The stage path in the envelope is never reached.
        Directory.CreateDirectory(Path.Combine(catalog, "1.2.3"));
        try
        {
            var payload = new Dictionary<string, object> { { "version", "1.2.3" }, { "digest", new string('b', 64) } };
            var existing = new Dictionary<string, object> { { "version", "1.2.3" }, { "digest", new string('a', 64) } };
            var e = Assert.Throws<IOException>(() => RuntimeStageUpgrade(
                new Dictionary<string, object> { { "stage", Path.Combine(catalog, "x") } }, payload, catalog, existing));
            Assert.Equal("incomplete_acquisition", e.Message);
        }
        finally
        {
            Directory.Delete(catalog, true);
        }
    }

    private static void CheckRuntimeVersionRules()
    {
        // Three dot-separated numbers, where a part may be a single 0 but has no leading zero.
        foreach (string version in new[] { "0.0.0", "1.20.3", "10.0.9" })
            Assert.True(RuntimeVersion(version), version);
        // Refused cases: empty text, wrong part count, leading zeros, a non-digit part, a prefix,
        // a leading space, and an empty part.
        foreach (string version in new[] { "", "1.2", "1.2.3.4", "01.2.3", "1.02.3", "1.2.x", "v1.2.3", " 1.2.3", "1..3" })
            Assert.False(RuntimeVersion(version), version);
    }

    private static void CheckRuntimeRecordRefusals()
    {
        // Null input, a top-level array, a top-level string, and an object with a 262144-character
        // value all fail with the same code.
        foreach (string text in new[] { null, "[1]", "\"text\"", "{\"a\":\"" + new string('x', 262144) + "\"}" })
            Assert.Equal("runtime_input_invalid", Assert.Throws<IOException>(() => RuntimeParse(text)).Message);
        // A number, a null and a missing key are all refused by RuntimeString.
        var record = RuntimeParse("{\"version\":1,\"digest\":null}");
        Assert.Equal("runtime_field_invalid", Assert.Throws<IOException>(() => RuntimeString(record, "version")).Message);
        Assert.Equal("runtime_field_invalid", Assert.Throws<IOException>(() => RuntimeString(record, "digest")).Message);
        Assert.Equal("runtime_field_invalid", Assert.Throws<IOException>(() => RuntimeString(record, "absent")).Message);

        string hash = new string('a', 64);
        // Refused paths include parent and dot segments, an empty segment, a leading slash, a
        // trailing dot, a backslash and a space.
        foreach (string path in new[] { "../a", "a/./b", "a//b", "/a", "a/b.", "a\\b", "a b" })
            Assert.Equal("runtime_payload_path", Assert.Throws<IOException>(() => RuntimeFiles(RuntimeParse(
                "{\"files\":[{\"path\":\"" + path.Replace("\\", "\\\\") + "\",\"sha256\":\"" + hash + "\"}]}"))).Message);
        // Refused lists include an empty list, a non-array, a non-object entry, an upper-case
        // hash, a 63-character hash, and two paths equal apart from case.
        foreach (string files in new[] {
            "[]", "{}", "\"a\"", "[1]",
            "[{\"path\":\"a\",\"sha256\":\"" + hash.ToUpperInvariant() + "\"}]",
            "[{\"path\":\"a\",\"sha256\":\"" + hash.Substring(1) + "\"}]",
            "[{\"path\":\"A.js\",\"sha256\":\"" + hash + "\"},{\"path\":\"a.JS\",\"sha256\":\"" + hash + "\"}]" })
            Assert.Equal("runtime_files", Assert.Throws<IOException>(() => RuntimeFiles(RuntimeParse(
                "{\"files\":" + files + "}"))).Message);
        // A record with no files key fails the same way.
        Assert.Equal("runtime_files", Assert.Throws<IOException>(() => RuntimeFiles(new Dictionary<string, object>())).Message);
    }
}
