using RalraRia.QuavoNia.MerBuf;

namespace LocalBridge;

/// <summary>
/// Calls the data service's service calls; each reply body is a one-row MerBuf document.
/// </summary>
public sealed class LocalProductDataServiceSclClient
{
    private readonly HttpClient _httpClient;

    public LocalProductDataServiceSclClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Service call 1274: the release manifest of the given channel, sent as the channel query
    /// value. A reply that is not a success throws HttpRequestException.
    /// </summary>
    public async Task<LocalProductReleaseManifestContainer> GetLocalProductReleaseManifestAsync(
        Uri dataServiceBaseUri,
        string channel,
        CancellationToken cancellationToken = default)
    {
        var requestUri = new Uri(
            dataServiceBaseUri,
            $"{LocalProductDataServiceSclInfo.GetLocalProductReleaseManifestRoute}?channel={Uri.EscapeDataString(channel)}");
        using var response = await _httpClient.GetAsync(requestUri, cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);

        LocalProductReleaseManifestMerBufSchemas.EnsureRegistered();
        var schema = LocalProductReleaseManifestMerBufSchemas.ByName[nameof(LocalProductReleaseManifestContainer)];
        var document = RalraRia.QuavoNia.MerBuf.MerBuf.Read(body, MerBufReaderOptions.ServiceCallClientDefault);
        return MerBufEntitySerializer.ReadSingle<LocalProductReleaseManifestContainer>(document, schema);
    }
}
