/*
 * Keeps this instance's license state in a local JSON file and in step with a remote license
 * server. Each public method holds a single-entry semaphore, loads or creates the state on first
 * use, makes its HTTP calls and swaps in a new immutable state record before saving it. The
 * instance credential is plain text only in memory. On disk it is encrypted with machine-scope
 * DPAPI, and a blob that cannot be decrypted sets a recovery flag instead of failing the load. A
 * refresh registers or validates with the server, then locks the license locally once grace has
 * ended or the last validation is more than 7 days old.
 */
using Forge.Licensing.Contracts;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelraZo;

public sealed class AnvilLicenseManager(AnvilOptions options, ILogger<AnvilLicenseManager> logger)
{
    /// <summary>
    /// Extra entropy passed to both DPAPI calls; Unprotect succeeds only with the same bytes, so
    /// changing this value makes every existing state file undecryptable and puts the instance into
    /// recovery.
    /// </summary>
    private static readonly byte[] Entropy = "TelraZo Instance License"u8.ToArray();

    /// <summary>
    /// Shared by reads and writes of the state file and by server payloads, so enum and property
    /// naming stay the same in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Serializes every public operation so that _state and the state file are changed by one
    /// caller at a time; private helpers assume it is already held and never take it themselves,
    /// since it is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _statePath = Path.Combine(options.DataDirectory, "license-state.json");
    /// <summary>
    /// Null until the first public call loads it; each change replaces the record through a
    /// with-expression instead of mutating it.
    /// </summary>
    private LocalLicenseState? _state;

