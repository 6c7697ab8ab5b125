/*
 * Keeps one process-wide licensing client that loads and validates a service configuration from
 * disk, holds a device-bound ECDSA P-256 signing key in the Windows CNG key store, and exchanges
 * JSON with the licensing service over HTTP. Account sign-in yields a session stored encrypted
 * through LocalProtection, while device pairing (start, poll, complete) yields a signed envelope
 * that is verified against the configured public key and cached encrypted as a permit file.
 * RenewAsync sends heartbeats to refresh that envelope, and Snapshot derives the displayed state
 * from the cached grant on each read. Sign-in, pairing and renewal serialize on a one-slot
 * semaphore, every network call goes through Post, which refuses to run until a configuration has
 * been accepted, and most state changes raise Changed.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelteRio.GeoSite.Licensing;

/// <summary>Native account/license client bound to a device signing key.</summary>
public sealed class NativeLicenseClient
{
    /// <summary>
    /// Case-insensitive on reading and camelCase on writing; shared by configuration, cache and
    /// account files, service replies and outgoing request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// The constructor is private, so this is the only instance, and it reads the configuration and
    /// files from disk when the type is initialized.
    /// </summary>
    public static NativeLicenseClient Shared { get; } = new();
    public event EventHandler? Changed;
    /// <summary>
    /// The persisted permit: the signed envelope, heartbeat session credentials, the latest
    /// wall-clock time observed, the ServiceIdentity it was issued under, the owning account and a
    /// server-reported state that overrides the locally computed one in Snapshot.
    /// </summary>
    private sealed record Cached(NativeEnvelope Envelope, string SessionId, string SessionToken, DateTimeOffset GreatestSeenUtc, string ServiceIdentity, string? AccountId = null, string? ServerState = null);
    /// <summary>
    /// The environment override is used only when it is a fully qualified path; an unset, empty or
    /// relative value falls back to the per-user local application data location.
    /// </summary>
    public static string ConfigPath => Path.IsPathFullyQualified(Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_CONFIG") ?? "")
        ? Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_CONFIG")!
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENDELOR Architects", "GeoSite", "license-service.json");
    /// <summary>
    /// Both parts are set together in the constructor and only after ValidateConfig accepted the
    /// file.
    /// </summary>
    public bool Configured => _config is not null && _http.BaseAddress is not null;
    public NativeServiceConfig? Configuration => Configured ? _config : null;
    public static string PrivateSiteAccessPath(NativeServiceConfig config) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FENDELOR Architects", "GeoSite", "SitesAccess", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new Uri(config.PortalUrl).GetLeftPart(UriPartial.Authority)))).Substring(0,24) + ".protected");
    /// <summary>
    /// With no configuration this reports a loopback portal and Configured false.
    /// </summary>
    public LicenseClientSettings Settings => new(Configuration?.PortalUrl ?? "http://127.0.0.1:5190/", "FENDELOR.GeoSite", Configured, Configuration?.ApiBaseUrl);
    /// <summary>
    /// The key name gets a ".Test." suffix of 16 hex characters from a hash of _root whenever the
    /// state-root variable is set, giving each test state directory its own key. An existing key is
    /// opened, otherwise a non-exportable, signing-only key with no UI prompt is created, and the
    /// handle is memoized in _key.
    /// </summary>
    private CngKey DeviceKey => _key ??= CngKey.Exists("FENDELOR.GeoSite.Device.v1" + (Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_STATE") is null ? "" : ".Test." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_root))).Substring(0,16))) ? CngKey.Open("FENDELOR.GeoSite.Device.v1" + (Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_STATE") is null ? "" : ".Test." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_root))).Substring(0,16))) : CngKey.Create(CngAlgorithm.ECDsaP256, "FENDELOR.GeoSite.Device.v1" + (Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_STATE") is null ? "" : ".Test." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_root))).Substring(0,16)), new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing, UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None) });
    /// <summary>
    /// Exported as Base64 SubjectPublicKeyInfo; login, registration, recovery and pairing requests
    /// send this value.
    /// </summary>
    public string DevicePublicKey { get { using var ecdsa = new ECDsaCng(DeviceKey); return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()); } }
    /// <summary>
    /// Lowercase hex of the SHA-256 of the SPKI bytes; VerifyEnvelope compares
    /// grant.DeviceKeySha256 to this exact string, so letter case matters.
    /// </summary>
    public string DeviceKeyHash => Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(DevicePublicKey))).ToLowerInvariant();
    /// <summary>
    /// Signs the UTF-8 bytes with SHA-256 and returns the fixed-length r||s form (64 bytes for
    /// P-256) instead of DER; every proof sent to the service goes through here, each with its own
    /// text prefix.
    /// </summary>
    public string SignChallenge(string nonce) { using var ecdsa = new ECDsaCng(DeviceKey); return Convert.ToBase64String(ecdsa.SignData(Encoding.UTF8.GetBytes(nonce), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)); }
    /// <summary>
    /// Accepts only the single supported contract and throws ArgumentException, or
    /// CryptographicException for the key, otherwise; used at startup and again for downloaded time
    /// profiles.
    /// </summary>
    public static void ValidateConfig(NativeServiceConfig config)
    {
        if (config is null || config.Signing is null || string.IsNullOrWhiteSpace(config.Environment) || string.IsNullOrWhiteSpace(config.Signing.KeyId) || string.IsNullOrWhiteSpace(config.Signing.PublicKey)) throw new ArgumentException("Incomplete licensing configuration");
        // Requires contract version 1, this product id, the ES256-P1363 algorithm, the fixed
        // issuer and the development-only flag on both the configuration and its signing section.
        if (config.ContractVersion != 1 || config.ProductId != "FENDELOR.GeoSite" || config.Signing.Algorithm != "ES256-P1363" || config.Signing.Issuer != "FENDELOR-ARCHITECTS-DEV" || !config.DevelopmentOnly || !config.Signing.DevelopmentOnly) throw new ArgumentException("Unsupported licensing configuration");
        var endpoints = new[] { config.ApiBaseUrl, config.PortalUrl };
        foreach (var value in endpoints)
        {
            // Each endpoint must be absolute with no user info, query or fragment.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new ArgumentException("Invalid licensing service address");
            // Each URL is accepted either as loopback over http with a "Local" environment, or as
            // the one named host over https on the default port with a "Sites" environment.
            bool localTest = uri.Host == "127.0.0.1" && uri.Scheme == "http" && config.Environment.StartsWith("Local", StringComparison.Ordinal);
            bool siteTest = uri.Host == "pilot-portal.example" && uri.Scheme == "https" && uri.IsDefaultPort && config.Environment.StartsWith("Sites", StringComparison.Ordinal);
            if (!localTest && !siteTest) throw new ArgumentException("Licensing address is not an approved local or private Sites pilot");
        }
        // The API and portal must share scheme, host and port, and the API URL must end in "/api/"
        // so relative paths such as "native/start" resolve beneath it rather than replacing its
        // last segment.
        if (new Uri(config.ApiBaseUrl).GetLeftPart(UriPartial.Authority) != new Uri(config.PortalUrl).GetLeftPart(UriPartial.Authority) || !config.ApiBaseUrl.EndsWith("/api/", StringComparison.Ordinal))
            throw new ArgumentException("Service and account portal must share one origin");
        // Only four profiles exist: the MinuteTest ones must use 60 seconds per day and the
        // RealTime ones 86400.
        if (config.Environment is not ("LocalMinuteTest" or "SitesMinuteTest" or "LocalRealTime" or "SitesRealTime") || (config.Environment is "LocalMinuteTest" or "SitesMinuteTest" && config.SecondsPerDay != 60) || (config.Environment is "LocalRealTime" or "SitesRealTime" && config.SecondsPerDay != 86400)) throw new ArgumentException("Unknown licensing time profile");
        // The cap is two 86400-second days; zero makes VerifyEnvelope use two profile days
        // instead.
        if (config.MaximumTrialSeconds < 0 || config.MaximumTrialSeconds > 172800) throw new ArgumentException("Invalid maximum trial duration");
        // The import must consume every byte of the decoded key and its curve OID must be the one
        // the error message names as P-256.
        using var key = ECDsa.Create(); var encoded = Convert.FromBase64String(config.Signing.PublicKey); key.ImportSubjectPublicKeyInfo(encoded, out var read); if (read != encoded.Length || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new CryptographicException("Signing key must be P-256");
    }
    /// <summary>
    /// Checks sizes, the signature over the raw payload bytes, then scope and time rules, returning
    /// the grant or throwing CryptographicException; Base64 decoding can also throw FormatException
    /// and parsing JsonException, which Snapshot catches as well.
    /// </summary>
    public static NativeGrant VerifyEnvelope(NativeEnvelope? envelope, NativeServiceConfig? config, string deviceKeyHash, DateTimeOffset now)
    {
        if (envelope is null || config is null || config.Signing is null || string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature)) throw new CryptographicException("Incomplete license envelope");
        // Length caps apply to the Base64 text before anything is decoded.
        if (envelope.KeyId != config.Signing.KeyId || envelope.Algorithm != "ES256-P1363" || envelope.Payload.Length > 16_000 || envelope.Signature.Length > 200) throw new CryptographicException("Invalid license envelope");
        var payload = Convert.FromBase64String(envelope.Payload);
        using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(config.Signing.PublicKey), out _);
        // The signature is checked before the bytes are parsed as JSON, so only signed content is
        // interpreted.
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new CryptographicException("Invalid license signature");
        var grant = JsonSerializer.Deserialize<NativeGrant>(payload, Json) ?? throw new CryptographicException("Missing license payload");
        // Derived from the environment suffix: "LocalMinuteTest" gives "MinuteTest",
        // "SitesRealTime" gives "RealTime".
        var timeMode = config.Environment.EndsWith("MinuteTest", StringComparison.Ordinal) ? "MinuteTest" : "RealTime";
        // The grant must be bound to this issuer, product, device key hash, time mode and day
        // length, use one of three plans, and carry license and activation ids.
        if (grant.Version != 1 || grant.Issuer != config.Signing.Issuer || grant.Product != config.ProductId || grant.DeviceKeySha256 != deviceKeyHash || grant.TimeMode != timeMode || grant.SecondsPerDay != config.SecondsPerDay || grant.Plan is not ("Permanent" or "Term" or "Trial") || string.IsNullOrWhiteSpace(grant.LicenseId) || string.IsNullOrWhiteSpace(grant.ActivationId)) throw new CryptographicException("License scope does not match this device/product/environment");
        // Allows two minutes of clock skew for issuance in the future, requires NotBefore to equal
        // IssuedAt and the lease to end after issuance and no later than
        // SignedReconnectionWindow.Maximum. An already expired lease passes here; Snapshot reports
        // it.
        if (grant.NotBeforeUtc > now.AddMinutes(2) || grant.IssuedAtUtc > now.AddMinutes(2) || grant.LeaseExpiresAtUtc <= grant.IssuedAtUtc || grant.NotBeforeUtc != grant.IssuedAtUtc || grant.LeaseExpiresAtUtc > SignedReconnectionWindow.Maximum(grant, config)) throw new CryptographicException("Invalid license time window");
        // Permanent grants carry no entitlement expiry, Term and Trial grants must carry one, and
        // the lease may not outlive the entitlement.
        if ((grant.Plan == "Permanent" && grant.EntitlementExpiresAtUtc is not null) || (grant.Plan != "Permanent" && grant.EntitlementExpiresAtUtc is null) || (grant.EntitlementExpiresAtUtc is { } parsedExpiry && grant.LeaseExpiresAtUtc > parsedExpiry)) throw new CryptographicException("Invalid entitlement expiry");
        if (grant.Plan == "Trial")
        {
            // The trial may last MaximumTrialSeconds if positive, else two profile days, plus one
            // second of tolerance; for example MinuteTest with a maximum of 0 allows expiry up to
            // 121 seconds after the trial start.
            if (grant.TrialStartedAtUtc is not { } parsedStart || parsedStart > grant.IssuedAtUtc || grant.EntitlementExpiresAtUtc is not { } trialExpiry || trialExpiry <= parsedStart || trialExpiry > parsedStart.AddSeconds((config!.MaximumTrialSeconds > 0 ? config.MaximumTrialSeconds : 2 * config.SecondsPerDay) + 1)) throw new CryptographicException("Invalid trial entitlement window");
        }
        else if (grant.TrialStartedAtUtc is not null) throw new CryptographicException("Paid entitlement cannot include a trial start");
        return grant;
    }
    /// <summary>
    /// Re-verifies the cached envelope on every read instead of keeping a parsed grant; callers
    /// must ensure _cache is not null.
    /// </summary>
    private NativeGrant ReadGrant() => VerifyEnvelope(_cache!.Envelope, _config, DeviceKeyHash, DateTimeOffset.UtcNow);
    /// <summary>
    /// _root holds the permit and account files; _gate serializes sign-in, pairing and renewal.
    /// </summary>
    private readonly HttpClient _http; private readonly string _root; private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// _failure is the last error code that Snapshot reports; _lastAttempt limits early renewals to
    /// one a minute.
    /// </summary>
    private NativeServiceConfig? _config; private CngKey? _key; private Cached? _cache; private NativeAccountSession? _account; private DateTimeOffset _lastAttempt; private string? _failure;
    private NativeLicenseClient()
    {
        // The state root defaults to the configuration file's directory; setting the variable also
        // changes the device key name.
        _root = Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_STATE") ?? Path.GetDirectoryName(ConfigPath)!;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // A missing configuration file leaves the client unconfigured with no failure code, so
        // Snapshot reports NOT_CONFIGURED.
        if (!File.Exists(ConfigPath)) return;
        // If validation fails, _config stays null; a failure while reading the account or permit
        // after acceptance leaves the client configured but marked SERVICE_CONFIG_INVALID.
        try
        {
            var config = JsonSerializer.Deserialize<NativeServiceConfig>(File.ReadAllText(ConfigPath), Json)!;
            ValidateConfig(config);
            // _config must be set before LoadAccount and CachePath, since both derive file names
            // from ServiceIdentity, which reads it.
            _config = config; _http.BaseAddress = new Uri(config.ApiBaseUrl);
            LoadAccount();
            // The permit is loaded without verification; ReadGrant verifies it on each use.
            if (File.Exists(CachePath)) _cache = JsonSerializer.Deserialize<Cached>(LocalProtection.Unprotect(File.ReadAllBytes(CachePath)), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException or FormatException or CryptographicException or PlatformNotSupportedException or DllNotFoundException) { _failure = "SERVICE_CONFIG_INVALID"; Services.GeoSiteLog.Write("LICENSE_CONFIG_WARNING", ex.GetType().Name); }
    }
    /// <summary>The licence state the window and the access policy read: ACTIVE only for a verified, unexpired grant.</summary>
    public LicenseClientSnapshot Snapshot
    {
        get
        {
            // Unconfigured results carry only the failure, without profile details.
            if (!Configured) return new("NOT_CONFIGURED", null, null, null, null, null, LastError: _failure);
            // Configured but with no permit, the state is the pending failure code or
            // NOT_ACTIVATED, and the final flag is true only when there is no failure.
            if (_cache is null) return new(_failure ?? "NOT_ACTIVATED", null, null, null, null, null, _config!.DevelopmentOnly, _config.SecondsPerDay, _failure, _failure is null);
            NativeGrant grant;
            // Any decoding, parsing or verification failure is shown as INVALID_SIGNATURE with no
            // grant details.
            try { grant = ReadGrant(); }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException) { return new("INVALID_SIGNATURE", null, null, null, null, null, _config!.DevelopmentOnly, _config.SecondsPerDay, "INVALID_SIGNATURE"); }
            var now = DateTimeOffset.UtcNow;
            // A server-reported state wins; otherwise entitlement expiry is checked before lease
            // expiry. A lapsed lease with a future or null entitlement expiry (null compares
            // false) gives RECONNECT_REQUIRED; a lapsed entitlement gives EXPIRED.
            var state = _cache.ServerState ?? (grant.EntitlementExpiresAtUtc <= now ? "EXPIRED" : grant.LeaseExpiresAtUtc <= now ? "RECONNECT_REQUIRED" : "ACTIVE");
            return new(state, grant.LicenseId, grant.Plan, grant.EntitlementExpiresAtUtc, grant.LeaseExpiresAtUtc, _cache.GreatestSeenUtc, _config!.DevelopmentOnly, grant.SecondsPerDay, _failure, _failure is null, grant.ReconnectionPolicy?.Mode, grant.ReconnectionPolicy?.Days);
        }
    }
    /// <summary>
    /// Named by the first 16 hex characters of ServiceIdentity, so a different API URL or signing
    /// key selects a different account file, and likewise permit file.
    /// </summary>
    private string AccountPath => Path.Combine(_root, "account-" + ServiceIdentity![..16] + ".protected");
    public NativeAccountProfile? Account => _account?.Profile;
    private void LoadAccount() { if (File.Exists(AccountPath)) _account = JsonSerializer.Deserialize<NativeAccountSession>(LocalProtection.Unprotect(File.ReadAllBytes(AccountPath)), Json); }
    /// <summary>
    /// Writes a randomly named temp file, then replaces or moves it over the target so the file is
    /// never left partly written; no backup is kept.
    /// </summary>
    private void SaveAccount() { if (_account is null) return; Directory.CreateDirectory(_root); var tmp = AccountPath + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllBytes(tmp, LocalProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(_account, Json))); if (File.Exists(AccountPath)) File.Replace(tmp, AccountPath, null); else File.Move(tmp, AccountPath); }
    private object AccountProof(string pairingId = "")
    {
        // The session must exist and its ExpiresAt, in Unix seconds, must still lie ahead.
        if (Account is null || _account!.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new LicenseServiceException("ACCOUNT_SIGN_IN_REQUIRED", "Inicia sesión en tu cuenta FENDELOR.");
        // Binds the session id to a pairing id; calls outside pairing pass an empty id, so the
        // signed text ends in ":".
        return new { sessionId = _account.SessionId, sessionToken = _account.SessionToken, sessionSignature = SignChallenge("FENDELOR-ACCOUNT-V1:" + _account.SessionId + ":" + pairingId) };
    }
    public async Task SignInAccountAsync(string email, string password, string? firstName = null, string? lastName = null, bool acceptPrivacy = false, CancellationToken cancellation = default)
    {
        // Held for the whole exchange; the finally block releases it and raises Changed even when
        // the call fails.
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Normalized before signing so the challenge text and the submitted email match
            // exactly.
            email = email.Trim().ToLowerInvariant();
            var challenge = SignChallenge("FENDELOR-LOGIN-V1:" + email);
            // Supplying a first name switches the request from login to registration.
            var response = await Post(firstName is null ? "auth/login" : "auth/register", new { email, password, firstName, lastName, acceptPrivacy, devicePublicKey = DevicePublicKey, challenge }, cancellation).ConfigureAwait(false);
            _account = JsonSerializer.Deserialize<NativeAccountSession>(response, Json) ?? throw new LicenseServiceException("INVALID_REPLY", "No se pudo verificar la cuenta.");
            // A permit issued to another account, or with no account id, is dropped from memory;
            // its file on disk is left as it is.
            if (_cache?.AccountId != _account.Profile.AccountId) _cache = null;
            SaveAccount(); _failure = null;
        }
        finally { _gate.Release(); Changed?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Not gated; keeps the session credentials and replaces only the profile from the reply's
    /// "profile" property.
    /// </summary>
    public async Task RefreshAccountAsync(CancellationToken cancellation = default)
    {
        if (Account is null) return;
        var response = await Post("auth/me", AccountProof(), cancellation).ConfigureAwait(false);
        _account = _account! with { Profile = JsonSerializer.Deserialize<NativeAccountProfile>(response.GetProperty("profile"), Json)! };
        SaveAccount(); Changed?.Invoke(this, EventArgs.Empty);
    }
    public async Task<JsonElement> IssueAdminTemporaryLicenseAsync(int days, string requestId, CancellationToken cancellation = default)
    {
        // Checks the admin flag of the cached profile, then sends an account proof with an empty
        // pairing id, built inline without AccountProof's expiry check.
        if (Account?.IsAdmin != true) throw new LicenseServiceException("ADMIN_REQUIRED", "Inicia sesión con una cuenta administradora.");
        return await Post("admin/issue", new { days, requestId, sessionId = _account!.SessionId, sessionToken = _account.SessionToken, sessionSignature = SignChallenge("FENDELOR-ACCOUNT-V1:" + _account.SessionId + ":") }, cancellation).ConfigureAwait(false);
    }
    public async Task RequestPasswordRecoveryAsync(string email, CancellationToken cancellation = default)
    {
        email = email.Trim().ToLowerInvariant();
        // Uses the same signed challenge format as sign-in, without taking the gate.
        await Post("auth/recover", new { email, devicePublicKey = DevicePublicKey, challenge = SignChallenge("FENDELOR-LOGIN-V1:" + email) }, cancellation).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs pairing start, authorization with a proof bound to the new pairing id, a single poll
    /// and a profile reload, in that order; a poll still pending after authorization throws.
    /// </summary>
    public async Task ActivateAccountLicenseAsync(string key, bool trial, CancellationToken cancellation = default)
    {
        if (Account is null) throw new LicenseServiceException("ACCOUNT_SIGN_IN_REQUIRED", "Inicia sesión en tu cuenta FENDELOR.");
        // Checked against the cached profile before any request is sent.
        if (trial && Account.TrialUsed) throw new LicenseServiceException("TRIAL_USED", "Esta cuenta o equipo ya utilizó la prueba gratuita.");
        var pair = await BeginPairingAsync(key, cancellation).ConfigureAwait(false);
        var signature = SignChallenge("FENDELOR-ACCOUNT-V1:" + _account!.SessionId + ":" + pair.PairingId);
        await Post("authorize", new { pairingId = pair.PairingId, userCode = pair.UserCode, trial, sessionId = _account.SessionId, sessionToken = _account.SessionToken, sessionSignature = signature }, cancellation).ConfigureAwait(false);
        if (!await FinishPairingAsync(pair, cancellation).ConfigureAwait(false)) throw new LicenseServiceException("INVALID_REPLY", "La licencia sigue pendiente de validación.");
        await RefreshAccountAsync(cancellation).ConfigureAwait(false);
    }
    public async Task SignOutAccountAsync(CancellationToken cancellation = default)
    {
        // Logout is sent only when signed in; AccountProof may throw for an expired session, and
        // local state is cleared either way.
        try { if (Account is not null) await Post("auth/logout", AccountProof(), cancellation).ConfigureAwait(false); }
        finally
        {
            // Paths derive from the configuration, so files are deleted only when one is loaded.
            _account = null; _cache = null;
            if (Configured && File.Exists(AccountPath)) File.Delete(AccountPath);
            if (Configured && File.Exists(CachePath)) File.Delete(CachePath);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// The admin signature covers session, action, request, license, the sorted id list and a Unix
    /// timestamp joined by ':'; ids {"b","a"} become "a,b" in both the signed text and the body, so
    /// caller order does not matter.
    /// </summary>
    public async Task<JsonElement> AdminMaintenanceAsync(string action, string requestId, string licenseId, string[] expectedLicenseIds, CancellationToken cancellation = default)
    {
        if (Account?.IsAdmin != true) throw new LicenseServiceException("ADMIN_REQUIRED", "Inicia sesión con una cuenta administradora autorizada.");
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sortedIds = expectedLicenseIds.Order(StringComparer.Ordinal).ToArray();
        var signature = SignChallenge("FENDELOR-ADMIN-MAINTENANCE-V1:" + _account!.SessionId + ':' + action + ':' + requestId + ':' + licenseId + ':' + string.Join(',', sortedIds) + ':' + timestamp);
        // A second signature, the ordinary account proof with an empty pairing id, travels
        // alongside the admin signature.
        var proof = SignChallenge("FENDELOR-ACCOUNT-V1:" + _account.SessionId + ":");
        return await Post("admin/maintenance", new { action, requestId, licenseId, expectedLicenseIds = sortedIds, timestamp, sessionId = _account.SessionId, sessionToken = _account.SessionToken, sessionSignature = proof, adminSignature = signature }, cancellation).ConfigureAwait(false);
    }
    /// <summary>Downloads, validates and stores the service's active time profile.</summary>
    public async Task RefreshServiceTimeProfileAsync(CancellationToken cancellation = default)
    {
        if (!Configured) throw new LicenseServiceException("SERVICE_NOT_LINKED", "Servicio no configurado.");
        // Fetched with GET outside Post, so the Sites redirect check and 64 KiB limit do not
        // apply; a 16,000-character cap is used instead.
        using var response = await _http.GetAsync("native/config", cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        if (text.Length > 16_000) throw new LicenseServiceException("INVALID_REPLY", "Configuración demasiado grande.");
        var next = JsonSerializer.Deserialize<NativeServiceConfig>(text, Json) ?? throw new LicenseServiceException("INVALID_REPLY", "Configuración no válida.");
        ValidateConfig(next);
        // Only the time profile may change; the API URL and signing key determine ServiceIdentity
        // and therefore every file name.
        if (next.ApiBaseUrl != _config!.ApiBaseUrl || next.Signing.PublicKey != _config.Signing.PublicKey) throw new LicenseServiceException("INVALID_REPLY", "El servicio o su clave de firma cambiaron; requieren una revisión separada.");
        // A new day length is refused while a permit exists unless the last failure shows it
        // revoked or released.
        if (next.SecondsPerDay != _config.SecondsPerDay && _cache is not null && _failure is not ("LICENSE_REVOKED" or "SESSION_RELEASED")) throw new LicenseServiceException("REVOKE_FIRST", "Revoca la licencia anterior antes de cambiar su perfil de tiempo.");
        var temp = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(next, Json), cancellation).ConfigureAwait(false);
        // The previous configuration is kept under a ".before-real-time.bak" name, and the new one
        // is applied in memory only after the file swap succeeds.
        File.Replace(temp, ConfigPath, ConfigPath + ".before-real-time.bak"); _config = next; Changed?.Invoke(this, EventArgs.Empty);
    }
    private async Task<JsonElement> Post(string path, object body, CancellationToken cancellation)
    {
        // Every service call is a POST to "native/" plus the path, relative to ApiBaseUrl.
        if (!Configured) throw new LicenseServiceException("SERVICE_NOT_LINKED", "El gestor local no está configurado.");
        using var response = await _http.PostAsJsonAsync("native/" + path, body, Json, cancellation).ConfigureAwait(false);
        // In Sites environments a redirect status or an HTML body is reported as
        // SITE_ACCESS_REQUIRED before the body is read.
        if (_config!.Environment.StartsWith("Sites", StringComparison.Ordinal) &&
            ((int)response.StatusCode is >= 300 and < 400 ||
            response.Content.Headers.ContentType?.MediaType == "text/html"))
            throw new LicenseServiceException("SITE_ACCESS_REQUIRED", "El acceso privado al sitio debe renovarse. El permiso firmado existente conserva su vencimiento.");
        var text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        // The whole body is read before the size cap is checked.
        if (text.Length > 64 * 1024) throw new LicenseServiceException("INVALID_REPLY", "Respuesta del gestor demasiado grande.");
        JsonElement result;
        try { result = JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { throw new LicenseServiceException("INVALID_REPLY", "El gestor no devolvió una respuesta válida."); }
        // Error replies take code and message from the JSON when present; the message falls back
        // to the code and the code to SERVICE_ERROR.
        if (!response.IsSuccessStatusCode)
        {
            var code = result.TryGetProperty("code", out var c) ? c.GetString() ?? "SERVICE_ERROR" : "SERVICE_ERROR";
            var message = result.TryGetProperty("message", out var m) ? m.GetString() ?? code : code;
            throw new LicenseServiceException(code, message);
        }
        return result;
    }
    /// <summary>
    /// Gated; a blank product key is sent as null, and the field named computerHash carries
    /// Environment.MachineName as it stands.
    /// </summary>
    public async Task<NativePairing> BeginPairingAsync(string? productKey = null, CancellationToken cancellation = default)
    {
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var pairing = JsonSerializer.Deserialize<NativePairing>(await Post("start", new
            {
                protocolVersion = 2, productId = "FENDELOR.GeoSite", devicePublicKey = DevicePublicKey,
                computerHash = Environment.MachineName, appVersion = "1.0.1", seasonId = "2026",
                productKey = string.IsNullOrWhiteSpace(productKey) ? null : productKey.Trim()
            }, cancellation).ConfigureAwait(false), Json)!;
            // The verification address must share the portal's origin and have the exact path
            // "/connect.html"; a query string does not affect AbsolutePath.
            var expectedAuthority = new Uri(_config!.PortalUrl).GetLeftPart(UriPartial.Authority);
            var verification = new Uri(pairing.VerificationUri);
            if (verification.GetLeftPart(UriPartial.Authority) != expectedAuthority || verification.AbsolutePath != "/connect.html")
                throw new LicenseServiceException("INVALID_REPLY", "La dirección de autorización no pertenece al gestor configurado.");
            return pairing;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// One poll per call: "pending" returns false so the caller can poll again, "approved" needs a
    /// second "complete" request signing the server's challenge, and any other state must already
    /// carry the envelope.
    /// </summary>
    public async Task<bool> FinishPairingAsync(NativePairing pairing, CancellationToken cancellation = default)
    {
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var poll = await Post("poll", new { protocolVersion = 2, pairingId = pairing.PairingId, pollToken = pairing.PollToken, signature = SignChallenge(pairing.ProofNonce) }, cancellation).ConfigureAwait(false);
            var state = poll.GetProperty("state").GetString();
            if (state == "pending") return false;
            if (state == "approved") poll = await Post("complete", new { protocolVersion = 2, pairingId = pairing.PairingId, pollToken = pairing.PollToken, challengeId = poll.GetProperty("challengeId").GetString(), signature = SignChallenge(poll.GetProperty("challenge").GetString()!) }, cancellation).ConfigureAwait(false);
            var envelope = JsonSerializer.Deserialize<NativeEnvelope>(poll.GetProperty("envelope"), Json)!;
            // The envelope is verified before it replaces the permit.
            VerifyEnvelope(envelope, _config, DeviceKeyHash, DateTimeOffset.UtcNow);
            // The new permit is stamped with the current ServiceIdentity and account, and its
            // observed clock starts at now.
            _cache = new Cached(envelope, poll.GetProperty("sessionId").GetString()!, poll.GetProperty("sessionToken").GetString()!, DateTimeOffset.UtcNow, ServiceIdentity!, _account?.Profile.AccountId);
            _failure = null; Save(); Changed?.Invoke(this, EventArgs.Empty); return true;
        }
        finally { _gate.Release(); }
    }
    public async Task<bool> RenewAsync(bool force = false, CancellationToken cancellation = default)
    {
        // Unconfigured renewal only records the failure and returns false.
        if (!Configured) { _failure = "SERVICE_NOT_LINKED"; return false; }
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Unless forced, a revoked or released permit whose lease has already run out is
            // discarded and renewal returns false.
            if (!force && _cache is { ServerState: "SESSION_RELEASED" or "LICENSE_REVOKED" } && ReadGrant().LeaseExpiresAtUtc <= DateTimeOffset.UtcNow) _cache = null;
            if (_cache is null) return false;
            NativeEnvelope? envelope = null;
            NativeGrant grant;
            try
            {
                grant = ReadGrant();
            }
            catch (CryptographicException)
            {
                // A cached envelope that fails verification gets a grant whose times are all
                // MinValue, so the following check throws SERVICE_CHANGED.
                grant = new NativeGrant(0,"","","","","","",DateTimeOffset.MinValue,DateTimeOffset.MinValue,DateTimeOffset.MinValue,null,null,"",0);
            }
            // Renewal needs a permit from the current service identity whose lease is still
            // running.
            if (_cache.ServiceIdentity != ServiceIdentity || DateTimeOffset.UtcNow > grant.LeaseExpiresAtUtc)
                throw new LicenseServiceException("SERVICE_CHANGED", "El servicio configurado cambió respecto de la licencia guardada.");
            var current = DateTimeOffset.UtcNow;
            // Due from the lease midpoint; issued 10:00 with a lease to 10:10 makes it due from
            // 10:05.
            var due = !force && _cache.ServerState is null && current >= grant.IssuedAtUtc.AddSeconds((grant.LeaseExpiresAtUtc - grant.IssuedAtUtc).TotalSeconds * .5);
            if (!force && _cache.ServerState is null && !due)
            {
                // Before the midpoint a heartbeat is still sent when under a quarter of the span
                // from GreatestSeenUtc to lease end remains, at most once a minute; seen 09:00,
                // end 10:10, now 10:04 gives 6/70 ≈ 0.086. Math.Max keeps the divisor at least one
                // second.
                var remainingFraction = (grant.LeaseExpiresAtUtc - current).TotalSeconds / Math.Max(1, (grant.LeaseExpiresAtUtc - _cache.GreatestSeenUtc).TotalSeconds);
                if (remainingFraction >= 0.25 || current < _lastAttempt.AddMinutes(1)) return false;
                _lastAttempt = current;
            }
            // The nonce is itself a signature of the fixed word "heartbeat", and the body also
            // carries a signature of that nonce.
            var nonce = SignChallenge("heartbeat");
            var body = new { protocolVersion = 2, sessionId = _cache.SessionId, heartbeatChallenge = nonce, signature = SignChallenge(nonce), sessionToken = _cache.SessionToken };
            var endpoint = "heartbeat";
            var response = await Post(endpoint, body, cancellation).ConfigureAwait(false);
            var state = response.GetProperty("state").GetString();
            // Those two states get one retry with the same body; the second reply's state is the
            // one used below.
            if (state is "CHALLENGE_EXPIRED" or "SESSION_NOT_FOUND")
                response = await Post(endpoint, body, cancellation).ConfigureAwait(false);
            state = response.GetProperty("state").GetString();
            if (state is "LICENSE_REVOKED" or "SESSION_RELEASED")
            {
                // The terminal state is saved with the permit; for SESSION_RELEASED the file just
                // written is then deleted, so that state remains only in memory. Either case
                // returns true.
                _failure = state; _cache = _cache with { ServerState = state }; Save();
                if (state == "SESSION_RELEASED" && File.Exists(CachePath)) File.Delete(CachePath);
                Changed?.Invoke(this, EventArgs.Empty); return true;
            }
            // Only a "renewed" reply supplies a new envelope, which is verified before it is
            // stored.
            if (state == "renewed") envelope = JsonSerializer.Deserialize<NativeEnvelope>(response.GetProperty("license"), Json)!;
            VerifyEnvelope(envelope!, _config, DeviceKeyHash, DateTimeOffset.UtcNow);
            // GreatestSeenUtc advances only when now is over 15 seconds past it, the same rule
            // TouchClock uses.
            _cache = _cache with { Envelope = envelope!, GreatestSeenUtc = (current > _cache.GreatestSeenUtc.AddSeconds(15) ? current : _cache.GreatestSeenUtc) }; _failure = null; Save(); Changed?.Invoke(this, EventArgs.Empty);
            return state == "renewed";
        }
        catch (LicenseServiceException ex) when (ex.Code == "REAL_TIME_REACTIVATION_REQUIRED")
        {
            // Recorded like a server state on the permit, and reported as a change by returning
            // true.
            _failure = ex.Code;
            if (_cache is not null) _cache = _cache with { ServerState = ex.Code };
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CryptographicException or JsonException) { _failure = ex is LicenseServiceException le ? le.Code : (ex is CryptographicException ? "INVALID_SIGNATURE" : "OFFLINE_TRANSIENT"); Changed?.Invoke(this, EventArgs.Empty); return false; }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Records wall-clock progress on the permit, at most once per 15 seconds to limit writes; it
    /// does not take the gate.
    /// </summary>
    public void TouchClock() { if (_cache is { } cached && DateTimeOffset.UtcNow > cached.GreatestSeenUtc.AddSeconds(15)) { _cache = cached with { GreatestSeenUtc = DateTimeOffset.UtcNow }; Save(); } }
    /// <summary>
    /// Same temp-file-then-replace scheme as SaveAccount; does nothing without a permit.
    /// </summary>
    private void Save()
    {
        if (_cache is null) return;
        Directory.CreateDirectory(_root);
        var file = CachePath; var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, LocalProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(_cache, Json)));
        if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
    }
    /// <summary>
    /// Uppercase hex SHA-256 of ApiBaseUrl, "|" and the signing public key; stored in each permit
    /// and truncated to 16 characters for file names.
    /// </summary>
    private string ServiceIdentity => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_config!.ApiBaseUrl + "|" + _config.Signing.PublicKey)));
    private string CachePath => Path.Combine(_root, "permit-" + ServiceIdentity![..16] + ".protected");
}
