/*
 * Plain request and response records for the server's endpoints. They cover password sign-in,
 * Hammer pairing, the contents of the key files handed to Sparks and Hammers, local licensing, and
 * creation of modules, knowledge entries and projects. They also include the director account that
 * AnvilIdentityStore stores. The records hold no validation of their own, so every check happens
 * where they are used.
 */
using Forge.Licensing.Contracts;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;

namespace TelraZo;

/// <summary>
/// Both fields are nullable, so code that reads a TokenRequest has to handle a missing username or
/// password.
/// </summary>
public sealed record TokenRequest(string? Username, string? Password);

/// <summary>
/// ExpiresAt is an absolute time. Role is a plain string rather than an enum.
/// </summary>
public sealed record TokenResponse(string Token, string TokenType, DateTimeOffset ExpiresAt, Guid OrganizationId, Guid DirectorId, string Role);

public sealed record PairHammerRequest(Guid HammerId, string PairingCode, string Name, string MachineName);

/// <summary>
/// A single answer carries the trusted Hammer record, its credential and a ready TokenResponse.
/// </summary>
public sealed record PairHammerResponse(TrustedHammer Hammer, string Credential, TokenResponse Token);

/// <summary>
/// Content of a .forge-spark key file; the Spark setup program reads the same eight fields.
/// </summary>
public sealed record SparkKeyFileToken(int Version, string AnvilUrl, Guid OrganizationId, Guid SparkId, string FriendlyName, string InvitationCode, string CertificateSha256, DateTimeOffset ExpiresAt);

/// <summary>
/// Content of a .forge-invite file; Hammer reads the same six fields.
/// </summary>
public sealed record HammerUserKeyFileToken(int Version, string AnvilUrl, Guid OrganizationId, string InvitationCode, string CertificateSha256, DateTimeOffset ExpiresAt);

public sealed record RedeemLocalCouponRequest(string CouponCode);

public sealed record CreateLocalCheckoutRequest(LicenseBillingInterval BillingInterval);

public sealed record CompleteLocalLicenseRecoveryRequest(string VerificationCode);

/// <summary>
/// ProjectId, PrimaryEngineerId and every list are optional. A null list is distinct from an empty
/// one until a caller maps it.
/// </summary>
public sealed record CreateModuleRequest(Guid? ProjectId, string Name, string Description, string Route, Guid? PrimaryEngineerId, IReadOnlyList<string>? RepositoryPaths, IReadOnlyList<string>? DevelopmentTargets, IReadOnlyList<string>? ProductionTargets, IReadOnlyList<string>? PermissionContracts, IReadOnlyList<string>? ApiContracts, IReadOnlyList<Guid>? DependencyModuleIds, IReadOnlyList<string>? ValidationContract, IReadOnlyList<string>? DeploymentContract, IReadOnlyList<string>? ProtectedRules);

public sealed record CreateModuleKnowledgeRequest(ModuleKnowledgeKind Kind, string Title, string Content, string Evidence, Guid? SourceEngineerId, Guid? SourceMissionId, string? Commit, bool Verified, bool Protected);

/// <summary>
/// BillingModel is sent together with both HourlyRate and FixedFee. The record does not tie which
/// amount applies to the model.
/// </summary>
public sealed record CreateProjectRequest(Guid? CustomerId, string Name, string Description, ProjectBillingModel BillingModel, decimal HourlyRate, decimal FixedFee, string Currency, string? DevelopmentUrl, string? ProductionUrl);

/// <summary>
/// Field order matches the column order AnvilIdentityStore writes and reads. PasswordHash is the
/// PasswordHasher string that PasswordVerifier checks.
/// </summary>
public sealed record AnvilDirectorAccount(Guid DirectorId, Guid OrganizationId, string DisplayName, string Email, string PasswordHash, bool Enabled, DateTimeOffset CreatedAt);
