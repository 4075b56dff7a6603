/*
 * Serves the HTTP endpoints for per-engineer operational data (intelligence facts, memory
 * snapshots, reasoning-session telemetry and working sessions), a customer project summary, and
 * Spark enrollment. Read handlers resolve the route engineer through VerifiedEngineerAsync and
 * answer 404 when it yields null. Write handlers first check the body's organization and engineer
 * ids with MatchesSparkContext and only then verify the engineer, answering 400 on either failure.
 * Three of the engineer writes hand the store call to AcceptAppendAsync as a deferred lambda.
 * Every handler reads the shared options field for the organization id or the HTTPS port.
 * Enrollment consumes a hashed invitation code, creates a random credential, and activates a
 * registration that receives only the credential's hash.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Forge.CustomerPortal.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Server;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Threading.RateLimiting;
using Serilog;
using Forge.NodeRegistry.Abstractions;
using Microsoft.IdentityModel.Tokens;
using System.Linq;
using System.Net.Http.Json;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;
using Forge.OrganizationRegistry.Abstractions;

public partial class Program
{
    private sealed partial class OperationalEndpointHandlers
    {
        /// <summary>
        /// Records a verified intelligence fact for the engineer in the route.
        /// VerifiedEngineerAsync is given the route id, not fact.EngineerId, so the body's ids
        /// count only through MatchesSparkContext.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> AppendFact(
        System.Guid engineerId,
        Forge.Operations.Abstractions.VerifiedIntelligenceFact fact,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IOperationalIntelligenceStore store,
        System.Threading.CancellationToken ct)
        {
            // The body's organization and engineer must pass MatchesSparkContext against the route
            // engineer before the registry is consulted. A mismatch never reaches the registry
            // lookup. Both failures return the same bare 400, so the caller cannot tell which check
            // failed.
            bool rejected = !Program.MatchesSparkContext(fact.OrganizationId, fact.EngineerId, engineerId, options);
            if(!rejected)
            {
                Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
                rejected = engineer is null;
            }
            if(rejected)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            // The append is wrapped in AcceptAppendAsync, so the response shape comes from
            // AcceptAppendAsync rather than from this method.
            return await Program.AcceptAppendAsync(() => store.AppendFactAsync(fact, ct));
        }

        /// <summary>
        /// Returns the engineer's current operational memory. An unverified engineer gets 404 here,
        /// while the write endpoints use 400 for the same case. Whatever GetCurrentAsync returns
        /// goes straight into Ok, with no null check in this method.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetMemory(
        System.Guid engineerId,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IOperationalMemoryStore store,
        System.Threading.CancellationToken ct)
        {
            Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if(engineer is null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound();
            }
            return Microsoft.AspNetCore.Http.Results.Ok(await store.GetCurrentAsync(engineerId, ct));
        }

        /// <summary>
        /// Returns stored memory history for a verified engineer. The nullable limit arrives
        /// unvalidated and is handed to Clamp before it reaches the store, so the store never sees
        /// the raw caller value.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetMemoryHistory(
        System.Guid engineerId,
        int? limit,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IOperationalMemoryStore store,
        System.Threading.CancellationToken ct)
        {
            Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if(engineer is null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound();
            }
            // The history limit is passed through Clamp with 100 and 500. The telemetry endpoint uses
            // 50 and 200 instead.
            return Microsoft.AspNetCore.Http.Results.Ok(await store.GetHistoryAsync(engineerId, Program.Clamp(limit, 100, 500), ct));
        }

        /// <summary>
        /// Saves a memory snapshot for the engineer. It uses the same two-step gate as AppendFact:
        /// the body's organization and engineer ids are checked first, then the route engineer, and
        /// both failures give the same bare 400.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveMemorySnapshot(
        System.Guid engineerId,
        Forge.Operations.Abstractions.OperationalMemorySnapshot snapshot,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IOperationalMemoryStore store,
        System.Threading.CancellationToken ct)
        {
            bool rejected = !Program.MatchesSparkContext(snapshot.OrganizationId, snapshot.EngineerId, engineerId, options);
            if(!rejected)
            {
                Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
                rejected = engineer is null;
            }
            if(rejected)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            return await Program.AcceptAppendAsync(() => store.SaveSnapshotAsync(snapshot, ct));
        }

        /// <summary>
        /// Returns recent reasoning-session telemetry for a verified engineer. The caller's limit
        /// goes through Clamp with bounds that differ from the memory-history endpoint.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetSessionTelemetry(
        System.Guid engineerId,
        int? limit,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IReasoningSessionTelemetryStore store,
        System.Threading.CancellationToken ct)
        {
            Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if(engineer is null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound();
            }
            return Microsoft.AspNetCore.Http.Results.Ok(await store.GetRecentAsync(engineerId, Program.Clamp(limit, 50, 200), ct));
        }

        /// <summary>
        /// Appends one reasoning-session telemetry record for the engineer. The gate and the
        /// AcceptAppendAsync wrapping mirror AppendFact and SaveMemorySnapshot.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> AppendSessionTelemetry(
        System.Guid engineerId,
        Forge.Operations.Abstractions.ReasoningSessionTelemetry telemetry,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IReasoningSessionTelemetryStore store,
        System.Threading.CancellationToken ct)
        {
            bool rejected = !Program.MatchesSparkContext(telemetry.OrganizationId, telemetry.EngineerId, engineerId, options);
            if(!rejected)
            {
                Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
                rejected = engineer is null;
            }
            if(rejected)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            return await Program.AcceptAppendAsync(() => store.AppendAsync(telemetry, ct));
        }

        /// <summary>
        /// Returns the engineer's stored working session, or 404 when VerifiedEngineerAsync finds
        /// no engineer.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetWorkingSession(
        System.Guid engineerId,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IWorkingSessionStore store,
        System.Threading.CancellationToken ct)
        {
            Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if(engineer is null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound();
            }
            return Microsoft.AspNetCore.Http.Results.Ok(await store.GetSessionAsync(engineerId, ct));
        }

        /// <summary>
        /// Stores the engineer's working session after the same context and engineer checks used by
        /// the other writes.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveWorkingSession(
        System.Guid engineerId,
        Forge.Operations.Abstractions.EngineerWorkingSession session,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IWorkingSessionStore store,
        System.Threading.CancellationToken ct)
        {
            // Unlike the other write endpoints, this one returns an error message. It also saves
            // directly, without AcceptAppendAsync, and echoes the submitted session rather than a
            // stored result.
            bool rejected = !Program.MatchesSparkContext(session.OrganizationId, session.EngineerId, engineerId, options);
            if(!rejected)
            {
                Forge.EngineerRegistry.Abstractions.EngineerProfile? engineer = await Program.VerifiedEngineerAsync(engineerId, options, engineers, ct);
                rejected = engineer is null;
            }
            if(rejected)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "Working session does not belong to this Anvil engineer."
                });
            }
            // The save is awaited before the 200 is built, so an exception from SaveSessionAsync
            // leaves this method instead of becoming a result.
            await store.SaveSessionAsync(session, ct);
            return Microsoft.AspNetCore.Http.Results.Ok(session);
        }

        /// <summary>
        /// Builds one CustomerProjectView for each engineer in options.OrganizationId from that
        /// engineer's missions. A missing organization gives 200 with an empty array rather than
        /// 404. Mission lists are fetched one engineer at a time, so the number of store calls
        /// grows with the number of engineers.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetCustomerProjects(
        Forge.OrganizationRegistry.Abstractions.IOrganizationRegistry organizations,
        Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
        Forge.Operations.Abstractions.IMissionStore missions,
        System.Threading.CancellationToken ct)
        {
            Forge.Domain.Organization? organization = await organizations.GetOrganizationAsync(options.OrganizationId, ct);
            if(organization is null)
            {
                return Microsoft.AspNetCore.Http.Results.Ok(System.Array.Empty<Forge.CustomerPortal.Abstractions.CustomerProjectView>());
            }
            List<Forge.CustomerPortal.Abstractions.CustomerProjectView> projects = new();
            foreach(Forge.EngineerRegistry.Abstractions.EngineerProfile engineer in await engineers.GetEngineersAsync(options.OrganizationId, ct))
            {
                IReadOnlyList<Forge.Operations.Abstractions.EngineerMission> missionsForEngineer = await missions.GetMissionsAsync(engineer.EngineerId, false, ct);
                // The active mission is the first one in store order that is neither Completed nor
                // Cancelled. Blocked, Review and ApprovalPending missions therefore all qualify,
                // and whichever the store lists first wins.
                Forge.Operations.Abstractions.EngineerMission? active = missionsForEngineer.FirstOrDefault(mission => mission.State is not Forge.Operations.Abstractions.MissionState.Completed and not Forge.Operations.Abstractions.MissionState.Cancelled);
                // Up to five completed missions are kept in list order. This one array feeds two
                // of the view's title lists below.
                Forge.Operations.Abstractions.EngineerMission[] releases = missionsForEngineer.Where(mission => mission.State == Forge.Operations.Abstractions.MissionState.Completed).Take(5).ToArray();
                // Organization.Name fills two view fields. With no active mission, the status is
                // "Operational" and progress is 100. Otherwise progress follows the active state,
                // for example Accepted 10 or Blocked 55, and any other state such as
                // ApprovalPending falls to 0. An engineer whose first open mission is Blocked is
                // shown as "Blocked" at 55. The blocked-or-approval and accepted-or-in-progress
                // lists hold at most five titles each, while the review list has no cap. Each view
                // takes its own UtcNow, so timestamps can differ slightly between engineers.
                projects.Add(new Forge.CustomerPortal.Abstractions.CustomerProjectView(
                    options.OrganizationId,
                    engineer.EngineerId,
                    organization.Name,
                    organization.Name,
                    engineer.ProductOwnership,
                    active?.State.ToString() ?? "Operational",
                    active?.Title ?? "No active mission",
                    active is null ? 100 : active.State switch
                    {
                        Forge.Operations.Abstractions.MissionState.Accepted => 10,
                        Forge.Operations.Abstractions.MissionState.InProgress => 20,
                        Forge.Operations.Abstractions.MissionState.Blocked => 55,
                        Forge.Operations.Abstractions.MissionState.Review => 60,
                        _ => 0
                    },
                    missionsForEngineer.Where(mission => mission.State is Forge.Operations.Abstractions.MissionState.Blocked or Forge.Operations.Abstractions.MissionState.ApprovalPending).Take(5).Select(mission => mission.Title).ToArray(),
                    releases.Select(mission => mission.Title).ToArray(),
                    missionsForEngineer.Where(mission => mission.State is Forge.Operations.Abstractions.MissionState.Accepted or Forge.Operations.Abstractions.MissionState.InProgress).Take(5).Select(mission => mission.Title).ToArray(),
                    releases.Select(mission => mission.Title).ToArray(),
                    missionsForEngineer.Where(mission => mission.State == Forge.Operations.Abstractions.MissionState.Review).Select(mission => mission.Title).ToArray(),
                    DateTimeOffset.UtcNow));
            }
            // Views come back in the order GetEngineersAsync returned the engineers.
            return Microsoft.AspNetCore.Http.Results.Ok(projects);
        }

        /// <summary>
        /// Turns a one-time enrollment code into an approved Spark registration and returns the new
        /// credential to the caller. The steps are: validate fields, consume the invitation, create
        /// a credential, reject revoked Sparks, build the registration, and activate it with the
        /// credential hash.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> EnrollSpark(
        TelraZo.EnrollSparkRequest request,
        Forge.NodeRegistry.Abstractions.ISparkRegistry registry,
        Microsoft.AspNetCore.Http.HttpContext httpContext,
        System.Threading.CancellationToken ct)
        {
            // Null, empty and whitespace-only values all count as missing, and only these three
            // fields are checked here.
            if(string.IsNullOrWhiteSpace(request.EnrollmentCode) || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Hostname))
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "Enrollment code, name, and hostname are required."
                });
            }
            // The lookup uses HashValue of the raw code, never the code itself, and passes the
            // current time along with it. Every null outcome shares one error message, so the
            // caller cannot tell invalid from expired or already used.
            Forge.NodeRegistry.Abstractions.SparkEnrollmentInvitation? invitation = await registry.ConsumeInvitationAsync(Program.HashValue(request.EnrollmentCode), DateTimeOffset.UtcNow, ct);
            if(invitation is null)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "The enrollment code is invalid, expired, or already used."
                });
            }
            // The Spark id is derived from the invitation id rather than freshly generated, and
            // that is what lets GetSparkAsync below find an earlier registration under the same
            // id.
            Guid sparkId = Program.InvitationGuid(invitation.InvitationId);
            // The credential is 32 bytes from a cryptographic random source, Base64Url-encoded.
            // Each enrollment yields a new value. This plain value goes back to the caller in the
            // response, while the registry receives it only after passing through HashValue.
            string credential = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            Forge.NodeRegistry.Abstractions.SparkRegistration? existing = await registry.GetSparkAsync(sparkId, ct);
            // This check runs after the invitation lookup and after the credential is generated. A
            // revoked Spark still gets 400, and the unused credential is thrown away. Any other
            // existing state, or no record at all, falls through to a new registration.
            if(existing?.State == Forge.NodeRegistry.Abstractions.SparkEnrollmentState.Revoked)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "This Spark key was revoked. Create a new Spark in Anvil Administration."
                });
            }
            // An existing registration keeps its name, CreatedAt, ApprovedAt and LastHeartbeatAt.
            // The other descriptive fields are replaced from the request, and the state is set to
            // Approved directly. Capabilities, working directories and advertised addresses are
            // de-duplicated case-insensitively, and null addresses become an empty array. The
            // source address is recorded as the connection's remote IP, or "Unknown" when none is
            // available.
            Forge.NodeRegistry.Abstractions.SparkRegistration registration = new(
                sparkId,
                invitation.OrganizationId,
                existing?.Name ?? request.Name.Trim(),
                request.Platform.Trim(),
                request.Hostname.Trim(),
                request.Capabilities.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                request.AllowedWorkingDirectories.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                Forge.NodeRegistry.Abstractions.SparkEnrollmentState.Approved,
                existing?.CreatedAt ?? DateTimeOffset.UtcNow,
                existing?.ApprovedAt ?? DateTimeOffset.UtcNow,
                existing?.LastHeartbeatAt,
                false,
                request.AdvertisedAddresses?.Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>(),
                httpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown",
                options.HttpsPort,
                "Outbound TLS",
                null,
                null,
                string.Empty,
                "FullMachineServiceIdentity",
                null);
            // The response's ids and state come from what ActivateAsync returns, not from the
            // registration built above. The credential is the only value taken from this method.
            Forge.NodeRegistry.Abstractions.SparkRegistration stored = await registry.ActivateAsync(registration, Program.HashValue(credential), ct);
            return Microsoft.AspNetCore.Http.Results.Ok(new TelraZo.EnrollSparkResponse(stored.SparkId, stored.OrganizationId, credential, stored.State));
        }
    }
}
