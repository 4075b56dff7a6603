// Stand-in for the Sytato knowledge service (POST {base}/ask with {question, channel}), which the
// TelraZo Administration's SytatoKnowledgeService calls. Not Sytato: it has no published articles.
// A question that asks for support is escalated to a support case; any other question is answered
// by an "article" whose id is the question's words joined by '-'. Both ids are worked out from the
// question. /api/sytato/ask answers in the current camelCase reply, /v0/api/sytato/ask in the older
// snake_case one (no article URL; the client builds it). Point the desktop here with
// FORGE_SYTATO_URL=http://127.0.0.1:5199/api/sytato (or .../v0/api/sytato).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Forge.Stubs;

public static class SytatoAsk
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/sytato/ask", async (HttpRequest request) => await AnswerAsync(request, snakeCase: false));
        app.MapPost("/v0/api/sytato/ask", async (HttpRequest request) => await AnswerAsync(request, snakeCase: true));
    }

    private static async Task<IResult> AnswerAsync(HttpRequest request, bool snakeCase)
    {
        var body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonElement>() : default;
        var question = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("question", out var value) ? value.GetString()?.Trim() : null;
        if (string.IsNullOrWhiteSpace(question)) return Results.BadRequest(new { error = "A question is required." });
        var words = question.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => new string(word.Where(char.IsLetterOrDigit).ToArray())).Where(word => word.Length > 0).ToArray();
        if (words.Contains("support"))
        {
            var caseId = "SC-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(question)))[..8];
            var message = $"No published article answers \"{question}\". Support case {caseId} was opened.";
            return snakeCase ? Results.Json(new { escalationMessage = message, support_case_id = caseId }) : Results.Json(new { answer = message, supportCaseId = caseId });
        }
        var articleId = string.Join('-', words);
        var answer = $"Article {articleId} covers: {question}";
        var url = $"{request.Scheme}://{request.Host}/api/sytato/articles/{Uri.EscapeDataString(articleId)}";
        return snakeCase ? Results.Json(new { message = answer, article_id = articleId }) : Results.Json(new { answer, articleId, articleUrl = url });
    }
}
