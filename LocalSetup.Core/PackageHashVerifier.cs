/*
 * Hashes a stream with SHA-256 from its current position to the end and compares the lowercase hex
 * result with an expected value. Callers must rewind the stream first. EnsureSha256Async turns a
 * mismatch into an exception.
 */
using System.Security.Cryptography;

namespace LocalSetup.Core;

public static class PackageHashVerifier
{
    public static async Task<string> ComputeSha256Async(Stream stream, CancellationToken cancellationToken = default)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
        // Gives 64 lowercase hex characters.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    public static async Task<bool> VerifySha256Async(
        Stream stream,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        var actualSha256 = await ComputeSha256Async(stream, cancellationToken);
        // Case is ignored, so an uppercase manifest hash still matches; a null expected value
        // compares unequal and fails.
        return string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task EnsureSha256Async(
        Stream stream,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        var valid = await VerifySha256Async(stream, expectedSha256, cancellationToken);
        if (!valid)
        {
            throw new InvalidOperationException("Downloaded SybeDex installer failed SHA-256 verification.");
        }
    }
}
