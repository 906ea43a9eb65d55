using LocalBridge;

namespace LocalSetup.Core;

public sealed record LocalSetupProcessCommand(
    string FileName,
    string Arguments,
    string WorkingDirectory);

public sealed record LocalSetupMsiOptions(
    bool CreateDesktopShortcut,
    bool CreateStartMenuItems,
    bool LaunchOnStartup);

public sealed record LocalSetupOptions(
    Uri DataServiceBaseUri,
    string ReleaseChannel,
    string Platform,
    string PackageStagingDirectory,
    LocalSetupMsiOptions MsiOptions,
    PackageSignatureTrust? SignatureTrust,
    bool AllowUnsignedPackages);

/// <summary>
/// Built with Stage, Message, Percent and IndeterminateProgress; the window reads the message as
/// Detail and the flag as IsIndeterminate.
/// </summary>
public sealed record LocalSetupProgress(
    string Stage,
    string Message,
    int Percent,
    bool IndeterminateProgress = false)
{
    public string Detail => Message;

    public bool IsIndeterminate => IndeterminateProgress;
}

public sealed record StagedPackage(
    LocalProductReleaseArtifact Artifact,
    string FilePath,
    long Length,
    string Sha256,
    string? SignaturePath);
