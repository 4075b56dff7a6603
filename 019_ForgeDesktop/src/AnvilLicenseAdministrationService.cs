/*
 * Manages this Anvil's locally stored license and keeps it in step with a remote license server.
 * Every public operation first reads a JSON state file and unprotects the stored instance
 * credential with machine-scope DPAPI. It then calls one server endpoint through a short-lived
 * HttpClient. Status, redemption and recovery completion write the returned license back through
 * SaveAsync. When the credential cannot be unprotected, status falls back to the cached license.
 * RequestRecoveryAsync followed by CompleteRecoveryAsync then installs a new credential.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Forge.Licensing.Contracts;

namespace Forge.Desktop;

public sealed class AnvilLicenseAdministrationService
{
    /// <summary>
    /// Full path of license-state.json, shared by ReadAsync and SaveAsync; SaveAsync also writes a
    /// temporary sibling file beside it.
    /// </summary>
    private readonly string _statePath;
    private readonly string _serverUrl = (Environment.GetEnvironmentVariable("TELRAZO_LICENSE_SERVER_URL") ?? "https://licenses.vendor.example").TrimEnd('/') + "/";
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; changing it makes existing stored
    /// credentials unreadable, which ReadAsync reports as recovery required.
    /// </summary>
    private static readonly byte[] Entropy = "TelraZo Instance License"u8.ToArray();
    /// <summary>
    /// One options instance serves both the state file and the HTTP bodies, so both use web
    /// (camelCase, case-insensitive) naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// The license state is the Anvil's, in %ProgramData%\Forge, unless another data directory is given.
    /// </summary>
    public AnvilLicenseAdministrationService(string? dataDirectory = null) =>
        _statePath = Path.Combine(dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge"), "license-state.json");

    /// <summary>
    /// Returns null when no state file exists. With validate set and a readable credential, the
    /// server is asked first; a success response with a body is cached and returned unchanged. An
    /// HttpRequestException, a non-success response or an empty body falls through to a status
    /// computed locally from the cached license.
    /// </summary>
    public async Task<AnvilLicenseStatusResponse?> GetStatusAsync(bool validate = true, CancellationToken cancellationToken = default)
    {
        LocalState? state = await ReadAsync(cancellationToken);
        if (state is null) return null;
        if (validate && !string.IsNullOrWhiteSpace(state.Credential))
        {
            try
            {
                using HttpClient client = Client();
                var response = await client.PostAsJsonAsync("api/licenses/validate-anvil",
                    new ValidateAnvilRequest(state.Persisted.AnvilInstanceId, state.Credential), cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var validated = await response.Content.ReadFromJsonAsync<AnvilLicenseStatusResponse>(JsonOptions, cancellationToken);
                    if (validated is not null)
                    {
                        // Rewrites the same credential and stamps LastServerAttemptUtc, so the
                        // cache reflects the last server answer.
                        await SaveAsync(state.Persisted with { License = validated.License }, state.Credential, cancellationToken);
                        return validated;
                    }
                }
            }
            catch (HttpRequestException) { }
        }
        var status = Status(state.Persisted.License);
        // Only the message changes for an unreadable credential; the allows flag and grace days
        // still come from the cached license.
        return state.CredentialRecoveryRequired
            ? status with { Message = "This Anvil was restored to a different server. Its engineering data is preserved, but controlled license recovery is required." }
            : status;
    }

    /// <summary>
    /// Validation runs before redemption so the two failures can be told apart: a rejected
    /// credential and a rejected coupon each throw InvalidOperationException with their own
    /// message.
    /// </summary>
    public async Task<AnvilLicenseStatusResponse> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        LocalState? state = await ReadAsync(cancellationToken);
        if (state is null || string.IsNullOrWhiteSpace(state.Credential))
            throw new InvalidOperationException("This Anvil has no active instance credential. Complete license recovery first.");
        using HttpClient client = Client();
        var validate = await client.PostAsJsonAsync("api/licenses/validate-anvil", new ValidateAnvilRequest(state.Persisted.AnvilInstanceId, state.Credential), cancellationToken);
        if (!validate.IsSuccessStatusCode) throw new InvalidOperationException("The License Server rejected this Anvil instance credential. Complete server-replacement recovery first.");
        var response = await client.PostAsJsonAsync("api/licenses/redeem-coupon", new RedeemCouponRequest(state.Persisted.AnvilInstanceId, state.Credential, code), cancellationToken);
        if (!response.IsSuccessStatusCode) {
            throw new InvalidOperationException("The Anvil credential is valid, but the License Server rejected the coupon: " + await ErrorAsync(response, cancellationToken));
        }
        var status = await response.Content.ReadFromJsonAsync<AnvilLicenseStatusResponse>(JsonOptions, cancellationToken);
        if (status is not null)
            await SaveAsync(state.Persisted with { License = status.License }, state.Credential, cancellationToken);
            return status;
    }


    /// <summary>
    /// Returns the checkout URL, or null when there is no usable credential, the response is not
    /// successful or the body is empty; the state file is left untouched.
    /// </summary>
    public async Task<string?> CheckoutAsync(LicenseBillingInterval interval, string? email, CancellationToken cancellationToken = default)
    {
        LocalState? state = await ReadAsync(cancellationToken);
        if (state is null || string.IsNullOrWhiteSpace(state.Credential)) return null;
        using HttpClient client = Client();
        var response = await client.PostAsJsonAsync("api/licenses/create-checkout-session",
            new CreateCheckoutSessionRequest(state.Persisted.AnvilInstanceId, state.Credential, interval, email),
            cancellationToken);
        return response.IsSuccessStatusCode
            ? (await response.Content.ReadFromJsonAsync<CreateCheckoutSessionResponse>(JsonOptions, cancellationToken))?.CheckoutUrl
            : null;
    }

    /// <summary>
    /// Sends only the instance id, so this works even when the credential could not be unprotected;
    /// nothing is saved.
    /// </summary>
    public async Task<RequestLicenseRecoveryResponse?> RequestRecoveryAsync(CancellationToken cancellationToken = default)
    {
        LocalState? state = await ReadAsync(cancellationToken);
        if (state is null) return null;
        using HttpClient client = Client();
        var response = await client.PostAsJsonAsync("api/licenses/request-recovery",
            new RequestLicenseRecoveryRequest(state.Persisted.AnvilInstanceId), cancellationToken);
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<RequestLicenseRecoveryResponse>(JsonOptions, cancellationToken) : null;
    }

    /// <summary>
    /// Stores the new license and the server-issued credential, which SaveAsync re-protects for
    /// this machine, so the next read no longer flags recovery. The returned status is computed
    /// locally from the new license.
    /// </summary>
    public async Task<AnvilLicenseStatusResponse?> CompleteRecoveryAsync(string verificationCode, CancellationToken cancellationToken = default)
    {
        LocalState? state = await ReadAsync(cancellationToken);
        if (state is null) return null;
        using HttpClient client = Client();
        var response = await client.PostAsJsonAsync("api/licenses/complete-recovery",
            new CompleteLicenseRecoveryRequest(state.Persisted.AnvilInstanceId, verificationCode), cancellationToken);
        if (!response.IsSuccessStatusCode) return null;
        var recovery = await response.Content.ReadFromJsonAsync<CompleteLicenseRecoveryResponse>(JsonOptions, cancellationToken);
        if (recovery is null) return null;
        await SaveAsync(state.Persisted with { License = recovery.License }, recovery.InstanceCredential, cancellationToken);
        return Status(recovery.License);
    }
    private async Task<LocalState?> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_statePath)) return null;
        // A JSON null literal yields null here, while malformed JSON throws JsonException to the
        // caller.
        PersistedLicenseState? state = JsonSerializer.Deserialize<PersistedLicenseState>(await File.ReadAllTextAsync(_statePath, cancellationToken), JsonOptions);
        if (state is null) return null;
        string? credential = null; bool recoveryRequired = false;
        if (!string.IsNullOrWhiteSpace(state.ProtectedInstanceCredential))
        {
            // A bad Base64 string raises FormatException, and a blob that will not unprotect
            // raises CryptographicException; either leaves the credential null and sets the
            // recovery flag. An empty or whitespace field gives a null credential without the
            // flag.
            try { credential = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(state.ProtectedInstanceCredential), Entropy, DataProtectionScope.LocalMachine)); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { recoveryRequired = true; }
        }
        return new LocalState(state, credential, recoveryRequired);
    }

    /// <summary>
    /// Prefers an "error" string property of a JSON body, then the raw body, then the status line;
    /// an empty body with 409 yields "HTTP 409 Conflict".
    /// </summary>
    private static async Task<string> ErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string value = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using JsonDocument document = JsonDocument.Parse(value);
            if (document.RootElement.TryGetProperty("error", out JsonElement error)) return error.GetString() ?? value;
        }
        catch (JsonException) { }
        return string.IsNullOrWhiteSpace(value) ? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}" : value;
    }
    private async Task SaveAsync(PersistedLicenseState state, string credential, CancellationToken cancellationToken)
    {
        // An empty credential is stored as null, which ReadAsync reads back as no credential
        // rather than as needing recovery.
        string? protectedCredential = string.IsNullOrWhiteSpace(credential) ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(credential), Entropy, DataProtectionScope.LocalMachine));
        PersistedLicenseState persisted = state with { ProtectedInstanceCredential = protectedCredential, LastServerAttemptUtc = DateTimeOffset.UtcNow };
        // Writing to a temporary file and then moving it over the target means a failed write
        // leaves the previous state file in place.
        string temp = _statePath + ".admin.tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(persisted, JsonOptions), cancellationToken);
        File.Move(temp, _statePath, true);
    }
    /// <summary>
    /// A new client per call, with a 15-second timeout.
    /// </summary>
    private HttpClient Client() => new() { BaseAddress = new Uri(_serverUrl), Timeout = TimeSpan.FromSeconds(15) };
    private static AnvilLicenseStatusResponse Status(AnvilLicense license)
    {
        // Grace and the allows flag are both evaluated at the same instant. The evaluation-grace
        // message takes priority; otherwise an allowed license reports its enum name in lower
        // case.
        DateTimeOffset now = DateTimeOffset.UtcNow; bool allows = license.AllowsOperation(now); int grace = license.GraceDaysRemaining(now);
        return new AnvilLicenseStatusResponse(license, allows, grace, license.Status == AnvilLicenseStatus.EvaluationGrace
            ? $"Full access during activation grace period. {grace} days remaining."
            : allows ? $"TelraZo license is {license.Status.ToString().ToLowerInvariant()}." : "TelraZo is locked until activated. All engineering knowledge remains preserved.");
    }
    private static JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    { WriteIndented = true, Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) } };
    /// <summary>
    /// Schema and AnvilInstanceId pass through unchanged in every `with` copy made before saving.
    /// </summary>
    private sealed record PersistedLicenseState(string Schema, Guid AnvilInstanceId, string? ProtectedInstanceCredential, AnvilLicense License, DateTimeOffset LastServerAttemptUtc);
    /// <summary>
    /// Credential is null when the field is absent or unreadable; CredentialRecoveryRequired is set
    /// only in the unreadable case.
    /// </summary>
    private sealed record LocalState(PersistedLicenseState Persisted, string? Credential, bool CredentialRecoveryRequired);
}
