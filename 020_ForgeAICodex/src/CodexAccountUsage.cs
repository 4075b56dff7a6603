namespace Forge.AI.Codex;

/// <summary>Account quota snapshot: remaining percentage, quota window, reset time, available resets and plan type.</summary>
public sealed record CodexAccountUsage(
    int RemainingPercent,
    TimeSpan Window,
    DateTimeOffset? ResetsAt,
    long AvailableResets,
    string PlanType);
