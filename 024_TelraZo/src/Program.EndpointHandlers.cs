/*
 * HTTP handlers for one engineer's records within this organization: rules of engagement,
 * knowledge interviews, workspace discovery, Connect workspace trust and discovery, missions,
 * timeline, evidence, journal and facts. Nearly every handler first resolves the route's engineer
 * through Eng with the shared options instance and returns 404 when that yields null, so store
 * calls run only after the engineer lookup succeeds. GetMission instead checks the stored
 * mission's organization against options.OrganizationId. Services arrive as per-call parameters,
 * and known exception types or messages become 400, 409 or 504 results that carry a stable error
 * code.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Forge.Licensing.Contracts;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using System.Security.Cryptography;
using System.Data.Common;
using System.Threading.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog;
using Serilog.AspNetCore;
using Forge.Domain;
using Forge.Messaging.Abstractions;
using Forge.Onboarding;
using Forge.Onboarding.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Registries.Sqlite;
using TelraZo;

public partial class Program
{
    private sealed partial class EndpointHandlers
    {
        internal async Task<IResult> AppendRulesOfEngagement(Guid engineerId, AppendRulesOfEngagementRequest request, IEngineerRegistry engineers, IRulesOfEngagementStore store, CancellationToken ct)
        {
            // The engineer lookup must succeed before anything is appended, so an unknown engineer
            // gets 404 and the store is never called.
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            return Results.Ok(await store.AppendAsync(engineerId, request.Format, request.Content, request.CreatedBy, ct));
        }

        internal async Task<IResult> GetKnowledgeInterview(Guid engineerId, IEngineerRegistry engineers, IKnowledgeInterviewStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            return Results.Ok(await store.GetCurrentAsync(engineerId, ct));
        }

        internal async Task<IResult> AppendKnowledgeInterview(Guid engineerId, KnowledgeInterview interview, IEngineerRegistry engineers, IKnowledgeInterviewStore store, CancellationToken ct)
        {
            // Both a mismatched EngineerId in the body and an unknown engineer give the same 404,
            // so a body naming another engineer cannot be written under this route.
            if (interview.EngineerId != engineerId || await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            await store.AppendAsync(interview, ct);
            return Results.Accepted();
        }

        internal async Task<IResult> GetWorkspaceDiscovery(Guid engineerId, IEngineerRegistry engineers, IWorkspaceDiscoveryStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            return Results.Ok(await store.GetCurrentAsync(engineerId, ct));
        }

        internal async Task<IResult> ImportWorkspaceDiscovery(Guid engineerId, WorkspaceDiscoverySnapshot snapshot, IEngineerRegistry engineers, IWorkspaceDiscoveryStore store, CancellationToken ct)
        {
            // Identity is checked first so a foreign or unknown engineer gets 400 rather than the
            // 409 below.
            if (snapshot.EngineerId != engineerId || await Eng(engineerId, options, engineers, ct) is null)
                return Results.BadRequest(new { error = "Workspace discovery does not belong to this engineer." });
            // Even a matching snapshot is never stored; every such call ends in 409, pointing the
            // caller to the verify endpoint because only an executed discovery counts as
            // verification.
            return Results.Conflict(new { error = "WORKSPACE_DISCOVERY_REQUIRES_EXECUTION", detail = "Use POST workspace-discovery/verify. Imported/manual snapshots cannot establish verification." });
        }

        internal async Task<IResult> VerifyWorkspaceDiscovery(Guid engineerId, ClaimsPrincipal user, IEngineerRegistry engineers, WorkspaceDiscoveryService discovery, AnvilUserAccessStore users, CancellationToken ct)
        {
            // The access object bundles the caller, user store and engineer so that its
            // StillAuthorized member can be handed to Verify with the request's values already in
            // place.
            var access = new VerifyAccess { handlers = this, user = user, users = users, engineerId = engineerId };
            if (await Eng(access.engineerId, options, engineers, ct) is null) return Results.NotFound();
            try
            {
                // The NameIdentifier claim is passed as read, so a principal without it passes
                // null to Verify.
                return Results.Ok(await discovery.Verify(access.engineerId, access.user.FindFirstValue(ClaimTypes.NameIdentifier), access.StillAuthorized, ct));
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException, including one raised by this request's own
                // token, is reported as 504 rather than as an error body.
                return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException)
            {
                // Only these three exception types become the generic 409; any other exception
                // leaves the handler unchanged.
                return Results.Conflict(new { error = "WORKSPACE_DISCOVERY_FAILED", verified = false, detail = "Check assigned Spark approval/connectivity, repository root and working directory; then retry verification." });
            }
        }

        internal async Task<IResult> ConfigureConnectWorkspace(Guid engineerId, ConnectWorkspaceAssignment assignment, ClaimsPrincipal user, IEngineerRegistry engineers, ConnectWorkspaceDiscovery discovery, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            try
            {
                await discovery.Configure(engineerId, assignment, user.FindFirstValue(ClaimTypes.NameIdentifier), ct);
                // A successful Configure still reports verified=false, because configuring an
                // assignment only leaves it pending verification.
                return Results.Ok(new { status = "assignment-pending-verification", verified = false });
            }
            catch (InvalidDataException)
            {
                // InvalidDataException maps to 400 and InvalidOperationException to 409, keeping a
                // malformed assignment apart from one that conflicts with current state.
                return Results.BadRequest(new { error = "WORKSPACE_ASSIGNMENT_INVALID", verified = false });
            }
            catch (InvalidOperationException)
            {
                return Results.Conflict(new { error = "WORKSPACE_ASSIGNMENT_CHANGED", verified = false });
            }
        }

        internal async Task<IResult> GetConnectWorkspaceTrust(Guid engineerId, ClaimsPrincipal user, IEngineerRegistry engineers, ConnectWorkspaceTrust trust, CancellationToken ct)
        {
            var engineer = await Eng(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            // The device id comes from the forge_hammer_id claim; if it is missing or not a GUID
            // the caller gets 403 before any trust lookup.
            if (!Guid.TryParse(user.FindFirstValue("forge_hammer_id"), out var device)) return Results.Forbid();
            var grant = await trust.Get(engineerId, device, ct);
            // The && short-circuits, so Authorized is consulted only when a grant exists; with no
            // grant the response is authorized=false and grant=null.
            var authorized = grant is not null && await trust.Authorized(engineer, grant, ct);
            return Results.Ok(new { authorized, grant });
        }

        internal async Task<IResult> ApproveConnectWorkspace(Guid engineerId, ConnectWorkspaceApproval approval, ClaimsPrincipal user, IEngineerRegistry engineers, ConnectWorkspaceTrust trust, CancellationToken ct)
        {
            var engineer = await Eng(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            // Both the device claim and the NameIdentifier claim must parse as GUIDs; failing
            // either gives 403.
            if (!Guid.TryParse(user.FindFirstValue("forge_hammer_id"), out var device) || !Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
                return Results.Forbid();
            try
            {
                // A missing role claim is passed as an empty string, so Approve always receives a
                // non-null role.
                return Results.Ok(await trust.Approve(engineer, device, userId, user.FindFirstValue(ClaimTypes.Role) ?? "", approval, ct));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or CryptographicException)
            {
                // All four exception types collapse into one 400 code, so the response does not
                // say which check rejected the approval.
                return Results.BadRequest(new { error = "CONNECT_EXECUTOR_APPROVAL_REJECTED" });
            }
        }

        internal async Task<IResult> RevokeConnectWorkspace(Guid engineerId, ClaimsPrincipal user, IEngineerRegistry engineers, ConnectWorkspaceTrust trust, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            if (!Guid.TryParse(user.FindFirstValue("forge_hammer_id"), out var device)) return Results.Forbid();
            // Revocation is keyed by engineer and device and always answers 204 once the claim
            // parses.
            await trust.Revoke(engineerId, device, ct);
            return Results.NoContent();
        }

        internal async Task<IResult> BeginConnectWorkspaceDiscovery(Guid engineerId, ClaimsPrincipal user, IEngineerRegistry engineers, ConnectWorkspaceDiscovery discovery, AnvilUserAccessStore users, CancellationToken ct)
        {
            var access = new BeginAccess { handlers = this, users = users, user = user, engineerId = engineerId };
            if (await Eng(access.engineerId, options, engineers, ct) is null) return Results.NotFound();
            // TryParse writes straight into the access object's fields, so device and userId are
            // set before StillAuthorized is handed to Begin.
            if (!Guid.TryParse(access.user.FindFirstValue("forge_hammer_id"), out access.device) || !Guid.TryParse(access.user.FindFirstValue(ClaimTypes.NameIdentifier), out access.userId))
                return Results.Forbid();
            try
            {
                return Results.Ok(await discovery.Begin(access.engineerId, access.device, access.userId, access.StillAuthorized, ct));
            }
            catch (InvalidOperationException ex)
            {
                // Only these two messages reach the client unchanged; any other
                // InvalidOperationException is reported as CONNECT_SSH_EXECUTOR_NOT_READY.
                var known = ex.Message is "CONNECT_SSH_EXECUTOR_NOT_APPROVED" or "CONNECT_SSH_POSIX_WORKSPACE_REQUIRED";
                return Results.Conflict(new { error = known ? ex.Message : "CONNECT_SSH_EXECUTOR_NOT_READY", verified = false });
            }
        }

        internal async Task<IResult> CompleteConnectWorkspaceDiscovery(Guid engineerId, SignedConnectWorkspaceReceipt receipt, ClaimsPrincipal user, IEngineerRegistry engineers, ConnectWorkspaceDiscovery discovery, AnvilUserAccessStore users, CancellationToken ct)
        {
            // Built the same way as in the begin step, with device and userId filled in by the
            // TryParse calls below.
            var access = new CompleteAccess { handlers = this, users = users, user = user, engineerId = engineerId };
            if (await Eng(access.engineerId, options, engineers, ct) is null) return Results.NotFound();
            if (!Guid.TryParse(access.user.FindFirstValue("forge_hammer_id"), out access.device) || !Guid.TryParse(access.user.FindFirstValue(ClaimTypes.NameIdentifier), out access.userId))
                return Results.Forbid();
            try
            {
                // Complete receives the signed receipt together with the same engineer, device and
                // user identities that Begin used.
                return Results.Ok(await discovery.Complete(access.engineerId, access.device, access.userId, receipt, access.StillAuthorized, ct));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or CryptographicException or JsonException)
            {
                // Listed messages are passed through as the error code so the client can tell
                // expiry, ownership, signature and probe failures apart.
                var known = ex.Message is "CHALLENGE_EXPIRED_OR_REVOKED" or "CHALLENGE_NOT_OWNED" or "EXECUTOR_SIGNATURE_INVALID"
                    or "SSH_PROBE_FAILED" or "SSH_PROBE_INCOMPLETE" or "SSH_OBSERVATION_MISMATCH" or "WORKSPACE_AUTHORITY_CHANGED";
                // Anything else among the five caught types, including JSON parse errors, becomes
                // CONNECT_SSH_DISCOVERY_REJECTED with verified=false.
                return Results.Conflict(new { error = known ? ex.Message : "CONNECT_SSH_DISCOVERY_REJECTED", verified = false });
            }
        }

        internal async Task<IResult> GetWorkspaceDiscoveryHistory(Guid engineerId, int? offset, IEngineerRegistry engineers, AnvilWorkspaceDiscoveryStore discovery, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            // A missing offset starts history at 0.
            return Results.Ok(await discovery.History(engineerId, offset ?? 0, ct));
        }

        internal async Task<IResult> GetMissions(Guid engineerId, bool includeArchived, IEngineerRegistry engineers, IMissionStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            // includeArchived is forwarded unchanged, so the store alone decides whether archived
            // missions appear.
            return Results.Ok(await store.GetMissionsAsync(engineerId, includeArchived, ct));
        }

        internal async Task<IResult> GetMission(Guid missionId, IMissionStore store, CancellationToken ct)
        {
            var mission = await store.GetMissionAsync(missionId, ct);
            // A mission that exists but belongs to another organization gets the same 404 as a
            // missing one.
            return mission is not null && mission.OrganizationId == options.OrganizationId ? Results.Ok(mission) : Results.NotFound();
        }

        internal async Task<IResult> UpsertMission(Guid missionId, EngineerMission mission, IEngineerRegistry engineers, IMissionStore store, CancellationToken ct)
        {
            // Route id, organization and the mission's own EngineerId must all line up with this
            // instance; the engineer lookup uses the body's EngineerId, not a route value.
            if (mission.MissionId != missionId || mission.OrganizationId != options.OrganizationId || await Eng(mission.EngineerId, options, engineers, ct) is null)
                return Results.BadRequest(new { error = "Mission identity does not belong to this Anvil." });
            var current = await store.GetMissionAsync(missionId, ct);
            // Versions must strictly increase: with a stored version 3, an incoming 3 or 2 gets
            // 409 with version=3, while 4 is written; a mission with no stored copy is accepted at
            // any version.
            if (current is not null && mission.Version <= current.Version)
                return Results.Conflict(new { error = "Mission version is stale.", version = current.Version });
            await store.UpsertMissionAsync(mission, ct);
            // The response echoes the submitted mission rather than reading it back from the
            // store.
            return Results.Ok(mission);
        }

        internal async Task<IResult> GetTimeline(Guid engineerId, int? limit, IEngineerRegistry engineers, IEngineerTimelineStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            // The raw limit and the constants 200 and 500 go to Limit, whose result is the count
            // passed to the store.
            return Results.Ok(await store.GetTimelineAsync(engineerId, Limit(limit, 200, 500), ct));
        }

        internal async Task<IResult> AppendTimeline(Guid engineerId, EngineerTimelineEntry entry, IEngineerRegistry engineers, IEngineerTimelineStore store, CancellationToken ct)
        {
            // SameEngineer compares the entry's organization and engineer with the route and
            // options; a mismatch or an unknown engineer gives a bare 400.
            if (!SameEngineer(entry.OrganizationId, entry.EngineerId, engineerId, options) || await Eng(engineerId, options, engineers, ct) is null)
                return Results.BadRequest();
            // The append runs inside TryAppend as a deferred call, so TryAppend decides the final
            // result.
            return await TryAppend(() => store.AppendTimelineAsync(entry, ct));
        }

        internal async Task<IResult> GetEvidencePage(Guid engineerId, string collection, string? order, long? ceiling, long? after, int? limit, IEngineerRegistry engineers, SqliteOperationsStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            try
            {
                // Order defaults to "newest" and page size to 20; ceiling and after go through as
                // nullable cursors.
                return Results.Ok(await store.GetEvidencePageAsync(options.OrganizationId, engineerId, collection, order ?? "newest", ceiling, after, limit ?? 20, ct));
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the store, such as an unknown collection name, becomes
                // 400.
                return Results.BadRequest(new { error = "Invalid evidence collection or cursor." });
            }
        }

        internal async Task<IResult> GetEvidenceChunk(Guid engineerId, string collection, Guid recordId, string sha256, int? offset, int? count, IEngineerRegistry engineers, SqliteOperationsStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            try
            {
                // Offset defaults to 0 and count to 1000; the record is identified by collection,
                // record id and the expected sha256.
                var chunk = await store.GetEvidenceChunkAsync(options.OrganizationId, engineerId, collection, recordId, sha256, offset ?? 0, count ?? 1000, ct);
                // A null chunk from the store becomes 404.
                return chunk is null ? Results.NotFound() : Results.Ok(chunk);
            }
            catch (ArgumentException)
            {
                return Results.BadRequest(new { error = "Invalid evidence collection or range." });
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException from the store becomes 409, separate from the 400 for
                // bad arguments.
                return Results.Conflict(new { error = "Evidence reference no longer matches." });
            }
        }

        internal async Task<IResult> GetJournal(Guid engineerId, int? limit, IEngineerRegistry engineers, IEngineeringJournal store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            // Same Limit call and constants as the timeline read.
            return Results.Ok(await store.GetEntriesAsync(engineerId, Limit(limit, 200, 500), ct));
        }

        internal async Task<IResult> AppendJournal(Guid engineerId, EngineeringJournalEntry entry, IEngineerRegistry engineers, IEngineeringJournal store, CancellationToken ct)
        {
            // Uses the same organization and engineer checks as AppendTimeline before the deferred
            // append.
            if (!SameEngineer(entry.OrganizationId, entry.EngineerId, engineerId, options) || await Eng(engineerId, options, engineers, ct) is null)
                return Results.BadRequest();
            return await TryAppend(() => store.AppendAsync(entry, ct));
        }

        internal async Task<IResult> GetWorkingFacts(Guid engineerId, IEngineerRegistry engineers, IOperationalIntelligenceStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            // Working facts take no limit, unlike GetFacts below.
            return Results.Ok(await store.GetWorkingFactsAsync(engineerId, ct));
        }

        internal async Task<IResult> GetFacts(Guid engineerId, int? limit, IEngineerRegistry engineers, IOperationalIntelligenceStore store, CancellationToken ct)
        {
            if (await Eng(engineerId, options, engineers, ct) is null) return Results.NotFound();
            // Facts pass larger constants to Limit, 500 and 1000, than the timeline and journal
            // reads.
            return Results.Ok(await store.GetFactsAsync(engineerId, Limit(limit, 500, 1000), ct));
        }
    }
}
