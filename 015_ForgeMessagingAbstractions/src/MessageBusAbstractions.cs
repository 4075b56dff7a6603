/*
 * Declares two interfaces for moving ForgeMessage values: a bus that publishes to subscribed async
 * handlers, and a transport that connects, sends and streams received messages.
 */
using Forge.Domain;

namespace Forge.Messaging.Abstractions;

public interface IMessageBus
{
    /// <summary>
    /// The subscription is handed back as an IDisposable.
    /// </summary>
    IDisposable Subscribe(Func<ForgeMessage, Task> handler);
    Task PublishAsync(ForgeMessage message, CancellationToken cancellationToken = default);
}

public interface IRelayTransport
{
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task SendAsync(ForgeMessage message, CancellationToken cancellationToken = default);
    IAsyncEnumerable<ForgeMessage> ReceiveAsync(CancellationToken cancellationToken = default);
}
