/*
 * Immutable record that carries the identifiers, model choice, secret reference and working memory
 * together.
 */
namespace Forge.AI.Abstractions;

public sealed record AIExecutionContext(
    Guid OrganizationId,
    Guid EngineerId,
    string ProviderProfile,
    string Model,
    string SecretReference,
    WorkingMemoryPackage WorkingMemory,
    Guid CorrelationId);