    /// <summary>
    /// Forces a server round trip at startup, bypassing the 15-minute throttle that GetStatusAsync
    /// applies when refresh is false.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _state = await LoadOrCreateAsync(cancellationToken);
            await RefreshCoreAsync(force: true, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// When refresh is false, RefreshCoreAsync still runs but returns early if the last server
    /// attempt was under 15 minutes ago, so the status may come from the cached license only.
    /// </summary>
    public async Task<AnvilLicenseStatusResponse> GetStatusAsync(
        bool refresh,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _state ??= await LoadOrCreateAsync(cancellationToken);

            await RefreshCoreAsync(refresh, cancellationToken);

            return Status(_state.License, _state.CredentialRecoveryRequired);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Makes two calls in order: validate the credential, then redeem. A rejected coupon can
    /// therefore be told apart from a rejected credential in the exception message.
    /// </summary>
    public async Task<AnvilLicenseStatusResponse?> RedeemCouponAsync(
        string couponCode,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _state ??= await LoadOrCreateAsync(cancellationToken);

            // Without a credential there is nothing to authenticate with, so this throws instead
            // of calling the server; CreateCheckoutAsync returns null for the same case.
            if (string.IsNullOrWhiteSpace(_state.InstanceCredential))
                throw new InvalidOperationException(
                    "This Anvil has no active instance credential. Complete license recovery first.");

            using var client = Client();

            var validate = await client.PostAsJsonAsync(
                "api/licenses/validate-anvil",
                new ValidateAnvilRequest(_state.AnvilInstanceId, _state.InstanceCredential),
                cancellationToken);

            if (!validate.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    "The License Server rejected this Anvil instance credential. " +
                    "Complete server-replacement recovery before redeeming a coupon.");

            var response = await client.PostAsJsonAsync(
                "api/licenses/redeem-coupon",
                new RedeemCouponRequest(
                    _state.AnvilInstanceId,
                    _state.InstanceCredential,
                    couponCode),
                cancellationToken);

            // ErrorAsync pulls the server's "error" text when present, so the caller sees the
            // server's reason after the fixed prefix.
            if (!response.IsSuccessStatusCode)
            {
                var message = await ErrorAsync(response, cancellationToken);

                throw new InvalidOperationException(
                    "The Anvil credential is valid, but the License Server rejected the coupon: " +
                    message);
            }

            var status = await response.Content.ReadFromJsonAsync<AnvilLicenseStatusResponse>(
                JsonOptions,
                cancellationToken);

            // A successful response with a null body leaves the stored state untouched.
            if (status is null)
                return null;

            // Only the license changes; the credential and the recovery flag carry over.
            _state = _state with
            {
                License = status.License
            };

            await SaveAsync(_state, cancellationToken);

            return status;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> CreateCheckoutAsync(
        LicenseBillingInterval interval,
        string? email,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _state ??= await LoadOrCreateAsync(cancellationToken);

            // Returns null in place of an exception, so callers cannot tell a missing credential
            // from a server refusal or an empty body.
            if (string.IsNullOrWhiteSpace(_state.InstanceCredential))
                return null;

            using var client = Client();
            var response = await client.PostAsJsonAsync(
                "api/licenses/create-checkout-session",
                new CreateCheckoutSessionRequest(
                    _state.AnvilInstanceId,
                    _state.InstanceCredential,
                    interval,
                    email),
                cancellationToken);

            if (!response.IsSuccessStatusCode)
                return null;

            var checkout = await response.Content.ReadFromJsonAsync<CreateCheckoutSessionResponse>(
                JsonOptions,
                cancellationToken);

            return checkout?.CheckoutUrl;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RequestLicenseRecoveryResponse?> RequestRecoveryAsync(
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _state ??= await LoadOrCreateAsync(cancellationToken);

            using var client = Client();
            // Sends only the instance id, which lets this work when the credential is lost or
            // cannot be decrypted.
            var response = await client.PostAsJsonAsync(
                "api/licenses/request-recovery",
                new RequestLicenseRecoveryRequest(_state.AnvilInstanceId),
                cancellationToken);

            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<RequestLicenseRecoveryResponse>(
                    JsonOptions,
                    cancellationToken)
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AnvilLicenseStatusResponse?> CompleteRecoveryAsync(
        string verificationCode,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _state ??= await LoadOrCreateAsync(cancellationToken);

            using var client = Client();
            var response = await client.PostAsJsonAsync(
                "api/licenses/complete-recovery",
                new CompleteLicenseRecoveryRequest(
                    _state.AnvilInstanceId,
                    verificationCode),
                cancellationToken);

            if (!response.IsSuccessStatusCode)
                return null;

            var recovery = await response.Content.ReadFromJsonAsync<CompleteLicenseRecoveryResponse>(
                JsonOptions,
                cancellationToken);

            if (recovery is null)
                return null;

            // The old undecryptable blob is dropped and the flag cleared; SaveAsync then encrypts
            // the new credential under this machine's DPAPI key.
            _state = _state with
            {
                InstanceCredential = recovery.InstanceCredential,
                ProtectedInstanceCredential = null,
                CredentialRecoveryRequired = false,
                License = recovery.License
            };

            await SaveAsync(_state, cancellationToken);

            // No recovery flag is passed because the state has just been cleared of it.
            return Status(recovery.License);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns without saving when the state is not loaded or the call is throttled; otherwise it
    /// always saves, whether the server was reached or not.
    /// </summary>
    private async Task RefreshCoreAsync(bool force, CancellationToken cancellationToken)
    {
        if (_state is null)
            return;

        // Example: the last attempt was at 10:00. A non-forced call at 10:14 returns here, and one
        // at 10:16 goes on to the server.
        if (!force && DateTimeOffset.UtcNow - _state.LastServerAttemptUtc < TimeSpan.FromMinutes(15))
            return;

        // The attempt time is stamped before the call, so failed or unreachable attempts also
        // count toward the 15-minute throttle.
        _state = _state with
        {
            LastServerAttemptUtc = DateTimeOffset.UtcNow
        };

        try
        {
            using var client = Client();

            // With an undecryptable credential the server is not contacted at all; only the local
            // lock rules below run.
            if (_state.CredentialRecoveryRequired)
            {
                logger.LogWarning(
                    "TelraZo instance credential cannot be decrypted on this server. Controlled license recovery is required; engineering data remains preserved.");
            }
            else if (string.IsNullOrWhiteSpace(_state.InstanceCredential))
            {
                // No credential yet means first contact: registration returns both a credential
                // and a license. On failure the state stays unregistered and registration is tried
                // again on the next unthrottled refresh.
                var register = await client.PostAsJsonAsync(
                    "api/licenses/register-anvil",
                    new RegisterAnvilRequest(
                        _state.AnvilInstanceId,
                        options.CompanyName,
                        "self_hosted",
                        options.AdminUsername),
                    cancellationToken);

                if (register.IsSuccessStatusCode)
                {
                    var registered = await register.Content.ReadFromJsonAsync<RegisterAnvilResponse>(
                        JsonOptions,
                        cancellationToken);

                    if (registered is not null)
                        _state = _state with
                        {
                            InstanceCredential = registered.InstanceCredential,
                            License = registered.License
                        };
                }
            }
            else
            {
                // Validation failure or a null body keeps the previous license, which the local
                // rules below can then lock.
                var validate = await client.PostAsJsonAsync(
                    "api/licenses/validate-anvil",
                    new ValidateAnvilRequest(_state.AnvilInstanceId, _state.InstanceCredential),
                    cancellationToken);

                if (validate.IsSuccessStatusCode)
                {
                    var status = await validate.Content.ReadFromJsonAsync<AnvilLicenseStatusResponse>(
                        JsonOptions,
                        cancellationToken);

                    if (status is not null)
                        _state = _state with { License = status.License };
                }
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, so a slow server is handled
            // like an unreachable one. Other exceptions, such as JSON errors, propagate and skip
            // the save.
            logger.LogWarning(
                "Forge License Server is unavailable. Anvil is using its last verified local license state: {Message}",
                exception.Message);
        }

        // These checks run after every server attempt, so an offline instance still moves from
        // Grace or Active to Locked.
        var now = DateTimeOffset.UtcNow;

        // Example: grace expires on day 10. A refresh on day 10 or later turns Grace into Locked,
        // and the unchanged GraceExpiresUtc keeps it there.
        if (_state.License.Status == AnvilLicenseStatus.Grace && now >= _state.License.GraceExpiresUtc)
        {
            _state = _state with
            {
                License = _state.License with
                {
                    Status = AnvilLicenseStatus.Locked
                }
            };
        }
        else if (_state.License.Status == AnvilLicenseStatus.Active &&
                 now - _state.License.LastValidatedUtc > TimeSpan.FromDays(7))
        {
            // Example: last validated 8 days ago, so 8 is more than 7 and the license is locked.
            // Only a later successful validation that returns a fresh license unlocks it.
            _state = _state with
            {
                License = _state.License with
                {
                    Status = AnvilLicenseStatus.Locked
                }
            };
        }

        await SaveAsync(_state, cancellationToken);
    }

    /// <summary>
    /// Loads the existing file or builds a new grace-period state, and writes a new state to disk
    /// right away so the generated instance id stays stable across restarts.
    /// </summary>
    private async Task<LocalLicenseState> LoadOrCreateAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(_statePath))
        {
            var json = await File.ReadAllTextAsync(_statePath, cancellationToken);

            // A file whose JSON is the literal null throws InvalidDataException; malformed JSON
            // throws JsonException from the deserializer.
            var persisted = JsonSerializer.Deserialize<PersistedLicenseState>(json, JsonOptions)
                            ?? throw new InvalidDataException("TelraZo license state is invalid.");

            string? credential = null;
            var recoveryRequired = false;

            if (!string.IsNullOrWhiteSpace(persisted.ProtectedInstanceCredential))
            {
                try
                {
                    credential = Encoding.UTF8.GetString(
                        UnprotectCredential(Convert.FromBase64String(persisted.ProtectedInstanceCredential)));
                }
                catch (Exception exception) when (exception is CryptographicException or FormatException)
                {
                    // The credential stays null, but the protected blob is kept in the record so
                    // SaveAsync writes it back unchanged instead of erasing it.
                    recoveryRequired = true;
                    logger.LogWarning(
                        "The Anvil instance credential belongs to a different Windows server. License recovery is required: {Message}",
                        exception.Message);
                }
            }

            return new LocalLicenseState(
                persisted.AnvilInstanceId,
                credential,
                persisted.ProtectedInstanceCredential,
                recoveryRequired,
                persisted.License,
                persisted.LastServerAttemptUtc);
        }

        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid();
        var graceStarted = now;
        // Default grace is 10 days from first creation; the provisioning file below can override
        // the id and both grace dates.
        var graceExpires = now.AddDays(10);

        // Each property is read only if present and of the right type; missing or malformed values
        // silently keep the defaults above.
        var provisioningStatePath = Path.Combine(options.DataDirectory, "provisioning-state.json");

        if (File.Exists(provisioningStatePath))
        {
            var json = await File.ReadAllTextAsync(provisioningStatePath, cancellationToken);

            using var document = JsonDocument.Parse(json);

            var root = document.RootElement;

            if (root.TryGetProperty("anvilInstanceId", out var idValue) &&
                idValue.TryGetGuid(out var existingId))
            {
                id = existingId;
            }

            if (root.TryGetProperty("licenseGraceStartedUtc", out var startValue) &&
                startValue.TryGetDateTimeOffset(out var start))
            {
                graceStarted = start;
            }

            if (root.TryGetProperty("licenseGraceExpiresUtc", out var endValue) &&
                endValue.TryGetDateTimeOffset(out var end))
            {
                graceExpires = end;
            }
        }

        // A new instance always starts in Grace with Monthly billing; the nulls are fields that
        // are left unset until the server supplies a license.
        var license = new AnvilLicense(
            id,
            options.CompanyName,
            "self_hosted",
            AnvilLicenseStatus.Grace,
            LicenseBillingInterval.Monthly,
            graceStarted,
            graceExpires,
            null,
            null,
            null,
            null,
            null,
            now);

        // MinValue for the last attempt makes the first non-forced refresh go straight to the
        // server.
        var state = new LocalLicenseState(
            id,
            null,
            null,
            CredentialRecoveryRequired: false,
            license,
            DateTimeOffset.MinValue);

        await SaveAsync(state, cancellationToken);

        return state;
    }

    private async Task SaveAsync(LocalLicenseState state, CancellationToken cancellationToken)
    {
        // When no plaintext credential is held, the earlier protected blob is written back. This
        // is how an undecryptable credential survives saves during recovery.
        var protectedCredential = string.IsNullOrWhiteSpace(state.InstanceCredential)
            ? state.ProtectedInstanceCredential
            : Convert.ToBase64String(
                ProtectCredential(Encoding.UTF8.GetBytes(state.InstanceCredential)));

        var persisted = new PersistedLicenseState(
            "forge.anvil-license/v1",
            state.AnvilInstanceId,
            protectedCredential,
            state.License,
            state.LastServerAttemptUtc);

        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous state file in place.
        var temp = _statePath + ".tmp";

        await File.WriteAllTextAsync(
            temp,
            JsonSerializer.Serialize(persisted, JsonOptions),
            cancellationToken);

        File.Move(temp, _statePath, overwrite: true);
    }

    private HttpClient Client()
    {
        // The trailing slash is normalized so relative paths append to the base path: a base path
        // ending in "/forge" becomes "/forge/", and "api/licenses/..." resolves beneath it rather
        // than replacing "forge".
        return new HttpClient
        {
            BaseAddress = new Uri(options.LicenseServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <summary>
    /// Builds a readable error in three steps: the JSON "error" property, else the raw body, else
    /// the status code and reason phrase.
    /// </summary>
    private static async Task<string> ErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        try
        {
            using var document = JsonDocument.Parse(content);

            // If the body is JSON without an "error" property, control falls through and the raw
            // body is returned.
            if (document.RootElement.TryGetProperty("error", out var error))
                return error.GetString() ?? content;
        }
        catch (JsonException)
        {
        }

        // Example: an empty 502 body gives "HTTP 502" followed by the reason phrase.
        return string.IsNullOrWhiteSpace(content)
            ? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
            : content;
    }

    /// <summary>
    /// LocalMachine scope lets any account on the same machine decrypt, but not another machine,
    /// which is why a restored state file leads to recovery.
    /// </summary>
    private static byte[] ProtectCredential(byte[] value)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "TelraZo machine-level license protection currently requires Windows.");

        return ProtectedData.Protect(
            value,
            Entropy,
            DataProtectionScope.LocalMachine);
    }

    private static byte[] UnprotectCredential(byte[] value)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "TelraZo machine-level license protection currently requires Windows.");

        return ProtectedData.Unprotect(
            value,
            Entropy,
            DataProtectionScope.LocalMachine);
    }

    /// <summary>
    /// Builds the response from the license's own operation and grace-day checks, evaluated at one
    /// shared timestamp so both agree.
    /// </summary>
    private static AnvilLicenseStatusResponse Status(
        AnvilLicense license,
        bool credentialRecoveryRequired = false)
    {
        var now = DateTimeOffset.UtcNow;

        var operationAllowed = license.AllowsOperation(now);
        var graceDays = license.GraceDaysRemaining(now);

        // Recovery overrides every status message. Otherwise Grace reports the days left, with
        // singular "day" only when exactly 1 remains; any blocked status gets the locked message;
        // and all other statuses print their lowercased enum name.
        var message = credentialRecoveryRequired
            ? "This Anvil was restored to a different server. Its engineering data is preserved, but controlled license recovery is required."
            : license.Status switch
            {
                AnvilLicenseStatus.Grace =>
                    $"Full access during activation grace period. {graceDays} day{(graceDays == 1 ? "" : "s")} remaining.",

                _ when !operationAllowed =>
                    "TelraZo is locked until activated. All engineering knowledge remains preserved.",

                _ =>
                    $"TelraZo license is {license.Status.ToString().ToLowerInvariant()}."
            };

        return new AnvilLicenseStatusResponse(
            license,
            operationAllowed,
            graceDays,
            message);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the enum converter writes
    /// camelCase strings but still accepts numeric enum values on input.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true
        };

        options.Converters.Add(
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));

        return options;
    }

    /// <summary>
    /// In-memory form, which holds the decrypted credential alongside the blob it came from and the
    /// recovery flag.
    /// </summary>
    private sealed record LocalLicenseState(
        Guid AnvilInstanceId,
        string? InstanceCredential,
        string? ProtectedInstanceCredential,
        bool CredentialRecoveryRequired,
        AnvilLicense License,
        DateTimeOffset LastServerAttemptUtc);

    /// <summary>
    /// On-disk form, which has a fixed schema tag and only the protected credential; the recovery
    /// flag is not stored and is worked out again on each load.
    /// </summary>
    private sealed record PersistedLicenseState(
        string Schema,
        Guid AnvilInstanceId,
        string? ProtectedInstanceCredential,
        AnvilLicense License,
        DateTimeOffset LastServerAttemptUtc);
}
