/*
 * Immutable description of an operation on a named repository, with string key-value arguments.
 */
namespace Forge.Node.Abstractions;

public sealed record RepositoryCommand(
    string Repository,
    string Operation,
    IReadOnlyDictionary<string, string> Arguments);
