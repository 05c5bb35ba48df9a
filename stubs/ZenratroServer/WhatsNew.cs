/*
 * A plain stand-in of the game server, for running and testing the client: what's new (F15). The
 * stand-in keeps its own short list of updates. "/conowego" shows the updates this character has
 * not seen yet as the "Co nowego" popup and marks them seen; once all are seen it shows the whole
 * list as the update history.
 */
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public sealed partial class Character
{
    /// <summary>The number of the last update shown to the character.</summary>
    public int NewsSeen { get; set; }
}

internal sealed partial class Session
{
    /// <summary>Updates, oldest first: number, date, title, lines.</summary>
    private static readonly (int Number, string Date, string Title, string[] Lines)[] Updates =
    [
        (1, "2025-03-03", "Dom na własnej działce",
            ["Tabliczka działki otwiera plan budowy: sześć etapów, od fundamentów po wystrój.", "Każdy etap trenuje Budownictwo."]),
        (2, "2025-04-14", "Ule i miód",
            ["Ul daje miód co kilka minut, a co kilka plastrów trochę wosku.", "Miód i wosk wyjmiesz jednym kliknięciem."]),
        (3, "2025-05-26", "Reputacja, talenty i wyzwania",
            ["Frakcje pamiętają twoje łowy i zlecenia; Honorowani podróżują do ich miast.", "Po awansie każdy poziom daje punkt talentu.",
             "Co tydzień trzy wyzwania za odznaki Taberny."]),
    ];

    /// <summary>"/conowego": the unseen updates, or the whole history once all were seen.</summary>
    private void News()
    {
        var c = _character!;
        var unseen = Updates.Where(u => u.Number > c.NewsSeen).ToList();
        bool history = unseen.Count == 0;
        if (!history) c.NewsSeen = unseen.Max(u => u.Number);
        Send(Packets.WhatsNew(history ? Updates.Reverse().ToList() : unseen, history));
    }
}

public static partial class Packets
{
    /// <summary>Per update its date, title and lines; then the update numbers; then the history flag.</summary>
    public static PacketWriter WhatsNew(List<(int Number, string Date, string Title, string[] Lines)> updates, bool history)
    {
        var w = new PacketWriter(ServerOp.WhatsNew).U8((byte)updates.Count);
        foreach (var u in updates)
        {
            w.Str(u.Date).Str(u.Title).U8((byte)u.Lines.Length);
            foreach (var line in u.Lines) w.Str(line);
        }
        foreach (var u in updates) w.I32(u.Number);
        return w.U8((byte)(history ? 1 : 0));
    }
}
