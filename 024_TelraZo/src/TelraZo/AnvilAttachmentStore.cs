/*
 * Saves base64-encoded uploads to disk, giving each one its own folder under the organization's id
 * and a new attachment id. Each folder holds the decoded bytes in content.bin and a JSON record of
 * the upload in metadata.json. SaveAsync checks the input, hashes the bytes and writes both files.
 * FindAsync reads the record back, and ContentPath and MetadataPath rebuild the same layout from
 * the two ids.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Forge.Operations.Abstractions;

namespace TelraZo;

/// <summary>Stores uploaded documents beneath the Anvil data directory.</summary>
public sealed class AnvilAttachmentStore
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes; the error message divides this back to show 20.
    /// </summary>
    public const int MaximumAttachmentBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Web defaults are used for both serializing and deserializing, so stored records read back
    /// with the same property naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _root;

    public AnvilAttachmentStore(AnvilOptions options)
    {
        _root = Path.Combine(options.DataDirectory, "attachments");
        Directory.CreateDirectory(_root);
    }

    public async Task<EngineeringAttachmentRecord> SaveAsync(
        Guid organizationId,
        UploadEngineeringAttachmentRequest request,
        string uploadedBy,
        CancellationToken cancellationToken)
    {
        // The whole payload is decoded in memory, and malformed base64 throws here, before any
        // size check.
        var bytes = Convert.FromBase64String(request.ContentBase64);
        if (bytes.Length == 0 || bytes.Length > MaximumAttachmentBytes)
        {
            throw new InvalidDataException($"Attachments must be between 1 byte and {MaximumAttachmentBytes / (1024 * 1024)} MB.");
        }

        // GetFileName drops any directory part, so "../docs/report.pdf" is stored as "report.pdf".
        var fileName = Path.GetFileName(request.FileName.Trim());
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidDataException("An attachment file name is required.");
        }

        if (fileName.Length > 180)
        {
            throw new InvalidDataException("The attachment file name is too long.");
        }

        var contentType = string.IsNullOrWhiteSpace(request.ContentType)
            ? "application/octet-stream"
            : request.ContentType.Trim();
        // Carriage returns and line feeds are rejected so the stored type stays on a single line.
        if (contentType.Length > 120 || contentType.Contains('\r') || contentType.Contains('\n'))
        {
            throw new InvalidDataException("The attachment content type is invalid.");
        }

        // A new id per upload means the same file uploaded twice gets two folders with equal
        // hashes.
        var attachmentId = Guid.NewGuid();
        var directory = Path.Combine(_root, organizationId.ToString("D"), attachmentId.ToString("D"));
        Directory.CreateDirectory(directory);

        // Uppercase hex of SHA-256, always 64 characters.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var record = new EngineeringAttachmentRecord(
            attachmentId,
            organizationId,
            request.EngineerId,
            request.MissionId,
            fileName,
            contentType,
            request.Classification,
            bytes.Length,
            hash,
            request.PreserveAsProjectArtifact,
            string.IsNullOrWhiteSpace(uploadedBy) ? "Engineering Director" : uploadedBy.Trim(),
            DateTimeOffset.UtcNow);

        // Content is written before metadata, so if the metadata write fails, FindAsync treats the
        // attachment as absent.
        await File.WriteAllBytesAsync(Path.Combine(directory, "content.bin"), bytes, cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(
            Path.Combine(directory, "metadata.json"),
            JsonSerializer.Serialize(record, JsonOptions),
            cancellationToken).ConfigureAwait(false);
        return record;
    }

    public async Task<EngineeringAttachmentRecord?> FindAsync(
        Guid organizationId,
        Guid attachmentId,
        CancellationToken cancellationToken)
    {
        var metadataPath = MetadataPath(organizationId, attachmentId);
        // A missing record yields null instead of an exception.
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        var text = await File.ReadAllTextAsync(metadataPath, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<EngineeringAttachmentRecord>(text, JsonOptions);
    }

    /// <summary>
    /// The path is built without checking that the file exists.
    /// </summary>
    public string ContentPath(Guid organizationId, Guid attachmentId) =>
        Path.Combine(_root, organizationId.ToString("D"), attachmentId.ToString("D"), "content.bin");

    private string MetadataPath(Guid organizationId, Guid attachmentId) =>
        Path.Combine(_root, organizationId.ToString("D"), attachmentId.ToString("D"), "metadata.json");
}
