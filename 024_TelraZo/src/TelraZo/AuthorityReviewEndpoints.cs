/*
 * Registers HTTP endpoints on a route group for archiving an engineer, reading and recording
 * per-assignment authority reviews, and marking the engineer's current rules of engagement as
 * reviewed. Every handler first runs the local Authorized check, and the POST routes also require
 * the "Administrator" policy. Writes use optimistic concurrency: the client echoes an expected
 * version, rules revision and hash, or snapshot hash, and a mismatch returns 409 Conflict. The GET
 * authority-review response supplies the snapshot hashes that the POST authority-review route
 * expects back. Handlers cast injected stores to narrower interfaces to reach archive and review
 * operations.
 */
using System.Security.Claims;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;

namespace TelraZo;

public static class AuthorityReviewEndpoints
{
    public static void MapAuthorityReviews(this RouteGroupBuilder api, AnvilOptions options)
    {
        api.MapPost("/engineers/{engineerId:guid}/archive", async (Guid engineerId, EngineerArchiveRequest request, ClaimsPrincipal user, IEngineerRegistry engineers, AnvilUserAccessStore users, CancellationToken ct) =>
        {
            if (!await Authorized(engineerId, user, engineers, users, ct)) return Results.Forbid();
            // The caller's NameIdentifier claim is recorded as the actor, and an
            // InvalidOperationException from the store becomes a 409 carrying its message.
            try { return Results.Ok(await ((IEngineerArchiveStore)engineers).SetArchivedAsync(engineerId, request.Archived, request.ExpectedVersion, user.FindFirstValue(ClaimTypes.NameIdentifier), ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
        }).RequireAuthorization("Administrator");
        api.MapGet("/engineers/{engineerId:guid}/authority-reviews",
            async (Guid engineerId, ClaimsPrincipal user, IEngineerRegistry engineers, AnvilUserAccessStore users, IOperationalIntelligenceStore facts, CancellationToken ct) =>
        {
            if (!await Authorized(engineerId, user, engineers, users, ct)) return Results.Forbid();
            var reviews = await ((ILegacyAuthorityReviewStore)facts).GetAuthorityReviewsAsync(engineerId, ct);
            // Reviews are appended rather than replaced, so this keeps only the newest review per
            // mission; OrderByDescending is stable, so on equal ReviewedAt the earlier stored
            // entry wins.
            return Results.Ok(reviews.GroupBy(r => r.MissionId).Select(g => g.OrderByDescending(r => r.ReviewedAt).First()));
        });
        api.MapGet("/engineers/{engineerId:guid}/authority-review",
            async (Guid engineerId, ClaimsPrincipal user, IEngineerRegistry engineers, AnvilUserAccessStore users, IOperationalIntelligenceStore facts, IRulesOfEngagementStore rules, IMissionStore missions, CancellationToken ct) =>
        {
            if (!await Authorized(engineerId, user, engineers, users, ct)) return Results.Forbid();
            var current = await facts.GetWorkingFactsAsync(engineerId, ct);
            var roe = await rules.GetCurrentAsync(engineerId, ct);
            var reviews = await ((ILegacyAuthorityReviewStore)facts).GetAuthorityReviewsAsync(engineerId, ct);
            var rulesVerified = MandatoryKnowledgePolicy.RulesVerified(roe);
            var rulesRevision = roe?.Revision;
            var rulesSha = roe?.ContentSha256;
            // Counts only facts that LegacyAuthorityPolicy.NeedsReview flags, not every working
            // fact.
            var workingCount = current.Count(LegacyAuthorityPolicy.NeedsReview);
            // Facts are sorted by FactId first, so the digest does not depend on the store's
            // return order; each fact becomes "id|classification|applicability", joined by
            // newlines, then UTF-8 SHA-256 as lowercase hex.
            var factsDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", current.OrderBy(f => f.FactId).Select(f => $"{f.FactId:D}|{f.MemoryClassification}|{f.Applicability}"))))).ToLowerInvariant();
            var assignments = await missions.GetMissionsAsync(engineerId, includeArchived: false, ct);
            // Each active assignment carries its current snapshot hash, which a client must send
            // back as ExpectedSnapshotSha256 when posting a decision.
            return Results.Ok(new
            {
                rulesVerified,
                rulesRevision,
                rulesSha,
                workingCount,
                factsDigest,
                assignments = assignments.Where(MissionAuthority.IsActiveAssignment).Select(m => new { m.MissionId, m.Title, m.Version, snapshot = LegacyAuthorityPolicy.Snapshot(roe, m, current), approved = LegacyAuthorityPolicy.Approved(roe, m, current, reviews) }),
                note = "Read-only recovery. Review rules and relevant original evidence before explicit assignment approval. Approval applies only to this exact assignment/rules/fact snapshot, not all history or other assignments. Current restrictions remain binding."
            });
        });
        api.MapPost("/engineers/{engineerId:guid}/authority-review",
            async (Guid engineerId, AuthorityReviewRequest request, ClaimsPrincipal user, IEngineerRegistry engineers, AnvilUserAccessStore users, IOperationalIntelligenceStore facts, IRulesOfEngagementStore rules, IMissionStore missions, CancellationToken ct) =>
        {
            if (!await Authorized(engineerId, user, engineers, users, ct)) return Results.Forbid();
            // Decision must be exactly one of the two literal strings, and the rationale must be
            // non-blank and at most 4000 characters, otherwise 400.
            if (request.Decision is not ("approve-assignment" or "revoke-assignment") || string.IsNullOrWhiteSpace(request.Rationale) || request.Rationale.Length > 4000) return Results.BadRequest(new { error = "EXPLICIT_SCOPED_REVIEW_REQUIRED" });
            var mission = await missions.GetMissionAsync(request.MissionId, ct);
            // The mission must belong to this engineer and the configured organization and still
            // be active, so a review cannot be attached to another engineer's or an ended
            // assignment.
            if (mission is null || mission.EngineerId != engineerId || mission.OrganizationId != options.OrganizationId || !MissionAuthority.IsActiveAssignment(mission)) return Results.BadRequest(new { error = "ACTIVE_ASSIGNMENT_REQUIRED" });
            var roe = await rules.GetCurrentAsync(engineerId, ct);
            var current = await facts.GetWorkingFactsAsync(engineerId, ct);
            var snapshot = LegacyAuthorityPolicy.Snapshot(roe, mission, current);
            // The snapshot is recomputed server-side and must match the client's value exactly;
            // any change to rules, mission or facts since the client read it yields 409.
            if (snapshot != request.ExpectedSnapshotSha256) return Results.Conflict(new { error = "AUTHORITY_SNAPSHOT_CHANGED" });
            // Only approval needs verified rules; a revocation is accepted even when rules are
            // unverified.
            if (request.Decision == "approve-assignment" && !MandatoryKnowledgePolicy.RulesVerified(roe)) return Results.Conflict(new { error = "RULES_REVIEW_REQUIRED" });
            var review = new LegacyAuthorityReview(Guid.NewGuid(), engineerId, mission.MissionId, snapshot, request.Decision, request.Rationale, user.FindFirstValue(ClaimTypes.NameIdentifier), DateTimeOffset.UtcNow);
            // Appends a new record; the GET routes read the latest one per mission.
            await ((ILegacyAuthorityReviewStore)facts).AppendAuthorityReviewAsync(review, ct);
            return Results.Ok(review);
        }).RequireAuthorization("Administrator");
        api.MapPost("/engineers/{engineerId:guid}/rules-of-engagement/review",
            async (Guid engineerId, RulesReviewRequest request, ClaimsPrincipal user, IEngineerRegistry engineers, AnvilUserAccessStore users, IRulesOfEngagementStore rules, CancellationToken ct) =>
        {
            if (!await Authorized(engineerId, user, engineers, users, ct)) return Results.Forbid();
            var current = await rules.GetCurrentAsync(engineerId, ct);
            // Missing rules count as a changed revision and also return 409.
            if (current is null || current.Revision != request.ExpectedRevision || current.ContentSha256 != request.ExpectedContentSha256)
                return Results.Conflict(new { error = "RULES_REVISION_CHANGED" });
            // Disposition is forced to Verified on a copy, so this fails only on the record's
            // other conditions, before the store marks it reviewed.
            if (!MandatoryKnowledgePolicy.RulesVerified(current with { Disposition = KnowledgeDisposition.Verified }))
                return Results.BadRequest(new { error = "RULES_CONTENT_UNVERIFIED" });
            try
            {
                var review = await ((IReviewedRulesStore)rules).ReviewRulesAsync(engineerId, request.ExpectedRevision, request.ExpectedContentSha256, user.FindFirstValue(ClaimTypes.NameIdentifier), ct);
                return Results.Ok(review);
            }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
        }).RequireAuthorization("Administrator");

        // Returns false for an unknown engineer, an engineer outside the configured organization,
        // or a NameIdentifier claim that is not a GUID; the director skips the per-user access
        // lookup, which runs only for other actors.
        async Task<bool> Authorized(Guid id, ClaimsPrincipal user, IEngineerRegistry engineers, AnvilUserAccessStore users, CancellationToken ct)
        {
            var engineer = await engineers.GetEngineerAsync(id, ct);
            return engineer?.OrganizationId == options.OrganizationId &&
                Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var actor) &&
                (actor == options.DirectorId || await users.CanAccessEngineerAsync(actor, id, ct));
        }
    }
}
