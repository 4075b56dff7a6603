/*
 * Immutable record of one node assignment: identity, host, platform, working and repository paths,
 * SSH secret reference and preferred shell.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers;
using System.ComponentModel.DataAnnotations;

namespace Forge.EngineerRegistry.Abstractions;

/// <summary>
/// When the optional workspace fields are null, System.Text.Json leaves them out of written JSON.
/// </summary>
public sealed record NodeAssignment(
    Guid NodeId,
    string NodeName,
    string Hostname,
    string OperatingSystem,
    string Platform,
    string WorkingDirectory,
    string RepositoryRoot,
    string SshSecretReference,
    string PreferredShell,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkspaceKind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkspaceRoot = null);
