/*
 * Fetches the release manifest for a channel through a client built on the caller's HttpClient,
 * then converts it to an update manifest. The constructor builds that client once, and every
 * request reuses it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LocalBridge;

namespace LocalSetup.Core;

public sealed class DataServiceManifestClient
{
    private readonly LocalProductDataServiceSclClient _sclClient;

    public DataServiceManifestClient(HttpClient httpClient)
    {
        _sclClient = new LocalProductDataServiceSclClient(httpClient);
    }

    public async Task<LocalProductUpdateManifest> GetManifestAsync(
        Uri dataServiceBaseUri,
        string channel,
        CancellationToken cancellationToken = default)
    {
        var manifest = await _sclClient.GetLocalProductReleaseManifestAsync(dataServiceBaseUri, channel, cancellationToken);
        return manifest.ToUpdateManifest();
    }
}
