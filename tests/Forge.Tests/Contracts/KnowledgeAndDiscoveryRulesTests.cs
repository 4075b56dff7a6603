using System.Security.Cryptography;
using System.Text;
using Forge.EngineerRegistry.Abstractions;

namespace Forge.Tests.Contracts;

public class KnowledgeAndDiscoveryRulesTests
{
    private static KnowledgeInterview Interview(params KnowledgeAnswer[] answers) =>
        new(Guid.NewGuid(), Guid.NewGuid(), 1, answers, DateTimeOffset.UtcNow, "Director");

    private static KnowledgeAnswer Answer(string id, KnowledgeDisposition disposition = KnowledgeDisposition.Promoted) =>
        new(id, "Section", "Question", "Deploys go through the release pipeline only.", Disposition: disposition);

    /// <summary>
    /// One promoted answer for each mandatory group, and the ids carry the group as a prefix.
    /// </summary>
    private static readonly KnowledgeAnswer[] EveryGroup =
        [Answer("repositories.inventory"), Answer("customer.operations"), Answer("security.permissions"), Answer("work.blockers")];

    [Fact]
    public void KnowledgePassesOnlyWhenEveryGroupHasAPromotedResolvedAnswer()
    {
        MandatoryKnowledgePolicy.RequireKnowledge(Interview(EveryGroup));

        Assert.Throws<InvalidOperationException>(() => MandatoryKnowledgePolicy.RequireKnowledge(Interview(EveryGroup[..3])));
        // Here the only work.blockers answer is Pending, which leaves that group unresolved.
        Assert.Throws<InvalidOperationException>(() => MandatoryKnowledgePolicy.RequireKnowledge(
            Interview([.. EveryGroup[..3], Answer("work.blockers", KnowledgeDisposition.Pending)])));
        // A "TBD" answer fails even next to a good answer for the same group, so every answer must
        // be resolved.
        Assert.Throws<InvalidOperationException>(() => MandatoryKnowledgePolicy.RequireKnowledge(
            Interview([.. EveryGroup, Answer("work.blockers") with { Answer = "TBD" }])));
    }

    [Fact]
    public void RulesAreVerifiedOnlyWhenPromotedAndTheDigestMatchesTheContent()
    {
        const string content = "Never push to main without a review.";
        // The digest is upper-case hex of the SHA-256 of the UTF-8 content.
        var rules = new RulesOfEngagementRevision(Guid.NewGuid(), 1, "markdown", content,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))), DateTimeOffset.UtcNow, "Director", KnowledgeDisposition.Promoted);

        Assert.True(MandatoryKnowledgePolicy.RulesVerified(rules));
        Assert.False(MandatoryKnowledgePolicy.RulesVerified(rules with { Content = content + " Edited." }));
        Assert.False(MandatoryKnowledgePolicy.RulesVerified(rules with { Disposition = KnowledgeDisposition.Pending }));
        // Placeholder content fails even when its digest matches.
        Assert.False(MandatoryKnowledgePolicy.RulesVerified(rules with { Content = "TODO", ContentSha256 = Convert.ToHexString(SHA256.HashData("TODO"u8)) }));
    }

    [Fact]
    public void DiscoveryIsTrustedOnlyFromTheAssignedSparkForTheCurrentProfile()
    {
        var sparkId = Guid.NewGuid();
        var engineer = new EngineerProfile(Guid.NewGuid(), Guid.NewGuid(), "Elle", "Elle", "EL", "Engineering", "Engineer", "Portal",
            "git@example:portal.git", [], new NodeAssignment(sparkId, "spark", "host", "Linux", "x64", "/work", "/work/portal", "", "bash"),
            [], new EngineerPreferences("#000", "", "default", new Dictionary<string, string>()), 1);
        // The verification ties the snapshot to the assigned spark and to the engineer's binding.
        var snapshot = new WorkspaceDiscoverySnapshot(engineer.EngineerId, [], DateTimeOffset.UtcNow, "ForgeSparkWorkspaceDiscovery/v1",
            new WorkspaceDiscoveryVerification(Guid.NewGuid(), sparkId, WorkspaceDiscoveryAuthority.Binding(engineer), new string('a', 64),
                "/work", "/work/portal", "host", "1.0", "director", DateTimeOffset.UtcNow));

        Assert.True(WorkspaceDiscoveryAuthority.IsVerified(snapshot, engineer));
        // Changing the primary repository changes the binding, so the old snapshot no longer
        // verifies.
        Assert.False(WorkspaceDiscoveryAuthority.IsVerified(snapshot, engineer with { PrimaryRepository = "git@example:other.git" }));
        Assert.False(WorkspaceDiscoveryAuthority.IsVerified(snapshot with { Verification = snapshot.Verification! with { SparkId = Guid.NewGuid() } }, engineer));
        // A missing snapshot is never verified.
        Assert.False(WorkspaceDiscoveryAuthority.IsVerified(null, engineer));
    }
}
