/*
 * Builds the text package an engineer's assistant works from. It covers one engineer and, when
 * there is one, that engineer's active mission. BuildAsync loads the profile and mission, enforces
 * identity, mission, knowledge, session and module preconditions by throwing
 * InvalidOperationException, and then gathers the text sections. Those sections come from verified
 * facts, ranked interview answers, roadmap items, module contracts and persisted session state,
 * and the static helpers each return one block or an empty string for the environment text. The
 * finished package goes through FitToBudget, which removes only history and older conversation
 * lines and throws rather than cut mandatory sections.
 */
using Forge.AI.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using System.Text.Json;
using System.Threading;

namespace Forge.Operations;

/// <summary>
/// Nine stores are required and three are optional. A missing roadmap store or workbook store
/// silently drops the roadmap section, while a missing module store blocks any mission that lists
/// affected modules.
/// </summary>
public sealed class WorkingMemoryBuilder : IWorkingMemoryBuilder
{
    private readonly IEngineerRegistry _engineerRegistry;
    private readonly IRulesOfEngagementStore _rulesOfEngagementStore;
    private readonly IKnowledgeInterviewStore _knowledgeInterviewStore;
    private readonly IWorkspaceDiscoveryStore _workspaceDiscoveryStore;
    private readonly IMissionStore _missionStore;
    private readonly IOperationalMemoryStore _memoryStore;
    private readonly IOperationalIntelligenceStore _intelligenceStore;
    private readonly IEngineeringJournal _journal;
    private readonly IEngineerTimelineStore _timelineStore;
    /// <summary>
    /// The builder reads these nullable stores only inside the roadmap and module helpers, which
    /// treat null as "section unavailable".
    /// </summary>
    private readonly IPlatformOperationsStore? _platformOperations;
    private readonly IProjectWorkbookStore? _projectWorkbook;
    private readonly IModuleStore? _moduleStore;

    /// <summary>
    /// References are stored as given. Four of them are null-checked by BuildAsync on every call,
    /// so a builder built without them fails only when it builds.
    /// </summary>
    public WorkingMemoryBuilder(IEngineerRegistry engineerRegistry, IRulesOfEngagementStore rulesOfEngagementStore, IKnowledgeInterviewStore knowledgeInterviewStore, IWorkspaceDiscoveryStore workspaceDiscoveryStore, IMissionStore missionStore, IOperationalMemoryStore memoryStore, IOperationalIntelligenceStore intelligenceStore, IEngineeringJournal journal, IEngineerTimelineStore timelineStore, IPlatformOperationsStore? platformOperations = null, IProjectWorkbookStore? projectWorkbook = null, IModuleStore? moduleStore = null)
    {
        _engineerRegistry = engineerRegistry;
        _rulesOfEngagementStore = rulesOfEngagementStore;
        _knowledgeInterviewStore = knowledgeInterviewStore;
        _workspaceDiscoveryStore = workspaceDiscoveryStore;
        _missionStore = missionStore;
        _memoryStore = memoryStore;
        _intelligenceStore = intelligenceStore;
        _journal = journal;
        _timelineStore = timelineStore;
        _platformOperations = platformOperations;
        _projectWorkbook = projectWorkbook;
        _moduleStore = moduleStore;
    }

