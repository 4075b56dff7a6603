using System;

namespace Forge.Licensing.Contracts;

/// <summary>
/// Presented by an Anvil to register itself by its instance id.
/// </summary>
public sealed record RegisterAnvilRequest(
    Guid AnvilInstanceId,
    string OrganizationName,
    string DeploymentMode = "self_hosted",
    string? SuperUserEmail = null);
