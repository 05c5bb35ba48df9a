using System.Net.Sockets;
using System.Reflection;
using Godot;
using Zenratro.Client;
using Zenratro.Server;
using Zenratro.Shared;
using Zenratro.Shared.Protocol;

namespace Zenratro.Tests;

/// <summary>
/// A second player for the jobs that need two: the host runs one client at a time, so the other
/// player logs in over a plain connection as the client does (AccountLogin, SelectCharacter),
/// sends what a test makes it send and keeps what the stand-in sends it.
/// </summary>
internal sealed class Peer : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly List<byte[]> _got = new();

    public Peer(int port, string email, string password, int characterId)
    {
        _tcp = new TcpClient("127.0.0.1", port);
        _stream = _tcp.GetStream();
        Send(new PacketWriter(ClientOp.AccountLogin).U16(GameConstants.ProtocolVersion).Str(email).Str(password));
        Send(new PacketWriter(ClientOp.SelectCharacter).I32(characterId));
        _ = Task.Run(() =>
        {
            try { while (Framing.Read(_stream) is { } data) lock (_got) _got.Add(data); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        });
    }

    /// <summary>Joins the stand-in the client of this run plays on (its --port switch).</summary>
    public static Peer Join(string email, string password, int characterId) =>
        new(int.Parse(OS.GetCmdlineUserArgs().Last(a => a.StartsWith("--port="))["--port=".Length..]), email, password, characterId);

    public void Send(PacketWriter packet) => _stream.Write(Framing.Frame(packet.ToArray()));

    /// <summary>The payloads (after the opcode) of what came with that opcode, in order.</summary>
    public List<byte[]> Got(ServerOp op)
    {
        lock (_got) return _got.Where(d => d[0] == (byte)op).Select(d => d[1..]).ToList();
    }

    /// <summary>The texts of the Chat lines that came on that channel.</summary>
    public List<string> Lines(ChatChannel channel) => Got(ServerOp.Chat).Select(Line).Where(l => l.Channel == channel).Select(l => l.Text).ToList();

    private static (string Text, ChatChannel Channel) Line(byte[] payload)
    {
        var r = new PacketReader(payload);
        r.I32();
        r.Str();
        return (r.Str(), (ChatChannel)r.U8());
    }

    public void Dispose() => _tcp.Dispose();
}

// Social jobs C1–C5 (chat and commands, private messages, VIP list, party, notices) through Main
// against the server stand-in, with a second player where the job needs two, and the client's
// chat rules under them.
public class SocialJobTests
{
}