    /// <summary>
    /// Every precondition check runs before the package exists, so a failure throws and never
    /// returns partial memory; on success the result is always the package returned by FitToBudget.
    /// </summary>
    public async Task<WorkingMemoryPackage> BuildAsync(Guid engineerId, Guid? missionId, IReadOnlyList<string> currentConversation, WorkingMemoryBudget? budget = null, CancellationToken cancellationToken = default)
    {
        // The messages name the constructor parameter rather than the field, so the exception
        // points at how the builder was created.
        ArgumentNullException.ThrowIfNull(_journal, "journal");
        ArgumentNullException.ThrowIfNull(_timelineStore, "timelineStore");
        ArgumentNullException.ThrowIfNull(_memoryStore, "memoryStore");
        ArgumentNullException.ThrowIfNull(_workspaceDiscoveryStore, "workspaceDiscoveryStore");
        // Only MaximumTokens is read in this file. Values under 128 are rejected here, and values
        // above 4000 are later lowered to 4000 by FitToBudget.
        budget ??= new WorkingMemoryBudget(6000, 12, 8, 12, 6);
        if (budget.MaximumTokens < 128)
        {
            throw new ArgumentOutOfRangeException(nameof(budget), "Working Memory requires a minimum budget of 128 estimated tokens.");
        }

        // Display name and product ownership both feed the identity line, so either being blank
        // stops the build.
        var engineer = await _engineerRegistry.GetEngineerAsync(engineerId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Engineer {engineerId} is not registered.");
        if (string.IsNullOrWhiteSpace(engineer.DisplayName) || string.IsNullOrWhiteSpace(engineer.ProductOwnership))
        {
            throw new InvalidOperationException("Incomplete Working Memory: identity and ownership are mandatory. Engineering is blocked.");
        }

        EngineerMission? mission;
        // With no explicit id, the newest active assignment by UpdatedAt wins, and MissionId
        // breaks ties so the same input always picks the same mission; finding none is allowed and
        // yields the "No active mission" assignment text.
        if (missionId is null)
        {
            var missions = await _missionStore.GetMissionsAsync(engineerId, cancellationToken: cancellationToken).ConfigureAwait(false);
            mission = missions.OrderByDescending(item => item.UpdatedAt).ThenBy(item => item.MissionId).FirstOrDefault(MissionAuthority.IsActiveAssignment);
        }
        else
        {
            mission = await _missionStore.GetMissionAsync(missionId.Value, cancellationToken).ConfigureAwait(false);
        }

        // An explicit id that resolves to nothing is fatal, unlike the implicit lookup. The active
        // check on the next line matters mainly for explicit ids, because implicit ones were
        // already filtered by the same test.
        if (missionId.HasValue && mission is null) throw new InvalidOperationException("The assigned mission is unavailable. Engineering is blocked.");
        if (mission is not null && !MissionAuthority.IsActiveAssignment(mission)) throw new InvalidOperationException("Ownership charters and inactive missions are not current assignments.");

        // Stops a mission id belonging to another engineer from being loaded into this engineer's
        // memory.
        if (mission is not null && mission.EngineerId != engineerId)
        {
            throw new InvalidOperationException("Working Memory cannot cross an engineer boundary.");
        }

        var rulesRevision = await _rulesOfEngagementStore.GetCurrentAsync(engineerId, cancellationToken).ConfigureAwait(false);
        var interview = await _knowledgeInterviewStore.GetCurrentAsync(engineerId, cancellationToken).ConfigureAwait(false);
        var verifiedFacts = await _intelligenceStore.GetWorkingFactsAsync(engineerId, cancellationToken).ConfigureAwait(false);
        // Runs on the loaded interview before any text is assembled, so its outcome gates
        // everything below.
        MandatoryKnowledgePolicy.RequireKnowledge(interview);
        // Reviews are read only when the intelligence store also implements
        // ILegacyAuthorityReviewStore; otherwise the list is empty and no mission can count as
        // revoked.
        var legacyReviews = _intelligenceStore is ILegacyAuthorityReviewStore authorityReviewStore
            ? await authorityReviewStore.GetAuthorityReviewsAsync(engineerId, cancellationToken)
            : [];
        // Only the most recent review for the resolved mission counts. For example, a later review
        // with any other decision overrides an earlier "revoke-assignment".
        var latestLegacyReview = mission is null ? null : legacyReviews.Where(r => r.MissionId == mission.MissionId).OrderByDescending(r => r.ReviewedAt).FirstOrDefault();
        var missionRevoked = latestLegacyReview?.Decision == "revoke-assignment";
        // Failing any of the three conditions does not throw. It switches the AUTHORITY line to
        // read-only recovery and sets the package status to "authority-review-required".
        var authorityVerified = MandatoryKnowledgePolicy.RulesVerified(rulesRevision) && engineer.OperationalState == EngineerOperationalState.Ready && !missionRevoked;
        // A blocked mission must carry its reason, because that reason becomes the blockedWork
        // entry below.
        if (mission?.State == MissionState.Blocked && string.IsNullOrWhiteSpace(mission.CurrentStateReason))
        {
            throw new InvalidOperationException("Incomplete Working Memory: recover the legacy mission blocker from its linked transition before engineering.");
        }
        // Restriction facts survive only while still applicable, and facts with the promotion
        // classification or pending review are dropped. Each line cites fact id, source event and
        // verification time in round-trip ("O") format.
        var jobHistory = verifiedFacts
            .Where(fact => fact.Type != EngineeringFactType.LegacyAuthorityRestriction || RestrictionApplicabilityPolicy.IsCurrent(fact))
            .Where(fact => fact.MemoryClassification != "legacy-explicit-forge-connect-promotion" && !LegacyAuthorityPolicy.NeedsReview(fact))
            .Select(fact => $"{fact.Type}: {fact.Title} — {fact.Evidence} [fact:{fact.FactId}; source:{fact.SourceEventId}; verified:{fact.VerifiedAt:O}]")
            .ToArray();
        // Built from the unfiltered fact list, so a resolution that also passes the filters above
        // appears both here and in jobHistory.
        var verifiedResolutions = verifiedFacts.Where(fact => fact.Type == EngineeringFactType.Resolution).Select(fact => $"{fact.Title} — {fact.Evidence} [fact:{fact.FactId}; source:{fact.SourceEventId}; verified:{fact.VerifiedAt:O}]").ToArray();
        // These three lists are handed to the package empty.
        IReadOnlyList<string> openDecisions = System.Array.Empty<string>();
        IReadOnlyList<string> recentWorkspaceObservations = System.Array.Empty<string>();
        IReadOnlyList<string> recentEngineeringHistory = System.Array.Empty<string>();
        IReadOnlyList<string> blockedWork = mission?.State == MissionState.Blocked ? [mission.CurrentStateReason ?? "Unresolved legacy blocker: retrieve the linked mission transition before engineering."] : System.Array.Empty<string>();
        // Blank entries are removed and exact duplicates collapse with the default case-sensitive
        // comparison, so a working directory equal to the primary repository yields one entry.
        var repositories = new[] { engineer.NodeAssignment.WorkingDirectory, engineer.PrimaryRepository }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray();
        const string branch = "No current branch observed; inspect through the existing authorized connection.";
        var identity = $"{engineer.DisplayName}, {engineer.Role}. Permanent owner of {engineer.ProductOwnership}. Capabilities: {string.Join(", ", engineer.Capabilities)}.";
        var assignment = mission is null
            ? "No active mission. Ask the Engineering Director for a mission before beginning work."
            : $"{mission.Title} [{mission.Priority}, {mission.State}] — {mission.Description}";
        // Returns empty when there is no interview or no current answers, in which case the
        // environment starts with the historical notice alone.
        var institutionalContext = BuildInstitutionalContext(interview, currentConversation, mission);
        const string historicalMemoryNotice = "Historical journal, execution output, artifacts and telemetry remain in Anvil and must be retrieved explicitly when needed. Dated facts are not fresh runtime observations.";
        // Sections are appended in a fixed order: institutional knowledge, the historical notice,
        // execution rules, the declared workspace and authority. The authority line counts facts
        // still needing review.
        var environment = string.IsNullOrWhiteSpace(institutionalContext) ? historicalMemoryNotice : institutionalContext + System.Environment.NewLine + System.Environment.NewLine + historicalMemoryNotice;
        environment += System.Environment.NewLine + "EXECUTION: Use the user's existing authorized connection instructions and native tools. No Forge executor approval or workspace-discovery receipt is required. Retain SSH authentication and host-key validation. Declared paths are not fresh observations; inspect the actual target before changes and never invent missing connection details.";
        environment += System.Environment.NewLine + $"DECLARED WORKSPACE (not a runtime observation): {engineer.NodeAssignment.WorkingDirectory}; repository: {engineer.PrimaryRepository}.";
        environment += System.Environment.NewLine + $"AUTHORITY: {(authorityVerified ? "verified for current assignment" : "read-only recovery; no engineering execution permitted")}. Legacy applicability review pending: {verifiedFacts.Count(LegacyAuthorityPolicy.NeedsReview)}. Retrieve original intelligence evidence on demand; no record has been reclassified or approved by startup.";
        // The session store is reached through the intelligence store's extra interface. Without
        // it the build fails even though most text is already assembled, because nothing is
        // returned on throw.
        if (_intelligenceStore is not IWorkingSessionStore sessionStore)
        {
            throw new InvalidOperationException("Incomplete Working Memory: current operational state cannot be retrieved. Engineering is blocked.");
        }
        // A missing session is not an error; it produces an explicit "no working session" line.
        var session = await sessionStore.GetSessionAsync(engineerId, cancellationToken).ConfigureAwait(false);
        environment += System.Environment.NewLine + "CURRENT OPERATIONAL STATE: " + (session is null ? "No working session recorded; do not infer activity from historical logs." : $"{session.State}; updated {session.UpdatedAt:O}. This is persisted state, not a fresh health observation.");
        // Roadmap and module sections are added after a blank line only when non-empty. The module
        // helper can throw, which also blocks the build.
        var roadmapContext = await BuildRoadmapContextAsync(engineer, mission, _platformOperations, _projectWorkbook, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(roadmapContext)) environment += System.Environment.NewLine + System.Environment.NewLine + roadmapContext;
        var moduleContext = await BuildModuleContextAsync(engineer, mission, _moduleStore, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(moduleContext)) environment += System.Environment.NewLine + System.Environment.NewLine + moduleContext;
        var rules = rulesRevision?.Content ?? "No Rules of Engagement revision is available.";

        // EstimatedTokens starts at 0 and is set by FitToBudget, and only the last six
        // conversation lines are kept. Status checks authority first, so a verified engineer with
        // no mission gets "none-assigned", while an unverified one gets
        // "authority-review-required" with or without a mission.
        var package = new WorkingMemoryPackage(
            Guid.NewGuid(),
            identity,
            rules,
            assignment,
            mission?.Criteria ?? [],
            currentConversation.TakeLast(6).ToArray(),
            repositories,
            branch,
            blockedWork,
            environment,
            jobHistory,
            recentWorkspaceObservations,
            openDecisions,
            verifiedResolutions,
            recentEngineeringHistory,
            0,
            budget.MaximumTokens,
            DateTimeOffset.UtcNow,
            !authorityVerified ? "authority-review-required" : mission is null ? "none-assigned" : "active");

        return FitToBudget(package, budget.MaximumTokens);
    }

    /// <summary>
    /// Holds the target restrictions declared on the last conversation line that begins with the
    /// lock prefix. It accepts or filters text whose service names, task ids, URL ports or paths
    /// disagree with them. Services, tasks and repositories compare case-insensitively, and ports
    /// compare ordinally.
    /// </summary>
    private sealed record TargetProvenanceLock(IReadOnlySet<string> Services, IReadOnlySet<string> Tasks, IReadOnlySet<string> Ports, IReadOnlySet<string> Repositories)
    {
        private const string Prefix = "FORGE KERNEL TARGET LOCK:";
        private static readonly TargetProvenanceLock Empty = new(new HashSet<string>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Example line "FORGE KERNEL TARGET LOCK: services=web2.service; ports=8080;
        /// repositories=/srv/a|/srv/b" yields services {web2.service}, ports {8080}, repositories
        /// {/srv/a, /srv/b} and no tasks. Segments without "=" are ignored, and a key repeated on
        /// the line makes ToDictionary throw.
        /// </summary>
        public static TargetProvenanceLock Parse(IReadOnlyList<string> conversation)
        {
            var line = conversation.LastOrDefault(value => value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));
            if (line is null) return Empty;
            var fields = line[Prefix.Length..]
                .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Split('=', 2, StringSplitOptions.TrimEntries))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
            return new(
                Values(fields, "services", ','),
                Values(fields, "tasks", ','),
                Values(fields, "ports", ','),
                Values(fields, "repositories", '|'));
        }

        /// <summary>
        /// An empty lock accepts everything. Services and tasks are rejected only when an unlisted
        /// name shares a family with a listed one. For example, lock web2.service rejects text
        /// naming web3.service (both web#.service) but accepts db.service. Any unlisted port
        /// rejects, and any path that overlaps no listed repository rejects.
        /// </summary>
        public bool Accepts(string value)
        {
            if (Services.Count == 0 && Tasks.Count == 0 && Ports.Count == 0 && Repositories.Count == 0) return true;
            var services = Matches(value, @"(?i)\b[a-z0-9][a-z0-9_.@-]*\.service\b");
            if (Conflicts(Services, services)) return false;
            var tasks = Matches(value, @"(?i)\b[a-z0-9][a-z0-9._-]*-\d{3,}\b");
            if (Conflicts(Tasks, tasks)) return false;
            var ports = System.Text.RegularExpressions.Regex.Matches(value, @"(?i)https?://[^\s/:]+:(\d{2,5})")
                .Select(match => match.Groups[1].Value)
                .ToHashSet(StringComparer.Ordinal);
            if (Ports.Count > 0 && ports.Any(candidate => !Ports.Contains(candidate))) return false;
            var paths = Matches(value, @"(?<!\w)(?:[A-Za-z]:\\[^\r\n,;]+|/(?:[^\s,;]+/)+[^\s,;]+)");
            if (Repositories.Count > 0 && paths.Any(candidate => !Repositories.Any(repository => PathsOverlap(candidate, repository)))) return false;
            return true;
        }

        /// <summary>
        /// Whole text is kept when it passes; otherwise lines are tested one by one, and a fixed
        /// notice replaces the text when no line passes.
        /// </summary>
        public string FilterText(string value)
        {
            if (Accepts(value)) return value;
            var compatible = value.Split(["\r\n", "\n"], StringSplitOptions.None).Where(Accepts).ToArray();
            return compatible.Length == 0 ? "No target-compatible Project Memory evidence is available." : string.Join(System.Environment.NewLine, compatible);
        }

        /// <summary>
        /// A missing key gives an empty set, which disables that check in Accepts.
        /// </summary>
        private static HashSet<string> Values(IReadOnlyDictionary<string, string> fields, string key, char separator) =>
            fields.TryGetValue(key, out var value)
                ? value.Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trailing ".", ")" and "]" are trimmed so "web2.service)." still matches "web2.service".
        /// </summary>
        private static HashSet<string> Matches(string value, string pattern) =>
            System.Text.RegularExpressions.Regex.Matches(value, pattern).Select(match => match.Value.Trim().TrimEnd('.', ')', ']')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// No expected values or no mentions means no conflict, so text mentioning nothing of a
        /// kind always passes that kind.
        /// </summary>
        private static bool Conflicts(IReadOnlySet<string> expected, IReadOnlySet<string> candidates)
        {
            if (expected.Count == 0 || candidates.Count == 0) return false;
            var families = expected.Select(Family).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return candidates.Any(candidate => !expected.Contains(candidate) && families.Contains(Family(candidate)));
        }
        /// <summary>
        /// Replaces the final number before an optional ".service" suffix with "#". For example,
        /// "deploy-123" and "deploy-456" both become "deploy-#".
        /// </summary>
        private static string Family(string value) => System.Text.RegularExpressions.Regex.Replace(value, @"\d+(?=(?:\.service)?$)", "#", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Either path being a case-insensitive prefix of the other counts as overlap after
        /// trailing separators are trimmed, so "/srv/app/src" overlaps "/srv/app/".
        /// </summary>
        private static bool PathsOverlap(string left, string right) => left.StartsWith(right.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase) || right.StartsWith(left.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ranks current interview answers against tokens from the last six conversation lines plus the
    /// mission title, description and project. An anchor or required question scores 1000,
    /// protected adds 100, and each shared token adds 25. For example, a protected answer sharing
    /// two tokens scores 150. Anchors, required and protected answers are always kept, and others
    /// only if they fall within the first 16 sorted positions; ties keep their original answer
    /// order.
    /// </summary>
    private static string BuildInstitutionalContext(KnowledgeInterview? interview, IReadOnlyList<string> currentConversation, EngineerMission? mission)
    {
        if (interview is null) return string.Empty;
        var queryTerms = RegexTokens(string.Join(' ', currentConversation.TakeLast(6)) + " " + (mission is null ? string.Empty : $"{mission.Title} {mission.Description} {mission.Project}"));
        string[] operationalAnchors = ["repositories.inventory", "runtime.authority", "runtime.authoritativeboundary", "environments.inventory", "validation.contract"];
        var lines = interview.Answers
            .Where(answer => answer.Disposition == KnowledgeDisposition.Current)
            .Select((answer, index) => new { Answer = answer, Index = index, Score = (operationalAnchors.Contains(answer.QuestionId, StringComparer.OrdinalIgnoreCase) || MandatoryKnowledgePolicy.RequiredIds.Contains(answer.QuestionId) ? 1000 : 0) + (answer.IsProtected ? 100 : 0) + RegexTokens($"{answer.QuestionId} {answer.Section} {answer.Question} {answer.Answer}").Count(queryTerms.Contains) * 25 })
            .OrderByDescending(item => item.Score).ThenBy(item => item.Index)
            .Where((item, index) => item.Answer.IsProtected || MandatoryKnowledgePolicy.RequiredIds.Contains(item.Answer.QuestionId) || operationalAnchors.Contains(item.Answer.QuestionId, StringComparer.OrdinalIgnoreCase) || index < 16)
            .Select(item => $"[{item.Answer.QuestionId}] {item.Answer.Question} — {item.Answer.Answer}")
            .ToArray();
        return lines.Length == 0 ? string.Empty : "INSTITUTIONAL KNOWLEDGE (promoted and Anvil-owned):" + System.Environment.NewLine + string.Join(System.Environment.NewLine, lines);
    }

    /// <summary>
    /// Lowercases the text and keeps tokens of at least three characters that may include ".", "_",
    /// "/" and "-", minus a few stopwords. For example, "Deploy the API to prod/eu" gives {deploy,
    /// api, prod/eu}. Being a set, repeated words add score only once.
    /// </summary>
    private static HashSet<string> RegexTokens(string value) => System.Text.RegularExpressions.Regex.Matches(value.ToLowerInvariant(), "[a-z0-9][a-z0-9._/-]{2,}")
        .Select(match => match.Value)
        .Where(token => token is not ("the" or "and" or "for" or "with" or "from" or "that" or "this"))
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Picks the project whose name overlaps the mission's project in either direction, then one
    /// overlapping the engineer's ownership, then the only project when exactly one exists. No
    /// match yields no section, and either store being null also skips it.
    /// </summary>
    private static async Task<string> BuildRoadmapContextAsync(EngineerProfile engineer, EngineerMission? mission, IPlatformOperationsStore? platformOperations, IProjectWorkbookStore? projectWorkbook, CancellationToken cancellationToken)
    {
        if (platformOperations is null || projectWorkbook is null) return string.Empty;
        var projects = await platformOperations.GetProjectsAsync(engineer.OrganizationId, cancellationToken).ConfigureAwait(false);
        var project = projects.FirstOrDefault(item => mission is not null && (mission.Project.Contains(item.Name, StringComparison.OrdinalIgnoreCase) || item.Name.Contains(mission.Project, StringComparison.OrdinalIgnoreCase)))
            ?? projects.FirstOrDefault(item => engineer.ProductOwnership.Contains(item.Name, StringComparison.OrdinalIgnoreCase) || item.Name.Contains(engineer.ProductOwnership, StringComparison.OrdinalIgnoreCase))
            ?? (projects.Count == 1 ? projects[0] : null);
        if (project is null) return string.Empty;
        // At most 60 non-archived items, ordered by SortOrder then CreatedAt, so later items
        // beyond that count never appear.
        var items = (await projectWorkbook.GetWorkbookAsync(project.ProjectId, cancellationToken).ConfigureAwait(false))
            .Where(item => item.Status != WorkbookItemStatus.Archived)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.CreatedAt)
            .Take(60)
            .ToArray();
        if (items.Length == 0) return $"PROJECT COMMAND CENTER: {project.Name} has no roadmap records yet.";

        // Only the 60 kept items are indexed, so a parent outside them ends the path at that
        // point.
        var byId = items.ToDictionary(item => item.ItemId);
        var text = new System.Text.StringBuilder().Append("PROJECT COMMAND CENTER: ").AppendLine(project.Name);
        foreach (var item in items)
        {
            // Walks up parents, pushing titles so the root prints first. For example, Billing →
            // Invoices → PDF prints "Billing / Invoices / PDF". The 12-step cap stops a parent
            // cycle from looping forever.
            string Path()
            {
                var values = new Stack<string>();
                var current = item;
                var safety = 0;
                while (safety++ < 12)
                {
                    values.Push(current.Title);
                    if (!current.ParentItemId.HasValue || !byId.TryGetValue(current.ParentItemId.Value, out var parent)) break;
                    current = parent;
                }
                return string.Join(" / ", values);
            }
            // Each line gives type, status, priority and path, then due date, accountable engineer
            // and details only when present.
            text.Append("- ").Append(item.Type).Append(" | ").Append(item.Status).Append(" | ").Append(item.Priority).Append(" | ").Append(Path());
            if (item.TargetDate.HasValue) text.Append(" | due ").Append(item.TargetDate.Value.ToString("yyyy-MM-dd"));
            if (item.AccountableEngineerId.HasValue) text.Append(" | accountable engineer ").Append(item.AccountableEngineerId.Value.ToString("D"));
            if (!string.IsNullOrWhiteSpace(item.Details)) text.Append(" — ").Append(item.Details);
            text.AppendLine();
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Uses the mission's affected modules, or, when there are none, the engineer's active primary
    /// modules in the organisation. Every listed module must exist, belong to the engineer's
    /// organisation and be active, or engineering is blocked.
    /// </summary>
    private static async Task<string> BuildModuleContextAsync(EngineerProfile engineer, EngineerMission? mission, IModuleStore? modules, CancellationToken cancellationToken)
    {
        if (modules is null)
        {
            if (mission?.AffectedModuleIds.Count > 0) throw new InvalidOperationException("Assigned module context is unavailable; engineering is blocked.");
            return string.Empty;
        }
        var moduleIds = mission?.AffectedModuleIds ?? Array.Empty<Guid>();
        if (moduleIds.Count == 0)
            moduleIds = (await modules.GetModulesAsync(engineer.OrganizationId, cancellationToken).ConfigureAwait(false))
            .Where(module => module.PrimaryEngineerId == engineer.EngineerId && module.Status == ModuleLifecycleStatus.Active)
            .Select(module => module.ModuleId).ToArray();
        if (moduleIds.Count == 0) return string.Empty;

        var builder = new System.Text.StringBuilder("AUTHORITATIVE MODULE CONTEXT");
        foreach (var moduleId in moduleIds)
        {
            var module = await modules.GetModuleAsync(moduleId, cancellationToken).ConfigureAwait(false);
            if (module is null || module.OrganizationId != engineer.OrganizationId || module.Status != ModuleLifecycleStatus.Active)
                throw new InvalidOperationException("Assigned module is unavailable or inactive; engineering is blocked.");
            builder.AppendLine().AppendLine($"MODULE: {module.Name} ({module.Route})");
            builder.AppendLine(module.Description);
            if (module.RepositoryPaths.Count > 0) builder.AppendLine("REPOSITORIES: " + string.Join(" | ", module.RepositoryPaths));
            if (module.DevelopmentTargets.Count > 0) builder.AppendLine("DEVELOPMENT: " + string.Join(" | ", module.DevelopmentTargets));
            if (module.ProductionTargets.Count > 0) builder.AppendLine("PRODUCTION: " + string.Join(" | ", module.ProductionTargets));
            if (module.PermissionContracts.Count > 0) builder.AppendLine("PERMISSIONS: " + string.Join(" | ", module.PermissionContracts));
            if (module.ApiContracts.Count > 0) builder.AppendLine("API CONTRACTS: " + string.Join(" | ", module.ApiContracts));
            if (module.ValidationContract.Count > 0) builder.AppendLine("VALIDATION: " + string.Join(" | ", module.ValidationContract));
            if (module.DeploymentContract.Count > 0) builder.AppendLine("DEPLOYMENT: " + string.Join(" | ", module.DeploymentContract));
            if (module.ProtectedRules.Count > 0) builder.AppendLine("PROTECTED RULES: " + string.Join(" | ", module.ProtectedRules));
            // Any protected entry that is unverified or unresolved blocks the build. Verified
            // entries are listed protected first and then newest, keeping all protected ones and
            // other entries only within the first eight positions.
            var entries = await modules.GetModuleKnowledgeAsync(moduleId, cancellationToken).ConfigureAwait(false);
            if (entries.Any(entry => entry.Protected && (!entry.Verified || MandatoryKnowledgePolicy.IsUnresolved(entry.Content))))
                throw new InvalidOperationException("Protected module knowledge is unverified; engineering is blocked.");
            foreach (var entry in entries.Where(entry => entry.Verified)
                         .OrderByDescending(entry => entry.Protected).ThenByDescending(entry => entry.RecordedAt)
                         .Where((entry, index) => entry.Protected || index < 8))
                builder.AppendLine($"[{entry.Kind}] {entry.Title} — {entry.Content}");
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Keeps leading values until the next would exceed the character count, then stops. For
    /// example, a limit of 10 over "abcd", "efghij", "k" keeps the first two (4+6), because adding
    /// "k" reaches 11.
    /// </summary>
    private static IReadOnlyList<string> Limit(IReadOnlyList<string> values, int characters)
    {
        var retained = new List<string>();
        var used = 0;
        foreach (var value in values)
        {
            if (used + value.Length > characters) break;
            retained.Add(value);
            used += value.Length;
        }
        return retained;
    }

    /// <summary>
    /// Walks from the newest value and skips, rather than stops at, one that does not fit, so an
    /// older short value can still enter; reversing restores the original order. For example, a
    /// limit of 5 over "ab", "cdef", "g" keeps "cdef" and "g".
    /// </summary>
    private static IReadOnlyList<string> LimitLatest(IReadOnlyList<string> values, int characters)
    {
        var retained = new List<string>();
        var used = 0;
        for (var index = values.Count - 1; index >= 0; index--)
        {
            var value = values[index];
            if (used + value.Length > characters) continue;
            retained.Add(value);
            used += value.Length;
        }
        retained.Reverse();
        return retained;
    }

    /// <summary>
    /// The ellipsis is added after the cut, so a truncated result is one character longer than the
    /// limit.
    /// </summary>
    private static string Limit(string value, int characters) => value.Length <= characters ? value : value[..characters] + "…";

    /// <summary>
    /// The budget is capped at 4000. Each pass removes one item and re-serializes the package:
    /// first the last engineering-history entry, then the last verified-history entry, then the
    /// oldest conversation line, always keeping one line. All other sections are never shortened.
    /// </summary>
    private static WorkingMemoryPackage FitToBudget(WorkingMemoryPackage package, int maximumTokens)
    {
        maximumTokens = Math.Min(maximumTokens, 4000);
        package = package with { MaximumTokens = maximumTokens };
        while (EstimateTokens(package) > maximumTokens)
        {
            if (package.RecentEngineeringHistory.Count > 0)
            {
                package = package with { RecentEngineeringHistory = package.RecentEngineeringHistory.SkipLast(1).ToArray() };
            }
            else if (package.RecentVerifiedHistory.Count > 0)
            {
                package = package with { RecentVerifiedHistory = package.RecentVerifiedHistory.SkipLast(1).ToArray() };
            }
            else if (package.CurrentConversation.Count > 1)
            {
                package = package with { CurrentConversation = package.CurrentConversation.Skip(1).ToArray() };
            }
            else
            {
                break;
            }
        }

        // If the trimmable lists are exhausted and the estimate still exceeds the budget, the
        // build fails instead of cutting mandatory text.
        var tokens = EstimateTokens(package);
        if (tokens > maximumTokens)
        {
            throw new InvalidOperationException("Incomplete Working Memory: mandatory identity, safety, authority, workspace, decisions or assignment exceeds the budget. Engineering is blocked; no mandatory content was truncated.");
        }

        return package with { EstimatedTokens = tokens };
    }

    /// <summary>
    /// Setting EstimatedTokens to int.MaxValue counts that field at its widest, so the estimate
    /// does not depend on a previous estimate. Tokens are the JSON length divided by four, rounded
    /// up, with a minimum of 1. For example, 10 characters give 3.
    /// </summary>
    private static int EstimateTokens(WorkingMemoryPackage package)
    {
        var json = JsonSerializer.Serialize(package with { EstimatedTokens = int.MaxValue });
        return Math.Max(1, (int)Math.Ceiling(json.Length / 4.0));
    }
}
