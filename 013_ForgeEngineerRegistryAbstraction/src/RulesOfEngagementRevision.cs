namespace Forge.EngineerRegistry.Abstractions;

/// <summary>
/// Represents an immutable revision of an engineer's rules of engagement.
/// </summary>
public sealed record RulesOfEngagementRevision(
    Guid EngineerId,
    int Revision,
    string Format,
    string Content,
    string ContentSha256,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    KnowledgeDisposition? Disposition = null);
