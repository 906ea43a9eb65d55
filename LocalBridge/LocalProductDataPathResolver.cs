/*
 * Builds the product's local data paths and can create them on disk. Resolve takes a data root and
 * a user root, from overrides or per-OS defaults, and derives the auth, updates, package, runner
 * and log folders plus two file paths. EnsureExists then creates every one of those directories,
 * but neither file.
 */
using System;
using System.IO;

namespace LocalBridge;

public static class LocalProductDataPathResolver
{
    public static LocalProductDataPaths Resolve(string? rootDirectoryOverride = null, string? userRootDirectoryOverride = null)
    {
        // A null, empty or whitespace override counts as absent; a relative override is made
        // absolute against the current directory.
        var dataRoot = string.IsNullOrWhiteSpace(rootDirectoryOverride)
            ? GetDefaultRootDirectory()
            : Path.GetFullPath(rootDirectoryOverride);
        // The user root follows the data override: with root override /srv/sd and no user override
        // it becomes /srv/sd/user, so auth lands in /srv/sd/user/auth.
        var userRoot = string.IsNullOrWhiteSpace(userRootDirectoryOverride)
            ? GetDefaultUserRootDirectory(rootDirectoryOverride)
            : Path.GetFullPath(userRootDirectoryOverride);
        // Auth data sits under the user root, while updates and logs sit under the data root.
        var auth = Path.Combine(userRoot, "auth");
        var updates = Path.Combine(dataRoot, "updates");
        var packages = Path.Combine(updates, "packages");
        var runner = Path.Combine(updates, "runner");
        var logs = Path.Combine(dataRoot, "logs");
        return new(
            dataRoot,
            userRoot,
            auth,
            updates,
            packages,
            runner,
            logs,
            Path.Combine(auth, "session.json"),
            Path.Combine(updates, "update-in-progress.json"));
    }

    /// <summary>
    /// CreateDirectory also builds missing parents and does nothing for folders that already exist,
    /// so calling this again does not fail.
    /// </summary>
    public static void EnsureExists(LocalProductDataPaths paths)
    {
        Directory.CreateDirectory(paths.RootDirectory);
        Directory.CreateDirectory(paths.UserRootDirectory);
        Directory.CreateDirectory(paths.AuthDirectory);
        Directory.CreateDirectory(paths.UpdatesDirectory);
        Directory.CreateDirectory(paths.PackageStagingDirectory);
        Directory.CreateDirectory(paths.RunnerDirectory);
        Directory.CreateDirectory(paths.LogsDirectory);
    }

    static string GetDefaultRootDirectory()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SybeDex");
        if (OperatingSystem.IsMacOS())
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                "SybeDex");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrWhiteSpace(xdgDataHome)
            ? Path.Combine(home, ".local", "share", "sybedex")
            : Path.Combine(xdgDataHome, "sybedex");
    }

    /// <summary>
    /// Without a root override this gives the same folder as GetDefaultRootDirectory on each OS, so
    /// by default the data and user roots are the same folder.
    /// </summary>
    static string GetDefaultUserRootDirectory(string? rootDirectoryOverride)
    {
        if (!string.IsNullOrWhiteSpace(rootDirectoryOverride))
            return Path.Combine(Path.GetFullPath(rootDirectoryOverride), "user");
        if (OperatingSystem.IsWindows())
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SybeDex");

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return Path.Combine(
                home,
                "Library",
                "Application Support",
                "SybeDex");

        // Any OS that is neither Windows nor macOS uses XDG_DATA_HOME when it is set, otherwise
        // ~/.local/share, with a lowercase folder name.
        var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrWhiteSpace(xdgDataHome)
            ? Path.Combine(home, ".local", "share", "sybedex")
            : Path.Combine(xdgDataHome, "sybedex");
    }
}
