/*
 * Works out the latest time a grant may go without reconnecting, based on its signed reconnection
 * policy. Maximum falls back to plan defaults when the grant has no policy. It throws
 * CryptographicException for any policy whose fields do not fit its version, mode and plan.
 * Otherwise it returns the issue time plus the allowed period.
 */
using System.Security.Cryptography;

namespace MelteRio.GeoSite.Licensing;

public sealed record SignedReconnectionPolicy(
    int Version,
    string Mode,
    int? Days,
    int? Months,
    int Revision,
    string Source,
    bool Unlimited);

public static class SignedReconnectionWindow
{
    /// <summary>
    /// The latest representable instant. An unlimited policy requires the grant's lease expiry to
    /// equal it exactly.
    /// </summary>
    public static readonly DateTimeOffset UnlimitedUntil = new(9999, 12, 31, 23, 59, 59, TimeSpan.Zero);

    public static DateTimeOffset Maximum(NativeGrant grant, NativeServiceConfig config)
    {
        var policy = grant.ReconnectionPolicy;
        if (policy is null)
        {
            // Trial grants use the configured trial length when it is positive, otherwise two
            // days. All other plans get 30 days.
            return grant.IssuedAtUtc.AddSeconds(grant.Plan == "Trial"
                ? config.MaximumTrialSeconds > 0 ? config.MaximumTrialSeconds : 2L * config.SecondsPerDay
                : 30L * config.SecondsPerDay);
        }

        if (policy.Version != 2 || policy.Revision < 0 ||
            policy.Source is not ("default" or "account" or "license") ||
            policy.Mode is not ("Standard" or "Custom" or "Unlimited"))
        {
            throw new CryptographicException("Unknown signed reconnection policy");
        }

        if (policy.Mode == "Unlimited")
        {
            if (!policy.Unlimited || grant.Plan != "Permanent" ||
                grant.EntitlementExpiresAtUtc is not null ||
                policy.Days is not null || policy.Months is not null ||
                grant.LeaseExpiresAtUtc != UnlimitedUntil)
            {
                throw new CryptographicException("Invalid unlimited reconnection exception");
            }

            return UnlimitedUntil;
        }

        if (policy.Unlimited)
        {
            throw new CryptographicException("Inconsistent reconnection exception");
        }

        if (policy.Mode == "Custom")
        {
            if (grant.Plan == "Trial" || policy.Days is not (>= 1 and <= 3650) || policy.Months is not null)
            {
                throw new CryptographicException("Invalid custom reconnection period");
            }

            // Days are counted in configured seconds per day, so 90 days at 86400 seconds per day
            // gives 7,776,000 seconds.
            return grant.IssuedAtUtc.AddSeconds((long)policy.Days.Value * config.SecondsPerDay);
        }

        // Standard mode must carry six months for Permanent plans and no months for any other
        // plan.
        var standardMonths = grant.Plan == "Permanent" ? 6 : (int?)null;
        if (policy.Days is not null || policy.Months != standardMonths)
        {
            throw new CryptographicException("Invalid standard reconnection policy");
        }

        if (grant.Plan == "Permanent")
        {
            // RealTime adds calendar months in UTC, which clamp to the end of a shorter month.
            // Other time modes use 180 configured days.
            return grant.TimeMode == "RealTime"
                ? grant.IssuedAtUtc.ToUniversalTime().AddMonths(6)
                : grant.IssuedAtUtc.AddSeconds(180L * config.SecondsPerDay);
        }

        return grant.IssuedAtUtc.AddSeconds(grant.Plan == "Trial"
            ? config.MaximumTrialSeconds > 0 ? config.MaximumTrialSeconds : 2L * config.SecondsPerDay
            : 30L * config.SecondsPerDay);
    }
}
