/*
 * Starts the Windows Forms setup window with options built from command-line arguments, using
 * environment variables and defaults as fallbacks. Parse first collects "--key value" pairs and
 * bare switches, then resolves a product environment from the catalog, and finally fills each
 * option from the argument, the variable or a default, in that order.
 */
namespace LocalSetup;

internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupForm(SetupBootstrapOptions.Parse(args)));
    }
}

internal sealed record SetupBootstrapOptions(
    Uri DataServiceBaseUri,
    string ReleaseChannel,
    string Platform,
    bool AllowUnsignedPackages,
    bool CreateDesktopShortcut,
    bool CreateStartMenuItems,
    bool LaunchOnStartup,
    bool LaunchAfterInstall) {
    public static SetupBootstrapOptions Parse(string[] args) {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length; index++) {
            var arg = args[index];
            // Arguments without the "--" prefix are skipped, so a stray value is ignored.
            if (!arg.StartsWith("--", StringComparison.Ordinal)) continue;
            var key = arg[2..];
            if (IsSwitch(key)) {
                values[key] = "true";
            } else if (index + 1 < args.Length) {
                values[key] = args[++index];
            }
        }
        var environment = LocalBridge.LocalProductEnvironmentCatalog.Resolve(
            Value(values, "environment")
            ?? Environment.GetEnvironmentVariable("SYBEDEX_ENVIRONMENT"));

        // A missing or non-absolute URL falls back to the environment's data service URI. Each
        // "no-" switch that is absent leaves its option true.
        return new SetupBootstrapOptions(
            ResolveUri(Value(values, "data-service-url") ?? Environment.GetEnvironmentVariable("SYBEDEX_DATASERVICE_URL"), environment.DataServiceBaseUri),
            Value(values, "channel") ?? Environment.GetEnvironmentVariable("SYBEDEX_RELEASE_CHANNEL") ?? "stable",
            "windows",
            values.ContainsKey("allow-unsigned-packages")
                || Environment.GetEnvironmentVariable("SYBEDEX_ALLOW_UNSIGNED_PACKAGES") == "1",
            !values.ContainsKey("no-desktop-shortcut"),
            !values.ContainsKey("no-start-menu"),
            !values.ContainsKey("no-startup"),
            !values.ContainsKey("no-launch"));
    }

    private static bool IsSwitch(string key) =>
        string.Equals(key, "allow-unsigned-packages", StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, "no-desktop-shortcut", StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, "no-start-menu", StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, "no-startup", StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, "no-launch", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or whitespace values count as absent, so the fallbacks still apply.
    /// </summary>
    private static string? Value(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    private static Uri ResolveUri(string? value, Uri fallback)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : fallback;
}
