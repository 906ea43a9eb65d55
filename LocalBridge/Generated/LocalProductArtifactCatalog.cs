/*
 * Lists the installer artifacts the product ships: Windows x64 msi and exe packages, a universal
 * macOS pkg and an Ubuntu x64 deb. Each entry gives platform, architecture, package type, a fixed
 * path and a path template with {version}.
 */
namespace LocalBridge.Generated;

/// <summary>
/// The final flag is true for the msi, pkg and deb entries and false for the exe.
/// </summary>
public static class LocalProductArtifactCatalog
{
	/// <summary>
	/// The second path uses a {version} placeholder, for example version 1.2.0 gives
	/// windows/1.2.0/SybeDex.Setup.1.2.0.msi.
	/// </summary>
	public static IReadOnlyList<LocalProductArtifactDefinition> All { get; } = new[]
	{
		new LocalProductArtifactDefinition(
			"windows",
			"x64",
			"msi",
			"windows/SybeDex.Setup.msi",
			"windows/{version}/SybeDex.Setup.{version}.msi",
			true),
		new LocalProductArtifactDefinition(
			"windows",
			"x64",
			"exe",
			"windows/SybeDexSetup.exe",
			"windows/{version}/SybeDexSetup.{version}.exe",
			false),
		new LocalProductArtifactDefinition(
			"macos",
			"universal",
			"pkg",
			"macos/SybeDex.pkg",
			"macos/{version}/SybeDex.{version}.pkg",
			true),
		new LocalProductArtifactDefinition(
			"ubuntu",
			"x64",
			"deb",
			"ubuntu/sybedex.deb",
			"ubuntu/{version}/sybedex_{version}_amd64.deb",
			true)
	};
}
