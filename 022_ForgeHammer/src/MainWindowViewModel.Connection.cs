/*
 * Connects this Hammer to Anvil servers and drives the engineer floor. Pairing redeems a pasted
 * token for a device credential kept in the device trust store. Signing in needs both that
 * credential and a stored user credential for the same address. It then builds a connection,
 * replaces any older one to that address, selects it and loads its floor. The checkout, release
 * and verify commands act on the selected engineer through that engineer's own connection, and
 * each returns at once while another operation holds IsBusy. The remaining properties derive
 * button states, director labels and token and cost estimates from the selected session and the
 * organization configuration.
 */
using CommunityToolkit.Mvvm.Input;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Holds the first InitializeAsync task. Later calls return that same task, whether it is still
    /// running, done or faulted.
    /// </summary>
    private Task? _ready;

    /// <summary>Runs the start-up restore once, however often the window is loaded.</summary>
    public Task EnsureReadyAsync() => _ready ??= InitializeAsync();

    /// <summary>
    /// Pairs this workstation with the Anvil named in the pasted token. An expired token is refused
    /// before any network call. The device credential returned by the Anvil is saved against the
    /// normalized address, and any failure ends in a status message with no sign-in attempt.
    /// </summary>
    public async Task PairAsync()
    {
        // The follow-up sign-in at the end sits after the finally block for this same reason:
        // ConnectTrustedAsync returns early while IsBusy is still set.
        if (IsBusy) return;
        Uri uri;
        IsBusy = true;
        try
        {
            var token = ParsePairingToken(PairingCode);
            if (token.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("This Hammer pairing token has expired. Ask the Anvil administrator for a new one.");
            // The address is normalized here so the saved credential is keyed exactly as
            // ConnectTrustedCoreAsync later looks it up.
            uri = AnvilAddress(token.AnvilUrl);
            using AnvilClient client = new();
            // A fresh Guid is passed on each attempt, and only the credential part of the returned
            // pair is kept. The client is disposed when the try block ends.
            var (_, credential) = await client.PairAsync(token, Guid.NewGuid(), _clientName);
            _deviceTrustStore.Save(uri, credential);
            // The code is cleared only after the credential is saved, so a failed attempt leaves
            // the token in place for a retry.
            PairingCode = string.Empty;
            StatusMessage = "This Hammer is trusted by the Anvil. Import your user invitation to sign in.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Hammer could not pair with the Anvil. " + ex.Message;
            // Returning here skips the sign-in below, so uri has been assigned on every path that
            // reaches it.
            return;
        }
        finally { IsBusy = false; NotifyState(); }
        // A user already invited on this workstation signs in at once.
        if (_deviceTrustStore.ReadOperator(uri) is not null) await ConnectTrustedAsync();
    }

    /// <summary>
    /// Signs in with stored credentials for the address in AnvilUrl. Any pasted user invitation is
    /// redeemed first, before the stored credentials are read. On success the connection form is
    /// hidden; any error becomes the status message.
    /// </summary>
    public async Task ConnectTrustedAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Pasted invitation text is redeemed first, as an imported file is.
            if (!string.IsNullOrWhiteSpace(UserInvitation)) await ActivateUserInvitationAsync();
            var connection = await ConnectTrustedCoreAsync(AnvilUrl);
            IsConnectionFormVisible = false;
            StatusMessage = $"Connected to {connection.DisplayName} as {connection.Session.Role}.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; NotifyState(); }
    }

    /// <summary>
    /// Signs in to one trusted Anvil with the stored device and user credentials, replaces any
    /// earlier connection to the same address, selects it and loads its floor.
    /// </summary>
    private async Task<HammerConnection> ConnectTrustedCoreAsync(string address)
    {
        var uri = AnvilAddress(address);
        // Both credentials are looked up under the normalized address. A missing device credential
        // is reported before a missing user credential, and each message names what to paste or
        // import.
        var device = _deviceTrustStore.Read(uri)
            ?? throw new InvalidOperationException($"{uri.Authority} has not trusted this Hammer. Paste a pairing token or import a user invitation.");
        var user = _deviceTrustStore.ReadOperator(uri)
            ?? throw new InvalidOperationException($"No Anvil user is signed in on this Hammer for {uri.Authority}. Import your user invitation.");
        // The client is not in a using block because on success it goes into the returned
        // connection. The catch below disposes it if sign-in or the organization fetch fails, then
        // rethrows the original exception.
        var client = new AnvilClient();
        HammerConnection connection;
        try
        {
            var session = await client.SignInAsync(uri.AbsoluteUri, device, user);
            var organization = await client.GetOrganizationAsync()
                ?? throw new InvalidOperationException($"{uri.Authority} did not return its organization.");
            connection = new HammerConnection(client, session, organization, this);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        OperatorDisplayName = user.DisplayName;
        // The counter is raised around the list and selection changes and lowered in finally, so
        // it returns to its earlier value even if they throw. The floor is then loaded once by the
        // explicit RefreshAsync call that follows.
        Interlocked.Increment(ref _suppressSelectedConnectionRefresh);
        try
        {
            // Matches on the session's Anvil URL. The matches are copied with ToArray so removing
            // from Connections does not alter the sequence being enumerated.
            foreach (var previous in Connections.Where(item => item.Session.AnvilUrl == connection.Session.AnvilUrl).ToArray())
            {
                Connections.Remove(previous);
                // Engineers checked out through it keep renewing and checking in on it.
                if (!ActiveSessions.Any(active => ReferenceEquals(active.Connection, previous))) previous.Dispose();
            }
            Connections.Add(connection);
            SelectedConnection = connection;
        }
        finally { Interlocked.Decrement(ref _suppressSelectedConnectionRefresh); }
        await RefreshAsync();
        return connection;
    }

    private static Uri AnvilAddress(string address) =>
        Uri.TryCreate(address.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            ? uri
            : throw new InvalidOperationException("Enter the Anvil address, for example https://anvil.example:7443.");

    /// <summary>Loads the selected Anvil's floor: engineers with their checkout, projects, Sparks and billing.</summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // Captures the selection once, so every request and the guard below refer to the same
        // connection across all the awaits.
        var connection = SelectedConnection;
        if (connection is null) return;
        try
        {
            // Nothing is replaced until every request has succeeded. A failure part-way leaves the
            // previous floor in place and only sets the status message.
            var floor = new List<EngineerFloorItem>();
            // Checkout status is fetched one engineer at a time after the engineer list, so a
            // floor of N engineers makes N+1 requests before projects, Sparks and billing are
            // read.
            foreach (var engineer in await connection.Client.GetEngineersAsync())
                floor.Add(new EngineerFloorItem(connection, engineer, await connection.Client.GetCheckoutStatusAsync(engineer.EngineerId)));
            var projects = await connection.Client.GetProjectsAsync();
            var sparks = await connection.Client.GetSparksAsync();
            var billing = await connection.Client.GetBillingAsync();
            // Another Anvil selected meanwhile keeps its own floor.
            if (!ReferenceEquals(SelectedConnection, connection)) return;
            // The selected engineer and project are remembered by id before the lists are
            // replaced, then found again among the new items. One that no longer exists leaves
            // that selection null.
            var engineerId = SelectedEngineer?.Engineer.EngineerId;
            var projectId = SelectedCheckoutProject?.ProjectId;
            Engineers.ReplaceWith(floor);
            Projects.ReplaceWith(projects);
            Sparks.ReplaceWith(sparks);
            BillingRecords.ReplaceWith(billing);
            SelectedEngineer = Engineers.FirstOrDefault(item => item.Engineer.EngineerId == engineerId);
            SelectedCheckoutProject = Projects.FirstOrDefault(item => item.ProjectId == projectId);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { NotifyState(); }
    }

    public bool CanRefresh => SelectedConnection is not null && !IsBusy;

    /// <summary>
    /// Only an engineer whose loaded status shows no checkout can be checked out.
    /// </summary>
    public bool CanCheckout =>
        SelectedEngineer is { IsCheckedOut: false } && !IsBusy;

    public bool CanCheckIn => SelectedActiveSession?.CanCheckIn == true && !IsBusy;

    /// <summary>A checkout held elsewhere may be released; this Hammer's own sessions check in.</summary>
    public bool CanReleaseCheckout =>
        SelectedEngineer?.CheckoutStatus.Checkout is { } checkout && !IsBusy
        && !ActiveSessions.Any(active => active.Checkout.CheckoutId == checkout.CheckoutId);

    /// <summary>
    /// Unlike the other conditions this one ignores IsBusy, so live work can be cancelled while
    /// another operation is running.
    /// </summary>
    public bool CanCancelLiveWork => SelectedActiveSession?.CanCancelWork == true;

    public bool CanLoadWorkspace => SelectedActiveSession is not null && !IsBusy;

    /// <summary>
    /// Needs a selected session that is not working, a selected mission and no running operation.
    /// Recording knowledge and requesting review share exactly this condition.
    /// </summary>
    public bool CanReviewMission => SelectedActiveSession is { IsWorking: false } && SelectedMission is not null && !IsBusy;

    public bool CanRecordKnowledge => CanReviewMission;

    public bool CanRequestReview => CanReviewMission;

    /// <summary>
    /// Checks the selected engineer out to this Hammer, then starts an engineering session on that
    /// checkout with the chosen project, if any, and the billable flag. A refused decision, or one
    /// without a checkout, throws its message, which becomes the status.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync()
    {
        var item = SelectedEngineer;
        if (item is null || IsBusy) return;
        IsBusy = true;
        try
        {
            var client = item.Connection.Client;
            var decision = await client.CheckoutAsync(item.Engineer.EngineerId, _clientId, _clientName);
            if (!decision.Approved || decision.Checkout is null) throw new InvalidOperationException(decision.Message);
            var session = await client.StartEngineeringSessionAsync(item.Engineer.EngineerId,
                new StartEngineeringSessionRequest(decision.Checkout.CheckoutId, SelectedCheckoutProject?.ProjectId, CheckoutBillable));
            var active = new ActiveEngineerSession(item.Connection, item.Engineer, decision.Checkout, session);
            // The session is recorded before the refresh, so CanReleaseCheckout treats this
            // checkout as this Hammer's own once the floor shows it.
            ActiveSessions.Add(active);
            SelectedActiveSession = active;
            StatusMessage = $"{item.Engineer.DisplayName} is checked out to this Hammer until check-in.";
            // RefreshAsync does not check IsBusy, so it runs here while the flag is still set.
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; NotifyState(); }
    }

    /// <summary>
    /// Force-checks-in the checkout held by another owner, as captured in the engineer's status
    /// from the last refresh, and then reloads the floor.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReleaseCheckout))]
    private async Task ReleaseCheckoutAsync()
    {
        var item = SelectedEngineer;
        // Returns when the selected engineer has no checkout in its loaded status or another
        // operation is running.
        if (item?.CheckoutStatus.Checkout is not { } checkout || IsBusy) return;
        IsBusy = true;
        try
        {
            await item.Connection.Client.ForceCheckInAsync(checkout);
            StatusMessage = $"{item.Engineer.DisplayName} was released from {checkout.OwnerDisplayName}'s checkout without billing.";
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; NotifyState(); }
    }

    /// <summary>
    /// Asks the engineer's Anvil to verify the workspace. The status reports the provider, the
    /// observation time and the repository count.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanVerifyWorkspace))]
    private async Task VerifyWorkspaceAsync()
    {
        var item = SelectedEngineer;
        if (item is null || IsBusy) return;
        IsBusy = true;
        try
        {
            var snapshot = await item.Connection.Client.VerifyWorkspaceAsync(item.Engineer.EngineerId);
            // The singular is used only for exactly one: 1 gives "1 repository", while 0 or 3 give
            // "0 repositories" or "3 repositories".
            StatusMessage = $"{item.Engineer.DisplayName}'s workspace was verified by {snapshot.Provider} at {ForgeTime.Format(snapshot.ObservedAt)}: {snapshot.Repositories.Count} repositor{(snapshot.Repositories.Count == 1 ? "y" : "ies")}.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; NotifyState(); }
    }

    /// <summary>
    /// Re-queries the mission commands whenever the selected mission changes.
    /// </summary>
    partial void OnSelectedMissionChanged(EngineerMission? value) => NotifyMissionCommands();

    /// <summary>
    /// Raises CanExecuteChanged on all 14 mission commands, so their buttons re-query their
    /// conditions.
    /// </summary>
    private void NotifyMissionCommands()
    {
        foreach (var command in new IRelayCommand[]
                 {
                     ApproveMissionCommand, RejectMissionCommand, RedirectMissionCommand, RequestChangesCommand,
                     AcknowledgeMissionCommand, StartMissionCommand, WaitOnDirectorCommand, ArchiveMissionCommand,
                     ReportProgressCommand, AskDirectorCommand, RecordDecisionCommand, PromoteKnowledgeCommand,
                     RequestMissionReviewCommand, SetWorkingStateCommand
                 })
            command.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Prefers the checkout owner's name when the selected session has a non-empty one, then the
    /// signed-in operator's name, then the fixed "Engineering Director".
    /// </summary>
    public string DirectorDisplayName =>
        SelectedActiveSession?.Checkout.OwnerDisplayName is { Length: > 0 } owner ? owner.Trim()
        : string.IsNullOrWhiteSpace(OperatorDisplayName) ? "Engineering Director" : OperatorDisplayName.Trim();

    /// <summary>
    /// Both labels upper-case the director name, so a director named "Lead" gives "WAIT ON LEAD"
    /// and "ASK LEAD".
    /// </summary>
    public string WaitingOnDirectorLabel => "WAIT ON " + DirectorDisplayName.ToUpperInvariant();

    public string AskDirectorLabel => "ASK " + DirectorDisplayName.ToUpperInvariant();

    /// <summary>Reasoning telemetry of the selected checkout since its session started.</summary>
    private ReasoningSessionTelemetry[] SessionTelemetry =>
        SelectedActiveSession is { } active
            ? ReasoningSessions.Where(item => item.StartedAt >= active.Session.StartedAt).ToArray()
            : [];

    /// <summary>
    /// Tokens are summed as long so totals past the int range do not overflow. N0 adds group
    /// separators, e.g. "12,345 in / 678 out tokens" in an English culture.
    /// </summary>
    public string SessionAiUsageDisplay =>
        $"{SessionTelemetry.Sum(item => (long)item.InputTokens):N0} in / {SessionTelemetry.Sum(item => (long)item.OutputTokens):N0} out tokens";

    /// <summary>Priced at the organization's provider rates per million tokens; zero without them.</summary>
    public decimal SessionAiCost =>
        OrganizationConfiguration?.ProviderFunding is { } funding
            ? SessionTelemetry.Sum(item => item.InputTokens * funding.InputCostPerMillionTokens + item.OutputTokens * funding.OutputCostPerMillionTokens) / 1_000_000m
            : 0m;

    /// <summary>
    /// For example, 200,000 input tokens at 3 and 50,000 output tokens at 15 per million cost
    /// (600,000 + 750,000) / 1,000,000 = 1.35. With no provider funding the cost is 0 and the
    /// currency falls back to "USD".
    /// </summary>
    public string SessionAiCostDisplay => $"{SessionAiCost:N2} {OrganizationConfiguration?.ProviderFunding?.Currency ?? "USD"}";

    /// <summary>
    /// Without provider funding in the configuration, the funding lines show fixed placeholders and
    /// the updated line is empty.
    /// </summary>
    public string ProviderLoadDisplay =>
        OrganizationConfiguration?.ProviderFunding is { } funding
            ? $"{funding.CurrentLoad:N2} {funding.Currency} loaded"
            : "Provider funding not configured";

    public string ProviderRechargeDisplay =>
        OrganizationConfiguration?.ProviderFunding is { } funding
            ? $"Recharges to {funding.AutoRechargeTarget:N2} below {funding.AutoRechargeThreshold:N2}; at most {funding.MonthlyRechargeCap:N2} a month"
            : "No automatic recharge";

    public string ProviderFundingUpdatedDisplay =>
        OrganizationConfiguration?.ProviderFunding is { } funding ? "Updated " + ForgeTime.Format(funding.UpdatedAt) : string.Empty;

    /// <summary>The working-memory budget plus the directive at about four characters a token.</summary>
    private int GoTokenEstimate =>
        (OrganizationConfiguration?.MaximumWorkingMemoryTokens ?? 0) + ((SelectedActiveSession?.Directive.Length ?? 0) + 3) / 4;

    /// <summary>
    /// (Length + 3) / 4 rounds up, so a 10-character directive adds 3 tokens. With a 4,000-token
    /// budget this shows "~4,003 input tokens per reasoning call"; with no configuration and no
    /// session, both parts are 0.
    /// </summary>
    public string GoTokenEstimateDisplay => $"~{GoTokenEstimate:N0} input tokens per reasoning call";

    /// <summary>
    /// At an input rate of 3 per million, 4,003 tokens cost 0.012009, shown to four places as
    /// "~0.0120". Output tokens are not included.
    /// </summary>
    public string GoCostEstimateDisplay =>
        OrganizationConfiguration?.ProviderFunding is { } funding
            ? $"~{GoTokenEstimate * funding.InputCostPerMillionTokens / 1_000_000m:N4} {funding.Currency} per reasoning call"
            : "Cost unknown";

    public string GoMaximumDisplay =>
        $"At most {MaximumExecutionCyclesPerGo} reasoning cycles and {MaximumExecutionRequestsPerGo} Spark operations per GO";
}
