internal static partial class RaldaniaWindowsBrokerNative {
    private sealed partial class PrivateMultiplexer : System.IDisposable {
        /// <summary>
        /// Only the first call gets past the exchange. The reader thread then gets up to 250 ms to
        /// finish, and is not joined when Dispose runs on the reader itself.
        /// </summary>
        public void Dispose() { if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return; FailChannel(); if (!object.ReferenceEquals(System.Threading.Thread.CurrentThread, _reader)) _reader.Join(250); }
        /// <summary>
        /// Runs only once, under the lock: each pending request is marked failed, its response is
        /// cleared and Completed is set so waiters wake. The pipe is disposed afterwards, outside
        /// the lock, and its errors are ignored.
        /// </summary>
        private void FailChannel() { System.Collections.Generic.List<PendingResponse> pending = null; lock (_stateLock) { if (_failed) return; _failed = true; pending = new System.Collections.Generic.List<PendingResponse>(_pending.Values); for (int i = 0; i < pending.Count; i++) { pending[i].Failed = true; RaldaniaWindowsBrokerNative.Clear(pending[i].Response); pending[i].Response = null; pending[i].Completed.Set(); } } try { _pipe.Dispose(); } catch {} }
    }
}
