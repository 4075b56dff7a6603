/*
 * Immutable record for an engineer's identity, department, role, repositories, node assignment,
 * capabilities, preferences, version and operational state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forge.EngineerRegistry.Abstractions;

public sealed record EngineerProfile(
    Guid EngineerId,
    Guid OrganizationId,
    string Name,
    string DisplayName,
    string Initials,
    string Department,
    string Role,
    string ProductOwnership,
    string PrimaryRepository,
    IReadOnlyList<string> SecondaryRepositories,
    NodeAssignment NodeAssignment,
    IReadOnlyList<string> Capabilities,
    EngineerPreferences Preferences,
    int Version,
    EngineerOperationalState OperationalState = EngineerOperationalState.Enabled,
    bool IsBuiltIn = false,
    EngineerOperationalState? PreArchiveState = null)
{
    /// <summary>
    /// Builds a new array on each access with the primary repository first, then any secondary that
    /// differs from it ignoring case; e.g. primary "api" with secondaries "API", "web" gives
    /// ["api", "web"].
    /// </summary>
    public IReadOnlyList<string> AllRepositories => new List<string> { PrimaryRepository }
        .Concat(SecondaryRepositories.Where(repository => !string.Equals(repository, PrimaryRepository, StringComparison.OrdinalIgnoreCase)))
        .ToArray();
}
