/*
 * Immutable records that carry a pending signup approval reply, a device registration status and a
 * headless health report request.
 */
namespace LocalBridge;

/// <summary>
/// The trailing waitlist and lite-slot members have defaults, so they may be omitted;
/// LiteSlotsNextTopOffAtUtc is kept as a string.
/// </summary>
public sealed record LocalClientPendingSignupApprovalResponse(
    string ProductName,
    bool IsSuccess,
    string Error,
    string Message,
    string Status,
    string PendingSignupApprovalId,
    string PollToken,
    string RedeemToken,
    string ClientNonce,
    bool RequiresCheckout,
    string CheckoutUrl,
    string EmailAddress,
    string BillingPlanKey,
    string BillingPlanName,
    bool ShouldJoinWaitlist = false,
    bool WaitlistCaptured = false,
    bool CanUpgradeToPaidNow = false,
    int LiteSlotsAvailable = 0,
    int LiteSlotsMax = 0,
    string LiteSlotsNextTopOffAtUtc = null);

public sealed record LocalDeviceRegistrationStatus(
    string ProductName,
    string Platform,
    string HardwareToken,
    Uri DataServiceBaseUri,
    DateTimeOffset CreatedUtc);

/// <summary>
/// Details is typed object and defaults to null, so it can hold any payload shape.
/// </summary>
public sealed record LocalHeadlessHealthReportRequest(
    string AccessTokenId,
    string UserDeviceId,
    short HealthStatusId,
    short HealthReasonId,
    bool GuardObserved,
    bool LocaldObserved,
    string Message,
    object Details = null);
