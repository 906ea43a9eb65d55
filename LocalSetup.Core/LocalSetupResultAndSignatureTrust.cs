/*
 * Declares two immutable records: a setup run's results, and the PEM public key used for package
 * signature trust.
 */
using LocalBridge;

namespace LocalSetup.Core;

/// <summary>
/// InstallCommand is nullable, while InstallExitCode is a plain int.
/// </summary>
public sealed record LocalSetupResult(
    LocalProductUpdateManifest Manifest,
    LocalProductReleaseArtifact Artifact,
    StagedPackage StagedPackage,
    LocalSetupProcessCommand? InstallCommand,
    int InstallExitCode,
    bool RequiresReboot);

/// <summary>
/// RequireSignature defaults to true when omitted.
/// </summary>
public sealed record PackageSignatureTrust(
    string PublicKeyPem,
    bool RequireSignature = true);
