/*
 * Immutable request records for appending rules-of-engagement content, checking out an engineer
 * for a client, and creating a customer.
 */
namespace TelraZo;

using Forge.EngineerRegistry.Abstractions;

public sealed record AppendRulesOfEngagementRequest(string Format, string Content, string CreatedBy);

public sealed record CheckoutEngineerRequest(Guid ClientId, string ClientName);

public sealed record CreateCustomerRequest(string Name, string? BillingEmail, bool CustomerPortalEnabled);
