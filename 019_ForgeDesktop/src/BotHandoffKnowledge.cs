namespace Forge.Desktop;

/// <summary>A piece of the bot's workspace knowledge.</summary>
public sealed record BotHandoffKnowledge(string Id, string Answer);
