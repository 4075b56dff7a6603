// Stand-in for the OpenAI Responses API (POST /v1/responses), the one call Forge.AI.OpenAI's
// OpenAIProvider makes. Not OpenAI: the "reasoning" is worked out from the Working Memory prompt
// the provider sends (the Director's direction, the current work and the verified facts), and the
// token counts are word counts of the request and the answer. Point the provider here with
// FORGE_OPENAI_RESPONSES_URL=http://127.0.0.1:5199/v1/responses.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Forge.Stubs;

public static class OpenAIResponses
{
    public static void Map(WebApplication app) => app.MapPost("/v1/responses", async (HttpRequest request) =>
    {
        if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal) || request.Headers.Authorization.ToString().Length <= 7)
            return Results.Json(new { error = new { message = "Missing bearer API key." } }, statusCode: 401);
        var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
        var model = body?["model"]?.GetValue<string>();
        var instructions = body?["instructions"]?.GetValue<string>() ?? "";
        var input = body?["input"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(input))
            return Results.Json(new { error = new { message = "model and input are required." } }, statusCode: 400);
        var answer = Reason(input).ToJsonString();
        return Results.Json(new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"),
            @object = "response",
            status = "completed",
            model,
            output = new object[] { new { type = "message", role = "assistant", content = new object[] { new { type = "output_text", text = answer } } } },
            usage = new { input_tokens = Words(instructions) + Words(input), output_tokens = Words(answer) }
        });
    });

    internal static int Words(string text) => Regex.Matches(text, @"\S+").Count;

    /// <summary>
    /// Builds the forge_engineering_reasoning object from the prompt sections OpenAIProvider
    /// writes ("HEADING" line, then its lines up to a blank line).
    /// </summary>
    internal static JsonObject Reason(string prompt)
    {
        var direction = Section(prompt, "AUTHORITATIVE CURRENT DIRECTION (TARGET LOCK FOR THIS GO)");
        var work = Section(prompt, "CURRENT WORK");
        var facts = Section(prompt, "VERIFIED ENGINEERING FACTS").Split('\n').Count(line => line.StartsWith("- ", StringComparison.Ordinal));
        var readiness = direction.StartsWith("No explicit Engineering Director direction", StringComparison.Ordinal) || direction.EndsWith('?') ? "needs_direction"
            : Regex.IsMatch(direction, @"(?i)\bblock(ed|er)?\b") ? "blocked" : "ready";
        return new JsonObject
        {
            ["message"] = $"Understood: {direction}",
            ["assessment"] = $"Current work: {work}. Verified facts on record: {facts}.",
            ["concerns"] = new JsonArray(),
            ["questions"] = readiness == "needs_direction" ? new JsonArray("What outcome should this GO deliver?") : new JsonArray(),
            ["recommended_next_action"] = readiness == "ready" ? $"Proceed with: {direction}" : "Clarify the direction before work begins.",
            ["impact_areas"] = new JsonArray("Engineering Journal"),
            ["durable_updates"] = new JsonArray($"Director direction: {direction}"),
            ["execution_requests"] = new JsonArray(),
            ["readiness"] = readiness
        };
    }

    private static string Section(string prompt, string heading)
    {
        var start = prompt.IndexOf("\n" + heading + "\n", StringComparison.Ordinal);
        if (start < 0) return "(none)";
        var text = prompt[(start + heading.Length + 2)..].Replace("\r", "");
        var end = text.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? text : text[..end]).Trim();
    }
}
