using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;

namespace Forge.Onboarding.Abstractions;

/// <summary>
/// Everything needed to onboard one engineer into one organization, with RequestedBy and
/// RequestedAt recording who asked and when. Without a Discovery, onboarding asks the discovery
/// provider for one.
/// </summary>
public sealed record EngineerOnboardingRequest(
    Organization Organization,
    EngineerProfile Engineer,
    RulesOfEngagementInput RulesOfEngagement,
    IReadOnlyList<KnowledgeAnswer> InterviewAnswers,
    WorkspaceDiscoverySnapshot? Discovery,
    string RequestedBy,
    DateTimeOffset RequestedAt);

/// <summary>
/// Outcome of onboarding; PackagePath is where the package was written, and CompletedAt when the
/// outcome was produced.
/// </summary>
public sealed record EngineerOnboardingResult(
    EngineerProfile Engineer,
    RulesOfEngagementRevision RulesOfEngagement,
    KnowledgeInterview Interview,
    WorkspaceDiscoverySnapshot Discovery,
    string PackagePath,
    DateTimeOffset CompletedAt);
