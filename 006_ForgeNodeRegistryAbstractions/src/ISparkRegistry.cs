/*
 * Declares the storage contract for spark enrollment. Invitations are created and then spent, and
 * sparks are stored as pending or activated. Sparks are then approved or revoked and tracked
 * through heartbeats, runtime advertisements and disconnects. Invitation codes and spark
 * credentials are passed as strings named as SHA-256 hashes.
 */
namespace Forge.NodeRegistry.Abstractions;

public interface ISparkRegistry
{
    Task<SparkEnrollmentInvitation> CreateInvitationAsync(SparkEnrollmentInvitation invitation, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looked up by code hash and stamped with usedAt, so a code can be spent only once; null when
    /// the code is unknown, spent or expired.
    /// </summary>
    Task<SparkEnrollmentInvitation?> ConsumeInvitationAsync(string codeSha256, DateTimeOffset usedAt, CancellationToken cancellationToken = default);
    Task UpsertPendingAsync(SparkRegistration spark, string credentialSha256, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike UpsertPendingAsync, which returns nothing, activation hands back a registration, so
    /// callers get the stored result rather than only their argument.
    /// </summary>
    Task<SparkRegistration> ActivateAsync(SparkRegistration spark, string credentialSha256, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SparkRegistration>> GetSparksAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<SparkRegistration?> GetSparkAsync(Guid sparkId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Approval and revocation both return a nullable registration, so every caller must handle a
    /// null result.
    /// </summary>
    Task<SparkRegistration?> ApproveAsync(Guid sparkId, DateTimeOffset approvedAt, CancellationToken cancellationToken = default);
    Task<SparkRegistration?> RevokeAsync(Guid sparkId, string revokedBy, DateTimeOffset revokedAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the credential hash together with the spark id and reports the outcome as a bool
    /// rather than a registration.
    /// </summary>
    Task<bool> RecordHeartbeatAsync(Guid sparkId, string credentialSha256, DateTimeOffset observedAt, CancellationToken cancellationToken = default);
    Task RefreshRuntimeAsync(Guid sparkId, SparkRuntimeAdvertisement advertisement, DateTimeOffset observedAt, CancellationToken cancellationToken = default);
    Task RecordDisconnectedAsync(Guid sparkId, DateTimeOffset observedAt, CancellationToken cancellationToken = default);
}
