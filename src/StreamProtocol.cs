/*
 * Single-byte codes for media frame kinds and file-transfer command steps.
 */
namespace RemoteDesktop;

public enum MediaKind : byte
{
    CameraJpeg = 1,
    ScreenJpeg = 2,
    ScreenDelta = 3
}

public enum FileTransferCommand : byte
{
    Start = 0,
    Chunk = 1,
    End = 2,
    Cancel = 3
}
