/*
 * Two immutable records, one holding a secret reference string and the other a secret string.
 */
namespace TelraZo;

public sealed record SecretResolutionRequest(string SecretReference);

public sealed record SecretResolutionResponse(string Secret);
