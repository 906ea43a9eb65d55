/*
 * Gathers product-wide constants: the remote release and auth routes also found in
 * LocalProductContractInfo, the routes served locally under /health and /api/local, and the
 * deployment environments. It also holds the service call id and route used to fetch the release
 * manifest.
 */
namespace LocalBridge;

public static class LocalProductContracts
{
	public const string ProductName = "SybeDex";
	public const string StableChannel = "stable";

	public const string ManifestRoute = "/api/sybedex/releases/manifest";
	/// <summary>
	/// This is the same 1274 as GetLocalProductReleaseManifestSclId below and as the last segment
	/// of ManifestServiceCallRoute, so all three must change together.
	/// </summary>
	public const int ManifestServiceCallId = 1274;
	public const string ManifestServiceCallRoute = "/api/servicecall/1274";
	public const string UpdateReportRoute = "/api/sybedex/releases/update-report";
	/// <summary>
	/// Local routes start with /api/local or /health, which keeps them apart from the remote
	/// /api/sybedex routes.
	/// </summary>
	public const string LocalHealthRoute = "/health";
	public const string LocalStatusRoute = "/api/local/status";
	public const string LocalUpdateStatusRoute = "/api/local/update-status";
	public const string LocalStatusStreamRoute = "/api/local/status/stream";
	public const string LocalDeviceLinkTokenRoute = "/api/local/device-link-token";
	public const string LocalDeviceRegistrationRoute = "/api/local/device-registration";
	public const string LocalClientLoginRoute = "/api/sybedex/local-client/auth/login";
	public const string LocalClientExternalIdentityLoginRoute = "/api/sybedex/local-client/auth/external-identity";
	public const string LocalClientCurrentAccessTokenRoute = "/api/sybedex/local-client/auth/current-access-token";
	public const string LocalClientLogoutCurrentRoute = "/api/sybedex/local-client/auth/logout-current";
	public const string LocalClientLogoutAllRoute = "/api/sybedex/local-client/auth/logout-all";
}

/// <summary>
/// The members are declared in the order Development, Staging, Production, so their underlying
/// values are 0, 1 and 2.
/// </summary>
public enum LocalProductEnvironment
{
	Development,
	Staging,
	Production
}

public static class LocalProductDataServiceSclInfo
{
	public const int GetLocalProductReleaseManifestSclId = 1274;
	public const string GetLocalProductReleaseManifestRoute = "/api/servicecall/1274";
}
