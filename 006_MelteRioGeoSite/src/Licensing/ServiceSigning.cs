/*
 * Holds one signing key's id, algorithm, public key and issuer as an immutable record.
 */
namespace MelteRio.GeoSite.Licensing;

public sealed record ServiceSigning(
    string KeyId,
    string Algorithm,
    string PublicKey,
    string Issuer,
    bool DevelopmentOnly);
