/*
 * Declares immutable positional records that carry the input for four operations: proposing a
 * release candidate, recording a platform review, starting an engineering session and completing
 * one. They hold values only, so nothing here rejects negative numbers, empty strings or null
 * lists.
 */
namespace TelraZo;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IdentityModel.Tokens.Jwt;
using Forge.Domain;
using Forge.CustomerPortal.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Onboarding;
using Forge.Onboarding.Abstractions;
using Serilog;

/// <summary>
/// Record equality compares the list properties by reference, so two requests with equal list
/// contents are unequal unless they share the same list instances.
/// </summary>
public sealed record CreateReleaseCandidateRequest(Guid ModuleId, Guid MissionId, Guid ImplementingEngineerId, string PlatformVersion, IReadOnlyList<string> Commits, IReadOnlyList<string> ChangedFiles, IReadOnlyList<string> ValidationEvidence, IReadOnlyList<string> AffectedPlatformContracts, string RollbackPlan, IReadOnlyList<string> ArtifactHashes);
public sealed record CreatePlatformReviewRequest(Guid ReviewerEngineerId, string ReviewedCommit, string PlatformVersion, PlatformReviewDisposition Disposition, IReadOnlyList<string> ContractsReviewed, IReadOnlyList<string> ValidationEvidence, IReadOnlyList<string> Findings, string Summary);
/// <summary>
/// ProjectId is nullable, so a session can start with no project attached.
/// </summary>
public sealed record StartEngineeringSessionRequest(Guid CheckoutId, Guid? ProjectId, bool Billable);
/// <summary>
/// AiCost is a decimal, which keeps money sums free of binary floating-point rounding.
/// </summary>
public sealed record CompleteEngineeringSessionRequest(int HumanMinutes, int AiInputTokens, int AiOutputTokens, decimal AiCost, string Notes);
