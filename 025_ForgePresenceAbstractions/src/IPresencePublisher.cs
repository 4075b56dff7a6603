namespace Forge.Presence.Abstractions;

/// <summary>
/// Publish an ephemeral presence snapshot.
/// </summary>
public interface IPresencePublisher
{
    /// <summary>Publishes the specified presence snapshot.</summary>
    Task PublishPresenceAsync(
        PresenceSnapshot snapshot,
        CancellationToken cancellationToken = default);
}
