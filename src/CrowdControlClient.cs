/*
 * Keeps a TCP link to the Crowd Control app on its own background thread. It splits the incoming
 * bytes on zero bytes and turns each piece into a CCRequest in a concurrent queue, which the
 * game's thread drains with TryDequeue. Send writes one JSON response followed by a zero byte.
 * Start launches the thread once. Stop sets the stop event and closes the socket so a blocking
 * read fails, then waits briefly. The reading thread sets and clears _tcp, and Send reads it under
 * _sendLock, the same lock taken when clearing it.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RE3DotNet_CC
{
    /// <summary>
    /// TCP client of the Crowd Control app. Its own thread connects, reconnects every few seconds
    /// while the app is away, and reads zero-terminated JSON requests into a queue that the game's
    /// thread empties; responses go out zero-terminated too.
    /// </summary>
    public sealed class CrowdControlClient
    {
        private const int ReconnectDelayMs = 2000;

        private readonly string _host;
        private readonly int _port;
        private readonly ConcurrentQueue<CCRequest> _requests = new ConcurrentQueue<CCRequest>();
        /// <summary>
        /// Set only by Stop. It ends the reconnect loop and cuts short the wait between connection
        /// attempts.
        /// </summary>
        private readonly ManualResetEventSlim _stopping = new ManualResetEventSlim(false);
        private readonly object _sendLock = new object();
        private TcpClient? _tcp;
        private Thread? _thread;

        public CrowdControlClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "CrowdControlClient" };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping.Set();
            _tcp?.Close();
            // Waits at most one reconnect delay. The thread is a background thread, so if it is
            // still running it won't keep the process alive.
            _thread?.Join(ReconnectDelayMs);
        }

        /// <summary>
        /// Returns false when the queue is empty. In that case request is null despite its non-null
        /// type.
        /// </summary>
        public bool TryDequeue(out CCRequest request) => _requests.TryDequeue(out request!);

        public void Send(CCResponse response)
        {
            // Serialised before taking the lock, so the lock covers only the write.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(response);
            lock (_sendLock)
            {
                try
                {
                    // Null while disconnected, and the response is then dropped without a log. Any
                    // failure during the write is logged below, and that response is lost.
                    var stream = _tcp?.GetStream();
                    if (stream == null)
                        return;
                    stream.Write(bytes);
                    // The trailing zero byte is the same framing ReadRequests expects on the way
                    // in.
                    stream.WriteByte(0);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"CrowdControlClient: Could not send response {response.Id} - {ex.Message}");
                }
            }
        }

        private void Run()
        {
            while (!_stopping.IsSet)
            {
                try
                {
                    // A fresh client is made on each attempt and disposed when the attempt ends,
                    // whether it failed or the connection closed.
                    using var tcp = new TcpClient();
                    tcp.Connect(_host, _port);
                    _tcp = tcp;
                    Logger.LogInfo($"CrowdControlClient: Connected to {_host}:{_port}");
                    // Blocks until the app closes the stream, when Read returns 0, or until Stop
                    // closes the socket and Read throws.
                    ReadRequests(tcp.GetStream());
                    Logger.LogInfo("CrowdControlClient: Connection closed");
                }
                catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
                {
                }
                finally
                {
                    // Cleared under Send's lock, so a send already in progress finishes first.
                    // Later sends find null and return.
                    lock (_sendLock)
                        _tcp = null;
                }

                // Waits two seconds before reconnecting, both after a failed connect and after a
                // closed connection. It returns at once when Stop sets the event.
                _stopping.Wait(ReconnectDelayMs);
            }
        }

        /// <summary>
        /// message collects bytes across reads, so a request split over several reads is rebuilt.
        /// For example, reads of "{a}\0{b" and "}\0" yield two requests. Two zero bytes in a row
        /// make an empty frame, whose parse throws JsonException and is logged. Bytes left without
        /// a terminator when the stream ends are discarded.
        /// </summary>
        private void ReadRequests(NetworkStream stream)
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] != 0)
                    {
                        message.WriteByte(buffer[i]);
                        continue;
                    }

                    try
                    {
                        // A JSON literal null parses to a null request and is skipped.
                        var request = JsonSerializer.Deserialize<CCRequest>(message.ToArray());
                        if (request != null)
                            _requests.Enqueue(request);
                    }
                    catch (JsonException ex)
                    {
                        Logger.LogWarning($"CrowdControlClient: Bad request {Encoding.UTF8.GetString(message.ToArray())} - {ex.Message}");
                    }
                    // The buffer is reset after good and bad frames alike, so one malformed frame
                    // doesn't spoil the next.
                    message.SetLength(0);
                }
            }
        }
    }
}
