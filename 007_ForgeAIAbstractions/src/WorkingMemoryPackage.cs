/*
 * Immutable snapshot of a session's working memory: text sections, string lists, an estimated
 * token count beside a maximum, and the build time.
 */
namespace Forge.AI.Abstractions;

/// <summary>
/// Record equality compares the list members by reference, so equal contents held in separate list
/// instances do not compare equal.
/// </summary>
public sealed record WorkingMemoryPackage(
    Guid SessionId,
    string EngineerIdentity,
    string RulesOfEngagement,
    string CurrentWork,
    IReadOnlyList<string> CurrentAcceptanceCriteria,
    IReadOnlyList<string> CurrentConversation,
    IReadOnlyList<string> CurrentFiles,
    string CurrentBranch,
    IReadOnlyList<string> CurrentQuestions,
    string RelevantLongTermContext,
    IReadOnlyList<string> VerifiedEngineeringFacts,
    IReadOnlyList<string> RecentVerifiedHistory,
    IReadOnlyList<string> OpenDecisions,
    IReadOnlyList<string> RecentDecisions,
    IReadOnlyList<string> RecentEngineeringHistory,
    int EstimatedTokens,
    int MaximumTokens,
    DateTimeOffset BuiltAt,
    string AssignmentState = "unknown");
