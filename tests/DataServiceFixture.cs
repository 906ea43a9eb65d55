using System.Net;
using System.Net.Sockets;
using DataService;

namespace LocalSetup.Tests;

/// <summary>
/// A package folder and the data service stand-in serving it on a free 127.0.0.1 port.
/// </summary>
internal sealed class DataServiceFixture : IDisposable
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    public DataServiceFixture(string version, string? privateKeyPem = null, params string[] packageTypes)
    {
        PackageDirectory = Directory.CreateTempSubdirectory("sybedex-packages-").FullName;
        foreach (var type in packageTypes)
        {
            var path = Path.Combine(PackageDirectory, "windows", version, type == "msi" ? $"SybeDex.Setup.{version}.msi" : $"SybeDexSetup.{version}.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, $"{type} package {version} {Guid.NewGuid()}");
        }

        Service = new DataServiceStandIn(FreePort(), PackageDirectory, version, "stable", privateKeyPem);
        Service.Start();
    }

    public string PackageDirectory { get; }

    public DataServiceStandIn Service { get; }

    public static string DevelopmentPrivateKey => File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "DataService", "dev-signing-key.pem"));

    public static string DevelopmentPublicKey => File.ReadAllText(Path.Combine(RepositoryRoot, "LocalSetup", "SybeDex.UpdatePublicKey.pem"));

    public void Dispose()
    {
        Service.Dispose();
        Directory.Delete(PackageDirectory, recursive: true);
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "LocalSetup.slnx")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
