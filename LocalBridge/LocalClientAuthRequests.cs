/*
 * Immutable positional records carrying the inputs for local client signup, for starting and
 * polling a pending signup approval, and for submitting a current access token.
 */
using System.Collections.Generic;

namespace LocalBridge;

/// <summary>
/// UserDeviceId is nullable and DeviceDetails defaults to null, so a signup can be built without
/// either.
/// </summary>
public sealed record LocalClientSignupRequest(
    string ProductName,
    string EmailAddress,
    string Password,
    string ConfirmPassword,
    string Nickname,
    long? UserDeviceId,
    string UserAgent,
    string HardwareToken,
    string SignupData,
    IReadOnlyDictionary<string, string>? DeviceDetails = null);

/// <summary>
/// SignupCountryCode is the only optional member and is null when omitted.
/// </summary>
public sealed record LocalClientPendingSignupApprovalBeginRequest(
    string ProductName,
    string EmailAddress,
    string BillingPlanKey,
    string BillingInterval,
    string ReferralCode,
    string ReturnTarget,
    string ClientNonce,
    string SuccessUrl,
    string CancelUrl,
    string? SignupCountryCode = null);

public sealed record LocalClientPendingSignupApprovalStatusRequest(
    string ProductName,
    string PendingSignupApprovalId,
    string PollToken,
    string ClientNonce);

/// <summary>
/// HardwareToken and DeviceDetails default to null; DeviceId is a string here, unlike the nullable
/// long UserDeviceId in the signup record.
/// </summary>
public sealed record LocalClientCurrentAccessTokenRequest(
    string ProductName,
    string AccessToken,
    string UserId,
    string DeviceId,
    string UserAgent,
    string? HardwareToken = null,
    IReadOnlyDictionary<string, string>? DeviceDetails = null);
