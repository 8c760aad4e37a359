// Stand-in for the Crowd Control desktop app: listens on 127.0.0.1:58430, takes the plug-in's
// connection, sends zero-terminated JSON requests and reads zero-terminated JSON responses.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RE3DotNet_CC;

namespace Host;

public sealed class CrowdControlApp : IDisposable
{
    public const int Port = 58430;

    private readonly TcpListener _listener = new(IPAddress.Loopback, Port);
    private readonly ConcurrentQueue<CCResponse> _responses = new();
    private TcpClient _client;

    public CrowdControlApp() => _listener.Start();

    /// <summary>Waits for the plug-in to connect; false when it didn't in time.</summary>
    public bool Accept(TimeSpan timeout)
    {
        var accept = _listener.AcceptTcpClientAsync();
        if (!accept.Wait(timeout))
            return false;
        _client = accept.Result;
        var stream = _client.GetStream();
        new Thread(() => Read(stream)) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>Sends one message (JSON text), zero-terminated.</summary>
    public void Send(string message)
    {
        var stream = _client.GetStream();
        stream.Write(Encoding.UTF8.GetBytes(message + "\0"));
    }

    public bool TryReceive(out CCResponse response) => _responses.TryDequeue(out response);

    /// <summary>Closes the plug-in's connection, as when the app goes away.</summary>
    public void Drop() => _client?.Close();

    public void Dispose()
    {
        Drop();
        _listener.Stop();
    }

    private void Read(NetworkStream stream)
    {
        var message = new MemoryStream();
        try
        {
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != 0)
                {
                    message.WriteByte((byte)b);
                    continue;
                }
                _responses.Enqueue(JsonSerializer.Deserialize<CCResponse>(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }
}
