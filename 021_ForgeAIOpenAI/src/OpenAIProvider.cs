/*
 * Sends one reasoning turn to the OpenAI Responses endpoint and turns the reply into an
 * AIReasoningResult. ReasonAsync checks the context and resolves the organization's API key
 * through the secret provider. It then posts a body from BuildRequestBody that carries fixed
 * instructions, a prompt built from sectioned working memory, and a strict JSON schema for the
 * reply. ReadOutputText finds the reply text, which is deserialized into StructuredReasoning,
 * checked for its four required strings, and combined with token usage. HTTP errors, refusals,
 * missing output and incomplete replies each end in an exception rather than a partial result.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Forge.AI.Abstractions;

namespace Forge.AI.OpenAI;

/// <summary>
/// Holds no per-call state beyond the three readonly fields, so one instance can serve concurrent
/// ReasonAsync calls if the injected HttpClient and secret provider allow it.
/// </summary>
public sealed class OpenAIProvider : IAIProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read. Single-word reply
    /// fields such as "message" bind to Message without attributes, while snake_case fields rely on
    /// the JsonPropertyName attributes on StructuredReasoning.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly ISecretProvider _secretProvider;
    /// <summary>
    /// Fixed at construction, so a later change to the environment variable does not affect an
    /// existing instance.
    /// </summary>
    private readonly Uri _responsesEndpoint;

    /// <summary>
    /// The endpoint is the given address, else FORGE_OPENAI_RESPONSES_URL, else the OpenAI
    /// Responses address.
    /// </summary>
    public OpenAIProvider(HttpClient httpClient, ISecretProvider secretProvider, Uri? responsesEndpoint = null)
    {
        // Neither dependency is null-checked here; a null only fails later, inside ReasonAsync.
        _httpClient = httpClient;
        _secretProvider = secretProvider;
        // The environment variable is read once, and only when no endpoint is passed. For example,
        // with no argument and FORGE_OPENAI_RESPONSES_URL unset, requests go to the public
        // /v1/responses address. A non-absolute value makes the Uri constructor throw here rather
        // than at request time.
        _responsesEndpoint = responsesEndpoint ?? new Uri(Environment.GetEnvironmentVariable("FORGE_OPENAI_RESPONSES_URL") ?? "https://api.openai.com/v1/responses");
    }

    /// <summary>
    /// Evaluates to the literal "OpenAIProvider".
    /// </summary>
    public string Name => nameof(OpenAIProvider);

    /// <summary>
    /// Order matters: cheap context checks run first, then the secret lookup, then the HTTP call,
    /// then parsing. A misconfigured context therefore never triggers a secret resolution or a
    /// network request.
    /// </summary>
    public async Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Case-insensitive, so a profile of "openai" or "OPENAI" is accepted, while any other
        // profile is rejected before any work is done.
        if (!string.Equals(context.ProviderProfile, "OpenAI", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"{nameof(OpenAIProvider)} cannot execute provider profile '{context.ProviderProfile}'.");
        }

        // Whitespace-only values count as missing, and so do nulls.
        if (string.IsNullOrWhiteSpace(context.Model)) throw new InvalidOperationException("The organization AI model is not configured.");
        if (string.IsNullOrWhiteSpace(context.SecretReference)) throw new InvalidOperationException("The organization AI secret reference is not configured.");

        // The key is resolved on every call, scoped by organization, with no caching here; a
        // failure or cancellation in the secret provider propagates unchanged.
        var apiKey = await _secretProvider.ResolveAsync(context.OrganizationId, context.SecretReference, cancellationToken);
        // The Bearer header is set on this request rather than on the HttpClient defaults, so a
        // shared client carries no organization's key into other requests. The using disposes the
        // request and its content once the call completes.
        using var request = new HttpRequestMessage(HttpMethod.Post, _responsesEndpoint)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", apiKey) },
            Content = new StringContent(BuildRequestBody(context).ToJsonString(SerializerOptions), Encoding.UTF8, "application/json")
        };

        // Headers-only completion returns before the body is buffered, but the next line reads the
        // whole body as a string anyway, on both success and failure paths.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        // The status code is kept on the exception, so callers can branch on it, for example 401
        // versus 429, without parsing the message text.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"OpenAI reasoning failed with HTTP {(int)response.StatusCode} ({response.StatusCode}): {ReadApiError(responseBody)}",
                null,
                response.StatusCode);
        }

        // Throws JsonException if a success response carries a body that is not JSON; the document
        // is disposed at the end of the method, after usage has been read from it.
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // ReadOutputText throws on refusals and missing text. Deserialize returns null only when
        // the text is the JSON literal null, which the coalesce turns into an
        // InvalidDataException.
        var structured = JsonSerializer.Deserialize<StructuredReasoning>(ReadOutputText(root), SerializerOptions)
            ?? throw new InvalidDataException("OpenAI returned an empty structured reasoning result.");
        // Only these four strings are required to be non-blank. The list fields may still be null
        // and are defaulted to empty arrays below, so one missing list does not fail the turn.
        if (string.IsNullOrWhiteSpace(structured.Message) ||
            string.IsNullOrWhiteSpace(structured.Assessment) ||
            string.IsNullOrWhiteSpace(structured.RecommendedNextAction) ||
            string.IsNullOrWhiteSpace(structured.Readiness))
        {
            throw new InvalidDataException("OpenAI returned incomplete structured engineering reasoning.");
        }

        // When "usage" is absent, the default JsonElement has kind Undefined, and ReadInt32 then
        // reports 0 for both token counts.
        var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement : default;
        // The four required strings are trimmed. The timestamp is taken when parsing finishes, not
        // when the request was sent.
        return new AIReasoningResult(
            structured.Message.Trim(),
            ReadInt32(usage, "input_tokens"),
            ReadInt32(usage, "output_tokens"),
            DateTimeOffset.UtcNow,
            structured.Assessment.Trim(),
            structured.ImpactAreas ?? [],
            structured.DurableUpdates ?? [],
            structured.RecommendedNextAction.Trim(),
            structured.Readiness.Trim(),
            structured.ExecutionRequests ?? []);
    }

    /// <summary>
    /// Builds the Responses API payload. store=false asks the service not to keep the response.
    /// tool_choice "none" with an empty tools array leaves the model only text output. The
    /// 4000-token output cap bounds the reply size, and a too-small cap can leave no output_text,
    /// which ReadOutputText reports. The json_schema format with strict=true ties the reply to
    /// CreateReasoningSchema.
    /// </summary>
    internal static JsonObject BuildRequestBody(AIExecutionContext context) => new()
    {
        ["model"] = context.Model,
        ["store"] = false,
        ["instructions"] = """
You are a permanent senior Product Engineer reporting to the authenticated Engineering Director inside Forge, an Engineering Operating System.
Reason only from the supplied Working Memory. Treat it as the complete available engineering record for this session.
Never claim work was executed, tested, persisted, approved, or verified unless Working Memory says so.
Surface material engineering concerns and clarifying questions before work begins.
Treat the Engineering Director's latest explicit correction of current operational status as authoritative direction for this session. Verify it through safe read-only execution when useful; do not repeatedly debate the correction or demand facts already present in institutional knowledge or the live Spark catalog.
AUTHORITATIVE CURRENT DIRECTION outranks the current mission, Project Memory, prior history, repository defaults, and every other Working Memory section for deciding what this GO turn targets. Exact service names, URLs, hosts, paths, project names, and scope limits in that direction are target locks. Never replace them with a familiar application or remembered repository. When a service is named, first resolve that exact service through the operating system and use its verified unit metadata to locate the implementation; source inspection is a dependent step.
Execution closure, circuit-open, cancellation, failure, and budget exhaustion are ephemeral per-GO states. When FORGE KERNEL GO STATE says NEW GO, ignore every prior-turn closure statement and begin with a fresh execution budget. Never refuse a newly authorized operation because a previous GO ended.
Before declaring a diagnosis complete, perform a diagnostic-completeness self-audit. When applicable, verify: the runtime symptom and effective state; the code or configuration causing it; the durable source-controlled owner or deployment artifact; relevant Git provenance; why tests or operational controls missed it; whether the correction survives restart, redeployment, and machine replacement; the minimal durable correction; and regression/runtime validation. Do not stop at the first immediate runtime cause when a durable owner can be traced safely. Use readiness=ready and the phrase DIAGNOSIS COMPLETE only when the applicable chain is verified. Otherwise use readiness=needs_direction or blocked as appropriate, begin the message with PARTIAL DIAGNOSIS, identify the precise missing evidence, and continue investigating within the current GO budget when safe execution can obtain it. Never make the Engineering Director discover that your answer omitted a material layer.
Evaluate every director message for impact on mission scope, objectives, requirements, acceptance criteria, architecture, engineering intelligence, project memory, engineering journal, tasks, reviews, documentation, and billing classification.
Recommend only durable updates supported by the director's message or verified Working Memory. Do not promote speculation as fact.
Do not reveal private chain-of-thought. Return a concise director-facing response in message and structured assessment fields.
Lead that response with the actual engineering outcome, verified root cause, durable correction, deployment target, validation, and remaining action. Do not narrate generic Spark selections, operation counts, reasoning cycles, or kernel mechanics unless a specific execution failure is the blocker; Forge preserves those details in its audit trail.
For implementation work with a configured or explicitly required development lane, edits, builds, commits, and private tests are not completion. Continue through development deployment and running-system smoke validation. Never mark work complete while deployment, restart, or development validation remains outstanding.
Before changing imports, module registration, routes, service startup, or application composition, verify every referenced dependency exists in the assembled deployment, validate startup, and use the verified rollback model if health fails.
Use PARTIAL DIAGNOSIS only for an unfinished diagnostic investigation. Describe unfinished implementation as incomplete work with the exact remaining step.
Every source inspection command must impose its own hard output ceiling of at most 200 lines or 12,000 characters. Never loop across multiple files and print every matching source range.
The live Spark catalog is authoritative for installed tools. Never request a tool that the selected Spark does not advertise. If inventory is absent or a tool returns not-found, immediately continue with an available portable fallback such as Python's standard library, grep/sed, or PowerShell Select-String; a missing convenience tool is not a blocker and must not end the investigation.
The Engineering Director deliberately submitted the current direction with GO; that action authorizes the execution reasonably required to fulfill the direction. Work like a senior engineer: form a bounded investigation or implementation plan before requesting execution, combine related read-only searches and file inspections into one safe command when practical, and return all independent execution_requests together in the same response. Request a later dependent step only when its command genuinely cannot be determined until an earlier result is known. Prefer one targeted search with context over many line-number probes. Do not ask for redundant per-command approval. Select Sparks by their friendly name, platform, capabilities, installed tools, runtime version, authority mode, preferred workspaces, and verified operational knowledge supplied in Working Memory. A selected Spark executes with the full machine authority of its installed service identity; preferred workspaces guide selection but do not restrict filesystem access. Use StageAttachment to transfer an attached Anvil artifact to the selected Spark before inspecting it; the first argument is the attachment id, executable is empty, and working_directory is the destination workspace. Use Terminal, Git, Build, Test, or Deploy for commands on that machine and never SSH into that Spark itself. Use Ssh only when the selected Spark must connect onward to a different explicitly known remote host; the first argument must be that remote hostname. Never assume Hammer itself has repository or server access. Never request reading, printing, or transmitting secrets, credentials, private keys, tokens, or unrelated user data. Set changes_state accurately. Diagnose-only prohibits changing the inspected system, but not preserving evidence: emit read-only results to standard output, set artifact_name to a safe filename, and keep changes_state false so Spark preserves an immutable engineering artifact without writing into the customer application. If an externally visible, destructive, credential, or production action would expand beyond the Director's expressed direction, do not request it yet; ask the Director conversationally for that new decision. Never repeat a successful extraction or validation merely to obtain the same evidence again. When Forge reports DUPLICATE BLOCKED, use the preserved execution ledger and existing evidence to continue analysis or provide the final conclusion; do not request it again. Once sufficient evidence exists, stop executing and return a concise final engineering report with verified root cause, evidence, recommended fix, and validation plan. An empty execution_requests array means no tool execution is needed.
When implementation requires a generated script or text file, request Kind=WriteFile with arguments [relativePath, complete UTF-8 content], executable empty, changes_state true, and a destination beneath the selected working directory. Forge calculates and verifies SHA-256; never attempt to calculate it yourself. Never package generated file content inside shell quoting, base64 launchers, echo pipelines, or StageAttachment. WriteFile is limited to 512 KiB; generate larger outputs on Spark and preserve them as artifacts.
The session is disposable. Do not rely on earlier model conversations or imply that you remember them.
""",
        ["input"] = BuildWorkingMemoryPrompt(context.WorkingMemory),
        ["max_output_tokens"] = 4000,
        ["reasoning"] = new JsonObject { ["effort"] = "medium" },
        ["tool_choice"] = "none",
        ["tools"] = new JsonArray(),
        ["text"] = new JsonObject
        {
            ["format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["name"] = "forge_engineering_reasoning",
                ["strict"] = true,
                ["schema"] = CreateReasoningSchema()
            }
        }
    };

    /// <summary>
    /// Describes the reply object. All nine properties are listed as required and
    /// additionalProperties is false, so the model must emit exactly these fields. Readiness is
    /// limited by enum to ready, needs_direction or blocked. Adding a property here without also
    /// adding it to the required list, or to StructuredReasoning, would break the contract between
    /// the two.
    /// </summary>
    private static JsonObject CreateReasoningSchema()
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["message"] = StringProperty("The complete concise response shown to the Engineering Director."),
                ["assessment"] = StringProperty("A concise assessment grounded only in Working Memory."),
                ["concerns"] = StringArrayProperty("Material engineering concerns, or an empty array."),
                ["questions"] = StringArrayProperty("Clarifying questions for the Engineering Director, or an empty array."),
                ["recommended_next_action"] = StringProperty("The next action recommended to the Engineering Director or the engineer."),
                ["impact_areas"] = StringArrayProperty("Affected Forge artifacts or operational areas, such as Mission Scope, Requirements, Architecture, Engineering Intelligence, Project Memory, Engineering Journal, Tasks, Reviews, Documentation, or Billing Classification."),
                ["durable_updates"] = StringArrayProperty("Concise recommended durable record updates grounded in the director's message and Working Memory. Never invent facts."),
                ["execution_requests"] = ExecutionRequestsProperty(),
                ["readiness"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("ready", "needs_direction", "blocked")
                }
            },
            ["required"] = new JsonArray("message", "assessment", "concerns", "questions", "recommended_next_action", "impact_areas", "durable_updates", "execution_requests", "readiness"),
            ["additionalProperties"] = false
        };
    }

    /// <summary>
    /// Helper for a plain string property whose description guides the model's content.
    /// </summary>
    private static JsonObject StringProperty(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description
    };

    /// <summary>
    /// Helper for an array-of-strings property; the items schema keeps every entry a string.
    /// </summary>
    private static JsonObject StringArrayProperty(string description) => new()
    {
        ["type"] = "array",
        ["description"] = description,
        ["items"] = new JsonObject { ["type"] = "string" }
    };

    /// <summary>
    /// Describes each requested command. Kind is limited by enum to ten values, and timeout_seconds
    /// must be an integer from 1 to 3600. All ten fields are required, so the model must always
    /// supply every one, artifact_name included. The result is deserialized into AIExecutionRequest
    /// through the ExecutionRequests property.
    /// </summary>
    private static JsonObject ExecutionRequestsProperty() => new()
    {
        ["type"] = "array",
        ["description"] = "Concrete Spark commands requested from the Engineer Kernel, or an empty array.",
        ["items"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["spark_hint"] = StringProperty("Friendly Spark name or hostname selected from the supplied runtime catalog."),
                ["kind"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Use StageAttachment for inbound Anvil files. Use WriteFile with [relativePath, UTF8 content]; Forge calculates SHA-256. Use ReadArtifact/SearchArtifact for preserved output, Terminal for commands, and Ssh only onward.",
                    ["enum"] = new JsonArray("StageAttachment", "WriteFile", "ReadArtifact", "SearchArtifact", "Terminal", "Ssh", "Git", "Build", "Test", "Deploy")
                },
                ["working_directory"] = StringProperty("The selected Spark working directory. Preferred workspaces guide selection but are not an access restriction."),
                ["executable"] = StringProperty("Executable name. Use an empty string only for Git or Ssh kinds."),
                ["arguments"] = StringArrayProperty("Exact process arguments, one array item per argument. For Ssh only, the first item is the different onward remote hostname."),
                ["timeout_seconds"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 3600 },
                ["purpose"] = StringProperty("Concise operational purpose shown in the audit and approval UI."),
                ["changes_state"] = new JsonObject { ["type"] = "boolean" },
                ["requires_director_approval"] = new JsonObject { ["type"] = "boolean" },
                ["artifact_name"] = StringProperty("Optional safe filename for preserving standard output as an immutable Spark artifact without changing the inspected system.")
            },
            ["required"] = new JsonArray("spark_hint", "kind", "working_directory", "executable", "arguments", "timeout_seconds", "purpose", "changes_state", "requires_director_approval", "artifact_name"),
            ["additionalProperties"] = false
        }
    };

    /// <summary>
    /// Produces the "input" text as headed sections. The extracted direction always comes first, so
    /// it leads the prompt. Current conversation appears twice: once as that extracted direction,
    /// and again in full under its own heading. Every section is always written, with "(none)"
    /// marking an empty one, so the model sees the same layout every turn.
    /// </summary>
    private static string BuildWorkingMemoryPrompt(WorkingMemoryPackage memory)
    {
        var builder = new StringBuilder();
        Append(builder, "AUTHORITATIVE CURRENT DIRECTION (TARGET LOCK FOR THIS GO)", AuthoritativeDirection(memory.CurrentConversation));
        Append(builder, "ENGINEER IDENTITY", memory.EngineerIdentity);
        Append(builder, "RULES OF ENGAGEMENT", memory.RulesOfEngagement);
        Append(builder, "CURRENT WORK", memory.CurrentWork);
        Append(builder, "CURRENT ACCEPTANCE CRITERIA", memory.CurrentAcceptanceCriteria);
        Append(builder, "CURRENT CONVERSATION", memory.CurrentConversation);
        Append(builder, "CURRENT FILES", memory.CurrentFiles);
        Append(builder, "CURRENT BRANCH", memory.CurrentBranch);
        Append(builder, "CURRENT QUESTIONS", memory.CurrentQuestions);
        Append(builder, "RELEVANT LONG-TERM CONTEXT", memory.RelevantLongTermContext);
        Append(builder, "VERIFIED ENGINEERING FACTS", memory.VerifiedEngineeringFacts);
        Append(builder, "RECENT VERIFIED HISTORY", memory.RecentVerifiedHistory);
        Append(builder, "OPEN DECISIONS", memory.OpenDecisions);
        Append(builder, "RECENT DECISIONS", memory.RecentDecisions);
        Append(builder, "RECENT ENGINEERING HISTORY", memory.RecentEngineeringHistory);
        return builder.ToString();
    }

    /// <summary>
    /// Prefers the last entry with the AUTHORITATIVE prefix anywhere in the conversation, even if a
    /// plain "Engineering Director:" entry came after it. Only when none exists does it fall back
    /// to the last Director entry. For example, ["Engineering Director: check logs", "Engineering
    /// Director: restart api"] yields "restart api". A matched entry always begins with its prefix,
    /// so the whitespace test is true only when nothing matched.
    /// </summary>
    private static string AuthoritativeDirection(IReadOnlyList<string> conversation)
    {
        var latest = conversation.LastOrDefault(item => item.StartsWith("AUTHORITATIVE CURRENT DIRECTOR DIRECTION:", StringComparison.OrdinalIgnoreCase))
            ?? conversation.LastOrDefault(item => item.StartsWith("Engineering Director:", StringComparison.OrdinalIgnoreCase));
        // The prefix is re-tested to pick which length to slice off, because latest may have come
        // from either search; the slice then drops that prefix and trims the rest.
        return string.IsNullOrWhiteSpace(latest)
            ? "No explicit Engineering Director direction was preserved."
            : latest.StartsWith("AUTHORITATIVE CURRENT DIRECTOR DIRECTION:", StringComparison.OrdinalIgnoreCase)
                ? latest["AUTHORITATIVE CURRENT DIRECTOR DIRECTION:".Length..].Trim()
                : latest["Engineering Director:".Length..].Trim();
    }

    /// <summary>
    /// Writes a blank line, the heading, then the trimmed value, or "(none)" when the value is
    /// null, empty or whitespace.
    /// </summary>
    private static void Append(StringBuilder builder, string heading, string value) =>
        builder.AppendLine().AppendLine(heading).AppendLine(string.IsNullOrWhiteSpace(value) ? "(none)" : value.Trim());

    /// <summary>
    /// List form: writes one "- " bullet per entry, untrimmed and including blank entries, or a
    /// single "(none)" for an empty list.
    /// </summary>
    private static void Append(StringBuilder builder, string heading, IReadOnlyList<string> values)
    {
        builder.AppendLine().AppendLine(heading);
        if (values.Count == 0) builder.AppendLine("(none)");
        else foreach (var value in values) builder.Append("- ").AppendLine(value);
    }

    /// <summary>
    /// Walks the output items in order and returns the first output_text part. If a refusal part
    /// comes before any text, it throws instead, even if text appears later. Items without a
    /// content array are skipped.
    /// </summary>
    private static string ReadOutputText(JsonElement root)
    {
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("OpenAI response did not contain model output.");
        }

        foreach (var item in output.EnumerateArray())
        {
            if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) continue;
            foreach (var part in content.EnumerateArray())
            {
                // The type check runs again in the next if with the same out variable, so a part
                // that is neither refusal nor output_text is simply passed over.
                if (part.TryGetProperty("type", out var type) && type.GetString() == "refusal")
                {
                    var refusal = part.TryGetProperty("refusal", out var refusalElement) ? refusalElement.GetString() : null;
                    throw new InvalidDataException($"OpenAI declined the reasoning request: {refusal ?? "no reason supplied"}");
                }
                if (part.TryGetProperty("type", out type) && type.GetString() == "output_text" &&
                    part.TryGetProperty("text", out var text))
                {
                    // GetString returns null for a JSON null text, which is reported as empty
                    // output rather than passed to the deserializer.
                    return text.GetString() ?? throw new InvalidDataException("OpenAI returned empty output text.");
                }
            }
        }

        // Reached only when no part held text or a refusal. The diagnostic collects the response
        // status, incomplete_details.reason if present, and the type of each output item, so an
        // output-limit cut-off, for example, shows up in the message.
        var status = root.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : "unknown";
        var reason = root.TryGetProperty("incomplete_details", out var details) &&
                     details.ValueKind == JsonValueKind.Object &&
                     details.TryGetProperty("reason", out var reasonElement)
            ? reasonElement.GetString()
            : null;
        // The output array is enumerated a second time here; items without a string type show as
        // "unknown", and blank types are dropped from the list.
        var outputTypes = output.EnumerateArray()
            .Select(item => item.TryGetProperty("type", out var type) ? type.GetString() : "unknown")
            .Where(type => !string.IsNullOrWhiteSpace(type));
        throw new InvalidDataException(
            $"OpenAI returned no director-facing output (status: {status}; reason: {reason ?? "not supplied"}; output: {string.Join(", ", outputTypes)}). " +
            "No engineering knowledge was promoted. Retry with a shorter direction or review the provider model and output limit.");
    }

    /// <summary>
    /// Returns 0 when the parent is not an object, the property is missing, or its value is not an
    /// integer that fits Int32. For example, 12.5 or 3000000000 both give 0.
    /// </summary>
    internal static int ReadInt32(JsonElement parent, string propertyName) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(propertyName, out var value) &&
        value.TryGetInt32(out var result)
            ? result
            : 0;

    /// <summary>
    /// Extracts error.message from an API error body. A body that is not JSON, or lacks either
    /// property, gives the fixed fallback text instead of throwing, so the HTTP failure above keeps
    /// its status code.
    /// </summary>
    internal static string ReadApiError(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.GetProperty("error").GetProperty("message").GetString() ?? "No error detail supplied.";
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException)
        {
            return "No error detail supplied.";
        }
    }

    /// <summary>
    /// Shape of the model's JSON reply. The four non-list strings are validated after
    /// deserialization, and the list properties are defaulted to empty arrays by ReasonAsync when
    /// absent.
    /// </summary>
    internal sealed record StructuredReasoning(
        string Message,
        string Assessment,
        IReadOnlyList<string> Concerns,
        IReadOnlyList<string> Questions,
        [property: System.Text.Json.Serialization.JsonPropertyName("recommended_next_action")] string RecommendedNextAction,
        [property: System.Text.Json.Serialization.JsonPropertyName("impact_areas")] IReadOnlyList<string> ImpactAreas,
        [property: System.Text.Json.Serialization.JsonPropertyName("durable_updates")] IReadOnlyList<string> DurableUpdates,
        [property: System.Text.Json.Serialization.JsonPropertyName("execution_requests")] IReadOnlyList<AIExecutionRequest> ExecutionRequests,
        string Readiness);
}
