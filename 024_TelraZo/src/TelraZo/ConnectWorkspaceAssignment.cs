/*
 * Immutable record holding a workspace kind, root, working directory and expected version,
 * compared by value.
 */
namespace TelraZo;

public sealed record ConnectWorkspaceAssignment(
    string WorkspaceKind,
    string WorkspaceRoot,
    string WorkingDirectory,
    int ExpectedVersion);
