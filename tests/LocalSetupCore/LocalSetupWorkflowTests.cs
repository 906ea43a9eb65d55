using LocalBridge;
using LocalSetup.Core;

namespace LocalSetup.Tests.LocalSetupCore;

public sealed class LocalSetupWorkflowTests : IDisposable
{
    private readonly string _staging = Directory.CreateTempSubdirectory("sybedex-staging-").FullName;
    private readonly HttpClient _http = new();

    static LocalSetupWorkflowTests()
    {
        // The workflow starts "msiexec.exe" by name; the Windows Installer stand-in answers here.
        var stubs = Path.Combine(DataServiceFixture.RepositoryRoot, "stubs", "bin");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_staging, recursive: true);
    }

    private sealed class RecordingProgress : IProgress<LocalSetupProgress>
    {
        public List<LocalSetupProgress> Reports { get; } = new();

        public void Report(LocalSetupProgress value) => Reports.Add(value);
    }

    private sealed class FixedExitCodeRunner(int exitCode) : ILocalSetupProcessRunner
    {
        public Task<int> RunAsync(LocalSetupProcessCommand command, CancellationToken cancellationToken = default) => Task.FromResult(exitCode);
    }

    private LocalSetupOptions Options(Uri dataService, PackageSignatureTrust? trust, bool allowUnsigned = false) =>
        new(dataService, "stable", "windows", _staging, new LocalSetupMsiOptions(true, false, true), trust, allowUnsigned);

    [Fact]
    public async Task InstallFetchesVerifiesAndRunsTheSignedMsi()
    {
        using var fixture = new DataServiceFixture("2.0.1", DataServiceFixture.DevelopmentPrivateKey, "exe", "msi");
        var trust = new PackageSignatureTrust(DataServiceFixture.DevelopmentPublicKey);
        var progress = new RecordingProgress();

        var result = await new LocalSetupWorkflow(_http, trust).InstallAsync(Options(fixture.Service.BaseUri, trust), progress);

        Assert.Equal("2.0.1", result.Manifest.Version);
        Assert.Equal("msi", result.Artifact.PackageType);
        Assert.Equal(Path.Combine(_staging, "SybeDex.Setup.2.0.1.msi"), result.StagedPackage.FilePath);
        Assert.Equal(File.ReadAllBytes(Path.Combine(fixture.PackageDirectory, "windows", "2.0.1", "SybeDex.Setup.2.0.1.msi")), File.ReadAllBytes(result.StagedPackage.FilePath));
        Assert.True(File.Exists(result.StagedPackage.SignaturePath));
        Assert.Equal($"/i \"{result.StagedPackage.FilePath}\" /qn /norestart MERTEKCREATEDESKTOPSHORTCUT=1 MERTEKCREATESTARTMENUITEMS=0 MERTEKLAUNCHONSTARTUP=1", result.InstallCommand!.Arguments);
        Assert.Equal(0, result.InstallExitCode);
        Assert.False(result.RequiresReboot);

        var stages = progress.Reports.Select(p => (p.Stage, p.Percent)).Where(p => p.Stage != "download" || p.Percent == 15).ToArray();
        Assert.Equal([("manifest", 5), ("manifest", 10), ("download", 15), ("verify", 60), ("verify", 64), ("ready", 70), ("install", 75), ("complete", 100)], stages);
        Assert.True(progress.Reports.Single(p => p.Stage == "install").IsIndeterminate);
    }

    [Fact]
    public async Task WithoutTrustSetupRefusesBeforeAnyRequest()
    {
        var unreachable = new Uri("http://127.0.0.1:1/");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new LocalSetupWorkflow(_http, null).InstallAsync(Options(unreachable, null)));

        Assert.Contains("signature trust", error.Message);
    }

    [Fact]
    public async Task TrustInTheOptionsHoldsWhenTheWorkflowWasBuiltWithout()
    {
        using var fixture = new DataServiceFixture("2.0.5", null, "msi");
        var trust = new PackageSignatureTrust(DataServiceFixture.DevelopmentPublicKey);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new LocalSetupWorkflow(_http, null).InstallAsync(Options(fixture.Service.BaseUri, trust)));

        Assert.Contains("requires a signature URI", error.Message);
        Assert.Empty(Directory.EnumerateFiles(_staging));
    }

    [Fact]
    public async Task UnsignedPackageInstallsWhenAllowed()
    {
        using var fixture = new DataServiceFixture("2.0.2", null, "msi");

        var result = await new LocalSetupWorkflow(_http, null).InstallAsync(Options(fixture.Service.BaseUri, null, allowUnsigned: true));

        Assert.Null(result.StagedPackage.SignaturePath);
        Assert.Equal(0, result.InstallExitCode);
    }

    [Fact]
    public async Task ManifestWithoutAnMsiForWindowsIsRefused()
    {
        using var fixture = new DataServiceFixture("2.0.3", null, "exe");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new LocalSetupWorkflow(_http, null).InstallAsync(Options(fixture.Service.BaseUri, null, allowUnsigned: true)));

        Assert.Contains("requires an MSI", error.Message);
        Assert.Empty(Directory.EnumerateFiles(_staging));
    }

    [Fact]
    public async Task InstallerExitCodesDecideRebootOrFailure()
    {
        using var fixture = new DataServiceFixture("2.0.4", null, "msi");

        var reboot = await new LocalSetupWorkflow(_http, null, new FixedExitCodeRunner(3010)).InstallAsync(Options(fixture.Service.BaseUri, null, allowUnsigned: true));
        Assert.True(reboot.RequiresReboot);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new LocalSetupWorkflow(_http, null, new FixedExitCodeRunner(1603)).InstallAsync(Options(fixture.Service.BaseUri, null, allowUnsigned: true)));
        Assert.Contains("1603", error.Message);
    }
}
