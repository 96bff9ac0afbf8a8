using norveRio;
using Xunit;

namespace GalleZo.Tests;

/// <summary>
/// The variable-size count and the framed packet that carry the program's wire data.
/// </summary>
public class PacketTests
{
    /// <summary>
    /// Values up to 0x7F take one byte. 300 takes two bytes with leading bits 10: 0x81 0x2C minus
    /// the marker is 0x012C = 300. 0x4000 is past the two-byte form's 0x3FFF, so it takes four
    /// bytes with leading bits 11.
    /// </summary>
    [Theory]
    [InlineData(0L, new byte[] { 0x00 })]
    [InlineData(127L, new byte[] { 0x7F })]
    [InlineData(300L, new byte[] { 0x81, 0x2C })]
    [InlineData(0x4000L, new byte[] { 0xC0, 0x00, 0x40, 0x00 })]
    public void vsize_takes_the_shortest_form_and_reads_back(long size, byte[] expected)
    {
        using var ms = new wMemoryStream();
        ms.writeVSize(size);
        Assert.Equal(expected, ms.data()[..(int)ms.size()]);
        ms.seek(0);
        Assert.True(ms.readVSize(out uint read));
        Assert.Equal((uint)size, read);
    }

    [Fact]
    public void short_input_fails_and_keeps_the_position()
    {
        // 0xC0 announces four bytes but only two are there. The read fails and the position stays
        // at 0, so it can be tried again once more data arrives.
        using var ms = new wMemoryStream(new byte[] { 0xC0, 0x00 });
        Assert.False(ms.readVSize(out _));
        Assert.Equal(0, ms.pos());
        // The length byte 5 asks for five bytes, but only two follow.
        using var bytes = new wMemoryStream(new byte[] { 0x05, 1, 2 });
        Assert.False(bytes.readBytes(out _));
        using var ints = new wMemoryStream(new byte[] { 1, 2, 3 });
        // An int needs four bytes, and only three are there.
        Assert.False(ints.read(out int _));
    }

    [Fact]
    public void packet_frames_round_trip_and_bad_frames_are_told_apart()
    {
        byte[] sign = { 0x47, 0x5A };
        var packet = new wPacket2(sign, 3, 9);
        packet.writeString("안녕");
        packet.write(42u);
        byte[] frame = packet.getSpan().ToArray();

        // The arguments are the sign, the buffer, the offset, the length and the largest frame
        // allowed.
        Assert.True(wPacket2.createFromBytes(out var read, sign, frame, 0, frame.Length, 1024));
        Assert.NotNull(read);
        Assert.Equal(3, read!.version);
        Assert.Equal(9, read.id);
        Assert.True(read.readString(out string text));
        Assert.True(read.read(out uint value));
        Assert.Equal(("안녕", 42u), (text, value));

        // A packet read from inside a larger buffer gives back its own frame and leaves the buffer as it was.
        byte[] buffer = [1, 2, 3, .. frame];
        // The frame starts at offset 3, after the three leading bytes.
        Assert.True(wPacket2.createFromBytes(out var inner, sign, buffer, 3, frame.Length, 1024));
        Assert.Equal(frame, inner!.getVector());
        Assert.Equal([1, 2, 3, .. frame], buffer);

        // More bytes needed: true with no packet; wrong sign or a length out of range: false.
        Assert.True(wPacket2.createFromBytes(out var partial, sign, frame, 0, frame.Length - 1, 1024));
        // One byte short gives true with a null packet, which tells the caller to wait for more
        // bytes rather than drop the stream.
        Assert.Null(partial);
        Assert.False(wPacket2.createFromBytes(out _, new byte[] { 0, 0 }, frame, 0, frame.Length, 1024));
        // A largest size of 8 is smaller than this frame, so the frame is refused.
        Assert.False(wPacket2.createFromBytes(out _, sign, frame, 0, frame.Length, 8));
    }
}
