using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative
{
    /// <summary>
    /// Carries many public exchanges over the one private pipe. A private frame is an 8-byte
    /// request id, one kind byte (0 final, 1 progress) and the body.
    /// </summary>
    private sealed partial class PrivateMultiplexer : IDisposable
    {
        private const int HeaderBytes = 9;
        private readonly object _stateLock = new object();
        private readonly object _writeLock = new object();
        private readonly Dictionary<ulong, PendingResponse> _pending = new Dictionary<ulong, PendingResponse>();
        private readonly Stream _pipe;
        private readonly Thread _reader;
        private long _nextId;
        private int _disposed;
        private bool _failed;

        private sealed class PendingResponse
        {
            internal readonly AutoResetEvent Completed = new AutoResetEvent(false);
            internal readonly Queue<byte[]> Progress = new Queue<byte[]>();
            internal byte[] Response;
            internal bool Failed;
            // Set once the caller gave up: later frames of this id are dropped, not treated as
            // unknown, until its final frame retires the id.
            internal bool Abandoned;
        }

        internal PrivateMultiplexer(Stream stream)
        {
            _pipe = stream;
            _reader = new Thread(ReadFrames) { IsBackground = true };
            _reader.Start();
        }

        internal bool IsHealthy
        {
            get { lock (_stateLock) return !_failed && Volatile.Read(ref _disposed) == 0; }
        }

        internal byte[] Exchange(byte[] request, long deadline, Action<byte[]> progress)
        {
            if (request == null || request.Length > MaximumFrameBytes - HeaderBytes) throw new NativeFailure(67);
            ulong id = unchecked((ulong)Interlocked.Increment(ref _nextId));
            PendingResponse pending = new PendingResponse();
            lock (_stateLock)
            {
                if (_failed) throw new NativeFailure(67);
                _pending.Add(id, pending);
            }
            byte[] frame = new byte[request.Length + HeaderBytes];
            bool sent = false, finished = false;
            try
            {
                Buffer.BlockCopy(BitConverter.GetBytes(id), 0, frame, 0, 8);
                Buffer.BlockCopy(request, 0, frame, HeaderBytes, request.Length);
                if (!Monitor.TryEnter(_writeLock, RemainingMilliseconds(deadline, 67))) throw new NativeFailure(67);
                try
                {
                    // The channel's own write limit, not the exchange's: a request arriving with
                    // little time left must not cut the shared pipe mid-frame.
                    WriteFrame(_pipe, frame, DeadlineAfter(StartupHandshakeTimeoutMilliseconds));
                    sent = true;
                }
                catch
                {
                    // A write cut short leaves the peer mid-frame, so no later frame can be trusted.
                    FailChannel();
                    throw new NativeFailure(67);
                }
                finally { Monitor.Exit(_writeLock); }
                while (true)
                {
                    int remaining = RemainingMilliseconds(deadline, 67);
                    byte[] body = null;
                    lock (_stateLock)
                    {
                        if (pending.Failed) throw new NativeFailure(67);
                        if (pending.Progress.Count > 0)
                        {
                            body = pending.Progress.Dequeue();
                        }
                        else if (pending.Response != null)
                        {
                            // Taken and retired under the lock, so FailChannel cannot wipe a
                            // response already handed to the caller.
                            _pending.Remove(id);
                            finished = true;
                            byte[] response = pending.Response;
                            pending.Response = null;
                            return response;
                        }
                    }
                    if (body == null)
                    {
                        if (!pending.Completed.WaitOne(remaining)) throw new NativeFailure(67);
                        continue;
                    }
                    try
                    {
                        if (progress == null) throw new NativeFailure(67);
                        progress(body);
                    }
                    finally { Clear(body); }
                }
            }
            finally
            {
                Clear(frame);
                if (!finished)
                {
                    lock (_stateLock)
                    {
                        pending.Abandoned = true;
                        while (pending.Progress.Count > 0) Clear(pending.Progress.Dequeue());
                        if (!sent || pending.Response != null || pending.Failed) _pending.Remove(id);
                        Clear(pending.Response);
                        pending.Response = null;
                    }
                }
            }
        }

        private void ReadFrames()
        {
            try
            {
                while (true)
                {
                    // The reader waits for the peer without a deadline; parent loss and disposal
                    // end it by closing the pipe.
                    byte[] frame = ReadFrame(_pipe, long.MaxValue);
                    byte[] body = null;
                    try
                    {
                        if (frame.Length < HeaderBytes || frame[8] > 1) return;
                        ulong id = BitConverter.ToUInt64(frame, 0);
                        body = new byte[frame.Length - HeaderBytes];
                        Buffer.BlockCopy(frame, HeaderBytes, body, 0, body.Length);
                        lock (_stateLock)
                        {
                            PendingResponse pending;
                            // A frame after the final one of its id is as unknown as a never
                            // issued id.
                            if (_failed || !_pending.TryGetValue(id, out pending) || pending.Response != null) return;
                            if (pending.Abandoned)
                            {
                                if (frame[8] == 0) _pending.Remove(id);
                                continue;
                            }
                            if (frame[8] == 0) pending.Response = body;
                            else pending.Progress.Enqueue(body);
                            body = null;
                            pending.Completed.Set();
                        }
                    }
                    finally
                    {
                        Clear(frame);
                        Clear(body);
                    }
                }
            }
            catch
            {
            }
            finally { FailChannel(); }
        }
    }
}
