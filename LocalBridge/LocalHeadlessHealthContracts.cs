/*
 * Holds the route path for the headless health report endpoint.
 */
namespace LocalBridge;

public static class LocalHeadlessHealthContracts
{
	public const string HealthReportRoute = "/api/local/v1/headless/health";
}
