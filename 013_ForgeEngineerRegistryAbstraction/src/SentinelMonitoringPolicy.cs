/*
 * Immutable record for a monitoring check: its target, check kind, cadence in minutes, expected
 * state and enablement.
 */
using System;

namespace Forge.EngineerRegistry.Abstractions;

public sealed record SentinelMonitoringPolicy(
    Guid PolicyId,
    string Name,
    Guid? SparkId,
    string Target,
    string CheckKind,
    int CadenceMinutes,
    string ExpectedState,
    string MaintenanceWindow,
    bool Enabled);
