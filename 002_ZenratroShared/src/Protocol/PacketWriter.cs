/*
 * Builds one packet payload in a growable buffer. The constructor writes the opcode byte first;
 * each later call appends a little-endian value and returns the writer, so calls can be chained.
 * ToArray copies out only the written bytes. They still lack the length prefix, which
 * Framing.Frame adds.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Zenratro.Shared.Protocol;

// Budowanie pakietu binarnego (little-endian, ramka u16+payload).
// Payload zaczyna sie zawsze od u8 opcode.
public sealed class PacketWriter
{
    private byte[] _buf;
    private int _len;

    /// <summary>
    /// A capacity that is too small only costs extra resizes. The opcode always sits at offset 0,
    /// which is where Opcode reads it.
    /// </summary>
    public PacketWriter(byte opcode, int capacity = 64)
    {
        _buf = new byte[capacity];
        U8(opcode);
    }

    public PacketWriter(ClientOp op, int capacity = 64) : this((byte)op, capacity) { }
    public PacketWriter(ServerOp op, int capacity = 64) : this((byte)op, capacity) { }

    private Span<byte> Grow(int n)
    {
        // The buffer grows to double its size or to the exact need, whichever is larger: a 64-byte
        // buffer holding 60 bytes that is asked for 10 more becomes 128.
        if (_len + n > _buf.Length)
            System.Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
        var span = _buf.AsSpan(_len, n);
        _len += n;
        return span;
    }

    public byte Opcode => _buf[0];

    // Odczyt juz zapisanego i32 (offset wzgledny payloadu, bez frama); 0 gdy za krotki.
    public int PeekI32(int offset) => offset + 4 <= _len
        ? BinaryPrimitives.ReadInt32LittleEndian(_buf.AsSpan(offset, 4)) : 0;

    public byte[]? Framed { get; set; }

    public PacketWriter U8(byte v)
    {
        Grow(1)[0] = v;
        return this;
    }

    public PacketWriter U16(ushort v)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v);
        return this;
    }

    public PacketWriter I32(int v)
    {
        BinaryPrimitives.WriteInt32LittleEndian(Grow(4), v);
        return this;
    }

    public PacketWriter I64(long v)
    {
        BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v);
        return this;
    }

    public PacketWriter Str(string s)
    {
        int byteCount = Encoding.UTF8.GetByteCount(s);
        // The UTF-8 byte count, not the character count, must fit the u16 prefix, because
        // multibyte text can pass 65535 bytes with fewer characters.
        if (byteCount > ushort.MaxValue) throw new ArgumentException("Tekst za dlugi");
        U16((ushort)byteCount);
        Encoding.UTF8.GetBytes(s, Grow(byteCount));
        return this;
    }

    public PacketWriter U16Array(ReadOnlySpan<ushort> values)
    {
        // No count is written, so the reader must already know how many values follow.
        var span = Grow(values.Length * 2);
        for (int i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(i * 2, 2), values[i]);
        return this;
    }

    public byte[] ToArray() => _buf.AsSpan(0, _len).ToArray();
}
