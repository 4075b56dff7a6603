/*
 * Immutable record holding an expected revision number and an expected content SHA-256 string.
 */
namespace TelraZo;

public sealed record RulesReviewRequest(int ExpectedRevision, string ExpectedContentSha256);
