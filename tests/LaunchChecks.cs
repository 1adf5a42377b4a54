/*
 * Tests three launch helpers. RuntimeBrokerHome derives the install root from the executable's
 * image path. RuntimeLaunchFile resolves a runtime file only when the payload lists it with a
 * matching SHA-256. RuntimeLaunchVersion accepts or refuses a dotted version string. Only
 * RuntimeLaunchFile touches the disk, under a temporary folder that is deleted afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

internal static partial class RaldaniaWindowsBrokerNative
{
    private static void CheckRuntimeBrokerHome()
    {
        const string tail = @"\connector\claude-code\client\raldania_windows_broker_native.exe";
        // With no runtime folder, the root is everything before the fixed client tail.
        Assert.Equal(@"C:\Users\u\Raldania", RuntimeBrokerHome(@"C:\Users\u\Raldania" + tail));
        // The managed runtime layout, also in the upper case a normalized image path has.
        Assert.Equal(@"C:\Users\u\Raldania", RuntimeBrokerHome(@"C:\Users\u\Raldania\runtime\1.20.3" + tail));
        Assert.Equal(@"C:\USERS\U\RALDANIA", RuntimeBrokerHome((@"C:\Users\u\Raldania\runtime\1.20.3" + tail).ToUpperInvariant()));
        // A folder under runtime that is not a version is a plain root.
        Assert.Equal(@"C:\R\runtime\01.2.3", RuntimeBrokerHome(@"C:\R\runtime\01.2.3" + tail));
        Assert.Equal(@"C:\", RuntimeBrokerHome(@"C:\runtime\1.2.3" + tail));

        // Each path lacks the exact tail, has no file name or is relative, and each must fail with
        // exit code 65.
        string[] elsewhere =
        {
            @"C:\R\bin\raldania_windows_broker_native.exe",
            @"C:\R\connector\claude-code\bin\raldania_windows_broker_native.exe",
            @"C:\R\plugins\claude-code\client\raldania_windows_broker_native.exe",
            @"C:\R\connector\claude-code\client\",
            @"connector\claude-code\client\raldania_windows_broker_native.exe",
        };
        foreach (string image in elsewhere)
        {
            var e = Assert.Throws<NativeFailure>(() => RuntimeBrokerHome(image));
            Assert.Equal(65, e.ExitCode);
        }
    }

    private static void CheckRuntimeLaunchFile()
    {
        string root = Path.Combine(Path.GetTempPath(), "raldania-launch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "node"));
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the text
            // whose hash the payload records.
            File.WriteAllText(Path.Combine(root, "node", "node.exe"), "node bytes", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(root, "client.js"), "client bytes", new UTF8Encoding(false));
            var payload = new Dictionary<string, object>
            {
                { "files", new object[]
                    {
                        new Dictionary<string, object> { { "path", "node/node.exe" }, { "sha256", Sha256Hex("node bytes") } },
                        new Dictionary<string, object> { { "path", "client.js" }, { "sha256", Sha256Hex("other bytes") } },
                    }
                },
            };
            // node/node.exe is listed with its true hash and resolves to the file under root.
            // client.js is listed with the hash of other text, so its bytes do not match.
            Assert.Equal(Path.Combine(root, "node", "node.exe"), RuntimeLaunchFile(root, payload, "node/node.exe"));

            var changed = Assert.Throws<IOException>(() => RuntimeLaunchFile(root, payload, "client.js"));
            Assert.Equal("runtime_payload_bytes", changed.Message);
            // broker.js exists on disk but is absent from the files list, which is a separate
            // refusal from a hash mismatch.
            File.WriteAllText(Path.Combine(root, "broker.js"), "broker bytes", new UTF8Encoding(false));
            var unlisted = Assert.Throws<IOException>(() => RuntimeLaunchFile(root, payload, "broker.js"));
            Assert.Equal("runtime_entry_not_admitted", unlisted.Message);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static void CheckRuntimeLaunchVersion()
    {
        // 9007199254740991 is 2^53 − 1 and is accepted in any part, while 2^53 and a 20-digit part
        // are refused.
        Assert.True(RuntimeLaunchVersion("9007199254740991.0.9007199254740991"));
        Assert.False(RuntimeLaunchVersion("1.9007199254740992.0"));
        Assert.False(RuntimeLaunchVersion("1.2.99999999999999999999"));
        // The shape rule comes first.
        Assert.False(RuntimeLaunchVersion("1.02.3"));
    }
}
