/*
 * Immutable record pairing an archived flag with an expected version number.
 */
namespace TelraZo;

public sealed record EngineerArchiveRequest(bool Archived, int ExpectedVersion);
