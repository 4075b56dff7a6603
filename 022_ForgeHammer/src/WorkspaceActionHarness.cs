/*
 * Turns a named read-only workspace action for a checked-out session into a summary, and
 * classifies deployment URLs. AnvilProjectTargetHarness maps the action to development or
 * production, finds the session's project in the list AnvilClient returns and reports that
 * project's matching URL. DeploymentTargetHelper extracts the first absolute web address from
 * text, treats loopback or marker-word addresses as development and treats any other absolute one
 * as production.
 */
using System.Text.RegularExpressions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

/// <summary>Read-only workspace actions a connection can run for a checked-out session.</summary>
public interface IWorkspaceActionHarness
{
    Task<WorkspaceActionResult> ExecuteWorkspaceActionAsync(EngineeringSessionRecord session, string action, CancellationToken cancellationToken);
}

public sealed record WorkspaceActionResult(string Summary, string Output);

/// <summary>
/// Reports the development or production target Anvil holds for the session's project
/// ("view_development_status", "view_production_status").
/// </summary>
public sealed class AnvilProjectTargetHarness(AnvilClient client) : IWorkspaceActionHarness
{
    public async Task<WorkspaceActionResult> ExecuteWorkspaceActionAsync(EngineeringSessionRecord session, string action, CancellationToken cancellationToken)
    {
        // Only these two exact, case-sensitive names are accepted; "View_Production_Status" throws
        // before Anvil is contacted.
        var production = action switch
        {
            "view_development_status" => false,
            "view_production_status" => true,
            _ => throw new NotSupportedException($"The workspace action '{action}' is not available.")
        };
        if (session.ProjectId is not { } projectId)
            return new WorkspaceActionResult("This checkout has no project, so it has no configured target.", string.Empty);
        // Lists every project and picks the one with the session's id; a project missing from that
        // list raises InvalidOperationException.
        var project = (await client.GetProjectsAsync(cancellationToken)).FirstOrDefault(item => item.ProjectId == projectId)
            ?? throw new InvalidOperationException("The checkout's project is no longer in Anvil.");
        var target = production ? project.ProductionUrl : project.DevelopmentUrl;
        return new WorkspaceActionResult(
            string.IsNullOrWhiteSpace(target)
                ? $"{project.Name} has no {(production ? "production" : "development")} target configured."
                : $"{project.Name} {(production ? "production" : "development")} target: {target}",
            string.Empty);
    }
}

public static class DeploymentTargetHelper
{
    /// <summary>
    /// A marker word must be bounded by a separator or the string ends, in any casing:
    /// "dev.example.com" and "api-staging.example.com" match, "devices.example.com" does not.
    /// </summary>
    private static readonly Regex DevelopmentMarker = new(
        @"(?i)(^|[.\-_/])(dev|develop|development|test|testing|qa|uat|stage|staging|preview|sandbox|local|localhost)($|[.\-_/:])",
        RegexOptions.CultureInvariant);

    /// <summary>The first absolute http or https address in the text, without trailing punctuation.</summary>
    public static string? TryExtractAbsoluteUrl(string text)
    {
        var match = Regex.Match(text ?? string.Empty, @"https?://[^\s""'<>]+", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var value = match.Value.TrimEnd('.', ',', ';', ')', ']');
        return Uri.TryCreate(value, UriKind.Absolute, out _) ? value : null;
    }

    /// <summary>A loopback host, or a host or first path segment marked dev, test, staging and the like.</summary>
    public static bool LooksDevelopment(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.IsLoopback || DevelopmentMarker.IsMatch(uri.Host) || DevelopmentMarker.IsMatch(uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty));

    public static bool LooksProduction(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out _) && !LooksDevelopment(url);
}
