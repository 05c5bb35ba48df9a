/*
 * Exception thrown by the framing and packet reader when received bytes break the packet format.
 */
namespace Zenratro.Shared.Protocol;

// Blad formatu pakietu.
public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message)
    {
    }
}
