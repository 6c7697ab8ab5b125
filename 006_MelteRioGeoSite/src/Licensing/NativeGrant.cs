/*
 * Holds one license grant's identifiers, plan, device key hash and validity timestamps as an
 * immutable record compared by value.
 */
using System;

namespace MelteRio.GeoSite.Licensing;

/// <summary>
/// Entitlement expiry and trial start may be null, and ReconnectionPolicy defaults to null when
/// omitted.
/// </summary>
public sealed record NativeGrant(
    int Version,
    string Issuer,
    string Product,
    string LicenseId,
    string ActivationId,
    string DeviceKeySha256,
    string Plan,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset LeaseExpiresAtUtc,
    DateTimeOffset? EntitlementExpiresAtUtc,
    DateTimeOffset? TrialStartedAtUtc,
    string TimeMode,
    int SecondsPerDay,
    SignedReconnectionPolicy? ReconnectionPolicy = null);
