/*
 * An immutable, organization-scoped customer record holding billing email, portal access flag,
 * status and timestamps.
 */
namespace Forge.Operations.Abstractions;

public sealed record CustomerAccount(
    Guid CustomerId,
    Guid OrganizationId,
    string Name,
    string BillingEmail,
    bool CustomerPortalEnabled,
    CustomerStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
