/*
 * Reads license state through one shared native client, builds customer-portal links, and computes
 * when a client must reconnect to revalidate. The deadline is the validation time plus a per-plan
 * number of day units, capped at the license expiry.
 */
namespace MelteRio.GeoSite.Licensing;

public sealed record LicenseClientSnapshot(
    string State,
    string? LicenseId,
    string? Plan,
    DateTimeOffset? EntitlementExpiresAtUtc,
    DateTimeOffset? ReconnectBeforeUtc,
    DateTimeOffset? LastValidatedUtc,
    bool DevelopmentOnly = true,
    int SecondsPerDay = 86_400,
    string? LastError = null,
    bool Connected = false,
    string? ReconnectionMode = null,
    int? ReconnectionDays = null);

public static class LicenseConnection
{
    public const string CustomerPortal = "https://geosite-portal.example/";
    public static LicenseClientSettings Settings => NativeLicenseClient.Shared.Settings;
    public static LicenseClientSnapshot Snapshot => NativeLicenseClient.Shared.Snapshot;

    /// <summary>
    /// Appends the verification URI's fragment, including its leading '#', to the fixed connection
    /// page; an empty fragment yields the bare page, and a relative or malformed URI makes the Uri
    /// constructor throw.
    /// </summary>
    public static string CustomerConnection(string verificationUri) =>
        "https://geosite-portal.example/connect.html" + new Uri(verificationUri).Fragment;

    public static void OpenPortal() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CustomerPortal + "#mi-cuenta") { UseShellExecute = true });
}

public static class LicenseReconnectPolicy
{
    public static DateTimeOffset Deadline(
        string plan,
        int? termDays,
        DateTimeOffset validatedAtUtc,
        DateTimeOffset? expiresAtUtc,
        TimeSpan dayUnit,
        int? customReconnectDays = null)
    {
        // A zero or negative unit would put the deadline at or before the validation time.
        if (dayUnit <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(dayUnit));
        }
        // Term days matter only for "temporary"; the custom arm is reached just for terms 1–14 and
        // 16–29, so term 20 with custom 10 gives 10, while custom 25 throws.
        var interval = (plan, termDays) switch
        {
            ("trial", _) => 2,
            ("permanent", _) => 30,
            ("temporary", 15) => 14,
            ("temporary", 30) => 28,
            ("temporary", > 30) => 30,
            ("temporary", > 0) when customReconnectDays is > 0 && customReconnectDays <= termDays => customReconnectDays.Value,
            _ => throw new ArgumentException("License term requires an explicit reconnection policy.")
        };
        if (plan != "permanent" && expiresAtUtc is null)
        {
            throw new ArgumentException("Expiring licenses require an expiry date.");
        }
        // Checked, so an overflowing tick product throws instead of wrapping; a one-day unit with
        // interval 14 from noon gives noon fourteen days later.
        var deadline = validatedAtUtc.ToUniversalTime().AddTicks(checked((long)(dayUnit.Ticks * interval)));
        return expiresAtUtc is { } expiresAt && expiresAt < deadline
            ? expiresAt.ToUniversalTime()
            : deadline;
    }
}

public static class LicenseStatusService
{
    public static bool ActivationServiceConfigured => NativeLicenseClient.Shared.Configured;
    public static bool TrialStarted => LicenseConnection.Snapshot.Plan == "Trial";
    public static string StateCode => LicenseConnection.Snapshot.State;
}
