/*
 * Runs two demonstrations in one pass. First it encodes three tiles of a 4 x 3 grid of 64-pixel
 * tiles with ScreenTileCodec, decodes the payload and prints each tile as hex. Then it signs an
 * update manifest for the file in the first argument with the RSA private key in the PEM named by
 * the second. The manifest records the file's bare name, length and SHA-256, and is serialized to
 * JSON and printed. It is then parsed and verified against the pinned key and checked against the
 * same length and hash. The exit code is 0 on success, 1 when decoding or verification fails and 2
 * on a wrong argument count.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RemoteDesktop.Example;

/// <summary>
/// Usage: dotnet run --project example -- FILE PRIVATE-KEY.pem
/// </summary>
public static class Program
{
    private const string Platform = "linux-x64";

    public static int Main(string[] args)
    {
        // Exactly two arguments are needed, so the usage code 2 stays apart from the failure code
        // 1 used below.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: dotnet run --project example -- FILE PRIVATE-KEY.pem");
            return 2;
        }

        // Stand-in bytes for JPEG tiles; the codec carries them as they are.
        var delta = new ScreenTileDelta(64, 4, 3,
        [
            new ScreenTile(0, 0, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }),
            new ScreenTile(2, 1, new byte[] { 0xFF, 0xD8, 0x01, 0xFF, 0xD9 }),
            new ScreenTile(3, 2, new byte[] { 0xFF, 0xD8, 0x02, 0x03, 0xFF, 0xD9 })
        ]);
        byte[] payload = ScreenTileCodec.Encode(delta);
        Console.WriteLine($"Encoded {delta.Tiles.Count} tiles into {payload.Length} bytes.");
        if (!ScreenTileCodec.TryDecode(payload, out ScreenTileDelta? decoded))
        {
            Console.WriteLine("The tile payload was refused.");
            return 1;
        }
        // TryDecode returned true, so decoded is non-null here.
        Console.WriteLine($"Decoded a {decoded!.Columns} x {decoded.Rows} grid of {decoded.TileSize}-pixel tiles:");
        foreach (ScreenTile tile in decoded.Tiles)
        {
            Console.WriteLine($"  tile ({tile.TileX}, {tile.TileY}): {Convert.ToHexString(tile.Jpeg.Span)}");
        }

        string file = args[0];
        // Length and hash are measured once and reused for signing and for the artifact check at
        // the end.
        long size = new FileInfo(file).Length;
        byte[] sha256;
        using (FileStream stream = File.OpenRead(file))
        {
            sha256 = SHA256.HashData(stream);
        }
        using RSA privateKey = RSA.Create();
        privateKey.ImportFromPem(File.ReadAllText(args[1]));
        // Only the bare file name goes into the manifest, and the same bare name is what
        // verification expects below.
        UpdateManifest manifest = UpdateManifestSecurity.CreateSigned(
            UpdateManifestSecurity.FsRdpClientProduct,
            new Version(1, 0, 0, 0),
            Platform,
            Path.GetFileName(file),
            size,
            Convert.ToHexString(sha256),
            privateKey);
        string json = UpdateManifestSecurity.Serialize(manifest);
        Console.WriteLine($"Manifest signed by key {UpdateManifestSecurity.GetKeyId(privateKey)}:");
        Console.WriteLine(json);

        try
        {
            // Verification uses the pinned public key rather than privateKey, so it passes only
            // when the given PEM pairs with the pinned key.
            UpdateManifest verified = UpdateManifestSecurity.ParseAndVerifyPinned(
                json,
                UpdateManifestSecurity.FsRdpClientProduct,
                Platform,
                Path.GetFileName(file),
                out Version version);
            UpdateManifestSecurity.VerifyArtifact(verified, size, sha256);
            Console.WriteLine($"Verified version {version} of {verified.FileName}.");
            return 0;
        }
        catch (InvalidDataException ex)
        {
            Console.WriteLine($"Verification failed: {ex.Message}");
            return 1;
        }
    }
}
