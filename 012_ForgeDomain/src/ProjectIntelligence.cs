namespace Forge.Domain;

/// <summary>
/// Estado operacional conocido de un Engineer dentro del Brain.
/// </summary>
public enum EngineerOperationalStatus
{
    /// <summary>
    /// Zero makes Unknown the value of any unset or default status, so nothing reads as Healthy by
    /// default.
    /// </summary>
    Unknown = 0,
    Healthy = 1,
    Blocked = 2,
    Degraded = 3,
    Offline = 4,
    Active = Healthy,
    Online = Healthy
}

/// <summary>
/// Severidad de un hallazgo de inteligencia operativa.
/// </summary>
public enum IntelligenceSeverity
{
    /// <summary>
    /// Values rise with seriousness, so a check like severity &gt;= Attention also matches
    /// Critical; new members must keep this order.
    /// </summary>
    Information = 0,
    Attention = 1,
    Critical = 2,
    Warning = Attention
}

/// <summary>
/// Memoria operativa del Brain para un proyecto.
/// </summary>
public sealed record ProjectMemory(
    Guid EngineerId,
    int VerifiedFacts,
    int Decisions,
    int Missions,
    DateTimeOffset LastSynchronizedAt,
    string Summary);

/// <summary>
/// Resumen operativo del trabajo real del Engineer usado por Director Forge.
/// </summary>
public sealed record WorkspaceSnapshot(
    Guid EngineerId,
    string Project,
    string Repository,
    string Branch,
    string CurrentTask,
    IReadOnlyList<string> RecentActivity,
    IReadOnlyList<string> Capabilities);

/// <summary>
/// Mensaje persistente entre Director Forge y Engineer.
/// </summary>
public sealed record ForgeMessage(
    Guid Id,
    Guid OrganizationId,
    Guid EngineerId,
    string Kind,
    string Payload,
    DateTimeOffset CreatedAt);
