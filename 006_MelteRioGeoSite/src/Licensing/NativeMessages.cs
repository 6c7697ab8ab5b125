/*
 * Data records for a device pairing exchange and a signed payload envelope, plus an exception that
 * carries a service error code alongside its message.
 */
namespace MelteRio.GeoSite.Licensing;

public sealed record NativePairing(string PairingId, string UserCode, string PollToken, string ProofNonce, DateTimeOffset ExpiresAtUtc, string VerificationUri, int PollIntervalSeconds);

public sealed record NativeEnvelope(string KeyId, string Algorithm, string Payload, string Signature);

public sealed class LicenseServiceException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
