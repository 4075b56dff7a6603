/*
 * Declares the onboarding contracts: validation issues and their result, the services that
 * validate, onboard, import, export and migrate engineers, workspace discovery, and the fixed list
 * of knowledge-interview questions. Only IsValid and IsProtected carry logic, and both are simple
 * checks over their lists.
 */
using Forge.EngineerRegistry.Abstractions;

namespace Forge.Onboarding.Abstractions;

public sealed record OnboardingValidationIssue(string Field, string Message);

/// <summary>
/// An empty issue list means valid; each issue names the field it concerns.
/// </summary>
public sealed record OnboardingValidationResult(IReadOnlyList<OnboardingValidationIssue> Issues)
{
    public bool IsValid => Issues.Count == 0;
}

/// <summary>
/// OnboardAsync and ImportAsync both take the directory that packages are handled in; ImportAsync
/// starts from an existing package path instead of a request.
/// </summary>
public interface IEngineerOnboardingService
{
    Task<OnboardingValidationResult> ValidateAsync(EngineerOnboardingRequest request, CancellationToken cancellationToken = default);
    Task<EngineerOnboardingResult> OnboardAsync(EngineerOnboardingRequest request, string packageDirectory, CancellationToken cancellationToken = default);
    Task<EngineerOnboardingResult> ImportAsync(string packagePath, string packageDirectory, CancellationToken cancellationToken = default);
}

/// <summary>
/// ReadAsync rebuilds a request from a package and is given a directory for the package's assets.
/// </summary>
public interface IEngineerPackageService
{
    Task<string> ExportAsync(EngineerOnboardingRequest request, RulesOfEngagementRevision rulesOfEngagement, KnowledgeInterview interview, WorkspaceDiscoverySnapshot discovery, string packageDirectory, CancellationToken cancellationToken = default);
    Task<EngineerOnboardingRequest> ReadAsync(string packagePath, string assetDirectory, CancellationToken cancellationToken = default);
}

/// <summary>
/// Returns one result per engineer the call handles, as a list.
/// </summary>
public interface IEngineerMigrationService
{
    Task<IReadOnlyList<EngineerOnboardingResult>> EnsureMigratedAsync(string migrationDirectory, string packageDirectory, CancellationToken cancellationToken = default);
}

public interface IWorkspaceDiscoveryProvider
{
    Task<WorkspaceDiscoverySnapshot> DiscoverAsync(EngineerProfile engineer, CancellationToken cancellationToken = default);
}

/// <summary>
/// The standard institutional-knowledge interview. Every id that MandatoryKnowledgePolicy requires is
/// asked, and every standard answer is protected critical memory.
/// </summary>
public static class InstitutionalKnowledgeQuestions
{
    /// <summary>
    /// Seventeen questions, built once and shared. Category does not always match the id prefix:
    /// "data.protection" is filed under Security, and "customer.operations" under Business.
    /// </summary>
    public static IReadOnlyList<(string Id, string Category, string Title)> All { get; } =
    [
        ("architecture.permanent", "Architecture", "Which architectural decisions are permanent and must not be revisited?"),
        ("architecture.protected", "Architecture", "Which components, contracts or data shapes are protected from change?"),
        ("runtime.authority", "Runtime", "Which system is the authority for runtime state and configuration?"),
        ("runtime.authoritativeboundary", "Runtime", "Where does that authority end, and what lies outside it?"),
        ("environments.inventory", "Environments", "Which environments exist, and what runs in each?"),
        ("environments.development", "Environments", "How is the development environment reached and used?"),
        ("environments.production", "Environments", "What may and may not be done in production?"),
        ("environments.promotion", "Environments", "How does a change move from development to production?"),
        ("validation.contract", "Validation", "What evidence proves that a change works before it is accepted?"),
        ("repositories.inventory", "Repositories", "Which repositories does this engineer own or touch?"),
        ("repositories.gitPolicy", "Repositories", "What is the branching, commit and merge policy?"),
        ("security.permissions", "Security", "Which permissions and credentials does the engineer hold, and where are they referenced?"),
        ("data.protection", "Security", "Which data is protected, and how must it be handled?"),
        ("business.protectedRules", "Business", "Which business rules must never be broken?"),
        ("customer.operations", "Business", "Which customer-facing operations depend on this work?"),
        ("survival", "Continuity", "What must keep running whatever else fails?"),
        ("work.blockers", "Work", "What currently blocks the work, and who can unblock it?"),
    ];

    /// <summary>
    /// A linear, case-sensitive match on Id: "repositories.gitPolicy" is protected but
    /// "repositories.gitpolicy" is not, and null gives false.
    /// </summary>
    public static bool IsProtected(string id) => All.Any(question => question.Id == id);
}
