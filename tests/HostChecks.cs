/*
 * Tests the host side of the broker: the tab-separated configuration line, the refusal of phase
 * requests and records that break instance, tag, generation or stage order, and the
 * PrivateMultiplexer that carries several exchanges over one stream. The multiplexer checks pair
 * two in-memory LoopbackStream ends: the code under test holds one end, and a background peer from
 * StartPeer holds the other, reading request frames and answering with PeerReply. Frames as built
 * here are an 8-byte exchange id, a kind byte and an ASCII body; kind 0 ends an exchange and kind
 * 1 is progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

internal static partial class RaldaniaWindowsBrokerNative
{
    private const string HostBinding = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string HostInstance = "fedcba9876543210fedcba9876543210";
    /// <summary>
    /// The tuple shared by the request and record checks is the binding hash, a GUID, 1, 5 (the
    /// generation the checks below vary), the word recall, the broker instance and 900.
    /// </summary>
    private const string PhaseTuple = HostBinding + "\t6f9619ff-8b86-d011-b42d-00c04fc964ff\t1\t5\trecall\t" + HostInstance + "\t900";

    private static void CheckHostConfigurationLine()
    {
        string leaf = "0123456789abcdef0123456789abcdef0123456789abcdef";
        string[] fields = { ConfigTag, "raldania-memory-v1-" + leaf, "raldania-memory-private-v1-" + leaf,
            HostBinding, HostInstance, HostBinding, "2500", "END" };
        // The valid line has exactly eight fields ending in END; the assertions read back the
        // private leaf from field 2, the instance from field 4 and the timeout of 2500 from field
        // 6.
        HostConfiguration configuration = ParseHostConfiguration(string.Join("\t", fields));
        Assert.Equal("raldania-memory-private-v1-" + leaf, configuration.PrivatePipeLeaf);
        Assert.Equal(HostInstance, configuration.BrokerInstance);
        Assert.Equal(2500, configuration.TimeoutMilliseconds);
        // The public and private leaves may not be swapped, hashes are lower-case only, the
        // timeout stays within 50..60000, and the line ends in END after exactly eight fields.
        foreach (KeyValuePair<int, string> bad in new Dictionary<int, string> {
            { 1, fields[2] }, { 3, HostBinding.ToUpperInvariant() }, { 6, "49" }, { 7, "END\tEND" } })
        {
            // A fresh clone per case makes each bad value the only change from the valid line, so
            // each refusal can be pinned on that one field.
            string[] changed = (string[])fields.Clone();
            changed[bad.Key] = bad.Value;
            NativeFailure e = Assert.Throws<NativeFailure>(() => ParseHostConfiguration(string.Join("\t", changed)));
            Assert.Equal(64, e.ExitCode);
        }
    }

    private static void CheckPhaseRequestRefusedBeforeAdmission()
    {
        // Read refuses a request for another broker instance, without the V2 tag or of another
        // generation before its clock (tick64, Windows only) is read.
        HostConfiguration configuration = new HostConfiguration { BrokerInstance = HostInstance };
        // Generation 4 against the tuple's 5 is what refuses the third header, which is otherwise
        // valid. The first header differs only in broker instance and the second only in its V1
        // tag.
        RuntimeProfileChild.Generation = "4";
        foreach (string header in new[] {
            "RALDANIA_REQUEST_V2\t" + PhaseTuple.Replace(HostInstance, "00112233445566778899aabbccddeeff"),
            "RALDANIA_REQUEST_V1\t" + PhaseTuple,
            "RALDANIA_REQUEST_V2\t" + PhaseTuple })
        {
            NativeFailure e = Assert.Throws<NativeFailure>(
                () => PhaseEnvelope.Read(Encoding.ASCII.GetBytes(header + "\n{}"), configuration));
            Assert.Equal(70, e.ExitCode);
        }
        // Reset so the shared static generation does not carry into later checks in the same
        // process.
        RuntimeProfileChild.Generation = null;
    }

    private static void CheckPhaseRecordsFollowStageOrder()
    {
        // This is a full run: sequences 1 to 4 step through received, admitted, started and
        // terminal. Started raises the first counter to 1, and the terminal record raises the
        // second to 1 and sets the terminal flag.
        PhaseEnvelope phase = new PhaseEnvelope { Tuple = PhaseTuple };
        phase.Accept(PhaseRecord(PhaseTuple, 1, "received", "none", 0, 0, false));
        phase.Accept(PhaseRecord(PhaseTuple, 2, "admitted", "none", 0, 0, false));
        phase.Accept(PhaseRecord(PhaseTuple, 3, "started", "none", 1, 0, false));
        phase.Accept(PhaseRecord(PhaseTuple, 4, "terminal", "none", 1, 1, true));
        // A queue refusal may end an envelope straight after received, carrying a reason and the
        // terminal flag.
        PhaseEnvelope queued = new PhaseEnvelope { Tuple = PhaseTuple };
        queued.Accept(PhaseRecord(PhaseTuple, 1, "received", "none", 0, 0, false));
        queued.Accept(PhaseRecord(PhaseTuple, 2, "refused_queue", "broker_deadline_refused", 0, 0, true));
        // This envelope is left after admitted so that the last two refused cases test what may
        // follow admission.
        PhaseEnvelope started = new PhaseEnvelope { Tuple = PhaseTuple };
        started.Accept(PhaseRecord(PhaseTuple, 1, "received", "none", 0, 0, false));
        started.Accept(PhaseRecord(PhaseTuple, 2, "admitted", "none", 0, 0, false));
        // Refused: a record after the terminal one, admitted before received, a record of another
        // generation, a started record that raises no counter, and a queue refusal after admission.
        foreach (Action refused in new Action[] {
            () => phase.Accept(PhaseRecord(PhaseTuple, 5, "started", "none", 2, 1, false)),
            () => new PhaseEnvelope { Tuple = PhaseTuple }.Accept(PhaseRecord(PhaseTuple, 1, "admitted", "none", 0, 0, false)),
            () => new PhaseEnvelope { Tuple = PhaseTuple }.Accept(PhaseRecord(PhaseTuple.Replace("\t5\t", "\t6\t"), 1, "received", "none", 0, 0, false)),
            () => started.Accept(PhaseRecord(PhaseTuple, 3, "started", "none", 0, 0, false)),
            () => started.Accept(PhaseRecord(PhaseTuple, 3, "refused_queue", "broker_deadline_refused", 0, 0, true)) })
        {
            // Every out-of-order record is expected to fail with exit code 70, the same code as
            // the request refusals above.
            NativeFailure e = Assert.Throws<NativeFailure>(refused);
            Assert.Equal(70, e.ExitCode);
        }
    }

    private static void CheckPrivateExchangeRelaysProgressThenFinal()
    {
        LoopbackStream[] ends = LoopbackStream.Pair();
        byte[] request = null;
        // The peer keeps the raw request so its kind byte and body can be checked after the
        // exchange. It then sends two progress frames and one final frame under the request's id.
        Thread peer = StartPeer(delegate
        {
            request = ReadFrame(ends[1], DeadlineAfter(5000));
            PeerReply(ends[1], request, 1, "first");
            PeerReply(ends[1], request, 1, "second");
            PeerReply(ends[1], request, 0, "done");
        });
        List<string> progress = new List<string>();
        using (PrivateMultiplexer transport = new PrivateMultiplexer(ends[0]))
        {
            // The callback tags each progress body with the id of the thread running it; the later
            // assertion compares that id with the caller's.
            byte[] response = transport.Exchange(Encoding.ASCII.GetBytes("ask"), DeadlineAfter(5000),
                delegate(byte[] body) { progress.Add(Encoding.ASCII.GetString(body) + "@" + Thread.CurrentThread.ManagedThreadId); });
            Assert.Equal("done", Encoding.ASCII.GetString(response));
        }
        peer.Join(5000);
        string caller = "@" + Thread.CurrentThread.ManagedThreadId;
        // Both progress bodies arrived in order on the calling thread, and the final body was
        // returned rather than passed to the callback.
        Assert.Equal(new[] { "first" + caller, "second" + caller }, progress);
        // Byte 8 of the outgoing request is kind 0, and the body starts at byte 9, after the
        // 8-byte id.
        Assert.Equal(0, request[8]);
        Assert.Equal("ask", Encoding.ASCII.GetString(request, 9, request.Length - 9));
    }

    private static void CheckPrivateExchangesAnsweredOutOfOrder()
    {
        LoopbackStream[] ends = LoopbackStream.Pair();
        // The peer reads both requests before answering and replies to the second arrival first.
        // Whichever of one and two arrives first, each caller must still get the answer built from
        // its own body, so replies are matched by id and not by order.
        Thread peer = StartPeer(delegate
        {
            byte[] earlier = ReadFrame(ends[1], DeadlineAfter(5000));
            byte[] later = ReadFrame(ends[1], DeadlineAfter(5000));
            PeerReply(ends[1], later, 0, "re:" + Encoding.ASCII.GetString(later, 9, later.Length - 9));
            PeerReply(ends[1], earlier, 0, "re:" + Encoding.ASCII.GetString(earlier, 9, earlier.Length - 9));
        });
        using (PrivateMultiplexer transport = new PrivateMultiplexer(ends[0]))
        {
            string one = null;
            // A second thread runs its own exchange on the same multiplexer while the calling
            // thread runs another.
            Thread other = StartPeer(delegate
            {
                one = Encoding.ASCII.GetString(transport.Exchange(Encoding.ASCII.GetBytes("one"), DeadlineAfter(5000), null));
            });
            string two = Encoding.ASCII.GetString(transport.Exchange(Encoding.ASCII.GetBytes("two"), DeadlineAfter(5000), null));
            other.Join(5000);
            Assert.Equal("re:one", one);
            Assert.Equal("re:two", two);
        }
        peer.Join(5000);
    }

    private static void CheckPrivateChannelFailuresEndExchanges()
    {
        // EOF mid-exchange, an unknown id and a bad kind fail the whole channel.
        foreach (Action<Stream, byte[]> broken in new Action<Stream, byte[]>[] {
            delegate(Stream s, byte[] r) { PeerReply(s, r, 1, "partial"); s.Dispose(); },
            delegate(Stream s, byte[] r) { r[0] ^= 1; PeerReply(s, r, 0, "stray"); },
            delegate(Stream s, byte[] r) { PeerReply(s, r, 2, "odd"); } })
        {
            // The cases are a progress frame followed by the peer closing its end, a final frame
            // whose first id byte is flipped so it matches no exchange, and a frame of kind 2.
            // Each must throw exit code 67 and leave IsHealthy false.
            using (PrivateMultiplexer transport = FailedExchange(broken, delegate { }, 5000))
                Assert.False(transport.IsHealthy);
        }
        // Progress nobody asked for and a missed deadline end only their own exchange.
        using (PrivateMultiplexer transport = FailedExchange(delegate(Stream s, byte[] r) { PeerReply(s, r, 1, "p"); }, null, 5000))
            Assert.True(transport.IsHealthy);
        // The peer reads the request and never answers, so the 100 ms deadline expires: the
        // exchange fails with 67 while the channel stays healthy.
        using (PrivateMultiplexer transport = FailedExchange(delegate { }, null, 100))
            Assert.True(transport.IsHealthy);
    }

    private static void CheckPrivateLateAnswerDoesNotFailChannel()
    {
        LoopbackStream[] ends = LoopbackStream.Pair();
        // This is signalled only after the first exchange has timed out, so the peer's reply to it
        // is sure to arrive late.
        ManualResetEvent expired = new ManualResetEvent(false);
        Thread peer = StartPeer(delegate
        {
            byte[] late = ReadFrame(ends[1], DeadlineAfter(5000));
            expired.WaitOne(5000);
            PeerReply(ends[1], late, 0, "late");
            byte[] next = ReadFrame(ends[1], DeadlineAfter(5000));
            PeerReply(ends[1], next, 0, "next");
        });
        using (PrivateMultiplexer transport = new PrivateMultiplexer(ends[0]))
        {
            NativeFailure e = Assert.Throws<NativeFailure>(
                () => transport.Exchange(Encoding.ASCII.GetBytes("slow"), DeadlineAfter(100), null));
            // A missed deadline throws exit code 67, the same code as a failed channel.
            Assert.Equal(67, e.ExitCode);
            expired.Set();
            // The late answer to the abandoned id reaches the stream before this exchange's reply.
            // The second exchange must still succeed, whereas the unknown, bit-flipped id in
            // CheckPrivateChannelFailuresEndExchanges fails the channel.
            Assert.Equal("next", Encoding.ASCII.GetString(
                transport.Exchange(Encoding.ASCII.GetBytes("again"), DeadlineAfter(5000), null)));
        }
        peer.Join(5000);
    }

    /// <summary>
    /// The record header is the tag, the tuple, 7, the sequence, the stage, the reason, the two
    /// counters, none and the terminal flag, then a newline and a {} body. For example, sequence 4
    /// as terminal with counters 1 and 1 ends in 4, terminal, none, 1, 1, none, 1.
    /// </summary>
    private static byte[] PhaseRecord(string tuple, int sequence, string stage, string reason,
        int account, int memory, bool terminal)
    {
        return Encoding.ASCII.GetBytes("RALDANIA_PHASE_V2\t" + tuple + "\t7\t" + sequence + "\t" + stage +
            "\t" + reason + "\t" + account + "\t" + memory + "\tnone\t" + (terminal ? "1" : "0") + "\n{}");
    }

    /// <summary>
    /// Runs one exchange against a peer that reads the request frame and then applies the given
    /// action to it. It asserts that the exchange fails with exit code 67 and returns the
    /// multiplexer undisposed, so the caller can read IsHealthy and must dispose it.
    /// </summary>
    private static PrivateMultiplexer FailedExchange(Action<Stream, byte[]> peer, Action<byte[]> progress,
        int timeoutMilliseconds)
    {
        LoopbackStream[] ends = LoopbackStream.Pair();
        StartPeer(delegate { peer(ends[1], ReadFrame(ends[1], DeadlineAfter(5000))); });
        PrivateMultiplexer transport = new PrivateMultiplexer(ends[0]);
        NativeFailure e = Assert.Throws<NativeFailure>(
            () => transport.Exchange(Encoding.ASCII.GetBytes("ask"), DeadlineAfter(timeoutMilliseconds), progress));
        Assert.Equal(67, e.ExitCode);
        return transport;
    }

    private static Thread StartPeer(ThreadStart work)
    {
        // A failure here shows in the caller's assertions; unhandled it would end the test host.
        Thread thread = new Thread(delegate()
        {
            try { work(); }
            catch { }
        }) { IsBackground = true };
        // IsBackground is set so a peer still blocked in a read cannot keep the process alive
        // after the checks end.
        thread.Start();
        return thread;
    }

    // Answers a request frame under the request's own id.
    private static void PeerReply(Stream stream, byte[] request, byte kind, string body)
    {
        // For a 4-byte body the frame is 13 bytes: the request's 8 id bytes, the kind at index 8
        // and the body from index 9. body.Length equals the byte count only because the body is
        // ASCII.
        byte[] frame = new byte[9 + body.Length];
        Buffer.BlockCopy(request, 0, frame, 0, 8);
        frame[8] = kind;
        Encoding.ASCII.GetBytes(body, 0, body.Length, frame, 9);
        WriteFrame(stream, frame, DeadlineAfter(5000));
    }

    // One end of an in-memory duplex pipe; disposing either end is EOF for both.
    private sealed class LoopbackStream : Stream
    {
        /// <summary>
        /// Bytes written by the other end wait here; this queue is also this end's lock and wait
        /// object.
        /// </summary>
        private readonly Queue<byte> _inbound = new Queue<byte>();
        private LoopbackStream _peer;
        private bool _closed;

        /// <summary>
        /// Cross-links the two ends so each writes into the other's queue.
        /// </summary>
        internal static LoopbackStream[] Pair()
        {
            LoopbackStream first = new LoopbackStream(), second = new LoopbackStream();
            first._peer = second;
            second._peer = first;
            return new[] { first, second };
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_inbound)
            {
                while (_inbound.Count == 0 && !_closed) Monitor.Wait(_inbound);
                // This point is reached with data queued or after close. It takes whatever is
                // queued, up to count, so a frame may arrive in pieces; a closed end drains what
                // is left and returns 0 only when empty, which callers see as end of stream.
                int read = 0;
                while (read < count && _inbound.Count > 0) buffer[offset + read++] = _inbound.Dequeue();
                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_peer._inbound)
            {
                // Writing to a closed peer throws, which is how a peer that closed mid-exchange
                // shows up on the writer's side.
                if (_peer._closed) throw new IOException("loopback_closed");
                for (int i = 0; i < count; i++) _peer._inbound.Enqueue(buffer[offset + i]);
                // Wakes any reader blocked in Read on the peer end.
                Monitor.PulseAll(_peer._inbound);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both ends are marked closed and woken, so a reader blocked on either side returns.
            foreach (LoopbackStream end in new[] { this, _peer })
            {
                lock (end._inbound)
                {
                    end._closed = true;
                    Monitor.PulseAll(end._inbound);
                }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override void Flush() { }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
