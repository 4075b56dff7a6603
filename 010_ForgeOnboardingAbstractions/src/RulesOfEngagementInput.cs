/*
 * Plain data record holding rules-of-engagement content with its format and source name.
 */
namespace Forge.Onboarding.Abstractions;

public sealed record RulesOfEngagementInput(
    string Format,
    string Content,
    string SourceName);
