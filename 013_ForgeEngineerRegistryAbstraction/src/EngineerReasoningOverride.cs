/*
 * Carries nullable provider profile, model and secret reference fields, any of which may be left
 * unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers;
using System.ComponentModel.DataAnnotations;

namespace Forge.EngineerRegistry.Abstractions;

public sealed record EngineerReasoningOverride(
    string? ProviderProfile,
    string? Model,
    string? SecretReference);
