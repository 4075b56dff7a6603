namespace Forge.Desktop;

/// <summary>
/// Sytato's reply: a published article, or an escalation to a support case when no article matched.
/// </summary>
public sealed record SytatoAnswer(string Answer, string? ArticleId, string? ArticleUrl, string? SupportCaseId, bool Escalated)
{
    public string SourceLabel => Escalated ? $"Support case {SupportCaseId}"
        : string.IsNullOrWhiteSpace(ArticleId) ? "Sytato" : $"Article {ArticleId}";
}
