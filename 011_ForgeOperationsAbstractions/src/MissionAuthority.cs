/*
 * Decides whether a mission is an engineer's ownership charter or an ordinary assignment,
 * recognising older charters by a derived id or by their template text.
 */
using System.Security.Cryptography;
using System.Text;
namespace Forge.Operations.Abstractions;

public static class MissionAuthority
{
    public static Guid LegacyCharterId(Guid engineerId)
    {
        // The id is the first 16 bytes of a SHA-256 over the engineer id, so each engineer always
        // maps to the same charter id.
        var material = $"{engineerId:N}:mission:operational-readiness";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return new Guid(hash.AsSpan(0, 16));
    }
    /// <summary>
    /// An untyped mission counts as a charter only if its title, its objective prefix and exactly
    /// these three criteria, in this order, all match.
    /// </summary>
    public static bool IsCharter(EngineerMission mission) => mission.Kind == "ownership-charter" ||
        mission.MissionId == LegacyCharterId(mission.EngineerId) ||
        (mission.Kind is null && mission.Title.StartsWith("Advance ", StringComparison.Ordinal) &&
        mission.Objective.StartsWith("Continue the verified engineering mission for ", StringComparison.Ordinal) &&
        mission.Criteria.SequenceEqual(["Report progress", "Surface blockers",
        "Prepare work for Engineering Director review"]));
    /// <summary>
    /// Charters are labelled explicitly, and other missions keep their kind or default to
    /// "assignment".
    /// </summary>
    public static EngineerMission Project(EngineerMission mission) => mission with
    {
        Kind = IsCharter(mission) ? "ownership-charter" : mission.Kind ?? "assignment"
    };
    /// <summary>
    /// Charters never count; any state outside these five is not active.
    /// </summary>
    public static bool IsActiveAssignment(EngineerMission mission) =>
        !IsCharter(mission) && mission.Kind is "assignment" or null && mission.State is
        MissionState.Queued or MissionState.Planned or MissionState.InProgress or
        MissionState.Blocked or MissionState.InReview;
}
