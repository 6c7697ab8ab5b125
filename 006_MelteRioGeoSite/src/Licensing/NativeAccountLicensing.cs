/*
 * Declares an account profile record and an internal session record that pairs a token and expiry
 * with that profile.
 */
namespace MelteRio.GeoSite.Licensing;

public sealed record NativeAccountProfile(
    string AccountId,
    string Email,
    string FirstName,
    string LastName,
    bool IsAdmin,
    bool TrialUsed);

internal sealed record NativeAccountSession(
    string SessionId,
    string SessionToken,
    long ExpiresAt,
    NativeAccountProfile Profile);
