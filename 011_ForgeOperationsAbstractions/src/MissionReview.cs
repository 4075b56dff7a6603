/*
 * Carries one mission review's outcome: disposition, feedback, reviewer and review time, per
 * organization and engineer.
 */
namespace Forge.Operations.Abstractions;

public sealed record MissionReview(
    Guid ReviewId,
    Guid OrganizationId,
    Guid EngineerId,
    Guid MissionId,
    ReviewDisposition Disposition,
    string Feedback,
    string ReviewedBy,
    DateTimeOffset ReviewedAt);
