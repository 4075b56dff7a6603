/*
 * Bundles a challenge, receipt, public key, Base64 payload and signature, and grant into one
 * immutable record.
 */
namespace TelraZo;

public sealed record ConnectWorkspaceEvidence(
    ConnectWorkspaceChallenge Challenge,
    ConnectWorkspaceReceipt Receipt,
    ConnectWorkspaceKey PublicKey,
    string PayloadBase64,
    string SignatureBase64,
    ConnectWorkspaceGrant Grant);
