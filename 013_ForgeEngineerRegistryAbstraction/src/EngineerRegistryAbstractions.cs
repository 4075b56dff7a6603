    namespace Forge.EngineerRegistry.Abstractions;

    /// <summary>
    /// Lifecycle state of an engineer profile; Archived is set through IEngineerArchiveStore.
    /// </summary>
    public enum EngineerOperationalState
    {
        Enabled,
        Paused,
        Disabled,
        Archived,
        Ready = Enabled,
        Active = Enabled,
        Available = Enabled,
        Learning = Paused,
        WindDown = Paused,
        Standby = Disabled
    }

    /// <summary>
    /// Only Promoted counts as verified for rules and answers; Pending and Rejected both block
    /// work.
    /// </summary>
    public enum KnowledgeDisposition
    {
        Pending,
        Promoted,
        Rejected,
        Draft = Pending,
        Verified = Promoted,
        Accepted = Promoted,
        Approved = Promoted,
        Current = Promoted
    }

    /// <summary>
    /// Monitoring mode kept per organization in SentinelConfiguration.
    /// </summary>
    public enum SentinelOperatingMode
    {
        Disabled,
        Paused,
        Enabled,
        Learning = Paused,
        Observation = Paused,
        WindDown = Paused,
        Active = Enabled,
        Autonomous = Enabled
    }
    /// <summary>
    /// Profiles are listed per organization but fetched by engineer id alone.
    /// </summary>
    public interface IEngineerRegistry
    {
        Task<IReadOnlyList<EngineerProfile>> GetEngineersAsync(Guid organizationId, CancellationToken cancellationToken = default);
        Task<EngineerProfile?> GetEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default);
        Task UpsertEngineerAsync(EngineerProfile engineer, CancellationToken cancellationToken = default);
        Task<int> CountAsync(CancellationToken cancellationToken = default);
    }

    public interface IRegistryInitializer
    {
        Task InitializeAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Interviews are appended; GetCurrentAsync returns the one used for knowledge checks, or null.
    /// </summary>
    public interface IKnowledgeInterviewStore
    {
        Task<KnowledgeInterview?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken = default);
        Task AppendAsync(KnowledgeInterview interview, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Marks a revision reviewed only when the caller's revision and hash match, guarding against
    /// reviewing content changed since it was read.
    /// </summary>
    public interface IReviewedRulesStore
    {
        Task<RulesOfEngagementRevision> ReviewRulesAsync(Guid engineerId, int expectedRevision, string expectedHash, string actor, CancellationToken ct = default);
    }

    /// <summary>
    /// expectedVersion makes archiving a compare-and-set on the profile version.
    /// </summary>
    public interface IEngineerArchiveStore
    {
        Task<EngineerProfile> SetArchivedAsync(Guid engineerId, bool archived, int expectedVersion, string actor, CancellationToken ct = default);
    }

    public interface IWorkspaceDiscoveryStore
    {
        Task<WorkspaceDiscoverySnapshot?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken = default);
        Task SaveAsync(WorkspaceDiscoverySnapshot snapshot, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Rules are appended as new revisions; the returned revision carries the number and digest
    /// that RulesVerified checks.
    /// </summary>
    public interface IRulesOfEngagementStore
    {
        Task<RulesOfEngagementRevision?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<RulesOfEngagementRevision>> GetHistoryAsync(Guid engineerId, CancellationToken cancellationToken = default);
        Task<RulesOfEngagementRevision> AppendAsync(Guid engineerId, string format, string content, string createdBy, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Checkouts give one director exclusive, time-limited use of an engineer. Renew and check-in
    /// require the holder's director and client ids; forced check-in needs only the director id.
    /// </summary>
    public interface IEngineerCheckoutStore
    {
        /// <summary>Return the currently-active checkout for an engineer, if any.</summary>
        Task<EngineerCheckout?> GetActiveAsync(Guid engineerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Atomically insert a checkout if, and only if, the engineer has no un-expired checkout.
        /// This is a compare-and-set at the database level — concurrent callers racing on the same
        /// engineer will see exactly one Approved decision and the rest HeldByAnotherDirector.
        /// </summary>
        Task<EngineerCheckoutDecision> TryCheckoutAsync(EngineerCheckoutRequest request, TimeSpan leaseDuration, CancellationToken cancellationToken = default);

        /// <summary>
        /// Extend the lease on a checkout the caller already holds. Returns Expired if the lease
        /// has lapsed (caller must re-checkout) or Approved with the refreshed checkout.
        /// </summary>
        Task<EngineerCheckoutDecision> RenewAsync(Guid checkoutId, Guid engineeringDirectorId, Guid clientId, TimeSpan leaseDuration, CancellationToken cancellationToken = default);

        /// <summary>Release a checkout the caller holds. Returns false when the caller doesn't hold it.</summary>
        Task<bool> CheckInAsync(Guid checkoutId, Guid engineeringDirectorId, Guid clientId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Administrative override — release a checkout held by another director. Lease accounting
        /// in checkout history is preserved; CheckedInAt is stamped to indicate forced release.
        /// </summary>
        Task<bool> ForceCheckInAsync(Guid checkoutId, Guid engineeringDirectorId, CancellationToken cancellationToken = default);

        /// <summary>Recent checkout history for the engineer. Includes active and closed checkouts.</summary>
        Task<IReadOnlyList<EngineerCheckout>> GetCheckoutHistoryAsync(Guid engineerId, int limit = 100, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Initialize before use; GetAsync returns null until a configuration is saved.
    /// </summary>
    public interface ISentinelConfigurationStore
    {
        Task InitializeAsync(CancellationToken cancellationToken = default);
        Task<SentinelConfiguration?> GetAsync(Guid organizationId, CancellationToken cancellationToken = default);
        Task SaveAsync(SentinelConfiguration configuration, CancellationToken cancellationToken = default);
    }
