/*
 * Binds an engineer's node to a POSIX workspace and proves the binding with a signed SSH probe.
 * Configure writes a new git or filesystem assignment at the engineer's expected version. Begin
 * issues a short-lived, single-use challenge to an approved device. Complete checks that device's
 * signed receipt against the challenge and stores a verified snapshot. All three serialize per
 * engineer through WorkspaceDiscoveryService.Gate and record their step as an event in the store.
 * Open challenges live only in this instance's map, so Complete must reach the same instance that
 * ran Begin.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;

namespace TelraZo;
public sealed class ConnectWorkspaceDiscovery(IEngineerRegistry engineers,ConnectWorkspaceTrust trust,AnvilWorkspaceDiscoveryStore store)
{
    /// <summary>
    /// Open challenges keyed by ChallengeId. Begin keeps at most one per engineer. Complete removes
    /// an entry once ownership is confirmed, whether or not the rest succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<Guid,Pending> pending=new();
    private sealed record Pending(ConnectWorkspaceChallenge Challenge,Guid UserId);
    /// <summary>
    /// Accepts 2 to 2048 characters starting with '/', with no control characters and no "." or
    /// ".." segment. For example "/srv/app" passes, while "/" and "/srv/../etc" fail. Empty
    /// segments, as in "//", still pass.
    /// </summary>
    public static bool AbsolutePath(string path)=>path is not null&&path.Length>1&&path.Length<=2048&&path.StartsWith('/')&&!path.Any(char.IsControl)&&!path.Split('/').Any(p=>p=="."||p=="..");
    /// <summary>
    /// Ordinal prefix test on whole segments: root "/srv/app" contains "/srv/app" and
    /// "/srv/app/src" but not "/srv/application". A trailing slash on root is trimmed first.
    /// </summary>
    public static bool Within(string root,string cwd)=>cwd==root||cwd.StartsWith(root.TrimEnd('/')+"/",StringComparison.Ordinal);
    public async Task Configure(Guid id,ConnectWorkspaceAssignment assignment,string user,CancellationToken ct)
    {
        // Input is validated before the gate is taken, so a bad assignment changes nothing.
        if(assignment.WorkspaceKind is not("git"or"filesystem")||!AbsolutePath(assignment.WorkspaceRoot)||!AbsolutePath(assignment.WorkingDirectory)||!Within(assignment.WorkspaceRoot,assignment.WorkingDirectory))throw new InvalidDataException("WORKSPACE_ASSIGNMENT_INVALID");
        var gate=WorkspaceDiscoveryService.Gate(id);await gate.WaitAsync(ct);
        try
        {
            var engineer=await engineers.GetEngineerAsync(id,ct)??throw new InvalidOperationException("ENGINEER_UNAVAILABLE");
            // Optimistic concurrency: the caller must have seen the current version, and the write
            // raises it by one.
            if(engineer.Version!=assignment.ExpectedVersion)throw new InvalidOperationException("WORKSPACE_ASSIGNMENT_CHANGED");
            // A git assignment stores its root as RepositoryRoot and clears WorkspaceKind and
            // WorkspaceRoot. A filesystem assignment does the reverse, leaving RepositoryRoot
            // empty.
            var current=await store.GetCurrentAsync(id,ct);var changed=engineer with{Version=engineer.Version+1,NodeAssignment=engineer.NodeAssignment with{WorkingDirectory=assignment.WorkingDirectory,RepositoryRoot=assignment.WorkspaceKind=="git"?assignment.WorkspaceRoot:"",WorkspaceKind=assignment.WorkspaceKind=="git"?null:"filesystem",WorkspaceRoot=assignment.WorkspaceKind=="git"?null:assignment.WorkspaceRoot}};
            // The event is appended before the engineer is upserted and carries the new binding
            // together with the snapshot current before the change.
            await store.Append(new WorkspaceDiscoveryEvent(Guid.NewGuid(),id,"assignment-pending",user,WorkspaceDiscoveryAuthority.Binding(changed),DateTimeOffset.UtcNow,current,Array.Empty<WorkspaceProbe>(),null,null),ct);
            await engineers.UpsertEngineerAsync(changed,ct);
        }
        finally{gate.Release();}
    }
    public async Task<ConnectWorkspaceChallenge> Begin(Guid engineerId,Guid deviceId,Guid userId,Func<CancellationToken,Task<bool>> authorized,CancellationToken ct)
    {
        var gate=WorkspaceDiscoveryService.Gate(engineerId);await gate.WaitAsync(ct);
        try
        {
            var engineer=await engineers.GetEngineerAsync(engineerId,ct)??throw new InvalidOperationException("ENGINEER_UNAVAILABLE");
            var grant=await trust.Get(engineerId,deviceId,ct);
            // The grant must belong to the same user, and both the caller's callback and the trust
            // check must approve it.
            if(grant is null||grant.UserId!=userId||!await authorized(ct)||!await trust.Authorized(engineer,grant,ct))throw new InvalidOperationException("CONNECT_SSH_EXECUTOR_NOT_APPROVED");
            var filesystem=engineer.NodeAssignment.WorkspaceKind=="filesystem";
            var root=filesystem?engineer.NodeAssignment.WorkspaceRoot:engineer.NodeAssignment.RepositoryRoot;
            // A null WorkspaceKind is handled as git, so the root comes from RepositoryRoot.
            if(engineer.NodeAssignment.WorkspaceKind is not null and not("git"or"filesystem")||!AbsolutePath(root)||!AbsolutePath(engineer.NodeAssignment.WorkingDirectory)||!Within(root,engineer.NodeAssignment.WorkingDirectory))throw new InvalidOperationException("CONNECT_SSH_POSIX_WORKSPACE_REQUIRED");
            // Drops expired challenges of any engineer and every earlier challenge of this one, so
            // only the newest challenge can complete.
            foreach(var x in pending.Where(x=>x.Value.Challenge.ExpiresAt<DateTimeOffset.UtcNow||x.Value.Challenge.EngineerId==engineerId))pending.TryRemove(x.Key,out _);
            // The nonce is 32 random bytes in hex, which gives 64 characters. The challenge is
            // valid for two minutes.
            var challenge=new ConnectWorkspaceChallenge(Guid.NewGuid(),Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),engineerId,deviceId,grant.GrantId,grant.Binding,grant.Approval.SshTarget,grant.Approval.HostKeySha256,engineer.NodeAssignment.WorkingDirectory,engineer.NodeAssignment.RepositoryRoot,DateTimeOffset.UtcNow.AddMinutes(2),filesystem?"filesystem":null,filesystem?root:null);
            var current=await store.GetCurrentAsync(engineerId,ct);
            // The event id equals the challenge id, which is what Complete compares against the
            // first History entry.
            await store.Append(new WorkspaceDiscoveryEvent(challenge.ChallengeId,engineerId,"pending",userId.ToString(),grant.Binding,DateTimeOffset.UtcNow,current,Array.Empty<WorkspaceProbe>(),null,null),ct);
            pending[challenge.ChallengeId]=new(challenge,userId);return challenge;
        }
        finally{gate.Release();}
    }
    public async Task<WorkspaceDiscoverySnapshot> Complete(Guid engineerId,Guid deviceId,Guid userId,SignedConnectWorkspaceReceipt signed,Func<CancellationToken,Task<bool>> authorized,CancellationToken ct)
    {
        // Length limits are checked before Base64 decoding and JSON parsing, which run outside the
        // gate.
        if(string.IsNullOrEmpty(signed.PayloadBase64)||string.IsNullOrEmpty(signed.SignatureBase64)||signed.PayloadBase64.Length>24000||signed.SignatureBase64.Length>1024)throw new InvalidDataException("RECEIPT_TOO_LARGE");
        var payload=Convert.FromBase64String(signed.PayloadBase64);var receipt=JsonSerializer.Deserialize<ConnectWorkspaceReceipt>(payload,ConnectWorkspaceTrust.Json)??throw new InvalidDataException("RECEIPT_INVALID");
        // job and evidence are declared outside try so the catch block can record the failure.
        var gate=WorkspaceDiscoveryService.Gate(engineerId);await gate.WaitAsync(ct);ConnectWorkspaceEvidence? evidence=null;Pending? job=null;
        try
        {
            // job is reset before throwing, so the catch block writes no failed event for a
            // challenge this caller does not own.
            if(!pending.TryGetValue(receipt.ChallengeId,out job)||job.UserId!=userId||job.Challenge.EngineerId!=engineerId||job.Challenge.DeviceId!=deviceId){job=null;throw new InvalidOperationException("CHALLENGE_NOT_OWNED");}
            // Removed before any further check, so a challenge is consumed even when verification
            // then fails.
            pending.TryRemove(receipt.ChallengeId,out _);
            var challenge=job.Challenge;
            var engineer=await engineers.GetEngineerAsync(engineerId,ct)??throw new InvalidOperationException("ENGINEER_UNAVAILABLE");
            var grant=await trust.Get(engineerId,deviceId,ct);
            // Repeats Begin's checks at completion time. The challenge must also still be the
            // first entry History returns; a later pending event makes it stale.
            if(challenge.ExpiresAt<DateTimeOffset.UtcNow||receipt.Nonce!=challenge.Nonce||receipt.Binding!=challenge.Binding||grant?.GrantId!=challenge.GrantId||!await authorized(ct)||!await trust.Authorized(engineer,grant,ct)||!string.Equals((await store.History(engineerId,0,ct)).FirstOrDefault()?.DiscoveryId.ToString(),challenge.ChallengeId.ToString(),StringComparison.Ordinal))throw new InvalidOperationException("CHALLENGE_EXPIRED_OR_REVOKED");
            using var rsa=ConnectWorkspaceTrust.Rsa(grant.Approval.PublicKey);
            // The signature covers the exact decoded payload bytes under RSA PKCS#1 v1.5 with
            // SHA-256, using the key from the current grant.
            if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.SignatureBase64),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("EXECUTOR_SIGNATURE_INVALID");
            // Evidence exists only after the signature verifies, so a failed event carries it only
            // for authentic receipts.
            evidence=new(challenge,receipt,grant.Approval.PublicKey,signed.PayloadBase64,signed.SignatureBase64,grant);
            if(receipt.TimedOut||receipt.Truncated||receipt.ExitCode!=0||receipt.Output is null||receipt.Output.Length>8192||receipt.HostKeySha256!=challenge.HostKeySha256)throw new InvalidDataException("SSH_PROBE_FAILED");
            
// Fields are NUL-separated and end with a NUL, so the last element of the split must be empty.
var parts=receipt.Output.Split('\0');
if(challenge.WorkspaceKind=="filesystem"){
 // Filesystem layout: nonce, root, working directory, two five-field numeric records whose third
 // field is octal, access level, a number, a non-blank field, a "Linux " string and the
 // "filesystem/v1" tag.
 if(parts.Length!=11||parts[0]!=challenge.Nonce||parts[10]!=""||parts.Take(10).Any(x=>x.Any(char.IsControl))||parts[1]!=challenge.WorkspaceRoot||parts[2]!=challenge.WorkingDirectory||!Within(parts[1],parts[2])||!System.Text.RegularExpressions.Regex.IsMatch(parts[3],"^[0-9]+:[0-9]+:[0-7]+:[0-9]+:[0-9]+$")||!System.Text.RegularExpressions.Regex.IsMatch(parts[4],"^[0-9]+:[0-9]+:[0-7]+:[0-9]+:[0-9]+$")||parts[5] is not("read-search"or"read-search-write")||!System.Text.RegularExpressions.Regex.IsMatch(parts[6],"^[0-9]+$")||string.IsNullOrWhiteSpace(parts[7])||!parts[8].StartsWith("Linux ",StringComparison.Ordinal)||parts[9]!="filesystem/v1")throw new InvalidDataException("SSH_OBSERVATION_MISMATCH");
 // The proof records the SHA-256 hex of the signed payload, so a stored snapshot can be traced to
 // the exact receipt.
 var now=DateTimeOffset.UtcNow;var proof=new WorkspaceDiscoveryVerification(challenge.ChallengeId,Guid.Empty,challenge.Binding,Convert.ToHexString(SHA256.HashData(payload)),parts[2],"",parts[7],parts[8],userId.ToString(),now,"connect-ssh",deviceId,grant.GrantId,receipt.HostKeySha256,"filesystem",parts[1]);
 var filesystemSnapshot=new WorkspaceDiscoverySnapshot(engineerId,Array.Empty<DiscoveredRepository>(),now,"ForgeConnectSshWorkspaceDiscovery/v1",proof,new(parts[1],parts[2],parts[3],parts[4],parts[5],parts[6]));
 var refreshed=await engineers.GetEngineerAsync(engineerId,ct);
 // Authority is re-read just before saving so that a change made during verification rejects the
 // result.
 if(refreshed is null||!await authorized(ct)||!await trust.IsCurrent(refreshed,proof,ct))throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED");
 await store.SaveAsync(filesystemSnapshot,ct);await store.Append(new WorkspaceDiscoveryEvent(challenge.ChallengeId,engineerId,"verified",userId.ToString(),challenge.Binding,now,filesystemSnapshot,Array.Empty<WorkspaceProbe>(),null,evidence),ct);
 var saved=await store.GetCurrentAsync(engineerId,ct);
 // The stored snapshot is read back, and a missing verification counts as an authority change.
 return saved?.Verification is null?throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED"):saved;
}
// Git layout has nine fields: nonce, repository root, working directory, branch, commit, git
// version, a non-blank field, a "Linux " string and the final empty element.
if(parts.Length!=9||parts[0]!=challenge.Nonce||parts[8]!=""||parts.Take(8).Any(x=>x.Any(char.IsControl)))throw new InvalidDataException("SSH_PROBE_INCOMPLETE");
var repositoryRoot=parts[1];var workingDirectory=parts[2];var branch=parts[3];var commit=parts[4];var gitVersion=parts[5];
// Paths compare after trimming trailing slashes. A commit must be 40 or 64 hex digits, matching
// SHA-1 or SHA-256 object ids.
if(repositoryRoot.TrimEnd('/')!=challenge.RepositoryRoot.TrimEnd('/')||workingDirectory.TrimEnd('/')!=challenge.WorkingDirectory.TrimEnd('/')||string.IsNullOrWhiteSpace(branch)||commit.Length is not(40 or 64)||!commit.All(Uri.IsHexDigit)||!gitVersion.StartsWith("git version ",StringComparison.Ordinal)||string.IsNullOrWhiteSpace(parts[6])||!parts[7].StartsWith("Linux ",StringComparison.Ordinal))throw new InvalidDataException("SSH_OBSERVATION_MISMATCH");
var observedAt=DateTimeOffset.UtcNow;var proof2=new WorkspaceDiscoveryVerification(challenge.ChallengeId,Guid.Empty,challenge.Binding,Convert.ToHexString(SHA256.HashData(payload)),workingDirectory,repositoryRoot,parts[6],parts[7],userId.ToString(),observedAt,"connect-ssh",deviceId,grant.GrantId,receipt.HostKeySha256,null,null);
var snapshot=new WorkspaceDiscoverySnapshot(engineerId,[new DiscoveredRepository(repositoryRoot,branch,[commit],0,[gitVersion],[],[],[],[],[],[])],observedAt,"ForgeConnectSshWorkspaceDiscovery/v1",proof2,null);
var latest=await engineers.GetEngineerAsync(engineerId,ct);if(latest is null||!await authorized(ct)||!await trust.IsCurrent(latest,proof2,ct))throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED");
await store.SaveAsync(snapshot,ct);await store.Append(new WorkspaceDiscoveryEvent(challenge.ChallengeId,engineerId,"verified",userId.ToString(),challenge.Binding,observedAt,snapshot,Array.Empty<WorkspaceProbe>(),null,evidence),ct);var stored=await store.GetCurrentAsync(engineerId,ct);return stored?.Verification is null?throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED"):stored;
        }
        catch
        {
            // Logs failure only while this challenge is still the first history entry. It uses
            // CancellationToken.None so cancellation cannot skip the record, then rethrows the
            // original exception.
            if(job is not null&&(await store.History(engineerId,0,CancellationToken.None)).FirstOrDefault()?.DiscoveryId.ToString()==job.Challenge.ChallengeId.ToString())await store.Append(new(job.Challenge.ChallengeId,engineerId,"failed",userId.ToString(),job.Challenge.Binding,DateTimeOffset.UtcNow,null,Array.Empty<WorkspaceProbe>(),"CONNECT_SSH_DISCOVERY_FAILED",evidence),CancellationToken.None);throw;
        }
        finally{gate.Release();}
    }
}
