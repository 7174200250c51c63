/*
 * Converts a grid of changed screen tiles to and from a compact little-endian byte payload. The
 * layout is an 8-byte header holding tile size, columns, rows and tile count as ushorts. Each tile
 * then has an 8-byte header of x and y as ushorts and JPEG length as a uint32, followed by its
 * JPEG bytes. Encode validates everything and sizes the buffer in one pass, then writes it in a
 * second pass. TryDecode reverses this and reports malformed input by returning false with delta
 * null. It copies each JPEG into its own array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RemoteDesktop;

public static class ScreenTileCodec
{
    public const int HeaderLength = 8;
    public const int TileHeaderLength = 8;
    /// <summary>
    /// 65,536 cells: a 300 × 300 grid (90,000 cells) is refused even though each dimension fits a
    /// ushort.
    /// </summary>
    public const int MaxGridCells = 256 * 256;

    public static byte[] Encode(ScreenTileDelta delta)
    {
        ArgumentNullException.ThrowIfNull(delta);
        if (delta.TileSize <= 0 || delta.TileSize > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "TileSize out of range.");
        }
        if (delta.Columns <= 0 || delta.Columns > ushort.MaxValue || delta.Rows <= 0 || delta.Rows > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "Grid dimensions out of range.");
        }
        // The long cast keeps the product from overflowing int, since 65,535 × 65,535 is above
        // int.MaxValue.
        if ((long)delta.Columns * delta.Rows > MaxGridCells)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "Grid exceeds MaxGridCells.");
        }
        // Only an upper bound here; duplicate positions are not rejected on encode, though
        // TryDecode refuses them. The count field is a ushort, so a full 256 × 256 grid is refused.
        if (delta.Tiles.Count > delta.Columns * delta.Rows || delta.Tiles.Count > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "More tiles than grid cells or the ushort count holds.");
        }

        // The exact payload size is summed as a long so that many large tiles cannot overflow. For
        // example, tiles of 1,000 and 500 bytes give 8 + (8 + 1,000) + (8 + 500) = 1,524.
        long length = HeaderLength;
        foreach (ScreenTile tile in delta.Tiles)
        {
            if (tile.TileX < 0 || tile.TileX >= delta.Columns || tile.TileY < 0 || tile.TileY >= delta.Rows)
            {
                throw new ArgumentOutOfRangeException(nameof(delta), "Tile position outside the grid.");
            }
            if (tile.Jpeg.IsEmpty)
            {
                throw new ArgumentOutOfRangeException(nameof(delta), "Tile without JPEG data.");
            }
            length += TileHeaderLength + tile.Jpeg.Length;
        }
        if (length > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "Payload exceeds int range.");
        }

        // The buffer is sized exactly, so the second pass fills it with no slack, which TryDecode
        // requires.
        byte[] payload = new byte[length];
        Span<byte> span = payload;
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)delta.TileSize);
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], (ushort)delta.Columns);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)delta.Rows);
        // Tile count fits a ushort because it was checked against ushort.MaxValue above.
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)delta.Tiles.Count);
        int offset = HeaderLength;
        foreach (ScreenTile tile in delta.Tiles)
        {
            // These casts cannot truncate because each position was checked against columns and
            // rows, which are at most ushort.MaxValue.
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)tile.TileX);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 2)..], (ushort)tile.TileY);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(offset + 4)..], (uint)tile.Jpeg.Length);
            tile.Jpeg.Span.CopyTo(span[(offset + TileHeaderLength)..]);
            offset += TileHeaderLength + tile.Jpeg.Length;
        }
        return payload;
    }

    /// <summary>
    /// A zero tile count is accepted, so an empty delta round-trips as just the 8-byte header.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out ScreenTileDelta? delta)
    {
        delta = null;
        if (payload.Length < HeaderLength)
        {
            return false;
        }
        int tileSize = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        int columns = BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]);
        int rows = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(payload[6..]);
        if (tileSize == 0 || columns == 0 || rows == 0)
        {
            return false;
        }
        long cells = (long)columns * rows;
        // The count is bounded before the tile array and the set are sized from it.
        if (cells > MaxGridCells || count > cells)
        {
            return false;
        }

        var tiles = new ScreenTile[count];
        var seen = new HashSet<int>(count);
        int offset = HeaderLength;
        for (int index = 0; index < count; index++)
        {
            // The remaining length is checked before each tile header is read, so a truncated
            // payload returns false.
            if (payload.Length - offset < TileHeaderLength)
            {
                return false;
            }
            int x = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
            int y = BinaryPrimitives.ReadUInt16LittleEndian(payload[(offset + 2)..]);
            uint jpegLength = BinaryPrimitives.ReadUInt32LittleEndian(payload[(offset + 4)..]);
            offset += TileHeaderLength;
            if (x >= columns || y >= rows)
            {
                return false;
            }
            // y * columns + x is unique per cell because x < columns; for example, with 10
            // columns, tile (3, 2) maps to 23.
            if (!seen.Add(y * columns + x))
            {
                return false;
            }
            // The comparison is done in uint so a length such as 0xFFFFFFFF is refused without int
            // overflow, which also makes the (int) casts below exact.
            if (jpegLength == 0 || jpegLength > (uint)(payload.Length - offset))
            {
                return false;
            }
            tiles[index] = new ScreenTile(x, y, payload.Slice(offset, (int)jpegLength).ToArray());
            offset += (int)jpegLength;
        }
        // Trailing bytes after the last tile make the payload invalid.
        if (offset != payload.Length)
        {
            return false;
        }
        delta = new ScreenTileDelta(tileSize, columns, rows, tiles);
        return true;
    }
}
