    /*
     * Blocks engineer execution unless a rules-of-engagement revision and a knowledge interview
     * both pass verification. RequireVerified checks the rules through RulesVerified first and
     * then hands the interview to RequireKnowledge; each failure throws InvalidOperationException.
     * IsUnresolved is the shared test for blank or placeholder text, applied to rule content,
     * author names and answers.
     */
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    namespace Forge.EngineerRegistry.Abstractions;

    public sealed record EngineerCheckoutDecision(bool Approved, EngineerCheckout? Checkout, string Status, string Message);

    public static class MandatoryKnowledgePolicy
    {
        /// <summary>Protected answers that must be verified before engineer execution.</summary>
        public static readonly string[] RequiredIds =
        [
            "architecture.permanent", "architecture.protected", "runtime.authority",
            "environments.inventory", "environments.development", "environments.production",
            "environments.promotion", "validation.contract", "repositories.inventory",
            "repositories.gitPolicy", "security.permissions", "data.protection",
            "business.protectedRules", "customer.operations", "survival", "work.blockers"
        ];

        /// <summary>
        /// Each inner array must be covered by at least one answer whose QuestionId it contains.
        /// For example, an interview answering only "customer.operations" satisfies the second
        /// group but still fails the "repositories.inventory" group. RequiredIds alone does not
        /// demand that an answer be present.
        /// </summary>
        public static readonly string[][] RequiredGroups =
        [
            ["repositories.inventory"], ["environments.inventory", "customer.operations"],
            ["security.permissions", "architecture.protected"], ["work.blockers"]
        ];

        /// <summary>
        /// Represents explicit unresolved placeholders only. Genuine operational prose that contains
        /// words such as "verify" or "before" must not be classified as unresolved. A document becomes
        /// unresolved when it exposes an unknown/pending marker, a template placeholder, bracketed TODO,
        /// or a dedicated not-yet-verified marker.
        /// </summary>
        public static bool IsUnresolved(string? content) =>
            string.IsNullOrWhiteSpace(content) ||
            Regex.IsMatch(content, @"(?im)(?:^|\n)\s*(?:[#>*-]+\s*)?(?:unknown|pending|unverified|tbd|todo|placeholder|template|not yet (?:verified|approved)|requires verification)\b|\[(?:insert|replace|todo|tbd)[^\]]*\]|\{\{[^}]+\}\}");

        public static bool RulesVerified(RulesOfEngagementRevision? rules)
        {
            // IsUnresolved(rules.CreatedBy) runs before the Regex.IsMatch on CreatedBy, so a null
            // author returns false here instead of reaching Regex.IsMatch with null, which throws.
            // The author pattern is case-insensitive, so a name such as "MockUser" is rejected.
            if (rules is null || IsUnresolved(rules.Content) || rules.Revision < 1 || rules.CreatedAt == default ||
                IsUnresolved(rules.CreatedBy) || rules.Disposition != KnowledgeDisposition.Promoted ||
                Regex.IsMatch(rules.CreatedBy, @"(?i)template|placeholder|pending|mock")) return false;
            // A syntactically materialized template is not verified. Require versioned provenance and
            // an integrity digest.
            return string.Equals(rules.ContentSha256, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rules.Content))), StringComparison.OrdinalIgnoreCase);
        }

        public static void RequireVerified(RulesOfEngagementRevision? rules, KnowledgeInterview? interview)
        {
            // Rules are checked before the interview, so when both are bad the rules message is
            // the one thrown.
            if (!RulesVerified(rules)) throw new InvalidOperationException("Mandatory operating rules are unresolved or unverified. Engineering is blocked.");
            RequireKnowledge(interview);
        }

        public static void RequireKnowledge(KnowledgeInterview? interview)
        {
            if (interview is null || interview.CompletedAt == default || IsUnresolved(interview.CompletedBy))
                throw new InvalidOperationException("Mandatory institutional knowledge has no verified promotion provenance. Engineering is blocked.");
            var answers = interview.Answers;
            // Question ids are compared ordinally, so two "work.blockers" answers give a distinct
            // count of 1 against 2 answers and throw. Any answer that is protected or whose id is
            // in RequiredIds must be Promoted and resolved.
            if (answers.Select(a => a.QuestionId).Distinct(StringComparer.Ordinal).Count() != answers.Count ||
                RequiredGroups.Any(group => !answers.Any(a => group.Contains(a.QuestionId))) ||
                answers.Where(a => a.IsProtected || RequiredIds.Contains(a.QuestionId))
                    .Any(a => a.Disposition != KnowledgeDisposition.Promoted || IsUnresolved(a.Answer)))
                throw new InvalidOperationException("Mandatory protected knowledge is unresolved or unverified. Engineering is blocked.");
        }
    }
