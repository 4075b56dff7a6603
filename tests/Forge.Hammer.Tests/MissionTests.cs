/*
 * Takes missions through the engineering operations kernel of a connection to the shared Anvil.
 * One mission goes from assignment through acknowledgement, work, waiting on the director and
 * review to approval; another is redirected after review. AssignAsync builds each assignment for
 * the test's engineer. ReviewAsync lets the kernel record a review and then files it through the
 * Anvil client under the review id the kernel linked to the mission. A second test uploads an
 * attachment and checks the stored hash and length.
 */
using Forge.Operations.Abstractions;

namespace Forge.Hammer.Tests;

[Collection(AnvilCollection.Name)]
public sealed class MissionTests(AnvilFixture anvil)
{
    [Fact]
    public async Task AMissionRunsFromAssignmentToApprovalAndAnotherIsRedirectedThroughTheKernel()
    {
        var engineer = await anvil.AddEngineerAsync("Grace");
        using var connection = await anvil.ConnectAsync(new NoCodexTools());
        // The kernel is cast to the operations interface to reach mission transitions and reviews.
        var kernel = (IEngineeringOperationsService)connection.Kernel;

        var approved = await AssignAsync("Reconcile ledgers");
        // The buttons of the mission pane, in the order a mission meets them.
        await kernel.TransitionMissionAsync(approved.MissionId, MissionState.Acknowledged, "Acknowledged.");
        await kernel.TransitionMissionAsync(approved.MissionId, MissionState.InProgress, "Started.");
        // Going from in progress to waiting on the director and back is part of the path the
        // kernel must accept before review.
        await kernel.TransitionMissionAsync(approved.MissionId, MissionState.WaitingOnDirector, "Needs a decision.");
        await kernel.TransitionMissionAsync(approved.MissionId, MissionState.InProgress, "Decision given.");
        await kernel.RequestReviewAsync(approved.MissionId, "Ledgers reconciled.");
        await ReviewAsync(approved, ReviewDisposition.Approved);

        var redirected = await AssignAsync("Tune the report");
        await kernel.TransitionMissionAsync(redirected.MissionId, MissionState.Acknowledged, "Acknowledged.");
        await kernel.TransitionMissionAsync(redirected.MissionId, MissionState.InProgress, "Started.");
        await kernel.RequestReviewAsync(redirected.MissionId, "Report tuned.");
        await ReviewAsync(redirected, ReviewDisposition.Redirected);

        // An approved mission ends Done, while a redirected one is back InProgress.
        Assert.Equal(MissionState.Done, (await connection.Stores.GetMissionAsync(approved.MissionId))!.State);
        Assert.Equal(MissionState.InProgress, (await connection.Stores.GetMissionAsync(redirected.MissionId))!.State);
        // The review is written once, under the id the kernel linked to the mission.
        var review = Assert.Single(await connection.Stores.GetReviewsAsync(approved.MissionId));
        // The reviews read back for the approved mission hold exactly one entry, with the Accepted
        // disposition.
        Assert.Equal(ReviewDisposition.Accepted, review.Disposition);
        Assert.Contains(review.ReviewId, (await connection.Stores.GetMissionAsync(approved.MissionId))!.ReviewIds);

        // Every assignment goes to the same engineer with normal priority, and a single acceptance
        // criterion.
        Task<EngineerMission> AssignAsync(string title) => kernel.AssignMissionAsync(new MissionAssignment(
            anvil.OrganizationId, engineer.EngineerId, engineer.ProductOwnership, title, MissionPriority.Normal, title + " for the director.", ["Done when verified."]));

        // As MainWindowViewModel.ReviewMissionAsync does: the kernel records the review, Hammer files it.
        async Task ReviewAsync(EngineerMission mission, ReviewDisposition disposition)
        {
            // The kernel records the review first, which adds a review id to the mission.
            await kernel.ReviewMissionAsync(mission.MissionId, disposition, "Reviewed.");
            var reloaded = (await connection.Stores.GetMissionAsync(mission.MissionId))!;
            // The mission is reloaded so that the last entry of ReviewIds, the id just linked,
            // becomes the review id. Filing under any other id would break the single-review and
            // ReviewIds checks above.
            await connection.Client.AppendReviewAsync(new MissionReview(reloaded.ReviewIds.Last(), reloaded.OrganizationId,
                reloaded.EngineerId, reloaded.MissionId, disposition, "Reviewed.", "Dana Director", DateTimeOffset.UtcNow));
        }
    }

    [Fact]
    public async Task APendingAttachmentIsPreservedInTheAnvilTheWayGOUploadsIt()
    {
        using var connection = await anvil.ConnectAsync(new NoCodexTools());
        var engineer = await AnvilFixture.OnboardAsync(connection.Client, "Quinn");
        // The attachment is the raw UTF-8 bytes of a log line, and these same bytes are hashed
        // below.
        var content = "2026-01-02 ERROR ledger drift 0.02"u8.ToArray();

        // The content travels base64-encoded inside the request, the way GO uploads it.
        var record = await connection.Client.UploadAttachmentAsync(new UploadEngineeringAttachmentRequest(
            engineer.EngineerId, null, "drift.log", "text/plain", EngineeringAttachmentClassification.Internal, true, Convert.ToBase64String(content)));

        // The stored hash must be SHA-256 of the decoded bytes, not of the base64 text. Case is
        // ignored because Convert.ToHexString returns upper case.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)), record.Sha256, ignoreCase: true);
        Assert.Equal(content.Length, record.Length);
    }
}
