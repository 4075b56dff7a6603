/*
 * Immutable request, response and view records for Anvil workbook items and users; they hold only
 * data and defaults, with no behaviour, and compare by value as C# records do.
 */
using System.Security.Claims;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.Onboarding.Abstractions;
using Forge.Onboarding;
using Forge.Registries.Sqlite;

namespace TelraZo;

/// <summary>
/// Request to create an Anvil workbook item.
/// </summary>
public sealed record CreateWorkbookItemRequest(
    WorkbookItemType Type,
    string Title,
    string Details,
    WorkbookItemStatus Status = WorkbookItemStatus.Draft,
    MissionPriority Priority = MissionPriority.Normal,
    Guid? ParentItemId = null,
    DateTimeOffset? TargetDate = null,
    int EstimatedMinutes = 0,
    Guid? AccountableEngineerId = null,
    IReadOnlyList<Guid>? ContributorEngineerIds = null,
    Guid? LinkedMissionId = null,
    bool Verified = false,
    int SortOrder = 0);

/// <summary>
/// Pairs a user account with the engineer ids linked to it.
/// </summary>
public sealed record AnvilUserView(
    AnvilUserAccount Account,
    IReadOnlyList<Guid> EngineerIds);

/// <summary>
/// Omitted arguments default to a cost rate of zero, currency "USD" and a null effective time.
/// </summary>
public sealed record UpsertAnvilUserRequest(
    string DisplayName,
    string Email,
    string Role,
    bool Enabled,
    IReadOnlyList<Guid> EngineerIds,
    decimal HumanCostRate = 0,
    string RateCurrency = "USD",
    DateTimeOffset? RateEffectiveAt = null);

/// <summary>
/// Returns the invitation as a file name and its text content, plus when it expires.
/// </summary>
public sealed record CreateAnvilUserInvitationResponse(string FileName, string FileContent, DateTimeOffset ExpiresAt);
public sealed record CreateAnvilUserInvitationRequest(string AnvilUrl);
