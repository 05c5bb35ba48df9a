/*
 * A plain stand-in of the game server, for running and testing the client: logging out (G9).
 * The player leaves the world; a character played from an account goes back to that account's
 * character list on the same connection, a legacy character is disconnected with the reason.
 */
namespace Zenratro.Server;

internal sealed partial class Session
{
    private const string LoggedOut = "Wylogowano.";

    private void OnLogout()
    {
        if (_me is null) { Close(); return; }
        Leave();
        _character = null;
        // A later entry on this connection sends the map and the creatures again.
        _sentChunks.Clear();
        _seen.Clear();
        if (_account is null)
        {
            Send(Packets.Logout(LoggedOut));
            Close();
            return;
        }
        // Keep flag 1: the client stays connected and shows character select.
        Send(Packets.Logout(LoggedOut).U8(1));
        Send(Packets.CharacterList(_account, LoggedOut));
    }
}
