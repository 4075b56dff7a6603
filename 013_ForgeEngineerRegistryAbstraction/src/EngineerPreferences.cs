/*
 * Holds an engineer's theme, avatar, memory profile, string key-value settings and an optional
 * reasoning override, null by default, as one immutable record.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers;
using System.ComponentModel.DataAnnotations;

namespace Forge.EngineerRegistry.Abstractions;

public sealed record EngineerPreferences(
    string ThemeColor,
    string AvatarPath,
    string MemoryProfile,
    IReadOnlyDictionary<string, string> Values,
    EngineerReasoningOverride? Reasoning = null);
