/*
 * A plain stand-in of the game server, for running and testing the client: the map objects that
 * open the feature windows (market board → Market.cs, crafting stations → Crafting.cs, the notice
 * board's quest → Quests.cs), and the outfit colours (F2; the outfit itself is the /wyglad command
 * in Chat.cs). A new look is sent to the player and to everyone who sees it.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

internal sealed partial class Session
{
    /// <summary>Opens the feature of a used map object; false for objects that are not one.</summary>
    private bool UseFeature(int x, int y, string obj)
    {
        if (obj == "market_board") OpenMarket(x, y);
        else if (Rules.CraftStations.ContainsKey(obj)) OpenCraft(obj, x, y);
        else return obj == "notice_board" && BoardQuest();
        return true;
    }

    /// <summary>Four packed colours (head, body, legs, feet; 0 = the outfit's own).</summary>
    private void OnOutfitColors(ref PacketReader r)
    {
        int[] colors = [r.I32(), r.I32(), r.I32(), r.I32()];
        if (_me is null || _character is null) return;
        colors.CopyTo(_character.Colors, 0);
        Send(Packets.EntityAdd(_me));
        foreach (var other in Others()) other.ShowAgain(_me);
    }
}
