/*
 * Produces the text a director pastes into a chatbot, and turns the bot's JSON reply back into an
 * onboarding request for Anvil. Questionnaire serializes a template whose property names match the
 * records Parse reads; it is prefilled with an existing engineer's values or with placeholders and
 * wrapped in either an interview prompt or a self-handoff prompt. Build parses the reply, checks
 * the engineer id against the chosen target, and validates the required fields, the secret
 * reference and the critical-memory ids. It then merges the answers with values kept from the
 * target profile. Every refusal is an InvalidDataException whose message is addressed to the user.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;

namespace Forge.Hammer;

/// <summary>
/// Bot hand-off onboarding from the Anvil administration window: the questionnaire the director
/// pastes into a chatbot, and the onboarding request built from the bot's JSON answer. The same
/// hand-off the TelraZo Administration app uses (forge.bot-onboarding/v1).
/// </summary>
internal static class HammerBotOnboarding
{
    /// <summary>
    /// Written into the template and required verbatim in the reply by Parse, so both must change
    /// together.
    /// </summary>
    private const string Schema = "forge.bot-onboarding/v1";

    /// <summary>
    /// designNewEngineer selects the interview prompt. When engineer is given, it prefills the
    /// template, including its id, which Build later requires back.
    /// </summary>
    public static string Questionnaire(string organizationName, bool designNewEngineer, EngineerProfile? engineer)
    {
        // Property names are written as literal camelCase, and Parse reads them with web defaults
        // that match case-insensitively. With no engineer, engineerId is written as null.
        var template = JsonSerializer.Serialize(new
        {
            schema = Schema,
            engineer = new
            {
                engineerId = engineer?.EngineerId,
                engineerName = engineer?.Name ?? "permanent machine-safe name",
                displayName = engineer?.DisplayName ?? "display name",
                initials = engineer?.Initials ?? "two letters",
                department = engineer?.Department ?? "Engineering",
                role = engineer?.Role ?? "Product Engineer",
                themeColor = engineer?.Preferences.ThemeColor ?? "#00A3E0"
            },
            rulesOfEngagement = new
            {
                format = "markdown",
                content = "Your complete operating rules, approval boundaries, and prohibited actions."
            },
            ownership = new
            {
                product = "permanent product or project ownership",
                primaryRepository = "repository name or absolute path",
                secondaryRepositories = Array.Empty<string>(),
                nodeName = "unassigned",
                hostname = "not-assigned",
                operatingSystem = "Other",
                platform = "Unassigned",
                workingDirectory = "workspace:product-name",
                repositoryRoot = "repositories:product-name",
                preferredShell = "pwsh",
                sshSecretReference = (string?)null
            },
            knowledge = InstitutionalKnowledgeQuestions.All.Select(question => new { id = question.Id, answer = $"Answer: {question.Title}" }),
            criticalMemory = new[]
            {
                new
                {
                    // The sample id follows the pattern that Build enforces for critical-memory
                    // ids.
                    id = "product-specific.stable-id",
                    category = "Operations, Architecture, Business Rules, Security, Data Protection, Release, Customer, or Survival",
                    title = "Concise name of dangerous-to-lose knowledge not fully captured above",
                    answer = "Verified operational knowledge, why it matters, and what must be preserved. Use an empty array only after a deliberate completeness audit finds nothing additional.",
                    protectedMemory = true
                }
            }
        }, new JsonSerializerOptions { WriteIndented = true });

        if (designNewEngineer)
        {
            // In this single-dollar raw string, {organizationName} and {template} are
            // interpolated; the template's own braces arrive inside the inserted text, so they
            // need no escaping.
            return $"""
                You are helping an Engineering Director design a new permanent Product Engineer for {organizationName}.

                Interview the human conversationally, one short question at a time. Do not ask the human to fill out JSON or a long technical form. Clarify ambiguous answers before producing the final package.

                Learn:
                1. The engineer's name, role, department, and permanent product or project ownership.
                2. The business outcome this engineer owns, its stakeholders, and how success is reviewed.
                3. Rules of Engagement: permitted actions, required approvals, escalation rules, prohibited actions, evidence requirements, and customer boundaries.
                4. Known repositories, build/test/deployment commands, working directory, preferred shell, and execution environment. Mark anything not yet known as "Unknown - requires verification".
                5. Runtime authority, environment inventory, location-specific commands, validation contract, protected fixtures, permission boundaries, business-model boundaries, UI rules, data protection, and hidden operational risks.
                6. Current roadmap, open work, blockers, technical debt, conventions, architecture constraints, customer rules, and the minimum survival knowledge a future engineer would need.
                7. The concise permanent operating instructions the new Product Engineer must follow every session. Put those instructions in rulesOfEngagement.content.

                Before producing the handoff, audit the questionnaire from the future Product Engineer's perspective. Identify anything an Engineering Director would not know to ask but whose loss could cause a production incident, security regression, incorrect business behavior, release failure, customer harm, lost demonstration capability, or repeated engineering mistake. Put every such fact in criticalMemory with a stable product-specific id containing lowercase letters, digits, periods, underscores, or hyphens only. Do not use uppercase or camelCase in criticalMemory ids. Do not limit the audit to the examples in the template.

                Never invent company history, project facts, repositories, commands, credentials, or customer requirements. Never request or include passwords, API keys, private keys, tokens, connection strings, or other secret material. Leave sshSecretReference null unless Anvil has already issued an exact secret:name reference.

                When the human confirms the design is complete, return exactly one JSON object with no Markdown fence and no commentary. Preserve every property and every knowledge id in this template. criticalMemory must be present and may be empty only after the completeness audit. Replace the instructional values with the agreed design; use "Unknown - requires verification" where necessary:

                {template}
                """;
        }

        // In this double-dollar raw string only {{...}} is interpolated, so single braces in the
        // prompt text would stay literal.
        return $$"""
        I am about to give you the questionnaire Forge uses to import your engineering essence, Rules of Engagement, work history, operational knowledge, and everything you know about your project into {{organizationName}} through Forge Hammer.

        Before answering it, review the questionnaire and determine whether it captures everything necessary to preserve your complete engineering identity and project truth. We do not want to leave anything behind. Give me your coverage feedback first. Do not produce the final import JSON until I confirm that the questionnaire and your additions are complete.

        After I explicitly tell you to proceed with the import, prepare your own engineering handoff. Answer from established project knowledge only. If something is unknown, write "Unknown - requires verification". Never invent history, decisions, commands, repositories, customer requirements, or operational facts.

        You are the source of truth for the product knowledge already established in your engineering history. Before answering, audit this questionnaire for completeness. Identify every operational, architectural, business, customer, release, validation, security, data-protection, demonstration, or survival fact that an Engineering Director would not know to ask but whose loss could cause harm or repeated mistakes. Put those facts in criticalMemory with stable product-specific ids containing lowercase letters, digits, periods, underscores, or hyphens only. Do not use uppercase or camelCase in criticalMemory ids. Do not omit knowledge merely because Forge did not name it explicitly.

        SECURITY RULE: Never include passwords, API keys, private keys, tokens, connection strings, or other secret material. SSH credentials are not part of this handoff. Leave sshSecretReference null unless Anvil has already issued an exact secret:name reference.

        Return exactly one JSON object with no Markdown fence and no commentary. Preserve every property and every knowledge id in this template. criticalMemory must be present and may be empty only after a deliberate completeness audit. Replace the instructional values with your answers:

        {{template}}
        """;
    }

    /// <summary>
    /// Builds the onboarding request from the bot's answer. With a target engineer the answer must
    /// carry that engineer's id and re-imports its truth into the same identity; without one it
    /// must carry no id and onboards a new engineer. Any missing field refuses the whole answer.
    /// </summary>
    public static EngineerOnboardingRequest Build(string response, Organization organization, string requestedBy, EngineerProfile? target)
    {
        var document = Parse(response);
        // With a target, the ids must be equal. A reply whose engineerId is null also fails, since
        // null never equals a Guid.
        if (target is not null && document.Engineer.EngineerId != target.EngineerId)
            throw new InvalidDataException("The handoff engineerId does not match the selected permanent Product Engineer. Recopy that engineer's questionnaire.");
        if (target is null && document.Engineer.EngineerId.HasValue)
            throw new InvalidDataException("This handoff identifies an existing Product Engineer. Select that engineer and copy its questionnaire before importing.");

        var name = Required(document.Engineer.EngineerName, "engineer.engineerName");
        var displayName = Required(document.Engineer.DisplayName, "engineer.displayName");
        // The rules source is labelled from the display name; for example, "Pump Lead" gives "Pump
        // Lead bot handoff".
        var rules = new RulesOfEngagementInput(
            Required(document.RulesOfEngagement.Format, "rulesOfEngagement.format"),
            Required(document.RulesOfEngagement.Content, "rulesOfEngagement.content"),
            displayName + " bot handoff");
        var ownership = document.Ownership;
        // This default is applied before the shell is chosen, so a blank operating system counts
        // as "Other" and leads to pwsh; only "Ubuntu", in any case, gives bash.
        var operatingSystem = ValueOr(ownership.OperatingSystem, "Other");
        // A blank value becomes null, and a present value is trimmed before the prefix check.
        var sshSecretReference = string.IsNullOrWhiteSpace(ownership.SshSecretReference) ? null : ownership.SshSecretReference.Trim();
        // The prefix check is ordinal and case-sensitive: "secret:ssh-key" passes, while
        // "Secret:ssh-key" or raw key text refuses the whole answer.
        if (sshSecretReference is not null && !sshSecretReference.StartsWith("secret:", StringComparison.Ordinal))
            throw new InvalidDataException("sshSecretReference must be null or an existing secret:name reference. Secret material is forbidden.");
        // A re-import keeps the target's node id, while a new engineer gets a fresh one. Blank
        // fields fall back to defaults built from the name; for example, the name "pump-ctl" gives
        // the working directory "workspace:pump-ctl".
        var node = new NodeAssignment(
            target?.NodeAssignment.NodeId ?? Guid.NewGuid(),
            ValueOr(ownership.NodeName, "unassigned"),
            ValueOr(ownership.Hostname, "not-assigned"),
            operatingSystem,
            ValueOr(ownership.Platform, "Unassigned"),
            ValueOr(ownership.WorkingDirectory, "workspace:" + name),
            ValueOr(ownership.RepositoryRoot, "repositories:" + name),
            sshSecretReference!,
            ValueOr(ownership.PreferredShell, operatingSystem.Equals("Ubuntu", StringComparison.OrdinalIgnoreCase) ? "bash" : "pwsh"));
        // Theme color is the only preference taken from the reply. Avatar, memory profile, values
        // and reasoning carry over from the target or start at defaults.
        var preferences = new EngineerPreferences(
            Required(document.Engineer.ThemeColor, "engineer.themeColor"),
            target?.Preferences.AvatarPath ?? string.Empty,
            target?.Preferences.MemoryProfile ?? "verified-standard",
            target?.Preferences.Values ?? new Dictionary<string, string>(),
            target?.Preferences.Reasoning);
        // Identity, capabilities, version, operational state and the built-in flag come from the
        // target, so a re-import does not reset them. A new engineer starts at version 1, Enabled,
        // with git, build and tests capabilities. Secondary repositories are trimmed, blank
        // entries are dropped, and a missing list becomes empty.
        var engineer = new EngineerProfile(
            target?.EngineerId ?? Guid.NewGuid(),
            organization.Id,
            name,
            displayName,
            Required(document.Engineer.Initials, "engineer.initials"),
            Required(document.Engineer.Department, "engineer.department"),
            Required(document.Engineer.Role, "engineer.role"),
            Required(ownership.Product, "ownership.product"),
            Required(ownership.PrimaryRepository, "ownership.primaryRepository"),
            (ownership.SecondaryRepositories ?? []).Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToArray(),
            node,
            target?.Capabilities ?? ["git", "build", "tests"],
            preferences,
            target?.Version ?? 1,
            target?.OperationalState ?? EngineerOperationalState.Enabled,
            target?.IsBuiltIn ?? false);

        // Every standard question must be answered; extra knowledge ids are ignored.
        var knowledge = document.Knowledge?.Where(item => item.Id is not null).ToDictionary(item => item.Id, StringComparer.Ordinal)
            ?? throw new InvalidDataException("The knowledge answers are missing.");
        // Standard answers are added first, in question-set order, and the critical memories
        // follow.
        var answers = new List<KnowledgeAnswer>();
        // Category and title come from the question set rather than from the reply; only the
        // answer text is taken from the bot.
        foreach (var (id, category, title) in InstitutionalKnowledgeQuestions.All)
        {
            if (!knowledge.TryGetValue(id, out var answer) || string.IsNullOrWhiteSpace(answer.Answer))
                throw new InvalidDataException($"The bot did not answer knowledge item {id}.");
            // Stored trimmed and promoted with no note, unlike critical memories, which carry one.
            answers.Add(new KnowledgeAnswer(id, category, title, answer.Answer.Trim(), 1, KnowledgeDisposition.Promoted, null, true));
        }
        // Null refuses, but an empty list is accepted.
        if (document.CriticalMemory is null)
            throw new InvalidDataException("The bot did not return criticalMemory. Ask it to complete the knowledge-loss audit before onboarding.");
        // Exactly 100 records are accepted; 101 refuse.
        if (document.CriticalMemory.Count > 100)
            throw new InvalidDataException("The handoff contains more than 100 critical memory records. Consolidate duplicates without losing facts.");
        // Seeded with every knowledge id in the reply, extra ones included. A critical-memory id
        // that repeats any of those, or an earlier memory id, therefore refuses.
        var usedIds = knowledge.Keys.ToHashSet(StringComparer.Ordinal);
        foreach (var memory in document.CriticalMemory)
        {
            var id = Required(memory.Id, "criticalMemory.id");
            // An id starts with a lowercase letter, uses lowercase letters and digits, allows a
            // single ., _ or - between segments, and is at most 120 characters.
            // "ops.backup_window" passes, while "Ops.backup", "ops..backup", "ops-" and "1ops"
            // refuse.
            if (!Regex.IsMatch(id, @"^[a-z][a-z0-9]*(?:[._-][a-z0-9]+)*$", RegexOptions.CultureInvariant) || id.Length > 120)
                throw new InvalidDataException($"Critical memory id '{id}' is invalid. Use lowercase letters and digits separated only by periods, underscores, or hyphens.");
            if (!usedIds.Add(id))
                throw new InvalidDataException($"Knowledge id '{id}' appears more than once.");
            // An absent protectedMemory binds as false and refuses too.
            if (!memory.ProtectedMemory)
                throw new InvalidDataException($"Critical memory '{id}' must be marked protectedMemory: true.");
            // Unlike standard answers, the category and title come from the bot, and the entry
            // carries a note on its origin.
            answers.Add(new KnowledgeAnswer(id,
                Required(memory.Category, $"criticalMemory.{id}.category"),
                Required(memory.Title, $"criticalMemory.{id}.title"),
                Required(memory.Answer, $"criticalMemory.{id}.answer"),
                1, KnowledgeDisposition.Promoted,
                "Declared protected critical memory by the Product Engineer during onboarding.", true));
        }

        // Without a discovery snapshot Anvil asks its discovery provider for one.
        return new EngineerOnboardingRequest(organization, engineer, rules, answers, null, requestedBy, DateTimeOffset.UtcNow);
    }

    private static HandoffDocument Parse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
            throw new InvalidDataException("Paste the Product Engineer's JSON response first.");
        // Prose or code fences around the JSON are tolerated: the text from the first opening
        // brace to the last closing brace is read.
        var start = response.IndexOf('{');
        // For example, "Here it is: ```json {...} ```" keeps only "{...}".
        var end = response.LastIndexOf('}');
        // Also refuses when there is no closing brace (-1) or when the only closing brace comes
        // before the first opening one.
        if (start < 0 || end <= start)
            throw new InvalidDataException("No complete JSON object was found.");
        HandoffDocument? document;
        try
        {
            // Web defaults match property names case-insensitively, so the camelCase template
            // names bind to these records.
            document = JsonSerializer.Deserialize<HandoffDocument>(response[start..(end + 1)], new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException exception)
        {
            // Wrapped so that callers handle one exception type; the parser's message is kept and
            // the original becomes the inner exception.
            throw new InvalidDataException("The response is not valid JSON: " + exception.Message, exception);
        }
        // A reply consisting of the literal null deserializes to null.
        if (document is null) throw new InvalidDataException("The JSON response was empty.");
        if (!string.Equals(document.Schema, Schema, StringComparison.Ordinal))
            throw new InvalidDataException($"The response schema must be {Schema}.");
        // Records that declare these as non-nullable can still receive null from JSON, so presence
        // is checked here; knowledge and criticalMemory are checked later, in Build.
        if (document.Engineer is null || document.RulesOfEngagement is null || document.Ownership is null)
            throw new InvalidDataException("The response must include engineer, rulesOfEngagement, and ownership records.");
        return document;
    }

    /// <summary>
    /// Returns the trimmed value. A null, empty or whitespace value refuses, with the dotted field
    /// path in the message.
    /// </summary>
    private static string Required(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidDataException($"Required field {field} is missing.") : value.Trim();

    /// <summary>
    /// A blank value falls back; anything else is trimmed.
    /// </summary>
    private static string ValueOr(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Mirrors the shape of the template, and any property may be absent from the reply.
    /// </summary>
    private sealed record HandoffDocument(string? Schema, HandoffEngineer Engineer, HandoffRules RulesOfEngagement, HandoffOwnership Ownership,
        IReadOnlyList<HandoffKnowledge>? Knowledge, IReadOnlyList<HandoffCriticalMemory>? CriticalMemory);

    /// <summary>
    /// EngineerId is nullable so that Build can tell a new-engineer reply from a re-import.
    /// </summary>
    private sealed record HandoffEngineer(Guid? EngineerId, string? EngineerName, string? DisplayName, string? Initials, string? Department, string? Role, string? ThemeColor);

    private sealed record HandoffRules(string? Format, string? Content);

    private sealed record HandoffOwnership(string? Product, string? PrimaryRepository, IReadOnlyList<string>? SecondaryRepositories, string? NodeName,
        string? Hostname, string? OperatingSystem, string? Platform, string? WorkingDirectory, string? RepositoryRoot, string? PreferredShell, string? SshSecretReference);

    /// <summary>
    /// Entries with a null Id are skipped in Build despite the non-nullable annotation.
    /// </summary>
    private sealed record HandoffKnowledge(string Id, string? Answer);

    /// <summary>
    /// ProtectedMemory is a plain bool, so a missing property binds as false.
    /// </summary>
    private sealed record HandoffCriticalMemory(string? Id, string? Category, string? Title, string? Answer, bool ProtectedMemory);
}
