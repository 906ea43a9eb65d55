/*
 * Downloads a release package into a staging folder, checks its SHA-256 against the manifest
 * value, and, when signature trust applies, downloads a detached signature to "<package>.sig" and
 * verifies it. Progress moves from 15% through 58% during download, then 60% and 64% during
 * checks, and ends at 70%. The package FileStream stays open from download through verification,
 * and each check rewinds it. Any failure, including cancellation, deletes both staged files and
 * rethrows.
 */
using LocalBridge;

namespace LocalSetup.Core;

public sealed class LocalSetupPackageStager
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only when StageAsync is given no trust of its own.
    /// </summary>
    private readonly PackageSignatureTrust? _signatureTrust;

    public LocalSetupPackageStager(HttpClient httpClient, PackageSignatureTrust? signatureTrust)
    {
        _httpClient = httpClient;
        _signatureTrust = signatureTrust;
    }

    /// <summary>
    /// A trust passed per call overrides the one given to the constructor. The returned hash is the
    /// manifest value lowercased, which matches the file because the comparison ignores case.
    /// </summary>
    public async Task<StagedPackage> StageAsync(
        LocalProductReleaseArtifact artifact,
        string stagingDirectory,
        IProgress<LocalSetupProgress>? progress = null,
        CancellationToken cancellationToken = default,
        PackageSignatureTrust? signatureTrust = null)
    {
        Directory.CreateDirectory(stagingDirectory);
        // FileMode.Create below overwrites an earlier download with the same file name.
        var filePath = Path.Combine(stagingDirectory, GetPackageFileName(artifact.PackageUri));
        var signatureFilePath = filePath + ".sig";
        try
        {
            progress?.Report(new LocalSetupProgress(
                Stage: "download",
                Message: "Downloading SybeDex installer.",
                Percent: 15));
            // ResponseHeadersRead streams the body instead of buffering it all; a non-success
            // status throws here and reaches the cleanup in the catch.
            using var response = await _httpClient.GetAsync(artifact.PackageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // ReadWrite is needed because the same stream is read back for hashing and signature
            // checking; FileShare.None keeps the file from being opened elsewhere until it is
            // closed.
            await using var packageStream = new FileStream(
                filePath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 81920,
                options: FileOptions.Asynchronous);
            await using var downloadStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await CopyWithProgressAsync(
                downloadStream,
                packageStream,
                response.Content.Headers.ContentLength,
                progress,
                cancellationToken);
            progress?.Report(new LocalSetupProgress(
                Stage: "verify",
                Message: "Checking installer download.",
                Percent: 60));
            // After the copy the position is at the end, and hashing from there would cover no
            // bytes.
            packageStream.Position = 0;
            await PackageHashVerifier.EnsureSha256Async(packageStream, artifact.Sha256, cancellationToken);
            var signaturePath = await VerifySignatureIfConfiguredAsync(
                signatureTrust ?? _signatureTrust,
                artifact,
                packageStream,
                signatureFilePath,
                progress,
                cancellationToken);
            progress?.Report(new LocalSetupProgress(
                Stage: "ready",
                Message: "Installer package is ready.",
                Percent: 70));

            // Length is read here, while the stream is still open.
            return new StagedPackage(
                artifact,
                filePath,
                packageStream.Length,
                artifact.Sha256.ToLowerInvariant(),
                signaturePath);
        }
        catch
        {
            // The using declarations belong to the try block, so both streams are closed before
            // this runs and the files can be deleted.
            DeleteIfPresent(filePath);
            DeleteIfPresent(signatureFilePath);
            throw;
        }
    }

    /// <summary>
    /// With no trust, verification is skipped and null is returned; with trust but no signature
    /// URI, it throws only when a signature is required. Otherwise it returns the path of the
    /// verified signature file.
    /// </summary>
    private async Task<string?> VerifySignatureIfConfiguredAsync(
        PackageSignatureTrust? signatureTrust,
        LocalProductReleaseArtifact artifact,
        FileStream packageStream,
        string signatureFilePath,
        IProgress<LocalSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (signatureTrust is null)
        {
            return null;
        }

        if (artifact.SignatureUri is null)
        {
            if (signatureTrust.RequireSignature)
            {
                throw new InvalidOperationException("Downloaded SybeDex installer requires a signature URI.");
            }

            return null;
        }

        progress?.Report(new LocalSetupProgress(
            Stage: "verify",
            Message: "Checking installer signature.",
            Percent: 64));
        using var signatureResponse = await _httpClient.GetAsync(
            artifact.SignatureUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        signatureResponse.EnsureSuccessStatusCode();

        await using var signatureFileStream = new FileStream(
            signatureFilePath,
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 81920,
            options: FileOptions.Asynchronous);
        await using var signatureStream = await signatureResponse.Content.ReadAsStreamAsync(cancellationToken);
        await signatureStream.CopyToAsync(signatureFileStream, cancellationToken);
        // Both streams sit at their ends here, the signature after its copy and the package after
        // hashing.
        signatureFileStream.Position = 0;
        packageStream.Position = 0;
        await PackageSignatureVerifier.EnsureRsaSha256Async(
            packageStream,
            signatureFileStream,
            signatureTrust.PublicKeyPem,
            cancellationToken);

        return signatureFilePath;
    }

    /// <summary>
    /// Reports at most once every 250 ms. Because the last report time starts at MinValue, the
    /// first chunk always reports; chunks that arrive within 250 ms of the last report are written
    /// but not reported.
    /// </summary>
    private static async Task CopyWithProgressAsync(
        Stream source,
        Stream destination,
        long? totalBytes,
        IProgress<LocalSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long receivedBytes = 0;
        var lastProgressAt = DateTimeOffset.MinValue;

        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            // A read of zero bytes marks the end of the response body.
            if (read <= 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            receivedBytes += read;

            var now = DateTimeOffset.UtcNow;
            if ((now - lastProgressAt).TotalMilliseconds < 250)
            {
                continue;
            }

            lastProgressAt = now;
            var percent = ResolveDownloadPercent(receivedBytes, totalBytes);
            // A missing or zero Content-Length switches to the message that shows only the bytes
            // received.
            var message = totalBytes is > 0
                ? $"Downloading SybeDex installer: {FormatBytes(receivedBytes)} of {FormatBytes(totalBytes.Value)}."
                : $"Downloading SybeDex installer: {FormatBytes(receivedBytes)} received.";
            progress?.Report(new LocalSetupProgress(
                Stage: "download",
                Message: message,
                Percent: percent));
        }
    }

    /// <summary>
    /// Maps the download onto 15–58% so it stays below the 60% verify step. Example: 50 of 100 MB
    /// gives 15 + Math.Round(21.5) = 15 + 22 = 37. Receiving more bytes than announced is capped at
    /// 58, and an unknown total gives a fixed 35.
    /// </summary>
    private static int ResolveDownloadPercent(long receivedBytes, long? totalBytes)
    {
        if (totalBytes is null or <= 0)
        {
            return 35;
        }

        return Math.Max(15, Math.Min(58, 15 + (int)Math.Round((double)receivedBytes / totalBytes.Value * 43)));
    }

    /// <summary>
    /// Uses 1024-based units with one decimal, so 1,572,864 bytes gives "1.5 MB"; the decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824)
        {
            return $"{bytes / 1_073_741_824.0:0.0} GB";
        }

        if (bytes >= 1_048_576)
        {
            return $"{bytes / 1_048_576.0:0.0} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        return $"{bytes} bytes";
    }

    private static string GetPackageFileName(Uri packageUri)
    {
        // LocalPath leaves out the query, so ".../files/setup.msi?x=1" gives "setup.msi"; a URI
        // ending in "/" gives an empty name and the fixed default.
        var fileName = Path.GetFileName(packageUri.LocalPath);
        return string.IsNullOrWhiteSpace(fileName) ? "SybeDex.Setup.msi" : fileName;
    }

    private static void DeleteIfPresent(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}
