/*
 * Immutable record of one module knowledge item, its evidence, optional engineer and mission
 * sources, and verified and protected flags.
 */
namespace Forge.Operations.Abstractions;

public sealed record ModuleKnowledgeEntry(
    Guid KnowledgeId,
    Guid OrganizationId,
    Guid ModuleId,
    ModuleKnowledgeKind Kind,
    string Title,
    string Content,
    string Evidence,
    Guid? SourceEngineerId,
    Guid? SourceMissionId,
    string Commit,
    bool Verified,
    bool Protected,
    DateTimeOffset RecordedAt);
