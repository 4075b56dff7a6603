/*
 * Delivers messages in process to every current subscriber. Subscribers are kept in a locked list,
 * and disposing the handle returned by Subscribe removes that handler again.
 */
using Forge.Domain;
using Forge.Messaging.Abstractions;

namespace Forge.Simulation;

public sealed class InMemoryMessageBus : IMessageBus
{
    private readonly object _gate = new();
    private readonly List<Func<ForgeMessage, Task>> _handlers = [];

    public IDisposable Subscribe(Func<ForgeMessage, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        lock (_gate)
        {
            _handlers.Add(handler);
        }

        return new Subscription(this, handler);
    }

    /// <summary>
    /// Handlers are copied under the lock and then awaited one at a time outside it, so a handler
    /// may subscribe or unsubscribe without changing this delivery. Cancellation is checked before
    /// each handler, and an exception from one handler stops delivery to the rest.
    /// </summary>
    public async Task PublishAsync(ForgeMessage message, CancellationToken cancellationToken = default)
    {
        Func<ForgeMessage, Task>[] handlers;

        lock (_gate)
        {
            handlers = _handlers.ToArray();
        }

        foreach (var handler in handlers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await handler(message).ConfigureAwait(false);
        }
    }

    private void Unsubscribe(Func<ForgeMessage, Task> handler)
    {
        lock (_gate)
        {
            // Removes one matching entry, so a handler subscribed twice needs two disposals.
            _handlers.Remove(handler);
        }
    }

    private sealed class Subscription(InMemoryMessageBus owner, Func<ForgeMessage, Task> handler) : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Later Dispose calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            owner.Unsubscribe(handler);
            _disposed = true;
        }
    }
}
