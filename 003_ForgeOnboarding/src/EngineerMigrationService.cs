using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.OrganizationRegistry.Abstractions;

namespace Forge.Onboarding;

public sealed class EngineerMigrationService : IEngineerMigrationService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private IRegistryInitializer _registryInitializer;

    private IOrganizationRegistry _organizationRegistry;

    private IEngineerRegistry _engineerRegistry;

    private IEngineerOnboardingService _onboardingService;

    public EngineerMigrationService(IRegistryInitializer registryInitializer, IOrganizationRegistry organizationRegistry, IEngineerRegistry engineerRegistry, IEngineerOnboardingService onboardingService)
    {
        _registryInitializer = registryInitializer;
        _organizationRegistry = organizationRegistry;
        _engineerRegistry = engineerRegistry;
        _onboardingService = onboardingService;
    }

    public async Task<IReadOnlyList<EngineerOnboardingResult>> EnsureMigratedAsync(string migrationDirectory, string packageDirectory, CancellationToken cancellationToken = default)
    {
        // The registry must be initialized before counting; a non-empty registry means seeding
        // already ran, so only normalization is repeated and no results are returned.
        await _registryInitializer.InitializeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (await _engineerRegistry.CountAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false) > 0)
        {
            await NormalizeEditableProfilesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return Array.Empty<EngineerOnboardingResult>();
        }

        if (!Directory.Exists(migrationDirectory))
        {
            throw new DirectoryNotFoundException("Engineer migration directory was not found: " + migrationDirectory);
        }

        var results = new List<EngineerOnboardingResult>();
        var requests = new List<EngineerOnboardingRequest>();
        // Ordinal path ordering makes onboarding order independent of file system enumeration
        // order, so repeated runs on the same folder onboard engineers in the same sequence.
        foreach (string seedPath in Directory.EnumerateFiles(migrationDirectory, "*.forgeonboarding.json").OrderBy(path => path, StringComparer.Ordinal).ToArray())
        {
            await using FileStream stream = File.OpenRead(seedPath);
            // A file that deserializes to null aborts the whole migration; every file is read
            // before any engineer is onboarded, so no engineer from an earlier file is onboarded.
            EngineerMigrationSeed seed = await JsonSerializer.DeserializeAsync<EngineerMigrationSeed>(stream, JsonOptions, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
                        ?? throw new InvalidDataException("Migration request " + seedPath + " is invalid.");

            // Every standard question gets an answer, so the request always has one entry per
            // question in InstitutionalKnowledgeQuestions.All; a question missing from the
            // interview gets a placeholder naming the engineer instead of being dropped, left Pending
            // until it is verified.
            KnowledgeAnswer[] answers = InstitutionalKnowledgeQuestions.All.Select((question) =>
            {
                // Lookup uses the question id as the key, so interview answer keys must match it
                // exactly under the dictionary's comparer.
                return new KnowledgeAnswer(question.Id, question.Category, question.Title, seed.InterviewAnswers.TryGetValue(question.Id, out var providedAnswer) ? providedAnswer : "Not yet provided; requires verification with " + seed.Engineer.DisplayName + " before this can become authoritative project history.", 1, providedAnswer is null ? KnowledgeDisposition.Pending : KnowledgeDisposition.Verified, null, false);
            }).ToArray();
            requests.Add(new EngineerOnboardingRequest(seed.Organization,
                seed.Engineer,
                seed.RulesOfEngagement,
                answers,
                null,
                "migration:wp001",
                DateTimeOffset.UtcNow));
        }
        foreach (EngineerOnboardingRequest request in requests)
        {
            results.Add(await _onboardingService.OnboardAsync(request, packageDirectory, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
        }
        // Normalization also runs after seeding so freshly onboarded profiles get the same renames
        // and node resets as existing ones.
        await NormalizeEditableProfilesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return results;
    }
    /// <summary>
    /// Normalizes stored engineer profiles.<br /> Profiles whose display name is "Lighthouse" are renamed to
    /// "Elle" (display name "Elle", initials "EL") and their node assignment gets "elle-node" as the node name.
    /// Profiles whose node assignment platform is "Simulation" get the hostname "not-assigned", operating system
    /// "Pending assignment" and platform "Unassigned".<br /><br />If normalization results in any
    /// changes, the profile is updated in the engineer registry with an incremented version.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous normalization operation.</returns>
    private async Task NormalizeEditableProfilesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<Forge.Domain.Organization> organizations = await _organizationRegistry.GetOrganizationsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        foreach (Forge.Domain.Organization organization in organizations)
        {
            IReadOnlyList<EngineerProfile> profiles = await _engineerRegistry.GetEngineersAsync(organization.Id, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            foreach (EngineerProfile profile in profiles)
            {
                EngineerProfile normalized = profile;
                // The rename runs before the platform check, so a renamed profile on the
                // "Simulation" platform keeps "elle-node" as node name but still has its hostname,
                // operating system and platform reset.
                if (string.Equals(profile.DisplayName, "Lighthouse", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized with
                    {
                        Name = "Elle",
                        DisplayName = "Elle",
                        Initials = "EL",
                        NodeAssignment = normalized.NodeAssignment with
                        {
                            NodeName = "elle-node"
                        }
                    };
                }

                if (string.Equals(normalized.NodeAssignment.Platform, "Simulation", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized with
                    {
                        NodeAssignment = normalized.NodeAssignment with
                        {
                            Hostname = "not-assigned",
                            OperatingSystem = "Pending assignment",
                            Platform = "Unassigned"
                        }
                    };
                }

                // Record equality compares all members, so unchanged profiles are never rewritten
                // and their version stays the same; running normalization again is a no-op once
                // values are settled.
                if (normalized != profile)
                {
                    // The version is bumped from the stored profile, so each changed profile
                    // advances by exactly one per pass.
                    await _engineerRegistry.UpsertEngineerAsync(normalized with { Version = profile.Version + 1 }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }
    }
}
