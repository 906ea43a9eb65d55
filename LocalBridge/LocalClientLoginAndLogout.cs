/*
 * Immutable records carry local client login and logout outcomes, and the token, user and device
 * that identify a logout request.
 */
using System;

namespace LocalBridge;

/// <summary>
/// The trailing queue and email parameters are optional; when omitted, the response reads as not
/// queued, with no queue position, retry time or email address.
/// </summary>
public sealed record LocalClientLoginResponse(
    string   ProductName,
    bool     IsSuccess,
    string?  AccessToken,
    string?  UserId,
    string?  DeviceId,
    DateTimeOffset? AccessTokenExpiresUtc,
    string?  Error,
    bool     IsQueued            = false,
    int?     LoginQueuePosition  = null,
    DateTimeOffset? LoginQueueRetryAtUtc = null,
    string?  EmailAddress        = null);

public sealed record LocalClientLogoutResponse(
    string ProductName,
    bool   IsSuccess,
    int    RevokedAccessTokenCount,
    string? Error);

public sealed record LocalClientLogoutRequest(
    string ProductName,
    string AccessToken,
    string UserId,
    string DeviceId);
