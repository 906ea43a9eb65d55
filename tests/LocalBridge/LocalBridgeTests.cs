using LocalBridge;

namespace LocalSetup.Tests.LocalBridge;

public class LocalBridgeTests
{
    [Fact]
    public void DataPathsFollowOverridesAndTheXdgDefault()
    {
        var root = Path.Combine(Path.GetTempPath(), "sybedex-root-" + Guid.NewGuid());
        var relative = LocalProductDataPathResolver.Resolve("relative-root", "  ");
        Assert.Equal(Path.GetFullPath("relative-root"), relative.RootDirectory);
        Assert.Equal(Path.Combine(Path.GetFullPath("relative-root"), "user"), relative.UserRootDirectory);

        var paths = LocalProductDataPathResolver.Resolve(root, Path.Combine(root, "people"));
        Assert.Equal(Path.Combine(root, "people", "auth", "session.json"), paths.AuthStatePath);
        Assert.Equal(Path.Combine(root, "updates", "packages"), paths.PackageStagingDirectory);
        LocalProductDataPathResolver.EnsureExists(paths);
        Assert.All(new[] { paths.AuthDirectory, paths.PackageStagingDirectory, paths.RunnerDirectory, paths.LogsDirectory }, path => Assert.True(Directory.Exists(path)));
        Directory.Delete(root, recursive: true);

        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            Assert.Equal(Path.Combine(root, "sybedex"), LocalProductDataPathResolver.Resolve(" ").RootDirectory);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", " ");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var fallback = LocalProductDataPathResolver.Resolve();
            Assert.Equal(Path.Combine(home, ".local", "share", "sybedex"), fallback.RootDirectory);
            Assert.Equal(fallback.RootDirectory, fallback.UserRootDirectory);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void EnvironmentNamesResolveToTheirEndpoints()
    {
        Assert.Equal(LocalProductEnvironment.Development, LocalProductEnvironmentCatalog.Resolve(" DEV ").Environment);
        Assert.Equal(LocalProductEnvironment.Development, LocalProductEnvironmentCatalog.Resolve("Local").Environment);
        Assert.Equal(LocalProductEnvironment.Staging, LocalProductEnvironmentCatalog.Resolve("stage").Environment);
        Assert.Equal(LocalProductEnvironment.Production, LocalProductEnvironmentCatalog.Resolve("Prod").Environment);
        Assert.Equal(new Uri("https://data.sybedex.example/"), LocalProductEnvironmentCatalog.Resolve("   ").DataServiceBaseUri);
        Assert.Throws<InvalidOperationException>(() => LocalProductEnvironmentCatalog.Resolve("qa"));

        Assert.Equal(new Uri(LocalProductEnvironmentCatalog.StagingDownloadBaseUrl), LocalProductEnvironmentCatalog.ResolveDownloadBaseUri("staging"));
        Assert.Equal(new Uri(LocalProductEnvironmentCatalog.ProductionDownloadBaseUrl), LocalProductEnvironmentCatalog.ResolveDownloadBaseUri(""));
    }

    [Fact]
    public void CurrentPlatformFollowsTheOperatingSystem()
    {
        Assert.Equal(OperatingSystem.IsWindows() ? LocalProductPlatform.Windows : OperatingSystem.IsMacOS() ? LocalProductPlatform.MacOS : LocalProductPlatform.Ubuntu, LocalProductPlatform.Current());
    }
}
