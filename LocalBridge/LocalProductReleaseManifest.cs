namespace LocalBridge;

/// <summary>
/// The release manifest row the data service returns, one member per column of the
/// LocalProductReleaseManifestContainer schema.
/// </summary>
public sealed class LocalProductReleaseManifestContainer
{
    public string ProductName { get; set; } = string.Empty;
    public string ReleaseChannel { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string MinimumSupportedVersion { get; set; } = string.Empty;
    public DateTimeOffset PublishedUtc { get; set; }
    public List<LocalProductReleaseArtifactInfo> Artifacts { get; set; } = new();

    /// <summary>
    /// Architecture and IsRequired are dropped here. new Uri throws UriFormatException for an empty
    /// or relative PackageUri, while a blank SignatureUri becomes null instead of throwing.
    /// </summary>
    public LocalProductUpdateManifest ToUpdateManifest() => new(
        Version,
        Artifacts.Select(artifact => new LocalProductReleaseArtifact(
            artifact.Platform,
            artifact.PackageType,
            new Uri(artifact.PackageUri),
            artifact.Sha256,
            string.IsNullOrWhiteSpace(artifact.SignatureUri) ? null : new Uri(artifact.SignatureUri))).ToArray());
}

/// <summary>
/// One package of a release, one member per column of the LocalProductReleaseArtifactInfo schema.
/// </summary>
public sealed class LocalProductReleaseArtifactInfo
{
    public string Platform { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public string PackageType { get; set; } = string.Empty;
    public string PackageUri { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// This is the only nullable column in the schema. A null or whitespace value yields an
    /// artifact with no signature URI.
    /// </summary>
    public string? SignatureUri { get; set; }
    public bool IsRequired { get; set; }
}

public sealed record LocalProductUpdateManifest(
    string Version,
    IReadOnlyList<LocalProductReleaseArtifact> Artifacts);

public sealed record LocalProductReleaseArtifact(
    string Platform,
    string PackageType,
    Uri PackageUri,
    string Sha256,
    Uri? SignatureUri);
