/*
 * Holds one engineering module's identity, status, targets, contracts and dependency ids as an
 * immutable record.
 */
namespace Forge.Operations.Abstractions;

/// <summary>
/// Generated equality compares list members by reference, so equal contents in separate list
/// instances make unequal modules.
/// </summary>
public sealed record EngineeringModule(
    Guid ModuleId,
    Guid OrganizationId,
    Guid? ProjectId,
    string Name,
    string Description,
    string Route,
    ModuleLifecycleStatus Status,
    Guid? PrimaryEngineerId,
    IReadOnlyList<string> RepositoryPaths,
    IReadOnlyList<string> DevelopmentTargets,
    IReadOnlyList<string> ProductionTargets,
    IReadOnlyList<string> PermissionContracts,
    IReadOnlyList<string> ApiContracts,
    IReadOnlyList<Guid> DependencyModuleIds,
    IReadOnlyList<string> ValidationContract,
    IReadOnlyList<string> DeploymentContract,
    IReadOnlyList<string> ProtectedRules,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
