using System.Collections.Generic;

namespace RemoteDesktop;

/// <summary>
/// The tiles of a screen that changed since the last frame, on a grid of Columns by Rows tiles of
/// TileSize pixels.
/// </summary>
public sealed record ScreenTileDelta(int TileSize, int Columns, int Rows, IReadOnlyList<ScreenTile> Tiles);
