/*
 * Builds one complete onboarding request for the desktop tests: a new organization, an engineer
 * profile tied to it through organization.Id, markdown rules of engagement, and one promoted
 * answer for each standard knowledge question.
 */
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;

namespace Forge.Desktop.Tests;

/// <summary>What the onboarding wizard builds: every standard question answered and promoted.</summary>
internal static class DesktopRequests
{
    public static EngineerOnboardingRequest Onboarding()
    {
        var organization = new Organization(Guid.NewGuid(), "Acme Widget Works", "AWW", "#55D6BE");
        var engineer = new EngineerProfile(Guid.NewGuid(), organization.Id, "ada", "Ada", "AD", "Engineering", "Product Engineer", "Widget Portal",
            "git@example:portal.git", [], new NodeAssignment(Guid.NewGuid(), "spark-1", "host-1", "Linux", "x64", "/work", "/work/portal", "", "bash"), ["C#"],
            new EngineerPreferences("#55D6BE", "", "default", new Dictionary<string, string>()), 1);
        // Each answer reuses its question's id, category and title, so there are as many answers
        // as InstitutionalKnowledgeQuestions.All has questions, and every one of them is Promoted.
        var answers = InstitutionalKnowledgeQuestions.All
            .Select(question => new KnowledgeAnswer(question.Id, question.Category, question.Title, $"For the portal: {question.Title}", 1, KnowledgeDisposition.Promoted))
            .ToArray();
        return new(organization, engineer, new RulesOfEngagementInput("markdown", "# Rules\nWork only in the portal repository.", "rules.md"), answers, null, "director", DateTimeOffset.UtcNow);
    }
}
