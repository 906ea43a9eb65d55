/*
 * Immutable records that group local product settings: where each platform's package artifact
 * lives, the on-disk data directories and files, and the service base URIs for each environment.
 * Being records, instances compare by value.
 */
namespace LocalBridge;

public sealed record LocalProductArtifactDefinition(
    string Platform,
    string Architecture,
    string PackageType,
    string RelativePackagePath,
    string VersionedRelativePackagePathTemplate,
    bool IsRequired);

public sealed record LocalProductDataPaths(
    string RootDirectory,
    string UserRootDirectory,
    string AuthDirectory,
    string UpdatesDirectory,
    string PackageStagingDirectory,
    string RunnerDirectory,
    string LogsDirectory,
    string AuthStatePath,
    string UpdateMarkerPath);

/// <summary>
/// Pairs one environment value with its two base URIs.
/// </summary>
public sealed record LocalProductEnvironmentEndpoints(
    LocalProductEnvironment Environment,
    Uri WebPublicBaseUri,
    Uri DataServiceBaseUri);
