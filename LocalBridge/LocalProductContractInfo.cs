/*
 * Constants for the product name, stable channel, remote release routes and local-client auth
 * routes. Their values equal those in LocalBridge.Generated.LocalProductContractInfo and
 * LocalProductContracts, so they must change together.
 */
namespace LocalBridge;

public static class LocalProductContractInfo
{
	public const string ProductName = "SybeDex";
	public const string StableChannel = "stable";

	public const string ManifestRoute = "/api/sybedex/releases/manifest";
	/// <summary>
	/// Has to agree with the final segment of ManifestServiceCallRoute, which also holds 1274.
	/// </summary>
	public const int ManifestServiceCallId = 1274;
	public const string ManifestServiceCallRoute = "/api/servicecall/1274";
	public const string UpdateReportRoute = "/api/sybedex/releases/update-report";
	public const string LocalClientLoginRoute = "/api/sybedex/local-client/auth/login";
	public const string LocalClientExternalIdentityLoginRoute = "/api/sybedex/local-client/auth/external-identity";
	public const string LocalClientCurrentAccessTokenRoute = "/api/sybedex/local-client/auth/current-access-token";
	public const string LocalClientLogoutCurrentRoute = "/api/sybedex/local-client/auth/logout-current";
	public const string LocalClientLogoutAllRoute = "/api/sybedex/local-client/auth/logout-all";
}
