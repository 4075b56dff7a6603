using Forge.AI.Abstractions;
using Forge.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Forge.Tests.Kernel;

/// <summary>The outside-service stand-in hosted in-process on a free loopback port.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);

    public static async Task<StandInServer> StartAsync()
    {
        var server = new StandInServer();
        await server._app.StartAsync();
        return server;
    }

    public Uri Address(string path) => new(new Uri(_app.Urls.First()), path);

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    public sealed class Secrets(string key) : ISecretProvider
    {
        public Task<string> ResolveAsync(Guid organizationId, string secretReference, CancellationToken cancellationToken = default) => Task.FromResult(key);
    }
}
