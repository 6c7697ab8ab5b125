/*
 * Bundles service URLs, product identity, environment flags and signing settings into one
 * immutable record.
 */
namespace MelteRio.GeoSite.Licensing;

/// <summary>
/// Omitted trailing arguments give a zero trial limit, no enforcement and no required account.
/// </summary>
public sealed record NativeServiceConfig(
    int ContractVersion,
    string ApiBaseUrl,
    string PortalUrl,
    string ProductId,
    string Environment,
    bool DevelopmentOnly,
    int SecondsPerDay,
    ServiceSigning Signing,
    int MaximumTrialSeconds = 0,
    bool EnforceLicense = false,
    bool RequiresAccount = false,
    string StoreUrl = "https://vendor-store.example/#tienda");
