/*
 * Tests the program's command-line entry from outside. One check passes malformed argument lists
 * straight to Main. One compares BuildIdentityLine's tab-joined output with a hand-built line. One
 * starts the built executable as a child process and feeds malformed probe lines to its standard
 * input. Every refusal in this file is expected as exit code 64, and RunProgram needs the
 * executable already built under the Debug net48 output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

internal static partial class RaldaniaWindowsBrokerNative
{
    private static void CheckCommandLineRefusals()
    {
        // Each entry is a whole argument vector: no arguments, an unknown verb, admit-runtime with
        // a non-numeric, zero or signed value, identity with too few or too many values, and
        // unaccepted or extra words after the other verbs.
        string[][] refused =
        {
            new string[0],
            new[] { "unknown" },
            new[] { "admit-runtime", "abc" },
            new[] { "admit-runtime", "0" },
            new[] { "admit-runtime", "+12" },
            new[] { "identity" },
            new[] { "identity", "12", "13" },
            new[] { "account-state", "12", "shared" },
            new[] { "account-state", "12", "native", "unmanaged" },
            new[] { "account-worker", "12", "native", "managed" },
            new[] { "assert-fixed-root-absent", "extra" },
            new[] { "connect", "v3" },
            new[] { "terminate", "now" },
        };
        foreach (string[] args in refused)
        {
            Assert.Equal(64, Main(args));
        }
    }

    private static void CheckIdentityLine()
    {
        TokenIdentity identity = new TokenIdentity { UserSidHash = new string('b', 64),
            AuthenticationIdHash = new string('c', 64), SessionId = 3 };
        ProcessProof host = new ProcessProof { ProcessId = 40, CreationFileTime = 7,
            ImagePathHash = new string('a', 64), Identity = identity };
        ProcessProof parent = new ProcessProof { ProcessId = 39, CreationFileTime = 6,
            ImagePathHash = new string('d', 64) };
        // Expected field order is the tag, host id 40, creation time 7, image hash of a's, user
        // hash of b's, authentication hash of c's, session 3, then parent id 39, parent time 6,
        // parent image hash of d's, and the word bootstrap.
        Assert.Equal(string.Join("\t", "RALDANIA_NATIVE_IDENTITY_V2", "40", "7", new string('a', 64),
            new string('b', 64), new string('c', 64), "3", "39", "6", new string('d', 64), "bootstrap"),
            BuildIdentityLine(host, parent));
    }

    /// <summary>
    /// The probe is read from the program's own standard input, so the built program runs as a
    /// child; every malformed probe is refused before the first Windows call.
    /// </summary>
    private static void CheckFixedRootProbeRefusals()
    {
        // The valid line has five tab-separated fields: the tag, two 64-character lower-case
        // hashes, 1000 and END. Each later case departs from it once, for example with a trailing
        // extra END, 60001 where 1000 stood, or an upper-case or 63-character hash.
        string valid = FixedRootAbsenceTag + "\t" + new string('e', 64) + "\t" + new string('f', 64) + "\t1000\tEND";
        string[] refused =
        {
            "",
            valid + "\tEND",
            TestReplaceField(valid, 0, EndpointTag),
            TestReplaceField(valid, 1, new string('E', 64)),
            TestReplaceField(valid, 2, new string('f', 63)),
            TestReplaceField(valid, 3, "60001"),
            TestReplaceField(valid, 4, "end"),
            valid.Replace('\t', '\u0001'),
        };
        foreach (string line in refused)
        {
            Assert.Equal(64, RunProgram("assert-fixed-root-absent", line));
        }
    }

    private static int RunProgram(string arguments, string input)
    {
        string program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../bin/Debug/net48/raldania_windows_broker_native.exe"));
        bool mono = Type.GetType("Mono.Runtime") != null;
        ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : program,
            (mono ? "\"" + program + "\" " : "") + arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using (Process process = Process.Start(start))
        {
            // Closing standard input after the one newline-terminated line gives the child end of
            // input. Standard output is read to its end before WaitForExit so a full pipe cannot
            // stall the child, and that output must be empty.
            process.StandardInput.Write(input + "\n");
            process.StandardInput.Close();
            Assert.Equal("", process.StandardOutput.ReadToEnd());
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
