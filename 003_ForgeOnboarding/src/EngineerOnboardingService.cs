/*
 * Checks an engineer onboarding request and, when it passes, stores the organization, engineer,
 * rules of engagement, knowledge interview and workspace discovery, then exports a package.
 * ValidateAsync gathers every problem into one result instead of stopping at the first.
 * OnboardAsync first marks answers as protected, then validates, then rejects a name clash with
 * another engineer, and only after that writes anything. Rules of engagement and interview get a
 * new version only when their content differs from the current one. ImportAsync reads a package
 * and sends it through the same OnboardAsync path, so imported requests face identical checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Onboarding.Abstractions;

namespace Forge.Onboarding;

public sealed partial class EngineerOnboardingService : IEngineerOnboardingService
{
    private readonly IOrganizationRegistry organizationRegistry;
    private readonly IEngineerRegistry engineerRegistry;
    private readonly IRulesOfEngagementStore rulesOfEngagementStore;
    private readonly IKnowledgeInterviewStore interviewStore;
    private readonly IWorkspaceDiscoveryStore discoveryStore;
    /// <summary>
    /// Used only when the request carries no discovery of its own.
    /// </summary>
    private readonly IWorkspaceDiscoveryProvider discoveryProvider;
    private readonly IEngineerPackageService packageService;

    public EngineerOnboardingService(
        IOrganizationRegistry organizationRegistry, IEngineerRegistry engineerRegistry,
        IRulesOfEngagementStore rulesOfEngagementStore, IKnowledgeInterviewStore interviewStore,
        IWorkspaceDiscoveryStore discoveryStore, IWorkspaceDiscoveryProvider discoveryProvider,
        IEngineerPackageService packageService)
    {
        this.organizationRegistry = organizationRegistry;
        this.engineerRegistry = engineerRegistry;
        this.rulesOfEngagementStore = rulesOfEngagementStore;
        this.interviewStore = interviewStore;
        this.discoveryStore = discoveryStore;
        this.discoveryProvider = discoveryProvider;
        this.packageService = packageService;
    }

    /// <summary>
    /// Every check runs on every call and each failure is added to the list, so the caller sees all
    /// problems at once; the task is already completed when returned.
    /// </summary>
    public Task<OnboardingValidationResult> ValidateAsync(
        EngineerOnboardingRequest request, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before any check runs.
        cancellationToken.ThrowIfCancellationRequested();
        var issues = new List<OnboardingValidationIssue>();
        Required(request.Organization.Name, "organization.name", issues);
        Required(request.Engineer.Name, "engineer.name", issues);
        Required(request.Engineer.DisplayName, "engineer.displayName", issues);
        Required(request.Engineer.Department, "engineer.department", issues);
        Required(request.Engineer.Role, "engineer.role", issues);
        Required(request.Engineer.ProductOwnership, "engineer.productOwnership", issues);
        Required(request.Engineer.PrimaryRepository, "engineer.primaryRepository", issues);
        Required(request.Engineer.NodeAssignment.NodeName, "node.name", issues);
        Required(request.Engineer.NodeAssignment.Hostname, "node.hostname", issues);
        Required(request.Engineer.NodeAssignment.WorkingDirectory, "node.workingDirectory", issues);
        Required(request.Engineer.NodeAssignment.RepositoryRoot, "node.repositoryRoot", issues);
        if (request.Organization.Id != request.Engineer.OrganizationId)
            issues.Add(new("engineer.organizationId", "Engineer and organization identifiers do not match."));

        // Lower-casing lets "Markdown", "TEXT" or "Json" pass. Only the JSON format is parsed for
        // syntax, and the parsed document is disposed at once because only success or failure
        // matters.
        var roeFormat = request.RulesOfEngagement.Format.ToLowerInvariant();
        if (roeFormat is not ("markdown" or "text" or "json"))
            issues.Add(new("rulesOfEngagement.format", "ROE format must be Markdown, text, or JSON."));
        else if (roeFormat == "json")
            try { JsonDocument.Parse(request.RulesOfEngagement.Content).Dispose(); }
            catch (JsonException) { issues.Add(new("rulesOfEngagement.content", "ROE JSON is not valid.")); }
        // The content is scanned for secrets whatever its format.
        if (SecretPattern().IsMatch(request.RulesOfEngagement.Content))
            issues.Add(new("rulesOfEngagement.content", "ROE appears to contain secret material."));

        // Serializing the whole request scans every string field, interview answers included, so a
        // secret in the ROE content also raises this second issue.
        var serializedProfile = JsonSerializer.Serialize(request);
        if (SecretPattern().IsMatch(serializedProfile))
            issues.Add(new("onboarding", "The onboarding profile appears to contain secret material. Store only secret references."));
        // A blank reference is allowed. A non-blank one must start with lower-case "secret:",
        // compared ordinally, so "Secret:ssh/key" is rejected.
        var sshSecretReference = request.Engineer.NodeAssignment.SshSecretReference;
        if (!string.IsNullOrWhiteSpace(sshSecretReference) &&
            !sshSecretReference.StartsWith("secret:", StringComparison.Ordinal))
            issues.Add(new("node.sshSecretReference", "SSH credentials must be represented by a secret: reference."));

        // The set drops repeated ids, so duplicates show as a smaller count: answers with ids a,
        // a, b give a set of 2 against 3 answers.
        var ids = request.InterviewAnswers.Select(answer => answer.QuestionId).ToHashSet(StringComparer.Ordinal);
        if (ids.Count != request.InterviewAnswers.Count)
            issues.Add(new("interview", "Knowledge ids must be unique."));
        // One issue is added for each standard question whose id has no answer.
        foreach (var question in InstitutionalKnowledgeQuestions.All)
            if (!ids.Contains(question.Id))
                issues.Add(new($"interview.{question.Id}", "The institutional knowledge interview is incomplete."));
        if (request.InterviewAnswers.Any(answer => string.IsNullOrWhiteSpace(answer.Answer)))
            issues.Add(new("interview", "Every interview question requires an explicit answer; use an honest pending-verification statement when knowledge is unavailable."));

        // Answers whose ids are outside the standard set count as product-specific critical
        // memory, and each one is checked on its own.
        var standardIds = InstitutionalKnowledgeQuestions.All.Select(question => question.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var answer in request.InterviewAnswers.Where(answer => !standardIds.Contains(answer.QuestionId)))
        {
            if (!answer.IsProtected)
                issues.Add(new($"interview.{answer.QuestionId}", "Product-specific knowledge must be explicitly protected critical memory."));
            // The id must be lower-case segments joined by single '.', '_' or '-':
            // "billing.retry-policy" passes, while "Billing" and "a..b" fail. Its length must also
            // be at most 120.
            if (!Regex.IsMatch(answer.QuestionId, "^[a-z][a-z0-9]*(?:[._-][a-z0-9]+)*$", RegexOptions.CultureInvariant) ||
                answer.QuestionId.Length > 120)
                issues.Add(new($"interview.{answer.QuestionId}", "Critical memory requires a stable machine-safe id of 120 characters or fewer."));
        }
        // The limit counts UTF-16 characters in a single answer.
        if (request.InterviewAnswers.Any(answer => answer.Answer.Length > 50_000))
            issues.Add(new("interview", "A single knowledge answer may not exceed 50,000 characters."));
        return Task.FromResult(new OnboardingValidationResult(issues));
    }

    public async Task<EngineerOnboardingResult> OnboardAsync(
        EngineerOnboardingRequest request, string packageDirectory, CancellationToken cancellationToken = default)
    {
        // Protection can only be switched on here, never off. It runs before validation so the
        // critical-memory check sees the upgraded flags, and this copy is the request that is
        // stored and exported.
        request = request with { InterviewAnswers = request.InterviewAnswers.Select(answer => answer with { IsProtected = answer.IsProtected || InstitutionalKnowledgeQuestions.IsProtected(answer.QuestionId) }).ToArray() };
        var validation = await ValidateAsync(request, cancellationToken).ConfigureAwait(false);
        // All issues are joined one per line as "field: message".
        if (!validation.IsValid)
            throw new InvalidDataException(string.Join(Environment.NewLine, validation.Issues.Select(issue => $"{issue.Field}: {issue.Message}")));
        // Another engineer in the same organization with the same Name or DisplayName, ignoring
        // case, blocks onboarding. A record with the same EngineerId is skipped, so re-onboarding
        // an engineer updates it.
        var existing = (await engineerRegistry.GetEngineersAsync(request.Organization.Id, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(engineer => engineer.EngineerId != request.Engineer.EngineerId &&
                (string.Equals(engineer.Name, request.Engineer.Name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(engineer.DisplayName, request.Engineer.DisplayName, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
            throw new InvalidDataException($"{existing.DisplayName} already exists in this Anvil. Select that permanent Product Engineer and use truth re-import so identity, missions, history, and knowledge versions remain continuous.");
        // Writes begin only after every check above has passed; the organization is upserted
        // before its engineer.
        await organizationRegistry.UpsertOrganizationAsync(request.Organization, cancellationToken).ConfigureAwait(false);
        await engineerRegistry.UpsertEngineerAsync(request.Engineer, cancellationToken).ConfigureAwait(false);
        // SHA-256 of the UTF-8 content as 64 lower-case hex characters. A match with the current
        // version reuses it, so a change of format alone with identical content appends nothing.
        var roeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.RulesOfEngagement.Content))).ToLowerInvariant();
        var existingRoe = await rulesOfEngagementStore.GetCurrentAsync(request.Engineer.EngineerId, cancellationToken).ConfigureAwait(false);
        var roe = existingRoe?.ContentSha256 == roeHash ? existingRoe : await rulesOfEngagementStore.AppendAsync(request.Engineer.EngineerId, request.RulesOfEngagement.Format, request.RulesOfEngagement.Content, request.RequestedBy, cancellationToken).ConfigureAwait(false);
        var existingInterview = await interviewStore.GetCurrentAsync(request.Engineer.EngineerId, cancellationToken).ConfigureAwait(false);
        // SequenceEqual compares answers element by element and in order, so reordered answers
        // count as a change. The new version is the current one plus 1, or 1 when none exists.
        var interview = existingInterview is not null && existingInterview.Answers.SequenceEqual(request.InterviewAnswers)
            ? existingInterview
            : new KnowledgeInterview(Guid.NewGuid(), request.Engineer.EngineerId, (existingInterview?.Version ?? 0) + 1, request.InterviewAnswers, DateTimeOffset.UtcNow, request.RequestedBy);
        // Reference equality tells a reused interview from a newly built one, so unchanged answers
        // add no version.
        if (!ReferenceEquals(interview, existingInterview)) await interviewStore.AppendAsync(interview, cancellationToken).ConfigureAwait(false);
        // A supplied discovery is used as-is. Either way it is saved.
        var discovery = request.Discovery ?? await discoveryProvider.DiscoverAsync(request.Engineer, cancellationToken).ConfigureAwait(false);
        await discoveryStore.SaveAsync(discovery, cancellationToken).ConfigureAwait(false);
        // The export receives the request with its upgraded protection flags, and the returned
        // path goes into the result.
        var path = await packageService.ExportAsync(request, roe, interview, discovery, packageDirectory, cancellationToken).ConfigureAwait(false);
        return new EngineerOnboardingResult(request.Engineer, roe, interview, discovery, path, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The package is read into a request and fully onboarded again, so it is re-validated and
    /// re-exported into packageDirectory.
    /// </summary>
    public async Task<EngineerOnboardingResult> ImportAsync(
        string packagePath, string packageDirectory, CancellationToken cancellationToken = default)
    {
        var request = await packageService.ReadAsync(packagePath, packageDirectory, cancellationToken).ConfigureAwait(false);
        return await OnboardAsync(request, packageDirectory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whitespace-only values count as missing.
    /// </summary>
    private static void Required(string value, string field, ICollection<OnboardingValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
            issues.Add(new(field, "A value is required."));
    }

    /// <summary>
    /// A case-insensitive, source-generated pattern. It matches private-key PEM headers,
    /// credential-like assignments such as "password=hunter2" unless the value starts with unknown,
    /// none, null or secret:, fixed-prefix key-shaped tokens, and paths ending in key or
    /// certificate file names.
    /// </summary>
    [GeneratedRegex("BEGIN (?:RSA |EC |OPENSSH )?PRIVATE KEY|(?:password|token|api[_-]?key|client[_-]?secret|database[_-]?url|connection[_-]?string|ssh[_-]?private[_-]?key)\\s*[:=]\\s*(?!unknown|none|null|secret:)[^\\s,;}]+|\\b(?:sk-[A-Za-z0-9_-]{20,}|AKIA[A-Z0-9]{16})\\b|(?:[A-Za-z]:\\\\|/)[^\\s\"']*(?:id_rsa|id_ed25519|\\.(?:pem|pfx))\\b", RegexOptions.IgnoreCase)]
    private static partial Regex SecretPattern();
}
