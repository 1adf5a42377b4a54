/*
 * Tests endpoint line parsing; each line is split on tabs, with the tag at index 0. A client line
 * has twelve fields: the nine shared fields from TestEndpointFields sit between the tag and the
 * timeout and END. A termination line instead continues after field 9 with the installation root
 * hash, parent pid, parent creation time and parent image hash, then timeout and END, sixteen
 * fields in all. Every refused variant changes one field or the count and must fail with exit code
 * 64.
 */
using Xunit;

internal static partial class RaldaniaWindowsBrokerNative
{
    private const string TestBinding = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    private static string TestEndpointFields()
    {
        // Fields 1 to 9 are: pipe leaf, server pid, creation time, three 64-character hex hashes,
        // session, binding, and a 32-character hex instance. The leaf is built from the binding's
        // first 48 characters.
        return "raldania-memory-v1-" + TestBinding.Substring(0, 48) + "\t4242\t133000000000000000\t"
            + new string('a', 64) + "\t" + new string('b', 64) + "\t" + new string('c', 64) + "\t1\t"
            + TestBinding + "\t" + new string('d', 32);
    }

    private static string TestReplaceField(string line, int index, string value)
    {
        // Index 0 is the tag, so field indexes match the parser's positions.
        string[] fields = line.Split('\t');
        fields[index] = value;
        return string.Join("\t", fields);
    }

    private static void CheckClientEndpointLine()
    {
        string valid = EndpointTag + "\t" + TestEndpointFields() + "\t5000\tEND";
        ClientEndpoint endpoint = ParseClientEndpoint(valid);
        Assert.Equal(4242, endpoint.ServerProcessId);
        Assert.Equal(133000000000000000UL, endpoint.ServerCreationFileTime);
        Assert.Equal(1u, endpoint.SessionId);
        Assert.Equal(TestBinding, endpoint.BrokerBinding);
        Assert.Equal(5000, endpoint.TimeoutMilliseconds);

        // Besides the labelled cases, a leaf with the private prefix is refused. So are timeouts
        // one below the minimum and one above the maximum.
        string[] refused =
        {
            valid + "\tEND",                                              // field count
            TestReplaceField(valid, 3, ""),                               // empty field
            TestReplaceField(valid, 0, TerminationEndpointTag),           // tag
            TestReplaceField(valid, 1, "raldania-memory-private-v1-" + TestBinding.Substring(0, 48)),
            TestReplaceField(valid, 4, new string('A', 64)),              // upper-case hex
            TestReplaceField(valid, 9, new string('d', 31)),              // hex length
            TestReplaceField(valid, 2, "0"),                              // pid below 1
            TestReplaceField(valid, 2, "+4242"),                          // digits only
            TestReplaceField(valid, 3, "0"),                              // zero creation time
            TestReplaceField(valid, 7, "-1"),                             // session
            TestReplaceField(valid, 10, (MinimumTimeoutMilliseconds - 1).ToString()),
            TestReplaceField(valid, 10, (MaximumTimeoutMilliseconds + 1).ToString()),
            TestReplaceField(valid, 11, "end"),                           // terminator
        };
        foreach (string line in refused)
        {
            var e = Assert.Throws<NativeFailure>(() => ParseClientEndpoint(line));
            Assert.Equal(64, e.ExitCode);
        }
    }

    private static void CheckTerminationEndpointLine()
    {
        string valid = TerminationEndpointTag + "\t" + TestEndpointFields() + "\t" + new string('e', 64)
            + "\t4141\t132000000000000000\t" + new string('f', 64) + "\t5000\tEND";
        TerminationEndpoint endpoint = ParseTerminationEndpoint(valid);
        Assert.Equal(4242, endpoint.Server.ServerProcessId);
        Assert.Equal(new string('e', 64), endpoint.InstallationRootHash);
        Assert.Equal(4141, endpoint.ParentProcess.ProcessId);
        Assert.Equal(132000000000000000UL, endpoint.ParentProcess.CreationFileTime);
        Assert.Equal(new string('f', 64), endpoint.ParentProcess.ImagePathHash);
        Assert.Equal(5000, endpoint.TimeoutMilliseconds);

        // Replacing the binding's first character breaks its link to the leaf. A parent pid equal
        // to the server pid 4242 is refused.
        string[] refused =
        {
            TestReplaceField(valid, 0, EndpointTag),                      // tag
            TestReplaceField(valid, 8, "f" + TestBinding.Substring(1)),   // leaf bound to binding
            TestReplaceField(valid, 10, new string('e', 63)),             // installation root hash
            TestReplaceField(valid, 11, "4242"),                          // parent is the server
            TestReplaceField(valid, 11, "0"),                             // parent pid below 1
            TestReplaceField(valid, 12, "0"),                             // parent creation time
            TestReplaceField(valid, 13, new string('F', 64)),             // parent image hash
            TestReplaceField(valid, 15, "end"),                           // terminator
            valid.Substring(0, valid.LastIndexOf('\t')),                  // field count
        };
        foreach (string line in refused)
        {
            var e = Assert.Throws<NativeFailure>(() => ParseTerminationEndpoint(line));
            Assert.Equal(64, e.ExitCode);
        }
    }
}
