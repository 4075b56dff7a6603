using System;

namespace Forge.Licensing.Contracts;

/// <summary>
/// Asks for the current license status of an Anvil instance.
/// </summary>
public sealed record ValidateAnvilRequest(Guid AnvilInstanceId, string InstanceCredential);
