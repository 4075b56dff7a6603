// Stand-in for the Anthropic Messages API (POST /v1/messages), the one call Forge.AI.Anthropic's
// AnthropicProvider makes. Not Anthropic: the answer is worked out from the request's last user
// message the same way as the OpenAI stand-in, returned as the tool call the request forces (or as
// text when it forces none); token counts are word counts. Point the provider here with
// FORGE_ANTHROPIC_MESSAGES_URL=http://127.0.0.1:5199/v1/messages.
using System.Text.Json.Nodes;

namespace Forge.Stubs;

public static class AnthropicMessages
{
    public static void Map(WebApplication app) => app.MapPost("/v1/messages", async (HttpRequest request) =>
    {
        if (string.IsNullOrWhiteSpace(request.Headers["x-api-key"]) || string.IsNullOrWhiteSpace(request.Headers["anthropic-version"]))
            return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key and anthropic-version headers are required." } }, statusCode: 401);
        var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
        var model = body?["model"]?.GetValue<string>();
        var prompt = (body?["messages"] as JsonArray)?.LastOrDefault(message => message?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(model) || body?["max_tokens"] is null || string.IsNullOrWhiteSpace(prompt))
            return Results.Json(new { type = "error", error = new { type = "invalid_request_error", message = "model, max_tokens and a user message are required." } }, statusCode: 400);
        var answer = OpenAIResponses.Reason(prompt);
        var tool = body["tool_choice"]?["name"]?.GetValue<string>();
        object content = tool is null
            ? new { type = "text", text = answer.ToJsonString() }
            : new { type = "tool_use", id = "toolu_" + Guid.NewGuid().ToString("N"), name = tool, input = answer };
        return Results.Json(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N"),
            type = "message",
            role = "assistant",
            model,
            content = new[] { content },
            stop_reason = tool is null ? "end_turn" : "tool_use",
            usage = new { input_tokens = OpenAIResponses.Words(body["system"]?.ToString() ?? "") + OpenAIResponses.Words(prompt), output_tokens = OpenAIResponses.Words(answer.ToJsonString()) }
        });
    });
}
