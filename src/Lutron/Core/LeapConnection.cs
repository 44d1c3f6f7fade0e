using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Lutron.Core
{
    /// <summary>
    /// A full-duplex, newline-terminated JSON message pipe over a byte stream (LEAP,
    /// Lutron's Integration Protocol).
    ///
    /// One TCP connection carries both sides of the conversation: requests this side
    /// makes and the response or exception that comes back on the same ClientTag, and
    /// the unsolicited traffic of a subscription — each with a Header but no ClientTag.
    ///
    /// Every message goes to MessageReceived; a tagged one is then also handed to
    /// whoever is waiting on the tag. One reader task owns the stream, so a thrown
    /// receive handler cannot stop the connection.
    ///
    /// Writes take a lock because RequestAsync and SendAsync may be called from any
    /// thread while the reader task owns the read side.
    /// </summary>
    public sealed class LeapConnection : IDisposable
    {
        /// <summary>
        /// Upper bound on one unterminated line. A longer line is thrown away instead of letting
        /// the buffer grow without limit.
        /// </summary>
        private const int MaxBuffer = 256 * 1024;

        private readonly Stream _stream;
        private readonly Action<string> _trace;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly object _lock = new object();
        /// <summary>
        /// Tags are compared ordinally, so a reply matches only when its ClientTag is byte-for-byte
        /// the tag that was sent.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<LeapMessage>> _pending =
            new Dictionary<string, TaskCompletionSource<LeapMessage>>(StringComparer.Ordinal);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// _tagSeq is only changed through Interlocked. _closed is 0 while open and is set to 1
        /// exactly once, by Close.
        /// </summary>
        private int _tagSeq;
        private int _closed;

        public LeapConnection(Stream stream, Action<string> trace = null)
        {
            _stream = stream;
            _trace = trace;
        }

        /// <summary>Every received message.</summary>
        public event Action<LeapMessage> MessageReceived;
        /// <summary>Fires once when the connection ends, with the reason.</summary>
        public event Action<string> Closed;

        public bool IsOpen => Volatile.Read(ref _closed) == 0;

        /// <summary>
        /// Begin reading in the background. Handlers must already be attached.
        /// </summary>
        public void Start()
        {
            // The reader runs on the thread pool so Start returns at once. However the read loop
            // ends, it finishes by calling Close.
            Task.Run(ReadLoopAsync);
        }

        /// <summary>
        /// Send a request and wait for the response that carries its ClientTag.
        ///
        /// communiqueType is an HTTP-style verb ("ReadRequest", "CreateRequest",
        /// "UpdateRequest", "DeleteRequest"); url is the controller path.
        /// </summary>
        public async Task<LeapMessage> RequestAsync(string communiqueType, string url, object body, TimeSpan timeout)
        {
            if (!IsOpen) throw new LeapException("disconnected");

            // Produces "zdh1", "zdh2" and so on, unique for the life of this connection.
            string tag = "zdh" + Interlocked.Increment(ref _tagSeq).ToString(CultureInfo.InvariantCulture);
            // Continuations run asynchronously so that completing this from HandleLine never runs
            // the caller's code on the reader task, which would stall all further reads.
            var tcs = new TaskCompletionSource<LeapMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                // The tag is registered before the request is sent, so a very fast reply still
                // finds its waiter and is not dropped.
                _pending[tag] = tcs;
            }
            try
            {
                await SendAsync(Build(communiqueType, url, tag, body)).ConfigureAwait(false);
                // A timeout only stops the wait. The finally block then removes the tag, so a late
                // reply goes to MessageReceived alone.
                if (await Task.WhenAny(tcs.Task, Task.Delay(timeout)).ConfigureAwait(false) != tcs.Task)
                    throw new LeapException("timeout: " + url);
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // Runs on every outcome. HandleLine or Close may already have removed the tag, and
                // removing a missing key does nothing.
                lock (_lock) _pending.Remove(tag);
            }
        }

        public async Task SendAsync(object message)
        {
            string json = MiniJson.Serialize(message);
            _trace?.Invoke("TX " + json);
            // CRLF-terminated. The reader splits on '\n' and trims the trailing '\r'.
            byte[] data = Encoding.UTF8.GetBytes(json + "\r\n");
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _stream.WriteAsync(data, 0, data.Length, _cts.Token).ConfigureAwait(false);
                await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any write failure closes the whole connection, so other pending requests fail
                // with "disconnected" instead of waiting out their timeouts.
                Close("write failed: " + e.Message);
                throw new LeapException("write failed: " + e.Message, e);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public static Dictionary<string, object> Build(string communiqueType, string url, string tag, object body)
        {
            var header = new Dictionary<string, object> { ["Url"] = url };
            // Without a tag the message carries no ClientTag, so no reply to it can be matched to
            // a waiter.
            if (tag != null) header["ClientTag"] = tag;
            var msg = new Dictionary<string, object> { ["CommuniqueType"] = communiqueType, ["Header"] = header };
            if (body != null) msg["Body"] = body;
            return msg;
        }

        // --- Reader --------------------------------------------------------

        private async Task ReadLoopAsync()
        {
            var buffer = new byte[8 * 1024];
            var line = new List<byte>(1024);
            string reason = "closed by processor";
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    int n = await _stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token).ConfigureAwait(false);
                    // A zero-byte read means the peer has closed its side.
                    if (n <= 0) break; // orderly shutdown
                    for (int i = 0; i < n; i++)
                    {
                        byte b = buffer[i];
                        if (b == '\n')
                        {
                            // Only whole lines are decoded, so a multi-byte UTF-8 character split
                            // across two reads is never cut in half.
                            HandleLine(Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r'));
                            line.Clear();
                        }
                        else
                        {
                            line.Add(b);
                            if (line.Count > MaxBuffer)
                            {
                                _trace?.Invoke("RX buffer overflow, discarding");
                                // The bytes gathered so far are discarded and collection carries
                                // on. The remainder of the oversized line, up to the next '\n', is
                                // then handled as a line of its own.
                                line.Clear();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The cancellation caused by Close surfaces here as an exception, and it is
                // reported simply as "closed".
                reason = _cts.IsCancellationRequested ? "closed" : e.Message;
            }
            Close(reason);
        }

        private void HandleLine(string text)
        {
            if (text.Length == 0) return;
            _trace?.Invoke("RX " + text);
            LeapMessage msg = LeapMessage.Parse(text);
            if (msg == null)
            {
                _trace?.Invoke("invalid JSON ignored");
                return;
            }

            // MessageReceived sees each message before any waiter does. Handler exceptions are
            // swallowed so the read loop and tag matching keep going.
            try { MessageReceived?.Invoke(msg); }
            catch (Exception e) { _trace?.Invoke("message handler failed: " + e.Message); }

            string tag = msg.ClientTag;
            if (tag == null) return;
            TaskCompletionSource<LeapMessage> tcs;
            lock (_lock)
            {
                // Tags that are not pending, such as another client's or one that already timed
                // out, are left to MessageReceived alone.
                if (!_pending.TryGetValue(tag, out tcs)) return;
                _pending.Remove(tag);
            }
            tcs.TrySetResult(msg);
        }

        public void Close(string reason)
        {
            // Only the first caller gets past this, so cleanup and Closed happen once even under
            // concurrent calls.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { _cts.Cancel(); } catch { }
            // Disposing the stream also breaks a read that is still blocked.
            try { _stream.Dispose(); } catch { }
            List<TaskCompletionSource<LeapMessage>> abandoned;
            lock (_lock)
            {
                // The waiters are copied under the lock and failed outside it, so their
                // continuations never run while the lock is held.
                abandoned = new List<TaskCompletionSource<LeapMessage>>(_pending.Values);
                _pending.Clear();
            }
            foreach (TaskCompletionSource<LeapMessage> t in abandoned)
                t.TrySetException(new LeapException("disconnected"));
            try { Closed?.Invoke(reason); } catch { }
        }

        public void Dispose()
        {
            Close("disposed");
        }
    }
}
