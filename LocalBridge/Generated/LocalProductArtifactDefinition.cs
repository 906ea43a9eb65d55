/*
 * Immutable record describing one package by platform, architecture and type, with its relative
 * paths and a required flag.
 */
namespace LocalBridge.Generated;

public sealed record LocalProductArtifactDefinition(
    string Platform,
    string Architecture,
    string PackageType,
    string RelativePackagePath,
    string VersionedRelativePackagePathTemplate,
    bool IsRequired);
