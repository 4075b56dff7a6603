using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Operations.Abstractions;

namespace Forge.Tests.Contracts;

public class MissionAndLicenceRulesTests
{
    private static EngineerMission Mission(MissionState state, string? kind = null) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Fix the release pipeline", "Make releases repeatable", state,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, 1, Kind: kind);

    [Fact]
    public void EveryOpenKernelStateIsACurrentAssignmentAndClosedStatesAndChartersAreNot()
    {
        foreach (var state in new[] { MissionState.Queued, MissionState.Planned, MissionState.InProgress, MissionState.Blocked, MissionState.InReview })
            Assert.True(MissionAuthority.IsActiveAssignment(Mission(state)), state.ToString());

        Assert.False(MissionAuthority.IsActiveAssignment(Mission(MissionState.Done)));
        Assert.False(MissionAuthority.IsActiveAssignment(Mission(MissionState.Archived)));
        Assert.False(MissionAuthority.IsActiveAssignment(Mission(MissionState.InProgress, "ownership-charter")));
    }

    [Fact]
    public void ANewInstallRunsItsGracePeriodAndThenStopsOperating()
    {
        var now = DateTimeOffset.UtcNow;
        var license = new AnvilLicense(Guid.NewGuid(), "Acme", "on-premises", AnvilLicenseStatus.Grace, LicenseBillingInterval.None,
            now, now.AddDays(14), null, null, null, null, null, now);

        Assert.True(license.AllowsOperation(now));
        Assert.Equal(14, license.GraceDaysRemaining(now));
        Assert.False(license.AllowsOperation(now.AddDays(15)));
        Assert.Equal(0, license.GraceDaysRemaining(now.AddDays(15)));
        Assert.False((license with { Status = AnvilLicenseStatus.Locked }).AllowsOperation(now));
        Assert.False((license with { Status = AnvilLicenseStatus.Active, ExpiresUtc = now.AddDays(-1) }).AllowsOperation(now));
    }

    [Fact]
    public void KnowledgeVerifiedUnderAnotherNameCountsAsPromoted()
    {
        var answers = new[] { "repositories.inventory", "environments.inventory", "security.permissions", "work.blockers" }
            .Select(id => new KnowledgeAnswer(id, "Section", "Question", "Answered from the seed.", Disposition: KnowledgeDisposition.Verified, IsProtected: true))
            .ToArray();

        MandatoryKnowledgePolicy.RequireKnowledge(new KnowledgeInterview(Guid.NewGuid(), Guid.NewGuid(), 1, answers, DateTimeOffset.UtcNow, "migration"));
        Assert.Throws<InvalidOperationException>(() => MandatoryKnowledgePolicy.RequireKnowledge(new KnowledgeInterview(Guid.NewGuid(), Guid.NewGuid(), 1,
            [.. answers[..3], answers[3] with { Disposition = KnowledgeDisposition.Draft }], DateTimeOffset.UtcNow, "migration")));
        Assert.All(MandatoryKnowledgePolicy.RequiredIds, id => Assert.True(Forge.Onboarding.Abstractions.InstitutionalKnowledgeQuestions.IsProtected(id), id));
    }
}
