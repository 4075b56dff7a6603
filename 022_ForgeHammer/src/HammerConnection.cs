/*
 * Builds everything one Anvil session needs: remote stores scoped to the session's organization, a
 * project target harness, and an engineer kernel whose AI provider routes requests to OpenAI,
 * Anthropic or Codex. The constructor calls CreateProvider, which also stores the selectable
 * provider that UseLocalCodex later reads and writes. Dispose releases the shared provider
 * HttpClient and then the Anvil client.
 */
using Forge.AI.Anthropic;
using Forge.AI.Abstractions;
using Forge.AI.Codex;
using Forge.AI.OpenAI;
using Forge.Domain;
using Forge.Operations;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed class HammerConnection : IDisposable
{
    private SelectableAIProvider? _selectableProvider;
    /// <summary>
    /// One HttpClient is shared by the OpenAI and Anthropic providers, so this three-minute timeout
    /// applies to every request either of them sends.
    /// </summary>
    private readonly HttpClient _providerHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    public HammerConnection(AnvilClient client, AnvilSession session, Organization organization, ICodexExecutionToolHost codexToolHost)
    {
        Client = client;
        Session = session;
        Organization = organization;
        // This single AnvilRemoteStores instance is passed for every store parameter below, so all
        // of them act through the same client and organization.
        Stores = new AnvilRemoteStores(client, session.OrganizationId);
        Harness = new AnvilProjectTargetHarness(client);
        var workingMemoryBuilder = new WorkingMemoryBuilder(Stores, Stores, Stores, Stores, Stores, Stores, Stores, Stores, Stores, Stores, Stores, Stores);
        var projectMemoryBuilder = new ProjectMemoryBuilder(Stores, Stores, Stores, Stores, Stores);
        Kernel = new EngineerKernel(
            Stores,
            Stores,
            Stores,
            Stores,
            Stores,
            Stores,
            Stores,
            Stores,
            workingMemoryBuilder,
            projectMemoryBuilder,
            Stores,
            Stores,
            Stores,
            CreateProvider(client, session.OrganizationId, codexToolHost));
    }

    public AnvilClient Client { get; }
    public AnvilSession Session { get; }
    public Organization Organization { get; }
    public AnvilRemoteStores Stores { get; }
    public IEngineerKernel Kernel { get; }
    public IWorkspaceActionHarness Harness { get; }
    public bool UseLocalCodex
    {
        // Reads false and ignores writes while no selectable provider has been set.
        get => _selectableProvider?.UseLocalCodex ?? false;
        set
        {
            if (_selectableProvider is not null)
            {
                _selectableProvider.UseLocalCodex = value;
            }
        }
    }
    public string DisplayName => $"{Organization.Name} / {Session.AnvilUrl.Host}";

    public override string ToString()
    {
        return DisplayName;
    }

    private IAIProvider CreateProvider(AnvilClient client, Guid organizationId, ICodexExecutionToolHost codexToolHost)
    {
        var keyResolver = new AnvilSecretProvider(client, organizationId);
        var openAiProvider = new OpenAIProvider(_providerHttpClient, keyResolver);
        var anthropicProvider = new AnthropicProvider(_providerHttpClient, keyResolver);
        var codexProvider = new CodexProvider(codexToolHost);
        // Keys match in any letter case, and "Claude" points to the same Anthropic provider
        // instance as "Anthropic", so either name routes identically.
        _selectableProvider = new SelectableAIProvider(new AIProviderRouter(new Dictionary<string, IAIProvider>(StringComparer.OrdinalIgnoreCase)
        {
            ["OpenAI"] = openAiProvider,
            ["Anthropic"] = anthropicProvider,
            ["Claude"] = anthropicProvider,
            ["Codex"] = codexProvider
        }));

        return _selectableProvider;
    }

    public void Dispose()
    {
        // Disposing this HttpClient ends use of both HTTP-based providers built on it.
        _providerHttpClient.Dispose();
        Client.Dispose();
    }
}
