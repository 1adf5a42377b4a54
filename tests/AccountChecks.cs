/*
 * Exercises the account RPC framing and the signed response line with a fixed key and a nonce of
 * 64 '9' characters. A frame written with sequence 3 must read back with the same type and body
 * and consume the whole stream. Changing the frame, the sequence, the nonce or the key must each
 * fail with exit code 67. A response line must have five tab-separated fields: the tag, then
 * nonce, sequence, base64 body, and lowercase hex HMAC-SHA256 over the text before the final tab.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// A 32-byte key used by every writer and reader in these checks.
    /// </summary>
    private static readonly byte[] TestAccountKey = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
    private static readonly string TestAccountNonce = new string('9', 64);

    /// <summary>
    /// Writes into a fresh stream and returns its bytes; the trailing false matches the flag the
    /// readers pass.
    /// </summary>
    private static byte[] TestAccountFrame(uint sequence, string body)
    {
        MemoryStream stream = new MemoryStream();
        AccountRpcWrite(stream, TestAccountKey, TestAccountNonce, sequence,
            (uint)AccountRpcMessageTypes.StateResponse, Encoding.UTF8.GetBytes(body), false);
        return stream.ToArray();
    }

    private static void CheckAccountSession()
    {
        MemoryStream stream = new MemoryStream(TestAccountFrame(3, "{\"documents\":{}}"));
        uint type;
        byte[] body = AccountRpcRead(stream, TestAccountKey, TestAccountNonce, 3, out type, false);
        Assert.Equal((uint)AccountRpcMessageTypes.StateResponse, type);
        Assert.Equal("{\"documents\":{}}", Encoding.UTF8.GetString(body));
        // Position equal to Length shows the read consumed exactly one frame and left no trailing
        // bytes.
        Assert.Equal(stream.Length, stream.Position);

        string line = AccountResponseLine(TestAccountKey, TestAccountNonce, 1, "RELEASED", "");
        // An empty body leaves the fourth field empty, hence the two tabs after sequence 1.
        Assert.StartsWith("RALDANIA_ACCOUNT_RELEASED_V1\t" + TestAccountNonce + "\t1\t\t", line);
    }

    private static void CheckAccountFrameRefusals()
    {
        byte[] frame = TestAccountFrame(3, "{}");
        byte[] tamperedMac = (byte[])frame.Clone();
        // Flips the low bit of the last byte only, leaving the length unchanged.
        tamperedMac[tamperedMac.Length - 1] ^= 1;
        byte[] truncated = new byte[frame.Length - 1];
        Array.Copy(frame, truncated, truncated.Length);
        byte[] otherKey = (byte[])TestAccountKey.Clone();
        otherKey[0] ^= 1;

        // Each tuple is frame, key, nonce and expected sequence; every tuple differs from the
        // valid read in one respect.
        var refused = new Tuple<byte[], byte[], string, uint>[]
        {
            Tuple.Create(tamperedMac, TestAccountKey, TestAccountNonce, 3u),
            Tuple.Create(truncated, TestAccountKey, TestAccountNonce, 3u),
            Tuple.Create(frame, TestAccountKey, TestAccountNonce, 4u),             // sequence
            Tuple.Create(frame, TestAccountKey, new string('8', 64), 3u),          // nonce
            Tuple.Create(frame, otherKey, TestAccountNonce, 3u),                   // key
        };
        foreach (var item in refused)
        {
            uint type;
            var e = Assert.Throws<NativeFailure>(
                () => AccountRpcRead(new MemoryStream(item.Item1), item.Item2, item.Item3, item.Item4, out type, false));
            Assert.Equal(67, e.ExitCode);
        }
    }

    private static void CheckAccountResponseLineShape()
    {
        string line = AccountResponseLine(TestAccountKey, TestAccountNonce, 0, "STATE", "{\"a\":\"\u00e9\"}");
        // The text before this last tab is exactly what the MAC covers.
        int last = line.LastIndexOf('\t');
        string[] fields = line.Split('\t');
        Assert.Equal(5, fields.Length);
        Assert.Equal("RALDANIA_ACCOUNT_STATE_V1", fields[0]);
        Assert.Equal("0", fields[2]);
        // The body field is base64 of UTF-8, so the non-ASCII "é" survives the round trip.
        Assert.Equal("{\"a\":\"\u00e9\"}", Encoding.UTF8.GetString(Convert.FromBase64String(fields[3])));
        using (HMACSHA256 hmac = new HMACSHA256(TestAccountKey))
        {
            // Lowercase hex without dashes, as the line carries it.
            string mac = BitConverter.ToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(line.Substring(0, last))))
                .Replace("-", "").ToLowerInvariant();
            Assert.Equal(mac, fields[4]);
        }
    }
}
