/*
 * Immutable record types describe organizations, engineer status snapshots, node registrations and
 * intelligence findings. They refer to one another only through Guid fields such as EngineerId and
 * OrganizationId, not through object references.
 */
using System;
using System.Collections.Generic;

namespace Forge.Domain;

public sealed record Organization(
    Guid Id,
    string Name,
    string ShortName,
    string Accent,
    string LogoPath = "",
    int EngineerCount = 0);

public sealed record EngineerStatus(
    Guid EngineerId,
    EngineerOperationalStatus OperationalStatus,
    string Branch,
    string CurrentTask,
    int MemoryHealth,
    int IntelligenceSignals,
    DateTimeOffset OperationalStatusObservedAt);

/// <summary>
/// Record equality compares the two list fields by reference, so registrations whose lists have the
/// same contents but are separate instances are not equal.
/// </summary>
public sealed record NodeRegistration(
    Guid NodeId,
    Guid OrganizationId,
    Guid EngineerId,
    string NodeName,
    string Platform,
    IReadOnlyList<string> Repositories,
    IReadOnlyList<string> Capabilities,
    DateTimeOffset LastHeartbeatAt,
    bool IsOnline);

public sealed record IntelligenceItem(
    Guid Id,
    Guid EngineerId,
    string Title,
    string Evidence,
    IntelligenceSeverity Severity,
    DateTimeOffset ObservedAt);
