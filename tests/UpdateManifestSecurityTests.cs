using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace RemoteDesktop.Tests;

public sealed class UpdateManifestSecurityTests
{
    private const string Platform = "linux-x64";
    private const string FileName = "client.zip";
    /// <summary>
    /// The hash of 100 zero bytes matches the size 100 that Sign records.
    /// </summary>
    private static readonly byte[] ArtifactHash = SHA256.HashData(new byte[100]);

    [Fact]
    public void PinnedKeyVerifiesManifestSignedWithDevelopmentKey()
    {
        using RSA privateKey = OpenDevelopmentPrivateKey();
        using RSA pinnedKey = UpdateManifestSecurity.OpenPinnedPublicKey();
        UpdateManifest signed = Sign(privateKey);
        // Equal key ids show the development key pairs with the pinned public key, which the
        // pinned parse below relies on.
        Assert.Equal(UpdateManifestSecurity.GetKeyId(pinnedKey), signed.KeyId);

        UpdateManifest parsed = UpdateManifestSecurity.ParseAndVerifyPinned(
            UpdateManifestSecurity.Serialize(signed),
            UpdateManifestSecurity.FsRdpClientProduct,
            Platform,
            FileName,
            out Version version);

        Assert.Equal(new Version(1, 2, 3, 4), version);
        Assert.Equal(signed.Signature, parsed.Signature);
    }

    [Fact]
    public void PinnedVerificationRefusesChangedSignedField()
    {
        using RSA privateKey = OpenDevelopmentPrivateKey();
        string json = UpdateManifestSecurity.Serialize(Sign(privateKey));
        // The NotEqual check confirms the replacement matched the serialized text before the
        // signature is expected to fail.
        string changed = json.Replace("\"Size\": 100,", "\"Size\": 101,");
        Assert.NotEqual(json, changed);

        var error = Assert.Throws<InvalidDataException>(() => ParsePinned(changed));
        Assert.Equal("The update manifest signature is invalid.", error.Message);
    }

    [Theory]
    [InlineData(UpdateManifestSecurity.FsRdpClientProduct, Platform, FileName, false, "")]
    [InlineData(UpdateManifestSecurity.FsSipProduct, Platform, FileName, false, "different product")]
    [InlineData(UpdateManifestSecurity.FsRdpClientProduct, "linux-arm64", FileName, false, "different platform")]
    [InlineData(UpdateManifestSecurity.FsRdpClientProduct, Platform, "other.zip", false, "unexpected package")]
    [InlineData(UpdateManifestSecurity.FsRdpClientProduct, Platform, FileName, true, "untrusted signing key")]
    public void TryVerifyChecksExpectationsAndKey(string product, string platform, string fileName, bool otherKey, string expectedError)
    {
        using RSA privateKey = OpenDevelopmentPrivateKey();
        using RSA publicKey = otherKey ? RSA.Create(2048) : RSA.Create();
        // The untrusted case uses a freshly generated 2048-bit key; otherwise only the public half
        // of the development key is imported.
        if (!otherKey)
        {
            publicKey.ImportSubjectPublicKeyInfo(privateKey.ExportSubjectPublicKeyInfo(), out _);
        }

        bool verified = UpdateManifestSecurity.TryVerify(
            Sign(privateKey), publicKey, product, platform, fileName, out _, out string error);

        // An empty expected error marks the accepted case, and Assert.Contains with an empty
        // string holds for any error text.
        Assert.Equal(expectedError.Length == 0, verified);
        Assert.Contains(expectedError, error);
    }

    [Fact]
    public void PinnedVerificationRefusesUnknownMemberAndOversizedJson()
    {
        using RSA privateKey = OpenDevelopmentPrivateKey();
        string json = UpdateManifestSecurity.Serialize(Sign(privateKey));

        // Drops the serialized opening brace and puts an unknown member first, so the parse must
        // fail with a JsonException inside.
        var unknown = Assert.Throws<InvalidDataException>(() => ParsePinned("{\"Extra\": 1," + json.TrimStart()[1..]));
        Assert.IsType<JsonException>(unknown.InnerException);
        var oversized = Assert.Throws<InvalidDataException>(
            () => ParsePinned(json + new string(' ', UpdateManifestSecurity.MaximumManifestBytes)));
        Assert.Equal("The update manifest is empty or too large.", oversized.Message);
    }

    [Fact]
    public void CreateSignedRefusesShortKeyAndThreePartVersion()
    {
        using RSA shortKey = RSA.Create(2048);
        // A fresh 2048-bit key is refused with CryptographicException, while the development key
        // signs without error in these tests.
        Assert.Throws<CryptographicException>(() => Sign(shortKey));

        using RSA privateKey = OpenDevelopmentPrivateKey();
        // A three-part version is refused with ArgumentException; every manifest signed here uses
        // four parts.
        Assert.Throws<ArgumentException>(() => UpdateManifestSecurity.CreateSigned(
            UpdateManifestSecurity.FsRdpClientProduct, new Version(1, 2, 3), Platform, FileName, 100,
            Convert.ToHexString(ArtifactHash), privateKey));
    }

    [Fact]
    public void VerifyArtifactChecksSizeAndHash()
    {
        using RSA privateKey = OpenDevelopmentPrivateKey();
        UpdateManifest manifest = Sign(privateKey);

        // The matching size and hash pass without an exception, and each mismatch below throws
        // with a message naming what differed.
        UpdateManifestSecurity.VerifyArtifact(manifest, 100, ArtifactHash);
        var size = Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyArtifact(manifest, 101, ArtifactHash));
        Assert.Contains("size", size.Message);
        var hash = Assert.Throws<InvalidDataException>(
            () => UpdateManifestSecurity.VerifyArtifact(manifest, 100, SHA256.HashData(new byte[101])));
        Assert.Contains("checksum", hash.Message);
    }

    private static RSA OpenDevelopmentPrivateKey()
    {
        var key = RSA.Create();
        // The PEM is read from the test output directory, so the build must place it there.
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UpdateSigningDevelopmentPrivateKey.pem")));
        return key;
    }

    // Lower-case hex on purpose: CreateSigned stores the checksum upper-cased.
    private static UpdateManifest Sign(RSA privateKey) => UpdateManifestSecurity.CreateSigned(
        UpdateManifestSecurity.FsRdpClientProduct, new Version(1, 2, 3, 4), Platform, FileName, 100,
        Convert.ToHexString(ArtifactHash).ToLowerInvariant(), privateKey);

    /// <summary>
    /// Every parse checks against the same product, platform and file name that Sign wrote, so only
    /// the JSON text differs between calls.
    /// </summary>
    private static UpdateManifest ParsePinned(string json) => UpdateManifestSecurity.ParseAndVerifyPinned(
        json, UpdateManifestSecurity.FsRdpClientProduct, Platform, FileName, out _);
}
