namespace Forge.Onboarding;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;

/// <summary>
/// Represents a canonical engineer migration seed.
/// </summary>
/// <param name="Organization">Specifies the organization.</param>
/// <param name="Engineer">Specifies the engineer.</param>
/// <param name="RulesOfEngagement">Specifies the rules of engagement.</param>
/// <param name="InterviewAnswers">Specifies the interview answers.</param>
internal sealed record EngineerMigrationSeed(Organization Organization, EngineerProfile Engineer, RulesOfEngagementInput RulesOfEngagement, IReadOnlyDictionary<string, string> InterviewAnswers);
