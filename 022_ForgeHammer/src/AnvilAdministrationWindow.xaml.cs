/*
 * Edits an organization's administration records on a remote Anvil server through the connection's
 * client: engineers, users, customers, projects, modules, module releases, Sparks and Sentinel
 * settings. Each action handler reads form controls, checks required selections by throwing
 * InvalidOperationException, calls the client, and then calls RefreshAsync so that every cached
 * list and bound control is reloaded from the server. Handlers catch exceptions and show the
 * message in StatusText. The cached lists let selection handlers turn stored IDs back into
 * objects. A release is submitted, then platform-reviewed, then director-approved. Onboarding
 * needs one of the questionnaire copy actions first, because they set the target that
 * OnboardBot_Click reads.
 */
using System.Windows;
using System.Windows.Controls;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Microsoft.Win32;

namespace Forge.Hammer;

public partial class AnvilAdministrationWindow
{
    /// <summary>
    /// Supplies the Client used for every server call, the Organization shown in labels and
    /// questionnaires, and the Session whose Anvil URL is the base for Spark keys and invitations.
    /// </summary>
    private readonly HammerConnection _connection;
    /// <summary>
    /// Each cached list is replaced as a whole on refresh. Each starts empty so that lookups made
    /// before the first load return null instead of throwing.
    /// </summary>
    private IReadOnlyList<EngineerProfile> _engineers = Array.Empty<EngineerProfile>();
    private IReadOnlyList<AnvilUserView> _users = Array.Empty<AnvilUserView>();
    private IReadOnlyList<EngineeringProject> _projects = Array.Empty<EngineeringProject>();
    private IReadOnlyList<EngineeringModule> _modules = Array.Empty<EngineeringModule>();
    private IReadOnlyList<ModuleReleaseCandidate> _moduleReleases = Array.Empty<ModuleReleaseCandidate>();
    /// <summary>
    /// A null value means the next onboarding creates a new engineer. A non-null value means the
    /// pasted response re-imports this existing engineer.
    /// </summary>
    private EngineerProfile? _onboardingTarget;
    /// <summary>
    /// The user the user form will save. It is Guid.Empty until a user is selected or New is
    /// pressed, and SaveUser_Click generates an ID if it is still empty.
    /// </summary>
    private Guid _editingUserId;
    /// <summary>
    /// Null when the server returned no Sentinel configuration. SaveSentinel_Click refuses to save
    /// in that case because it builds the update from this copy.
    /// </summary>
    private SentinelConfiguration? _sentinel;

    public AnvilAdministrationWindow(HammerConnection connection)
    {
        InitializeComponent();
        _connection = connection;
        OrganizationLabel.Text = $"{connection.Organization.Name} / authenticated remote administration";
        // Loading runs on the Loaded event, so the constructor returns without waiting on any
        // network call. RefreshAsync catches its own exceptions, so the async lambda does not let
        // them escape.
        Loaded += async (_, _) => await RefreshAsync();
        // Enum.GetValues returns one entry per member name, so Distinct removes repeats when two
        // names share a value.
        ProjectBilling.ItemsSource = Enum.GetValues<ProjectBillingModel>().Distinct();
        ProjectBilling.SelectedItem = ProjectBillingModel.Unspecified;
        SentinelMode.ItemsSource = Enum.GetValues<SentinelOperatingMode>().Distinct();
    }

