using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

/// <summary>
/// Compatibility surface over the single authority ledger. The legacy name and
/// artifact shape remain available while storage, retrieval, and promotion use
/// one authority model underneath.
/// </summary>
public interface IExternalToolIntelligenceLedger
{
    /// <summary>Read through the unified operational intelligence ledger for compatibility callers.</summary>
    Task<IReadOnlyList<VerifiedIntelligenceFact>> ListAsync(Guid engineerId, CancellationToken cancellationToken = default);

    /// <summary>Alias for <see cref="ListAsync"/>; no parallel persistence.</summary>
    Task<IReadOnlyList<VerifiedIntelligenceFact>> GetObservationsAsync(Guid engineerId, CancellationToken cancellationToken = default);

    /// <summary>Store a compatibility observation in the same canonical ledger.</summary>
    Task<ExternalToolObservation> RecordAsync(Guid organizationId, Guid engineerId, string humanCaptureText, Guid sourceEventId, string? provenanceReference = null, string confidence = "Unverified", CancellationToken cancellationToken = default);

    /// <summary>Explicit human/steward promotion citing the immutable source event.</summary>
    Task<VerifiedIntelligenceFact> PromoteAsync(Guid observationId, Guid promotedBy, CancellationToken cancellationToken = default);

    /// <summary>Operational accepting corpus: current authority facts, not unresolved observations.</summary>
    Task<IReadOnlyList<VerifiedIntelligenceFact>> RetrieveForPromptAsync(Guid engineerId, CancellationToken cancellationToken = default);
}

/// <summary>An observation recorded through the compatibility ledger, before any promotion.</summary>
public sealed record ExternalToolObservation(Guid ObservationId, Guid OrganizationId, Guid EngineerId, string HumanCaptureText, Guid SourceEventId, string? ProvenanceReference, string Confidence, DateTimeOffset RecordedAt);
