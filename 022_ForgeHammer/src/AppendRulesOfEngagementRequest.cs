namespace Forge.Hammer;

/// <summary>
/// Request contract for appending a rules-of-engagement revision, sent by Hammer to Anvil.
/// </summary>
/// <param name="Format">Document format, such as markdown or plain text.</param>
/// <param name="Content">Replacement document content.</param>
/// <param name="CreatedBy">Human or agent using Hammer.</param>
public sealed record AppendRulesOfEngagementRequest(string Format, string Content, string CreatedBy);
