namespace Forge.Desktop;

/// <summary>Who the bot is becoming. Every field is nullable — the handoff omits what
/// the profile doesn't carry rather than inventing it.</summary>
public sealed record BotHandoffEngineer(
    Guid? EngineerId,
    string? EngineerName,
    string? DisplayName,
    string? Initials,
    string? Department,
    string? Role,
    string? ThemeColor);
