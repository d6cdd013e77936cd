/*
 * Checks the frame codec from outside: a packed name, flag value and content must unpack
 * unchanged, a frame with one flipped content byte or a flipped first byte must be refused, and
 * the name limit is counted in UTF-8 bytes rather than characters.
 */
using Garlanix.LocalConnection;
using Xunit;

public class PacketCodecTests
{
    [Fact]
    public void PackedFrameUnpacksToTheSameNameFlagsAndContent()
    {
        Assert.True(PacketCodec.TryPack("chat", (BriroVikFlags)0x8001, [1, 2, 3], out var frame));

        Assert.True(PacketCodec.TryUnpack(frame, out var name, out var flags, out var content));
        Assert.Equal("chat", name);
        Assert.Equal((BriroVikFlags)0x8001, flags);
        Assert.Equal(new byte[] { 1, 2, 3 }, content);
    }

    [Fact]
    public void ChangedContentAndWrongMarkerAreRefused()
    {
        PacketCodec.TryPack("chat", BriroVikFlags.None, [1, 2, 3], out var frame);
        var changed = (byte[])frame.Clone();
        changed[^9] ^= 0xFF; // the last content byte, before the 8-byte content hash
        var wrongMarker = (byte[])frame.Clone();
        // The first byte is where the frame's marker sits.
        wrongMarker[0] ^= 0xFF;

        Assert.False(PacketCodec.TryUnpack(changed, out _, out _, out _));
        Assert.False(PacketCodec.TryUnpack(wrongMarker, out _, out _, out _));
    }

    [Fact]
    public void NameOver32Utf8BytesIsRefused()
    {
        Assert.True(PacketCodec.TryPack(new string('a', 32), BriroVikFlags.None, [], out _));
        // Each 'é' takes two UTF-8 bytes, so 17 of them make 34 bytes and go over the limit, while
        // 32 ASCII 'a' make exactly 32 and still pass.
        Assert.False(PacketCodec.TryPack(new string('é', 17), BriroVikFlags.None, [], out _));
    }
}
