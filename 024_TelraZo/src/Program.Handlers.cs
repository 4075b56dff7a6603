/*
 * Per-request access rechecks and short helper aliases for Program's endpoint handler classes.
 * VerifyAccess reads the user id from the name-identifier claim and admits the configured director
 * or a user holding a grant for the engineer. BeginAccess uses an already stored user id, and
 * anyone but the director also needs an authorized session on the given Hammer device.
 */
using System.Security.Claims;
using Forge.EngineerRegistry.Abstractions;
using Forge.Registries.Sqlite;
using TelraZo;

public partial class Program
{
    private sealed partial class EndpointHandlers(AnvilOptions options)
    {
        private readonly AnvilOptions options = options;

        /// <summary>
        /// Re-checks mid-discovery that the caller may still act for the engineer: the configured
        /// director, or a user granted that engineer (the rule ConnectWorkspaceTrust.Authorized uses).
        /// </summary>
        private sealed class VerifyAccess
        {
            /// <summary>
            /// Fields are assigned by whoever creates the object and must be set before
            /// StillAuthorized runs.
            /// </summary>
            public EndpointHandlers handlers = null!;
            public ClaimsPrincipal user = null!;
            public AnvilUserAccessStore users = null!;
            public Guid engineerId;

            /// <summary>
            /// A missing or unparsable claim fails at once; a director match short-circuits the
            /// store query.
            /// </summary>
            public async Task<bool> StillAuthorized(CancellationToken ct) =>
                Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) &&
                (userId == handlers.options.DirectorId || await users.CanAccessEngineerAsync(userId, engineerId, ct));
        }

        /// <summary>
        /// As VerifyAccess, and the user's session on this Hammer must still be authorized.
        /// </summary>
        private class BeginAccess
        {
            public EndpointHandlers handlers = null!;
            public ClaimsPrincipal user = null!;
            public AnvilUserAccessStore users = null!;
            public Guid engineerId;
            public Guid device;
            public Guid userId;

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so this reads director OR (session authorized AND
            /// engineer granted); the role passed is the role claim or an empty string.
            /// </summary>
            public async Task<bool> StillAuthorized(CancellationToken ct) =>
                (userId == handlers.options.DirectorId ||
                 await users.IsSessionAuthorizedAsync(userId, device, handlers.options.OrganizationId, user.FindFirstValue(ClaimTypes.Role) ?? "", ct) &&
                 await users.CanAccessEngineerAsync(userId, engineerId, ct));
        }

        /// <summary>
        /// Uses BeginAccess's rule unchanged under a separate name.
        /// </summary>
        private sealed class CompleteAccess : BeginAccess;
    }

    private sealed partial class OperationalEndpointHandlers(AnvilOptions options)
    {
        private readonly AnvilOptions options = options;
    }

    /// <summary>
    /// These four forward directly to other Program helpers with the same arguments.
    /// </summary>
    private static Task<EngineerProfile?> Eng(Guid engineerId, AnvilOptions options, IEngineerRegistry registry, CancellationToken ct) => VerifiedEngineerAsync(engineerId, options, registry, ct);
    private static bool SameEngineer(Guid organizationId, Guid recordEngineerId, Guid routeEngineerId, AnvilOptions options) => MatchesSparkContext(organizationId, recordEngineerId, routeEngineerId, options);
    private static int Limit(int? value, int fallback, int maximum) => Clamp(value, fallback, maximum);
    private static Task<IResult> TryAppend(Func<Task> append) => AcceptAppendAsync(append);
}
