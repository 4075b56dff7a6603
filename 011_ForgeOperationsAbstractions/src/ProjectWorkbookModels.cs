/*
 * Turns an intelligence fact into a project workbook entry. Facts scoped "system-timeline" have
 * their Provenance parsed as JSON to pick a kind, a timestamp and an actor string. Any other
 * scope, and any failure while parsing, falls back to a plain entry built from the fact's own
 * fields.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

public enum WorkbookItemKind { Milestone, Pursuit, User, StatusTransition, TimelineEntry, AgentActivity, ApiCall, Summary }

public sealed record ProjectWorkbookItem(
    Guid ItemId,
    Guid OrganizationId,
    Guid ProjectId,
    WorkbookItemKind Kind,
    string Title,
    string Detail,
    DateTimeOffset At,
    string? Actor = null)
{
    /// <summary>
    /// The resulting item reuses the fact's FactId as its ItemId, so converting the same fact twice
    /// yields the same id.
    /// </summary>
    public static ProjectWorkbookItem FromFact(VerifiedIntelligenceFact fact)
    {
        // Facts without a ProjectId are filed under the engineer's id instead.
        var projectId = fact.ProjectId ?? fact.EngineerId;
        // Null becomes an empty string. A value that starts with '{' and contains one of the
        // listed quoted keys followed by a colon is kept only if it fits within max. For example,
        // a 3000-character JSON object containing "role": becomes "[bounded 3000 chars]" when max
        // is 2048.
        static string Control(string? value, int max) => (value ?? "").StartsWith('{')
            && Regex.IsMatch(value ?? "", @"(?i)""(role|project|baseline|next|verdict|requirement|entity|interface|integration|isolation|code|hash|verification)""\s*:")
            ? (value?.Length <= max ? value ?? "" : $"[bounded {value?.Length} chars]") : (value ?? "");
        if (fact.Scope == "system-timeline")
        {
            try
            {
                using var doc = JsonDocument.Parse(fact.Provenance);
                var root = doc.RootElement;
                // The agent, action and at properties are required: GetProperty throws when they
                // are missing, which sends control to the fallback. A JSON null agent or action
                // becomes System or Event.
                var agent = root.GetProperty("agent").GetString() ?? "System";
                var action = root.GetProperty("action").GetString() ?? "Event";
                var status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
                var input = root.TryGetProperty("input", out var i) ? i.GetString() : null;
                var request = root.TryGetProperty("request", out var r) ? r.GetString() : null;
                var output = root.TryGetProperty("output", out var o) ? o.GetString() : null;
                var response = root.TryGetProperty("response", out var p) ? p.GetString() : null;
                // The kind is chosen in order. First the three exact actions give Milestone, then
                // any action containing "Transition" gives StatusTransition, then an agent
                // containing "API" gives ApiCall, and everything else is AgentActivity. The actor
                // joins the agent with each present field using " · ".
                return new ProjectWorkbookItem(fact.FactId, fact.OrganizationId, projectId,
                    action is "Milestone" or "New Pursuit" or "User Turn" ? WorkbookItemKind.Milestone :
                    action.Contains("Transition", StringComparison.OrdinalIgnoreCase) ? WorkbookItemKind.StatusTransition :
                    agent.Contains("API", StringComparison.OrdinalIgnoreCase) ? WorkbookItemKind.ApiCall : WorkbookItemKind.AgentActivity,
                    action, fact.Evidence, root.GetProperty("at").GetDateTimeOffset(), agent +
                    (status is null ? "" : $" · {status}") + (input is null ? "" : $" · input: {Control(input, 2048)}") +
                    (request is null ? "" : $" · request: {Control(request, 2048)}") + (output is null ? "" : $" · output: {Control(output, 2048)}") +
                    (response is null ? "" : $" · response: {Control(response, 2048)}"));
            }
            catch { }
        }
        // Only the VerifiedDecision confidence maps to Milestone. The actor is fixed to
        // "operational-memory" and the time is the fact's LearnedAt.
        return new ProjectWorkbookItem(fact.FactId, fact.OrganizationId, projectId,
            fact.Confidence == "VerifiedDecision" ? WorkbookItemKind.Milestone : WorkbookItemKind.TimelineEntry,
            fact.Title, fact.Evidence, fact.LearnedAt, "operational-memory");
    }
}
