/*
 * Reads little-endian values in order from a packet payload and advances a private cursor. Any
 * read past the end throws ProtocolException instead of returning partial data. As a ref struct it
 * lives only on the stack and views the caller's span without copying.
 */
using System.Buffers.Binary;
using System.Text;

namespace Zenratro.Shared.Protocol;

// Czytanie binarne pakietu (cursor). Little-endian zawsze.
public ref struct PacketReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _pos;

    public PacketReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _pos = 0;
    }

    public int Remaining => _data.Length - _pos;

    private ReadOnlySpan<byte> Take(int n)
    {
        // Rejects both a negative count and an overrun, so a length read from the packet cannot
        // move the cursor past the data.
        if (n < 0 || _pos + n > _data.Length)
            throw new ProtocolException("Pakiet za krotki");
        var s = _data.Slice(_pos, n);
        _pos += n;
        return s;
    }

    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

    /// <summary>
    /// A string is a u16 byte count followed by that many UTF-8 bytes, so the count is read before
    /// the text.
    /// </summary>
    public string Str() => Encoding.UTF8.GetString(Take(U16()));

    public void U16Array(Span<ushort> dest)
    {
        // The destination length sets how many values are read, because the packet carries no
        // count for them.
        var s = Take(dest.Length * 2);
        for (int i = 0; i < dest.Length; i++)
            dest[i] = BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(i * 2, 2));
    }
}
