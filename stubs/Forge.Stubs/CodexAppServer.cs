// Stand-in for the Codex CLI's "codex app-server" mode, which Forge.AI.Codex's CodexProvider starts
// and talks JSON-RPC to, one JSON object a line on standard input and output. Not Codex: the
// "agent" reads the Director's direction from the Working Memory prompt, calls the host's
// list_sparks tool, runs one read-only command ("git status --short") on the first Spark listed
// through the host's execute tool, and reports what the tools returned in the output schema it was
// given. Token counts are word counts; the account usage is the share of the current five-hour
// window that has passed. Run as "Forge.Stubs app-server"; point Hammer here with
// FORGE_CODEX_CLI=<path of Forge.Stubs or Forge.Stubs.dll>.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Forge.Stubs;

public static class CodexAppServer
{
    public static async Task RunAsync(TextReader input, TextWriter output)
    {
        var tools = new HashSet<string>(StringComparer.Ordinal);
        string? line;
        while ((line = await input.ReadLineAsync()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var message = JsonNode.Parse(line)!;
            var id = message["id"]?.DeepClone();
            var parameters = message["params"];
            switch (message["method"]?.GetValue<string>())
            {
                case "initialize":
                    await WriteAsync(output, new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["userAgent"] = "forge-codex-stand-in" } });
                    break;
                case "account/rateLimits/read":
                    var window = TimeSpan.FromHours(5);
                    var now = DateTimeOffset.UtcNow;
                    var windowStart = new DateTimeOffset(now.UtcTicks - now.UtcTicks % window.Ticks, TimeSpan.Zero);
                    await WriteAsync(output, new JsonObject
                    {
                        ["id"] = id,
                        ["result"] = new JsonObject
                        {
                            ["rateLimits"] = new JsonObject
                            {
                                ["primary"] = new JsonObject
                                {
                                    ["usedPercent"] = Math.Round((now - windowStart) / window * 100, 1),
                                    ["windowDurationMins"] = (long)window.TotalMinutes,
                                    ["resetsAt"] = (windowStart + window).ToUnixTimeSeconds()
                                },
                                ["availableResets"] = 0,
                                ["planType"] = "stand-in"
                            }
                        }
                    });
                    break;
                case "thread/start":
                    tools.Clear();
                    foreach (var tool in parameters?["dynamicTools"]?.AsArray() ?? [])
                        if (tool?["name"]?.GetValue<string>() is { } name) tools.Add(name);
                    await WriteAsync(output, new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["thread"] = new JsonObject { ["id"] = "thr_" + Guid.NewGuid().ToString("N") } } });
                    break;
                case "turn/start":
                    var turnId = "turn_" + Guid.NewGuid().ToString("N");
                    await WriteAsync(output, new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "inProgress" } } });
                    await RunTurnAsync(input, output, tools, turnId, parameters);
                    break;
                default:
                    // Notifications (no id) need no answer; an unknown request is refused.
                    if (id is not null)
                        await WriteAsync(output, new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"The Codex stand-in has no method {message["method"]}." } });
                    break;
            }
        }
    }

    private static async Task RunTurnAsync(TextReader input, TextWriter output, HashSet<string> tools, string turnId, JsonNode? parameters)
    {
        var prompt = parameters?["input"]?[0]?["text"]?.GetValue<string>() ?? string.Empty;
        var direction = Regex.Match(prompt, @"AUTHORITATIVE CURRENT DIRECTION \(TARGET LOCK FOR THIS GO\)\r?\n(?<text>.+)").Groups["text"].Value.Trim();
        var findings = new List<string>();
        string? spark = null, workspace = null;
        if (tools.Contains("list_sparks"))
        {
            var catalog = await CallToolAsync(input, output, "list_sparks", new JsonObject());
            // Catalog lines read "Name | Host=... | PreferredWorkspaces=a, b".
            var first = catalog.Split('\n').FirstOrDefault(item => item.Contains(" | ", StringComparison.Ordinal));
            spark = first?.Split(" | ")[0].Trim();
            workspace = first is null ? null : Regex.Match(first, @"PreferredWorkspaces=(?<path>[^,|]+)").Groups["path"].Value.Trim();
            findings.Add(spark is null ? "list_sparks returned no Spark" : $"list_sparks returned {spark}");
        }
        if (spark is not null && tools.Contains("execute"))
        {
            var result = await CallToolAsync(input, output, "execute", new JsonObject
            {
                ["spark_hint"] = spark,
                ["kind"] = "Terminal",
                ["working_directory"] = string.IsNullOrEmpty(workspace) ? "." : workspace,
                ["executable"] = "git",
                ["arguments"] = new JsonArray("status", "--short"),
                ["timeout_seconds"] = 60,
                ["purpose"] = "Inspect the working tree for: " + direction,
                ["changes_state"] = false,
                ["requires_director_approval"] = false,
                ["artifact_name"] = string.Empty
            });
            findings.Add($"execute on {spark} returned: {result.Split('\n')[0].Trim()}");
        }

        var message = $"Codex stand-in acted on \"{direction}\". {string.Join("; ", findings)}.";
        var answer = new JsonObject
        {
            ["message"] = message,
            ["assessment"] = findings.Count == 0 ? "No tool was offered, so nothing was inspected." : $"{findings.Count} tool call(s) were made.",
            ["concerns"] = new JsonArray(),
            ["questions"] = new JsonArray(),
            ["recommended_next_action"] = spark is null ? "Enrol or start a Spark before this direction can be inspected." : $"Continue \"{direction}\" from the state of {spark}.",
            ["impact_areas"] = new JsonArray(),
            ["durable_updates"] = new JsonArray(),
            ["execution_requests"] = new JsonArray(),
            ["readiness"] = spark is null ? "blocked" : direction.Length == 0 || direction.EndsWith('?') ? "needs_direction" : "ready"
        }.ToJsonString();
        await WriteAsync(output, new JsonObject { ["method"] = "item/completed", ["params"] = new JsonObject { ["item"] = new JsonObject { ["type"] = "agentMessage", ["text"] = answer } } });
        await WriteAsync(output, new JsonObject
        {
            ["method"] = "thread/tokenUsage/updated",
            ["params"] = new JsonObject { ["tokenUsage"] = new JsonObject { ["total"] = new JsonObject { ["inputTokens"] = Words(prompt), ["outputTokens"] = Words(answer) } } }
        });
        await WriteAsync(output, new JsonObject { ["method"] = "turn/completed", ["params"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "completed" } } });
    }

    /// <summary>Asks the client to run a tool and waits for its answer.</summary>
    private static async Task<string> CallToolAsync(TextReader input, TextWriter output, string tool, JsonObject arguments)
    {
        var callId = "call_" + Guid.NewGuid().ToString("N");
        await WriteAsync(output, new JsonObject { ["id"] = callId, ["method"] = "item/tool/call", ["params"] = new JsonObject { ["callId"] = callId, ["tool"] = tool, ["arguments"] = arguments } });
        string? line;
        while ((line = await input.ReadLineAsync()) is not null)
        {
            var reply = JsonNode.Parse(line);
            if (reply?["id"]?.GetValue<string>() == callId)
                return string.Join('\n', (reply["result"]?["contentItems"]?.AsArray() ?? []).Select(item => item?["text"]?.GetValue<string>()));
        }
        throw new EndOfStreamException("The client closed before answering a tool call.");
    }

    private static int Words(string text) => Regex.Matches(text, @"\S+").Count;

    private static async Task WriteAsync(TextWriter output, JsonObject message)
    {
        await output.WriteLineAsync(message.ToJsonString());
        await output.FlushAsync();
    }
}
