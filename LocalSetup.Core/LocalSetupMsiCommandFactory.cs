/*
 * Builds the msiexec command line that installs a staged package silently: /i with the quoted
 * path, /qn for no user interface, /norestart, and each MSI option as a NAME=1 or NAME=0 property.
 */
namespace LocalSetup.Core;

public static class LocalSetupMsiCommandFactory
{
    public static LocalSetupProcessCommand CreateInstallCommand(
        string packagePath,
        LocalSetupMsiOptions options)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            throw new ArgumentException("MSI package path is required.", nameof(packagePath));
        }

        var arguments = string.Join(
            " ",
            [
                "/i",
                Quote(packagePath),
                "/qn",
                "/norestart",
                Property("MERTEKCREATEDESKTOPSHORTCUT", options.CreateDesktopShortcut),
                Property("MERTEKCREATESTARTMENUITEMS", options.CreateStartMenuItems),
                Property("MERTEKLAUNCHONSTARTUP", options.LaunchOnStartup)
            ]);

        // The path is made absolute first, so a bare "setup.msi" runs from the current directory;
        // a null directory name (a root path) falls back to the current directory too.
        return new LocalSetupProcessCommand(
            FileName: "msiexec.exe",
            Arguments: arguments,
            WorkingDirectory: Path.GetDirectoryName(Path.GetFullPath(packagePath)) ?? Environment.CurrentDirectory);
    }

    private static string Property(string name, bool value)
    {
        return $"{name}={(value ? "1" : "0")}";
    }

    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }
}
