using System;

namespace RemoteDesktop;

/// <summary>
/// One changed tile at grid position (TileX, TileY), carried as JPEG bytes.
/// </summary>
public sealed record ScreenTile(int TileX, int TileY, ReadOnlyMemory<byte> Jpeg);
