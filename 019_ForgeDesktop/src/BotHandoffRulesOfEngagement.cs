namespace Forge.Desktop;

/// <summary>The engineer's standing instructions, verbatim, with their format.</summary>
public sealed record BotHandoffRulesOfEngagement(string Format, string Content);
