/*
 * Checks that what PacketWriter produces, once wrapped by Framing.Frame, comes back unchanged
 * through Framing.Read or ReadAsync and PacketReader. A framed packet is a two-byte little-endian
 * length header followed by the payload, and the payload starts with the writer's opcode byte.
 * Framing's readers are run both sync and async through ReadOne. TrickleStream feeds them one byte
 * per read so that they must reassemble each header and payload. The remaining tests pin the
 * limits: payload sizes that Frame accepts, reads past the end of a packet, and the UTF-8 byte cap
 * on strings.
 */
using System.Text;
using Zenratro.Shared.Protocol;

namespace Zenratro.Tests;

// Framing and the packet writer/reader: what one side writes the other reads back, and broken
// bytes end in null (closed connection) or ProtocolException, never in partial data.
public class ProtocolTests
{
    [Fact]
    public void PacketWrittenFramedAndReadBack_GivesTheSameValues()
    {
        // Capacity 1 forces the writer to grow on every value.
        var payload = new PacketWriter(0x42, capacity: 1)
            .U8(200).U16(65000).I32(-123456).I64(long.MinValue + 7)
            .Str("Zażółć gęślą jaźń").Str("")
            .U16Array(new ushort[] { 1, 0xBEEF, 65535 })
            .ToArray();
        var framed = Framing.Frame(payload);
        // The header is little-endian, low byte first; a 300-byte payload, for example, gets the
        // header bytes 44, 1, since 44 + 1 * 256 = 300.
        Assert.Equal(payload.Length, framed[0] | framed[1] << 8);

        var read = Framing.Read(new MemoryStream(framed));
        Assert.NotNull(read);
        var r = new PacketReader(read);
        // The opcode given to the writer's constructor comes back as the first byte, ahead of
        // every written value.
        Assert.Equal(0x42, r.U8());
        Assert.Equal(200, r.U8());
        Assert.Equal(65000, r.U16());
        Assert.Equal(-123456, r.I32());
        Assert.Equal(long.MinValue + 7, r.I64());
        Assert.Equal("Zażółć gęślą jaźń", r.Str());
        Assert.Equal("", r.Str());
        var arr = new ushort[3];
        r.U16Array(arr);
        Assert.Equal(new ushort[] { 1, 0xBEEF, 65535 }, arr);
        // Zero left over shows that each string and the array consumed exactly the bytes written
        // for them.
        Assert.Equal(0, r.Remaining);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Read_ReassemblesPacketsDeliveredByteByByte(bool async)
    {
        var first = new byte[] { 1, 2, 3 };
        // With 300 bytes, the length needs both header bytes, so a reader that took only the low
        // byte would fail here.
        var second = new byte[300];
        second[0] = 9; second[^1] = 8;
        // Each packet arrives one byte per call, so Read must keep reading until the header and
        // then the whole payload are in.
        var stream = new TrickleStream(Framing.Frame(first).Concat(Framing.Frame(second)).ToArray());

        Assert.Equal(first, await ReadOne(stream, async));
        Assert.Equal(second, await ReadOne(stream, async));
        // A stream that ends cleanly between packets gives null rather than an exception.
        Assert.Null(await ReadOne(stream, async));
    }

    /// <summary>
    /// The byte {5} is half a header; {3, 0, 1, 2} declares 3 payload bytes but only 2 follow.
    /// </summary>
    [Theory]
    [InlineData(false, new byte[] { 5 })]
    [InlineData(false, new byte[] { 3, 0, 1, 2 })]
    [InlineData(true, new byte[] { 5 })]
    [InlineData(true, new byte[] { 3, 0, 1, 2 })]
    public async Task Read_StreamEndingInsideAPacket_GivesNull(bool async, byte[] bytes)
    {
        Assert.Null(await ReadOne(new MemoryStream(bytes), async));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Read_ZeroLengthHeader_ThrowsProtocolException(bool async)
    {
        // A header of 0, 0 declares an empty payload, and it is rejected even though a byte
        // follows it.
        await Assert.ThrowsAsync<ProtocolException>(() => ReadOne(new MemoryStream(new byte[] { 0, 0, 7 }), async));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(Framing.MaxPacketSize, true)]
    [InlineData(Framing.MaxPacketSize + 1, false)]
    public void Frame_AcceptsOnlyPayloadsThatFitTheU16Length(int size, bool accepted)
    {
        // The framed packet is the payload plus the two header bytes.
        if (accepted) Assert.Equal(size + 2, Framing.Frame(new byte[size]).Length);
        else Assert.Throws<ArgumentException>(() => Framing.Frame(new byte[size]));
    }

    /// <summary>
    /// Each buffer is one byte or more short: u16 gets 1 of 2 bytes, i32 gets 3 of 4, i64 gets 7 of
    /// 8, the string declares 5 bytes but has 2, and two ushorts need 4 bytes but have 3.
    /// </summary>
    [Theory]
    [InlineData("u16", new byte[] { 1 })]
    [InlineData("i32", new byte[] { 1, 2, 3 })]
    [InlineData("i64", new byte[] { 1, 2, 3, 4, 5, 6, 7 })]
    [InlineData("str", new byte[] { 5, 0, (byte)'a', (byte)'b' })]
    [InlineData("array", new byte[] { 1, 0, 2 })]
    public void Reader_ReadingPastTheEnd_ThrowsProtocolException(string what, byte[] data)
    {
        Assert.Throws<ProtocolException>(() =>
        {
            var r = new PacketReader(data);
            switch (what)
            {
                case "u16": r.U16(); break;
                case "i32": r.I32(); break;
                case "i64": r.I64(); break;
                case "str": r.Str(); break;
                default: r.U16Array(new ushort[2]); break;
            }
        });
    }

    [Fact]
    public void Writer_Str_LimitsUtf8BytesNotCharacters()
    {
        // 40000 two-byte characters: fewer characters than 65535, but 80000 bytes.
        var w = new PacketWriter(1);
        // Each 'ą' is 2 UTF-8 bytes, so 40000 of them make 80000 bytes, which exceeds the 65535
        // that a u16 length can hold.
        Assert.Throws<ArgumentException>(() => w.Str(new string('ą', 40000)));
        var ok = new PacketWriter(1).Str(new string('ą', 32767)).ToArray();
        // 32767 characters take 65534 bytes, and the packet is 1 opcode byte, then 2 length bytes,
        // then the string.
        Assert.Equal(1 + 2 + 65534, ok.Length);
        Assert.Equal(65534, ok[1] | ok[2] << 8);
    }

    /// <summary>
    /// Every theory runs once with the synchronous reader and once with the asynchronous one.
    /// </summary>
    private static async Task<byte[]?> ReadOne(Stream s, bool async) =>
        async ? await Framing.ReadAsync(s) : Framing.Read(s);

    // Hands out at most one byte per read, as a slow socket may.
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            base.ReadAsync(buffer[..Math.Min(buffer.Length, 1)], ct);
    }
}
