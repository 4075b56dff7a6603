namespace Forge.Licensing.Contracts;

/// <summary>
/// Result of registration: the license and the credential for this Anvil instance.
/// </summary>
public sealed record RegisterAnvilResponse(AnvilLicense License, string InstanceCredential);
