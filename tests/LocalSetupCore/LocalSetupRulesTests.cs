using System.Security.Cryptography;
using System.Text;
using LocalBridge;
using LocalSetup.Core;

namespace LocalSetup.Tests.LocalSetupCore;

public class LocalSetupRulesTests
{
    private static LocalProductReleaseArtifact Artifact(string platform, string type) =>
        new(platform, type, new Uri($"http://127.0.0.1/{platform}.{type}"), "00", null);

    [Fact]
    public void InstallPayloadPrefersMsiAndPublicDownloadRanksMsiThenExe()
    {
        var manifest = new LocalProductUpdateManifest("1.0.0",
        [
            Artifact("ubuntu", "deb"), Artifact("windows", "zip"), Artifact("windows", "exe"), Artifact("windows", "msi"),
        ]);
        var withoutMsi = manifest with { Artifacts = manifest.Artifacts.Take(3).ToArray() };
        var zipOnly = manifest with { Artifacts = manifest.Artifacts.Take(2).ToArray() };

        Assert.Equal("msi", LocalSetupArtifactSelector.SelectInstallPayload(manifest, "  ").PackageType);
        Assert.Equal("zip", LocalSetupArtifactSelector.SelectInstallPayload(withoutMsi, "windows").PackageType);
        Assert.Equal("msi", LocalSetupArtifactSelector.SelectPublicDownload(manifest, null!).PackageType);
        Assert.Equal("exe", LocalSetupArtifactSelector.SelectPublicDownload(withoutMsi, " Windows ").PackageType);
        Assert.Equal("zip", LocalSetupArtifactSelector.SelectPublicDownload(zipOnly, "WINDOWS").PackageType);
        Assert.Equal("deb", LocalSetupArtifactSelector.SelectInstallPayload(manifest, " Ubuntu ").PackageType);
        Assert.Throws<InvalidOperationException>(() => LocalSetupArtifactSelector.SelectPublicDownload(manifest, "macos"));
    }

    [Fact]
    public void MsiCommandCarriesTheQuotedPathSilentSwitchesAndProperties()
    {
        var path = Path.Combine(Path.GetTempPath(), "with space", "SybeDex.Setup.msi");

        var command = LocalSetupMsiCommandFactory.CreateInstallCommand(path, new LocalSetupMsiOptions(false, true, false));

        Assert.Equal("msiexec.exe", command.FileName);
        Assert.Equal($"/i \"{path}\" /qn /norestart MERTEKCREATEDESKTOPSHORTCUT=0 MERTEKCREATESTARTMENUITEMS=1 MERTEKLAUNCHONSTARTUP=0", command.Arguments);
        Assert.Equal(Path.GetDirectoryName(path), command.WorkingDirectory);
        Assert.Throws<ArgumentException>(() => LocalSetupMsiCommandFactory.CreateInstallCommand(" ", new LocalSetupMsiOptions(true, true, true)));
    }

    [Fact]
    public async Task HashAndSignatureVerifiersMatchAndRefuse()
    {
        var package = Encoding.UTF8.GetBytes("package bytes");
        var hash = Convert.ToHexString(SHA256.HashData(package));
        Assert.True(await PackageHashVerifier.VerifySha256Async(new MemoryStream(package), hash.ToUpperInvariant()));
        Assert.False(await PackageHashVerifier.VerifySha256Async(new MemoryStream(package), hash[..^1] + "0"));

        using var key = RSA.Create();
        key.ImportFromPem(DataServiceFixture.DevelopmentPrivateKey);
        var signature = key.SignData(package, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var publicKey = DataServiceFixture.DevelopmentPublicKey;
        Assert.True(await PackageSignatureVerifier.VerifyRsaSha256Async(new MemoryStream(package), new MemoryStream(signature), publicKey));
        Assert.False(await PackageSignatureVerifier.VerifyRsaSha256Async(new MemoryStream(Encoding.UTF8.GetBytes("other bytes")), new MemoryStream(signature), publicKey));
    }
}
