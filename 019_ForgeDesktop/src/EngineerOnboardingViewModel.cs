/*
 * Runs a seven-step wizard that onboards a Product Engineer. The data comes either from form entry
 * or from a JSON handoff that a chatbot returns after answering the generated questionnaire.
 * Selecting an organization or an existing engineer reloads engineers, seeds Rules of Engagement
 * and fixes the engineer id, node id and version that later builds reuse; each change regenerates
 * the questionnaire text. Importing parses and checks the JSON, copies it into the bound
 * properties and interview answers, runs workspace discovery and jumps to review. Approval builds
 * one request from the form, validates and onboards it through the service, ensures organization
 * configuration and engineer readiness, then promotes the answers marked Promoted against the
 * earliest Done mission.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Desktop;

public sealed partial class EngineerOnboardingViewModel : ObservableObject
{
    private readonly IOrganizationRegistry organizationRegistry;
    private readonly IOrganizationConfigurationProvider organizationConfigurationProvider;
    private readonly IEngineerRegistry engineerRegistry;
    private readonly IWorkspaceDiscoveryProvider discoveryProvider;
    private readonly IEngineerOnboardingService onboardingService;
    private readonly IEngineeringOperationsService operationsService;
    private readonly IMissionStore missionStore;
    private readonly IDesktopFileDialogService fileDialogService;
    private readonly ForgeRuntimePaths paths;
    /// <summary>
    /// Identity carried into every EngineerProfile built here. Fresh GUIDs with version 1 describe
    /// a new engineer; OnSelectedExistingEngineerChanged swaps in the selected engineer's ids and
    /// next version.
    /// </summary>
    private Guid _engineerId = Guid.NewGuid();
    private Guid _nodeId = Guid.NewGuid();
    private int _engineerVersion = 1;
    /// <summary>
    /// Fixed for the life of the view model, so discovery and the final request give a new
    /// organization the same id. It is used whenever no organization, or one whose Id is
    /// Guid.Empty, is selected.
    /// </summary>
    private readonly Guid _newOrganizationId = Guid.NewGuid();
    /// <summary>
    /// Last workspace discovery result. It is attached to the onboarding request as is, so approval
    /// sends whatever discovery last returned, or null if it never ran.
    /// </summary>
    private WorkspaceDiscoverySnapshot? _discovery;

    /// <summary>
    /// Wizard position from 1 to 7; the generated change hook refreshes StepTitle and the
    /// navigation flags.
    /// </summary>
    [ObservableProperty] private int _currentStep = 1;
    [ObservableProperty] private Organization? _selectedOrganization;
    [ObservableProperty] private EngineerProfile? _selectedExistingEngineer;
    [ObservableProperty] private string _organizationName = string.Empty;
    [ObservableProperty] private string _organizationShortName = string.Empty;
    [ObservableProperty] private string _organizationAccent = "#00A3E0";
    [ObservableProperty] private string? _organizationLogoPath;
    [ObservableProperty] private string _engineerName = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _initials = string.Empty;
    [ObservableProperty] private string _department = "Engineering";
    [ObservableProperty] private string _role = string.Empty;
    [ObservableProperty] private string _productOwnership = string.Empty;
    [ObservableProperty] private string _primaryRepository = string.Empty;
    [ObservableProperty] private string _secondaryRepositories = string.Empty;
    [ObservableProperty] private string? _avatarPath;
    [ObservableProperty] private string _themeColor = "#00A3E0";
    [ObservableProperty] private string _nodeName = string.Empty;
    [ObservableProperty] private string _hostname = string.Empty;
    [ObservableProperty] private string _operatingSystem = "Windows 11";
    [ObservableProperty] private string _platform = "Windows";
    [ObservableProperty] private string _workingDirectory = string.Empty;
    [ObservableProperty] private string _repositoryRoot = string.Empty;
    /// <summary>
    /// Only a reference name is kept here: ApplyBotHandoff rejects any value not starting with
    /// secret:, and BuildEngineer sends null when this is blank.
    /// </summary>
    [ObservableProperty] private string? _sshSecretReference;
    [ObservableProperty] private string _preferredShell = "pwsh";
    [ObservableProperty] private string _roeFormat = "markdown";
    [ObservableProperty] private string _roeContent = string.Empty;
    [ObservableProperty] private string _roeSource = "Entered in Forge";
    [ObservableProperty] private string _validationMessage = string.Empty;
    [ObservableProperty] private string _discoveryStatus = "Discovery has not run.";
    [ObservableProperty] private string? _packagePath;
    /// <summary>
    /// True while discovery or approval runs; through OnIsBusyChanged it turns off all three
    /// navigation flags.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Regenerated whenever the handoff mode, organization or existing engineer changes, and again
    /// on copy, so the pasted text matches the current selection.
    /// </summary>
    [ObservableProperty] private string _botQuestionnaire = string.Empty;
    [ObservableProperty] private string _botResponse = string.Empty;
    /// <summary>
    /// Compared by exact ordinal text against Design New Product Engineer; any other value,
    /// including this default, follows the existing-engineer path.
    /// </summary>
    [ObservableProperty] private string _handoffMode = "Onboard Existing Product Engineer";

    public EngineerOnboardingViewModel(
        IOrganizationRegistry organizationRegistry,
        IOrganizationConfigurationProvider organizationConfigurationProvider,
        IEngineerRegistry engineerRegistry,
        IWorkspaceDiscoveryProvider discoveryProvider,
        IEngineerOnboardingService onboardingService,
        IEngineeringOperationsService operationsService,
        IMissionStore missionStore,
        IDesktopFileDialogService fileDialogService,
        ForgeRuntimePaths paths)
    {
        this.organizationRegistry = organizationRegistry;
        this.organizationConfigurationProvider = organizationConfigurationProvider;
        this.engineerRegistry = engineerRegistry;
        this.discoveryProvider = discoveryProvider;
        this.onboardingService = onboardingService;
        this.operationsService = operationsService;
        this.missionStore = missionStore;
        this.fileDialogService = fileDialogService;
        this.paths = paths;
    }

    public ObservableCollection<Organization> Organizations { get; } = [];
    public ObservableCollection<EngineerProfile> ExistingEngineers { get; } = [];
    public ObservableCollection<InterviewAnswerViewModel> InterviewAnswers { get; } = [];
    public ObservableCollection<DiscoveredRepository> DiscoveredRepositories { get; } = [];
    /// <summary>
    /// ApplyBotHandoff accepts any non-blank format, operating system or shell, so the bound
    /// properties can hold values outside these lists.
    /// </summary>
    public IReadOnlyList<string> RoeFormats { get; } = ["markdown", "text", "json"];
    public IReadOnlyList<string> OperatingSystems { get; } = ["Windows 11", "Ubuntu", "Other"];
    public IReadOnlyList<string> Shells { get; } = ["pwsh", "bash", "zsh", "cmd"];
    public IReadOnlyList<string> HandoffModes { get; } = ["Onboard Existing Product Engineer", "Design New Product Engineer"];
    /// <summary>
    /// Computed on each read with no backing field, so OnHandoffModeChanged raises its change
    /// notification by hand.
    /// </summary>
    public string HandoffDescription => string.Equals(HandoffMode, "Design New Product Engineer", StringComparison.Ordinal)
        ? "Use a chatbot of your choice to interview you and design the new engineer. The chatbot returns the instruction package; you review and approve it."
        : "The existing Product Engineer answers for itself. You carry the handoff between its current chat and Forge, then review and approve it.";

    /// <summary>
    /// The step 1 title depends on HandoffMode, which is why both OnCurrentStepChanged and
    /// OnHandoffModeChanged raise a change for this property.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        1 => string.Equals(HandoffMode, "Design New Product Engineer", StringComparison.Ordinal) ? "Design a New Product Engineer" : "Onboard an Existing Product Engineer",
        2 => "Rules of Engagement Record",
        3 => "Repository Ownership Record",
        4 => "Institutional Knowledge Record",
        5 => "Review Bot Handoff",
        6 => "Approve Engineer",
        7 => "Operational",
        _ => "Onboarding"
    };

    public bool CanGoBack => CurrentStep > 1 && !IsBusy;
    /// <summary>
    /// False at step 1, so moving forward from step 1 relies on a bot import that jumps to step 5.
    /// Step 6 leads on only through approval.
    /// </summary>
    public bool CanGoNext => CurrentStep is > 1 and < 6 && !IsBusy;
    /// <summary>
    /// Approval is offered only on step 6 and only while not busy.
    /// </summary>
    public bool CanApprove => CurrentStep == 6 && !IsBusy;

    /// <summary>
    /// Fills Organizations and selects the given default, else the first listed organization (null
    /// when none). It reloads that organization's engineers and recreates one empty answer per
    /// standard knowledge question, flagging the protected ones.
    /// </summary>
    public async Task InitializeAsync(Organization? defaultOrganization)
    {
        Organizations.Clear();
        foreach (var organization in await organizationRegistry.GetOrganizationsAsync())
        {
            Organizations.Add(organization);
        }

        // Assigning here also fires OnSelectedOrganizationChanged, which copies the organization's
        // name, short name, accent, logo and any default Rules of Engagement template into the
        // form.
        SelectedOrganization = defaultOrganization ?? Organizations.FirstOrDefault();
        if (SelectedOrganization is not null)
        {
            await ReloadExistingEngineersAsync(SelectedOrganization.Id);
        }

        InterviewAnswers.Clear();
        foreach (var (id, category, title) in InstitutionalKnowledgeQuestions.All)
        {
            InterviewAnswers.Add(new InterviewAnswerViewModel(
                id,
                category,
                title,
                InstitutionalKnowledgeQuestions.IsProtected(id)));
        }
        // Built last so the questionnaire reflects the organization and engineer selected above.
        BotQuestionnaire = BuildBotQuestionnaire();
    }

    /// <summary>
    /// Clearing the selection makes its change hook issue fresh engineer and node ids with version
    /// 1.
    /// </summary>
    [RelayCommand]
    private void ClearExistingEngineer() => SelectedExistingEngineer = null;

    [RelayCommand]
    private void CopyBotQuestionnaire()
    {
        BotQuestionnaire = BuildBotQuestionnaire();
        // Rebuilt before copying so the clipboard text matches the current mode, organization and
        // engineer.
        Clipboard.SetText(BotQuestionnaire);
        ValidationMessage = HandoffMode == "Design New Product Engineer"
            ? "Design questionnaire copied. Paste it into the chatbot of your choice; complete its interview, then paste the final JSON package below."
            : "Bot interview copied. Paste it into the Product Engineer's existing chat, then paste the complete JSON response below.";
    }

    /// <summary>
    /// Bot import path: parse and check the pasted JSON, copy it into the form, run discovery on
    /// the resulting engineer, then go straight to review at step 5. Only JSON, data and argument
    /// errors become a message. ToDictionary's duplicate or null knowledge ids raise
    /// ArgumentException types and land there too. Errors of other types, such as from discovery,
    /// propagate.
    /// </summary>
    [RelayCommand]
    private async Task ImportBotResponseAsync()
    {
        ValidationMessage = string.Empty;
        try
        {
            var document = ParseBotHandoff(BotResponse);
            ApplyBotHandoff(document);
            // Discovery needs the engineer built from the just-imported ownership values, so it
            // must run after ApplyBotHandoff.
            await RunDiscoveryAsync();
            // Steps 2 to 4 are skipped because their data already came from the handoff.
            CurrentStep = 5;
            ValidationMessage = $"{DisplayName}'s handoff was imported. Review the proposed permanent record, then continue to approve onboarding.";
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or ArgumentException)
        {
            ValidationMessage = $"The bot response could not be imported. {exception.Message}";
        }
    }

    /// <summary>
    /// Checks the current step's required fields before advancing. Leaving step 3 also runs
    /// discovery with the freshly entered node and repository values. If discovery throws, the
    /// increment is never reached and the step stays put.
    /// </summary>
    [RelayCommand]
    private async Task NextAsync()
    {
        ValidationMessage = string.Empty;
        if (!ValidateCurrentStep())
        {
            return;
        }

        if (CurrentStep == 3)
        {
            // Runs before the increment, so step 4 and later see repositories discovered for the
            // values just validated.
            await RunDiscoveryAsync();
        }

        CurrentStep++;
    }

    [RelayCommand]
    private void Back()
    {
        // Stops at step 1; going back neither re-validates nor clears entered values.
        if (CurrentStep > 1)
        {
            CurrentStep--;
        }
    }

    /// <summary>
    /// A cancelled pick returns null and leaves the current rules untouched. Otherwise format,
    /// content and source name are replaced together.
    /// </summary>
    [RelayCommand]
    private async Task ImportRoeAsync()
    {
        var imported = await fileDialogService.PickRulesOfEngagementAsync();
        if (imported is null)
        {
            return;
        }

        RoeFormat = imported.Format;
        RoeContent = imported.Content;
        RoeSource = imported.SourceName;
    }

    /// <summary>
    /// The chosen image is copied into the asset folder, and the copy's path is stored rather than
    /// the original.
    /// </summary>
    [RelayCommand]
    private void SelectAvatar()
    {
        var source = fileDialogService.PickAvatar();
        if (source is not null)
        {
            AvatarPath = ImportAsset(source, "engineers");
        }
    }

    /// <summary>
    /// Same copy-then-store flow as the avatar, into the organizations asset folder.
    /// </summary>
    [RelayCommand]
    private void SelectOrganizationLogo()
    {
        var source = fileDialogService.PickOrganizationLogo();
        if (source is not null)
        {
            OrganizationLogoPath = ImportAsset(source, "organizations");
        }
    }

    /// <summary>
    /// Final step: builds the request from the form and asks the onboarding service to validate it.
    /// On success it onboards, ensures the organization has a configuration and the engineer is
    /// ready, then promotes knowledge. Any exception becomes the message and leaves the step at 6;
    /// IsBusy is cleared in every case.
    /// </summary>
    [RelayCommand]
    private async Task ApproveAsync()
    {
        IsBusy = true;
        ValidationMessage = "Validating the complete engineer profile…";
        try
        {
            var request = BuildRequest();
            var validation = await onboardingService.ValidateAsync(request);
            if (!validation.IsValid)
            {
                // Shows each issue as a bullet line and stays on step 6 so fields can be
                // corrected.
                ValidationMessage = string.Join(Environment.NewLine, validation.Issues.Select(issue => "• " + issue.Message));
                return;
            }

            // Writes the engineer package under the runtime package directory. The steps after
            // this read ids and ownership from the registered engineer in the result, not from the
            // form.
            var result = await onboardingService.OnboardAsync(request, paths.EngineerPackageDirectory);
            // The default configuration is saved only when the organization has none, so an
            // existing configuration is kept.
            if (await organizationConfigurationProvider.GetAsync(result.Engineer.OrganizationId) is null)
            {
                await organizationConfigurationProvider.SaveAsync(OrganizationAdministrationService.DefaultConfiguration(result.Engineer.OrganizationId));
            }

            await operationsService.EnsureEngineerReadyAsync(
                result.Engineer.OrganizationId,
                result.Engineer.EngineerId,
                result.Engineer.DisplayName,
                result.Engineer.ProductOwnership);
            // The kernel records onboarding as the engineer's first mission, already Done.
            var missions = await missionStore.GetMissionsAsync(result.Engineer.EngineerId, false);
            // The earliest Done mission by CreatedAt is chosen. If none is Done, approval reports
            // a missing onboarding mission even though onboarding itself has already run.
            var mission = missions.Where(item => item.State is MissionState.Done).MinBy(item => item.CreatedAt)
                ?? throw new InvalidOperationException("The onboarding mission was not recorded.");
            // Only answers whose disposition in the onboarding result is Promoted reach project
            // memory. ApplyBotHandoff marks every imported answer Promoted, while manually entered
            // answers depend on the disposition each InterviewAnswerViewModel carries.
            foreach (var answer in result.Interview.Answers.Where(answer => answer.Disposition == KnowledgeDisposition.Promoted))
            {
                await operationsService.PromoteKnowledgeAsync(mission.MissionId, answer.Question, answer.Answer);
            }

            PackagePath = result.PackagePath;
            ValidationMessage = "Engineer approved, registered, packaged, and operational. Only explicitly promoted interview answers entered Project Memory.";
            CurrentStep = 7;
        }
        catch (Exception exception)
        {
            ValidationMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Close raises this with true only when onboarding reached step 7, letting the host tell
    /// completion from cancellation.
    /// </summary>
    public event EventHandler<bool>? RequestClose;

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(this, CurrentStep == 7);

    /// <summary>
    /// StepTitle and the navigation flags are computed from CurrentStep and have no notifications
    /// of their own, so this hook raises them.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(StepTitle));
        NotifyNavigation();
    }

    /// <summary>
    /// An organization whose Id is Guid.Empty clears the form; BuildRequest and BuildEngineer then
    /// use the new organization id. For a real organization it reloads engineers, copies branding
    /// and fills Rules of Engagement from the configured template. Because it is async void and
    /// called from the setter, its awaited steps finish after the assignment returns.
    /// </summary>
    async partial void OnSelectedOrganizationChanged(Organization? value)
    {
        if (value is null)
        {
            return;
        }

        if (value.Id == Guid.Empty)
        {
            // Existing engineers belong to a stored organization, so the list and selection are
            // emptied along with the branding fields.
            ExistingEngineers.Clear();
            SelectedExistingEngineer = null;
            OrganizationName = string.Empty;
            OrganizationShortName = string.Empty;
            OrganizationAccent = "#00A3E0";
            OrganizationLogoPath = null;
            BotQuestionnaire = BuildBotQuestionnaire();
            return;
        }

        await ReloadExistingEngineersAsync(value.Id);
        OrganizationName = value.Name;
        OrganizationShortName = value.ShortName;
        OrganizationAccent = value.Accent;
        OrganizationLogoPath = value.LogoPath;
        var config = await organizationConfigurationProvider.GetAsync(value.Id);
        // Fills only blank content, so a template never overwrites rules typed or imported
        // earlier. For example, selecting a second organization keeps the first organization's
        // template.
        if (config is not null && string.IsNullOrWhiteSpace(RoeContent))
        {
            RoeContent = config.DefaultRulesOfEngagementTemplate;
            RoeSource = value.Name + " default template";
        }
        BotQuestionnaire = BuildBotQuestionnaire();
    }

    /// <summary>
    /// With an existing engineer, its engineer and node ids are reused and the next version is
    /// requested, so stored version 3 produces version 4. With none, a new identity starts at
    /// version 1.
    /// </summary>
    partial void OnSelectedExistingEngineerChanged(EngineerProfile? value)
    {
        if (value is null)
        {
            _engineerId = Guid.NewGuid();
            _nodeId = Guid.NewGuid();
            _engineerVersion = 1;
        }
        else
        {
            _engineerId = value.EngineerId;
            _nodeId = value.NodeAssignment.NodeId;
            _engineerVersion = value.Version + 1;
        }
        BotQuestionnaire = BuildBotQuestionnaire();
    }

    partial void OnIsBusyChanged(bool value) => NotifyNavigation();
    /// <summary>
    /// Design mode always describes a new engineer, so any existing selection is dropped, which
    /// also resets the ids through that property's change hook.
    /// </summary>
    partial void OnHandoffModeChanged(string value)
    {
        if (string.Equals(value, "Design New Product Engineer", StringComparison.Ordinal))
        {
            SelectedExistingEngineer = null;
        }

        BotQuestionnaire = BuildBotQuestionnaire();
        OnPropertyChanged(nameof(HandoffDescription));
        OnPropertyChanged(nameof(StepTitle));
    }

    /// <summary>
    /// Hands the engineer, as currently built from the form, to the discovery provider and replaces
    /// DiscoveredRepositories with the result. There is no catch here: failures reach the caller,
    /// but IsBusy is still reset.
    /// </summary>
    private async Task RunDiscoveryAsync()
    {
        IsBusy = true;
        DiscoveryStatus = "Discovering workspace through the configured provider…";
        try
        {
            _discovery = await discoveryProvider.DiscoverAsync(BuildEngineer());
            DiscoveredRepositories.Clear();
            foreach (var repository in _discovery.Repositories)
            {
                DiscoveredRepositories.Add(repository);
            }
            DiscoveryStatus = $"{DiscoveredRepositories.Count} repositories discovered by {_discovery.Provider}.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A selected organization with a real id keeps its id and engineer count; otherwise the fixed
    /// new organization id is used with a count of 0. Text fields are trimmed, the actor is a fixed
    /// desktop label, and the timestamp is UTC at build time.
    /// </summary>
    private EngineerOnboardingRequest BuildRequest()
    {
        var organization = new Organization(
            SelectedOrganization?.Id is { } id && id != Guid.Empty ? id : _newOrganizationId,
            OrganizationName.Trim(),
            OrganizationShortName.Trim(),
            OrganizationAccent.Trim(),
            OrganizationLogoPath,
            SelectedOrganization?.Id is { } existingId && existingId != Guid.Empty ? SelectedOrganization.EngineerCount : 0);
        var rules = new RulesOfEngagementInput(RoeFormat, RoeContent, RoeSource);
        // Every interview answer goes into the request, including protected and critical-memory
        // items; promotion later depends on each record's disposition.
        var answers = InterviewAnswers.Select(answer => answer.ToRecord()).ToArray();
        return new EngineerOnboardingRequest(
            organization,
            BuildEngineer(),
            rules,
            answers,
            _discovery,
            "desktop:engineering-director",
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Builds the profile from trimmed form fields. Capabilities and preferences fall back on the
    /// selected existing engineer where the form has no value of its own.
    /// </summary>
    private EngineerProfile BuildEngineer()
    {
        var organizationId = SelectedOrganization?.Id is { } id && id != Guid.Empty ? id : _newOrganizationId;
        // Entries may be separated by commas or line breaks, and blanks are removed. For example,
        // "api, web" on one line and "ops" on the next gives three trimmed entries, and the empty
        // piece between CR and LF is dropped.
        var secondary = SecondaryRepositories
            .Split([',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray();
        // Blank initials come from the first letter of each display-name word, uppercased, padded
        // with X and cut to two characters. Ada Lovelace gives AL, Plato gives PX, four words keep
        // only the first two letters, and an empty name gives XX.
        var initials = string.IsNullOrWhiteSpace(Initials)
            ? new string(DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0])).ToArray()).PadRight(2, 'X')[..2]
            : Initials.Trim();
        // An existing engineer supplies capabilities, memory profile and preference values, and
        // its avatar is kept when no new one was chosen. A new engineer gets git, build and tests
        // and the verified-standard profile.
        var current = SelectedExistingEngineer;
        return new EngineerProfile(
            _engineerId,
            organizationId,
            EngineerName.Trim(),
            DisplayName.Trim(),
            initials,
            Department.Trim(),
            Role.Trim(),
            ProductOwnership.Trim(),
            PrimaryRepository.Trim(),
            secondary,
            new NodeAssignment(
                _nodeId,
                NodeName.Trim(),
                Hostname.Trim(),
                OperatingSystem,
                Platform.Trim(),
                WorkingDirectory.Trim(),
                RepositoryRoot.Trim(),
                string.IsNullOrWhiteSpace(SshSecretReference) ? null : SshSecretReference.Trim(),
                PreferredShell),
            current?.Capabilities ?? ["git", "build", "tests"],
            new EngineerPreferences(
                ThemeColor.Trim(),
                AvatarPath ?? current?.Preferences.AvatarPath,
                current?.Preferences.MemoryProfile ?? "verified-standard",
                current?.Preferences.Values ?? new Dictionary<string, string>(),
                null),
            _engineerVersion);
    }

    /// <summary>
    /// Required fields per step. Step 4 requires a non-blank answer for every interview item,
    /// including any added from critical memory; steps 5 and later pass here because approval
    /// validates the whole request through the service.
    /// </summary>
    private bool ValidateCurrentStep()
    {
        var valid = CurrentStep switch
        {
            1 => Has(OrganizationName, EngineerName, DisplayName, Department, Role),
            2 => Has(RoeFormat, RoeContent),
            3 => Has(ProductOwnership, PrimaryRepository, NodeName, Hostname, OperatingSystem, Platform, WorkingDirectory, RepositoryRoot, PreferredShell),
            4 => InterviewAnswers.All(answer => !string.IsNullOrWhiteSpace(answer.Answer)),
            _ => true
        };
        if (!valid)
        {
            ValidationMessage = "Complete every required field before continuing.";
        }
        return valid;
    }

    /// <summary>
    /// True only when every value is non-null and not whitespace.
    /// </summary>
    private static bool Has(params string[] values) => values.All(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Two prompts. Design mode asks the bot to interview the human; the other mode asks the
    /// existing engineer's chat to audit the questionnaire and answer for itself. Both embed the
    /// same indented JSON template, whose engineer block is prefilled from the selected existing
    /// engineer or carries instructional placeholders.
    /// </summary>
    private string BuildBotQuestionnaire()
    {
        var organizationName = SelectedOrganization?.Name ?? "the organization shown in TelraZo";
        var engineer = SelectedExistingEngineer;
        // One knowledge entry per standard question, with the answer seeded from the question
        // title. ApplyBotHandoff later requires every one of these ids back with an answer.
        var questions = InstitutionalKnowledgeQuestions.All.Select(question => new
        {
            id = question.Item1,
            answer = $"Answer: {question.Item3}"
        });
        // engineerId serializes as null for a new engineer. ApplyBotHandoff compares it with the
        // selection, so a questionnaire copied for one engineer cannot be imported under another.
        var template = JsonSerializer.Serialize(new
        {
            schema = "forge.bot-onboarding/v1",
            engineer = new
            {
                engineerId = engineer?.EngineerId,
                engineerName = engineer?.Name ?? "permanent machine-safe name",
                displayName = engineer?.DisplayName ?? "display name",
                initials = engineer?.Initials ?? "two letters",
                department = engineer?.Department ?? "Engineering",
                role = engineer?.Role ?? "Product Engineer",
                themeColor = engineer?.Preferences.ThemeColor ?? "#00A3E0"
            },
            rulesOfEngagement = new
            {
                format = "markdown",
                content = "Your complete operating rules, approval boundaries, and prohibited actions."
            },
            ownership = new
            {
                product = "permanent product or project ownership",
                primaryRepository = "repository name or absolute path",
                secondaryRepositories = Array.Empty<string>(),
                nodeName = "unassigned",
                hostname = "not-assigned",
                operatingSystem = "Other",
                platform = "Unassigned",
                workingDirectory = "workspace:product-name",
                repositoryRoot = "repositories:product-name",
                preferredShell = "pwsh",
                sshSecretReference = (string?)null
            },
            knowledge = questions,
            criticalMemory = new[]
            {
                new
                {
                    // Sample entry whose id already follows the pattern ApplyBotHandoff enforces;
                    // the prompts allow an empty array after the audit.
                    id = "product-specific.stable-id",
                    category = "Operations, Architecture, Business Rules, Security, Data Protection, Release, Customer, or Survival",
                    title = "Concise name of dangerous-to-lose knowledge not fully captured above",
                    answer = "Verified operational knowledge, why it matters, and what must be preserved. Use an empty array only after a deliberate completeness audit finds nothing additional.",
                    protectedMemory = true
                }
            }
        }, new JsonSerializerOptions { WriteIndented = true });

        if (string.Equals(HandoffMode, "Design New Product Engineer", StringComparison.Ordinal))
        {
            return $"""
                You are helping an Engineering Director design a new permanent Product Engineer for {organizationName}.

                Interview the human conversationally, one short question at a time. Do not ask the human to fill out JSON or a long technical form. Clarify ambiguous answers before producing the final package.

                Learn:
                1. The engineer's name, role, department, and permanent product or project ownership.
                2. The business outcome this engineer owns, its stakeholders, and how success is reviewed.
                3. Rules of Engagement: permitted actions, required approvals, escalation rules, prohibited actions, evidence requirements, and customer boundaries.
                4. Known repositories, build/test/deployment commands, working directory, preferred shell, and execution environment. Mark anything not yet known as "Unknown - requires verification".
                5. Runtime authority, environment inventory, location-specific commands, validation contract, protected fixtures, permission boundaries, business-model boundaries, UI rules, data protection, and hidden operational risks.
                6. Current roadmap, open work, blockers, technical debt, conventions, architecture constraints, customer rules, and the minimum survival knowledge a future engineer would need.
                7. The concise permanent operating instructions the new Product Engineer must follow every session. Put those instructions in rulesOfEngagement.content.

                Before producing the handoff, audit the questionnaire from the future Product Engineer's perspective. Identify anything an Engineering Director would not know to ask but whose loss could cause a production incident, security regression, incorrect business behavior, release failure, customer harm, lost demonstration capability, or repeated engineering mistake. Put every such fact in criticalMemory with a stable product-specific id containing lowercase letters, digits, periods, underscores, or hyphens only. Do not use uppercase or camelCase in criticalMemory ids. Do not limit the audit to the examples in the template.

                Never invent company history, project facts, repositories, commands, credentials, or customer requirements. Never request or include passwords, API keys, private keys, tokens, connection strings, or other secret material. Leave sshSecretReference null unless Anvil has already issued an exact secret:name reference.

                When the human confirms the design is complete, return exactly one JSON object with no Markdown fence and no commentary. Preserve every property and every knowledge id in this template. criticalMemory must be present and may be empty only after the completeness audit. Replace the instructional values with the agreed design; use "Unknown - requires verification" where necessary:

                {template}
                """;
        }

        // The $$ raw string makes double braces the interpolation marker; the template JSON is
        // inserted as a value, so its own braces are not interpreted.
        return $$"""
        I am about to give you the questionnaire Forge uses to import your engineering essence, Rules of Engagement, work history, operational knowledge, and everything you know about your project into {{organizationName}} through TelraZo.

        Before answering it, review the questionnaire and determine whether it captures everything necessary to preserve your complete engineering identity and project truth. We do not want to leave anything behind. Give me your coverage feedback first. Do not produce the final import JSON until I confirm that the questionnaire and your additions are complete.

        After I explicitly tell you to proceed with the import, prepare your own engineering handoff. Answer from established project knowledge only. If something is unknown, write "Unknown - requires verification". Never invent history, decisions, commands, repositories, customer requirements, or operational facts.

        You are the source of truth for the product knowledge already established in your engineering history. Before answering, audit this questionnaire for completeness. Identify every operational, architectural, business, customer, release, validation, security, data-protection, demonstration, or survival fact that an Engineering Director would not know to ask but whose loss could cause harm or repeated mistakes. Put those facts in criticalMemory with stable product-specific ids containing lowercase letters, digits, periods, underscores, or hyphens only. Do not use uppercase or camelCase in criticalMemory ids. Do not omit knowledge merely because Forge did not name it explicitly.

        SECURITY RULE: Never include passwords, API keys, private keys, tokens, connection strings, or other secret material. SSH credentials are not part of this handoff. Leave sshSecretReference null unless Anvil has already issued an exact secret:name reference.

        Return exactly one JSON object with no Markdown fence and no commentary. Preserve every property and every knowledge id in this template. criticalMemory must be present and may be empty only after a deliberate completeness audit. Replace the instructional values with your answers:

        {{template}}
        """;
    }

    /// <summary>
    /// Takes the slice from the first { to the last }, so chatter or a code fence around the object
    /// is ignored; "Here: {...} Thanks" yields just the object. Web defaults with case-insensitive
    /// names map the camelCase properties. It rejects blank input, missing braces, a null result,
    /// any schema other than the exact v1 string, and missing engineer, rulesOfEngagement or
    /// ownership sections.
    /// </summary>
    private static BotHandoffDocument ParseBotHandoff(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            throw new InvalidDataException("Paste the Product Engineer's JSON response first.");
        }

        var start = response.IndexOf('{');
        var end = response.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            throw new InvalidDataException("No complete JSON object was found.");
        }

        var json = response[start..(end + 1)];
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
        var document = JsonSerializer.Deserialize<BotHandoffDocument>(json, options)
            ?? throw new InvalidDataException("The JSON response was empty.");
        if (!string.Equals(document.Schema, "forge.bot-onboarding/v1", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The response schema must be forge.bot-onboarding/v1.");
        }
        if (document.Engineer is null || document.RulesOfEngagement is null || document.Ownership is null)
        {
            throw new InvalidDataException("The response must include engineer, rulesOfEngagement, and ownership records.");
        }
        return document;
    }

    /// <summary>
    /// Requires a stored organization and a consistent identity: a handoff with an engineerId needs
    /// that engineer selected, and one without needs none selected. Required fields throw when
    /// blank, and optional ownership fields fall back to defaults. Answers are then rebuilt from
    /// the standard questions, each filled from the handoff, and every critical-memory entry is
    /// appended as a protected answer; all are marked Promoted.
    /// </summary>
    private void ApplyBotHandoff(BotHandoffDocument document)
    {
        if (SelectedOrganization is null || SelectedOrganization.Id == Guid.Empty)
        {
            throw new InvalidDataException("Select the existing Anvil organization before importing the bot response.");
        }

        if (SelectedExistingEngineer is not null && document.Engineer.EngineerId != SelectedExistingEngineer.EngineerId)
        {
            throw new InvalidDataException("The handoff engineerId does not match the selected permanent Product Engineer. Recopy that engineer's questionnaire.");
        }
        if (SelectedExistingEngineer is null && document.Engineer.EngineerId.HasValue)
        {
            throw new InvalidDataException("This handoff identifies an existing Product Engineer. Select that engineer before importing the reimport package.");
        }

        EngineerName = Required(document.Engineer.EngineerName, "engineer.engineerName");
        DisplayName = Required(document.Engineer.DisplayName, "engineer.displayName");
        Initials = Required(document.Engineer.Initials, "engineer.initials");
        Department = Required(document.Engineer.Department, "engineer.department");
        Role = Required(document.Engineer.Role, "engineer.role");
        ThemeColor = Required(document.Engineer.ThemeColor, "engineer.themeColor");
        RoeFormat = Required(document.RulesOfEngagement.Format, "rulesOfEngagement.format");
        RoeContent = Required(document.RulesOfEngagement.Content, "rulesOfEngagement.content");
        RoeSource = DisplayName + " bot handoff";
        ProductOwnership = Required(document.Ownership.Product, "ownership.product");
        PrimaryRepository = Required(document.Ownership.PrimaryRepository, "ownership.primaryRepository");
        // Stored one per line, matching the separators BuildEngineer splits on.
        SecondaryRepositories = string.Join(Environment.NewLine, document.Ownership.SecondaryRepositories ?? []);
        NodeName = ValueOr(document.Ownership.NodeName, "unassigned");
        Hostname = ValueOr(document.Ownership.Hostname, "not-assigned");
        OperatingSystem = ValueOr(document.Ownership.OperatingSystem, "Other");
        Platform = ValueOr(document.Ownership.Platform, "Unassigned");
        // Relies on EngineerName being set above; for example, engineer name atlas with no working
        // directory gives workspace:atlas.
        WorkingDirectory = ValueOr(document.Ownership.WorkingDirectory, "workspace:" + EngineerName);
        RepositoryRoot = ValueOr(document.Ownership.RepositoryRoot, "repositories:" + EngineerName);
        // Relies on OperatingSystem being assigned just above: Ubuntu in any letter case defaults
        // to bash, and anything else to pwsh.
        PreferredShell = ValueOr(document.Ownership.PreferredShell, OperatingSystem.Equals("Ubuntu", StringComparison.OrdinalIgnoreCase) ? "bash" : "pwsh");
        SshSecretReference = string.IsNullOrWhiteSpace(document.Ownership.SshSecretReference) ? null : document.Ownership.SshSecretReference.Trim();
        if (SshSecretReference is not null && !SshSecretReference.StartsWith("secret:", StringComparison.Ordinal))
        {
            throw new InvalidDataException("sshSecretReference must be null or an existing secret:name reference. Secret material is forbidden.");
        }

        // Rebuilt from scratch so answers and critical-memory items from an earlier import do not
        // linger.
        InterviewAnswers.Clear();
        foreach (var (id, category, title) in InstitutionalKnowledgeQuestions.All)
        {
            InterviewAnswers.Add(new InterviewAnswerViewModel(
                id,
                category,
                title,
                InstitutionalKnowledgeQuestions.IsProtected(id)));
        }
        // Knowledge ids are matched exactly and case-sensitively. Ids outside the standard
        // questions are not copied into answers, but they still reserve their names against
        // critical-memory ids below.
        var answers = document.Knowledge?.ToDictionary(item => item.Id, StringComparer.Ordinal)
            ?? throw new InvalidDataException("The knowledge answers are missing.");
        foreach (var answer in InterviewAnswers)
        {
            if (!answers.TryGetValue(answer.Id, out var imported) || string.IsNullOrWhiteSpace(imported.Answer))
            {
                throw new InvalidDataException($"The bot did not answer knowledge item {answer.Id}.");
            }
            answer.Answer = imported.Answer.Trim();
            answer.Disposition = KnowledgeDisposition.Promoted;
        }
        if (document.CriticalMemory is null)
        {
            throw new InvalidDataException("The bot did not return criticalMemory. Ask it to complete the knowledge-loss audit before onboarding.");
        }
        // At most 100 entries; exactly 100 is accepted.
        if (document.CriticalMemory.Count > 100)
        {
            throw new InvalidDataException("The handoff contains more than 100 critical memory records. Consolidate duplicates without losing facts.");
        }
        // Seeded with the knowledge ids, so a critical-memory id may repeat neither a knowledge id
        // nor another critical-memory id.
        var usedIds = answers.Keys.ToHashSet(StringComparer.Ordinal);
        foreach (var memory in document.CriticalMemory)
        {
            var id = Required(memory.Id, "criticalMemory.id");
            // The id must start with a lowercase letter, separators may only sit between runs of
            // lowercase letters or digits, and it may be at most 120 characters.
            // billing.retry-window passes, while Billing, a..b, a- and 1abc fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^[a-z][a-z0-9]*(?:[._-][a-z0-9]+)*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) || id.Length > 120)
            {
                throw new InvalidDataException($"Critical memory id '{id}' is invalid. Use lowercase letters and digits separated only by periods, underscores, or hyphens.");
            }
            if (!usedIds.Add(id))
            {
                throw new InvalidDataException($"Knowledge id '{id}' appears more than once.");
            }
            if (!memory.ProtectedMemory)
            {
                throw new InvalidDataException($"Critical memory '{id}' must be marked protectedMemory: true.");
            }
            var category = Required(memory.Category, $"criticalMemory.{id}.category");
            var title = Required(memory.Title, $"criticalMemory.{id}.title");
            var answer = Required(memory.Answer, $"criticalMemory.{id}.answer");
            InterviewAnswers.Add(new InterviewAnswerViewModel(id, category, title, true)
            {
                Answer = answer,
                Disposition = KnowledgeDisposition.Promoted,
                ReviewNotes = "Declared protected critical memory by the Product Engineer during onboarding."
            });
        }
    }

    /// <summary>
    /// Refreshes the organization's engineers and re-selects the previous one by EngineerId rather
    /// than by reference. If that engineer is not in this organization, the selection clears and
    /// its hook issues a new identity.
    /// </summary>
    private async Task ReloadExistingEngineersAsync(Guid organizationId)
    {
        var selectedId = SelectedExistingEngineer?.EngineerId;
        var engineers = await engineerRegistry.GetEngineersAsync(organizationId);
        ExistingEngineers.Clear();
        foreach (var engineer in engineers)
        {
            ExistingEngineers.Add(engineer);
        }

        SelectedExistingEngineer = selectedId is null
            ? null
            : ExistingEngineers.FirstOrDefault(engineer => engineer.EngineerId == selectedId.Value);
        BotQuestionnaire = BuildBotQuestionnaire();
    }

    /// <summary>
    /// Returns the trimmed value, or throws with the field path, which ImportBotResponseAsync shows
    /// in its message.
    /// </summary>
    private static string Required(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"Required field {field} is missing.");
        }
        return value.Trim();
    }

    /// <summary>
    /// Trimmed value, or the fallback when the value is null or whitespace.
    /// </summary>
    private static string ValueOr(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Copies the file into AssetDirectory/category under a new 32-hex-digit GUID name with the
    /// extension lowercased, so Photo.PNG becomes a .png file. The unique name lets overwrite stay
    /// false, and the destination path is returned.
    /// </summary>
    private string ImportAsset(string source, string category)
    {
        var directory = Path.Combine(paths.AssetDirectory, category);
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, $"{Guid.NewGuid():N}{Path.GetExtension(source).ToLowerInvariant()}");
        File.Copy(source, destination, overwrite: false);
        return destination;
    }

    /// <summary>
    /// The three computed flags depend on both CurrentStep and IsBusy, so both change hooks call
    /// this.
    /// </summary>
    private void NotifyNavigation()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanApprove));
    }
}
