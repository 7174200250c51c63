/*
 * Exercises ScreenTileCodec from both sides. One test is a round trip that checks the exact
 * payload length and every decoded field. One theory checks that Encode throws with a recognizable
 * reason for each invalid delta. Another checks that TryDecode returns false and a null delta for
 * bytes that break the layout.
 */
using System;
using System.Linq;
using Xunit;

namespace RemoteDesktop.Tests;

public sealed class ScreenTileCodecTests
{
    [Fact]
    public void TwoTilesRoundTrip()
    {
        byte[] first = Enumerable.Repeat((byte)1, 100).ToArray();
        byte[] second = Enumerable.Repeat((byte)2, 100).ToArray();
        var delta = new ScreenTileDelta(64, 4, 3, [new ScreenTile(0, 0, first), new ScreenTile(3, 2, second)]);

        byte[] payload = ScreenTileCodec.Encode(delta);

        // 224 bytes is the 8-byte header plus, per tile, 4 bytes of position, 4 of length and 100
        // of JPEG: 8 + 2 × 108.
        Assert.Equal(224, payload.Length);
        Assert.True(ScreenTileCodec.TryDecode(payload, out ScreenTileDelta? decoded));
        Assert.Equal((64, 4, 3, 2), (decoded!.TileSize, decoded.Columns, decoded.Rows, decoded.Tiles.Count));
        Assert.Equal((3, 2), (decoded.Tiles[1].TileX, decoded.Tiles[1].TileY));
        Assert.Equal(first, decoded.Tiles[0].Jpeg.ToArray());
        Assert.Equal(second, decoded.Tiles[1].Jpeg.ToArray());
    }

    /// <summary>
    /// Each case pairs an invalid delta with text its exception message must contain. Tile(2, 0) is
    /// outside a 2-column grid, whose x runs 0 to 1. 257 × 256 breaks the cell limit, while a full
    /// 256 × 256 grid is refused for its tile count instead.
    /// </summary>
    public static TheoryData<ScreenTileDelta, string> InvalidDeltas => new()
    {
        { new ScreenTileDelta(0, 2, 2, [Tile(0, 0)]), "TileSize" },
        { new ScreenTileDelta(16, 0, 2, [Tile(0, 0)]), "Grid dimensions" },
        { new ScreenTileDelta(16, 257, 256, [Tile(0, 0)]), "MaxGridCells" },
        { new ScreenTileDelta(16, 1, 1, [Tile(0, 0), Tile(0, 0)]), "More tiles" },
        // 65,536 tiles fill a 256 x 256 grid but not the ushort count field.
        { FullGrid(256, 256), "More tiles" },
        { new ScreenTileDelta(16, 2, 2, [Tile(2, 0)]), "outside the grid" },
        { new ScreenTileDelta(16, 2, 2, [new ScreenTile(0, 0, Array.Empty<byte>())]), "without JPEG" }
    };

    [Theory]
    [MemberData(nameof(InvalidDeltas))]
    public void EncodeRefusesInvalidDeltas(ScreenTileDelta delta, string reason)
    {
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => ScreenTileCodec.Encode(delta));
        Assert.Contains(reason, error.Message);
    }

    // Valid form: header 1000 0200 0200 0100 (tile size 16, 2 x 2 grid, one tile), then tile
    // 0000 0000 01000000 (x 0, y 0, one JPEG byte) and the byte FF.
    [Theory]
    [InlineData("10000200020001")]
    [InlineData("0000020002000100" + "0000000001000000FF")]
    [InlineData("1000020002000100" + "0200000001000000FF")]
    [InlineData("1000020002000200" + "0000000001000000FF" + "0000000001000000FF")]
    [InlineData("1000020002000100" + "0000000002000000FF")]
    [InlineData("1000020002000100" + "0000000001000000FF00")]
    public void TryDecodeRefusesMalformedPayloads(string hex)
    {
        // Against the valid form, the rows have a seven-byte header, a tile size of 0, x of 2, two
        // tiles at the same position, a length of 2 with one byte, and one byte left over.
        Assert.False(ScreenTileCodec.TryDecode(Convert.FromHexString(hex), out ScreenTileDelta? delta));
        Assert.Null(delta);
    }

    /// <summary>
    /// Each helper tile carries one byte, so no case trips the empty-JPEG rule by accident.
    /// </summary>
    private static ScreenTile Tile(int x, int y) => new(x, y, new byte[] { 0xFF });

    private static ScreenTileDelta FullGrid(int columns, int rows) =>
        new(16, columns, rows, Enumerable.Range(0, columns * rows).Select(index => Tile(index % columns, index / columns)).ToArray());
}
