/*
 * Reshapes the request body that OpenAIProvider builds into a Messages request with one forced
 * tool, and posts it using an API key resolved for the organization on each call. From the
 * response it extracts the tool_use input and deserializes it into
 * OpenAIProvider.StructuredReasoning. It then requires four text fields and reads the token usage.
 * Error text, integer reading and the result type all come from OpenAIProvider's helpers, so both
 * providers parse alike.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Forge.AI.Abstractions;
using Forge.AI.OpenAI;

namespace Forge.AI.Anthropic;

/// <summary>
/// Sends one stateless request per call to the Anthropic Messages endpoint and turns the forced
/// tool call into an AIReasoningResult. It accepts the "Anthropic" and "Claude" provider profiles.
/// The instructions, Working Memory prompt and reasoning schema are the ones OpenAIProvider sends,
/// so both providers reason from the same text. Any HTTP, refusal, missing-tool or
/// incomplete-field problem becomes an exception.
/// </summary>
public sealed class AnthropicProvider : IAIProvider
{
    /// <summary>
    /// The same name declares the tool, forces it through tool_choice, and picks the answer out in
    /// ReadToolInput.
    /// </summary>
    private const string ToolName = "forge_engineering_reasoning";
    /// <summary>
    /// Web defaults use camelCase names and read case-insensitively, so "recommendedNextAction"
    /// fills RecommendedNextAction.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly ISecretProvider _secretProvider;
    private readonly Uri _messagesEndpoint;

    /// <summary>
    /// The endpoint is the given address, else FORGE_ANTHROPIC_MESSAGES_URL, else the Anthropic
    /// Messages address.
    /// </summary>
    public AnthropicProvider(HttpClient httpClient, ISecretProvider secretProvider, Uri? messagesEndpoint = null)
    {
        _httpClient = httpClient;
        _secretProvider = secretProvider;
        // The environment variable is read once, when the provider is constructed.
        _messagesEndpoint = messagesEndpoint ?? new Uri(Environment.GetEnvironmentVariable("FORGE_ANTHROPIC_MESSAGES_URL") ?? "https://api.anthropic.com/v1/messages");
    }

    public string Name => nameof(AnthropicProvider);

    public async Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The comparison ignores case, so "claude" is accepted. A null profile matches neither
        // name and is rejected.
        if (!string.Equals(context.ProviderProfile, "Anthropic", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(context.ProviderProfile, "Claude", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"{nameof(AnthropicProvider)} cannot execute provider profile '{context.ProviderProfile}'.");
        }

        if (string.IsNullOrWhiteSpace(context.Model)) throw new InvalidOperationException("The organization AI model is not configured.");
        if (string.IsNullOrWhiteSpace(context.SecretReference)) throw new InvalidOperationException("The organization AI secret reference is not configured.");

        // The key is resolved on every call, so a changed secret takes effect without recreating
        // the provider.
        var apiKey = await _secretProvider.ResolveAsync(context.OrganizationId, context.SecretReference, cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, _messagesEndpoint)
        {
            Headers = { { "x-api-key", apiKey }, { "anthropic-version", "2023-06-01" } },
            Content = new StringContent(BuildRequestBody(context).ToJsonString(SerializerOptions), Encoding.UTF8, "application/json")
        };

        // The whole body is read before the status is checked, so an error message can quote the
        // API's own text.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Anthropic errors carry {"type":"error","error":{"message":...}}, the same path the
            // OpenAI reader looks up.
            throw new HttpRequestException(
                $"Anthropic reasoning failed with HTTP {(int)response.StatusCode} ({response.StatusCode}): {OpenAIProvider.ReadApiError(responseBody)}",
                null,
                response.StatusCode);
        }

        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // ReadToolInput throws before this point whenever no matching tool call exists, so
        // deserialization only ever sees the tool's input object.
        var structured = JsonSerializer.Deserialize<OpenAIProvider.StructuredReasoning>(ReadToolInput(root), SerializerOptions)
            ?? throw new InvalidDataException("Anthropic returned an empty structured reasoning result.");
        // Only these four fields are required. Null lists below become empty arrays.
        if (string.IsNullOrWhiteSpace(structured.Message) ||
            string.IsNullOrWhiteSpace(structured.Assessment) ||
            string.IsNullOrWhiteSpace(structured.RecommendedNextAction) ||
            string.IsNullOrWhiteSpace(structured.Readiness))
        {
            throw new InvalidDataException("Anthropic returned incomplete structured engineering reasoning.");
        }

        // When usage is absent, a default JsonElement is passed on, and OpenAIProvider.ReadInt32
        // decides what that counts as.
        var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement : default;
        return new AIReasoningResult(
            structured.Message.Trim(),
            OpenAIProvider.ReadInt32(usage, "input_tokens"),
            OpenAIProvider.ReadInt32(usage, "output_tokens"),
            DateTimeOffset.UtcNow,
            structured.Assessment.Trim(),
            structured.ImpactAreas ?? [],
            structured.DurableUpdates ?? [],
            structured.RecommendedNextAction.Trim(),
            structured.Readiness.Trim(),
            structured.ExecutionRequests ?? []);
    }

    /// <summary>
    /// The instructions become the system prompt, the Working Memory prompt the one user message,
    /// and the reasoning schema the input schema of the single tool the model is made to call.
    /// </summary>
    private static JsonObject BuildRequestBody(AIExecutionContext context)
    {
        // This depends on OpenAIProvider's body keeping the keys instructions, input and
        // text.format.schema; a missing key makes the ! accesses throw. Each node is deep-cloned
        // because a JsonNode can belong to only one parent.
        var openAiBody = OpenAIProvider.BuildRequestBody(context);
        return new JsonObject
        {
            ["model"] = context.Model,
            ["max_tokens"] = 4000,
            ["system"] = openAiBody["instructions"]!.DeepClone(),
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = openAiBody["input"]!.DeepClone() }),
            ["tools"] = new JsonArray(new JsonObject
            {
                ["name"] = ToolName,
                ["description"] = "Return the director-facing engineering reasoning for this session.",
                ["input_schema"] = openAiBody["text"]!["format"]!["schema"]!.DeepClone()
            }),
            ["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = ToolName }
        };
    }

    private static string ReadToolInput(JsonElement root)
    {
        // A refusal is reported first, even if content blocks follow.
        var stopReason = root.TryGetProperty("stop_reason", out var stopElement) ? stopElement.GetString() : null;
        if (stopReason == "refusal") throw new InvalidDataException("Anthropic declined the reasoning request.");
        if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Anthropic response did not contain model output.");
        }

        // The first tool_use block with this tool's name wins, and any text blocks around it are
        // ignored.
        foreach (var part in content.EnumerateArray())
        {
            if (part.TryGetProperty("type", out var type) && type.GetString() == "tool_use" &&
                part.TryGetProperty("name", out var name) && name.GetString() == ToolName &&
                part.TryGetProperty("input", out var input))
            {
                return input.GetRawText();
            }
        }

        // Lists the block types for the error message. A block without a type shows as "unknown",
        // and a null or blank type is dropped, so a reply holding only text reads "content: text".
        var contentTypes = content.EnumerateArray()
            .Select(part => part.TryGetProperty("type", out var type) ? type.GetString() : "unknown")
            .Where(type => !string.IsNullOrWhiteSpace(type));
        throw new InvalidDataException(
            $"Anthropic returned no director-facing output (stop reason: {stopReason ?? "not supplied"}; content: {string.Join(", ", contentTypes)}). " +
            "No engineering knowledge was promoted. Retry with a shorter direction or review the provider model and output limit.");
    }
}
