/*
 * Splits a TCP byte stream into packets, each a two-byte little-endian payload length followed by
 * the payload. Frame builds such a buffer for sending. ReadAsync and Read each consume one packet,
 * both using a loop that keeps reading until a buffer is full.
 */
using System.Buffers.Binary;

namespace Zenratro.Shared.Protocol;

// Framing strumieniowy TCP: kazdy pakiet = u16 dlugosc (payload) + payload
// (payload zaczyna sie zawsze od kodu operacji, u8).
public static class Framing
{
    public const int MaxPacketSize = 65535;

    public static byte[] Frame(byte[] payload)
    {
        // The length field is a u16, so payloads of 1 to 65535 bytes are accepted. Zero is refused
        // to match the reader, which treats a zero length as a format error.
        if (payload.Length == 0 || payload.Length > MaxPacketSize)
            throw new ArgumentException("Niepoprawny rozmiar pakietu");
        var buf = new byte[payload.Length + 2];
        BinaryPrimitives.WriteUInt16LittleEndian(buf, (ushort)payload.Length);
        payload.CopyTo(buf, 2);
        return buf;
    }

    // Czyta jeden pelny pakiet; null gdy polaczenie zamkniete w trakcie.
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[2];
        // If the stream ends before the header or before the whole payload, the result is null, so
        // callers see a closed connection and never a partial packet.
        if (!await ReadExactAsync(stream, header, ct)) return null;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(header);
        if (len == 0) throw new ProtocolException("Pusty pakiet");
        var payload = new byte[len];
        if (!await ReadExactAsync(stream, payload, ct)) return null;
        return payload;
    }

    /// <summary>
    /// Blocking twin of ReadAsync, with the same null and error rules.
    /// </summary>
    public static byte[]? Read(Stream stream)
    {
        var header = new byte[2];
        if (!ReadExact(stream, header)) return null;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(header);
        if (len == 0) throw new ProtocolException("Pusty pakiet");
        var payload = new byte[len];
        if (!ReadExact(stream, payload)) return null;
        return payload;
    }

    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int off = 0;
        // A stream read may return fewer bytes than requested, so this loops until the buffer is
        // full. A zero-byte read means the peer closed.
        while (off < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(off), ct);
            if (n == 0) return false;
            off += n;
        }
        return true;
    }

    private static bool ReadExact(Stream s, byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = s.Read(buf, off, buf.Length - off);
            if (n == 0) return false;
            off += n;
        }
        return true;
    }
}
