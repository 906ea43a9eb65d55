using System.Security.Cryptography;
using LocalBridge;

namespace LocalSetup.Tests.LocalBridge;

public class ReleaseManifestFetchTests
{
    [Fact]
    public async Task ManifestOfTheServedChannelListsEveryPackageWithItsHash()
    {
        using var fixture = new DataServiceFixture("1.2.0", null, "msi", "exe");
        using var http = new HttpClient();
        var client = new LocalProductDataServiceSclClient(http);

        var manifest = (await client.GetLocalProductReleaseManifestAsync(fixture.Service.BaseUri, "stable")).ToUpdateManifest();

        Assert.Equal("1.2.0", manifest.Version);
        Assert.Equal(["msi", "exe"], manifest.Artifacts.Select(a => a.PackageType));
        foreach (var artifact in manifest.Artifacts)
        {
            Assert.Equal("windows", artifact.Platform);
            Assert.Null(artifact.SignatureUri);
            var served = await http.GetByteArrayAsync(artifact.PackageUri);
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(served)), artifact.Sha256);
        }

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetLocalProductReleaseManifestAsync(fixture.Service.BaseUri, "beta"));
    }
}
