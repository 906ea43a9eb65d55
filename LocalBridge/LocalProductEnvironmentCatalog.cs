/*
 * Maps environment names to the site and data endpoints and the download base addresses of the
 * development, staging and production deployments. Resolve normalizes a name and picks an entry
 * from All through Get. ResolveDownloadBaseUri chains Resolve with GetDownloadBaseUri.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalBridge;

public static class LocalProductEnvironmentCatalog
{
    public const string DevelopmentName = "development";
    public const string StagingName = "staging";
    public const string ProductionName = "production";
    public const string ProductionDownloadBaseUrl = "https://cdn-files.sybedex.example/downloads/sybedex/";
    public const string StagingDownloadBaseUrl =
        "https://cdn-files.sybedex.example/downloads/sybedex/staging/";
    public const string DevelopmentDownloadBaseUrl =
        "https://cdn-files.sybedex.example/downloads/sybedex/development/";

    public static IReadOnlyList<LocalProductEnvironmentEndpoints> All { get; } =
    [
        new(
            LocalProductEnvironment.Development,
            new Uri("https://development.sybedex.example/"),
            new Uri("https://development-data.sybedex.example/")),
        new(
            LocalProductEnvironment.Staging,
            new Uri("https://staging.sybedex.example/"),
            new Uri("https://staging-data.sybedex.example/")),
        new(
            LocalProductEnvironment.Production,
            new Uri("https://sybedex.example/"),
            new Uri("https://data.sybedex.example/")),
    ];

    public static LocalProductEnvironmentEndpoints Production =>
        Get(LocalProductEnvironment.Production);

    /// <summary>
    /// Null, empty or whitespace input falls back to production rather than throwing.
    /// </summary>
    public static LocalProductEnvironmentEndpoints Resolve(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Production;
        // Matching is done on the trimmed, lowercased text, so " Dev " gives development; anything
        // unmatched throws, with the original text in the message.
        return Normalize(value) switch
        {
            DevelopmentName or "dev" or "local" => Get(
                LocalProductEnvironment.Development),
            "stage" or StagingName => Get(LocalProductEnvironment.Staging),
            ProductionName or "prod" => Production,
            _ => throw new InvalidOperationException(
                $"Unknown SybeDex environment '{value}'."),
        };
    }

    /// <summary>
    /// Single throws if All holds no entry, or more than one, for the requested environment.
    /// </summary>
    public static LocalProductEnvironmentEndpoints Get(
        LocalProductEnvironment environment) =>
        All.Single(candidate => candidate.Environment == environment);

    /// <summary>
    /// Values outside the three named members throw ArgumentOutOfRangeException.
    /// </summary>
    public static Uri GetDownloadBaseUri(LocalProductEnvironment environment) => environment switch
    {
        LocalProductEnvironment.Development => new Uri(DevelopmentDownloadBaseUrl),
        LocalProductEnvironment.Staging => new Uri(StagingDownloadBaseUrl),
        LocalProductEnvironment.Production => new Uri(ProductionDownloadBaseUrl),
        _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, null),
    };

    /// <summary>
    /// Example: "Stage" resolves to Staging and so to the staging download base; blank input gives
    /// the production base.
    /// </summary>
    public static Uri ResolveDownloadBaseUri(string environmentName) =>
        GetDownloadBaseUri(Resolve(environmentName).Environment);

    /// <summary>
    /// ToLowerInvariant keeps the mapping independent of the current culture.
    /// </summary>
    static string Normalize(string value) => value.Trim().ToLowerInvariant();
}
