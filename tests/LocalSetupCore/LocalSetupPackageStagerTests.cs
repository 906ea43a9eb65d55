using LocalBridge;
using LocalSetup.Core;

namespace LocalSetup.Tests.LocalSetupCore;

public sealed class LocalSetupPackageStagerTests : IDisposable
{
    private readonly string _staging = Directory.CreateTempSubdirectory("sybedex-stager-").FullName;
    private readonly HttpClient _http = new();
    private readonly DataServiceFixture _fixture = new("3.1.0", DataServiceFixture.DevelopmentPrivateKey, "msi", "exe");

    public void Dispose()
    {
        _fixture.Dispose();
        _http.Dispose();
        Directory.Delete(_staging, recursive: true);
    }

    private async Task<IReadOnlyList<LocalProductReleaseArtifact>> ServedArtifactsAsync() =>
        (await new DataServiceManifestClient(_http).GetManifestAsync(_fixture.Service.BaseUri, "stable")).Artifacts;

    private async Task AssertRefusedAndCleanedAsync(LocalProductReleaseArtifact artifact, string expectedMessage)
    {
        var stager = new LocalSetupPackageStager(_http, new PackageSignatureTrust(DataServiceFixture.DevelopmentPublicKey));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => stager.StageAsync(artifact, _staging));

        Assert.Contains(expectedMessage, error.Message);
        Assert.Empty(Directory.EnumerateFiles(_staging));
    }

    [Fact]
    public async Task HashMismatchIsRefusedAndLeavesNoFiles()
    {
        var msi = (await ServedArtifactsAsync())[0];
        await AssertRefusedAndCleanedAsync(msi with { Sha256 = new string('0', 64) }, "SHA-256");
    }

    [Fact]
    public async Task SignatureOfAnotherPackageIsRefusedAndLeavesNoFiles()
    {
        var artifacts = await ServedArtifactsAsync();
        await AssertRefusedAndCleanedAsync(artifacts[0] with { SignatureUri = artifacts[1].SignatureUri }, "signature verification");
    }

    [Fact]
    public async Task MissingSignatureUriWhileRequiredIsRefusedAndLeavesNoFiles()
    {
        var msi = (await ServedArtifactsAsync())[0];
        await AssertRefusedAndCleanedAsync(msi with { SignatureUri = null }, "requires a signature URI");
    }
}
