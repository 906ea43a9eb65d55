/*
 * Immutable records describing a saved sign-in session, a protected stored payload tagged with
 * schema version and scheme, and two login requests, by password or by external identity token.
 */
namespace LocalBridge;

/// <summary>
/// HardwareToken defaults to null, so callers may omit it.
/// </summary>
public sealed record LocalAuthState(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresUtc,
    string UserId,
    string DeviceId,
    DateTimeOffset SavedUtc,
    string? HardwareToken = null);

public sealed record LocalAuthStateEnvelope(
    int SchemaVersion,
    string ProtectionScheme,
    string ProtectedPayload);

public sealed record LocalClientLoginRequest(
    string ProductName,
    string EmailAddress,
    string Password,
    long? UserDeviceId,
    string UserAgent,
    string HardwareToken,
    IReadOnlyDictionary<string, string>? DeviceDetails = null);

/// <summary>
/// Unlike the password request, this one accepts optional Metadata alongside DeviceDetails.
/// </summary>
public sealed record LocalClientExternalIdentityLoginRequest(
    string ProductName,
    string ProviderKey,
    string IdentityToken,
    long? UserDeviceId,
    string UserAgent,
    string HardwareToken,
    IReadOnlyDictionary<string, string>? Metadata = null,
    IReadOnlyDictionary<string, string>? DeviceDetails = null);
