/*
 * Packs an engineer's onboarding data into a single zip package and unpacks such a package back
 * into an onboarding request. ExportAsync serializes five JSON documents and up to two image files
 * into a temporary archive, records each entry's SHA-256 and length in a manifest written last,
 * then moves the archive into place. ReadAsync checks the manifest schema, verifies every listed
 * entry against its hash and length, and only then deserializes the documents. Image paths are
 * rewritten to package-relative paths on export and to extracted local files on import. Both
 * directions share the same JSON options, size limits and image checks.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.Onboarding.Abstractions;

namespace Forge.Onboarding;

public sealed class EngineerPackageService : IEngineerPackageService
{
    /// <summary>
    /// ReadAsync accepts a manifest only if its schema equals this exact string and its version is
    /// 1.
    /// </summary>
    private const string Schema = "forge.engineer-package/v1";
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read; using one
    /// instance both ways keeps the two in step.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<string> ExportAsync(
        EngineerOnboardingRequest request,
        Forge.EngineerRegistry.Abstractions.RulesOfEngagementRevision rulesOfEngagement,
        Forge.EngineerRegistry.Abstractions.KnowledgeInterview interview,
        Forge.EngineerRegistry.Abstractions.WorkspaceDiscoverySnapshot discovery,
        string packageDirectory,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(packageDirectory);
        // Only letters, digits, '-' and '_' survive, so a display name of "Build Bot 7" gives the
        // stem "BuildBot7".
        var stem = new string(request.Engineer.DisplayName.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        var destination = Path.Combine(packageDirectory, $"{stem}.forgeengineer");
        // A fresh GUID per call keeps concurrent exports of the same engineer from sharing a
        // temporary file.
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        var organization = request.Organization;
        var engineer = request.Engineer;
        var assets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // When the image is read, the exported profile points at the package path (for example
        // "preferences/avatar.png") instead of the local source file; a blank or missing path
        // leaves the record untouched.
        if (TryReadPortableImage(engineer.Preferences.AvatarPath, "preferences/avatar", out var avatarPackagePath, out var avatarBytes))
        {
            assets[avatarPackagePath] = avatarBytes;
            engineer = engineer with { Preferences = engineer.Preferences with { AvatarPath = avatarPackagePath } };
        }
        if (TryReadPortableImage(organization.LogoPath, "organization/logo", out var logoPackagePath, out var logoBytes))
        {
            assets[logoPackagePath] = logoBytes;
            organization = organization with { LogoPath = logoPackagePath };
        }
        // These keys become the zip entry names, and ReadAsync looks the documents up by the same
        // literal paths.
        var documents = new Dictionary<string, object>
        {
            ["organization.json"] = organization,
            ["identity.json"] = engineer,
            ["roe/current.json"] = rulesOfEngagement,
            ["knowledge/interview.json"] = interview,
            ["workspace/discovery.json"] = discovery,
        };
        var packageDocuments = new List<EngineerPackageDocument>();
        try
        {
            // CreateNew fails if the temporary file already exists rather than overwriting it.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, useAsync: true))
            {
                // leaveOpen keeps the file stream alive so the archive, disposed first at the end
                // of this block, can finish writing its directory before the stream closes.
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
                foreach (var (path, value) in documents)
                {
                    // Serializing by runtime type writes every property of the record instead of
                    // treating it as a bare object.
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), JsonOptions);
                    packageDocuments.Add(new EngineerPackageDocument(path, Hash(bytes), bytes.LongLength));
                    var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
                    await using var export = entry.Open();
                    await export.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                }
                foreach (var (path, bytes) in assets)
                {
                    packageDocuments.Add(new EngineerPackageDocument(path, Hash(bytes), bytes.LongLength));
                    var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
                    await using var export = entry.Open();
                    await export.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                }
                // The manifest lists every document and asset but not itself, and ContainsSecrets
                // is written as false so ReadAsync will accept it.
                var manifest = new EngineerPackageManifest(Schema, 1, Guid.NewGuid(), request.Organization.Id, request.Engineer.EngineerId, DateTimeOffset.UtcNow, request.RequestedBy, packageDocuments, ContainsSecrets: false);
                var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
                var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                await using var manifestStream = manifestEntry.Open();
                await manifestStream.WriteAsync(manifestBytes, cancellationToken).ConfigureAwait(false);
            }
            // The finished file appears at the destination only after the archive is complete,
            // replacing any earlier package with the same name.
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial temporary file before
            // rethrowing.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
            throw;
        }
    }

    public async Task<EngineerOnboardingRequest> ReadAsync(string packagePath, string assetDirectory, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var manifest = await ReadJsonAsync<EngineerPackageManifest>(archive, "manifest.json", cancellationToken).ConfigureAwait(false);
        // A package is rejected as a whole before any entry is read if the schema, the version or
        // the secrets flag does not match what ExportAsync writes.
        if (manifest.Schema != Schema || manifest.Version != 1 || manifest.ContainsSecrets)
        {
            throw new InvalidDataException("The engineer package schema is unsupported or the package declares secret material.");
        }
        // Each listed entry must match its recorded byte length and lowercase hex SHA-256 before
        // any document is parsed.
        foreach (var document in manifest.Documents)
        {
            ValidateEntryPath(document.Path);
            var bytes = await ReadBytesAsync(archive, document.Path, cancellationToken).ConfigureAwait(false);
            if (bytes.Length != document.Length || !string.Equals(Hash(bytes), document.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Package integrity failed for {document.Path}.");
            }
        }
        // The documents are read a second time here; the loop above only checked their bytes.
        var organization = await ReadJsonAsync<Forge.Domain.Organization>(archive, "organization.json", cancellationToken).ConfigureAwait(false);
        var engineer = await ReadJsonAsync<Forge.EngineerRegistry.Abstractions.EngineerProfile>(archive, "identity.json", cancellationToken).ConfigureAwait(false);
        // Only a path that starts with the package stem and ends in .png, .jpg or .jpeg is
        // extracted; any other value is kept as it stands.
        if (IsPackageAsset(engineer.Preferences.AvatarPath, "preferences/avatar"))
        {
            engineer = engineer with { Preferences = engineer.Preferences with { AvatarPath = await ExtractAssetAsync(archive, engineer.Preferences.AvatarPath!, assetDirectory, manifest.PackageId, cancellationToken).ConfigureAwait(false) } };
        }
        if (IsPackageAsset(organization.LogoPath, "organization/logo"))
        {
            organization = organization with { LogoPath = await ExtractAssetAsync(archive, organization.LogoPath!, assetDirectory, manifest.PackageId, cancellationToken).ConfigureAwait(false) };
        }
        var roe = await ReadJsonAsync<Forge.EngineerRegistry.Abstractions.RulesOfEngagementRevision>(archive, "roe/current.json", cancellationToken).ConfigureAwait(false);
        var interview = await ReadJsonAsync<Forge.EngineerRegistry.Abstractions.KnowledgeInterview>(archive, "knowledge/interview.json", cancellationToken).ConfigureAwait(false);
        var discovery = await ReadJsonAsync<Forge.EngineerRegistry.Abstractions.WorkspaceDiscoverySnapshot>(archive, "workspace/discovery.json", cancellationToken).ConfigureAwait(false);
        // The imported request is attributed to the package ID and stamped with the import time
        // rather than the export time.
        return new EngineerOnboardingRequest(organization, engineer, new RulesOfEngagementInput(roe.Format, roe.Content, "Imported engineer package"), interview.Answers, discovery, RequestedBy: $"package:{manifest.PackageId}", RequestedAt: DateTimeOffset.UtcNow);
    }

    private static async Task<T> ReadJsonAsync<T>(ZipArchive archive, string path, CancellationToken cancellationToken)
    {
        var bytes = await ReadBytesAsync(archive, path, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw new InvalidDataException($"Package document {path} is invalid.");
    }

    private static async Task<byte[]> ReadBytesAsync(ZipArchive archive, string path, CancellationToken cancellationToken)
    {
        ValidateEntryPath(path);
        var entry = archive.GetEntry(path) ?? throw new InvalidDataException($"Package document {path} is missing.");
        // The limit is 16 × 1024 × 1024 = 16,777,216 bytes, checked against the entry's recorded
        // uncompressed length before anything is copied into memory.
        if (entry.Length > 16 * 1024 * 1024)
        {
            throw new InvalidDataException($"Package document {path} exceeds the size limit.");
        }
        await using var entryStream = entry.Open();
        using var memory = new MemoryStream();
        await entryStream.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        return memory.ToArray();
    }

    private static void ValidateEntryPath(string path)
    {
        // Rejects rooted paths, any occurrence of "..", and backslashes; forward slashes, as used
        // by the entry names above, pass.
        if (Path.IsPathRooted(path) || path.Contains("..", StringComparison.Ordinal) || path.Contains('\\'))
        {
            throw new InvalidDataException("Engineer package contains an unsafe path.");
        }
    }

    /// <summary>
    /// Returns false when there is no file to read, but throws when a file exists and fails the
    /// extension, size, signature or content checks.
    /// </summary>
    private static bool TryReadPortableImage(string? sourcePath, string packageStem, out string packagePath, out byte[] bytes)
    {
        packagePath = string.Empty;
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return false;
        }

        // Lowercasing means "logo.PNG" is stored as "organization/logo.png".
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg"))
        {
            throw new InvalidDataException("Portable branding images must be PNG or JPEG files.");
        }

        var info = new FileInfo(sourcePath);
        // 4 × 1024 × 1024 = 4,194,304 bytes, measured from the file's length before it is read.
        if (info.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Portable branding images cannot exceed 4 MB.");
        }
        packagePath = packageStem + extension;
        bytes = File.ReadAllBytes(sourcePath);
        // The leading bytes must match the prefix for the extension, and the decoded text must not
        // contain any of the marker strings.
        if (!HasExpectedImageSignature(bytes, extension) || LooksLikeSecretMaterial(bytes))
        {
            throw new InvalidDataException("Portable branding asset is not a valid credential-safe PNG or JPEG image.");
        }
        return true;
    }

    private static bool IsPackageAsset(string? path, string expectedStem) => !string.IsNullOrWhiteSpace(path)
        && path.StartsWith(expectedStem, StringComparison.Ordinal)
        && Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg";

    /// <summary>
    /// Repeats the 4 MB, signature and marker checks on the archived bytes before writing them into
    /// a folder named after the package ID.
    /// </summary>
    private static async Task<string> ExtractAssetAsync(ZipArchive archive, string packagePath, string assetDirectory, Guid packageId, CancellationToken cancellationToken)
    {
        var bytes = await ReadBytesAsync(archive, packagePath, cancellationToken).ConfigureAwait(false);
        if (bytes.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Portable branding images cannot exceed 4 MB.");
        }
        if (!HasExpectedImageSignature(bytes, Path.GetExtension(packagePath).ToLowerInvariant()) || LooksLikeSecretMaterial(bytes))
        {
            throw new InvalidDataException("Portable branding asset is not a valid credential-safe PNG or JPEG image.");
        }
        var local = Path.Combine(assetDirectory, "Imported Assets", packageId.ToString("N"));
        Directory.CreateDirectory(local);
        // Only the last path segment is kept, so "organization/logo.jpg" becomes
        // "<assetDirectory>/Imported Assets/<packageId>/logo.jpg", and the full local path
        // replaces the one in the record.
        var outputPath = Path.Combine(local, Path.GetFileName(packagePath));
        await File.WriteAllBytesAsync(outputPath, bytes, cancellationToken).ConfigureAwait(false);
        return outputPath;
    }
    /// <summary>
    /// The extension picks the expected prefix: ".png" requires the eight-byte one, and every other
    /// extension is checked against the three-byte one.
    /// </summary>
    private static bool HasExpectedImageSignature(byte[] bytes, string extension)
        => extension == ".png"
            ? bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
            : bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF });
    /// <summary>
    /// Decodes the whole byte array as UTF-8 and searches it, ignoring case, for four fixed marker
    /// strings.
    /// </summary>
    private static bool LooksLikeSecretMaterial(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes);
        return text.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
            || text.Contains("BEGIN RSA PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
            || text.Contains("password=", StringComparison.OrdinalIgnoreCase)
            || text.Contains("api_key=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form stored in the manifest and compared ordinally
    /// on read.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
