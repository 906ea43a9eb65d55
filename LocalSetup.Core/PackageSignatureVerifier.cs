/*
 * Checks an RSA signature with PKCS#1 v1.5 padding over the SHA-256 of the package bytes, using a
 * PEM public key. Both streams are read in full into memory, and seekable streams are rewound
 * first. EnsureRsaSha256Async throws when the check returns false.
 */
using System.Security.Cryptography;

namespace LocalSetup.Core;

public static class PackageSignatureVerifier
{
    public static async Task<bool> VerifyRsaSha256Async(
        Stream packageStream,
        Stream signatureStream,
        string publicKeyPem,
        CancellationToken cancellationToken = default)
    {
        using var rsa = RSA.Create();
        // ImportFromPem throws when the text holds no key it can read, so a bad key ends in an
        // exception instead of a false result.
        rsa.ImportFromPem(publicKeyPem);
        // The whole package is held in memory, so memory use grows with the installer's size.
        var packageBytes = await ReadAllBytesAsync(packageStream, cancellationToken);
        var signatureBytes = await ReadAllBytesAsync(signatureStream, cancellationToken);
        return rsa.VerifyData(
            packageBytes,
            signatureBytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
    }

    public static async Task EnsureRsaSha256Async(
        Stream packageStream,
        Stream signatureStream,
        string publicKeyPem,
        CancellationToken cancellationToken = default)
    {
        var valid = await VerifyRsaSha256Async(packageStream, signatureStream, publicKeyPem, cancellationToken);
        if (!valid)
        {
            throw new InvalidOperationException("Downloaded SybeDex installer failed signature verification.");
        }
    }

    private static async Task<byte[]> ReadAllBytesAsync(Stream stream, CancellationToken cancellationToken)
    {
        // A stream that cannot seek is read from its current position.
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }
}
