/*
 * Plain data records: a manifest identifying one package, its organization and engineer, and
 * listing its documents by path, Sha256 string and length.
 */
namespace Forge.Onboarding.Abstractions;

public sealed record EngineerPackageDocument(
    string Path,
    string Sha256,
    long Length);

public sealed record EngineerPackageManifest(
    string Schema,
    int Version,
    Guid PackageId,
    Guid OrganizationId,
    Guid EngineerId,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    IReadOnlyList<EngineerPackageDocument> Documents,
    bool ContainsSecrets);
