namespace Forge.Desktop;

/// <summary>Persisted form of a handoff file: who the engineer is, their standing
/// instructions, what the bot owns, its knowledge and its critical memory.</summary>
public sealed record BotHandoffDocument(
    string Schema,
    BotHandoffEngineer Engineer,
    BotHandoffRulesOfEngagement RulesOfEngagement,
    BotHandoffOwnership Ownership,
    IReadOnlyList<BotHandoffKnowledge> Knowledge,
    IReadOnlyList<BotHandoffCriticalMemory> CriticalMemory);
