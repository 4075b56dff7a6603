/*
 * Posts a trimmed question as JSON to the knowledge service's ask endpoint and maps the JSON reply
 * to a SytatoAnswer. Each field is read by trying alternative property names through Text. A
 * support case id in the reply marks the answer as escalated.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Forge.Desktop;

public sealed class SytatoKnowledgeService : IDisposable
{
    // FORGE_SYTATO_URL points the service elsewhere, e.g. at the stand-in under stubs/.
    private static Uri BaseAddress => new((Environment.GetEnvironmentVariable("FORGE_SYTATO_URL") ?? "https://vellaliotech.com/api/sytato").TrimEnd('/') + "/");
    /// <summary>
    /// BaseAddress always ends in exactly one slash, so the relative paths "ask" and "articles/..."
    /// resolve beneath its last segment instead of replacing it; it is read once, when this field
    /// is initialised.
    /// </summary>
    private readonly HttpClient _client = new() { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(30) };

    public async Task<SytatoAnswer> AskAsync(string question, CancellationToken cancellationToken = default)
    {
        // A blank question throws before any request is sent.
        if (string.IsNullOrWhiteSpace(question)) throw new InvalidOperationException("Ask Sytato a Forge operational question.");
        using HttpResponseMessage response = await _client.PostAsJsonAsync("ask", new { question = question.Trim(), channel = "TelraZo" }, cancellationToken);
        string raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Sytato Knowledge Service returned HTTP {(int)response.StatusCode}.");
        using JsonDocument document = JsonDocument.Parse(raw);
        JsonElement root = document.RootElement;
        string? article = Text(root, "articleId", "article_id");
        string? caseId = Text(root, "supportCaseId", "support_case_id", "caseId");
        string answer = Text(root, "answer", "message", "escalationMessage") ?? "Sytato returned no verified answer.";
        // A URL in the reply wins; otherwise an article id "a b" becomes articles/a%20b under the
        // base address, and with no id the link is null.
        string? url = Text(root, "articleUrl", "article_url") ?? (string.IsNullOrWhiteSpace(article) ? null : new Uri(_client.BaseAddress!, "articles/" + Uri.EscapeDataString(article)).ToString());
        return new SytatoAnswer(answer, article, url, caseId, !string.IsNullOrWhiteSpace(caseId));
    }

    internal static string? Text(JsonElement element, params string[] names)
    {
        // Returns the first listed property whose value is a JSON string; a property holding a
        // number or null is skipped and the next name is tried.
        foreach (string name in names) if (element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String) return value.GetString();
        return null;
    }

    public void Dispose() => _client.Dispose();
}
