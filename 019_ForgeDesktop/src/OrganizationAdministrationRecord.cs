/*
 * Pairs an organization with its optional configuration and a flag for whether a credential
 * exists.
 */
using Forge.Domain;
using Forge.OrganizationRegistry.Abstractions;

namespace Forge.Desktop;

public sealed record OrganizationAdministrationRecord(
    Organization Organization,
    OrganizationConfiguration? Configuration,
    bool HasCredential);
