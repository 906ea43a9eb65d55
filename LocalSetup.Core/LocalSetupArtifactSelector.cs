/*
 * Picks one artifact from a release manifest for a platform. A null or blank platform counts as
 * windows, and platform and package type are compared case-insensitively. On windows an msi
 * package is preferred. The public download path also tries an exe before falling back to the
 * first artifact for the platform. Only that fallback throws InvalidOperationException when no
 * artifact matches the platform, because the package-type lookup returns null so the ?? chain can
 * continue.
 */
using System;
using System.Linq;
using LocalBridge;

namespace LocalSetup.Core;

public static class LocalSetupArtifactSelector
{
    public const string WindowsMsiPackageType = "msi";
    public const string WindowsSetupPackageType = "exe";

    public static LocalProductReleaseArtifact SelectInstallPayload(LocalProductUpdateManifest manifest, string platform)
    {
        var normalized = Normalize(platform);
        if (normalized == "windows")
        {
            // Install payloads skip the exe step. With only exe and zip windows artifacts, this
            // returns whichever comes first in manifest order.
            return SelectByPackageType(manifest, normalized, WindowsMsiPackageType) ??
                   SelectFirstPlatformArtifact(manifest, normalized);
        }

        return SelectFirstPlatformArtifact(manifest, normalized);
    }

    public static LocalProductReleaseArtifact SelectPublicDownload(LocalProductUpdateManifest manifest, string platform)
    {
        var normalized = Normalize(platform);
        if (normalized == "windows")
        {
            return SelectByPackageType(manifest, normalized, WindowsMsiPackageType) ??
                   SelectByPackageType(manifest, normalized, WindowsSetupPackageType) ??
                   SelectFirstPlatformArtifact(manifest, normalized);
        }

        return SelectFirstPlatformArtifact(manifest, normalized);
    }

    private static LocalProductReleaseArtifact? SelectByPackageType(
        LocalProductUpdateManifest manifest,
        string platform,
        string packageType)
        => manifest.Artifacts.FirstOrDefault(artifact =>
            string.Equals(artifact.Platform, platform, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(artifact.PackageType, packageType, StringComparison.OrdinalIgnoreCase));

    private static LocalProductReleaseArtifact SelectFirstPlatformArtifact(
        LocalProductUpdateManifest manifest,
        string platform)
        => manifest.Artifacts.FirstOrDefault(artifact =>
               string.Equals(artifact.Platform, platform, StringComparison.OrdinalIgnoreCase)) ??
           throw new InvalidOperationException($"Fabrikam release manifest did not include a package for platform '{platform}'.");

    /// <summary>
    /// For example, " Linux " becomes "linux". Lowering lets the exact "windows" checks above match
    /// any casing.
    /// </summary>
    private static string Normalize(string? platform)
        => string.IsNullOrWhiteSpace(platform) ? "windows" : platform.Trim().ToLowerInvariant();
}
