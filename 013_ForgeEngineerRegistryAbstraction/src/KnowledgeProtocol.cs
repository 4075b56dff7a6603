namespace Forge.EngineerRegistry.Abstractions;

/// <summary>Represents one knowledge-intake answer with an explicit owner disposition.</summary>
public sealed record KnowledgeAnswer(
    string QuestionId,
    string Section,
    string Question,
    string Answer,
    int Version = 1,
    KnowledgeDisposition Disposition = KnowledgeDisposition.Pending,
    string? ReviewNotes = null,
    bool IsProtected = false);

/// <summary>Represents a completed knowledge interview for an engineer.</summary>
public sealed record KnowledgeInterview(
    Guid InterviewId,
    Guid EngineerId,
    int Version,
    IReadOnlyList<KnowledgeAnswer> Answers,
    DateTimeOffset CompletedAt,
    string CompletedBy);
