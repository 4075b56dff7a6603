/*
 * Builds the customer portal's per-engineer project cards for one organization from registry and
 * mission-store data. The organization must exist; its engineers are then read, and for each one
 * the full mission list, archived missions included, is fetched and filtered by state into a
 * current mission, recent completions, upcoming work, activity and risks. Each list is capped at
 * four entries. Placeholder text fills the upcoming and risk lists when they are empty.
 */
using Forge.CustomerPortal.Abstractions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Simulation;

public sealed class DataDrivenCustomerPortalProvider(
    IOrganizationRegistry organizationRegistry,
    IEngineerRegistry engineerRegistry,
    IMissionStore missionStore) : ICustomerPortalProvider
{
    public async Task<IReadOnlyList<CustomerProjectView>> GetProjectsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // An unknown organization id fails here with KeyNotFoundException before any engineer or
        // mission is read.
        var organization = await organizationRegistry.GetOrganizationAsync(organizationId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Organization {organizationId} is not registered.");
        var engineers = await engineerRegistry.GetEngineersAsync(organizationId, cancellationToken).ConfigureAwait(false);
        var projects = new List<CustomerProjectView>();

        foreach (var engineer in engineers)
        {
            var missions = await missionStore.GetMissionsAsync(engineer.EngineerId, includeArchived: true, cancellationToken)
                .ConfigureAwait(false);
            // Work in progress wins over queued work: the first active, blocked or in-review
            // mission in store order is chosen, and only if none exists does the first created or
            // packet-assigned mission count as current.
            var current = missions.FirstOrDefault(mission => mission.State is MissionState.MissionActive or MissionState.Blocked or MissionState.ReadyForReview)
                ?? missions.FirstOrDefault(mission => mission.State is MissionState.Created or MissionState.PacketAssigned);
            // Newest completions first; CompletedAt decides the order, so five completed missions
            // yield the four latest.
            var completed = missions
                .Where(mission => mission.State == MissionState.Completed)
                .OrderByDescending(mission => mission.CompletedAt)
                .Take(4)
                .ToArray();
            // Upcoming missions keep the store's order rather than being sorted.
            var upcoming = missions
                .Where(mission => mission.State is MissionState.Created or MissionState.PacketAssigned)
                .Take(4)
                .ToArray();
            var activity = missions
                .Where(mission => mission.State is MissionState.MissionActive or MissionState.ReadyForReview or MissionState.Completed)
                .OrderByDescending(mission => mission.UpdatedAt)
                .Take(4)
                .ToArray();
            // Only blocked missions are risks, and the customer sees their objectives, not their
            // titles.
            var risks = missions
                .Where(mission => mission.State == MissionState.Blocked)
                .Select(mission => mission.Objective)
                .Take(4)
                .ToArray();

            projects.Add(new CustomerProjectView(
                organizationId,
                engineer.EngineerId,
                organization.Name,
                organization.Name,
                engineer.ProductOwnership,
                Display(current?.State ?? MissionState.Created),
                current?.Title ?? "Planning the next verified mission",
                Progress(current?.State),
                activity.Select(mission => $"{mission.Title} - {Display(mission.State)}").ToArray(),
                completed.Select(mission => mission.Title).ToArray(),
                upcoming.Select(mission => mission.Title).DefaultIfEmpty("Next mission is being prepared").ToArray(),
                completed.Select(mission => mission.Title).ToArray(),
                risks.DefaultIfEmpty("No customer-visible risk is currently recorded").ToArray(),
                DateTimeOffset.UtcNow));
        }

        return projects;
    }

    /// <summary>
    /// Maps a state to a fixed percentage; null, meaning no current mission, and any unlisted state
    /// fall to 5.
    /// </summary>
    private static int Progress(MissionState? state) => state switch
    {
        MissionState.Created => 10,
        MissionState.PacketAssigned => 20,
        MissionState.MissionActive => 55,
        MissionState.Blocked => 60,
        MissionState.ReadyForReview => 85,
        MissionState.Completed => 100,
        _ => 5
    };

    /// <summary>
    /// Three states get customer-facing labels; every other state shows its enum name.
    /// </summary>
    private static string Display(MissionState state) => state switch
    {
        MissionState.MissionActive => "In Progress",
        MissionState.Blocked => "Waiting",
        MissionState.ReadyForReview => "Review",
        _ => state.ToString()
    };
}
