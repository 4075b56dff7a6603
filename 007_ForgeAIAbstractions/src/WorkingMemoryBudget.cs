/*
 * Immutable record of size limits, with defaults of 6,000 tokens and small per-category item
 * counts.
 */
namespace Forge.AI.Abstractions;

public sealed record WorkingMemoryBudget(
    int MaximumTokens = 6_000,
    int RecentFacts = 12,
    int RecentHistoryItems = 8,
    int RecentEngineeringEvents = 12,
    int RecentDecisions = 6);
