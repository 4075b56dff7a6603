/*
 * Immutable records: one holds a challenge receipt's nonce, binding, host key hash, output, exit
 * code and timeout and truncation flags; the other pairs a Base64 payload with its Base64
 * signature.
 */
namespace TelraZo;

public sealed record ConnectWorkspaceReceipt(
    Guid ChallengeId,
    string Nonce,
    string Binding,
    string HostKeySha256,
    string Output,
    int ExitCode,
    bool TimedOut,
    bool Truncated);

public sealed record SignedConnectWorkspaceReceipt(
    string PayloadBase64,
    string SignatureBase64);
