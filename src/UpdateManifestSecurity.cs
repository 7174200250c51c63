/*
 * Builds, signs, serializes and verifies JSON manifests that describe one downloadable update
 * package. CreateSigned fills a manifest, checks its shape, and signs a newline-joined canonical
 * string of every field except Signature with RSA-PSS over SHA-256. ParseAndVerifyPinned bounds
 * and strictly parses the JSON, loads the public key embedded as a resource, and runs TryVerify.
 * TryVerify rechecks the shape, matches product, platform, file name and key ID, then checks the
 * signature. VerifyArtifact checks the downloaded size and digest against a manifest; it does no
 * signature check itself, so it relies on being given one that already passed verification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop;

/// <summary>
/// Properties map to JSON names exactly as written, since the options set no naming policy and
/// matching is case-sensitive. Missing JSON properties keep these defaults, and the shape check
/// then rejects them.
/// </summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }
    public string Product { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

public static class UpdateManifestSecurity
{
    public const int CurrentSchemaVersion = 1;
    public const string FsRdpClientProduct = "FsRdpClient";
    public const string FsSipProduct = "FSSip";
    public const string FsNotepadProduct = "FSNotepad";
    public const string SignatureAlgorithm = "RSASSA-PSS-SHA256";
    public const int MaximumManifestBytes = 16 * 1024;
    /// <summary>
    /// 200 MiB, or 209,715,200 bytes, is the largest Size the shape check accepts.
    /// </summary>
    public const long MaximumArtifactBytes = 200L * 1024 * 1024;

    /// <summary>
    /// Ordinal comparison means a differently cased name such as "fsrdpclient" is not supported.
    /// </summary>
    private static readonly HashSet<string> SupportedProducts = new(StringComparer.Ordinal)
    {
        FsRdpClientProduct,
        FsSipProduct,
        FsNotepadProduct
    };

    private static readonly HashSet<string> SupportedPlatforms = new(StringComparer.Ordinal)
    {
        "windows-x64",
        "windows-x64-portable",
        "linux-x64",
        "linux-arm64"
    };

    /// <summary>
    /// Comments, trailing commas and unknown properties all make deserialization throw
    /// JsonException, which ParseAndVerifyPinned turns into InvalidDataException. WriteIndented
    /// only affects Serialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    /// <summary>
    /// OpenPinnedPublicKey needs exactly one embedded resource whose name ends with this suffix.
    /// </summary>
    private const string PublicKeyResourceSuffix = ".UpdateSigningPublicKey.pem";

    public static UpdateManifest CreateSigned(
        string product,
        Version version,
        string platform,
        string fileName,
        long size,
        string sha256,
        RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(privateKey);
        // Keys under 3072 bits are refused before anything is built or signed.
        if (privateKey.KeySize < 3072)
        {
            throw new CryptographicException("The update signing key must contain at least 3072 RSA bits.");
        }

        // Sha256 is upper-cased because IsUpperHexSha256 accepts only '0'-'9' and 'A'-'F', so
        // lower-case hex would fail the shape check. KeyId comes from the key's public half, so it
        // equals GetKeyId of the matching public key on the verifying side.
        var manifest = new UpdateManifest
        {
            SchemaVersion = CurrentSchemaVersion,
            Product = product,
            Version = version.ToString(),
            Platform = platform,
            FileName = fileName,
            Size = size,
            Sha256 = sha256.ToUpperInvariant(),
            Algorithm = SignatureAlgorithm,
            KeyId = GetKeyId(privateKey)
        };
        // The shape check runs before signing, so CreateSigned throws rather than sign values
        // TryVerify would reject, such as a two- or three-part version.
        if (!TryValidateShape(manifest, out _, out var shapeError))
        {
            throw new ArgumentException(shapeError);
        }
        // Signature is still empty here, and CreateSigningPayload leaves it out in any case.
        byte[] signature = privateKey.SignData(
            CreateSigningPayload(manifest),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        manifest.Signature = Convert.ToBase64String(signature);
        return manifest;
    }

    public static string Serialize(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    public static UpdateManifest ParseAndVerifyPinned(
        string json,
        string expectedProduct,
        string expectedPlatform,
        string expectedFileName,
        out Version version)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The limit counts UTF-8 bytes, not characters: 16,384 bytes. An empty string gives 0 and
        // is refused before parsing.
        int byteLength = Encoding.UTF8.GetByteCount(json);
        if (byteLength <= 0 || byteLength > MaximumManifestBytes)
        {
            throw new InvalidDataException("The update manifest is empty or too large.");
        }

        UpdateManifest manifest;
        try
        {
            // A JSON literal null yields null, which becomes this InvalidDataException. It is not
            // a JsonException, so the catch below leaves it unchanged.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions)
                ?? throw new InvalidDataException("The update manifest is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The update manifest is malformed.", ex);
        }

        using RSA trustedPublicKey = OpenPinnedPublicKey();
        // The pinned key is disposed by the using declaration when the method returns or throws.
        if (!TryVerify(
                manifest,
                trustedPublicKey,
                expectedProduct,
                expectedPlatform,
                expectedFileName,
                out Version? verifiedVersion,
                out string error))
        {
            throw new InvalidDataException(error);
        }
        // A true result means the shape check parsed the version, so it is non-null here.
        version = verifiedVersion!;
        return manifest;
    }

    /// <summary>
    /// Checks run in a fixed order: shape, including a null manifest, then product, platform, file
    /// name, key ID and finally the signature. Only the first failure's message comes back in
    /// error. A null publicKey throws instead of returning false.
    /// </summary>
    public static bool TryVerify(
        UpdateManifest manifest,
        RSA publicKey,
        string expectedProduct,
        string expectedPlatform,
        string expectedFileName,
        out Version? version,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        version = null;
        error = string.Empty;
        if (!TryValidateShape(manifest, out version, out error))
        {
            return false;
        }
        if (!string.Equals(manifest.Product, expectedProduct, StringComparison.Ordinal))
        {
            error = "The update manifest belongs to a different product.";
            return false;
        }
        if (!string.Equals(manifest.Platform, expectedPlatform, StringComparison.Ordinal))
        {
            error = "The update manifest targets a different platform.";
            return false;
        }
        if (!string.Equals(manifest.FileName, expectedFileName, StringComparison.Ordinal))
        {
            error = "The update manifest names an unexpected package.";
            return false;
        }
        // KeyId is also covered by the signature, but comparing it first gives a distinct message
        // for a manifest made with another key.
        if (!string.Equals(manifest.KeyId, GetKeyId(publicKey), StringComparison.Ordinal))
        {
            error = "The update manifest was issued by an untrusted signing key.";
            return false;
        }

        try
        {
            // Base64 decoding sits inside the try so that malformed text returns false through the
            // FormatException handler.
            byte[] signature = Convert.FromBase64String(manifest.Signature);
            if (!publicKey.VerifyData(
                    CreateSigningPayload(manifest),
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pss))
            {
                error = "The update manifest signature is invalid.";
                return false;
            }
            return true;
        }
        catch (FormatException)
        {
            error = "The update manifest contains an invalid signature encoding.";
            return false;
        }
        catch (CryptographicException ex)
        {
            error = "The update manifest signature could not be verified: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// actualSha256 is the raw 32-byte digest, not hex. The method returns normally on a match and
    /// throws InvalidDataException on any mismatch.
    /// </summary>
    public static void VerifyArtifact(UpdateManifest manifest, long actualSize, ReadOnlySpan<byte> actualSha256)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (actualSize != manifest.Size)
        {
            throw new InvalidDataException("The downloaded update size does not match the signed manifest.");
        }
        byte[] expected;
        try
        {
            // Decoding can fail only for a manifest that never passed the shape check.
            expected = Convert.FromHexString(manifest.Sha256);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("The signed update checksum is malformed.", ex);
        }
        // FixedTimeEquals takes the same time wherever the bytes differ.
        if (actualSha256.Length != expected.Length ||
            !CryptographicOperations.FixedTimeEquals(actualSha256, expected))
        {
            throw new InvalidDataException("The downloaded update checksum does not match the signed manifest.");
        }
    }

    public static RSA OpenPinnedPublicKey()
    {
        // SingleOrDefault throws InvalidOperationException if several resource names match, and
        // returns null if none do.
        string? resourceName = typeof(UpdateManifestSecurity).Assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(
                PublicKeyResourceSuffix,
                StringComparison.Ordinal));
        if (resourceName is null)
        {
            throw new InvalidOperationException("The embedded update signing public key is missing.");
        }
        using Stream stream = typeof(UpdateManifestSecurity).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The embedded update signing public key cannot be read.");
        using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false);
        string pem = reader.ReadToEnd();

        // On a failed import the key is disposed here. On success, ownership passes to the caller,
        // which must dispose it.
        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The ID is the upper-case hex SHA-256 of the DER SubjectPublicKeyInfo, which is 64 characters
    /// and matches the form IsUpperHexSha256 demands. A private key yields the same ID as its
    /// public half.
    /// </summary>
    public static string GetKeyId(RSA key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }

    private static bool TryValidateShape(
        UpdateManifest? manifest,
        out Version? version,
        out string error)
    {
        version = null;
        error = string.Empty;
        if (manifest is null)
        {
            error = "The update manifest is empty.";
            return false;
        }
        // Any of the three supported products passes here, and TryVerify then narrows it to
        // expectedProduct.
        if (manifest.SchemaVersion != CurrentSchemaVersion ||
            !SupportedProducts.Contains(manifest.Product) ||
            !string.Equals(manifest.Algorithm, SignatureAlgorithm, StringComparison.Ordinal))
        {
            error = "The update manifest schema, product or signature algorithm is unsupported.";
            return false;
        }
        if (manifest.Version.Length is <= 0 or > 64 ||
            !Version.TryParse(manifest.Version, out version) ||
            version.Build < 0 ||
            version.Revision < 0 ||
            !string.Equals(manifest.Version, version.ToString(), StringComparison.Ordinal))
        {
            error = "The update manifest version is invalid.";
            return false;
        }
        if (!SupportedPlatforms.Contains(manifest.Platform))
        {
            error = "The update manifest platform is unsupported.";
            return false;
        }
        // The name must be bare: Path.GetFileName drops directory parts under the current
        // platform's rules, so "sub/app.zip" becomes "app.zip" and no longer matches.
        if (manifest.FileName.Length is <= 0 or > 128 ||
            manifest.FileName.Any(char.IsControl) ||
            !string.Equals(Path.GetFileName(manifest.FileName), manifest.FileName, StringComparison.Ordinal))
        {
            error = "The update manifest file name is invalid.";
            return false;
        }
        if (manifest.Size is <= 0 or > MaximumArtifactBytes)
        {
            error = "The update manifest file size is invalid.";
            return false;
        }
        if (!IsUpperHexSha256(manifest.Sha256) || !IsUpperHexSha256(manifest.KeyId))
        {
            error = "The update manifest checksum or key ID is invalid.";
            return false;
        }
        // A 3072-bit signature is 384 bytes, or 512 base64 characters, so 2,048 characters leaves
        // room for larger keys.
        if (manifest.Signature.Length > 2048)
        {
            error = "The update manifest signature is too large.";
            return false;
        }
        return true;
    }

    private static bool IsUpperHexSha256(string value) =>
        value.Length == 64 && value.All(character =>
            (character >= '0' && character <= '9') ||
            (character >= 'A' && character <= 'F'));

    /// <summary>
    /// Signer and verifier must build identical bytes: a fixed tag, then the fields in this order,
    /// each ended by a newline. Reordering or adding fields invalidates every existing signature.
    /// The invariant culture keeps the numbers as plain digits in every locale.
    /// </summary>
    private static byte[] CreateSigningPayload(UpdateManifest manifest)
    {
        var values = new[]
        {
            "FSRDP-UPDATE-MANIFEST",
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.Product,
            manifest.Version,
            manifest.Platform,
            manifest.FileName,
            manifest.Size.ToString(CultureInfo.InvariantCulture),
            manifest.Sha256,
            manifest.Algorithm,
            manifest.KeyId
        };
        string text = string.Join('\n', values) + "\n";
        return Encoding.UTF8.GetBytes(text);
    }
}
