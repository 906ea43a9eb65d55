/*
 * Fixed table of installer artifacts: for each platform, architecture and file type, a fixed
 * relative path and one containing a {version} token.
 */
using System.Collections.Generic;

namespace LocalBridge;

public static class LocalProductArtifactCatalog
{
    /// <summary>
    /// Windows has two entries (msi and exe); the first field uses the same strings that
    /// LocalProductPlatform.Current returns.
    /// </summary>
    public static IReadOnlyList<LocalProductArtifactDefinition> All { get; } =
    [
        new("windows", "x64", "msi", "windows/SybeDex.Setup.msi", "windows/{version}/SybeDex.Setup.{version}.msi", true),
        new("windows", "x64", "exe", "windows/SybeDexSetup.exe", "windows/{version}/SybeDexSetup.{version}.exe", false),
        new("macos", "universal", "pkg", "macos/SybeDex.pkg", "macos/{version}/SybeDex.{version}.pkg", true),
        new("ubuntu", "x64", "deb", "ubuntu/sybedex.deb", "ubuntu/{version}/sybedex_{version}_amd64.deb", true),
    ];
}
