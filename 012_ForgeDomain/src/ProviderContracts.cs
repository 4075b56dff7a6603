/*
 * Declares provider interfaces that look up an engineer's workspace snapshot, project memory and
 * intelligence items by engineer id, together with two constant classes of organization and
 * billing defaults.
 */
using Forge.Domain;

namespace Forge.Workspace.Abstractions
{
    public interface IWorkspaceProvider
    {
        Task<WorkspaceSnapshot> GetWorkspaceAsync(Guid engineerId, CancellationToken cancellationToken = default);
    }
}

namespace Forge.Memory.Abstractions
{
    public interface IProjectMemoryProvider
    {
        Task<ProjectMemory> GetForEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default);
    }
}

namespace Forge.EngineeringIntelligence.Abstractions
{
    public interface IEngineeringIntelligenceProvider
    {
        Task<IReadOnlyList<IntelligenceItem>> GetForEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default);
    }
}

namespace Forge.Contracts
{
    public static class ForgeOrganizationConfiguration
    {
        /// <summary>
        /// The default model identifier used for an organization's configuration.
        /// </summary>
        public const string DefaultAnthropicModel = "claude-sonnet-5";
        public const string DefaultCurrency = "USD";
    }

    public static class BillingPolicy
    {
        /// <summary>
        /// A separate constant from ForgeOrganizationConfiguration.DefaultCurrency; changing one
        /// does not change the other.
        /// </summary>
        public const string DefaultCurrency = "USD";
    }
}
