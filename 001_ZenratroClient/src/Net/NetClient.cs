/*
 * Opens a TCP link with a five-second connect timeout, then a background thread reads frames into
 * Incoming for the game loop to drain. Send frames packets and can be called from any thread. The
 * volatile flag is shared by the reader, Send and Dispose, and the first path to record a
 * DisconnectReason keeps it. Send does nothing until ConnectAsync has finished.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client.Net;

public sealed class NetClient : IDisposable
{
    public ConcurrentQueue<byte[]> Incoming { get; } = new();
    public bool Connected => _connected;
    public string? DisconnectReason { get; private set; }

    public async Task ConnectAsync(string host, int port)
    {
        _tcp = new TcpClient { NoDelay = true };
        // The token bounds only the connect, so later reads have no timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await _tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        _stream = _tcp.GetStream();
        // Set before the thread starts so the read loop runs at least once.
        _connected = true;
        new Thread(ReadLoop) { IsBackground = true, Name = "Zenratro.Net" }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            while (_connected)
            {
                var frame = Framing.Read(_stream!);
                if (frame == null) break;
                Incoming.Enqueue(frame);
            }
            DisconnectReason ??= "Serwer zamknął połączenie.";
        }
        catch (Exception e) { DisconnectReason ??= e.Message; }
        finally { _connected = false; }
    }

    public void Send(PacketWriter packet)
    {
        if (!_connected) return;
        try
        {
            var framed = Framing.Frame(packet.ToArray());
            // The lock keeps concurrent frames from interleaving on the stream.
            lock (_sendLock) _stream!.Write(framed);
        }
        catch (Exception e) { DisconnectReason ??= e.Message; _connected = false; }
    }

    public void Dispose()
    {
        _connected = false;
        // The flag is checked only between frames, so closing the socket is what ends a read that
        // is still waiting.
        _tcp?.Close();
    }

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private volatile bool _connected;
    private readonly object _sendLock = new();
}
