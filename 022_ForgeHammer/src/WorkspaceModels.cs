/*
 * Records for conversation messages and work activity events, each stamped with an OccurredAt
 * time.
 */
namespace Forge.Hammer;

public sealed record WorkspaceConversationMessage(
    string Speaker,
    string Content,
    DateTimeOffset OccurredAt,
    bool IsEngineer)
{
    public string OccurredAtDisplay => ForgeTime.Format(OccurredAt);
}

public sealed record WorkspaceActivityEvent(DateTimeOffset OccurredAt, string State, string Summary, string Evidence);
