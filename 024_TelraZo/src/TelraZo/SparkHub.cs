using System.Collections.Concurrent;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Microsoft.AspNetCore.SignalR;

namespace TelraZo;

/// <summary>
/// The connection an enrolled Spark keeps open to its Anvil. The Spark names itself with the
/// "sparkId" query value and proves it with the X-Forge-Spark-Credential header, the credential
/// enrolment returned; a connection that is not an approved Spark with that credential is closed.
/// </summary>
public sealed class SparkHub(ISparkRegistry sparks, SparkExecutionBroker broker) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var request = Context.GetHttpContext()!.Request;
        var credential = request.Headers["X-Forge-Spark-Credential"].ToString();
        if (!Guid.TryParse(request.Query["sparkId"], out var sparkId) || string.IsNullOrWhiteSpace(credential) ||
            !await sparks.RecordHeartbeatAsync(sparkId, Program.HashSecret(credential), DateTimeOffset.UtcNow, Context.ConnectionAborted))
        {
            Context.Abort();
            return;
        }
        broker.Connected(sparkId, Context);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (broker.Disconnected(Context) is { } sparkId)
            await sparks.RecordDisconnectedAsync(sparkId, DateTimeOffset.UtcNow);
        await base.OnDisconnectedAsync(exception);
    }
}

/// <summary>
/// Relays execution requests to the Spark connected to /hubs/spark, which answers the "Execute"
/// invocation with its SparkExecutionResult.
/// </summary>
public sealed class SparkExecutionBroker(IHubContext<SparkHub> hub, ISparkRegistry sparks)
{
    private readonly ConcurrentDictionary<Guid, HubCallerContext> connections = new();

    internal void Connected(Guid sparkId, HubCallerContext context)
    {
        // A Spark that reconnects replaces its older connection.
        if (connections.TryGetValue(sparkId, out var previous)) previous.Abort();
        connections[sparkId] = context;
    }

    internal Guid? Disconnected(HubCallerContext context)
    {
        var entry = connections.FirstOrDefault(pair => pair.Value.ConnectionId == context.ConnectionId);
        return entry.Value is not null && connections.TryRemove(entry) ? entry.Key : null;
    }

    /// <summary>
    /// Throws InvalidOperationException when the Spark is not connected. A Spark no longer approved
    /// in the registry, revoked there by TelraZo Administration too, is dropped first.
    /// </summary>
    public async Task<SparkExecutionResult> ExecuteAsync(SparkExecutionRequest request, CancellationToken cancellationToken)
    {
        if (await sparks.GetSparkAsync(request.SparkId, cancellationToken) is not { State: SparkEnrollmentState.Approved }) Revoked(request.SparkId);
        if (!connections.TryGetValue(request.SparkId, out var connection))
            throw new InvalidOperationException("The Spark is not connected to this Anvil.");
        return await hub.Clients.Client(connection.ConnectionId).InvokeAsync<SparkExecutionResult>("Execute", request, cancellationToken);
    }

    /// <summary>
    /// A revoked Spark is disconnected at once and gets no further requests.
    /// </summary>
    public void Revoked(Guid sparkId)
    {
        if (connections.TryRemove(sparkId, out var connection)) connection.Abort();
    }
}
