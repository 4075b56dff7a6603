namespace Forge.CustomerPortal.Abstractions;

/// <summary>
/// Read-only snapshot for outside organizations. ObservedAt records when the data was captured, so
/// consumers should treat every other field as true only as of that moment.
/// </summary>
public sealed record CustomerProjectView(
    Guid OrganizationId,
    Guid EngineerId,
    string OrganizationName,
    string PortalName,
    string Project,
    string CurrentPhase,
    string CurrentMission,
    int ProgressPercent,
    IReadOnlyList<string> RecentProgress,
    IReadOnlyList<string> CompletedWork,
    IReadOnlyList<string> UpcomingWork,
    IReadOnlyList<string> RecentMilestones,
    IReadOnlyList<string> KnownRisks,
    DateTimeOffset ObservedAt);

/// <summary>
/// External organization staff observe selected engineer
/// projects through this abstraction only. No raw database, scan, CI log,
/// artifact, or agent source payload may have a method here.
/// </summary>
public interface ICustomerPortalProvider
{
    /// <summary>
    /// Returns only projects for the given organization; callers pass their own organization id.
    /// </summary>
    Task<IReadOnlyList<CustomerProjectView>> GetProjectsAsync(
        Guid organizationId, CancellationToken cancellationToken = default);
}