    /// <summary>
    /// Fetches sequentially and rebinds each list as soon as it arrives. The engineer list comes
    /// first because later bindings reuse _engineers. If any call throws, the lists after it keep
    /// their previous contents and only the error message is shown.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            _engineers = await _connection.Client.GetEngineersAsync();
            EngineersList.ItemsSource = _engineers;
            UserEngineerAccess.ItemsSource = _engineers;
            _users = await _connection.Client.GetAnvilUsersAsync();
            UsersList.ItemsSource = _users;
            OnboardingUserAccess.ItemsSource = _users;
            var customers = await _connection.Client.GetCustomersAsync();
            CustomersList.ItemsSource = customers;
            ProjectCustomer.ItemsSource = customers;
            _projects = await _connection.Client.GetProjectsAsync();
            ProjectsList.ItemsSource = _projects;
            ModuleProject.ItemsSource = _projects;
            ModuleEngineer.ItemsSource = _engineers;
            ReleaseReviewer.ItemsSource = _engineers;
            ReleaseEngineer.ItemsSource = _engineers;
            _modules = await _connection.Client.GetModulesAsync();
            ModulesList.ItemsSource = _modules;
            ReleaseModule.ItemsSource = _modules;
            _moduleReleases = await _connection.Client.GetModuleReleasesAsync();
            ModuleReleasesList.ItemsSource = _moduleReleases;
            // Revoked Sparks are filtered out here only for display. They still come back from the
            // server on every refresh.
            SparksList.ItemsSource = (await _connection.Client.GetSparksAsync())
                .Where(spark => spark.State != SparkEnrollmentState.Revoked).ToArray();
            _sentinel = await _connection.Client.GetSentinelAsync();
            // The Sentinel form is only overwritten when a configuration exists, so a null result
            // leaves the controls as they were.
            if (_sentinel is not null)
            {
                SentinelMode.SelectedItem = _sentinel.Mode;
                SentinelAlerts.Text = string.Join(Environment.NewLine, _sentinel.AlertRecipients);
                SentinelPolicies.ItemsSource = _sentinel.Policies;
            }
            StatusText.Text = "Administration data is live from Anvil. Hammer does not open the Anvil database.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Needs no try block, because RefreshAsync already turns failures into status text.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Splits on CR or LF, trims each piece and drops pieces that are empty after trimming. For
    /// example, "a\r\n  b \r\n\r\n" becomes ["a", "b"], so both CRLF and bare LF line endings work
    /// and blank lines never reach the server.
    /// </summary>
    private static string[] Lines(string value) => value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Copies the selected module into the form. If the module's project or primary engineer is
    /// missing from the cache, FirstOrDefault yields null and that combo box is cleared.
    /// </summary>
    private void ModuleSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ModulesList.SelectedItem is not EngineeringModule module) return;
        ModuleName.Text = module.Name;
        ModuleRoute.Text = module.Route;
        ModuleDescription.Text = module.Description;
        ModuleProject.SelectedItem = _projects.FirstOrDefault(x => x.ProjectId == module.ProjectId);
        ModuleEngineer.SelectedItem = _engineers.FirstOrDefault(x => x.EngineerId == module.PrimaryEngineerId);
        ModuleRepository.Text = string.Join(Environment.NewLine, module.RepositoryPaths);
        ModuleDevelopment.Text = string.Join(Environment.NewLine, module.DevelopmentTargets);
        ModuleProduction.Text = string.Join(Environment.NewLine, module.ProductionTargets);
        ModulePermissions.Text = string.Join(Environment.NewLine, module.PermissionContracts);
        ModuleApi.Text = string.Join(Environment.NewLine, module.ApiContracts);
        ModuleValidation.Text = string.Join(Environment.NewLine, module.ValidationContract);
        ModuleDeployment.Text = string.Join(Environment.NewLine, module.DeploymentContract);
        ModuleProtectedRules.Text = string.Join(Environment.NewLine, module.ProtectedRules);
    }

    /// <summary>
    /// Creates a module when nothing is selected in ModulesList. Otherwise it updates the selected
    /// module from the same form values, so clearing the list selection is what switches the form
    /// to create mode.
    /// </summary>
    private async void CreateModule_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var project = ModuleProject.SelectedItem as EngineeringProject ??
                throw new InvalidOperationException("Select the project this module belongs to.");
            if (string.IsNullOrWhiteSpace(ModuleName.Text)) throw new InvalidOperationException("Enter a module name.");
            // Every multi-line box goes through Lines, so one entry per non-blank line is sent.
            var request = new CreateModuleRequest(
                project.ProjectId, ModuleName.Text.Trim(), ModuleDescription.Text.Trim(),
                ModuleRoute.Text.Trim(), (ModuleEngineer.SelectedItem as EngineerProfile)?.EngineerId,
                Lines(ModuleRepository.Text), Lines(ModuleDevelopment.Text), Lines(ModuleProduction.Text),
                Lines(ModulePermissions.Text), Lines(ModuleApi.Text), [], Lines(ModuleValidation.Text),
                Lines(ModuleDeployment.Text), Lines(ModuleProtectedRules.Text));
            var selected = ModulesList.SelectedItem as EngineeringModule;
            // The with-expression keeps the selected module's ID and any fields not set here, and
            // overwrites only the form-backed fields plus UpdatedAt. The ?? [] guards replace any
            // null list in the request with an empty one.
            var module = selected is null
                ? await _connection.Client.CreateModuleAsync(request)
                : await _connection.Client.SaveModuleAsync(selected with
                {
                    ProjectId = request.ProjectId, Name = request.Name, Description = request.Description,
                    Route = request.Route, PrimaryEngineerId = request.PrimaryEngineerId,
                    RepositoryPaths = request.RepositoryPaths ?? [], DevelopmentTargets = request.DevelopmentTargets ?? [],
                    ProductionTargets = request.ProductionTargets ?? [], PermissionContracts = request.PermissionContracts ?? [],
                    ApiContracts = request.ApiContracts ?? [], ValidationContract = request.ValidationContract ?? [],
                    DeploymentContract = request.DeploymentContract ?? [], ProtectedRules = request.ProtectedRules ?? [],
                    UpdatedAt = DateTimeOffset.UtcNow
                });
            // The refresh replaces ModulesList's items with new objects, so the saved module is
            // selected again by matching ModuleId.
            await RefreshAsync();
            ModulesList.SelectedItem = _modules.FirstOrDefault(x => x.ModuleId == module.ModuleId);
            StatusText.Text = $"{module.Name} is now a permanent module knowledge owner. Engineers may be reassigned without losing its truth.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Imports in two phases. All entries are first resolved and validated, so an unknown project,
    /// an unknown engineer or a missing route aborts the import before any write. Entries are then
    /// created or updated one at a time.
    /// </summary>
    private async void ImportModuleInventory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog { Title = "Import Forge Module Inventory", Filter = "Markdown inventory (*.md)|*.md|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            var entries = HammerModuleInventory.Parse(await File.ReadAllTextAsync(dialog.FileName));
            var prepared = entries.Select(entry =>
            {
                var projectName = entry.Value("project");
                // Project lookup ignores case. If no name matches and exactly one project exists,
                // that project is used. For example, an entry naming "Core" in an organization
                // whose only project is "Platform" lands in "Platform". With two or more projects,
                // an unmatched name throws.
                var project = _projects.FirstOrDefault(item => item.Name.Equals(projectName, StringComparison.OrdinalIgnoreCase))
                    ?? (_projects.Count == 1 ? _projects[0] : null)
                    ?? throw new InvalidDataException($"Module '{entry.Name}' names unknown project '{projectName}'.");
                var engineerName = entry.Value("current product engineer");
                // A placeholder engineer value leaves the module without a primary engineer. Any
                // other value must match an engineer's Name or DisplayName, ignoring case, or the
                // import fails.
                var engineer = HammerModuleInventory.IsPlaceholder(engineerName) ? null
                    : _engineers.FirstOrDefault(item => item.Name.Equals(engineerName, StringComparison.OrdinalIgnoreCase) ||
                        item.DisplayName.Equals(engineerName, StringComparison.OrdinalIgnoreCase));
                if (!HammerModuleInventory.IsPlaceholder(engineerName) && engineer is null)
                    throw new InvalidDataException($"Module '{entry.Name}' names unknown Product Engineer '{engineerName}'.");
                // Surrounding whitespace and slashes are removed, so " /tools/build/ " becomes
                // "tools/build". A route that is only slashes becomes empty and is rejected.
                var route = entry.Value("route").Trim().Trim('/');
                if (string.IsNullOrWhiteSpace(route)) throw new InvalidDataException($"Module '{entry.Name}' has no route.");
                return (entry, project, engineer, route);
            }).ToArray();
            var migratedFacts = 0;
            // Writes are not batched. If an entry fails, entries already processed stay saved on
            // the server, and the status reports that the import failed.
            foreach (var item in prepared)
            {
                // An existing module matches when either its name or its route equals the entry's,
                // ignoring case, and the first match in the cache wins. Modules created earlier in
                // this loop are not in _modules until the final refresh.
                var module = _modules.FirstOrDefault(existing => existing.Name.Equals(item.entry.Name, StringComparison.OrdinalIgnoreCase) ||
                    existing.Route.Equals(item.route, StringComparison.OrdinalIgnoreCase));
                // One timestamp is used for both UpdatedAt and the provenance text of the
                // knowledge records created for this entry.
                var now = DateTimeOffset.UtcNow;
                module = module is null
                    ? await _connection.Client.CreateModuleAsync(new CreateModuleRequest(
                        item.project.ProjectId, item.entry.Name, item.entry.Value("purpose"), item.route,
                        item.engineer?.EngineerId, item.entry.Values("authoritative repositories"),
                        item.entry.Values("development targets"), item.entry.Values("production targets"),
                        item.entry.Values("permission contracts"), item.entry.Values("api contracts"), [],
                        item.entry.Values("validation contract"), item.entry.Values("deployment contract"),
                        item.entry.Values("protected operating rules")))
                    : await _connection.Client.SaveModuleAsync(module with
                    {
                        ProjectId = item.project.ProjectId, Name = item.entry.Name, Description = item.entry.Value("purpose"),
                        Route = item.route, PrimaryEngineerId = item.engineer?.EngineerId,
                        RepositoryPaths = item.entry.Values("authoritative repositories"),
                        DevelopmentTargets = item.entry.Values("development targets"),
                        ProductionTargets = item.entry.Values("production targets"),
                        PermissionContracts = item.entry.Values("permission contracts"), ApiContracts = item.entry.Values("api contracts"),
                        ValidationContract = item.entry.Values("validation contract"), DeploymentContract = item.entry.Values("deployment contract"),
                        ProtectedRules = item.entry.Values("protected operating rules"), UpdatedAt = now
                    });
                // A non-blank evidence field becomes one Decision knowledge record on the module.
                // Its source text names the imported file and the timestamp.
                var evidence = item.entry.Value("evidence");
                if (!string.IsNullOrWhiteSpace(evidence))
                    await _connection.Client.CreateModuleKnowledgeAsync(module.ModuleId, new CreateModuleKnowledgeRequest(
                        ModuleKnowledgeKind.Decision, "Imported module inventory evidence", evidence,
                        $"Imported from {Path.GetFileName(dialog.FileName)} at {now:O}.", null, null, null, true, false));
                var unknown = item.entry.Value("unknowns requiring director review");
                // Unknowns beginning with "None", in any case, are skipped. For example, "None
                // identified" creates no review requirement, while any other non-blank text
                // becomes a Requirement record.
                if (!string.IsNullOrWhiteSpace(unknown) && !unknown.StartsWith("None", StringComparison.OrdinalIgnoreCase))
                    await _connection.Client.CreateModuleKnowledgeAsync(module.ModuleId, new CreateModuleKnowledgeRequest(
                        ModuleKnowledgeKind.Requirement, "Director review required", unknown,
                        $"Imported from {Path.GetFileName(dialog.FileName)} at {now:O}.", null, null, null, false, false));
                var migrationName = item.entry.Value("knowledge migration source");
                // The migration source falls back to the entry's product engineer when the field
                // is a placeholder or names no known engineer. Unlike the product engineer field,
                // an unresolved name here does not fail the import.
                var migrationEngineer = !HammerModuleInventory.IsPlaceholder(migrationName)
                    ? _engineers.FirstOrDefault(engineer => engineer.Name.Equals(migrationName, StringComparison.OrdinalIgnoreCase) ||
                        engineer.DisplayName.Equals(migrationName, StringComparison.OrdinalIgnoreCase)) ?? item.engineer
                    : item.engineer;
                if (migrationEngineer is not null)
                {
                    var migration = await _connection.Client.MigrateEngineerKnowledgeToModuleAsync(module.ModuleId, migrationEngineer.EngineerId);
                    // The per-module Migrated counts are added up for the final status message.
                    migratedFacts += migration.Migrated;
                }
            }
            // A single refresh after the loop reloads everything, instead of one refresh per
            // entry.
            await RefreshAsync();
            StatusText.Text = $"Imported {prepared.Length} module records and {migratedFacts} new verified knowledge records from {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception exception) { StatusText.Text = $"Module inventory was not imported: {exception.Message}"; }
    }

    /// <summary>
    /// Seeds the selected module from the engineer chosen in the form's engineer box. That box
    /// starts as the module's primary engineer when the module is selected, but the user can change
    /// it first.
    /// </summary>
    private async void MigrateModuleKnowledge_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ModulesList.SelectedItem is not EngineeringModule module || ModuleEngineer.SelectedItem is not EngineerProfile engineer)
                throw new InvalidOperationException("Select a module and the engineer whose promoted knowledge should seed it.");
            var result = await _connection.Client.MigrateEngineerKnowledgeToModuleAsync(module.ModuleId, engineer.EngineerId);
            StatusText.Text = $"Migrated {result.Migrated} verified knowledge records from {engineer.DisplayName} into {module.Name}. The source engineer remains available for reassignment.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Pre-fills the commit to review with the candidate's last listed commit, or an empty string
    /// when it has none.
    /// </summary>
    private void ReleaseSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ModuleReleasesList.SelectedItem is not ModuleReleaseCandidate release) return;
        ReleaseCommit.Text = release.Commits.LastOrDefault() ?? string.Empty;
    }

    private async void SubmitModuleRelease_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var module = ReleaseModule.SelectedItem as EngineeringModule ?? throw new InvalidOperationException("Select the module being released.");
            var engineer = ReleaseEngineer.SelectedItem as EngineerProfile ?? throw new InvalidOperationException("Select the engineer who implemented the change.");
            // The mission ID must parse as a GUID. Blank or malformed text stops the submission
            // before any call is made.
            if (!Guid.TryParse(ReleaseMissionId.Text, out var missionId))
                throw new InvalidOperationException("Enter the Anvil mission ID that authorized this work.");
            var release = await _connection.Client.CreateModuleReleaseAsync(new CreateReleaseCandidateRequest(
                module.ModuleId, missionId, engineer.EngineerId, ReleasePlatformVersion.Text.Trim(), Lines(ReleaseCommits.Text),
                Lines(ReleaseChangedFiles.Text), Lines(ReleaseValidation.Text), Lines(ReleaseContracts.Text),
                ReleaseRollback.Text.Trim(), []));
            await RefreshAsync();
            // The refresh replaces the release objects, so the new candidate is found again by
            // ReleaseCandidateId.
            ModuleReleasesList.SelectedItem = _moduleReleases.FirstOrDefault(x => x.ReleaseCandidateId == release.ReleaseCandidateId);
            StatusText.Text = $"{module.Name} release is waiting for Morgan’s platform compatibility review.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Shared by both review buttons and throws to them. The platform version comes from the
    /// candidate itself, not from the form. The findings text is sent both as separate lines and as
    /// one trimmed block.
    /// </summary>
    private async Task ReviewSelectedReleaseAsync(PlatformReviewDisposition disposition)
    {
        if (ModuleReleasesList.SelectedItem is not ModuleReleaseCandidate release)
            throw new InvalidOperationException("Select a module release candidate.");
        if (ReleaseReviewer.SelectedItem is not EngineerProfile reviewer)
            throw new InvalidOperationException("Select Morgan or another platform compatibility steward.");
        await _connection.Client.ReviewModuleReleaseAsync(release.ReleaseCandidateId, new CreatePlatformReviewRequest(
            reviewer.EngineerId, ReleaseCommit.Text.Trim(), release.PlatformVersion, disposition,
            Lines(ReleaseContractEvidence.Text), Lines(ReleaseValidationEvidence.Text), Lines(ReleaseFindings.Text),
            ReleaseFindings.Text.Trim()));
        await RefreshAsync();
        // The status message depends only on which disposition was sent.
        StatusText.Text = disposition == PlatformReviewDisposition.Approved
            ? "Platform compatibility is approved. The Engineering Director may now approve production promotion."
            : "The module release was returned with specific platform changes required.";
    }

    private async void RequestReleaseChanges_Click(object sender, RoutedEventArgs e)
    {
        try { await ReviewSelectedReleaseAsync(PlatformReviewDisposition.ChangesRequested); }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    private async void ApprovePlatformRelease_Click(object sender, RoutedEventArgs e)
    {
        try { await ReviewSelectedReleaseAsync(PlatformReviewDisposition.Approved); }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Checks only that a candidate is selected. Whether it has passed platform review is left to
    /// the server, whose rejection appears as the status message.
    /// </summary>
    private async void DirectorApproveRelease_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ModuleReleasesList.SelectedItem is not ModuleReleaseCandidate release)
                throw new InvalidOperationException("Select a platform-approved module release.");
            await _connection.Client.ApproveModuleReleaseAsync(release.ReleaseCandidateId);
            await RefreshAsync();
            StatusText.Text = "Production promotion is explicitly approved by the Engineering Director.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    private async void SaveSentinel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_sentinel is null) throw new InvalidOperationException("Sentinel configuration is not available from this Anvil.");
            // With no mode selected, the save falls back to Disabled.
            var mode = SentinelMode.SelectedItem is SentinelOperatingMode selected ? selected : SentinelOperatingMode.Disabled;
            // Recipients are split per line like Lines, then deduplicated ignoring case, so
            // "ops@x" and "OPS@X" on two lines are saved once.
            var alerts = SentinelAlerts.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // RepairRequiresExplicitDirection is forced to true on every save, whatever the
            // fetched configuration held. The server's returned configuration becomes the new
            // cached copy.
            _sentinel = await _connection.Client.SaveSentinelAsync(_sentinel with
            {
                Mode = mode, AlertRecipients = alerts,
                RepairRequiresExplicitDirection = true
            });
            StatusText.Text = mode == SentinelOperatingMode.Disabled
                ? "Sentinel is disabled. No probes, reasoning, alerts, or AI cost will occur; permanent knowledge is preserved."
                : $"Sentinel is {mode.ToString().ToLowerInvariant()}.";
            await RefreshAsync();
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// The Spark is registered before the save dialog opens. The base URL passed to the server
    /// keeps only the scheme, host and port of the session's Anvil URL.
    /// </summary>
    private async void CreateSpark_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(SparkName.Text)) throw new InvalidOperationException("Enter the friendly name shown in Anvil and Hammer.");
            var created = await _connection.Client.CreateSparkAsync(SparkName.Text.Trim(), _connection.Session.AnvilUrl.GetLeftPart(UriPartial.Authority));
            var save = new SaveFileDialog { FileName = created.KeyFileName, Filter = "Forge Spark key (*.forge-spark)|*.forge-spark" };
            // If the dialog is cancelled, the key content is not written anywhere, but the Spark
            // stays registered and appears after the refresh.
            if (save.ShowDialog(this) == true)
            {
                await File.WriteAllTextAsync(save.FileName, created.KeyFileContent);
                StatusText.Text = $"Key saved. Install Spark on {created.Spark.Name} and choose this file. It will connect automatically.";
            }
            await RefreshAsync();
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// The selection check and the confirmation come before the try block, so only the revoke call
    /// and the refresh can raise errors.
    /// </summary>
    private async void RemoveSpark_Click(object sender, RoutedEventArgs e)
    {
        if (SparksList.SelectedItem is not SparkRegistration spark) { StatusText.Text = "Select a Spark to remove."; return; }
        if (MessageBox.Show($"Remove {spark.Name}? Its credential will stop working immediately. Its audit history will be retained.",
            "Remove Forge Spark", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { await _connection.Client.RevokeSparkAsync(spark.SparkId); await RefreshAsync(); StatusText.Text = $"{spark.Name} was removed and its credential revoked."; }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Loads the selected user into the form and targets later saves at that user's ID.
    /// </summary>
    private void UserSelected(object sender, SelectionChangedEventArgs e)
    {
        if (UsersList.SelectedItem is not AnvilUserView user) return;
        _editingUserId = user.Account.UserId;
        UserName.Text = user.Account.DisplayName;
        UserEmail.Text = user.Account.Email;
        UserEnabled.IsChecked = user.Account.Enabled;
        // Only "Administrator", in any case, selects the second role entry. Every other role shows
        // as the first entry.
        UserRole.SelectedIndex = user.Account.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        UserHumanCostRate.Text = user.Account.HumanCostRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UserRateCurrency.Text = user.Account.RateCurrency;
        UserEngineerAccess.SelectedItems.Clear();
        // Access is rebuilt from scratch. Engineer IDs with no matching cached profile are not
        // shown, and they are left out of the next save.
        foreach (var engineer in _engineers.Where(x => user.EngineerIds.Contains(x.EngineerId)))
            UserEngineerAccess.SelectedItems.Add(engineer);
    }

    /// <summary>
    /// Generates the new user's ID on the client and sets defaults. Nothing reaches the server
    /// until Save.
    /// </summary>
    private void NewUser_Click(object sender, RoutedEventArgs e)
    {
        _editingUserId = Guid.NewGuid();
        UsersList.SelectedItem = null;
        UserName.Clear();
        UserEmail.Clear();
        UserRole.SelectedIndex = 0;
        UserEnabled.IsChecked = true;
        UserHumanCostRate.Text = "0";
        UserRateCurrency.Text = "USD";
        UserEngineerAccess.SelectedItems.Clear();
    }

    private async void SaveUser_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_editingUserId == Guid.Empty) _editingUserId = Guid.NewGuid();
            // The selected index maps back to exactly two role strings, so any other role loaded
            // into the form is saved as EngineeringDirector.
            var role = UserRole.SelectedIndex == 1 ? "Administrator" : "EngineeringDirector";
            var engineerIds = UserEngineerAccess.SelectedItems.Cast<EngineerProfile>().Select(x => x.EngineerId).ToArray();
            // Parsing uses the invariant culture, and a failed parse leaves rate at 0. "abc"
            // therefore saves as 0, and "-3" is clamped to 0 by the Math.Max below.
            decimal.TryParse(UserHumanCostRate.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var rate);
            await _connection.Client.SaveAnvilUserAsync(_editingUserId, new UpsertAnvilUserRequest(
                UserName.Text, UserEmail.Text, role, UserEnabled.IsChecked == true, engineerIds,
                Math.Max(0m, rate), UserRateCurrency.Text, DateTimeOffset.UtcNow));
            await RefreshAsync();
            StatusText.Text = $"{UserName.Text} is saved in Anvil.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    private async void SaveInvitation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The only check is against Guid.Empty, which SaveUser_Click and NewUser_Click both
            // replace with a real ID.
            if (_editingUserId == Guid.Empty) throw new InvalidOperationException("Save the user before creating an invitation.");
            // Uses the same authority-only base URL as Spark creation. Cancelling the save dialog
            // simply discards the returned file content.
            var invitation = await _connection.Client.CreateUserInvitationAsync(_editingUserId, _connection.Session.AnvilUrl.GetLeftPart(UriPartial.Authority));
            var save = new SaveFileDialog { FileName = invitation.FileName, Filter = "Forge invitation (*.forge-invite)|*.forge-invite" };
            if (save.ShowDialog(this) == true)
            {
                await File.WriteAllTextAsync(save.FileName, invitation.FileContent);
                StatusText.Text = $"Invitation saved. It expires {invitation.ExpiresAt:g}.";
            }
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    private async void CreateCustomer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The form is cleared only after the server accepts the customer, so a failed create
            // keeps what was typed.
            if (string.IsNullOrWhiteSpace(CustomerName.Text)) throw new InvalidOperationException("Enter the customer name.");
            var customer = await _connection.Client.CreateCustomerAsync(new CreateCustomerRequest(
                CustomerName.Text.Trim(), CustomerEmail.Text.Trim(), CustomerPortal.IsChecked == true));
            CustomerName.Clear();
            CustomerEmail.Clear();
            CustomerPortal.IsChecked = false;
            await RefreshAsync();
            StatusText.Text = $"{customer.Name} is now a permanent Anvil customer.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    private async void CreateProject_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ProjectName.Text)) throw new InvalidOperationException("Enter the project name.");
            var billing = ProjectBilling.SelectedItem is ProjectBillingModel selected ? selected : ProjectBillingModel.Unspecified;
            // Unlike the user cost rate, this parses with the current culture. A failed parse
            // gives 0, and the request clamps negative values to 0.
            decimal.TryParse(ProjectChargeRate.Text, out var chargeRate);
            var project = await _connection.Client.CreateProjectAsync(new CreateProjectRequest(
                (ProjectCustomer.SelectedItem as CustomerAccount)?.CustomerId,
                ProjectName.Text.Trim(), ProjectDescription.Text.Trim(), billing, Math.Max(0m, chargeRate),
                0m, "USD", null, null));
            ProjectName.Clear();
            ProjectDescription.Clear();
            ProjectCustomer.SelectedItem = null;
            await RefreshAsync();
            StatusText.Text = $"{project.Name} is ready with its Engineering Workbook.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// Prepares a re-import of the selected engineer: it records the target, pre-selects the users
    /// who already have access to it, and copies the re-import questionnaire, with false as the
    /// new-engineer flag.
    /// </summary>
    private void CopyExistingBot_Click(object sender, RoutedEventArgs e)
    {
        if (EngineersList.SelectedItem is not EngineerProfile engineer)
        {
            StatusText.Text = "Select the existing Product Engineer whose truth you are re-importing.";
            return;
        }
        _onboardingTarget = engineer;
        OnboardingUserAccess.SelectedItems.Clear();
        foreach (var user in _users.Where(user => user.EngineerIds.Contains(engineer.EngineerId)))
            OnboardingUserAccess.SelectedItems.Add(user);
        HammerClipboard.TrySetText(this, HammerBotOnboarding.Questionnaire(_connection.Organization.Name, false, engineer));
        StatusText.Text = $"{engineer.DisplayName}'s coverage-review questionnaire was copied. The bot should review it first and return JSON only after you explicitly approve the import.";
    }

    /// <summary>
    /// Prepares a new engineer: it clears the target and pre-selects every Administrator user for
    /// access to the engineer that will be created.
    /// </summary>
    private void CopyNewBot_Click(object sender, RoutedEventArgs e)
    {
        _onboardingTarget = null;
        OnboardingUserAccess.SelectedItems.Clear();
        foreach (var user in _users.Where(user => user.Account.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase)))
            OnboardingUserAccess.SelectedItems.Add(user);
        HammerClipboard.TrySetText(this, HammerBotOnboarding.Questionnaire(_connection.Organization.Name, true, null));
        StatusText.Text = "New Product Engineer design interview copied. Complete it in the chatbot of your choice, then paste its final JSON response here.";
    }

    /// <summary>
    /// Builds the onboarding request from the pasted response, this organization, a
    /// hammer:-prefixed creator tag taken from the Windows user name, and the pending target. It
    /// then grants each user selected in the onboarding access list access to the resulting
    /// engineer.
    /// </summary>
    private async void OnboardBot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var request = HammerBotOnboarding.Build(BotResponse.Text, _connection.Organization,
                $"hammer:{Environment.UserName}", _onboardingTarget);
            var result = await _connection.Client.OnboardEngineerAsync(request);
            foreach (var user in OnboardingUserAccess.SelectedItems.Cast<AnvilUserView>())
            {
                // Distinct keeps a re-import from adding an engineer ID the user already has, and
                // the user's other account fields are resent unchanged.
                var engineerIds = user.EngineerIds.Append(result.Engineer.EngineerId).Distinct().ToArray();
                await _connection.Client.SaveAnvilUserAsync(user.Account.UserId, new UpsertAnvilUserRequest(
                    user.Account.DisplayName, user.Account.Email, user.Account.Role, user.Account.Enabled,
                    engineerIds, user.Account.HumanCostRate, user.Account.RateCurrency, null));
            }
            // Captured before the target is cleared so that the status message can still tell a
            // re-import from a new onboarding.
            var wasReimport = _onboardingTarget is not null;
            _onboardingTarget = null;
            BotResponse.Clear();
            await RefreshAsync();
            StatusText.Text = wasReimport
                ? $"{result.Engineer.DisplayName}'s permanent truth was re-imported as knowledge version {result.Interview.Version}. The existing engineer identity was preserved."
                : $"{result.Engineer.DisplayName} is permanently onboarded into {_connection.Organization.Name}.";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }
}
