/*
 * Turns an execution context into a request body through OpenAIProvider and plays it out against a
 * Codex app-server process that lives only for the call. ReasonAsync starts a thread carrying the
 * host tools and starts one turn. It then pulls messages until the turn completes, answering tool
 * calls through ICodexExecutionToolHost and keeping the last agent message and the running token
 * totals. The nested CodexAppServer owns the process and numbers the requests. It parks any
 * message that arrives while a request awaits its answer, so ReadAsync hands it out later in
 * order. ReadAccountUsageAsync uses the same wrapper for a single rate-limit request.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Forge.AI.Abstractions;
using Forge.AI.OpenAI;

namespace Forge.AI.Codex;

/// <summary>
/// Reasons through the local Codex agent (the Codex CLI signed in to the Director's account). Each
/// call starts "codex app-server" and talks JSON-RPC to it, one JSON object a line on its standard
/// input and output: initialize, thread/start with the two host tools (list_sparks, execute),
/// turn/start with the Working Memory prompt and the reasoning schema as output schema. While the
/// turn runs, the agent calls the tools (item/tool/call), which the host answers; the turn ends
/// with the agent's last message, the structured reasoning. The instructions, prompt and schema
/// are the ones OpenAIProvider sends. The CLI is FORGE_CODEX_CLI, else "codex" on the PATH; a .dll
/// is run with dotnet.
/// </summary>
public sealed class CodexProvider : IAIProvider
{
    /// <summary>
    /// Web defaults match property names without regard to case and use camel case. This applies
    /// both to the structured reasoning and to the execute tool's arguments.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly ICodexExecutionToolHost _toolHost;
    private readonly string? _cliPath;

    public CodexProvider(ICodexExecutionToolHost toolHost, string? cliPath = null)
    {
        _toolHost = toolHost;
        _cliPath = cliPath;
    }

    /// <summary>The kernel labels this provider's telemetry "Codex (Local)" by this name.</summary>
    public string Name => "Codex";

    public async Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the Codex profile is accepted, in any letter case. Any other profile throws before
        // a process is started.
        if (!string.Equals(context.ProviderProfile, "Codex", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"{nameof(CodexProvider)} cannot execute provider profile '{context.ProviderProfile}'.");

        // The body supplies the instructions, the input text and the JSON schema. The execute
        // tool's schema is cut from the properties of one execution_requests item, so its
        // arguments deserialize as a single AIExecutionRequest.
        var body = OpenAIProvider.BuildRequestBody(context);
        // await using ends the CLI process when the call returns or throws, including on
        // cancellation.
        await using var cli = await CodexAppServer.StartAsync(_cliPath, cancellationToken);
        var threadParameters = new JsonObject
        {
            ["baseInstructions"] = body["instructions"]!.GetValue<string>() + ToolInstructions,
            ["dynamicTools"] = new JsonArray(
                Tool("list_sparks", "List the approved, online Sparks of the engineer's Anvil.", new JsonObject()),
                Tool("execute", "Run one operation on a Spark through the Engineer Kernel and return its verified result.",
                    body["text"]!["format"]!["schema"]!["properties"]!["execution_requests"]!["items"]!["properties"]!.DeepClone()))
        };
        // "default" leaves the model to the signed-in Codex account.
        if (!string.IsNullOrWhiteSpace(context.Model) && !context.Model.Equals("default", StringComparison.OrdinalIgnoreCase))
            threadParameters["model"] = context.Model;
        var thread = await cli.RequestAsync("thread/start", threadParameters, cancellationToken);
        var threadId = thread["thread"]?["id"]?.GetValue<string>() ?? throw new InvalidDataException("Codex started no thread.");
        // The turn/start answer itself is ignored; the turn's progress and result arrive as the
        // notifications read below.
        await cli.RequestAsync("turn/start", new JsonObject
        {
            ["threadId"] = threadId,
            ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = body["input"]!.GetValue<string>() }),
            ["outputSchema"] = body["text"]!["format"]!["schema"]!.DeepClone()
        }, cancellationToken);

        // Each completed agentMessage overwrites the previous one, so the turn's last message is
        // the one parsed.
        string? finalMessage = null;
        // Usage notifications carry running totals, so each one replaces the counts. A missing
        // field keeps the previous value.
        int inputTokens = 0, outputTokens = 0;
        while (true)
        {
            var message = await cli.ReadAsync(cancellationToken);
            var method = message["method"]?.GetValue<string>();
            var parameters = message["params"];
            // Only a tool call that carries an id is answered, because the reply has to echo that
            // id.
            if (method == "item/tool/call" && message["id"] is { } id)
            {
                var (text, success) = await CallToolAsync(context, parameters, cancellationToken);
                await cli.RespondAsync(id, new JsonObject
                {
                    ["contentItems"] = new JsonArray(new JsonObject { ["type"] = "inputText", ["text"] = text }),
                    ["success"] = success
                }, cancellationToken);
            }
            else if (method == "item/completed" && parameters?["item"] is { } item && item["type"]?.GetValue<string>() == "agentMessage")
            {
                finalMessage = item["text"]?.GetValue<string>();
            }
            else if (method == "thread/tokenUsage/updated" && parameters?["tokenUsage"]?["total"] is { } total)
            {
                inputTokens = total["inputTokens"]?.GetValue<int>() ?? inputTokens;
                outputTokens = total["outputTokens"]?.GetValue<int>() ?? outputTokens;
            }
            else if (method == "turn/completed")
            {
                var turn = parameters?["turn"];
                // A turn without a status counts as finished. Any status other than completed
                // throws, with the error message if one was given.
                if (turn?["status"]?.GetValue<string>() is { } status && status != "completed")
                    throw new InvalidOperationException($"The Codex turn ended {status}: {turn["error"]?["message"]?.GetValue<string>() ?? "no reason given"}.");
                break;
            }
        }

        // A turn that ended without an agent message, or whose message deserializes to null, fails
        // here instead of yielding an empty result.
        var structured = JsonSerializer.Deserialize<OpenAIProvider.StructuredReasoning>(
                finalMessage ?? throw new InvalidDataException("Codex finished the turn without a final message."), SerializerOptions)
            ?? throw new InvalidDataException("Codex returned an empty structured reasoning result.");
        // Message, assessment, recommended next action and readiness are required. The lists may
        // be missing and become empty.
        if (string.IsNullOrWhiteSpace(structured.Message) ||
            string.IsNullOrWhiteSpace(structured.Assessment) ||
            string.IsNullOrWhiteSpace(structured.RecommendedNextAction) ||
            string.IsNullOrWhiteSpace(structured.Readiness))
        {
            throw new InvalidDataException("Codex returned incomplete structured engineering reasoning.");
        }

        return new AIReasoningResult(
            structured.Message.Trim(),
            inputTokens,
            outputTokens,
            DateTimeOffset.UtcNow,
            structured.Assessment.Trim(),
            structured.ImpactAreas ?? [],
            structured.DurableUpdates ?? [],
            structured.RecommendedNextAction.Trim(),
            structured.Readiness.Trim(),
            structured.ExecutionRequests ?? []);
    }

    /// <summary>Reads the usage window of the signed-in Codex account (account/rateLimits/read).</summary>
    public static async Task<CodexAccountUsage> ReadAccountUsageAsync(string? cliPath = null, CancellationToken cancellationToken = default)
    {
        await using var cli = await CodexAppServer.StartAsync(cliPath, cancellationToken);
        var limits = (await cli.RequestAsync("account/rateLimits/read", new JsonObject(), cancellationToken))["rateLimits"]
            ?? throw new InvalidDataException("Codex returned no account usage.");
        var primary = limits["primary"];
        // Usage is reported as the percentage remaining: 37.4 used gives 62.6, rounded to 63. A
        // missing primary window counts as 0 used, so 100 remain, and more than 100 used clamps to
        // 0. Math.Round rounds halves to even, so 62.5 becomes 62.
        var usedPercent = primary?["usedPercent"]?.GetValue<double>() ?? 0;
        // A missing window length becomes a zero TimeSpan, a missing reset time null, a missing
        // reset count 0 and a missing plan type "unknown". resetsAt is read as Unix seconds.
        return new CodexAccountUsage(
            (int)Math.Clamp(Math.Round(100 - usedPercent), 0, 100),
            TimeSpan.FromMinutes(primary?["windowDurationMins"]?.GetValue<long>() ?? 0),
            primary?["resetsAt"]?.GetValue<long>() is { } resetsAt ? DateTimeOffset.FromUnixTimeSeconds(resetsAt) : null,
            limits["availableResets"]?.GetValue<long>() ?? 0,
            limits["planType"]?.GetValue<string>() ?? "unknown");
    }

    /// <summary>
    /// The literal starts with an empty line, so appending it to the instructions puts this text on
    /// a line of its own.
    /// </summary>
    private const string ToolInstructions = """

You are running as the local Codex agent of Forge Hammer. Do not run commands on this workstation. Carry out every Spark operation yourself through the execute tool, whose arguments have the shape of one execution request; list_sparks gives the live catalog. Use each tool result as verified evidence. Return execution_requests as an empty array: every operation you need has already run through execute.
""";

    /// <summary>
    /// Wraps the given properties in an object schema. list_sparks passes an empty properties
    /// object, so it takes no arguments.
    /// </summary>
    private static JsonObject Tool(string name, string description, JsonNode properties) => new()
    {
        ["name"] = name,
        ["description"] = description,
        ["inputSchema"] = new JsonObject { ["type"] = "object", ["properties"] = properties }
    };

    /// <summary>
    /// A failed tool call is reported back to the agent as an unsuccessful result so it can recover;
    /// only cancellation ends the turn.
    /// </summary>
    private async Task<(string Text, bool Success)> CallToolAsync(AIExecutionContext context, JsonNode? parameters, CancellationToken cancellationToken)
    {
        // The tool name is read before the try so the failure text can name it. An unknown name
        // returns an unsuccessful result instead of throwing.
        var tool = parameters?["tool"]?.GetValue<string>();
        try
        {
            return tool switch
            {
                "list_sparks" => (await _toolHost.ListSparksAsync(context, cancellationToken), true),
                "execute" => (await _toolHost.ExecuteAsync(context,
                    parameters?["arguments"]?.Deserialize<AIExecutionRequest>(SerializerOptions)
                        ?? throw new InvalidDataException("The execute tool needs an execution request."),
                    cancellationToken), true),
                _ => ($"Unknown tool '{tool}'. Use list_sparks or execute.", false)
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return ($"{tool} failed: {exception.Message}", false);
        }
    }

    /// <summary>One "codex app-server" process and its JSON-RPC lines.</summary>
    private sealed class CodexAppServer : IAsyncDisposable
    {
        private readonly Process _process;
        private readonly Queue<JsonNode> _pending = new();
        private int _nextId;

        private CodexAppServer(Process process) => _process = process;

        public static async Task<CodexAppServer> StartAsync(string? cliPath, CancellationToken cancellationToken)
        {
            // An explicit path wins over FORGE_CODEX_CLI, which in turn wins over a bare codex
            // found by the system.
            var path = cliPath ?? Environment.GetEnvironmentVariable("FORGE_CODEX_CLI") ?? "codex";
            var runWithDotnet = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var start = new ProcessStartInfo(runWithDotnet ? "dotnet" : path)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // For a .dll the path becomes dotnet's first argument, so the command runs as dotnet
            // with the path and then app-server.
            if (runWithDotnet) start.ArgumentList.Add(path);
            start.ArgumentList.Add("app-server");
            Process process;
            try
            {
                // Process.Start can return null. That case, and a Win32Exception from a missing
                // executable, both surface as InvalidOperationException.
                process = Process.Start(start) ?? throw new InvalidOperationException("The Codex CLI did not start.");
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                throw new InvalidOperationException($"The Codex CLI '{path}' could not be started. Install it or set FORGE_CODEX_CLI. {exception.Message}", exception);
            }
            // Standard error is drained so a talkative CLI never blocks on a full pipe.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            var server = new CodexAppServer(process);
            await server.RequestAsync("initialize", new JsonObject
            {
                ["clientInfo"] = new JsonObject { ["name"] = "forge_hammer", ["title"] = "Forge Hammer", ["version"] = "1.0.0" }
            }, cancellationToken);
            // The initialized notification carries no id, so nothing waits for an answer. It is
            // sent only after initialize has been answered.
            await server.WriteAsync(new JsonObject { ["method"] = "initialized" }, cancellationToken);
            return server;
        }

        /// <summary>Sends a request and waits for its answer; other messages meanwhile are kept for ReadAsync.</summary>
        public async Task<JsonNode> RequestAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
        {
            // Ids start at 1 for each process and are only compared with the ids of answers.
            var id = ++_nextId;
            await WriteAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters }, cancellationToken);
            while (true)
            {
                var message = await ReadLineAsync(cancellationToken);
                // An answer has no method and a numeric id equal to the request's. Server requests
                // such as tool calls carry a method, so they are queued even when their id
                // matches.
                if (message["method"] is null && message["id"]?.GetValueKind() == JsonValueKind.Number && message["id"]!.GetValue<int>() == id)
                {
                    if (message["error"] is { } error)
                        throw new InvalidOperationException($"Codex refused {method}: {error["message"]?.GetValue<string>() ?? error.ToJsonString()}");
                    return message["result"] ?? new JsonObject();
                }
                // Queued messages keep their arrival order, and ReadAsync hands them out before
                // any new line is read.
                _pending.Enqueue(message);
            }
        }

        public async Task<JsonNode> ReadAsync(CancellationToken cancellationToken) =>
            _pending.TryDequeue(out var message) ? message : await ReadLineAsync(cancellationToken);

        /// <summary>
        /// The id is deep-cloned because a JsonNode can belong to only one parent.
        /// </summary>
        public Task RespondAsync(JsonNode id, JsonObject result, CancellationToken cancellationToken) =>
            WriteAsync(new JsonObject { ["id"] = id.DeepClone(), ["result"] = result }, cancellationToken);

        private async Task WriteAsync(JsonObject message, CancellationToken cancellationToken)
        {
            // Each message is one line. Flushing makes the CLI see it at once instead of waiting
            // on a buffer.
            await _process.StandardInput.WriteLineAsync(message.ToJsonString().AsMemory(), cancellationToken);
            await _process.StandardInput.FlushAsync(cancellationToken);
        }

        private async Task<JsonNode> ReadLineAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // End of output means the CLI has exited, which ends the call with an exception.
                var line = await _process.StandardOutput.ReadLineAsync(cancellationToken)
                    ?? throw new InvalidOperationException("The Codex CLI closed before the turn finished.");
                // Blank lines are skipped; any other line must be a complete JSON value.
                if (!string.IsNullOrWhiteSpace(line)) return JsonNode.Parse(line)!;
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Closing standard input lets the CLI end on its own; after two seconds the
                // process and its children are killed. An InvalidOperationException raised while
                // shutting down is ignored, so the process object is still disposed.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(2000)) _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            await Task.CompletedTask;
            _process.Dispose();
        }
    }
}
