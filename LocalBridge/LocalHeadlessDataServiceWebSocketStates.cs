/*
 * String codes for the data-service WebSocket state: not configured or connected.
 */
namespace LocalBridge;

public static class LocalHeadlessDataServiceWebSocketStates
{
	public const string NotConfigured = "not_configured";
	public const string Connected = "connected";
}
