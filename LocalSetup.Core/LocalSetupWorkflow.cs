/*
 * Runs a full install. It enforces the signature policy, reads the release manifest for the
 * channel, and picks the payload for the platform. It then has the stager download and verify the
 * package, builds an msiexec command for it, runs that command, and turns the exit code into a
 * result or an exception. Progress goes from 5% to 100% in a fixed order, and the stager fills the
 * 15–70% range.
 */
using LocalBridge;

namespace LocalSetup.Core;

public sealed class LocalSetupWorkflow
{
    /// <summary>
    /// 0 means success, and 3010 means success with a reboot pending, which is surfaced as
    /// RequiresReboot.
    /// </summary>
    private static readonly int[] SuccessfulMsiExitCodes = [0, 3010];
    private readonly DataServiceManifestClient _manifestClient;
    private readonly LocalSetupPackageStager _packageStager;
    private readonly ILocalSetupProcessRunner _processRunner;

    /// <summary>
    /// Collaborators left null are built here. The HTTP client is shared by manifest and download,
    /// and signatureTrust is used only when the stager is created here and the options carry none.
    /// </summary>
    public LocalSetupWorkflow(
        HttpClient httpClient,
        PackageSignatureTrust? signatureTrust,
        ILocalSetupProcessRunner? processRunner = null,
        DataServiceManifestClient? manifestClient = null,
        LocalSetupPackageStager? packageStager = null)
    {
        _manifestClient = manifestClient ?? new DataServiceManifestClient(httpClient);
        _packageStager = packageStager ?? new LocalSetupPackageStager(httpClient, signatureTrust);
        _processRunner = processRunner ?? new LocalSetupProcessRunner();
    }

    public async Task<LocalSetupResult> InstallAsync(
        LocalSetupOptions options,
        IProgress<LocalSetupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Passing this check with no trust in the options does not always skip signature checks,
        // because the stager then falls back to the trust it was constructed with.
        if (options.SignatureTrust is null && !options.AllowUnsignedPackages)
        {
            throw new InvalidOperationException(
                "SybeDex setup requires package signature trust unless unsigned packages are explicitly allowed for local testing.");
        }

        progress?.Report(new LocalSetupProgress(
            Stage: "manifest",
            Message: "Checking the latest SybeDex release.",
            Percent: 5));
        var manifest = await _manifestClient.GetManifestAsync(
            options.DataServiceBaseUri,
            options.ReleaseChannel,
            cancellationToken);
        // For a platform named "windows" (case ignored), a payload type other than msi is
        // rejected; other platform names skip this type check.
        var artifact = LocalSetupArtifactSelector.SelectInstallPayload(manifest, options.Platform);
        if (!string.Equals(artifact.PackageType, "msi", StringComparison.OrdinalIgnoreCase)
            && string.Equals(options.Platform, "windows", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Windows setup requires an MSI payload in the SybeDex release manifest.");
        }

        progress?.Report(new LocalSetupProgress(
            Stage: "manifest",
            Message: $"Latest release: {manifest.Version}.",
            Percent: 10));
        // Staging throws on a download, hash or signature failure, so the installer never runs on
        // an unverified file.
        var stagedPackage = await _packageStager.StageAsync(
            artifact,
            options.PackageStagingDirectory,
            progress,
            cancellationToken,
            options.SignatureTrust);
        var installCommand = LocalSetupMsiCommandFactory.CreateInstallCommand(stagedPackage.FilePath, options.MsiOptions);
        progress?.Report(new LocalSetupProgress(
            Stage: "install",
            Message: "Installing SybeDex for this Windows user.",
            Percent: 75,
            IndeterminateProgress: true));
        // Any code outside 0 and 3010 throws. The staged package stays in the staging directory
        // after both success and installer failure.
        var exitCode = await _processRunner.RunAsync(installCommand, cancellationToken);
        if (!SuccessfulMsiExitCodes.Contains(exitCode))
        {
            throw new InvalidOperationException($"SybeDex installer exited with code {exitCode}.");
        }

        progress?.Report(new LocalSetupProgress(
            Stage: "complete",
            Message: "SybeDex installation completed.",
            Percent: 100));

        return new LocalSetupResult(
            manifest,
            artifact,
            stagedPackage,
            installCommand,
            exitCode,
            RequiresReboot: exitCode == 3010);
    }
}
