using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Onboarding.Abstractions;

namespace Forge.Hammer;

/// <summary>Request sent to Anvil when an engineer checks out work through Hammer.</summary>
public sealed record CheckoutRequest(Guid ClientId, string ClientName);

/// <summary>Combined response returned by Anvil after a new Hammer user redeems an organization invitation.</summary>
public sealed record RedeemAnvilUserInvitationResponse(
    Guid UserId,
    string DisplayName,
    string Email,
    string Credential,
    Guid HammerId,
    string? DeviceCredential,
    TokenResponse Token);

/// <summary>Checkout state returned by Anvil for the local engineer.</summary>
public sealed record CheckoutStatus(string Status, EngineerCheckout? Checkout);

/// <summary>Authenticated Anvil connection used by Hammer for engineering operations.</summary>
public sealed record AnvilSession(
    Uri AnvilUrl,
    Guid OrganizationId,
    Guid DirectorId,
    DateTimeOffset ExpiresAt,
    string Role = "EngineeringDirector")
{
    /// <summary>Gets whether the authenticated session may administer the selected organization.</summary>
    public bool IsAdministrator =>
        string.Equals(Role, "Administrator", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Request submitted by Hammer when it starts checked-out work.</summary>
public sealed record StartEngineeringSessionRequest(Guid CheckoutId, Guid? ProjectId, bool Billable);

/// <summary>Engineering task usage submitted by Hammer when it finishes checked-out work.</summary>
public sealed record CompleteEngineeringSessionRequest(
    int HumanMinutes,
    int AiInputTokens,
    int AiOutputTokens,
    decimal AiCost,
    string Notes);

/// <summary>Session and billable activity returned by Anvil.</summary>
public sealed record CompleteEngineeringSessionResponse(
    EngineeringSessionRecord Session,
    BillingRecord Billing);

// Client copies of the request and response records the Anvil defines in its TelraZo namespace.

public sealed record TokenResponse(string Token, string TokenType, DateTimeOffset ExpiresAt, Guid OrganizationId, Guid DirectorId, string Role);

public sealed record PairHammerRequest(Guid HammerId, string PairingCode, string Name, string MachineName);

public sealed record TrustedHammer(Guid HammerId, Guid OrganizationId, Guid DirectorId, string Name, string MachineName, DateTimeOffset PairedAt, DateTimeOffset? LastConnectedAt, bool Revoked);

public sealed record PairHammerResponse(TrustedHammer Hammer, string Credential, TokenResponse Token);

public sealed record TrustedHammerTokenRequest(Guid HammerId, string Credential, Guid? UserId = null, string? UserCredential = null);

public sealed record RedeemAnvilUserInvitationRequest(Guid HammerId, string DeviceCredential, string InvitationCode, string? Name = null, string? MachineName = null);

public sealed record SecretResolutionRequest(string SecretReference);

public sealed record SecretResolutionResponse(string Secret);

public sealed record AnvilUserAccount(Guid UserId, Guid OrganizationId, string DisplayName, string? Email, string Role, bool Enabled, DateTimeOffset CreatedAt, decimal HumanCostRate = 0m, string RateCurrency = "USD", DateTimeOffset? RateEffectiveAt = null);

public sealed record AnvilUserView(AnvilUserAccount Account, IReadOnlyList<Guid> EngineerIds);

public sealed record UpsertAnvilUserRequest(string DisplayName, string Email, string Role, bool Enabled, IReadOnlyList<Guid> EngineerIds, decimal HumanCostRate = 0, string RateCurrency = "USD", DateTimeOffset? RateEffectiveAt = null);

public sealed record CreateAnvilUserInvitationRequest(string AnvilUrl);

public sealed record CreateAnvilUserInvitationResponse(string FileName, string FileContent, DateTimeOffset ExpiresAt);

public sealed record CreateCustomerRequest(string Name, string? BillingEmail, bool CustomerPortalEnabled);

public sealed record CreateProjectRequest(Guid? CustomerId, string Name, string Description, ProjectBillingModel BillingModel, decimal HourlyRate, decimal FixedFee, string Currency, string? DevelopmentUrl, string? ProductionUrl);

public sealed record CreateModuleRequest(Guid? ProjectId, string Name, string Description, string Route, Guid? PrimaryEngineerId, IReadOnlyList<string>? RepositoryPaths, IReadOnlyList<string>? DevelopmentTargets, IReadOnlyList<string>? ProductionTargets, IReadOnlyList<string>? PermissionContracts, IReadOnlyList<string>? ApiContracts, IReadOnlyList<Guid>? DependencyModuleIds, IReadOnlyList<string>? ValidationContract, IReadOnlyList<string>? DeploymentContract, IReadOnlyList<string>? ProtectedRules);

public sealed record CreateModuleKnowledgeRequest(ModuleKnowledgeKind Kind, string Title, string Content, string Evidence, Guid? SourceEngineerId, Guid? SourceMissionId, string? Commit, bool Verified, bool Protected);

/// <summary>Count of engineer interview answers Anvil copied into a module's knowledge.</summary>
public sealed record ModuleKnowledgeMigration(Guid ModuleId, Guid EngineerId, int Migrated);

public sealed record CreateReleaseCandidateRequest(Guid ModuleId, Guid MissionId, Guid ImplementingEngineerId, string PlatformVersion, IReadOnlyList<string> Commits, IReadOnlyList<string> ChangedFiles, IReadOnlyList<string> ValidationEvidence, IReadOnlyList<string> AffectedPlatformContracts, string RollbackPlan, IReadOnlyList<string> ArtifactHashes);

public sealed record CreatePlatformReviewRequest(Guid ReviewerEngineerId, string ReviewedCommit, string PlatformVersion, PlatformReviewDisposition Disposition, IReadOnlyList<string> ContractsReviewed, IReadOnlyList<string> ValidationEvidence, IReadOnlyList<string> Findings, string Summary);

public sealed record CreateWorkbookItemRequest(WorkbookItemType Type, string Title, string Details, WorkbookItemStatus Status = WorkbookItemStatus.Draft, MissionPriority Priority = MissionPriority.Normal, Guid? ParentItemId = null, DateTimeOffset? TargetDate = null, int EstimatedMinutes = 0, Guid? AccountableEngineerId = null, IReadOnlyList<Guid>? ContributorEngineerIds = null, Guid? LinkedMissionId = null, bool Verified = false, int SortOrder = 0);

public sealed record CreateSparkRequest(string Name, string AnvilUrl, int ValidForMinutes = 1440);

public sealed record CreateSparkResponse(Forge.NodeRegistry.Abstractions.SparkRegistration Spark, string KeyFileName, string KeyFileContent, DateTimeOffset ExpiresAt);

/// <summary>Release manifest Hammer reads to offer its own update.</summary>
public sealed record ForgeHammerReleaseManifest(string Version, string HammerInstallerUrl);
