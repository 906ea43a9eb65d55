/*
 * Short ids for a headless health status, with a second table below for the reason behind that
 * status.
 */
namespace LocalBridge;

public static class LocalHeadlessHealthStatusIds
{
	public const short Unknown = 1;
	public const short Healthy = 2;
	public const short Offline = 3;
	public const short Degraded = 4;
	public const short GuardOnly = 5;
	public const short RegistrationRequired = 6;
}

public static class LocalHeadlessHealthReasonIds
{
	/// <summary>
	/// Both tables start at 1, not 0, so a zero-valued short matches no status and no reason.
	/// </summary>
	public const short None = 1;
	public const short LocaldDown = 2;
	public const short GuarddDown = 3;
	public const short DataServiceUnreachable = 4;
	public const short WebsocketDisconnected = 5;
	public const short TokenExpired = 6;
	public const short RegistrationMissing = 7;
	public const short VersionIncompatible = 8;
}
