/*
 * A plain stand-in of the game server, for running and testing the client; not the game server.
 * `dotnet run --project stubs/ZenratroServer [-- --port N]` listens on 127.0.0.1, port
 * GameConstants.DefaultPort (7300) unless told otherwise. Tests start it in-process:
 * `new GameServer().Start(0)` takes any free port and returns it; Received lists what came in.
 */
using System.Net;
using System.Net.Sockets;
using Zenratro.Shared;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = GameConstants.DefaultPort;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i].StartsWith("--port=")) port = int.Parse(args[i]["--port=".Length..]);
        }
        using var server = new GameServer();
        int bound = server.Start(port);
        Console.WriteLine($"Serwer zastępczy nasłuchuje na 127.0.0.1:{bound} (Ctrl+C kończy).");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}

/// <summary>The listener, the shared state and the log of requests received.</summary>
public sealed class GameServer : IDisposable
{
    /// <summary>How often the world's clock (WorldClock.cs) runs.</summary>
    private const int TickMs = 250;

    private TcpListener? _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Session> _sessions = new();
    private readonly List<(ClientOp Op, byte[] Payload)> _received = new();

    /// <summary>The one lock over accounts and world; every request is handled under it.</summary>
    internal object Sync { get; } = new();
    public Accounts Accounts { get; } = new();
    public World World { get; }

    /// <param name="mapPath">Defaults to map.json beside the program.</param>
    public GameServer(string? mapPath = null)
    {
        World = new World(mapPath ?? Path.Combine(AppContext.BaseDirectory, "map.json"));
        Veteran.AddTo(Accounts);
    }

    /// <summary>Requests in arrival order: opcode and the payload after the opcode byte.</summary>
    public IReadOnlyList<(ClientOp Op, byte[] Payload)> Received
    {
        get { lock (_received) return _received.ToList(); }
    }

    internal void Log(ClientOp op, byte[] payload)
    {
        lock (_received) _received.Add((op, payload));
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 = any free port. Returns the bound port.</summary>
    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoop(_listener, _cts.Token);
        _ = TickLoop(_cts.Token);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var session = new Session(this, await listener.AcceptTcpClientAsync(ct));
                lock (_sessions) _sessions.Add(session);
                _ = Task.Run(() => session.RunAsync(ct));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task TickLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TickMs, ct);
                lock (Sync) World.Tick(Environment.TickCount64);
            }
        }
        catch (OperationCanceledException) { }
    }

    internal void Remove(Session session)
    {
        lock (_sessions) _sessions.Remove(session);
    }

    /// <summary>Stops listening and closes every connection.</summary>
    public void Stop()
    {
        _cts.Cancel();
        _listener?.Stop();
        lock (_sessions) foreach (var s in _sessions) s.Close();
    }

    public void Dispose() => Stop();
}
